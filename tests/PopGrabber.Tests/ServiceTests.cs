using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Cyterex.Internet.PopGrabber;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyterex.Tests
{
	public class ServiceTests : IDisposable
	{
		private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		private readonly PopGrabber service = new PopGrabber();

		public void Dispose()
		{
			// The statics outlive this instance; stopping the timer and closing the log keeps the
			// next test from starting with leftover state.
			PopGrabber.timer.Stop();
			if (PopGrabber.logger != null) PopGrabber.logger.CloseLog();
			Directory.Delete(folder, true);
		}

		private void Call(string method, object argument)
		{
			// OnStart, OnStop and OnCustomCommand are non-public. A null argument passes no
			// parameters, which OnStop needs.
			typeof(PopGrabber).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, argument == null ? null : new object[] { argument });
		}

		internal static void WriteAccounts(string folder, params GrabberAccount[] accounts)
		{
			GrabberAccounts collection = new GrabberAccounts();
			foreach (GrabberAccount account in accounts) collection.Add(account);
			using (FileStream file = File.Create(Path.Combine(folder, "GrabberAccounts.bin")))
				new BinaryFormatter().Serialize(file, collection);
		}

		private string LogPath(DateTime day)
		{
			return Path.Combine(folder, "eg" + day.ToString("yyyyMMdd") + ".log");
		}

		private string WaitForLog(string text)
		{
			string log = "";
			// This polls for up to 300 × 100 ms = 30 s. The log is UTF-16 and is read with
			// FileShare.ReadWrite because the service may still be writing to it.
			for (int i = 0; i < 300 && !log.Contains(text); i++)
			{
				Thread.Sleep(100);
				if (!File.Exists(LogPath(DateTime.Now))) continue;
				using (FileStream stream = new FileStream(LogPath(DateTime.Now), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					log = new StreamReader(stream, Encoding.Unicode).ReadToEnd();
			}
			Assert.Contains(text, log);
			return log;
		}

		[Fact]
		public void Command129ForwardsEveryMessageOfTheActiveAccountsAndDeletesIt()
		{
			string signed = "Return-Path: <sender@example.org>\r\nSubject: one\r\n\r\nfirst";
			string unsigned = "Subject: two\r\n\r\nsecond";
			using (FakePop3Server pop = new FakePop3Server())
			using (FakeSmtpServer smtp = new FakeSmtpServer())
			{
				pop.AddMailbox("alice", "secret", signed, unsigned);
				pop.AddMailbox("bob", "secret", "Subject: inactive\r\n\r\nkept");
				pop.AddMailbox("carol", "secret");
				pop.AddMailbox("dave", "secret", "Subject: fourth\r\n\r\nkept");
				WriteAccounts(folder, new[] { "alice", "bob", "carol", "dave" }.Select(name => new GrabberAccount { POPServer = "127.0.0.1", POPPort = pop.Port,
					POPUsername = name, POPPassword = "secret", SMTPServer = "127.0.0.1", SMTPPort = smtp.Port, SMTPEmail = name + "@local", IsActive = name != "bob" }).ToArray());
				Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Cyterex\PopGrabber", "ApplicationPath", folder);

				Call("OnStart", new string[0]);
				Assert.Equal(3, PopGrabber.popgrabberThread.accounts.Count);
				Call("OnCustomCommand", 129);

				string log = WaitForLog("Finished Processing 3 accounts.");
				Assert.Contains("Manual download started", log);
				Assert.Equal(new[] { signed, unsigned }, smtp.Messages.Select(m => m.TrimEnd()));
				// The unsigned message falls back to MAILER-DAEMON in angle brackets. RCPT uses
				// SMTPEmail without brackets.
				Assert.Equal(new[] { "MAIL FROM: <sender@example.org>", "RCPT TO: alice@local", "MAIL FROM: <MAILER-DAEMON@localhost>", "RCPT TO: alice@local" },
					smtp.Received.Where(line => line.StartsWith("MAIL") || line.StartsWith("RCPT")));
				// Carol's empty mailbox produces a USER line but no DELE.
				Assert.Equal(new[] { "USER alice", "DELE 1", "DELE 2", "USER carol" },
					pop.Received.Where(line => line.StartsWith("USER") || line.StartsWith("DELE")));
			}
		}

		[Fact]
		public void TheTimerDownloadsEveryIntervalMinutesAndReloadsTheAccountsAfterCommand128()
		{
			using (FakePop3Server pop = new FakePop3Server())
			{
				pop.AddMailbox("alice", "secret");
				pop.AddMailbox("bob", "secret");
				GrabberAccount alice = new GrabberAccount { POPServer = "127.0.0.1", POPPort = pop.Port, POPUsername = "alice", POPPassword = "secret" };
				WriteAccounts(folder, alice);
				Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Cyterex\PopGrabber", "ApplicationPath", folder);
				Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Cyterex\PopGrabber", "Interval", 2);
				Call("OnStart", new string[0]);
				// The file changes after OnStart; the service keeps its single account until
				// command 128.
				WriteAccounts(folder, alice, new GrabberAccount { POPServer = "127.0.0.1", POPPort = pop.Port, POPUsername = "bob", POPPassword = "secret" });

				Call("OnCustomCommand", 128);
				// With Interval 2, the first tick downloads nothing yet already shows the reload
				// requested by 128. The second tick downloads.
				PopGrabber.timer_Elapsed(null, null);
				Assert.Equal(2, PopGrabber.popgrabberThread.accounts.Count);
				Assert.Empty(pop.Received);

				PopGrabber.timer_Elapsed(null, null);
				WaitForLog("Finished Processing 2 accounts.");
				Assert.Equal(new[] { "USER alice", "USER bob" }, pop.Received.Where(line => line.StartsWith("USER")));
			}
		}

		[Fact]
		public void OnStartWithoutApplicationPathDoesNotStartTheTimerAndTheServiceStillStops()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Cyterex\PopGrabber"))
				key.DeleteValue("ApplicationPath", false);
			// With a null logger and no ApplicationPath, the timer stays off, and command 128 and
			// OnStop must still complete.
			PopGrabber.logger = null; // as in a new service process

			Call("OnStart", new string[0]);

			Assert.False(PopGrabber.timer.Enabled);
			Call("OnCustomCommand", 128);
			Call("OnStop", null);
		}

		[Fact]
		public void LogReporterFiltersByLevelAndDeletesLogsOlderThanMaxLogfilesDays()
		{
			string old = LogPath(DateTime.Now.AddDays(-5)), recent = LogPath(DateTime.Now.AddDays(-1));
			File.WriteAllText(old, "");
			File.WriteAllText(recent, "");
			LogReporter logger = new LogReporter(folder, 2, 1);

			logger.ReportLog("shown", 1);
			logger.ReportLog("hidden", 2);
			logger.CloseLog();

			// The file from 5 days ago is deleted and the one from 1 day ago kept. A level 2
			// message is dropped while level 1 is written.
			Assert.False(File.Exists(old));
			Assert.True(File.Exists(recent));
			Assert.DoesNotContain("hidden", WaitForLog("shown"));
		}
	}
}
