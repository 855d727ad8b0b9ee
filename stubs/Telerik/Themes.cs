// Stand-in for the Telerik UI for WinForms theme components (Telerik.WinControls.Themes): plain
// components; the programs select a theme by name through ThemeResolutionService ("VisualStudio2012Light")
// and nothing restyles the controls.
using System.ComponentModel;

namespace Telerik.WinControls.Themes
{
	public class TelerikMetroBlueTheme : Component
	{
	}

	public class VisualStudio2012LightTheme : Component
	{
	}
}
