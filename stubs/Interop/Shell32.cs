// Stand-in for Shell32, the COM interop of Windows' shell32.dll: the selection of a folder view.
namespace Shell32
{
	public interface IShellFolderViewDual
	{
		FolderItems SelectedItems();
	}

	public class FolderItems
	{
		private string[] names;

		public FolderItems(string[] names)
		{
			this.names = names;
		}

		public int Count
		{
			get { return names.Length; }
		}

		public FolderItem Item(object index)
		{
			return new FolderItem { Name = names[(int)index] };
		}
	}

	public class FolderItem
	{
		public string Name { get; set; }
	}
}
