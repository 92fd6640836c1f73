using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Cyterex.Internet.PopGrabber;
using Microsoft.Win32;
using Xunit;

namespace Cyterex.Tests
{
	public class FormsTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder, deleted in
		/// Dispose.
		/// </summary>
		private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		public FormsTests()
		{
			// Flushed, so that the service's own AppDomain reads it.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Cyterex\PopGrabber"))
			{
				key.SetValue("ApplicationPath", folder);
				key.Flush();
			}
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		private static T Find<T>(Form form, string name) where T : Control
		{
			// This searches nested controls too; a missing name throws IndexOutOfRangeException.
			return (T)form.Controls.Find(name, true)[0];
		}

		private static void Pump(Func<bool> done)
		{
			// This waits at most 50 times 100 ms, about 5 s, processing messages so the form's
			// events run. On timeout it just returns, and the next assertion fails.
			for (int i = 0; i < 50 && !done(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(100);
			}
		}

		private static void Click(PictureBox pictureBox)
		{
			// PictureBox has no PerformClick, so its protected OnClick is called to raise Click.
			typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pictureBox, new object[] { EventArgs.Empty });
		}

		[Fact]
		public void MainFormStartsTheServiceFollowsItsLogAndDownloadsNow()
		{
			// This line is written before the form opens, so the test checks that the form also
			// shows what the log already held.
			LogReporter logger = new LogReporter(folder, 0, 3);
			logger.ReportLog("earlier line", 0);
			logger.CloseLog();
			using (FakePop3Server pop = new FakePop3Server())
			using (FakeSmtpServer smtp = new FakeSmtpServer())
			{
				pop.AddMailbox("alice", "secret", "Subject: hello\r\n\r\nbody");
				ServiceTests.WriteAccounts(folder, new GrabberAccount { POPServer = "127.0.0.1", POPPort = pop.Port, POPUsername = "alice", POPPassword = "secret",
					SMTPServer = "127.0.0.1", SMTPPort = smtp.Port, SMTPEmail = "alice@local" });
				using (MainForm form = new MainForm())
				{
					form.Show();
					TextBox log = Find<TextBox>(form, "logTextBox"), popLog = Find<TextBox>(form, "popLogTextBox");
					// This is checked right after Show, so the service must be started by the time
					// Show returns.
					Assert.Contains("PopGrabber service start succeeded.", log.Text);
					Pump(() => popLog.Text.Contains("PopGrabber Service started"));
					Assert.Contains("earlier line", popLog.Text);

					Click(Find<PictureBox>(form, "downloadPictureBox"));
					Pump(() => popLog.Text.Contains("Finished Processing"));
					Assert.Contains("1 messages forwarded to SMTP Server.", popLog.Text);
					// TrimEnd drops the CRLF the fake server puts after the last line.
					Assert.Equal(new[] { "Subject: hello\r\n\r\nbody" }, smtp.Messages.Select(m => m.TrimEnd()));

					Click(Find<PictureBox>(form, "stopServicePictureBox"));
					Assert.Contains("PopGrabber service stop succeeded.", log.Text);
				}
			}
		}

		[Fact]
		public void AccountsFormListsTheAccountsFileAndOkWritesBackWhatTheServiceLoads()
		{
			ServiceTests.WriteAccounts(folder, new GrabberAccount { POPServer = "pop.one", POPUsername = "alice", SMTPEmail = "alice@local" },
				new GrabberAccount { POPServer = "pop.two", POPUsername = "bob", SMTPEmail = "bob@local" });

			using (AccountsForm form = new AccountsForm())
			{
				form.Show();
				ListView list = Find<ListView>(form, "accountsListView");
				Assert.Equal(new[] { "pop.one alice alice@local", "pop.two bob bob@local" },
					list.Items.Cast<ListViewItem>().Select(item => string.Join(" ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text))));
				// Unchecking must be saved as the account being inactive, as the last assertion
				// expects.
				list.Items[0].Checked = false;
				Find<Button>(form, "okButton").PerformClick();
				Assert.Equal(DialogResult.OK, form.DialogResult);
			}

			new PopGrabber();
			PopGrabber.logger = new LogReporter(folder, 0, 3);
			PopGrabberThread thread = new PopGrabberThread(folder, "postmaster@local");
			PopGrabber.logger.CloseLog();
			Assert.Equal(new[] { "alice False", "bob True" }, thread.accounts.Cast<GrabberAccount>().Select(a => a.POPUsername + " " + a.IsActive));
		}

		[Fact]
		public void AccountSettingsFormShowsTheAccountAndOkCopiesItsFieldsBack()
		{
			GrabberAccount account = new GrabberAccount { POPServer = "pop.old", POPUsername = "alice" };
			using (AccountSettingsForm form = new AccountSettingsForm())
			{
				form.Account = account;
				form.Show();
				Assert.Equal("pop.old", Find<TextBox>(form, "tbPopServer").Text);

				Find<TextBox>(form, "tbPopServer").Text = "pop.new";
				Find<NumericUpDown>(form, "udPopPort").Value = 995;
				Find<TextBox>(form, "tbUserName").Text = "bob";
				Find<TextBox>(form, "tbPassword").Text = "secret";
				Find<CheckBox>(form, "chkUseApop").Checked = true;
				Find<TextBox>(form, "tbSmtpServer").Text = "smtp.new";
				Find<NumericUpDown>(form, "udSmtpPort").Value = 2525;
				Find<TextBox>(form, "tbSmtpEmail").Text = "bob@local";
				Find<Button>(form, "btnOk").PerformClick();
				Assert.Equal(DialogResult.OK, form.DialogResult);
			}

			Assert.Equal(new object[] { "pop.new", 995, "bob", "secret", true, "smtp.new", 2525, "bob@local" },
				new object[] { account.POPServer, account.POPPort, account.POPUsername, account.POPPassword, account.UseAPOP, account.SMTPServer, account.SMTPPort, account.SMTPEmail });
		}
	}
}
