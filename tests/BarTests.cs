using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VADSD;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The jobs of the bar, run in the Explorer stand-in as the program itself hosts it
public class BarTests : IDisposable
{
	/// <summary>
	/// A random name under the system temp path gives each test instance its own folder, since
	/// xUnit builds a new instance per test.
	/// </summary>
	private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
	private readonly Explorer explorer;

	public BarTests()
	{
		File.WriteAllText(folder + "/notes.txt", "notes");
		// The three streams hold 10, 6 and 1 bytes, which the size sort and the tooltip test rely
		// on.
		File.WriteAllText(folder + "/notes.txt:a", "plain text");
		File.WriteAllText(folder + "/notes.txt:b.txt", "hidden");
		File.WriteAllText(folder + "/notes.txt:c.log", "c");
		File.WriteAllText(folder + "/empty.txt", "");
		// Copy writes into TEMP, so pointing it inside the test folder lets Dispose remove those
		// files too.
		Environment.SetEnvironmentVariable("TEMP", Directory.CreateDirectory(folder + "/temp").FullName);
		explorer = new Explorer(folder);
		explorer.Show();
	}

	public void Dispose()
	{
		explorer.Dispose();
		// The recursive delete also takes the temp, sub and bin subfolders that tests create.
		Directory.Delete(folder, true);
	}

	private object Call(string method, params object[] args)
	{
		// A misspelled method name makes GetMethod return null, so Invoke fails with a
		// NullReferenceException.
		return typeof(VisualADSDetector).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(explorer.Bar, args);
	}

	private T Field<T>(string name)
	{
		// A wrong field type fails the cast with an InvalidCastException.
		return (T)typeof(VisualADSDetector).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(explorer.Bar);
	}

	private ListView Streams
	{
		get { return Field<ListView>("StreamsView"); }
	}

	private string Message
	{
		get { return Field<Label>("labelMessages").Text; }
	}

	private string[] Names
	{
		get { return Streams.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray(); }
	}

	// Selects an entry in the folder view and lets the bar's timer look at it
	private void SelectEntry(string name)
	{
		// With a null name no item matches, so the selection ends up empty.
		foreach (ListViewItem item in explorer.FolderView.Items)
			item.Selected = item.Text == name;
		// Calling the tick handler directly makes the bar read the selection now, without waiting
		// for its timer.
		Call("timerExplorer_Tick", this, EventArgs.Empty);
	}

	private void SelectStreams(params string[] names)
	{
		foreach (ListViewItem item in Streams.Items)
			item.Selected = names.Contains(item.Text);
	}

	private void Click(string menuItem)
	{
		Field<MenuItem>(menuItem).PerformClick();
	}

	[Fact]
	public void SelectingAFileListsItsStreams()
	{
		SelectEntry(null);
		Assert.Equal("No File/Directory Selected", Message);
		SelectEntry("notes.txt");
		// The listing order is not fixed here, so the names are sorted before comparing.
		Assert.Equal(new[] { "a", "b.txt", "c.log" }, Names.OrderBy(name => name));
		Assert.Equal("Found 3 alternative data streams.", Message);
		SelectEntry("empty.txt");
		Assert.Empty(Names);
		Assert.Equal("No ADS Found", Message);
	}

	[Fact]
	public void ArrangeIconsSortsByNameTypeAndSize()
	{
		SelectEntry("notes.txt");
		Click("menuItemByName");
		Assert.Equal(new[] { "a", "b.txt", "c.log" }, Names);
		Click("menuItemByType");
		// By type, "a" has no extension and sorts first, then .log before .txt.
		Assert.Equal(new[] { "a", "c.log", "b.txt" }, Names);
		Click("menuItemBySize");
		// By size: c.log is 1 byte, b.txt 6 and a 10.
		Assert.Equal(new[] { "c.log", "b.txt", "a" }, Names);
	}

	[Fact]
	public void DeleteRemovesTheSelectedStream()
	{
		SelectEntry("notes.txt");
		SelectStreams("b.txt");
		Click("menuDelete");
		Assert.False(File.Exists(folder + "/notes.txt:b.txt"));
		Assert.DoesNotContain("b.txt", Names);
		// a stream that is gone by then is not deleted, and the bar says so
		File.Delete(folder + "/notes.txt:c.log");
		SelectStreams("c.log");
		Click("menuDelete");
		Assert.Equal("Cannot delete file", Message);
	}

	[Fact]
	public void EditingALabelRenamesTheStream()
	{
		SelectEntry("notes.txt");
		int index = Array.IndexOf(Names, "b.txt");
		// an edit that ends with no new label keeps the stream
		Call("StreamsView_AfterLabelEdit", Streams, new LabelEditEventArgs(index));
		Assert.Equal("hidden", File.ReadAllText(folder + "/notes.txt:b.txt"));
		Call("StreamsView_AfterLabelEdit", Streams, new LabelEditEventArgs(index, "renamed.txt"));
		Assert.False(File.Exists(folder + "/notes.txt:b.txt"));
		Assert.Equal("hidden", File.ReadAllText(folder + "/notes.txt:renamed.txt"));
		Assert.Contains("renamed.txt", Names);
	}

	[Fact]
	public void CopyWritesStreamsToTempAndTheClipboard()
	{
		SelectEntry("notes.txt");
		SelectStreams("a", "b.txt");
		// a longer file already there is replaced, not overwritten in part
		File.WriteAllText(folder + "/temp/a", "an older and longer text");
		Click("menuCopy");
		string temp = Environment.GetEnvironmentVariable("TEMP");
		Assert.Equal("plain text", File.ReadAllText(temp + "/a"));
		Assert.Equal("hidden", File.ReadAllText(temp + "/b.txt"));
		string[] droplist = (string[])Clipboard.GetDataObject().GetData(DataFormats.FileDrop);
		// The drop list joins TEMP and the stream name with a backslash.
		Assert.Equal(new[] { temp + "\\a", temp + "\\b.txt" }, droplist.OrderBy(name => name));
	}

	[Fact]
	public void PasteWritesTheClipboardsFilesAsStreams()
	{
		File.WriteAllText(folder + "/temp/pasted.txt", "pasted");
		Clipboard.SetDataObject(new DataObject(DataFormats.FileDrop, new[] { folder + "/temp\\pasted.txt" }));
		SelectEntry("empty.txt");
		Click("menuItemPaste");
		// The pasted file's name becomes the new stream's name on the selected entry.
		Assert.Equal("pasted", File.ReadAllText(folder + "/empty.txt:pasted.txt"));
		Assert.Equal(new[] { "pasted.txt" }, Names);
	}

	[Fact]
	public void EditAndOpenRunNotepadOnTheStream()
	{
		// the Notepad stand-in, its output kept in a file
		string bin = Directory.CreateDirectory(folder + "/bin").FullName;
		string stubs = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../stubs");
		// A shell script named notepad.exe runs the stubs' notepad.exe and appends its output to
		// out; putting bin first on PATH makes the bar launch it.
		File.WriteAllText(bin + "/notepad.exe", "#!/bin/sh\n\"" + stubs + "/notepad.exe\" \"$@\" >> \"" + folder + "/out\"\n");
		Process.Start("chmod", "+x \"" + bin + "/notepad.exe\"").WaitForExit();
		Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

		SelectEntry("notes.txt");
		SelectStreams("b.txt");
		Click("menuItemEdit");
		SelectStreams("a");
		Click("menuItemOpen");
		string output = folder + "/out";
		// Notepad runs in separate processes, so this polls for up to 50 × 100 ms; 16 bytes is the
		// length of "hidden" (6) plus "plain text" (10).
		for (int wait = 0; wait < 50 && (!File.Exists(output) || new FileInfo(output).Length < 16); wait++)
			Thread.Sleep(100);
		Assert.Contains("hidden", File.ReadAllText(output));
		Assert.Contains("plain text", File.ReadAllText(output));
	}

	[Fact]
	public void ToolTipShowsTypeLocationAndSize()
	{
		SelectEntry("notes.txt");
		ListViewItem item = Streams.Items.Cast<ListViewItem>().First(stream => stream.Text == "b.txt");
		System.Drawing.Rectangle bounds = item.Bounds;
		// The pointer is placed 5 pixels inside the b.txt row, then the tooltip tick runs
		// directly.
		Call("StreamsView_MouseMove", Streams, new MouseEventArgs(MouseButtons.None, 0, bounds.X + 5, bounds.Y + 5, 0));
		Call("timerToolTip_Tick", this, EventArgs.Empty);
		// The type comes from the upper-cased extension, and the size is the 6 bytes of "hidden".
		Assert.Equal("Type: TXT File\nLocation: \"" + folder + "/notes.txt:b.txt\"\nSize: 6 bytes", Field<ToolTip>("ListViewToolTip").GetToolTip(Streams));
	}

	[Fact]
	public void NavigatingForgetsTheSelection()
	{
		Directory.CreateDirectory(folder + "/sub");
		File.WriteAllText(folder + "/sub/inner", "");
		File.WriteAllText(folder + "/sub/inner:deep.log", "deep");
		SelectEntry("notes.txt");
		// Navigating while notes.txt is selected checks that the bar drops its old list and
		// message.
		explorer.Navigate(folder + "/sub");
		SelectEntry(null);
		Assert.Equal("No File/Directory Selected", Message);
		Assert.Empty(Names);
		SelectEntry("inner");
		Assert.Equal(new[] { "deep.log" }, Names);
	}
}
