/*
 * Declares the Kernel32 and Advapi32 entry points and constants that ClientMonitorComms uses for
 * named mutexes, events, memory-mapped sections, waits and security descriptors, along with a
 * wrapper that reports the last Win32 error.
 */
using System;
using System.Runtime.InteropServices;

namespace AlneMex
{
    // CMC (ClientMonitorComms)

    internal class Win32CMC
    {
        public const uint PAGE_READWRITE = 0x00000004;
        public const int FILE_MAP_WRITE = 0x02;
        public const int WAIT_OBJECT_0 = 0x00000000;
        public const int LMEM_FIXED = 0x0000;
        public const int LMEM_ZEROINIT = 0x0040;
        /// <summary>
        /// LPTR is LMEM_FIXED | LMEM_ZEROINIT, 0x0000 | 0x0040, so LocalAlloc returns a pointer to
        /// fixed, zero-filled memory.
        /// </summary>
        public const int LPTR = 0x0040;
        /// <summary>
        /// In this code it serves only as the size of the LocalAlloc block, which holds the
        /// descriptor at its start and the DACL from its midpoint.
        /// </summary>
        public const int SECURITY_DESCRIPTOR_MIN_LENGTH = 10000;
        public const int SECURITY_DESCRIPTOR_REVISION = 1;

        /// <summary>
        /// Fields are in native order; the bool marshals as a 4-byte BOOL by default, and the
        /// struct is passed by ref so the API receives a pointer to it.
        /// </summary>
        public struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// Only imports declared with SetLastError = true, such as this one and the event and mutex
        /// calls, have their error saved for GetLastError below.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFileMapping(IntPtr hFile,
            ref SECURITY_ATTRIBUTES lpAttributes, uint flProtect,
            uint dwMaximumSizeHigh, uint dwMaximumSizeLow, String lpName);

        [DllImport("Kernel32.dll")]
        public static extern IntPtr OpenFileMapping(
            uint dwDesiredAccess, bool bInheritHandle, String lpName);

        [DllImport("Kernel32.dll")]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject,
            uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow,
            uint dwNumberOfBytesToMap);

        [DllImport("Kernel32.dll")]
        public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("Kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateEvent(ref SECURITY_ATTRIBUTES lpEventAttributes,
            bool bManualReset, bool bInitialState, String lpName);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool SetEvent(IntPtr hEvent);

        [DllImport("Kernel32.dll")]
        public static extern bool ResetEvent(IntPtr hEvent);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateMutex(ref SECURITY_ATTRIBUTES lpMutexAttributes,
            bool bInitialOwner, String lpName);

        [DllImport("Kernel32.dll")]
        public static extern bool ReleaseMutex(IntPtr hMutex);

        /// <summary>
        /// Returns WAIT_OBJECT_0 when the object is signalled or acquired; a timeout of 0xFFFFFFFF
        /// waits without limit.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern uint WaitForSingleObject(IntPtr hHandle,
            uint dwMilliseconds);

        // the error of the last import called with SetLastError, saved by the runtime before
        // its own calls can overwrite it
        public static uint GetLastError()
        {
            return (uint)Marshal.GetLastWin32Error();
        }

        [DllImport("Kernel32.dll")]
        public static extern IntPtr LocalAlloc(uint uFlags, uint uBytes);

        [DllImport("Kernel32.dll")]
        public static extern uint LocalFree(IntPtr hMem);

        [DllImport("Advapi32.dll")]
        public static extern bool InitializeSecurityDescriptor(IntPtr pSecurityDescriptor,
            uint dwRevision);

        [DllImport("Advapi32.dll")]
        public static extern bool SetSecurityDescriptorDacl(IntPtr pSecurityDescriptor,
            bool bDaclPresent, IntPtr pDacl, bool bDaclDefaulted);
    } 
}
