using System;
using System.Configuration;
using System.Windows.Forms;

namespace ShellFileVersionsApp
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application. The server and what to browse come from the app's config.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new Form1(ConfigurationManager.AppSettings));
		}
	}
}
