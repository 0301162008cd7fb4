/*
 * Holds one named stream's name, full "file:stream" path and byte size, and derives the extension
 * used for icon and type lookups.
 */
using System;
using System.Drawing;

namespace VADSD
{
	/// <summary>
	/// Summary description for ADS.
	/// </summary>
	public class ADS
	{
		private long size;
		private string streamName = "";
		private string fullStreamName = "";
		private string extention = ".";

		public long Size
		{
			get{ return size; }
			set{ size = value; }
		}

		public string StreamName
		{
			get{ return streamName; }
			set
			{
				streamName = value;
				// "notes.txt" gives ".txt"; a dotless name leaves the extension unchanged, "."
				// unless set earlier.
				if(streamName.LastIndexOf(".") > -1)
				{
					extention = streamName.Substring(streamName.LastIndexOf("."));
				}
			}
		}

		public string FullStreamName
		{
			get{ return fullStreamName; }
			set{ fullStreamName = value; }
		}

		public string Extention
		{
			get{ return extention; }
		}

		public ADS()
		{
		}
	}
}
