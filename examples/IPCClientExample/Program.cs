using System;
using IPCClientLib;
using IPCClientLib.IPCServiceReference;

namespace IPCClientExample
{
    /// <summary>
    /// Sends an on-demand job and a log line to the client service's IPC server named in
    /// App.config and prints the replies. Arguments: [job text] [log line].
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string job = args.Length > 0 ? args[0] : "Backup C:\\Data";
            string logLine = args.Length > 1 ? args[1] : "IPCClientExample log line";
            int timeout = IPCTimeouts.CalculateTimeoutFromFileSize(job.Length);

            IPCClientEndPoint endPoint = new IPCClientEndPoint();
            foreach (string line in endPoint.IPCSend(job, timeout))
                Console.WriteLine("On-demand job reply: " + line);
            foreach (string line in endPoint.IPCSend(IPCMessageTypesIPCMessageType.MessageType_LogToNet, logLine, timeout))
                Console.WriteLine("Log-to-net reply: " + line);
            endPoint.Close();
        }
    }
}
