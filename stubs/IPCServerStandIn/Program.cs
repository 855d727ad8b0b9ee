// Stand-in for the client service's IPC server (the program IPCClientLib sends to): hosts
// IIPCServerService over net.tcp on 127.0.0.1 with security None.
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using IPCClientLib.IPCServiceReference;

namespace IPCServerStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class IPCServerService : IIPCServerService
    {
        private readonly string _logPathname;

        public IPCServerService(string logPathname)
        {
            _logPathname = logPathname;
        }

        /// <summary>
        /// An on-demand job is answered with the job text accepted; a log-to-net message with the
        /// line appended to the log file.
        /// </summary>
        public string[] IPCSend(IPCMessageTypesIPCMessageType msgType, string someText, int timeoutMs)
        {
            if (msgType != IPCMessageTypesIPCMessageType.MessageType_LogToNet)
            {
                Console.WriteLine("On-demand job accepted: " + someText);
                return new string[] { someText };
            }

            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + someText;
            File.AppendAllText(_logPathname, line + Environment.NewLine);
            Console.WriteLine("Logged: " + line);
            return new string[] { line };
        }

        // The service answers through IPCSend; the asynchronous pair is the client's side of the contract.
        public IAsyncResult BeginIPCSend(IPCMessageTypesIPCMessageType msgType, string someText, int timeoutMs, AsyncCallback callback, object asyncState)
        {
            throw new NotSupportedException();
        }

        public string[] EndIPCSend(IAsyncResult result)
        {
            throw new NotSupportedException();
        }
    }

    class Program
    {
        /// <summary>
        /// Arguments: [address] [log file], by default net.tcp://127.0.0.1:8731/IPCServer and
        /// IPCServerStandIn.log in the current folder. Runs until the process is stopped.
        /// </summary>
        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "net.tcp://127.0.0.1:8731/IPCServer";
            string logPathname = Path.GetFullPath(args.Length > 1 ? args[1] : "IPCServerStandIn.log");

            ServiceHost host = new ServiceHost(new IPCServerService(logPathname));
            host.AddServiceEndpoint(typeof(IIPCServerService), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            Console.WriteLine("IPC server listening on " + address + ", log " + logPathname);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
