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
	/// Holds the account being edited by this dialog.
	/// </summary>
	public GrabberAccount Account;

	private NumericUpDown udPollingInterval;
	private Label lblPollingInterval;
	private CheckBox chkMarkMail;

	private Label lblAfter;
	private CheckBox chkDeleteMail;

	private Label lblBefore;
	private TextBox tbInbound;
	private Label lblStoreIn;

	private TextBox tbAddresses;
	private TextBox tbName;
	private Label lblName;

	private Label lblHint;

	private GroupBox groupBox1;
	private GroupBox groupBox2;
	private TextBox tbPassword;
	private Label lblPassword;
	private TextBox tbUserName;
	private Label lblUserName;

	private Label lblLocalSMTP;
	private NumericUpDown udAfter;
	private Button btnOk;
	private Button btnCancel;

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
		// The designer container exists only once components were added.
		if (fDisposing && components != null)
			components.Dispose();

		base.Dispose(fDisposing);
	}

	#endregion Initialisation

	#endregion UI Code
}

public sealed class ListViewItemComparer : IComparer
{
	private int iColumn;

	public ListViewItemComparer(int iColumn)
	{
		this.iColumn = iColumn;
	}

	/// <summary>
	/// Sorts on the text of the chosen column's subitem, so numbers compare as strings. The column
	/// index must exist in both items, or the subitem lookup throws.
	/// </summary>
	public int Compare(object a, object b)
	{
		ListViewItem objXItem;
		ListViewItem objYItem;

		objXItem = a as ListViewItem;
		objYItem = b as ListViewItem;

		if(objXItem!=null && objYItem!=null)
		{	//Ascending
			// Direction comes from the owning list view's Sorting property, so the item must
			// belong to a list view; descending simply swaps the operands.
			if(objXItem.ListView.Sorting == SortOrder.Ascending)
				return String.Compare(objXItem.SubItems[iColumn].Text, objYItem.SubItems[iColumn].Text);

			//Descending
			return String.Compare(objYItem.SubItems[iColumn].Text, objXItem.SubItems[iColumn].Text);
		}

		// Anything other than two list view items cannot be ordered here.
		throw new ArgumentException();
	}
}

public sealed class ProfileHelper
{
	public ProfileHelper()
	{
	}
}
