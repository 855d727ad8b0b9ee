/*
 * Shares one text message at a time between processes through a named, pagefile-backed memory
 * section, guarded by a named mutex and announced by a named auto-reset event. OpenIPC must run
 * first. It calls InitKernelObjects, which builds a security descriptor and creates or opens the
 * three named objects, then it opens the section and maps a view of it into m_FMPtr. SetData and
 * GetData both return false until that pointer is set. SetData writes a tick-stamped,
 * null-terminated UTF-16 string under the mutex and signals the event; GetData waits for the
 * event, then for the mutex, and reads the string back. CloseIPC releases the view and every
 * handle and can be called again safely.
 */
using System;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace AlneMex
{
	/// <summary>
	/// Summary description for ClientMonitorComms.
    /// This class provides the ability for a client program to connect to a monitor.
    /// The client program creats this object and uses it to communicate with the 
    /// connected monitor very simpley. The class assumes that the data sent between
    /// the monitors is all plain text (which wont work for many binary data
    /// types, but could easily be upgraded to handle binary data in the way it is
    /// thought to be best)
	/// </summary>
	public class ClientMonitorComms
	{
        /// <summary>
        /// Capacity of the shared buffer in UTF-16 characters, counting the terminating zero;
        /// SetData keeps its text short enough that the terminator always fits.
        /// </summary>
        private const uint BUFFER_SIZE_CHARS = 16384;
        /// <summary>
        /// Each char takes two bytes, so the section and the mapped view are 16384 * 2 = 32768
        /// bytes.
        /// </summary>
        private const uint BUFFER_SIZE_BYTES = BUFFER_SIZE_CHARS*2;

        /// <summary>
        /// Named mutex shared by every process that uses the same IPC name; SetData and GetData
        /// hold it while they touch the buffer.
        /// </summary>
        private IntPtr m_BufferMutex = IntPtr.Zero;

        /// <summary>
        /// Handle returned by CreateFileMapping; while any handle to it stays open, the named
        /// section and its contents remain for other processes to open.
        /// </summary>
        private IntPtr m_MMFHandle = IntPtr.Zero;
        /// <summary>
        /// Second handle to the same named section, from OpenFileMapping in OpenIPC; the view in
        /// m_FMPtr is mapped through it.
        /// </summary>
        private IntPtr m_FileMappingHandle = IntPtr.Zero;
        /// <summary>
        /// Base address of the mapped view; zero means not open, and SetData and GetData check it
        /// before anything else.
        /// </summary>
        private IntPtr m_FMPtr = IntPtr.Zero;
        /// <summary>
        /// Auto-reset event: each SetEvent in SetData releases one waiting GetData, and the event
        /// then clears itself.
        /// </summary>
        private IntPtr m_NewDataWaitingEventHandle = IntPtr.Zero;
        private int m_iTerminateFlag = 0; 
         
        /// <summary>
        /// True on Windows NT 4 or earlier, where GetKernelObjectName must leave off the Global\
        /// prefix.
        /// </summary>
        private bool m_bNT4;
        /// <summary>
        /// the name of the inter-process connection
        /// it forms part of the name used to create the connections
        /// </summary>
		private String m_szIPCName = "ClientMonitorComms";
        
        /// <summary>
        /// Default constructor
        /// an instance of this object will be created, but no connections will be made
        /// </summary>
		public ClientMonitorComms()
		{
            // NT4 means the Win32NT platform with major version 4 or lower; Windows 9x reports a
            // different PlatformID, so it is never treated as NT4.
            OperatingSystem os = System.Environment.OSVersion;
            PlatformID			pid = os.Platform;
            m_bNT4 = pid == PlatformID.Win32NT
                     && os.Version.Major <= 4;
        }

        /// <summary>
        /// Constructor that allows the IPC communication name to be set before
        /// an intance of this object is created
        /// </summary>
        /// <param name="szName">string - name of the IPC to use,
        ///             ensure that this name is unique within the host!</param>
		public ClientMonitorComms(string szName)
		{
            // The name goes as given into every object name, so two instances with the same name,
            // in any session, share one buffer, mutex and event.
            m_szIPCName = szName;
            OperatingSystem os = System.Environment.OSVersion;
            PlatformID			pid = os.Platform;
            m_bNT4 = pid == PlatformID.Win32NT
                && os.Version.Major <= 4;
        }

        /// <summary>
        /// Creates a platform apprpriate name for the kernel object
        /// On NT4 the use of Global\ as a prefix returns an error
        /// as it is not a recognised name space.
        /// Additionally all resources must be global to allow for
        /// RDP sessions to the host
        /// </summary>
        /// <param name="szName"></param>
        /// <returns>Appropriate name</returns>
        private string GetKernelObjectName(string szName)
        {
            if(m_bNT4)
            {
                return szName;
            }
            else
            {
                // For the default name the mutex becomes Global\LANBak_ClientMonitorComms_Mutex,
                // which is one object across all terminal sessions rather than one per session.
                return "Global\\"+szName;
            }
        }

		/// <summary>
        /// Creates a per process kernel objects
        /// The resources are created with a DACL that gives full access to the system,
        /// administrators and interactive users only (the client service and the
        /// monitors in the users' sessions)
        /// </summary>
		private bool InitKernelObjects(bool bCreate)
		{
            bool bRet = false;

            // force that any kernel object creation attempts to create
            // the object rather than open it
            bCreate = true;

            // LPTR allocates fixed, zero-filled memory; this one block holds both the descriptor
            // at its start and the DACL further in.
            IntPtr pSD = Win32CMC.LocalAlloc(Win32CMC.LPTR,
                Win32CMC.SECURITY_DESCRIPTOR_MIN_LENGTH);
            if (pSD == IntPtr.Zero)
            {
                return false;
            }
            // Each failure before the objects are created frees the block and returns false, so no
            // handle has been set yet.
            if (!Win32CMC.InitializeSecurityDescriptor(pSD,
                    Win32CMC.SECURITY_DESCRIPTOR_REVISION))
            {
                Win32CMC.LocalFree(pSD);
                return false;
            }
            // the DACL lies in the same block, after the descriptor
            RawAcl dacl = new RawSecurityDescriptor("D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;IU)").DiscretionaryAcl;
            // GetBinaryForm writes the ACL in its native binary layout, which is what
            // SetSecurityDescriptorDacl expects pDacl to point at.
            byte[] daclBytes = new byte[dacl.BinaryLength];
            dacl.GetBinaryForm(daclBytes, 0);
            // The DACL starts at offset 10000 / 2 = 5000 in the block, past the descriptor that
            // InitializeSecurityDescriptor wrote at offset 0.
            IntPtr pDacl = pSD + Win32CMC.SECURITY_DESCRIPTOR_MIN_LENGTH / 2;
            Marshal.Copy(daclBytes, 0, pDacl, daclBytes.Length);
            // The descriptor stores pDacl as a pointer into the block, so the block must stay
            // allocated until the create calls below have run.
            if (!Win32CMC.SetSecurityDescriptorDacl(pSD, true,
                    pDacl, false))
            {
                Win32CMC.LocalFree(pSD);
                return false;
            }

            bRet = false;

            // create mutex for the buffer
            Win32CMC.SECURITY_ATTRIBUTES SA = new Win32CMC.SECURITY_ATTRIBUTES();
            // Marshal.SizeOf gives the native size of the struct (12 bytes in a 32-bit process, 24
            // in a 64-bit one), which nLength must hold.
            SA.nLength = (uint)Marshal.SizeOf(SA);
            SA.lpSecurityDescriptor = pSD;
            // Inheritable handles are passed on to child processes that are created with handle
            // inheritance.
            SA.bInheritHandle = true;
            // Not initially owned. If an object with this name already exists, CreateMutex opens
            // it instead of failing, and the same holds for the event and the mapping below, so
            // the first process and later ones run the same code.
            m_BufferMutex = Win32CMC.CreateMutex(ref SA, false,
                GetKernelObjectName("LANBak_" + m_szIPCName + "_Mutex"));
            if (m_BufferMutex != IntPtr.Zero)
            {
                uint Err = Win32CMC.GetLastError();

                // create event to signal a new message is waiting
                m_NewDataWaitingEventHandle = Win32CMC.CreateEvent(ref SA,
                    false, false, GetKernelObjectName("LANBak_" + m_szIPCName + "_WaitEvent"));
                if (m_NewDataWaitingEventHandle != IntPtr.Zero)
                {
                    Err = Win32CMC.GetLastError();

                    // create the mapping file only in create mode
                    if (bCreate)
                    {
                        // create the map file
                        // NOTE!!!! we MUST specify INVALID_HANDLE_VALUE for the
                        // file handle, otherwise the following error occurs:
                        // "System.ComponentModel.Win32Exception: Access is denied"
                        // despite permission being set correctly!!
                        m_MMFHandle = Win32CMC.CreateFileMapping(new IntPtr(-1), ref SA,
                            Win32CMC.PAGE_READWRITE, 0, BUFFER_SIZE_BYTES, 
                            GetKernelObjectName("LANBak_" + m_szIPCName + "_Mapping"));

                        Err = Win32CMC.GetLastError();

                        // bRet is set whether or not CreateFileMapping returned a handle; if there
                        // is no section, this shows up later as OpenFileMapping failing in
                        // OpenIPC.
                        bRet = true;
                    }
                    else
                    {
                        bRet = true;
                    }
                }
            }
            else
            {
                uint Err = Win32CMC.GetLastError();
                Console.WriteLine("Error {0}", Err);
            }
            // Reached on every path that got as far as the create calls, so the block is freed
            // once those calls have finished with it.
            if (pSD != IntPtr.Zero)
            {
                Win32CMC.LocalFree(pSD);
                pSD = IntPtr.Zero;
            }

			return bRet;
		}

		/// <summary>
		/// opens ipc using the parameters this object was created with
		/// </summary>
        /// <param name="bCreate">bool - ignored, the IPC resources are always created
        ///         (or opened if they already exist)
        ///         </param>
        /// <returns></returns>
		public bool OpenIPC(bool bCreate)
		{
			bool bRet = false;

            // If the kernel objects cannot be set up, no view is mapped and m_FMPtr stays zero, so
            // SetData and GetData keep returning false.
            if (!InitKernelObjects(bCreate))
            {
                return false;
            }

            // Reset termination flag
            Interlocked.Exchange(ref m_iTerminateFlag, 0);

            // open the map file
            m_FileMappingHandle = 
                Win32CMC.OpenFileMapping(Win32CMC.FILE_MAP_WRITE, // read/write access
                false,                                            // do not inherit the name
                GetKernelObjectName("LANBak_" + m_szIPCName + "_Mapping")); // file mapping object name

            // OpenFileMapping looks the section up by the same name InitKernelObjects used, so
            // this works both for the process that created it and for one whose create call only
            // opened an existing section.
            if (m_FileMappingHandle != IntPtr.Zero)
            {
                // open a ptr to the mapping data
                m_FMPtr = Win32CMC.MapViewOfFile(m_FileMappingHandle,
                    Win32CMC.FILE_MAP_WRITE, 0, 0, BUFFER_SIZE_BYTES);
                bRet = true;
            }

			return bRet;
		}

		/// <summary>
		/// Closes the ipc connections etc down
		/// </summary>
		public bool CloseIPC()
		{
			// The view is unmapped before the section handles are closed. Each step swallows
			// exceptions and zeroes its field in finally, so a later CloseIPC or OpenIPC starts
			// from zeroed fields, and this method always returns true.
			if (m_FMPtr != IntPtr.Zero)
			{
				try
				{
					try
					{
						Win32CMC.UnmapViewOfFile(m_FMPtr);
					}
					catch (Exception)
					{
					}
				}
				finally
				{
					m_FMPtr = IntPtr.Zero;
				}
			}
			// The named section goes away only after both of these handles, and those in other
			// processes, are closed.
			if (m_FileMappingHandle != IntPtr.Zero)
			{
				try
				{
					try
					{
						Win32CMC.CloseHandle(m_FileMappingHandle);
					}
					catch (Exception)
					{
					}
				}
				finally
				{
					m_FileMappingHandle = IntPtr.Zero;
				}
			}
			if (m_MMFHandle != IntPtr.Zero)
			{
				try
				{
					try
					{
						Win32CMC.CloseHandle(m_MMFHandle);
					}
					catch (Exception)
					{
					}
				}
				finally
				{
					m_MMFHandle = IntPtr.Zero;
				}
			}
			if (m_NewDataWaitingEventHandle != IntPtr.Zero)
			{
				try
				{
					try
					{
						Win32CMC.CloseHandle(m_NewDataWaitingEventHandle);
					}
					catch (Exception)
					{
					}
				}
				finally
				{
					m_NewDataWaitingEventHandle = IntPtr.Zero;
				}
			}

			// The mutex is closed last, after the buffer it guards has been released.
			if (m_BufferMutex != IntPtr.Zero)
			{
				try
				{
					try
					{
						Win32CMC.CloseHandle(m_BufferMutex);
					}
					catch (Exception)
					{
					}
				}
				finally
				{
					m_BufferMutex = IntPtr.Zero;
				}
			}

			return true;
		}

        /// <summary>
        /// Sets the data to send to the other monitor
        /// </summary>
        /// <param name="szData">string, the data to store to send to the other monitor
        /// NOTE! the data, including the leading ticks, is truncated at 16382 charactures
        /// to leave room for the terminating ZERO!</param>
        /// <returns></returns>
        public bool SetData(string szData)
        {
            // Waits at most 1000 ms for the buffer mutex.
            return SetData(szData, 1000);
        }
 
        /// <summary>
        /// Sets the data to send to the other monitor
        /// </summary>
        /// <param name="szData">string, the data to store to send to the other monitor
        /// including the leading ticks it is truncated at 16382 chars</param>
        /// <returns></returns>
        public unsafe bool SetData(string szData, uint uTimeoutDelay)
        {
            // Nothing is written unless OpenIPC has mapped the view.
            if (m_FMPtr == IntPtr.Zero)
            {
                return false;
            }

            // check that there is not already data in the buffer
            // wait for the previous buffer to be cleared ok
            if (Win32CMC.WaitForSingleObject(m_BufferMutex,
                                uTimeoutDelay) != Win32CMC.WAIT_OBJECT_0)
            {
                // A timeout, or any other result than WAIT_OBJECT_0, returns false without
                // touching the buffer.
                Trace.WriteLine("Warning: Failed to get buffer access in ClientMonitorComms.SetData.");
                return false;
            }

            bool bRet = false;
            try
            {
                // bloody C#'s Marshal.Copy only copies bytes, andthere is no means of specifying
                // a unicode encoding to used on the other side and there is no Marshal.Copy variant to
                // handle it, so I have to do the copy manually!
                char* pChar = (char*)m_FMPtr.ToPointer();

                // add in the current tick count to make the message unique
                // so the client code can reject old messages that may be reprocessed when
                // the UAC prompt disappears and reappears
                szData = DateTime.Now.Ticks.ToString() + ":" + szData;

                // ensure that the string doesnt overflow the buffer
                if (szData.Length >= BUFFER_SIZE_CHARS)
                {
                    // A string of 16384 or more chars is cut to 16382, so with the terminator at
                    // most 16383 chars (32766 bytes) are written. A 16383-char string is kept
                    // whole, and its terminator fills the last two bytes, reaching exactly 32768.
                    szData = szData.Substring(0, 16382);
                }

                // push each char into the buffer
                for (int i = 0; i != szData.Length; i++)
                {
                    *pChar = szData[i];
                    // Steps two bytes, one char, so each UTF-16 code unit is stored as it is and
                    // GetData reads it back unchanged.
                    pChar = (char*)((byte*)pChar + 2);
                }

                // terminate the string
                *pChar = (char)0;

                // Signalled after the terminator is written but while the mutex is still held, so
                // a GetData that wakes up blocks on the mutex until this call releases it in
                // finally.
                if(!Win32CMC.SetEvent(m_NewDataWaitingEventHandle))
                {
                    Trace.WriteLine(
                        String.Format("{0}  LastError={1}",
                        "Warning: Failed to signal new data waiting ClientMonitorComms.SetData."
                        ,Win32CMC.GetLastError()));
                    if(m_NewDataWaitingEventHandle == IntPtr.Zero)
                    {
                        Trace.WriteLine("ClientMonitorComms.SetData - m_NewDataWaitingEventHandle is null");
                    }
                }
                // A failed SetEvent is only traced; the data is already in the buffer, and the
                // method still returns true.
                bRet = true;
            }
            catch (Exception e)
            {
                // send fail - fine, receiver will timeout and generate error
                Trace.WriteLine("ClientMonitorComms.SetData - " + e.Message);
            }
            finally
            {
                // release outgoing data mutex
                Win32CMC.ReleaseMutex(m_BufferMutex);
            }
            return bRet;
        }

        /// <summary>
        /// Gets the data from the IPC buffer
        /// </summary>
        /// <param name="szData">handsback the data read</param>
        /// <param name="dwTimeout">Time in millisex to wait for a response Note 0xFFFFFFFF
        /// for a basic lock</param>
        /// <returns></returns>
        public unsafe bool GetData(ref string szData, uint dwTimeout)
        {
            // Nothing is read unless OpenIPC has mapped the view.
            if (m_FMPtr == IntPtr.Zero)
            {
                return false;
            }

            // wait for data
            if (Win32CMC.WaitForSingleObject(m_NewDataWaitingEventHandle, dwTimeout) 
                != Win32CMC.WAIT_OBJECT_0)
            {
                // No signal within dwTimeout means no new message; because the event is
                // auto-reset, each SetData wakes only one GetData caller.
                return false;
            }

            // wait for mutex - this should be granted instantly
            if (Win32CMC.WaitForSingleObject(m_BufferMutex, dwTimeout) 
                != Win32CMC.WAIT_OBJECT_0)
            {
                // The same dwTimeout applies again to the mutex, so with a finite timeout the call
                // can wait up to twice that long in all.
                return false;
            }
            
            bool bRet = false;
            try
            {
                // bloody C#'s Marshal.Copy only copies bytes, andthere is no means of specifying
                // a unicode encoding to used on the other side and there is no Marshal.Copy variant to
                // handle it, so I have to do the copy manually!
                char* pChar = (char*)m_FMPtr.ToPointer();

                // 4098 chars is only a starting capacity; the builder grows for messages up to the
                // 16383 chars SetData can write.
                StringBuilder sb = new StringBuilder(4096+2);
                // Reads up to the zero char that SetData always writes; the result still carries
                // the tick prefix and colon, which this method leaves in place.
                while (*pChar != (char)0)
                {
                    sb.Append(*pChar);
                    pChar = (char*)((byte*)pChar + 2);
                }
                // szData is changed only on success; on any failure the caller's string keeps its
                // old value.
                szData = sb.ToString();

                bRet = true;
            }
            catch (Exception e)
            {
                // return failure
                Trace.WriteLine("ClientMonitorComms.GetData - " + e.Message);
            }
            finally
            {
                // release outgoing data mutex
                Win32CMC.ReleaseMutex(m_BufferMutex);
            }
            return bRet;
        }
	}
}
