/*
 * A modal dialog that edits one GrabberAccount. On Load it copies the account's POP3 and SMTP
 * fields into the controls, and OK copies them back and sets DialogResult to OK. Cancel closes the
 * form without writing anything. ListViewItemComparer orders ListView rows by the text of one
 * subitem, following the list's Sorting direction.
 */
using System;
using System.ServiceProcess;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using Cyterex.Internet.PopGrabber;

public sealed partial class AccountSettingsForm : System.Windows.Forms.Form
{
	#region UI Code

	#region Class variables

	/// <summary>
	/// Must be set before the form is shown, because Load reads it without a null check.
	/// </summary>
	public GrabberAccount Account;

	private NumericUpDown udPollingInterval;
	private Label lblPollingInterval;
	private CheckBox chkMarkMail;

	private Label lblAfter;
	private CheckBox chkDeleteMail;

	private Label lblBefore;
	private TextBox tbSmtpServer;
	private Label lblSmtpEmail;

	private TextBox tbSmtpEmail;
	private TextBox tbPopServer;
	private Label lblPopServer;

	private Label lblHint;

	private GroupBox groupBox1;
	private GroupBox groupBox2;
	private TextBox tbPassword;
	private Label lblPassword;
	private TextBox tbUserName;
	private Label lblUserName;

	private Label lblSmtpServer;
	private NumericUpDown udAfter;
	private Button btnOk;
	private Button btnCancel;

	// POPPort, SMTPPort and UseAPOP, which no control above fits
	private NumericUpDown udPopPort;
	private NumericUpDown udSmtpPort;
	private CheckBox chkUseApop;

	// Needed for the designer support
	private System.ComponentModel.Container components;

	#endregion Class variables

	#region UI Initialisation

	public AccountSettingsForm()
	{
		InitializeComponent();
	}

	// Clean up any resources being used.
	protected override void Dispose(bool fDisposing)
	{
		if (fDisposing && components != null)
			components.Dispose();

		base.Dispose(fDisposing);
	}

	private void InitializeComponent()
	{
		this.groupBox1 = new GroupBox();
		this.lblPopServer = new Label();
		this.tbPopServer = new TextBox();
		this.udPopPort = new NumericUpDown();
		this.lblUserName = new Label();
		this.tbUserName = new TextBox();
		this.lblPassword = new Label();
		this.tbPassword = new TextBox();
		this.chkUseApop = new CheckBox();
		this.groupBox2 = new GroupBox();
		this.lblSmtpServer = new Label();
		this.tbSmtpServer = new TextBox();
		this.udSmtpPort = new NumericUpDown();
		this.lblSmtpEmail = new Label();
		this.tbSmtpEmail = new TextBox();
		this.btnOk = new Button();
		this.btnCancel = new Button();
		((System.ComponentModel.ISupportInitialize)(this.udPopPort)).BeginInit();
		((System.ComponentModel.ISupportInitialize)(this.udSmtpPort)).BeginInit();
		this.SuspendLayout();

		this.groupBox1.Controls.AddRange(new Control[] { this.lblPopServer, this.tbPopServer, this.udPopPort, this.lblUserName, this.tbUserName, this.lblPassword, this.tbPassword, this.chkUseApop });
		this.groupBox1.Location = new System.Drawing.Point(8, 8);
		this.groupBox1.Name = "groupBox1";
		this.groupBox1.Size = new System.Drawing.Size(336, 112);
		this.groupBox1.Text = "POP3";

		this.lblPopServer.Location = new System.Drawing.Point(8, 24);
		this.lblPopServer.Name = "lblPopServer";
		this.lblPopServer.Size = new System.Drawing.Size(88, 20);
		this.lblPopServer.Text = "Server / port:";
		this.tbPopServer.Location = new System.Drawing.Point(100, 21);
		this.tbPopServer.Name = "tbPopServer";
		this.tbPopServer.Size = new System.Drawing.Size(160, 20);
		this.tbPopServer.TabIndex = 0;
		this.udPopPort.Location = new System.Drawing.Point(268, 21);
		this.udPopPort.Name = "udPopPort";
		this.udPopPort.Size = new System.Drawing.Size(60, 20);
		this.udPopPort.TabIndex = 1;
		this.udPopPort.Maximum = new decimal(65535);
		this.udPopPort.Minimum = new decimal(1);
		this.lblUserName.Location = new System.Drawing.Point(8, 52);
		this.lblUserName.Name = "lblUserName";
		this.lblUserName.Size = new System.Drawing.Size(88, 20);
		this.lblUserName.Text = "User name:";
		this.tbUserName.Location = new System.Drawing.Point(100, 49);
		this.tbUserName.Name = "tbUserName";
		this.tbUserName.Size = new System.Drawing.Size(228, 20);
		this.tbUserName.TabIndex = 2;
		this.lblPassword.Location = new System.Drawing.Point(8, 80);
		this.lblPassword.Name = "lblPassword";
		this.lblPassword.Size = new System.Drawing.Size(88, 20);
		this.lblPassword.Text = "Password:";
		this.tbPassword.Location = new System.Drawing.Point(100, 77);
		this.tbPassword.Name = "tbPassword";
		this.tbPassword.Size = new System.Drawing.Size(120, 20);
		this.tbPassword.TabIndex = 3;
		this.tbPassword.PasswordChar = '*';
		this.chkUseApop.Location = new System.Drawing.Point(228, 77);
		this.chkUseApop.Name = "chkUseApop";
		this.chkUseApop.Size = new System.Drawing.Size(100, 20);
		this.chkUseApop.TabIndex = 4;
		this.chkUseApop.Text = "APOP";

		this.groupBox2.Controls.AddRange(new Control[] { this.lblSmtpServer, this.tbSmtpServer, this.udSmtpPort, this.lblSmtpEmail, this.tbSmtpEmail });
		this.groupBox2.Location = new System.Drawing.Point(8, 128);
		this.groupBox2.Name = "groupBox2";
		this.groupBox2.Size = new System.Drawing.Size(336, 84);
		this.groupBox2.Text = "SMTP";

		this.lblSmtpServer.Location = new System.Drawing.Point(8, 24);
		this.lblSmtpServer.Name = "lblSmtpServer";
		this.lblSmtpServer.Size = new System.Drawing.Size(88, 20);
		this.lblSmtpServer.Text = "Server / port:";
		this.tbSmtpServer.Location = new System.Drawing.Point(100, 21);
		this.tbSmtpServer.Name = "tbSmtpServer";
		this.tbSmtpServer.Size = new System.Drawing.Size(160, 20);
		this.tbSmtpServer.TabIndex = 5;
		this.udSmtpPort.Location = new System.Drawing.Point(268, 21);
		this.udSmtpPort.Name = "udSmtpPort";
		this.udSmtpPort.Size = new System.Drawing.Size(60, 20);
		this.udSmtpPort.TabIndex = 6;
		this.udSmtpPort.Maximum = new decimal(65535);
		this.udSmtpPort.Minimum = new decimal(1);
		this.lblSmtpEmail.Location = new System.Drawing.Point(8, 52);
		this.lblSmtpEmail.Name = "lblSmtpEmail";
		this.lblSmtpEmail.Size = new System.Drawing.Size(88, 20);
		this.lblSmtpEmail.Text = "Forward to:";
		this.tbSmtpEmail.Location = new System.Drawing.Point(100, 49);
		this.tbSmtpEmail.Name = "tbSmtpEmail";
		this.tbSmtpEmail.Size = new System.Drawing.Size(228, 20);
		this.tbSmtpEmail.TabIndex = 7;

		this.btnOk.Location = new System.Drawing.Point(188, 224);
		this.btnOk.Name = "btnOk";
		this.btnOk.TabIndex = 8;
		this.btnOk.Text = "OK";
		this.btnOk.Click += new EventHandler(this.btnOk_Click);

		this.btnCancel.DialogResult = DialogResult.Cancel;
		this.btnCancel.Location = new System.Drawing.Point(269, 224);
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.TabIndex = 9;
		this.btnCancel.Text = "Cancel";

		this.AcceptButton = this.btnOk;
		this.CancelButton = this.btnCancel;
		this.ClientSize = new System.Drawing.Size(352, 256);
		this.Controls.AddRange(new Control[] { this.groupBox1, this.groupBox2, this.btnOk, this.btnCancel });
		this.FormBorderStyle = FormBorderStyle.FixedDialog;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "AccountSettingsForm";
		this.ShowInTaskbar = false;
		this.StartPosition = FormStartPosition.CenterParent;
		this.Text = "Account";
		this.Load += new EventHandler(this.AccountSettingsForm_Load);
		((System.ComponentModel.ISupportInitialize)(this.udPopPort)).EndInit();
		((System.ComponentModel.ISupportInitialize)(this.udSmtpPort)).EndInit();
		this.ResumeLayout(false);
	}

	#endregion Initialisation

	// Shows the account's values when the form opens.
	private void AccountSettingsForm_Load(object sender, EventArgs e)
	{
		tbPopServer.Text = Account.POPServer;
		// Assigning Value throws ArgumentOutOfRangeException when the stored port lies outside 1
		// to 65535, for example a port of 0.
		udPopPort.Value = Account.POPPort;
		tbUserName.Text = Account.POPUsername;
		tbPassword.Text = Account.POPPassword;
		chkUseApop.Checked = Account.UseAPOP;
		tbSmtpServer.Text = Account.SMTPServer;
		udSmtpPort.Value = Account.SMTPPort;
		tbSmtpEmail.Text = Account.SMTPEmail;
	}

	private void btnOk_Click(object sender, EventArgs e)
	{
		Account.POPServer = tbPopServer.Text;
		Account.POPPort = (int)udPopPort.Value;
		Account.POPUsername = tbUserName.Text;
		Account.POPPassword = tbPassword.Text;
		Account.UseAPOP = chkUseApop.Checked;
		Account.SMTPServer = tbSmtpServer.Text;
		Account.SMTPPort = (int)udSmtpPort.Value;
		Account.SMTPEmail = tbSmtpEmail.Text;
		// For a modal dialog this closes the form; the account is already updated, so the caller
		// only needs to check for OK.
		DialogResult = DialogResult.OK;
	}

	#endregion UI Code
}

public sealed class ListViewItemComparer : IComparer
{
	private int iColumn;

	public ListViewItemComparer(int iColumn)
	{
		this.iColumn = iColumn;
	}

	public int Compare(object a, object b)
	{
		ListViewItem objXItem;
		ListViewItem objYItem;

		objXItem = a as ListViewItem;
		objYItem = b as ListViewItem;

		// String.Compare is culture-sensitive, and iColumn must exist in both rows' SubItems or
		// the indexer throws.
		if(objXItem!=null && objYItem!=null)
		{	//Ascending
			// The direction comes from the ListView that owns the first item; with Sorting set to
			// None the comparison falls through to descending.
			if(objXItem.ListView.Sorting == SortOrder.Ascending)
				return String.Compare(objXItem.SubItems[iColumn].Text, objYItem.SubItems[iColumn].Text);

			//Descending
			return String.Compare(objYItem.SubItems[iColumn].Text, objXItem.SubItems[iColumn].Text);
		}

		// Anything that is not a ListViewItem, including null, is rejected here.
		throw new ArgumentException();
	}
}

public sealed class ProfileHelper
{
	public ProfileHelper()
	{
	}
}
