/*
 * Wraps Win32 calls that list, copy and delete NTFS alternate data streams and report a drive's
 * file system name. ReadStreams walks a file's backup data with BackupRead and BackupSeek and
 * returns one ADS per named stream. CopyStream and DeleteStream take paths of the form
 * "file:stream", which Win32 opens or deletes as a single stream. ReadStreams and CopyStream open
 * their own handles and close them before returning.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

namespace VADSD
{
	/// <summary>
	/// Summary description for NTFS.
	/// </summary>
	public class NTFS
	{

		/// <summary>
		/// Joins a file path to a stream name and also delimits the parts of raw stream names.
		/// </summary>
		private const char STREAM_SEP = ':';


		[DllImport("kernel32.dll")]
		static extern long GetVolumeInformation(string PathName, 
                                                 StringBuilder VolumeNameBuffer, 
                                                 uint VolumeNameSize, 
                                                 ref uint VolumeSerialNumber, 
                                                 ref uint MaximumComponentLength, 
                                                 ref uint FileSystemFlags, 
                                                 StringBuilder FileSystemNameBuffer, 
                                                 uint FileSystemNameSize);
		

		[DllImport("kernel32.dll")]
		static extern bool BackupRead(IntPtr hFile, IntPtr pBuffer, int lBytes, ref int lRead, bool bAbort, bool bSecurity, ref int Context);

		[DllImport("kernel32.dll")]
		static extern bool BackupRead(IntPtr hFile, ref WIN32_STREAM_ID pBuffer, int lBytes, ref int lRead, bool bAbort, bool bSecurity, ref int Context);
		
		[DllImport("kernel32.dll")]
		static extern bool BackupSeek(IntPtr hFile, int dwLowBytesToSeek, int dwHighBytesToSeek, ref int dwLow, ref int dwHigh, ref int Context);
		

		[DllImport("kernel32")]
		static extern IntPtr CreateFile(string Name, FileAccessAPI Access, FileShare Share, int Security, FileMode Creation, FileFlags Flags, int Template);


		[DllImport("kernel32")]
		static extern bool DeleteFile( string Name );

		
		[DllImport("kernel32")]
		static extern bool CloseHandle(IntPtr hObject);


		/// <summary>
		/// Header BackupRead returns before each stream: kind, attributes, 64-bit data size and the
		/// byte length of the UTF-16 name that follows. The name is read separately, so the
		/// marshaled size of this struct is exactly how much to request per header.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct WIN32_STREAM_ID
		{
			public int dwStreamID;
			public int dwStreamAttributes;
			public LARGE_INTEGER Size;
			public int dwStreamNameSize;
		}

		/// <summary>
		/// Two packed 32-bit halves forming the 64-bit stream size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		private struct LARGE_INTEGER 
		{
			public int Low;
			public int High;
			public long QuadPart()
			{
				// Low is taken unsigned: High=1, Low=-1 gives 4294967296 + 4294967295 =
				// 8589934591.
				return High * 0x100000000 + (uint)Low;
			}
		}

		[Flags]
		private enum FileAccessAPI : uint
		{
			GENERIC_READ = 0x80000000,
			GENERIC_WRITE = 0x40000000,
		}


		[Flags]
		private enum FileFlags : uint
		{
			WriteThrough = 0x80000000,
			Overlapped = 0x40000000,
			NoBuffering = 0x20000000,
			RandomAccess = 0x10000000,
			SequentialScan = 0x08000000,
			DeleteOnClose = 0x04000000,
			BackupSemantics = 0x02000000,
			PosixSemantics = 0x01000000,
			OpenReparsePoint = 0x00200000,
			OpenNoRecall = 0x00100000,
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public NTFS()
		{}


		/// <summary>
		/// "C" becomes "C:\\"; the band compares the returned name with "NTFS".
		/// </summary>
		public static string FileSystem(string DriveLetter)
		{
			uint Serial = 0;
			uint FilenameLength = 0;
			StringBuilder VolumeLabel = new StringBuilder(256);
			
			uint FileSystemFlags = 0;                                     
			StringBuilder FileSystemType = new StringBuilder(256);

			DriveLetter = DriveLetter + ":\\";

			GetVolumeInformation(DriveLetter, VolumeLabel, (uint)VolumeLabel.Capacity, ref Serial, ref FilenameLength, ref FileSystemFlags, FileSystemType, (uint)FileSystemType.Capacity);
			return FileSystemType.ToString();
		}


		/// <summary>
		/// Reads all streams of file
		/// </summary>
		/// <param name="filepath">name of file</param>
		/// <returns>the named streams, or null on error</returns>
		public static ADS[] ReadStreams(string filepath)
		{
			ArrayList result = new ArrayList();
            
			IntPtr FileHandle;
			// BackupSemantics lets CreateFile open directories as well as files, so a folder's
			// streams can be listed too.
			FileHandle = CreateFile(filepath, FileAccessAPI.GENERIC_READ, FileShare.Read, 0, FileMode.Open, FileFlags.BackupSemantics, 0);
			
			
			// Returns null rather than an empty array, so callers must handle null.
			if ((int)FileHandle == -1)
			{
				return null;
			}

			// BackupRead's position state, shared by every BackupRead and BackupSeek call on this
			// handle and released by the abort call in finally.
			int lContext = 0;
			try
			{
				WIN32_STREAM_ID StreamINFO = new WIN32_STREAM_ID();
				int lSize = Marshal.SizeOf(StreamINFO);

				bool fResult = true;
				while (fResult)
				{
					int lRead = 0;
					fResult = BackupRead(FileHandle, ref StreamINFO, lSize, ref lRead, false, false, ref lContext);                    
					// Stops on failure or a short header read, such as 0 bytes once all streams
					// are consumed.
					if (!fResult || lRead != lSize) 
						break;

					// Streams without a name, such as the file's main data, are not listed but
					// their data is still skipped below.
					if(StreamINFO.dwStreamNameSize > 0)
					{
						lRead = 0;
						IntPtr pName = Marshal.AllocHGlobal(StreamINFO.dwStreamNameSize);
						try
						{
							BackupRead(FileHandle, pName, StreamINFO.dwStreamNameSize, ref lRead, false, false, ref lContext);
							
							// The name size is in bytes of UTF-16, so halving gives the character
							// count.
							char[] cName = new char[StreamINFO.dwStreamNameSize / 2];
							Marshal.Copy(pName, cName, 0, cName.Length);
                            
							string sName = new string(cName);
							int index;
							// Raw names look like ":zone:$DATA"; the second colon is at 5, so
							// Substring(1, 4) yields "zone". Otherwise the name is cut at the
							// first NUL, or kept whole if there is none.
							if((index = sName.IndexOf(STREAM_SEP, 1)) > -1)
							{
								sName = sName.Substring(1, index-1);
							}
							else
							{
								if((index = sName.IndexOf('\0')) > -1)
									sName = sName.Substring(1, index-1);
								
							}

							ADS temp = new ADS();
							temp.StreamName = sName;
							// For example "C:\\a.txt:zone", a path the other methods open
							// directly.
							temp.FullStreamName = filepath + STREAM_SEP + sName;
							temp.Size = StreamINFO.Size.QuadPart();
							result.Add(temp);
						}
						finally
						{
							Marshal.FreeHGlobal(pName); 
						}
					}
					// skip the stream's data
					int dwLow = 0;
					int dwHigh = 0;
					// Moves past the stream's data, passing the 64-bit size as its low and high
					// halves, so the next BackupRead lands on the next header.
					BackupSeek(FileHandle, StreamINFO.Size.Low, StreamINFO.Size.High, ref dwLow, ref dwHigh, ref lContext);
				}
			}
			catch
			{
				// Any exception yields null; finally still aborts the context and closes the
				// handle.
				return null;
			}
			finally
			{
				// abort releases the context that BackupRead allocated
				int lRead = 0;
				BackupRead(FileHandle, IntPtr.Zero, 0, ref lRead, true, false, ref lContext);
				CloseHandle(FileHandle);
			}
			return (ADS[])result.ToArray(typeof(ADS));
		}

		/// <summary>
		/// Copies the full content of one path to another; either may be a "file:stream" path, so
		/// this serves stream-to-file, file-to-stream and stream-to-stream copies. Failures are
		/// shown in a message box and reported as false.
		/// </summary>
		public static bool CopyStream(string Source, string Destination)
		{
			IntPtr sourceHandle = (IntPtr)(-1), destinationHandle = (IntPtr)(-1);
			FileStream source = null, destination = null;
			try
			{
				sourceHandle = CreateFile(Source, FileAccessAPI.GENERIC_READ, FileShare.Read,0 , FileMode.Open, FileFlags.BackupSemantics, 0);
				if ((int)sourceHandle == -1)
					throw new IOException("Cannot open " + Source);
				destinationHandle = CreateFile(Destination, FileAccessAPI.GENERIC_WRITE, FileShare.Write, 0,FileMode.OpenOrCreate, FileFlags.BackupSemantics, 0);
				if ((int)destinationHandle == -1)
					throw new IOException("Cannot open " + Destination);

				//Lets create a FileStream obkect from the input file string; the handles are closed below
				source = new FileStream(sourceHandle, System.IO.FileAccess.Read, false);
				// With ownsHandle false, closing a FileStream leaves its handle open; finally
				// closes each handle once with CloseHandle.
				destination = new FileStream(destinationHandle, System.IO.FileAccess.Write, false);

				// The whole source is held in one buffer, so memory use equals the source size.
				byte[] buffer =  new byte[source.Length];
				source.Read(buffer, 0, buffer.Length);
				destination.Write(buffer, 0, buffer.Length);
				// cut off what a longer destination held beyond the copy
				destination.SetLength(buffer.Length);
				destination.Close();
				source.Close();

				return true;
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message);
				return false;
			}
			finally
			{
				// After a successful copy these repeat Close on already closed streams; on the
				// exception path they do the only close.
				if (destination != null) destination.Close();
				if (source != null) source.Close();
				if ((int)sourceHandle != -1) CloseHandle(sourceHandle);
				if ((int)destinationHandle != -1) CloseHandle(destinationHandle);
			}
		}

		/// <summary>
		/// Given a "file:stream" path, DeleteFile removes only that stream. Any failure becomes a
		/// FileNotFoundException with "Cannot delete file", which menuDelete_Click displays.
		/// </summary>
		public static void DeleteStream(string filename)
		{  
			try
			{
				if (!DeleteFile(filename))
					throw new System.IO.IOException();
			}
			catch
			{
				throw new System.IO.FileNotFoundException("Cannot delete file");
			}
		}
	}
}
