/*
 * Orders ListView items by the text of one sub-item column, used by the band's Arrange menu for
 * name, type and size.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Shell32;
using SHDocVw;
using System.Security;
using System.Security.Policy;

namespace VADSD
{
	///<summary>
	/// Class for handling ListView sorting
	/// </summary>
	class ListViewItemComparer : System.Collections.IComparer
	{
		/// <summary>
		/// Leaves col at 0, the name column.
		/// </summary>
		public ListViewItemComparer()
		{
		}

		public ListViewItemComparer(int column)
		{
			this.col = column;
		}

		public int Compare(object x, object y)
		{
			// sizes sort as numbers, not as text
			long sizeX, sizeY;
			// When both cells parse, "9" sorts before "10"; otherwise plain string comparison.
			if (long.TryParse(((ListViewItem)x).SubItems[col].Text, out sizeX)
				&& long.TryParse(((ListViewItem)y).SubItems[col].Text, out sizeY))
				return sizeX.CompareTo(sizeY);
			return String.Compare(
				((ListViewItem)x).SubItems[col].Text,
				((ListViewItem)y).SubItems[col].Text);
		}

		private int col;
	}
}
