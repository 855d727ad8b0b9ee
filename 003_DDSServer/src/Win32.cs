/*
 * Declares kernel32 entry points for creating, signalling and closing Windows event handles,
 * called through P/Invoke.
 */
using System;
using System.Runtime.InteropServices;

namespace DDSServer
{
	class Win32
	{
		[DllImport("kernel32.dll")]
		public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

		[DllImport("kernel32.dll")]
		public static extern bool SetEvent(IntPtr hEvent);

		[DllImport("kernel32.dll")]
		public static extern bool CloseHandle(IntPtr hObject);
	}
}
