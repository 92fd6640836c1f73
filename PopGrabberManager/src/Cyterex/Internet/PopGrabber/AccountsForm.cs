using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Cyterex.Internet.PopGrabber
{
	/// <summary>
	/// Lists the accounts that the service loads (GrabberAccounts.bin in the ApplicationPath folder), a row an
	/// account whose check box is IsActive. OK writes them back; Cancel writes nothing.
	/// </summary>
	public class AccountsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListView accountsListView;

		private System.Windows.Forms.ColumnHeader serverColumnHeader;

		private System.Windows.Forms.ColumnHeader userColumnHeader;

		private System.Windows.Forms.ColumnHeader forwardColumnHeader;

		private System.Windows.Forms.Button addButton;

		private System.Windows.Forms.Button editButton;

		private System.Windows.Forms.Button removeButton;

		private System.Windows.Forms.Button okButton;

		private System.Windows.Forms.Button cancelButton;

		public AccountsForm()
		{
			InitializeComponent();

			try
			{
				using (Stream localAccountsStream = File.OpenRead(accountsFileName()))
				{
					// Any error is caught below, including a file that does not hold a
					// GrabberAccounts list. The list then starts empty, and OK replaces the file
					// with what is shown.
					foreach (GrabberAccount account in (GrabberAccounts)new BinaryFormatter().Deserialize(localAccountsStream))
					{
						accountsListView.Items.Add(accountItem(account));
					}
				}
			}

			catch
			{
				// No file yet: no accounts.
			}
		}

		private void InitializeComponent()
		{
			this.accountsListView = new System.Windows.Forms.ListView();
			this.serverColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.userColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.forwardColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.addButton = new System.Windows.Forms.Button();
			this.editButton = new System.Windows.Forms.Button();
			this.removeButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();

			this.accountsListView.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.accountsListView.CheckBoxes = true;
			this.accountsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.serverColumnHeader, this.userColumnHeader, this.forwardColumnHeader });
			this.accountsListView.FullRowSelect = true;
			this.accountsListView.HideSelection = false;
			this.accountsListView.Location = new System.Drawing.Point(8, 8);
			this.accountsListView.MultiSelect = false;
			this.accountsListView.Name = "accountsListView";
			this.accountsListView.Size = new System.Drawing.Size(424, 200);
			this.accountsListView.TabIndex = 0;
			this.accountsListView.View = System.Windows.Forms.View.Details;
			this.accountsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.accountsListView_ColumnClick);

			this.serverColumnHeader.Text = "POP3 server";
			this.serverColumnHeader.Width = 140;
			this.userColumnHeader.Text = "User name";
			this.userColumnHeader.Width = 120;
			this.forwardColumnHeader.Text = "Forward to";
			this.forwardColumnHeader.Width = 160;

			this.addButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.addButton.Location = new System.Drawing.Point(440, 8);
			this.addButton.Name = "addButton";
			this.addButton.TabIndex = 1;
			this.addButton.Text = "Add...";
			this.addButton.Click += new System.EventHandler(this.addButton_Click);

			this.editButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.editButton.Location = new System.Drawing.Point(440, 40);
			this.editButton.Name = "editButton";
			this.editButton.TabIndex = 2;
			this.editButton.Text = "Edit...";
			this.editButton.Click += new System.EventHandler(this.editButton_Click);

			this.removeButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.removeButton.Location = new System.Drawing.Point(440, 72);
			this.removeButton.Name = "removeButton";
			this.removeButton.TabIndex = 3;
			this.removeButton.Text = "Remove";
			this.removeButton.Click += new System.EventHandler(this.removeButton_Click);

			this.okButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.okButton.Location = new System.Drawing.Point(440, 152);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 4;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);

			this.cancelButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(440, 184);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 5;
			this.cancelButton.Text = "Cancel";

			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(524, 216);
			this.Controls.Add(this.accountsListView);
			this.Controls.Add(this.addButton);
			this.Controls.Add(this.editButton);
			this.Controls.Add(this.removeButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AccountsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "PopGrabber Accounts";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Registry.GetValue returns null when the key or value is missing. It only reads, so no
		/// write access to the key is needed here.
		/// </summary>
		private static string accountsFileName()
		{
			// Without an ApplicationPath the folder is the program's own, as for the log in MainForm.
			object localApplicationPath = Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\" + Application.CompanyName + "\\" + Application.ProductName, "ApplicationPath", null);
			return (localApplicationPath ?? Application.StartupPath) + "\\GrabberAccounts.bin";
		}

		private static ListViewItem accountItem(GrabberAccount account)
		{
			// The subitems follow the column order server, user, forward. The sort comparer is
			// given the clicked column's index.
			ListViewItem localAccountItem = new ListViewItem(new string[] { account.POPServer, account.POPUsername, account.SMTPEmail });
			localAccountItem.Checked = account.IsActive;
			localAccountItem.Tag = account;
			return localAccountItem;
		}

		private void accountsListView_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
		{
			// The order flips on every click, even when a different column is clicked.
			accountsListView.Sorting = accountsListView.Sorting == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
			accountsListView.ListViewItemSorter = new ListViewItemComparer(e.Column);
		}

		private void addButton_Click(object sender, System.EventArgs e)
		{
			AccountSettingsForm localAccountSettingsForm = new AccountSettingsForm();
			localAccountSettingsForm.Account = new GrabberAccount();

			if (localAccountSettingsForm.ShowDialog(this) == DialogResult.OK)
			{
				accountsListView.Items.Add(accountItem(localAccountSettingsForm.Account));
			}
		}

		private void editButton_Click(object sender, System.EventArgs e)
		{
			if (accountsListView.SelectedItems.Count == 0) return;

			ListViewItem localAccountItem = accountsListView.SelectedItems[0];
			AccountSettingsForm localAccountSettingsForm = new AccountSettingsForm();
			localAccountSettingsForm.Account = (GrabberAccount)localAccountItem.Tag;
			// The check box state is copied in first, so the dialog sees the current on/off choice
			// rather than the saved one.
			localAccountSettingsForm.Account.IsActive = localAccountItem.Checked;

			if (localAccountSettingsForm.ShowDialog(this) == DialogResult.OK)
			{
				accountsListView.Items[localAccountItem.Index] = accountItem(localAccountSettingsForm.Account);
			}
		}

		private void removeButton_Click(object sender, System.EventArgs e)
		{
			if (accountsListView.SelectedItems.Count == 0) return;

			accountsListView.Items.Remove(accountsListView.SelectedItems[0]);
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			GrabberAccounts localAccounts = new GrabberAccounts();

			// Up to this point check boxes change only the list. Here each state is copied into
			// its account before saving.
			foreach (ListViewItem localAccountItem in accountsListView.Items)
			{
				((GrabberAccount)localAccountItem.Tag).IsActive = localAccountItem.Checked;
				localAccounts.Add((GrabberAccount)localAccountItem.Tag);
			}

			// File.Create replaces any existing file. The file is written only here, on OK.
			using (Stream localAccountsStream = File.Create(accountsFileName()))
			{
				new BinaryFormatter().Serialize(localAccountsStream, localAccounts);
			}

			this.DialogResult = DialogResult.OK;
		}
	}
}
