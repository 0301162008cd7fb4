/*
 * Turns stream extensions into shell icons and type names through SHGetFileInfo, caching both in
 * static tables so each extension asks the shell only once. GetIcon appends new icons to the
 * shared LargeImageList and returns their image index, so that list must be assigned before the
 * first call. GetIconTypeFromShell supplies the readable type name shown in tooltips. All state
 * here is static and shared by every caller.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace VADSD
{
	/// <summary>
	/// Summary description for IconHandler.
	/// </summary>
	public class IconHandler
	{
		/// <summary>
		/// Layout filled by SHGetFileInfo: an icon handle plus display and type names held in
		/// fixed-size inline buffers that marshal as strings.
		/// </summary>
		private struct SHFILEINFO 
		{
			public IntPtr  hIcon;
			public IntPtr  iIcon;
			public uint  dwAttributes;			
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]     // MAX_PATH
			public String szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]	// 80 from MSDN
			public String szTypeName;
		};

		const uint SHGFI_ICON                      =0x000000100;     // get icon
		const uint SHGFI_LARGEICON                 =0x000000000;     // get large icon
		const uint SHGFI_USEFILEATTRIBUTES         =0x000000010;     // use passed dwFileAttribute
		public const uint SHGFI_TYPENAME                 =0x000000400;     // get type name
		public const uint FILE_ATTRIBUTE_NORMAL          =0x00000080;

		[DllImport("shell32.dll")]
		static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

 
		/// <summary>
		/// Maps an extension, exactly as passed, to its image index in LargeImageList.
		/// </summary>
		private static Hashtable ExtentionList = new Hashtable();
		/// <summary>
		/// Maps a dotted extension to the shell's type name.
		/// </summary>
		private static Hashtable ExtentionTypeList = new Hashtable();
		public static ImageList LargeImageList;
 
		public static int GetIcon(string Extention)
		{
			try
			{
				if(ExtentionList.Contains(Extention))
				{
					return (int)ExtentionList[Extention];
				}
				else
				{
					// The new icon's index is the count before adding: with 3 images, a first
					// ".txt" lands at index 3 and is cached there.
					int last = LargeImageList.Images.Count;
					LargeImageList.Images.Add(GetIconFromShell(Extention));
					ExtentionList.Add(Extention, last);
					return last;
				}
			}
			catch(Exception ex)
			{
				// Any failure, including LargeImageList still being null, falls back to image
				// index 0.
				Console.WriteLine(ex.Message);
				return 0;
			}
		}


		[DllImport("User32.dll")]
		public static extern int DestroyIcon(IntPtr hIcon);


		private static Icon GetIconFromShell(string Extention)
		{
			try
			{
				// "txt" and ".txt" query the same type; an empty string throws here and yields
				// null.
				if(Extention[0] != '.')
				{
					Extention = '.' + Extention;
				}

				SHFILEINFO shinfo = new SHFILEINFO();
				// SHGFI_USEFILEATTRIBUTES makes the shell answer from the extension and attribute
				// alone, so no real file needs to exist.
				SHGetFileInfo(Extention, FILE_ATTRIBUTE_NORMAL, ref shinfo, (uint)Marshal.SizeOf(shinfo),SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | SHGFI_LARGEICON);


				// The clone is independent of the shell's handle, which is freed right after; the
				// returned icon must not depend on that handle.
				Icon result = (Icon)System.Drawing.Icon.FromHandle(shinfo.hIcon).Clone();
				DestroyIcon(shinfo.hIcon);
				return result;
			}
			catch(Exception)
			{
				return null;
			}
		}


		public static string GetIconTypeFromShell(string Extention)
		{
			try
			{
				if(Extention[0] != '.')
				{
					Extention = '.' + Extention;
				}
				if(ExtentionTypeList.Contains(Extention))
				{
					return (string)ExtentionTypeList[Extention];
				}
				else
				{
					SHFILEINFO shinfo = new SHFILEINFO();
					// Only the type name is requested, so no icon handle is created that would
					// need freeing.
					SHGetFileInfo(Extention, FILE_ATTRIBUTE_NORMAL, ref shinfo, (uint)Marshal.SizeOf(shinfo), SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES);

					// The result is cached even when the shell returns an empty name.
					ExtentionTypeList.Add(Extention, shinfo.szTypeName);
					return shinfo.szTypeName;
				}
			}
			catch(Exception)
			{
				return "";
			}
		}
	}
}
