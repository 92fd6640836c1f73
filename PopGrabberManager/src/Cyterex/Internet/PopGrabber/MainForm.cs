/*
 * A Windows Forms control panel that starts, stops and sends custom commands to the "PopGrabber"
 * Windows service and shows the tail of its daily log file. On load it tries to start the service,
 * then opens today's log and shows its last part. After that, a file watcher and a one-second
 * timer append new log text through one shared reader, while a folder watcher and the timer's day
 * check reopen the log. Both text boxes trim text from the front as they fill up.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Cyterex.Internet.PopGrabber
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox logTextBox;

		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.TextBox popLogTextBox;

		private System.IO.FileSystemWatcher popLogFilesWatcher;

		private System.IO.FileSystemWatcher popLogFolderWatcher;

		private System.Windows.Forms.ImageList statusBarImages;

		private System.Windows.Forms.ToolBarButton popLogTextBoxContextMenuSeparator;

		private System.Windows.Forms.PictureBox accountsPictureBox;

		private System.Windows.Forms.PictureBox downloadPictureBox;

		private System.Windows.Forms.PictureBox stopServicePictureBox;

		private System.Windows.Forms.PictureBox startServicePictureBox;

		private System.Windows.Forms.Timer pollLogTimer;

		/// <summary>
		/// Reader shared by loadLogFile, readEPopGrabberLogFile and changePopLog. It stays open at
		/// its read position, so each ReadToEnd returns only the text added since the previous
		/// read.
		/// </summary>
		private System.IO.StreamReader popLogFile;

		/// <summary>
		/// Day of month seen at the previous timer tick. It differs from today only after midnight,
		/// which is the cue to switch to the new day's log file.
		/// </summary>
		private int pollDay = DateTime.Now.Day;

		public MainForm()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.logTextBox = new System.Windows.Forms.TextBox();
			this.popLogTextBox = new System.Windows.Forms.TextBox();
			this.popLogFilesWatcher = new System.IO.FileSystemWatcher();
			this.popLogFolderWatcher = new System.IO.FileSystemWatcher();
			this.statusBarImages = new System.Windows.Forms.ImageList(this.components);
			this.popLogTextBoxContextMenuSeparator = new System.Windows.Forms.ToolBarButton();
			this.accountsPictureBox = new System.Windows.Forms.PictureBox();
			this.downloadPictureBox = new System.Windows.Forms.PictureBox();
			this.stopServicePictureBox = new System.Windows.Forms.PictureBox();
			this.startServicePictureBox = new System.Windows.Forms.PictureBox();
			this.pollLogTimer = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.popLogFilesWatcher)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.popLogFolderWatcher)).BeginInit();
			this.SuspendLayout();

			this.logTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.logTextBox.Location = new System.Drawing.Point(0, 64);
			this.logTextBox.MaxLength = 1024;
			this.logTextBox.Multiline = true;
			this.logTextBox.Name = "logTextBox";
			this.logTextBox.ReadOnly = true;
			this.logTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.logTextBox.Size = new System.Drawing.Size(540, 176);
			this.logTextBox.TabIndex = 0;
			this.logTextBox.Text = "";
			this.logTextBox.TextChanged += new System.EventHandler(this.logTextBox_TextChanged);

			this.popLogTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.popLogTextBox.Location = new System.Drawing.Point(0, 248);
			this.popLogTextBox.MaxLength = 65535;
			this.popLogTextBox.Multiline = true;
			this.popLogTextBox.Name = "popLogTextBox";
			this.popLogTextBox.ReadOnly = true;
			this.popLogTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.popLogTextBox.Size = new System.Drawing.Size(540, 228);
			this.popLogTextBox.TabIndex = 4;
			this.popLogTextBox.Text = "";
			this.popLogTextBox.TextChanged += new System.EventHandler(this.popLogTextBox_TextChanged);

			this.popLogFilesWatcher.EnableRaisingEvents = true;
			this.popLogFilesWatcher.NotifyFilter = System.IO.NotifyFilters.LastWrite;
			this.popLogFilesWatcher.SynchronizingObject = this;
			this.popLogFilesWatcher.Changed += new System.IO.FileSystemEventHandler(this.popLogFileWatcher_Changed);

			this.popLogFolderWatcher.EnableRaisingEvents = true;
			this.popLogFolderWatcher.IncludeSubdirectories = true;
			this.popLogFolderWatcher.NotifyFilter = System.IO.NotifyFilters.LastAccess;
			this.popLogFolderWatcher.SynchronizingObject = this;
			this.popLogFolderWatcher.Created += new System.IO.FileSystemEventHandler(this.popLogFolderWatcher_Created);

			this.statusBarImages.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.statusBarImages.ImageSize = new System.Drawing.Size(32, 32);
			this.statusBarImages.TransparentColor = System.Drawing.Color.Transparent;

			this.popLogTextBoxContextMenuSeparator.ImageIndex = 0;

			this.accountsPictureBox.BackColor = System.Drawing.Color.Transparent;
			this.accountsPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("accountsPictureBox.Image")));
			this.accountsPictureBox.Location = new System.Drawing.Point(80, 8);
			this.accountsPictureBox.Name = "accountsPictureBox";
			this.accountsPictureBox.Size = new System.Drawing.Size(48, 48);
			this.accountsPictureBox.TabIndex = 6;
			this.accountsPictureBox.TabStop = false;
			this.accountsPictureBox.Click += new System.EventHandler(this.accountsPictureBox_Click);
			this.accountsPictureBox.MouseEnter += new System.EventHandler(this.controlPictureBox_MouseEnter);
			this.accountsPictureBox.MouseLeave += new System.EventHandler(this.controlPictureBox_MouseLeave);

			this.downloadPictureBox.BackColor = System.Drawing.Color.Transparent;
			this.downloadPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("downloadPictureBox.Image")));
			this.downloadPictureBox.Location = new System.Drawing.Point(16, 8);
			this.downloadPictureBox.Name = "downloadPictureBox";
			this.downloadPictureBox.Size = new System.Drawing.Size(48, 48);
			this.downloadPictureBox.TabIndex = 7;
			this.downloadPictureBox.TabStop = false;
			this.downloadPictureBox.Click += new System.EventHandler(this.downloadPictureBox_Click);
			this.downloadPictureBox.MouseEnter += new System.EventHandler(this.controlPictureBox_MouseEnter);
			this.downloadPictureBox.MouseLeave += new System.EventHandler(this.controlPictureBox_MouseLeave);

			this.stopServicePictureBox.BackColor = System.Drawing.Color.Transparent;
			this.stopServicePictureBox.Image = ((System.Drawing.Image)(resources.GetObject("stopServicePictureBox.Image")));
			this.stopServicePictureBox.Location = new System.Drawing.Point(144, 8);
			this.stopServicePictureBox.Name = "stopServicePictureBox";
			this.stopServicePictureBox.Size = new System.Drawing.Size(48, 48);
			this.stopServicePictureBox.TabIndex = 8;
			this.stopServicePictureBox.TabStop = false;
			this.stopServicePictureBox.Click += new System.EventHandler(this.stopServicePictureBox_Click);
			this.stopServicePictureBox.MouseEnter += new System.EventHandler(this.controlPictureBox_MouseEnter);
			this.stopServicePictureBox.MouseLeave += new System.EventHandler(this.controlPictureBox_MouseLeave);

			this.startServicePictureBox.BackColor = System.Drawing.Color.Transparent;
			this.startServicePictureBox.Image = ((System.Drawing.Image)(resources.GetObject("startServicePictureBox.Image")));
			this.startServicePictureBox.Location = new System.Drawing.Point(208, 8);
			this.startServicePictureBox.Name = "startServicePictureBox";
			this.startServicePictureBox.Size = new System.Drawing.Size(48, 48);
			this.startServicePictureBox.TabIndex = 9;
			this.startServicePictureBox.TabStop = false;
			this.startServicePictureBox.Click += new System.EventHandler(this.startServicePictureBox_Click);
			this.startServicePictureBox.MouseEnter += new System.EventHandler(this.controlPictureBox_MouseEnter);
			this.startServicePictureBox.MouseLeave += new System.EventHandler(this.controlPictureBox_MouseLeave);

			this.pollLogTimer.Enabled = true;
			this.pollLogTimer.Interval = 1000;
			this.pollLogTimer.Tick += new System.EventHandler(this.pollLogTimer_Tick);

            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(540, 474);
			this.Controls.Add(this.startServicePictureBox);
			this.Controls.Add(this.stopServicePictureBox);
			this.Controls.Add(this.downloadPictureBox);
			this.Controls.Add(this.accountsPictureBox);
			this.Controls.Add(this.popLogTextBox);
			this.Controls.Add(this.logTextBox);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimumSize = new System.Drawing.Size(344, 344);
			this.Name = "MainForm";
			this.Text = "PopGrabber Control Panel";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.MainForm_HelpRequested);
			this.Activated += new System.EventHandler(this.MainForm_Activated);

			((System.ComponentModel.ISupportInitialize)(this.popLogFilesWatcher)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.popLogFolderWatcher)).EndInit();
            this.ResumeLayout(false);
		}

		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}

		/// <summary>
		/// A missing or unreachable service makes startEPopGrabberService throw. The error is
		/// logged, and the log file is loaded anyway.
		/// </summary>
		private void MainForm_Load(object sender, System.EventArgs e)
		{
			try
			{
				startEPopGrabberService();
			}

			catch
			{
				logTextBox.AppendText("Failed to establish to PopGrabber Service.\r\n");
				logTextBox.AppendText("The PopGrabber service may not be installed on this machine.\r\n");
			}

			loadLogFile();
		}

		/// <summary>
		/// Cancel keeps the form open. Otherwise both watchers are switched off so no further file
		/// events reach the closing form.
		/// </summary>
		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (MessageBox.Show("Are you sure you wish to exit?", "PopGrabber", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
			{
				e.Cancel = true;
				return;
			}

			try
			{
				popLogFilesWatcher.EnableRaisingEvents = false;
				popLogFolderWatcher.EnableRaisingEvents = false;
			}
			
			catch
			{
			}
		}

		/// <summary>
		/// Shared hover highlight for all four picture-box buttons; MouseLeave restores
		/// transparency.
		/// </summary>
		private void controlPictureBox_MouseEnter(object sender, System.EventArgs e)
		{
			((PictureBox)sender).BackColor = Color.FromKnownColor(KnownColor.ControlLightLight);
		}

		private void controlPictureBox_MouseLeave(object sender, System.EventArgs e)
		{
			((PictureBox)sender).BackColor = Color.Transparent;
		}

		private void downloadPictureBox_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Custom service commands must lie in 128–255; this sends 129. Errors are already
				// logged inside executeEPopGrabberCommand.
				executeEPopGrabberCommand(129);
			}

			catch
			{
			}
		}

		private void accountsPictureBox_Click(object sender, System.EventArgs e)
		{
			AccountsForm localAccountsForm = new AccountsForm();

			// Command 128 is sent only when the accounts dialog is closed with OK.
			if (localAccountsForm.ShowDialog(this) == DialogResult.OK)
			{
				try
				{
					executeEPopGrabberCommand(128);
				}

				catch
				{
				}
			}
		}

		private void startServicePictureBox_Click(object sender, System.EventArgs e)
		{
			try
			{
				startEPopGrabberService();
			}

			catch
			{
			logTextBox.AppendText("PopGrabber service start error.\r\n");
			}
		}

		private void stopServicePictureBox_Click(object sender, System.EventArgs e)
		{
			try
			{
				stopEPopGrabberService();
			}

			catch
			{
				logTextBox.AppendText("PopGrabber service stop error.\r\n");
			}
		}

		private void MainForm_HelpRequested(object sender, System.Windows.Forms.HelpEventArgs e)
		{
			Help.ShowHelp(this, "PopGrabber.Chm", HelpNavigator.Topic, "EPopGrabber.htm");
			e.Handled = true;
		}

		/// <summary>
		/// WaitForStatus waits up to 15 seconds and throws on timeout, so a slow start ends in the
		/// caller's catch block.
		/// </summary>
		private void startEPopGrabberService()
		{
			ServiceController localPopGrabberServiceController = new ServiceController("PopGrabber");

			if (localPopGrabberServiceController.Status != ServiceControllerStatus.Running)
			{
				logTextBox.AppendText("PopGrabber service start...\r\n");
				localPopGrabberServiceController.Start();
				localPopGrabberServiceController.WaitForStatus(ServiceControllerStatus.Running, new System.TimeSpan(0, 0, 15));

				if (localPopGrabberServiceController.Status != ServiceControllerStatus.Running)
				{
					logTextBox.AppendText("PopGrabber service start failed.\r\n");
					return;
				}

				logTextBox.AppendText("PopGrabber service start succeeded.\r\n");
				return;
			}

			logTextBox.AppendText("PopGrabber service is already running.\r\n");
		}

		/// <summary>
		/// Mirrors startEPopGrabberService, waiting up to 15 seconds for Stopped.
		/// </summary>
		private void stopEPopGrabberService()
		{
			ServiceController localPopGrabberServiceController = new ServiceController("PopGrabber");

			if (localPopGrabberServiceController.Status != ServiceControllerStatus.Stopped)
			{
				logTextBox.AppendText("PopGrabber service stop...\r\n");
				localPopGrabberServiceController.Stop();
				localPopGrabberServiceController.WaitForStatus(ServiceControllerStatus.Stopped, new System.TimeSpan(0, 0, 15));

				if (localPopGrabberServiceController.Status != ServiceControllerStatus.Stopped)
				{
					logTextBox.AppendText("PopGrabber service stop failed.\r\n");
					return;
				}

				logTextBox.AppendText("PopGrabber service stop succeeded.\r\n");
				return;
			}

			logTextBox.AppendText("PopGrabber service is already stopped.\r\n");
		}

		/// <summary>
		/// The command is sent only while the service is Running. Every exception, including one
		/// from opening the controller, is caught and logged here.
		/// </summary>
		private void executeEPopGrabberCommand(int popGrabberServiceCommand)
		{
			try
			{
				ServiceController localPopGrabberServiceController = new ServiceController("PopGrabber");

				if (localPopGrabberServiceController.Status == ServiceControllerStatus.Running)
				{
					localPopGrabberServiceController.ExecuteCommand(popGrabberServiceCommand);
				}
				
				else
				{
					logTextBox.AppendText("PopGrabber service is stopped.\r\n");
				}
			}

			catch (System.Exception re)
			{
				logTextBox.AppendText("PopGrabber service is responding with following error:\r\n" + re.Message + "\r\n");
			}
		}

		/// <summary>
		/// Builds "eg" plus year, two-digit month and two-digit day plus ".log". For example, month
		/// 3 and day 5 give eg&lt;year&gt;0305.log.
		/// </summary>
		private void loadLogFile()
		{
			string localLogFileName = "eg";

			if (DateTime.Now.Month < 10)
			{
				localLogFileName += DateTime.Now.Year.ToString() + "0" + DateTime.Now.Month.ToString();
			}

			else
			{
				localLogFileName += DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString();
			}

			if (DateTime.Now.Day < 10)
			{
				localLogFileName += "0" + DateTime.Now.Day.ToString() + ".log";
			}
			
			else
			{
				localLogFileName += DateTime.Now.Day.ToString() + ".log";
			}

			string localLogFilePath;

	        try
            {
			    // The folder comes from the HKLM ApplicationPath value, with the startup folder as
			    // the default. Any registry failure, such as lacking the write access CreateSubKey
			    // needs, also falls back to the startup folder.
			    RegistryKey localRegistryKey = Registry.LocalMachine.CreateSubKey("Software\\" + Application.CompanyName + "\\" + Application.ProductName);
			    localLogFilePath = localRegistryKey.GetValue("ApplicationPath", Application.StartupPath).ToString();
			    localRegistryKey.Close();
		    }

		    catch
            {
                localLogFilePath = Application.StartupPath;
		    }

			try
			{
				// Read as UTF-16, with sharing that lets the writer keep the file open. If the
				// file cannot be opened (for example, it does not exist yet), the method returns
				// and the watchers keep their previous settings.
				popLogFile = new System.IO.StreamReader(new System.IO.FileStream(localLogFilePath + "\\" + localLogFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Write | System.IO.FileShare.ReadWrite), System.Text.Encoding.Unicode);
			}

			catch
			{
				return;
			}

			// Show only the last 4096 bytes of a large log. After the seek, ReadLine drops the
			// partly cut first line. For example, a 10000-byte file starts reading at byte 5904
			// and then skips to the next line break. The tail replaces what is shown, so a reload
			// does not show the same lines twice.
			if (popLogFile.BaseStream.Length > 4096)
			{
				popLogFile.BaseStream.Position = popLogFile.BaseStream.Length - 4096;
				popLogFile.ReadLine();
			}

			popLogTextBox.Clear();
			popLogTextBox.AppendText(popLogFile.ReadToEnd());

			// The file watcher reacts to size changes of today's file only. The folder watcher
			// reports any file created in the folder, and that triggers a reload through
			// changePopLog.
			popLogFilesWatcher.Path = localLogFilePath;
			popLogFilesWatcher.Filter = localLogFileName;
			popLogFilesWatcher.NotifyFilter = NotifyFilters.Size;

			popLogFolderWatcher.Path = localLogFilePath;
			popLogFolderWatcher.Filter = string.Empty;
			popLogFolderWatcher.NotifyFilter = NotifyFilters.FileName;

			popLogFilesWatcher.EnableRaisingEvents = true;
			popLogFolderWatcher.EnableRaisingEvents = true;
		}

		private void popLogFileWatcher_Changed(object sender, System.IO.FileSystemEventArgs e)
		{
			readEPopGrabberLogFile();
		}

		private void readEPopGrabberLogFile()
		{
			try
			{
				// Reads from the reader's current position. If this throws (the reader is null,
				// closed or broken), the log is reloaded from scratch.
				popLogTextBox.AppendText(popLogFile.ReadToEnd());
			}

			catch
			{
				loadLogFile();
			}

		}

		private void popLogFolderWatcher_Created(object sender, System.IO.FileSystemEventArgs e)
		{
			changePopLog();
		}

		private void changePopLog()
		{
			try
			{
				// A null or already closed reader is ignored; the reload opens a fresh one.
				popLogFile.Close();
			}

			catch
			{
			}

			loadLogFile();
		}

		private void logTextBox_TextChanged(object sender, System.EventArgs e)
		{
			// With MaxLength 1024, trimming starts above 924 characters and removes the first 512.
			// The Text assignment raises TextChanged again, but the shorter text is below the
			// threshold.
			if (logTextBox.Text.Length > (logTextBox.MaxLength - 100))
			{
				logTextBox.Text = logTextBox.Text.Remove(0, logTextBox.MaxLength / 2);
			}
		}

		private void popLogTextBox_TextChanged(object sender, System.EventArgs e)
		{
			// The limit is checked on twice the length, so trimming starts above 32255 characters.
			// For example, 32300 characters lose their first 16150.
			if (popLogTextBox.Text.Length * 2 > (popLogTextBox.MaxLength - 1024))
			{
				popLogTextBox.Text = popLogTextBox.Text.Remove(0, popLogTextBox.Text.Length / 2);
			}
		}

		private void MainForm_Activated(object sender, System.EventArgs e)
		{
			// Moving the caret to the end scrolls the newest log lines into view whenever the form
			// is activated.
			popLogTextBox.SelectionStart = popLogTextBox.Text.Length;
			popLogTextBox.ScrollToCaret();
		}

		private void pollLogTimer_Tick(object sender, System.EventArgs e)
		{
			// At a day change, the new day's file is opened before the usual read. The read then
			// continues from the new reader.
			if (DateTime.Now.Day != pollDay)
			{
				pollDay = DateTime.Now.Day;
				changePopLog();
			}

			readEPopGrabberLogFile();
		}
	}
}
