/*
 * Declares the Win32 calls used for shell icons. SHGetFileInfo fills an SHFILEINFO with an icon
 * handle and names. DestroyIcon frees that handle once a managed copy exists. ShellExecute opens a
 * file with its associated program.
 */
using System;
using System.Runtime.InteropServices;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// DllImports and constants required to retrieve icons
	/// </summary>
	internal class Win32
	{
		#region Constants

		//Flags for SHGetFileInfo
		public const uint SHGFI_ICON = 0x100;             // get icon
		/// <summary>
		/// Zero, so leaving out SHGFI_SMALLICON means a large icon.
		/// </summary>
		public const uint SHGFI_LARGEICON = 0x0;          // get large icon
		public const uint SHGFI_SMALLICON = 0x1;          // get small icon		
		public const uint SHGFI_SHELLICONSIZE = 0x04;     // get shell size icon
		public const uint SHGFI_DISPLAYNAME = 0x00000200; // get display name
		/// <summary>
		/// Combined with FILE_ATTRIBUTE_NORMAL, the shell answers from the path's extension alone,
		/// without the file having to exist.
		/// </summary>
		public const uint SHGFI_USEFILEATTRIBUTES = 0x10; // use passed dwFileAttribute
		/// <summary>
		/// 1024 is 0x400, written in decimal unlike its neighbours.
		/// </summary>
		public const uint SHGFI_TYPENAME = 1024;

		public const uint FILE_ATTRIBUTE_NORMAL = 0x80;

		// ShowWindow() Commands
		public const int SW_HIDE =            0;
		public const int SW_MAXIMIZE =        3;
		public const int SW_MINIMIZE =        6;
		public const int SW_NORMAL =          1;
		public const int SW_RESTORE =         9;
		public const int SW_SHOW =            5;
		public const int SW_SHOWDEFAULT =     10;
		public const int SW_SHOWMAXIMIZED =   3;
		public const int SW_SHOWMINIMIZED =   2;
		public const int SW_SHOWMINNOACTIVE = 7;
		public const int SW_SHOWNA =          8;
		public const int SW_SHOWNOACTIVATE =  4;
		/// <summary>
		/// Same value as SW_NORMAL.
		/// </summary>
		public const int SW_SHOWNORMAL =      1;

		#endregion
	
		#region DLL Imports
		[DllImport("shell32.dll", EntryPoint="SHGetFileInfo")]
		public static extern IntPtr SHGetFileInfo(   string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi,
			uint cbSizeFileInfo, uint uFlags);

		[System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint="ShellExecute")]
		public static extern IntPtr ShellExecute( IntPtr hwnd, string szOperation, string szFile, string szParameters, string szDir, int nShowCmd);

		/// <summary>
		/// Each icon handle returned through SHGetFileInfo with SHGFI_ICON is freed here.
		/// </summary>
		[DllImport("user32.dll", EntryPoint="DestroyIcon")]
		public static extern bool DestroyIcon(IntPtr icon);

		#endregion
	}
}
