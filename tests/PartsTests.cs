/*
 * Calls the NTFS and IconHandler static helpers directly on files in a fresh temp folder, and
 * calls the installer's private registry cleanup by reflection. Each instance makes its own random
 * folder, and Dispose deletes it with all it holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using VADSD;
using Xunit;

// NTFS.cs and IconHandler.cs as the bar calls them, and the installer
public class PartsTests : IDisposable
{
	private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

	public void Dispose()
	{
		Directory.Delete(folder, true);
	}

	[Fact]
	public void ReadStreamsListsNamedStreams()
	{
		File.WriteAllText(folder + "/two", "data");
		File.WriteAllText(folder + "/two:one.txt", "1");
		File.WriteAllText(folder + "/two:second", "22");
		File.WriteAllText(folder + "/none", "data");

		// Paths are passed with backslashes, and the streams are sorted by name so the arrays
		// below line up.
		ADS[] streams = NTFS.ReadStreams(folder + "\\two").OrderBy(stream => stream.StreamName).ToArray();
		Assert.Equal(new[] { "one.txt", "second" }, streams.Select(stream => stream.StreamName));
		Assert.Equal(new[] { folder + "\\two:one.txt", folder + "\\two:second" }, streams.Select(stream => stream.FullStreamName));
		// Each size is the byte length of the stream's content: "1" and "22".
		Assert.Equal(new long[] { 1, 2 }, streams.Select(stream => stream.Size));
		// A stream name with no extension reports "." as its Extention.
		Assert.Equal(new[] { ".txt", "." }, streams.Select(stream => stream.Extention));
		Assert.Empty(NTFS.ReadStreams(folder + "\\none"));
		// A file with no streams gives an empty result, while a missing file gives null.
		Assert.Null(NTFS.ReadStreams(folder + "\\missing"));
	}

	[Fact]
	public void CopyStreamWritesAStreamThatDeleteStreamRemoves()
	{
		File.WriteAllText(folder + "/file", "data");
		File.WriteAllText(folder + "/source", "copied");

		// The target "file:copy" makes a stream named copy on file; CopyStream reports success
		// with true.
		Assert.True(NTFS.CopyStream(folder + "\\source", folder + "\\file:copy"));
		Assert.Equal("copy", NTFS.ReadStreams(folder + "\\file").Single().StreamName);
		Assert.Equal("copied", File.ReadAllText(folder + "/file:copy"));
		NTFS.DeleteStream(folder + "\\file:copy");
		Assert.Empty(NTFS.ReadStreams(folder + "\\file"));
	}

	[Fact]
	public void TypeNameComesFromTheExtension()
	{
		Assert.Equal("XYZ File", IconHandler.GetIconTypeFromShell("xyz"));
		// "." yields just "File", with no type prefix.
		Assert.Equal("File", IconHandler.GetIconTypeFromShell("."));
	}

	[Fact]
	public void InstallerInvalidatesTheExplorerBarsList()
	{
		string categories = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Discardable\\PostSetup\\Component Categories\\";
		// Both Enum subkeys are created first, so their absence afterwards shows the installer
		// removed them.
		string[] keys = { categories + "{00021493-0000-0000-C000-000000000046}", categories + "{00021494-0000-0000-C000-000000000046}" };
		foreach (string key in keys)
			Registry.CurrentUser.CreateSubKey(key + "\\Enum").Close();

		typeof(VADSD.Installer).GetMethod("InvalidateExplorerBarsList", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new VADSD.Installer(), null);
		foreach (string key in keys)
			Assert.Null(Registry.CurrentUser.OpenSubKey(key + "\\Enum"));
	}
}
