using System;
using AlneMex;

namespace AlneMexExample
{
    /// <summary>
    /// Two processes on one channel name:
    ///   AlneMexExample.exe send name   posts each line read from the console with SetData
    ///   AlneMexExample.exe recv name   waits with GetData and prints each text received
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "send" && args[0] != "recv"))
            {
                Console.WriteLine("usage: AlneMexExample.exe send|recv <name>");
                return 1;
            }
            ClientMonitorComms comms = new ClientMonitorComms(args[1]);
            if (!comms.OpenIPC(true))
            {
                Console.WriteLine("OpenIPC failed");
                return 1;
            }
            string szLine;
            if (args[0] == "send")
            {
                while ((szLine = Console.ReadLine()) != null)
                {
                    if (!comms.SetData(szLine))
                    {
                        Console.WriteLine("SetData failed");
                    }
                }
            }
            else
            {
                szLine = "";
                while (comms.GetData(ref szLine, 0xFFFFFFFF))
                {
                    Console.WriteLine(szLine);
                }
            }
            comms.CloseIPC();
            return 0;
        }
    }
}
