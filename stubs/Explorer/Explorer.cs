// Stand-in for Windows Explorer: a window that shows the entries of a folder and hosts the
// Visual ADS Detector bar docked at its side, as Explorer hosts a vertical Explorer bar.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Shell32;
using SHDocVw;

public class Explorer : Form, IShellFolderViewDual
{
	public readonly ListView FolderView = new ListView { Dock = DockStyle.Fill, View = View.List };
	public readonly WebBrowserClass Browser = new WebBrowserClass();
	public readonly VADSD.VisualADSDetector Bar = new VADSD.VisualADSDetector { Dock = DockStyle.Left };
	private string folder;

	public Explorer(string folder)
	{
		Text = "Explorer";
		Width = 640;
		Height = 420;
		// Double-clicking a file does nothing here, unlike Explorer, which opens it.
		FolderView.DoubleClick += delegate { Navigate(Path.Combine(this.folder, FolderView.SelectedItems[0].Text)); };
		Browser.Document = this;
		Navigate(folder);
		Bar.SetSite(Browser);
		Controls.Add(FolderView);
		Controls.Add(Bar);
	}

	/// <summary>
	/// Shows a folder's entries; names that hold a ':' are streams, not entries
	/// </summary>
	public void Navigate(string folder)
	{
		if (!Directory.Exists(folder))
			return;
		this.folder = Path.GetFullPath(folder);
		FolderView.Items.Clear();
		foreach (string entry in Directory.GetFileSystemEntries(this.folder).Select(Path.GetFileName))
		{
			if (!entry.Contains(":"))
				FolderView.Items.Add(entry);
		}
		Browser.Navigate(new Uri(this.folder).AbsoluteUri);
	}

	public FolderItems SelectedItems()
	{
		return new FolderItems(FolderView.SelectedItems.Cast<ListViewItem>().Select(item => item.Text).ToArray());
	}

	[STAThread]
	static void Main(string[] args)
	{
		Application.Run(new Explorer(args.Length > 0 ? args[0] : "."));
	}
}
