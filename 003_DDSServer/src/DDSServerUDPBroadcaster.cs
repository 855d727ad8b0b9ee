/*
 * Announces this server on the LAN with periodic UDP multicast heartbeats and a final shutdown
 * message. Start loads network settings, NAS account details and the installation GUID from policy
 * and the instance registry key. It then starts a timer whose callback builds an alive message and
 * sends it from every local address. The message carries free disk space, version, a one-shot
 * resync flag and identity. FlagResyncRequest may set that flag from any thread, and the next
 * heartbeat consumes it. Stop disposes the timer and broadcasts a shutdown notice.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using DDSErrorLib;
using DDSServerNotifications;
using NICManagement;
using DBackupCommsEngine;
using DDSProfileManagement;
using F2FDDSDataStoreV4;
using F2FEncrypt; 
using F2FNAS;

namespace DDSServer
{
	public class DDSServerUDPBroadcaster
	{
		// Note: this value should match throughout system
		private const int m_iLANBakServerVersionNumber  = 9;
		
		private System.Threading.Timer timer;
		/// <summary>
		/// The callback is static, so the instance reaches it as the timer state argument, which
		/// Start passes as this.
		/// </summary>
		private TimerCallback timerDelegate = new TimerCallback(TimerEventProcessor);
		/// <summary>
		/// Holds 0 or 1 and is changed only through Interlocked, so FlagResyncRequest and the timer
		/// thread do not race.
		/// </summary>
		private int m_iNewPolicyNextCycle = 0;

		private string computerName = new string(' ',1);

		// Multicast settings
		private int m_iGroupPort = 8080;
		private string m_szMulticastGroupAddress = "224.0.1.0";
		private string m_szDDSDrive = @"c:\";
		private string m_szLANBakNetworkName = "";
		private string m_szNICAffinity = "Any";
		
		private int    m_iUDPPort = 48999;

		private static readonly int   _minUDPBroadcastPeriodMs = 5000;
		private        int   _udpBroadcastPeriodMs = 30000;

				
		private LBLogger m_log = new LBLogger("DDSServerUDPBroadcaster");
		// User account to use when connecting to NAS with password
		NAS_Settings m_NAS = new NAS_Settings();
		string NAS_Username = "";
		string NAS_Password = "";

		private Guid _SNS = new Guid();

		// Ctor
		public DDSServerUDPBroadcaster()
		{
			DBackupCommsEngine.DDSServerCommsEngineAsync.m_Stats.RegisterStat("TotalUPDBroadcasts", 0);
		}

		// Get UDP settings from registry
		private void Init()
		{
			RegistryKey rk = null;
			
			try
			{
				ServerPolicyManager sym = new ServerPolicyManager(true);
				sym.Load();

				m_szLANBakNetworkName = sym.GetStringValue("LBNetworkNameLAN");

				string szRegKey = ServerInstanceInfo.InstanceRegistryKey;
				bool writable = false;
				rk = Registry.LocalMachine.OpenSubKey(szRegKey,writable);
				
				object value = rk.GetValue("UDPMulticastPort");
				if(value != null)
					m_iGroupPort = Convert.ToInt32(value);

				value = rk.GetValue("UDPMulticastAddress");
				if(value != null)
					m_szMulticastGroupAddress = value.ToString();

				value = rk.GetValue("NICAffinity");
				if(value != null)
					m_szNICAffinity = value.ToString();

				value = rk.GetValue("UDPPort");
				if(value != null)
					m_iUDPPort = Convert.ToInt32(value);
				
				// is in seconds
				value = rk.GetValue("UDPBroadcastPeriodSeconds");
				if(value != null)
				{
				     // The registry value is in seconds. For example, 3 gives 3000, which is
				     // raised to 5000, and 0 also becomes 5000. A value of -2 gives -2000, which
				     // turns into -1, and Start then never creates the timer.
				     _udpBroadcastPeriodMs = Convert.ToInt32(value) * 1000;

			 	     if (_udpBroadcastPeriodMs < 0)
				 	    _udpBroadcastPeriodMs = -1; // disables
			   	     else
					    _udpBroadcastPeriodMs = Math.Max(_udpBroadcastPeriodMs, _minUDPBroadcastPeriodMs);
				}

				bool retryNasLogon = false;
				// NAS settings must be read before GetDataPath, which uses them to choose between
				// the NAS drive and the policy path.
				m_NAS.GetFromRegistry(szRegKey, ref retryNasLogon);

				// The data path depends on the NAS settings just read.
				string szDataDrive = GetDataPath();
				// Keeps the path up to and including its first backslash, so "Z:\Data" yields
				// "Z:\". A path with no backslash yields an empty string. BroadcastAliveMsg
				// queries this drive for free space.
				m_szDDSDrive =  szDataDrive.Substring(0, szDataDrive.IndexOf(@"\") + 1);
				try
				{
					//Clear username and password first
					NAS_Username = "";
					NAS_Password = "";

					// Decryption failures are caught here, so the installation GUID below is still
					// read.
					if(m_NAS.sEncryptedNASSharePassword.Trim().Length > 0)
					{
						F2FStringEncrypt encrypt = new F2FStringEncrypt();
						encrypt.EncryptedText = m_NAS.sEncryptedNASSharePassword;
						encrypt.Decrypt();
						NAS_Password = encrypt.PlainText;
					}
					if(m_NAS.sEncryptedNASShareUsername.Trim().Length > 0)
					{
						F2FStringEncrypt encrypt = new F2FStringEncrypt();
						encrypt.EncryptedText = m_NAS.sEncryptedNASShareUsername;
						encrypt.Decrypt();
						NAS_Username = encrypt.PlainText;
					}
				}
				catch(Exception e)
				{
					m_log.LogException(e);
				}
				// installation GUID (1 per installation, not 1 per server)
				value = rk.GetValue("SNS");
				if(value != null)
				{
					string szGuid = value.ToString();
					// A value that is not a valid GUID throws into the outer catch, and _SNS keeps
					// its earlier value.
					_SNS = new Guid(szGuid);
				}
			}
			catch(Exception e)
			{
				m_log.LogException(e);
			}
			finally
			{
				if(rk != null)
				{
					rk.Close();
					rk = null;
				}
			}
		}

		public void Start(string szComputerName)
		{
			computerName = szComputerName;
			Init();
			// A second Start reloads the settings but never creates another timer. The first
			// heartbeat follows one second after Start, then one per period.
			if(timer == null && _udpBroadcastPeriodMs > 0)
				timer = new System.Threading.Timer(timerDelegate, this, 1000, _udpBroadcastPeriodMs);
		}

		public void Stop()
		{
			// The shutdown notice is sent only if a timer was running, so it is skipped when
			// broadcasting is disabled or Start never ran.
			if(timer != null)
			{
				try
				{
					timer.Dispose();
				}
				catch(Exception e)
				{
					m_log.LogException(e);
				}
				finally
				{
					timer = null;
					string alert = "DDS_SERVER_SHUTDOWN:" + computerName;
					BroadcastMsg(alert);
				}
			}
		}


		public string GetDataPath()
		{
			string szDataPath = "";
			ServerPolicyManager m_sym = new ServerPolicyManager(true);
			m_sym.Load();
			string szPath = m_sym.GetStringValue("DataPath");
			// In NAS mode the NAS drive letter replaces everything before the colon, so "D:\Data"
			// keeps ":\Data" after the letter. Otherwise the policy path is returned as is.
			if(m_NAS.iNASMode > 0)
			{
				// NAS
				int iPos = szPath.IndexOf(':');
				string szTmp = "";
				if(iPos != -1)
					szTmp = szPath.Substring(iPos);
				szDataPath = m_NAS.sNASDriveLetter + szTmp;
			}
			else
			{
				//Primary
				szDataPath = szPath;
			}
			return szDataPath;
		}

		public bool BroadcastMsg(string message)
		{
			bool bSuccess = false;
			// Parsing happens outside the try, so a malformed group address setting throws to the
			// caller.
			IPAddress groupIP = IPAddress.Parse(m_szMulticastGroupAddress);
			int iDestPort = m_iGroupPort;
			try
			{
				IPHostEntry hostEntry = Dns.Resolve(Dns.GetHostName());
				// Sends once per local host address, each time from a fresh socket bound to that
				// address and UDPPort. A failure is logged and the loop moves on, and the result
				// is true if any send succeeded.
				for(int i=0; i != hostEntry.AddressList.Length;i++)
				{
					AdvUdpClient socket = null;

					try
					{
						m_log.Log("Sending UDP alive on " + hostEntry.AddressList[i] + ":" + m_iUDPPort);

						IPEndPoint ep = new IPEndPoint(hostEntry.AddressList[i], m_iUDPPort);

						socket = new AdvUdpClient(ep,-1);

						IPEndPoint groupEP =new IPEndPoint(groupIP,iDestPort);

						Byte[] bytes = Encoding.ASCII.GetBytes(message);

						socket.Send(bytes, bytes.Length, groupEP);

						DBackupCommsEngine.DDSServerCommsEngineAsync.m_Stats.AddStat("TotalUPDBroadcasts", 1);

						m_log.Log("Sent UDP alive on " + hostEntry.AddressList[i] + ":" + m_iUDPPort);

						bSuccess = true;
					}
					catch(Exception e)
					{
						m_log.LogException(e);
					}
					finally
					{
						if(socket != null)
							socket.Close();
						socket = null;
					}
				}
			}
			catch(Exception e)
			{
				m_log.LogException(e);
			}
			return bSuccess;
		}

		public bool BroadcastAliveMsg()
		{
			/**********************************************************************/
			// Get remaining disk space...
			/**********************************************************************/
			uint ui32TotalNumberOfFreeBytes   = 0;
			uint ui32NumberOfFreeClusters   = 0;
			// Zero bytes and zero clusters are reported when the data store query fails or throws.
			string szSpace = "\n0\n0";

			try
			{
				CDDSDataStoreClass m_objDDSDataStore = new CDDSDataStoreClass();
				if(m_objDDSDataStore.GetFreeDiskSpace(m_szDDSDrive, out ui32TotalNumberOfFreeBytes,out ui32NumberOfFreeClusters))
				{
					szSpace = "\n" + ui32TotalNumberOfFreeBytes.ToString() + "\n" + ui32NumberOfFreeClusters.ToString();
				}
				m_objDDSDataStore = null;
				
			}
			catch {}

			// Returns 1 and resets the flag only when FlagResyncRequest has set it, so each
			// request appears in exactly one heartbeat.
			int iPolicyNextCycle = Interlocked.CompareExchange(ref m_iNewPolicyNextCycle,0,1);

			// The fields are separated by newlines: prefix with computer name, free bytes, free
			// clusters, version, resync flag, LAN network name, computer name again, installation
			// GUID.
			string alert = "DDS_SERVER_ALIVE:" + 
				this.computerName + szSpace + 
				"\n" + m_iLANBakServerVersionNumber + 
				"\n" + iPolicyNextCycle + 
				"\n" + m_szLANBakNetworkName + 
				"\n" + computerName + 
				"\n" + _SNS.ToString();   // add the global installation GUID to the heartbeat

			return BroadcastMsg(alert);
		}


        // UDP keep-alive service 
        private static void TimerEventProcessor(Object thisObject)
		{
			DDSServerUDPBroadcaster x = (DDSServerUDPBroadcaster)thisObject;
			
			x.BroadcastAliveMsg();
		}

		// next UDP alive, policy flag == 1
		public void FlagResyncRequest()
		{
			 // Sets the flag only if it is 0, so repeated calls before the next heartbeat merge
			 // into one.
			 System.Threading.Interlocked.CompareExchange(ref m_iNewPolicyNextCycle, 1, 0);
		}
	}
}
