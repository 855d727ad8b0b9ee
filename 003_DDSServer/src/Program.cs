/*
 * Hosts the backup server as a console process. Start reads the product key, starts the shared
 * maintenance module, UDP broadcaster and asynchronous emailer, then opens the listener, whose
 * callback builds one comms engine per accepted connection. Those engines reach back into the
 * static modules through their events. Main waits for a stop signal, and Stop tears everything
 * down in the reverse of the start order, so the listener stops before the modules its engines
 * use.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Mono.Unix;
using Mono.Unix.Native;
using DBackupCommsEngine;
using DBackupCommsEngine.DDSServerCommsEngineAsyncEvents;
using DDSServerNotifications;

namespace DDSServer
{
	public enum QuitFlags
	{
		ServerShutdown = 0,
		ServerIsRunning = 1,
	}

	/// <summary>
	/// Signature of the listener's accepted-connection callback; Start assigns
	/// ServerListener_ConnectionAccepted to it.
	/// </summary>
	public delegate void ServerListener_ConnectionAcceptedCallback(object sender, IPEndPoint remoteEndPoint, NetworkStream networkStream);

	public class Program
	{
		static DDSServerMaintenanceModule	_maintenanceModule;
		static DDSServerUDPBroadcaster		_udpBroadcaster;
		static ServerEmailerAsync			_emailer;
		static NonSecureServerListener		_listener;
		static string						_computerName = Environment.MachineName;
		static string						_productKey;
		static byte[]						_passwordKey = new byte[16];
		static byte[]						_passwordIV = new byte[16];

		// Runs until a line is entered, standard input ends or SIGTERM arrives
		static void Main(string[] args)
		{
			Start();
			Console.WriteLine("RestoreSure Server started on " + _computerName + ". Enter a line to stop.");

			// Either background thread sets the same event, so the first stop signal wins; as
			// background threads they cannot keep the process alive once Main returns.
			ManualResetEvent stopEvent = new ManualResetEvent(false);
			UnixSignal sigterm = new UnixSignal(Signum.SIGTERM);
			new Thread(() => { Console.ReadLine(); stopEvent.Set(); }) { IsBackground = true }.Start();
			new Thread(() => { sigterm.WaitOne(); stopEvent.Set(); }) { IsBackground = true }.Start();
			stopEvent.WaitOne();

			Stop();
			Console.WriteLine("RestoreSure Server stopped.");
		}

		public static void Start()
		{
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(ServerInstanceInfo.InstanceRegistryKey, false);
			// A missing ProductKey value yields an empty string, and every engine then receives
			// that string.
			_productKey = rk.GetValue("ProductKey", "").ToString();
			rk.Close();

			_maintenanceModule = new DDSServerMaintenanceModule();
			_maintenanceModule.Start(_computerName);
			_udpBroadcaster = new DDSServerUDPBroadcaster();
			_udpBroadcaster.Start(_computerName);
			_emailer = new ServerEmailerAsync();
			_emailer.Start(_computerName);
			_listener = new NonSecureServerListener();
			// Assigned before Start so that no connection can be accepted without a handler.
			_listener._connectionAcceptedEvent = new ServerListener_ConnectionAcceptedCallback(ServerListener_ConnectionAccepted);
			_listener.Start();

			new ServerEmailerSync().SendServerStartEMail();
		}

		public static void Stop()
		{
			// The listener goes first so that no new engine is created while the modules it would
			// use are stopping.
			_listener.Stop();
			_emailer.Stop();
			_udpBroadcaster.Stop();
			_maintenanceModule.Stop();

			new ServerEmailerSync().SendServerStopEMail();
		}

		// One protocol engine per connection; the licence flag stays off
		static void ServerListener_ConnectionAccepted(object sender, IPEndPoint remoteEndPoint, NetworkStream networkStream)
		{
			DDSServerCommsEngineAsync engine = new DDSServerCommsEngineAsync(networkStream, _maintenanceModule.GetBackupDataManager(), false, _passwordKey, _passwordIV, _computerName, _productKey, remoteEndPoint);
			// Handlers are attached before DoRecieveBackupData so that events raised during the
			// session reach the shared modules.
			engine.m_eventClientResyncEvent += delegate { _udpBroadcaster.FlagResyncRequest(); };
			engine.m_eventServerPolicyChangedEvent += delegate { _maintenanceModule.LoadPolicySettings(); _emailer.ReloadConfig(); };
			engine._eventAsyncAlert += delegate(object s, DDSServerCommsEngineAsyncEvents_AsyncAlertArgs e) { _emailer.AddEmailJob(e.Title, e.Message, e.ErrorCode, e.IsHtml); };
			engine._eventConnectionClosed += delegate(object s, DDSServerCommsEngineAsyncEvents_ConnectionClosedEventArgs e) { Trace.WriteLine("Connection closed: " + e.RemoteEndPoint); };
			engine.DoRecieveBackupData();
		}
	}
}
