/*
 * Runs server maintenance on its own background thread by handing the work to a
 * MaintenanceManager, whose backup data manager, policy loading and data path it also exposes.
 * Start reads the thread priority from the instance registry key, gives the computer name to the
 * manager, then launches the thread in the MTA. Stop asks the manager to stop before it interrupts
 * and joins the thread, and after that Start can run again.
 */
using System;
using System.Threading;
using System.Net.Sockets;

using Microsoft.Win32;

using DDSErrorLib;
using DDSServerNotifications;


namespace DDSServer
{
	public class DDSServerMaintenanceModule
	{

 		private Thread m_MaintenanceThread;
		private MaintenanceManager m_mm = new MaintenanceManager();
		/// <summary>
		/// Stays Normal unless InitFromRegistry finds one of the priority names it recognises.
		/// </summary>
		private ThreadPriority m_MaintenanceThreadPriority = ThreadPriority.Normal;


		// Constructor
		public DDSServerMaintenanceModule()
		{
		}


		public DBackupCommsEngine.BackupDataManager GetBackupDataManager()
		{
			return m_mm.m_backupDataManager;
		}


		public void LoadPolicySettings()
		{
			m_mm.LoadPolicySettings();
		}


		public void Start(string computerName)
		{
			// A second Start is ignored while the thread exists.
			if(m_MaintenanceThread != null)
				return;

			// Must run before the thread is created, because the priority it reads is applied to
			// the new thread just below.
			this.InitFromRegistry();

			m_mm.ComputerName = computerName;

			m_MaintenanceThread = new Thread(this.DDSServerMaintenance);
			m_MaintenanceThread.Priority = m_MaintenanceThreadPriority;

			if(m_MaintenanceThread.GetApartmentState() != ApartmentState.MTA)
			{
				LBLogger _log = new LBLogger("DDSServerMaintenanceModule");
				_log.Log(LBLogger.Level.Warning, "Forcing maintenance thread to MTA state before starting...");
				m_MaintenanceThread.SetApartmentState(ApartmentState.MTA);
			}

			m_MaintenanceThread.Start();
			while(!m_MaintenanceThread.IsAlive);
		}


		public void Stop()
		{
			// The manager's stop request comes first, then the thread is interrupted and joined.
			// Clearing the field lets a later Start create a fresh thread.
			m_mm.InitStop();

			if(m_MaintenanceThread != null)
			{
				m_MaintenanceThread.Interrupt();
				m_MaintenanceThread.Join();
				m_MaintenanceThread = null;
			}
		}


		public void DDSServerMaintenance()
		{
			m_mm.DoMaintenance();
		}


		public bool ScheduleMaintenanceJob(string szType, string szOptions)
		{
			bool bSuccess = false;
			return bSuccess;
		}


		public string DDSPath
		{
			get{return m_mm.DDSPath;}
		}

		private void InitFromRegistry()
		{
			try
			{
				string szRegKey = ServerInstanceInfo.InstanceRegistryKey;
				bool writable = true;
				object value = "";
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(szRegKey,writable);
				
				m_MaintenanceThreadPriority = ThreadPriority.Normal;

				value = rk.GetValue("MaintenanceThreadPriority");
				if(value != null)
				{
					string szPriorityValue = value.ToString().ToLower();
					// ToLower makes the match case-insensitive. An unrecognised value such as
					// "Highest" leaves Normal. If the key is missing, rk is null and the exception
					// that follows is only written to the console.
					if(szPriorityValue == "normal")
						m_MaintenanceThreadPriority = ThreadPriority.Normal;
					else if(szPriorityValue == "abovenormal")
						m_MaintenanceThreadPriority = ThreadPriority.AboveNormal;
					else if(szPriorityValue == "belownormal")
						m_MaintenanceThreadPriority = ThreadPriority.BelowNormal;
					else if(szPriorityValue == "lowest")
						m_MaintenanceThreadPriority = ThreadPriority.Lowest;
				}
				rk.Close();
			}
			catch(Exception e)
			{
				Console.Write(e.ToString());
			}
		}



	}
}
