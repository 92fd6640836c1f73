/*
 * Runs a Windows service that periodically downloads mail from up to three POP3 accounts and
 * forwards each message over SMTP. OnStart reads settings from the registry, creates the file
 * logger and the account worker, and starts a one-minute timer. timer_Elapsed counts ticks in
 * shared static fields; when the configured number of minutes is reached, or a manual download is
 * requested, it stops the timer and runs PopGrabberThread.DoWork on a new thread, which restarts
 * the timer when it ends. The event-log reporter and the daily file logger are shared by the
 * service and the worker thread.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Timers;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceProcess;
using System.Diagnostics;
using Microsoft.Win32;
using Cyterex.Mail;
using Timer = System.Timers.Timer;


namespace Cyterex.Internet.PopGrabber
{
	public class PopGrabber : ServiceBase
	{
		public static ServiceReporter reporter;
		public static LogReporter logger;
		public static PopGrabberThread	popgrabberThread;

		public static Timer timer;
		/// <summary>
		/// Minute ticks counted since the last download; -1 marks a manually requested download so
		/// timer_Elapsed skips the interval check.
		/// </summary>
		public static int elapsed;
		/// <summary>
		/// Number of one-minute ticks between automatic downloads; 0 turns automatic downloads off
		/// while the timer keeps ticking.
		/// </summary>
		public static int interval;
		/// <summary>
		/// Set by the reload command and consumed on the next tick or manual download, so changed
		/// accounts are picked up within about a minute.
		/// </summary>
		public static bool reloadAccounts;

		private string servicePath;

		private System.ComponentModel.Container components = null;

		public PopGrabber()
		{
			InitializeComponent();
		}

		// The main entry point for the process
		static void Main()
		{
			ServiceBase[] servicesToRun = new ServiceBase[] { new PopGrabber() };
			ServiceBase.Run(servicesToRun);
		}

		/// <summary>
		/// The timer ticks every 60000 ms, one minute, which is the unit of interval. The reporter
		/// is created here, before OnStart, so a registry failure can still be reported.
		/// </summary>
		private void InitializeComponent()
		{
			timer = new Timer();
			timer.BeginInit();
			timer.Interval = 60000.0;
			timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
			reporter = new ServiceReporter();
			this.CanPauseAndContinue = true;
			this.ServiceName = "PopGrabber";
			timer.EndInit();
		}

		/// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// Start this service.

		protected override void OnStart(string[] args)
		{
			RegistryKey popgrabberKey;
			string postmaster;

			try
			{
				// If the key is missing, OpenSubKey returns null and the next call throws into the
				// catch below; the same happens when ApplicationPath is absent, since it has no
				// default.
				popgrabberKey = Registry.LocalMachine.OpenSubKey(@"Software\Cyterex\PopGrabber");
				int maxLogfiles	= Convert.ToInt32(popgrabberKey.GetValue("MaxLogfiles", 0));
				int level = Convert.ToInt32(popgrabberKey.GetValue("ReportLevel", 3));
				postmaster = popgrabberKey.GetValue("Postmaster", @"postmaster@cyterex.local").ToString();
				// Must be set before PopGrabberThread is built, because its constructor reports
				// this value.
				interval = Convert.ToInt32(popgrabberKey.GetValue("Interval", 0));
				servicePath = popgrabberKey.GetValue("ApplicationPath").ToString();

				logger = new LogReporter(servicePath, maxLogfiles, level);
				// Written while the reporter still has its default level 3, so this line always
				// reaches the event log; the configured level applies from the next call.
				reporter.ReportInformation("Report Level: " + level.ToString());
				reporter.ReportLevel = level;
			}
			catch (Exception e)
			{
				reporter.ReportError(@"Could not read settings from registry. Running the PopGrabber Manager may help correct this error: " + e.Message);
				// Returns without creating the worker or starting the timer, so the service keeps
				// running but never downloads.
				return;
			}

			// Built after the logger because its constructor loads accounts and logs through
			// PopGrabber.logger.
			popgrabberThread = new PopGrabberThread(servicePath, postmaster);

			logger.ReportLog("PopGrabber Service started", 0);
			elapsed = 0;
			timer.Start();
		}
		
		protected override void OnStop()
		{
			reporter.ReportInformation("PopGrabber Service is shutting down.");
			// logger is null when the settings could not be read.
			if (logger != null) logger.CloseLog();
		}

		protected override void OnCustomCommand(int command)
		{
			// Custom service commands use codes from 128 upward; other values are ignored.
			switch (command)
			{
				case 128: //Reload command
					reloadAccounts = true;
					if (logger != null) logger.ReportLog("PopGrabber accounts refresh command received", 3);
					break;
				case 129: //Download command
					// During a download the timer is stopped, so a manual request made then is
					// ignored rather than starting a second run.
					if (timer.Enabled)
					{
						timer.Stop();
						// Calls the handler directly on the command thread; -1 makes it skip both
						// the tick count and the interval-0 shutoff.
						elapsed = -1;
						timer_Elapsed(null, null);
					}
					break;
			}
		}

		public static void ProcessAccounts()
		{
			// Each download runs on a new thread so the timer callback returns at once.
			ThreadStart pop3dTS = new ThreadStart(popgrabberThread.DoWork);
			System.Threading.Thread pop3dThread = new System.Threading.Thread(pop3dTS);
			pop3dThread.Start();
		}		

		/// <summary>
		/// With interval 5, ticks one to four raise elapsed to 4 and return; on the fifth, 5 &lt; 5
		/// fails, the timer stops and the download starts. The timer stays stopped until DoWork
		/// restarts it, so runs never overlap and the next countdown starts after the run ends.
		/// </summary>
		public static void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (reloadAccounts)
			{
				popgrabberThread.LoadAccounts();
				reloadAccounts = false;
			}

			if (elapsed != -1)
			{
				if (interval == 0) return;

				if (++elapsed < interval) return;

				timer.Stop();
			}
			else
			{
				logger.ReportLog("Manual download started", 2);
			}

			// Resetting here also clears the -1 of a manual download.
			elapsed = 0;

			ProcessAccounts();
		}
	}


	/*--------------------------------------------------------------------------*/
	/* The LogReporter logs reports to files									*/
	/*--------------------------------------------------------------------------*/

	#region LogReporter

	public class LogReporter
	{
		private StreamWriter logFile;
		private string servicepath;
		private int logfiles;
		private int level;
		/// <summary>
		/// Day of the month of the open file; 0 makes the first call set it and open a file.
		/// </summary>
		private int currentDay;

		/// <summary>
		/// level is the highest message level ReportLog writes: with level 2, messages at 0 to 2
		/// are written and level 3 is dropped. logfiles is how many days of log files to keep; 0
		/// keeps them all.
		/// </summary>
		public LogReporter(string servicepath, int logfiles, int level)
		{
			this.servicepath = servicepath;
			this.logfiles = logfiles;
			this.level = level;
			this.currentDay = 0;
		}
		
		// The download thread and the service's commands log through the same writer.
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void ReportLog(String text, int level)
		{
			//Check if enough detailed
			if (level > this.level) return;


			//Close current log if day has changed
			if (currentDay != DateTime.Now.Day) 
			{
				currentDay = DateTime.Now.Day;
				
				// Closing on a day change makes the next block open a new file named for the new
				// day.
				if (logFile != null)
				{
					try
					{
						logFile.Close();
					}
					catch {}

					logFile = null;
				}
			}


			//Open file for current day if must create
			String logfilename;
			// Reached on the first write after start, after a day change, or after a failed open,
			// so the old-file cleanup runs each of those times.
			if (logFile == null) 
			{
				//Delete old files
				if (logfiles > 0)
				{
					string[] files = Directory.GetFiles(servicepath, "*.log");
					DateTime today = DateTime.Now;
					DateTime latestdate = today.AddDays(-logfiles);
					DateTime date;
					String compactDate = "";

					foreach (string filename in files)
					{
						try
						{
							// Names are expected to end in eight digits for year, month and day
							// followed by the four-character .log extension; a shorter or
							// non-numeric name throws, is reported as a warning and skipped.
							compactDate = filename.Substring(filename.Length - 12, 8);
	        
							date = new DateTime(Convert.ToInt32(compactDate.Substring(0, 4)),
								Convert.ToInt32(compactDate.Substring(4, 2)),
								Convert.ToInt32(compactDate.Substring(6, 2)));

							// latestdate keeps the current time of day while date is midnight, so
							// with logfiles 7 a file dated seven days back is deleted and one
							// dated six days back is kept.
							if (date < latestdate)
							{
								File.Delete(filename);
								PopGrabber.reporter.ReportInformation("Logfile " + compactDate + " deleted");
								PopGrabber.reporter.ReportInformation("Date: " + date.ToShortDateString());
								PopGrabber.reporter.ReportInformation("Latest Date: " + latestdate.ToShortDateString());
							}
						}
						catch
						{
							PopGrabber.reporter.ReportWarning("Error while processing logfile " + compactDate);
						}
					}
				}

				// The name is eg plus the year, the two-digit month and the two-digit day,
				// matching the eight digits the cleanup reads back.
				logfilename = "eg";
				if (DateTime.Now.Month < 10) logfilename += DateTime.Now.Year.ToString() + "0" + DateTime.Now.Month.ToString();
					else logfilename += DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString();
				if (DateTime.Now.Day < 10) logfilename += "0" + DateTime.Now.Day.ToString() + ".log";
					else logfilename += DateTime.Now.Day.ToString() + ".log";

				try
				{
					// Shared for writing too: the control panel reads the log while the service runs, and under Mono
					// (whose file sharing keeps the first opener's mode while any reader is open) a restarted service
					// could not reopen it.
					logFile = new StreamWriter(new FileStream(servicepath + @"\" + logfilename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.Unicode);
				}
				catch (Exception e)
				{
					PopGrabber.reporter.ReportError("Can not create Logfile: " + e.Message);
					// logFile stays null, so the next call tries to open the file again; this
					// message is lost.
					return;
				}

				
			}
			

			//Write to log
			try
			{
				// {0:s} is the sortable date-time pattern; flushing after each line lets readers
				// of the shared file see entries at once.
				logFile.WriteLine("{0:s}: {1}", DateTime.Now, text);
				logFile.Flush();
			}
			catch (Exception e)
			{
				PopGrabber.reporter.ReportError("Can not write to Logfile: " + e.Message);
			}
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void CloseLog()
		{
			try
			{
				// Any exception is ignored, including when no file was ever opened.
				logFile.Close();	
			}
			catch {}
		}
	}

	
	#endregion



	/*--------------------------------------------------------------------------*/
	/* The PopGrabberThread handles all accounts								*/
	/*--------------------------------------------------------------------------*/

	#region PopGrabberThread

	public class PopGrabberThread
	{
		/// <summary>
		/// Replaced as a whole each time LoadAccounts runs.
		/// </summary>
		public GrabberAccounts accounts;

		private string postmaster;
		private string servicePath;

		public PopGrabberThread(string servicePath, string postmaster)
		{
			this.servicePath = servicePath;
			this.postmaster = postmaster;
			
			LoadAccounts();		
			if (PopGrabber.interval != 0)
			{
				PopGrabber.reporter.ReportInformation("PopGrabber Started: " +
				accounts.Count.ToString() + " account(s) loaded, download interval set to " +
				PopGrabber.interval.ToString() + " minute(s).");
			}
			else
			{
				PopGrabber.reporter.ReportInformation("PopGrabber Started: " +
				accounts.Count.ToString() + " account(s) loaded, automatic download is deactivated.");
			}
		}

		/// <summary>
		/// Accounts are processed one after another; failures inside one account are handled in
		/// ProcessAccount, so the remaining accounts still run.
		/// </summary>
		public void DoWork()
		{	
			try
			{
				PopGrabber.logger.ReportLog("Starting POP3 Download for " + accounts.Count + " accounts.", 0);
				foreach(GrabberAccount account in accounts)
				{
					if (account.IsActive)
					{
						PopGrabber.logger.ReportLog("Processing account " + account.POPUsername + " on server " + account.POPServer, 1);
						ProcessAccount(account);
					}
					else
					{
						PopGrabber.logger.ReportLog("Account '" + account.POPUsername + "' on server '" + 
							account.POPServer + "' is deactivated", 1);
					}
				}

				PopGrabber.logger.ReportLog("Finished Processing " + accounts.Count + " accounts.", 0);
			}
			catch
			{
			}
			finally
			{
				// Restarts the countdown whatever happened, since timer_Elapsed stopped the timer
				// before starting this run.
				PopGrabber.timer.Start();
			}
		}


		/// <summary>
		/// Connects and logs in, then for each message downloads it, forwards it over a fresh SMTP
		/// connection to the account's SMTPEmail, and deletes it from the POP3 server only after
		/// the send succeeded. Any failure is logged, closes the open connections and abandons the
		/// rest of this account's messages.
		/// </summary>
		private void ProcessAccount(GrabberAccount account)
		{
			try 
			{
				POP3Server pop3Mailer = new POP3Server(account.POPServer, account.POPPort, 60);

				PopGrabber.logger.ReportLog("Establishing POP3 connection to " + account.POPServer + " on port " + account.POPPort.ToString(), 3);

				if (!pop3Mailer.Connect())
				{
					PopGrabber.logger.ReportLog("Error connecting to POP3 Server: " + pop3Mailer.LastError, 0);
					return;
				}


				PopGrabber.logger.ReportLog("Logging in to POP3 Server", 3);

				if (!pop3Mailer.Authenticate(account.POPUsername, account.POPPassword, account.UseAPOP))
				{
					PopGrabber.logger.ReportLog("Could not login to POP3 Server: " + pop3Mailer.LastError, 0);
					pop3Mailer.Disconnect();
					return;
				}


				PopGrabber.logger.ReportLog("Retrieving message count", 3);

				int messageCount = pop3Mailer.GetMessageCount();

				// -1 signals that the count request failed.
				if (messageCount == -1)
				{
					PopGrabber.logger.ReportLog("Error retrieving message count: " + pop3Mailer.LastError, 1);
					pop3Mailer.Disconnect();
					return;
				}

				if (messageCount == 0)
				{
					PopGrabber.logger.ReportLog("No messages on server", 1);
					pop3Mailer.Disconnect();
					return;
				}

				PopGrabber.logger.ReportLog(messageCount.ToString()	+ " message(s) on server", 1);

				// Messages are numbered from 1 to messageCount.
				for (int i = 1; i <= messageCount; i++)
				{
					PopGrabber.logger.ReportLog("Retrieving message " + i.ToString(), 3);

					using (Email message = pop3Mailer.GetMessage(i)) 
					{
						if (message == null)
						{
							PopGrabber.logger.ReportLog("Error downloading message " + i.ToString() + ": " + pop3Mailer.LastError, 0);
							pop3Mailer.Disconnect();
							return;
						}

						PopGrabber.logger.ReportLog("Message " + i.ToString() + " succesfully downloaded", 3);

					
						// A new SMTP connection is opened for each message and closed at the end
						// of its iteration.
						SMTPServer smtpMailer = new SMTPServer(account.SMTPServer, account.SMTPPort, 60);

						PopGrabber.logger.ReportLog("Connecting to SMTP Server " + account.SMTPServer + " on port " + account.SMTPPort.ToString(), 3);

						if (!smtpMailer.Connect())
						{
							PopGrabber.logger.ReportLog("Error connecting to SMTP Server (" + account.SMTPServer + "): " + smtpMailer.LastError, 0);
							pop3Mailer.Disconnect();
							return;
						}


						PopGrabber.logger.ReportLog("Forwarding message to " + account.SMTPEmail, 3);

						if (smtpMailer.SendMessage(message, account.SMTPEmail))
						{
							PopGrabber.logger.ReportLog("Deleting message from POP3 Server", 3);

							if (!pop3Mailer.DeleteMessage(i))
							{
								PopGrabber.logger.ReportLog("Error deleting message " + i.ToString() + ": " + pop3Mailer.LastError, 0);
								smtpMailer.Disconnect();
								pop3Mailer.Disconnect();
								return;
							}
						}
						else
						{
							PopGrabber.logger.ReportLog("Error forwarding message " + i.ToString() + " from " + message.Sender + 
								" to " + account.POPUsername + ": " + smtpMailer.LastError, 0);
							smtpMailer.Disconnect();
							pop3Mailer.Disconnect();
							return;
						}

						PopGrabber.logger.ReportLog("Disconnecting from SMTP Server", 3);
						// A failed SMTP disconnect is only logged; by then the message was already
						// sent and deleted.
						if (!smtpMailer.Disconnect())
						{
							PopGrabber.logger.ReportLog("Error disconnecting from SMTP Server: " + smtpMailer.LastError, 2);
						}
					}
				}

				// Reached only when no message failed, since every failure returns earlier.
				PopGrabber.logger.ReportLog(messageCount.ToString() + " messages forwarded to SMTP Server.", 1);

				if (pop3Mailer.Disconnect())
					PopGrabber.logger.ReportLog("Succesfully disconnected from POP3 Server", 3);
				else
					PopGrabber.logger.ReportLog("Error while disconnecting from POP3 Server: " + pop3Mailer.LastError, 3);
			} 
			catch (Exception e) { 
				PopGrabber.logger.ReportLog("Download from this account aborted due to an error: " + e.Message, 0);
			}
		}

		/// <summary>
		/// Reads the accounts from GrabberAccounts.bin in the service folder with BinaryFormatter;
		/// if the file is missing or cannot be read, an empty list is used. Only the first three
		/// accounts are kept.
		/// </summary>
		public void LoadAccounts()
		{
			Stream stream = null;
			try
			{
				IFormatter formatter = new BinaryFormatter();
				stream = new FileStream(this.servicePath + @"\GrabberAccounts.bin", FileMode.Open, FileAccess.Read, FileShare.Read);
	
				accounts = (GrabberAccounts)formatter.Deserialize(stream);
			}
			catch {
				accounts = new GrabberAccounts();
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}

			while (accounts.Count > 3) accounts.RemoveAt(3);

			PopGrabber.logger.ReportLog(accounts.Count.ToString() + " accounts loaded", 2);
		}
	}

	#endregion



	/*--------------------------------------------------------------------------*/
	/* The ServiceReporter reports warnings and errors to the NT Event reporter */
	/*--------------------------------------------------------------------------*/
	#region ServiceReporter

	public class ServiceReporter
	{
		/// <summary>
		/// Errors are always written; warnings need level 1 or more and information needs level 2
		/// or more.
		/// </summary>
		private int reportlevel;

		public int ReportLevel
		{
			get { return reportlevel; }
			set { reportlevel = value; }
		}
		
		public ServiceReporter()
		{
			// Registers the PopGrabber source in its own PopGrabberLog when it does not exist yet;
			// a failure to create it is ignored.
			if (!EventLog.SourceExists("PopGrabber"))
			{
				try
				{
					EventLog.CreateEventSource("PopGrabber", "PopGrabberLog");
				}
				catch (Exception) {}
			}

			reportlevel = 3;
		}

		public void ReportError(string text)
		{
			try
			{
				// Each report opens a new EventLog handle; write failures are swallowed so
				// reporting never interrupts the service.
				EventLog NTEventLog = new EventLog();
				NTEventLog.Source = "PopGrabber";
				NTEventLog.WriteEntry(text, EventLogEntryType.Error);
			}
			catch {}
		}

		public void ReportInformation(string text)
		{
			if (reportlevel < 2) return;
		
			try
			{
				EventLog NTEventLog = new EventLog();
				NTEventLog.Source = "PopGrabber";
				NTEventLog.WriteEntry(text, EventLogEntryType.Information);
			}
			catch {}
		}

		public void ReportWarning(string text)
		{
			if (reportlevel < 1) return;
			
			try
			{
				EventLog NTEventLog = new EventLog();
				NTEventLog.Source = "PopGrabber";
				NTEventLog.WriteEntry(text, EventLogEntryType.Warning);
			}
			catch {}
		}
	}

	#endregion
}
