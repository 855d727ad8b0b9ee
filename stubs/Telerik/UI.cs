// Stand-in for the Telerik.WinControls.UI controls the forms are built from (RadForm, RadButton,
// RadGroupBox, RadProgressBar, RadDropDownList, RadPageView), each the nearest
// System.Windows.Forms control with the Telerik members the programs call.
using System.ComponentModel;
using System.Windows.Forms;
using Telerik.WinControls;

namespace Telerik.WinControls.UI
{
	// The element tree's root: its Padding is the control's Padding; ApplyShapeToControl is kept.
	public class RootRadElement
	{
		private readonly Control _control;

		public RootRadElement(Control control)
		{
			_control = control;
		}

		public bool ApplyShapeToControl { get; set; }

		public Padding Padding
		{
			set { _control.Padding = value; }
		}
	}

	public class RadForm : Form, ISupportInitialize
	{
		public RadForm()
		{
			RootElement = new RootRadElement(this);
		}

		public RootRadElement RootElement { get; private set; }

		public bool ShowItemToolTips { get; set; }

		public void BeginInit() { }

		public void EndInit() { }
	}

	public class RadButton : Button, ISupportInitialize
	{
		public void BeginInit() { }

		public void EndInit() { }
	}

	public enum RadGroupBoxStyle
	{
		Office
	}

	public class RadGroupBox : GroupBox, ISupportInitialize
	{
		public RadGroupBox()
		{
			RootElement = new RootRadElement(this);
		}

		public RootRadElement RootElement { get; private set; }

		public RadGroupBoxStyle GroupBoxStyle { get; set; }

		public string HeaderText
		{
			set { Text = value; }
		}

		public void BeginInit() { }

		public void EndInit() { }
	}

	public class RadProgressBar : ProgressBar, ISupportInitialize
	{
		public int Value1
		{
			set { Value = value; }
		}

		public void BeginInit() { }

		public void EndInit() { }
	}

	public class RadListDataItem
	{
		public string Text { get; set; }

		public bool TextWrap { get; set; }

		// An item added with Selected set becomes the list's selection at EndInit.
		public bool Selected { get; set; }

		public override string ToString()
		{
			return Text;
		}
	}

	// Items holds RadListDataItem objects; the combo box shows each item's Text.
	public class RadDropDownList : ComboBox, ISupportInitialize
	{
		public new RadDropDownStyle DropDownStyle
		{
			set { base.DropDownStyle = value == RadDropDownStyle.DropDownList ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown; }
		}

		public new RadListDataItem SelectedItem
		{
			get { return (RadListDataItem)base.SelectedItem; }
			set { base.SelectedItem = value; }
		}

		public void BeginInit() { }

		public void EndInit()
		{
			foreach (RadListDataItem item in Items)
			{
				if (item.Selected)
				{
					SelectedItem = item;
				}
			}
		}
	}

	public enum StripViewButtons
	{
		None
	}

	// The page strip; the tab control has no strip buttons to show or hide.
	public class RadPageViewStripElement
	{
		public StripViewButtons StripButtons { get; set; }
	}

	// One page shown at a time, chosen by its tab.
	public class RadPageView : TabControl, ISupportInitialize
	{
		private readonly RadPageViewStripElement _stripElement = new RadPageViewStripElement();

		public RadPageViewPage SelectedPage
		{
			set { SelectedTab = value; }
		}

		// The strip is the view's only child element.
		public RadPageViewStripElement GetChildAt(int index)
		{
			return _stripElement;
		}

		public void BeginInit() { }

		public void EndInit() { }
	}

	public class RadPageViewPage : TabPage
	{
	}
}
