/*
 * Base class for the server's connection listeners. Its constructor loads the port, socket
 * timeouts, NIC affinity, certificate settings and SSL GUID from the instance registry key.
 * Subclasses run their accept loop on _oThread and pass each accepted connection to
 * _connectionAcceptedEvent.
 */
using System;
using System.Threading;
using System.Net.Sockets;

using Microsoft.Win32;

using DDSErrorLib;
using DDSServerNotifications;

namespace DDSServer
{
    abstract class ServerListener
    {
		/// <summary>
		/// Both timeouts are in milliseconds and are applied to each accepted socket.
		/// </summary>
		protected int _rxTimeout = 60000;
		protected int _txTimeout = 60000;
		protected int _port      = 11000;
		protected string _nicAffinity = "Any";

		protected string _X509CertificatePathname = "";
		protected string _X509CertificatePassword = "";

		protected Guid _SSLGuid;

		public ServerListener_ConnectionAcceptedCallback _connectionAcceptedEvent;
		
		protected Thread _oThread;

		/// <summary>
		/// Settings load in the base constructor, so they are in place before any subclass
		/// constructor body runs.
		/// </summary>
		internal ServerListener()
		{
		   InitFromRegistry();
		}

		public abstract void Start();
		
		public abstract void Stop();

		public abstract bool IsRunning
		{
			get;
		}
		
		public void InitFromRegistry()
		{
			string szRegKey = ServerInstanceInfo.InstanceRegistryKey;
			bool writable = false;
			// Nothing is caught here: a missing key, or a port or timeout that is not numeric,
			// throws out of the constructor.
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(szRegKey,writable);
			
		
			object value =rk.GetValue("ServerPort");
			if(value != null)
				_port = Convert.ToInt32(value);

			value =rk.GetValue("ServerPortRXTimeout");
			if(value != null)
				_rxTimeout = Convert.ToInt32(value);

			value =rk.GetValue("ServerPortTXTimeout");
			if(value != null)
				_txTimeout = Convert.ToInt32(value);
		
			value = rk.GetValue("NICAffinity");
			if(value != null)
				_nicAffinity = value.ToString();

			value = rk.GetValue("X509CertificatePathName");
			if(value != null)
				_X509CertificatePathname = value.ToString();

			value = rk.GetValue("X509CertificatePassword");
			if(value != null)
				_X509CertificatePassword = value.ToString();

			// A blank value leaves _SSLGuid at its default instead of failing the Guid parse.
			value = rk.GetValue("SSLGuid");
			if(value != null)
				if(value.ToString().Trim().Length >0)
			        _SSLGuid =  new Guid(value.ToString());

			rk.Close();
		}
	}
}
