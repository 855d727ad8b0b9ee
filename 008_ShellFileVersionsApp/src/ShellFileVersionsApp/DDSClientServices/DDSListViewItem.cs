using Telerik.WinControls.UI;

namespace DDSClientServices
{
	/// <summary>
	/// A row of the folder view, showing one folder entry.
	/// </summary>
	public class DDSListViewItem : ListViewDataItem
	{
		public BaseFolderEntry m_bfe;

		public DDSListViewItem(BaseFolderEntry bfe) : base(bfe.m_szName)
		{
			m_bfe = bfe;
		}
	}
}
