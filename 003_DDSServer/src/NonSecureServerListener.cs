using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Diagnostics;
using NICManagement;
using DDSErrorLib;


namespace DDSServer
{
    //*********************************************************************
	class NonSecureServerListener : ServerListener
	{
		/// <summary>
		/// The event is static, so all listener instances share it. It keeps at most one
		/// BeginAccept outstanding.
		/// </summary>
		public static ManualResetEvent _allDone = new ManualResetEvent(false);
		private Socket _socket;

		NetworkStream	_networkStream;

		private LBLogger _log = new LBLogger("NonSecureServerListener");

		public NonSecureServerListener()
				{
				}
		
		public Socket socket
		{
		    get {return _socket;}
		}

		//*********************************************************************
		public override void Start()
		{
			if(_oThread != null) 
				return;

			_oThread = new Thread(this.DDSServerListener);
			_oThread.Start();
			while(!_oThread.IsAlive);
		}

		//*********************************************************************
		public override void Stop()
		{
			if(_oThread != null)
			{
				// Interrupt takes effect only when the listener thread sleeps or waits. Join then
				// waits for the finally block that closes the listening socket.
				_oThread.Interrupt();
				if(_oThread != null)
				{
					_oThread.Join();
					_oThread = null;
				}
			}

			if(_networkStream != null)
			{
				_networkStream.Close();
				_networkStream = null;
			}
		}

		public override bool IsRunning
		{
			get
			{
				return(_oThread != null);
			}
		}

		public void DDSServerListener()
		{
			bool bRunning = true;

			while(bRunning) // for restart on thread interrupt
			{
				try
				{
					// Stats and start time are registered again on every restart of the outer
					// loop.
					DBackupCommsEngine.DDSServerCommsEngineAsync.m_Stats.RegisterStat("ServerConnections", 0);

					//Initialize server start time
					DBackupCommsEngine.DDSServerCommsEngineAsync.m_dtServerStartTime = DateTime.Now;

					DBackupCommsEngine.DDSServerCommsEngineAsync.m_Stats.RegisterStat("ServerStartTime",DBackupCommsEngine.DDSServerCommsEngineAsync.m_dtServerStartTime.ToString("F"));
					DBackupCommsEngine.DDSServerCommsEngineAsync.m_Stats.RegisterStat("ServerRunningTime","Unknown");

					IPAddress ip = null;

					// If there is a LAN connection, will return an address
					LocalEndPoint lep = new LocalEndPoint("DDSServerAsync");

					// This retries every 5 seconds until the NIC selected by _nicAffinity has an
					// address. The Sleep also lets Stop's Interrupt end the thread here.
					while(true)
					{
						// will return the first LAN connection
						// will return an IP address only if NIC is fully enabled (no restrictions to guest/limited connected state)
						ip = lep.GetLocalIPAddress(_nicAffinity);
						if(ip != null)
							break;
						_log.Log("No network connection or NIC not found - attempting retry in 5 seconds");	
						Thread.Sleep(5000);		// try again shortly...
					}


					_log.Log("Opening local endpoint on " + ip.ToString());

					IPEndPoint localEndpoint = new IPEndPoint(ip, _port);

					// bind the listening socket to the port
					_socket = new Socket(	AddressFamily.InterNetwork, 
											   SocketType.Stream, 
											   ProtocolType.Tcp);

					_log.Log(String.Format("Attempting to bind to NIC {0}", ip.ToString()));

					// create listening socket
					_socket.Bind(localEndpoint);
					_socket.Listen(100);

					_log.Log(String.Format("Bound to NIC {0} OK.", ip.ToString()));

					// wait for connection
					while(true)
					{
						// The event is reset before BeginAccept and awaited after it, so the next
						// accept starts only once AcceptCallback signals.
						_allDone.Reset();

						Thread.Sleep(10);

						_socket.BeginAccept(new AsyncCallback(AcceptCallback), _socket);

						// The wait can be interrupted. Stop's Interrupt surfaces here as
						// ThreadInterruptedException, which is the only path that ends the outer
						// loop.
						_allDone.WaitOne();

						DBackupCommsEngine.DDSServerCommsEngineAsync.m_Stats.AddStat("ServerConnections", 1);
					}
				}
				catch(ThreadInterruptedException e)
				{
					Trace.WriteLine("DDSServer Listener exiting: " + e.Message);
					bRunning = false; // stopping 
				}
				catch(Exception e)
				{
					_log.LogException(e);
					// listener (restart); Stop's Interrupt during this wait ends the listener
					try
					{
						System.Threading.Thread.Sleep(5000);
					}
					catch(ThreadInterruptedException)
					{
						bRunning = false; // stopping
					}
				}
				finally
				{
					if(_socket != null)
						_socket.Close();

					_socket = null;
				}
			}
		}

		//----------------------------------------------------------------------
		public void AcceptCallback(IAsyncResult ar)
		{
			// Signal the main thread to continue.
			_allDone.Set();

			// The AsyncState is the listening socket passed to BeginAccept.
			Socket listener = (Socket)ar.AsyncState;

			try
			{
				Socket socket = listener.EndAccept(ar); // finish accepting
			
				socket.SetSocketOption(SocketOptionLevel.Tcp,
									   SocketOptionName.Debug,
									   1);

				IPEndPoint client = (IPEndPoint) socket.RemoteEndPoint;

				// attempt to set the timeout and block if not possible
				// timeouts are in MS
				socket.SetSocketOption(SocketOptionLevel.Socket,
									   SocketOptionName.SendTimeout,
									   _txTimeout);

				socket.SetSocketOption(SocketOptionLevel.Socket,
									   SocketOptionName.ReceiveTimeout,
									   _rxTimeout);

				// On a non-MTA thread the exception is logged by the catch below, and the
				// connection is never handed to the callback.
				if( Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.MTA)
				{
					_log.Log(LBLogger.Level.Error,"ERROR: MTA not initialized in AcceptCallback"); throw new Exception("ERROR: MTA not initialized");
				}

				// Only the most recent connection's stream is held here, and it is the one that
				// Stop closes.
				_networkStream = new NetworkStream(socket);

				// spawn connection thread to take care of initial handshake (packaging version must match)

				_connectionAcceptedEvent(this,client, _networkStream);
			}
			catch(Exception e)
			{
				_log.LogException(e);
			}
		}

	}
}
