// Stand-in for BandObjectLib, the third-party library that hosts a UserControl as an Explorer bar.
// It does no COM registration: the host hands the bar its browser through SetSite, as Explorer
// does through COM's IObjectWithSite.
using System;
using System.Windows.Forms;
using SHDocVw;

namespace BandObjectLib
{
	public enum BandObjectStyle
	{
		Vertical = 1
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class BandObjectAttribute : Attribute
	{
		public string HelpText;

		/// <summary>
		/// Name and style are ignored; BandObjectLib keeps them.
		/// </summary>
		public BandObjectAttribute(string name, BandObjectStyle style)
		{
		}
	}

	public class BandObject : UserControl
	{
		/// <summary>
		/// The browser of the Explorer window the bar sits in
		/// </summary>
		public WebBrowserClass Explorer { get; private set; }

		public string Title { get; set; }

		public virtual void SetSite(object pUnkSite)
		{
			Explorer = pUnkSite as WebBrowserClass;
		}
	}
}
