// Stand-in for the Telerik.WinControls.UI list view pieces (RadListView, ListViewDataItem,
// ListViewSelectedItemCollection): a System.Windows.Forms.ListView whose rows are ListViewDataItem.
using System;
using System.Windows.Forms;

namespace Telerik.WinControls.UI
{
	// A row: Text, ImageIndex (into the view's image lists), SubItems, Selected and Tag come from ListViewItem.
	public class ListViewDataItem : ListViewItem
	{
		public ListViewDataItem()
		{
		}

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

	public class ListViewItemEventArgs : EventArgs
	{
		public ListViewItemEventArgs(ListViewDataItem item)
		{
			Item = item;
		}

		public ListViewDataItem Item { get; private set; }
	}

	public delegate void ListViewItemEventHandler(object sender, ListViewItemEventArgs e);

	// Items takes ListViewDataItem rows.
	public class RadListView : ListView
	{
		public event EventHandler SelectedItemChanged;

		public event ListViewItemEventHandler ItemMouseDoubleClick;

		public new ListViewSelectedItemCollection SelectedItems
		{
			get { return new ListViewSelectedItemCollection(base.SelectedItems); }
		}

		public ListViewDataItem SelectedItem
		{
			get { return base.SelectedItems.Count > 0 ? (ListViewDataItem)base.SelectedItems[0] : null; }
		}

		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			base.OnSelectedIndexChanged(e);
			if (SelectedItemChanged != null)
			{
				SelectedItemChanged(this, e);
			}
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			ListViewDataItem item = (ListViewDataItem)GetItemAt(e.X, e.Y);
			if (item != null && ItemMouseDoubleClick != null)
			{
				ItemMouseDoubleClick(this, new ListViewItemEventArgs(item));
			}
		}
	}
}
