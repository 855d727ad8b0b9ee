/*
 * Declares kernel32's CloseHandle for releasing native Windows handles through P/Invoke.
 */
using System;
using System.Runtime.InteropServices;

namespace DBackupCommsEngine
{
	class Win32
	{
		[DllImport("kernel32.dll")]
		public static extern bool CloseHandle(IntPtr hObject);
	}
}
