/*
 * Adds a vertical Explorer band listing the named data streams of the item selected in the current
 * folder. Each navigation checks that the drive is NTFS and starts a 750 ms poll; each tick
 * compares Explorer's selection with fileSelected and reloads the list through NTFS.ReadStreams
 * when it changed or ForceUpdate is set. Menu actions delete, paste, copy, rename, open and edit
 * streams through NTFS, then set ForceUpdate and call the tick directly to refresh. List items
 * carry sub-items in the order name, full stream path, size, extension, and every handler indexes
 * them that way.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Shell32;
using SHDocVw;
using System.Security;
using System.Security.Policy;
using System.Threading;

namespace VADSD
{
	[Guid("182E6985-453C-4d2a-A358-647C8A8F18C0")]
	[BandObjectLib.BandObject("Visual ADS Detector ", BandObjectLib.BandObjectStyle.Vertical, HelpText = "Shows the ADS Detection Bar.")]
	[ComVisible(false)]
	public partial class VisualADSDetector : BandObjectLib.BandObject
	{
		private Label labelMessages;
		//   This is used for integrating with the Shell folder menu.
		private System.Windows.Forms.ContextMenu contextFileMenu;
		private System.Windows.Forms.MenuItem menuItemOpen;
		private System.Windows.Forms.MenuItem menuItem16;
		private System.Windows.Forms.MenuItem menuItemPrint;
		private System.Windows.Forms.MenuItem menuItem15;
		private ContextMenu contextWindow;
		private MenuItem menuItemArrange;
		private MenuItem menuItemByName;
		private MenuItem menuItemByType;
		private MenuItem menuItemBySize;
		private MenuItem menuItem3;
		private MenuItem menuItemPaste;
		private System.Windows.Forms.Timer timerExplorer;
		private System.ComponentModel.IContainer components;
		private ListView StreamsView;
		private MenuItem menuDelete;
		private System.Windows.Forms.Timer timerToolTip;
		private ImageList iconList;
		private MenuItem menuCopy;
		private MenuItem menuRename;
		private MenuItem menuItem2;
		private MenuItem menuItemEdit;
		private ToolTip ListViewToolTip;
		/// <summary>
		/// Item under the pointer at the last mouse move; the tooltip tick reads its sub-items.
		/// </summary>
		private ListViewItem LastListViewItem;
		/// <summary>
		/// Makes the next tick reload even if the selection has not changed; each tick that gets
		/// past the reload clears it.
		/// </summary>
		private Boolean ForceUpdate;

		/// <summary>
		/// Explorer's location URL as a local path, or "" when it cannot be parsed.
		/// </summary>
		public string CurrentDir
		{
			get
			{
				try
				{
					return new Uri(Explorer.LocationURL, true).LocalPath;
				}
				catch
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Name of the first selected item in Explorer's folder view, or "" when nothing is
		/// selected.
		/// </summary>
		private string SelectedItemName()
		{
			Shell32.IShellFolderViewDual fv = Explorer.Document as Shell32.IShellFolderViewDual;

			if (fv.SelectedItems().Count <= 0)
				return "";
			else
				return fv.SelectedItems().Item(0).Name;
		}

		/// ACTIONS
		/// <summary>
		/// Navigates to a folder
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void OnNavigateComplete2(object sender, ref object args)
		{
			//sanity check
			if (CurrentDir.Length > 0)
			{
				fileSelected = "";
				StreamsView.Items.Clear();
				// CurrentDir[0] is the drive letter: "C:\\Data" checks "C".
				if (NTFS.FileSystem(CurrentDir[0].ToString()) == "NTFS")
				{
					timerExplorer.Start();
				}
				else
				{
					labelMessages.Text = "Drive is not NTFS";
					timerExplorer.Stop();
				}
			}
		}
		/// <summary>
		/// Name of the item whose streams are shown; "" means nothing is selected.
		/// </summary>
		private String fileSelected ="";

		public VisualADSDetector()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.contextFileMenu = new System.Windows.Forms.ContextMenu();
			this.menuItemOpen = new System.Windows.Forms.MenuItem();
			this.menuItemEdit = new System.Windows.Forms.MenuItem();
			this.menuItem16 = new System.Windows.Forms.MenuItem();
			this.menuItemPrint = new System.Windows.Forms.MenuItem();
			this.menuItem15 = new System.Windows.Forms.MenuItem();
			this.menuCopy = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuDelete = new System.Windows.Forms.MenuItem();
			this.menuRename = new System.Windows.Forms.MenuItem();
			this.contextWindow = new System.Windows.Forms.ContextMenu();
			this.menuItemArrange = new System.Windows.Forms.MenuItem();
			this.menuItemByName = new System.Windows.Forms.MenuItem();
			this.menuItemByType = new System.Windows.Forms.MenuItem();
			this.menuItemBySize = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItemPaste = new System.Windows.Forms.MenuItem();
			this.StreamsView = new System.Windows.Forms.ListView();
			this.iconList = new System.Windows.Forms.ImageList(this.components);
			this.timerExplorer = new System.Windows.Forms.Timer(this.components);
			this.timerToolTip = new System.Windows.Forms.Timer(this.components);
			this.ListViewToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.labelMessages = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// contextFileMenu
			// 
			this.contextFileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemOpen,
            this.menuItemEdit,
            this.menuItem16,
            this.menuItemPrint,
            this.menuItem15,
            this.menuCopy,
            this.menuItem2,
            this.menuDelete,
            this.menuRename});
			// 
			// menuItemOpen
			// 
			this.menuItemOpen.Index = 0;
			this.menuItemOpen.Text = "Open";
			this.menuItemOpen.Click += new System.EventHandler(this.menuItemOpen_Click);
			// 
			// menuItemEdit
			// 
			this.menuItemEdit.Index = 1;
			this.menuItemEdit.Text = "Edit";
			this.menuItemEdit.Click += new System.EventHandler(this.menuItemEdit_Click);
			// 
			// menuItem16
			// 
			this.menuItem16.Index = 2;
			this.menuItem16.Text = "-";
			// 
			// menuItemPrint
			// 
			this.menuItemPrint.Index = 3;
			this.menuItemPrint.Text = "Print";
			// 
			// menuItem15
			// 
			this.menuItem15.Index = 4;
			this.menuItem15.Text = "-";
			// 
			// menuCopy
			// 
			this.menuCopy.Index = 5;
			this.menuCopy.Text = "Copy";
			this.menuCopy.Click += new System.EventHandler(this.menuCopy_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 6;
			this.menuItem2.Text = "-";
			// 
			// menuDelete
			// 
			this.menuDelete.Index = 7;
			this.menuDelete.Text = "Delete";
			this.menuDelete.Click += new System.EventHandler(this.menuDelete_Click);
			// 
			// menuRename
			// 
			this.menuRename.Index = 8;
			this.menuRename.Text = "Rename";
			this.menuRename.Click += new System.EventHandler(this.menuRename_Click);
			// 
			// contextWindow
			// 
			this.contextWindow.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemArrange,
            this.menuItem3,
            this.menuItemPaste});
			// 
			// menuItemArrange
			// 
			this.menuItemArrange.Index = 0;
			this.menuItemArrange.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemByName,
            this.menuItemByType,
            this.menuItemBySize});
			this.menuItemArrange.Text = "Arrange Icons";
			// 
			// menuItemByName
			// 
			this.menuItemByName.Index = 0;
			this.menuItemByName.Text = "by Name";
			this.menuItemByName.Click += new System.EventHandler(this.menuItemByName_Click);
			// 
			// menuItemByType
			// 
			this.menuItemByType.Index = 1;
			this.menuItemByType.Text = "by Type";
			this.menuItemByType.Click += new System.EventHandler(this.menuItemByType_Click);
			// 
			// menuItemBySize
			// 
			this.menuItemBySize.Index = 2;
			this.menuItemBySize.Text = "by Size";
			this.menuItemBySize.Click += new System.EventHandler(this.menuItemBySize_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "-";
			// 
			// menuItemPaste
			// 
			this.menuItemPaste.Index = 2;
			this.menuItemPaste.Text = "Paste";
			this.menuItemPaste.Click += new System.EventHandler(this.menuItemPaste_Click);
			// 
			// StreamsView
			// 
			this.StreamsView.ContextMenu = this.contextWindow;
			this.StreamsView.LabelEdit = true;
			this.StreamsView.LargeImageList = this.iconList;
			this.StreamsView.Location = new System.Drawing.Point(0, 0);
			this.StreamsView.Name = "StreamsView";
			this.StreamsView.Size = new System.Drawing.Size(224, 360);
			this.StreamsView.TabIndex = 1;
			this.StreamsView.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.StreamsView_KeyPress);
			this.StreamsView.DoubleClick += new System.EventHandler(this.StreamsView_DoubleClick);
			this.StreamsView.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.StreamsView_AfterLabelEdit);
			this.StreamsView.MouseMove += new System.Windows.Forms.MouseEventHandler(this.StreamsView_MouseMove);
			this.StreamsView.SelectedIndexChanged += new System.EventHandler(this.StreamsView_SelectedIndexChanged);
			// 
			// iconList
			// 
			this.iconList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.iconList.ImageSize = new System.Drawing.Size(32, 32);
			this.iconList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// timerExplorer
			// 
			this.timerExplorer.Enabled = true;
			this.timerExplorer.Interval = 750;
			this.timerExplorer.Tick += new System.EventHandler(this.timerExplorer_Tick);
			// 
			// labelMessages
			// 
			this.labelMessages.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.labelMessages.Location = new System.Drawing.Point(0, 360);
			this.labelMessages.Name = "labelMessages";
			this.labelMessages.Size = new System.Drawing.Size(224, 23);
			this.labelMessages.TabIndex = 2;
			// 
			// VisualADSDetector
			// 
			this.Controls.Add(this.labelMessages);
			this.Controls.Add(this.StreamsView);
			this.Name = "VisualADSDetector";
			this.Size = new System.Drawing.Size(224, 384);
			this.Title = "Visual ADS Detector";
			this.Load += new System.EventHandler(this.VisualADSDetector_Load);
			this.VisibleChanged += new System.EventHandler(this.VisualADSDetector_VisibleChanged);
			this.ResumeLayout(false);

		}
		#endregion



		private void timerExplorer_Tick(object sender, System.EventArgs e)
		{
			try
			{
				if (StreamsView.SelectedItems.Count == 0)
				{
					this.StreamsView.ContextMenu = contextWindow;
				}
				
				int nrstreams = 0;
				// Reloading only on change keeps each tick from reopening the file every 750 ms.
				if (SelectedItemName() != fileSelected || ForceUpdate)
				{
					StreamsView.Items.Clear();
					fileSelected = SelectedItemName();

					// For "C:\\Data" with "a.txt" selected this reads "C:\\Data\\a.txt"; a null
					// result makes the loop throw, and the catch reports "Unable to load streams".
					ADS[] streams = NTFS.ReadStreams(CurrentDir + "\\" + fileSelected);

					foreach (ADS stream in streams)
					{
						// Sub-items are added in the order the rest of the class indexes: 0 name,
						// 1 path, 2 size, 3 extension.
						Uri location = new Uri(stream.FullStreamName, true);
						ListViewItem temp = new ListViewItem(new string[]{stream.StreamName,
														location.LocalPath,
														stream.Size.ToString(),
														stream.Extention},
														IconHandler.GetIcon(stream.Extention));

						StreamsView.Items.Add(temp);
						nrstreams++;
					}
					labelMessages.Text = "Found " + nrstreams + " alternative data streams.";
					if (nrstreams == 0)
					{
						labelMessages.Text = "No ADS Found";
					}
				}
				else if(fileSelected.Length==0)
				{
					labelMessages.Text = "No File/Directory Selected";
				}

				ForceUpdate = false;
			}
			catch
			{
				labelMessages.Text = "Unable to load streams";
			}
		}


		private void StreamsView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (StreamsView.SelectedItems.Count > 0)
			{
				this.StreamsView.ContextMenu = contextFileMenu;
			}
			else
			{
				this.StreamsView.ContextMenu = contextWindow;
			}
		}
		#region ContextMenu Events

		private void menuDelete_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Builds "dir\\file:stream" from the first selected item's name.
				NTFS.DeleteStream(CurrentDir + "\\" + fileSelected + ":" + StreamsView.SelectedItems[0].Text);
				ForceUpdate = true;
				timerExplorer_Tick(this, null);
			}
			catch (System.IO.FileNotFoundException ex)
			{
				labelMessages.Text = ex.Message;
			}
		}

		private void menuItemPaste_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Each copied file becomes a stream named after its file name: "C:\\tmp\\x.txt"
				// becomes stream "x.txt" on the selected item.
				string[] droplist = (string[])Clipboard.GetDataObject().GetData(DataFormats.FileDrop);
				foreach (string file in droplist)
				{
					string name = file.Substring(file.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
					NTFS.CopyStream(file, CurrentDir + "\\" + fileSelected + ":" + name);
				}
				ForceUpdate = true;
				timerExplorer_Tick(this, null);
			}
			catch
			{
				labelMessages.Text = "Unable to paste streams";
			}
		}

		private void menuItemByName_Click(object sender, System.EventArgs e)
		{
			// Column 0 is the stream name; the type sort uses column 3, the extension, and the
			// size sort uses column 2, which compares numerically.
			StreamsView.ListViewItemSorter = new ListViewItemComparer(0);
			StreamsView.Sort();
		}

		private void menuItemByType_Click(object sender, System.EventArgs e)
		{
			StreamsView.ListViewItemSorter = new ListViewItemComparer(3);
			StreamsView.Sort();
		}

		private void menuItemBySize_Click(object sender, System.EventArgs e)
		{
			StreamsView.ListViewItemSorter = new ListViewItemComparer(2);
			StreamsView.Sort();
		}

		#endregion ContextMenu Events

		#region Listview tool tips

		/// <summary>
		/// Entering a different item hides the tooltip and starts timerToolTip, so details appear
		/// after a pause; leaving all items stops it.
		/// </summary>
		private void StreamsView_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			ListViewItem temp = StreamsView.GetItemAt(e.X, e.Y);
			if (temp == null)
			{
				ListViewToolTip.Active = false;
				timerToolTip.Enabled = false;
			}
			else
			{
				if (temp != LastListViewItem)
				{
					ListViewToolTip.Active = false;
					timerToolTip.Tick += new EventHandler(this.timerToolTip_Tick);
					timerToolTip.Enabled = true;
				}
			}
			LastListViewItem = temp;
		}


		private void timerToolTip_Tick(object sender, System.EventArgs e)
		{
			// Reads extension, path and size from the item last under the pointer.
			string tempstring = "Type: " + IconHandler.GetIconTypeFromShell(LastListViewItem.SubItems[3].Text) +
				"\nLocation: \"" + LastListViewItem.SubItems[1].Text + "\"" +
				"\nSize: " + LastListViewItem.SubItems[2].Text + " bytes";

			ListViewToolTip.Active = true;
			ListViewToolTip.SetToolTip(StreamsView, tempstring);

			// Stops the timer so the tooltip is set once per item entered.
			timerToolTip.Enabled = false;
			timerToolTip.Tick -= new EventHandler(this.timerToolTip_Tick);
		}

		#endregion Listview tool tips

		private void VisualADSDetector_Load(object sender, System.EventArgs e)
		{
			this.SetStyle(ControlStyles.DoubleBuffer, true);
			StreamsView.View = System.Windows.Forms.View.LargeIcon;
			// The image list must be assigned before the first refresh asks IconHandler for icons.
			IconHandler.LargeImageList = iconList;
			//Makes sure it is visible at start
			OnNavigateComplete2(this, ref sender);
		}

		private void VisualADSDetector_VisibleChanged(object sender, System.EventArgs e)
		{
			// Removing before adding keeps the handler attached at most once, and only while the
			// band is visible.
			Explorer.NavigateComplete2 -= new DWebBrowserEvents2_NavigateComplete2EventHandler(OnNavigateComplete2);
			if (Visible)
			{
				Explorer.NavigateComplete2 += new DWebBrowserEvents2_NavigateComplete2EventHandler(OnNavigateComplete2);
			}
		}

		/// <summary>
		/// Copies each selected stream into a TEMP file named after the stream and puts those paths
		/// on the clipboard as a file drop, so Paste or Explorer can take them.
		/// </summary>
		private void menuCopy_Click(object sender, System.EventArgs e)
		{
			int counter = 0;
			string[] droplist = new string[StreamsView.SelectedItems.Count];
			foreach (ListViewItem item in StreamsView.SelectedItems)
			{
				droplist[counter] = System.Environment.GetEnvironmentVariable("TEMP") + "\\" + item.SubItems[0].Text;
				NTFS.CopyStream(item.SubItems[1].Text, droplist[counter]);
				counter++;
			}

			Clipboard.SetDataObject(new DataObject(DataFormats.FileDrop, droplist));
		}

		private void menuRename_Click(object sender, System.EventArgs e)
		{
			if (StreamsView.SelectedItems.Count >= 1)
			{
				StreamsView.SelectedItems[0].BeginEdit();
			}
		}

		/// <summary>
		/// Renaming copies the stream to the new name and deletes the old one only if that copy
		/// succeeded.
		/// </summary>
		private void StreamsView_AfterLabelEdit(object sender, System.Windows.Forms.LabelEditEventArgs e)
		{
			try
			{
				// a cancelled edit renames nothing
				if (e.Label == null)
					return;
				string oldname = StreamsView.Items[e.Item].SubItems[1].Text;
				string newname = e.Label;
				if (NTFS.CopyStream(oldname, CurrentDir + "\\" + fileSelected + ":" + newname))
					NTFS.DeleteStream(oldname);
				ForceUpdate = true;
				timerExplorer_Tick(this, null);
			}
			catch
			{
				labelMessages.Text = "Error trying to rename stream";
			}
		}

		private void StreamsView_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
				// Enter opens the selected streams, as double-clicking does.
				case '\r':
					menuItemOpen_Click(this, null);
					e.Handled = true;
					break;

				case 'q':
					StreamsView_AfterLabelEdit(this, null);
					e.Handled = true;
					break;
			}
		}

		private void menuItemOpen_Click(object sender, System.EventArgs e)
		{
			try
			{
				foreach (ListViewItem item in StreamsView.SelectedItems)
				{
					// Extension "." means the stream name had no dot; such streams open in
					// notepad, while others go to Process.Start by their path.
					if (item.SubItems[3].Text == ".")
					{
						System.Diagnostics.Process.Start("notepad.exe", item.SubItems[1].Text + ".");
					}
					else
					{
						System.Diagnostics.Process.Start(item.SubItems[1].Text);
					}
				}
			}
			catch
			{
				labelMessages.Text = "Unable to open stream";
			}
		}

		private void StreamsView_DoubleClick(object sender, System.EventArgs e)
		{
			menuItemOpen_Click(this, null);
		}

		private void menuItemEdit_Click(object sender, System.EventArgs e)
		{
			try
			{
				foreach (ListViewItem item in StreamsView.SelectedItems)
				{
					// Edit always uses notepad, whatever the extension.
					if (item.SubItems[3].Text == ".")
					{
						System.Diagnostics.Process.Start("notepad.exe", item.SubItems[1].Text + ".");
					}
					else
					{
						System.Diagnostics.Process.Start("notepad.exe", item.SubItems[1].Text);
					}
				}
			}
			catch
			{
				labelMessages.Text = "Unable to open stream";
			}
		}
	}
}
