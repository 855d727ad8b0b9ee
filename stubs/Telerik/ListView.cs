// Stand-in for the Telerik.WinControls.UI list view pieces (RadListView, ListViewDataItem,
// ListViewSelectedItemCollection): a System.Windows.Forms.ListView whose rows are ListViewDataItem.
using System.Windows.Forms;

namespace Telerik.WinControls.UI
{
	// A row: Text, ImageIndex (into the view's image lists), SubItems and Selected come from ListViewItem.
	public class ListViewDataItem : ListViewItem
	{
		public ListViewDataItem(string text) : base(text)
		{
		}
	}

	// The view's live selection.
	public class ListViewSelectedItemCollection
	{
		private readonly ListView.SelectedListViewItemCollection _items;

		public ListViewSelectedItemCollection(ListView.SelectedListViewItemCollection items)
		{
			_items = items;
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public ListViewDataItem this[int index]
		{
			get { return (ListViewDataItem)_items[index]; }
		}
	}

	// Items takes ListViewDataItem rows.
	public class RadListView : ListView
	{
		public new ListViewSelectedItemCollection SelectedItems
		{
			get { return new ListViewSelectedItemCollection(base.SelectedItems); }
		}
	}
}
