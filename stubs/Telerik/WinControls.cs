// Stand-in for Telerik.WinControls (Telerik UI for WinForms): the type resolver, theme service,
// enums and RadMessageBox the programs call. RadMessageBox shows System.Windows.Forms.MessageBox.
using System;
using System.Windows.Forms;

namespace Telerik.WinControls
{
	public class RadTypeResolver
	{
		public static readonly RadTypeResolver Instance = new RadTypeResolver();

		public bool ResolveTypesInCurrentAssembly { get; set; }
	}

	// The theme name is kept; nothing restyles the controls.
	public static class ThemeResolutionService
	{
		public static string ApplicationThemeName { get; set; }
	}

	public enum RadDropDownStyle
	{
		DropDown,
		DropDownList
	}

	public enum RadMessageIcon
	{
		Error
	}

	public static class RadMessageBox
	{
		public static DialogResult Show(IWin32Window parent, string text)
		{
			return Show(parent, text, "", MessageBoxButtons.OK);
		}

		public static DialogResult Show(IWin32Window parent, string text, string caption, MessageBoxButtons buttons)
		{
			return Show(parent, () => MessageBox.Show(parent, text, caption, buttons));
		}

		public static DialogResult Show(IWin32Window parent, string text, string caption, MessageBoxButtons buttons, RadMessageIcon icon, MessageBoxDefaultButton defaultButton)
		{
			MessageBoxIcon boxIcon = (MessageBoxIcon)Enum.Parse(typeof(MessageBoxIcon), icon.ToString());
			return Show(parent, () => MessageBox.Show(parent, text, caption, buttons, boxIcon, defaultButton));
		}

		// A call from a worker thread is shown on the owner's thread.
		private static DialogResult Show(IWin32Window parent, Func<DialogResult> show)
		{
			Control owner = parent as Control;
			if (owner != null && owner.InvokeRequired)
			{
				return (DialogResult)owner.Invoke(show);
			}
			return show();
		}
	}
}
