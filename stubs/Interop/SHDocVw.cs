// Stand-in for SHDocVw, the COM interop of Windows' shdocvw.dll: the browser of an Explorer window.
namespace SHDocVw
{
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object pDisp, ref object URL);

	public class WebBrowserClass
	{
		public string LocationURL { get; private set; }

		/// <summary>
		/// The folder view that is shown
		/// </summary>
		public object Document { get; set; }

		public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;

		/// <summary>
		/// Shows URL, then raises NavigateComplete2 as the browser does when it gets there
		/// </summary>
		public void Navigate(string URL)
		{
			LocationURL = URL;
			object url = URL;
			// Raised at once; SHDocVw raises it later.
			if (NavigateComplete2 != null)
			{
				NavigateComplete2(this, ref url);
			}
		}
	}
}
