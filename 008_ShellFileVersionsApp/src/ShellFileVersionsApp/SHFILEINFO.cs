using System;
using System.Runtime.InteropServices;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// The shell's SHFILEINFO in its ANSI form (SHFILEINFOA), as Win32.SHGetFileInfo binds the ANSI entry point.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SHFILEINFO
	{
		public IntPtr hIcon;
		public int iIcon;
		public uint dwAttributes;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szDisplayName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
		public string szTypeName;
	}
}
