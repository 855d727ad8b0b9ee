/*
 * Tests IPCClientEndPoint against an in-process WCF EchoServer on the port App.config names. The
 * timeout and cancel paths use a bare TCP listener instead, which accepts and never replies. The
 * echo reply holds the message type with the text, and the timeout as a second line, so each test
 * can see what the client sent. Every test opens and closes its own listener on the one fixed
 * port.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using IPCClientLib;
using IPCClientLib.IPCServiceReference;
using Xunit;

// App.config holds the client endpoint NetTCPBinding_ISendToClient (net.tcp://127.0.0.1:8731/IPCServer)
// and IPCDataSizeTimeoutFactor 2.0.
public class IPCClientTests
{
    /// <summary>
    /// Must match the port of the App.config endpoint.
    /// </summary>
    const int Port = 8731;

    /// <summary>
    /// Single instance mode lets the ServiceHost use the one EchoServer object passed to it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class EchoServer : IIPCServerService
    {
        public string[] IPCSend(IPCMessageTypesIPCMessageType msgType, string someText, int timeoutMs)
        {
            // Three seconds gives the cancel loops time to signal while the call is open.
            if (someText == "slow")
                System.Threading.Thread.Sleep(3000);
            return new string[] { msgType + ":" + someText, timeoutMs.ToString() };
        }

        /// <summary>
        /// Only the synchronous operation is served here.
        /// </summary>
        public IAsyncResult BeginIPCSend(IPCMessageTypesIPCMessageType msgType, string someText, int timeoutMs, AsyncCallback callback, object asyncState)
        {
            throw new NotSupportedException();
        }

        public string[] EndIPCSend(IAsyncResult result)
        {
            throw new NotSupportedException();
        }
    }

    static ServiceHost StartServer()
    {
        ServiceHost host = new ServiceHost(new EchoServer());
        // Listens on loopback with no transport security.
        host.AddServiceEndpoint(typeof(IIPCServerService), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + Port + "/IPCServer");
        host.Open();
        return host;
    }

    [Fact]
    public void SendReturnsServerReplyLines()
    {
        ServiceHost host = StartServer();
        try
        {
            IPCClientEndPoint endPoint = new IPCClientEndPoint();
            // The overload without a type sends MessageType_OnDemandJob, and the reply lines come
            // back unchanged.
            Assert.Equal(new[] { "MessageType_OnDemandJob:job 1", "5000" }, endPoint.IPCSend("job 1", 5000));
            Assert.Equal(new[] { "MessageType_LogToNet:a line", "5000" }, endPoint.IPCSend(IPCMessageTypesIPCMessageType.MessageType_LogToNet, "a line", 5000));
            endPoint.Close();
        }
        finally { host.Close(); }
    }

    [Fact]
    public void ByteSendGivesFirstLineBytes()
    {
        ServiceHost host = StartServer();
        try
        {
            IPCClientEndPoint endPoint = new IPCClientEndPoint();
            byte[] data;
            // Returns true with only the first reply line, as Encoding.Default bytes; the timeout
            // line is dropped.
            Assert.True(endPoint.IPCSend("sd", 5000, out data));
            Assert.Equal(Encoding.Default.GetBytes("MessageType_OnDemandJob:sd"), data);
            endPoint.Close();
        }
        finally { host.Close(); }
    }

    [Fact]
    public void NoServerGivesServerNotFound()
    {
        bool timedOut;
        byte[] data;
        IPCClientEndPoint endPoint = new IPCClientEndPoint();
        // With nothing listening, the reply is a single error line and timedOut stays false. The
        // byte overload returns false and null.
        Assert.Equal(new[] { "Error - Server not found." }, endPoint.IPCSend("job", 5000, out timedOut));
        Assert.False(timedOut);
        Assert.False(endPoint.IPCSend("job", 5000, out data));
        Assert.Null(data);
    }

    // A peer that accepts the connection and never answers.
    static void WithSilentPeer(Action<IPCClientEndPoint> send)
    {
        // Takes the client's port, so the client connects but never gets a WCF reply.
        TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
        try
        {
            send(new IPCClientEndPoint());
        }
        finally
        {
            listener.Stop();
            // The accept may not have completed; the accepted client is closed only if it arrives
            // within 1 s.
            if (accepted.Wait(1000))
                accepted.Result.Close();
        }
    }

    [Fact]
    public void LateReplyTimesOut()
    {
        WithSilentPeer(endPoint =>
        {
            bool timedOut;
            // The 1000 ms timeout elapses, giving this error line and timedOut true.
            Assert.Equal(new[] { "Error - The operation timed out." }, endPoint.IPCSend("job", 1000, out timedOut));
            Assert.True(timedOut);
        });
    }

    [Fact]
    public void SignalCancelEndsSend()
    {
        WithSilentPeer(endPoint =>
        {
            bool timedOut = true;
            Task<string[]> send = Task.Run(() => endPoint.IPCSend("job", 30000, out timedOut));
            // Signals every 100 ms until the send ends. A signal given while no send is waiting
            // does not reach a later one (CancelReachesOnlyTheSendInProgress).
            while (!send.Wait(100))
                endPoint.SignalCancel();
            Assert.Equal(new[] { "Error - The operation was cancelled." }, send.Result);
            Assert.False(timedOut);
        });
    }

    [Fact]
    public void CancelReachesOnlyTheSendInProgress()
    {
        ServiceHost host = StartServer();
        try
        {
            IPCClientEndPoint endPoint = new IPCClientEndPoint();
            Task<string[]> send = Task.Run(() => endPoint.IPCSend("slow", 30000));
            while (!send.Wait(100))
                endPoint.SignalCancel();
            Assert.Equal(new[] { "Error - The operation was cancelled." }, send.Result);
            // A cancelled send leaves the endpoint usable for the next one.
            Assert.Equal("MessageType_OnDemandJob:second", endPoint.IPCSend("second", 5000)[0]);
            // With no send running, the signal is not kept for the next send.
            endPoint.SignalCancel();
            Assert.Equal("MessageType_OnDemandJob:third", endPoint.IPCSend("third", 5000)[0]);
            endPoint.Close();
        }
        finally { host.Close(); }
    }

    [Fact]
    public void TimeoutScalesWithSizeAndFactorNeverUnderOneMinute()
    {
        // With the configured factor 2.0, 10 MiB gives 1,200,000 ms (20 minutes), and 100 KiB
        // gives the 60,000 ms floor.
        Assert.Equal(1200000, IPCTimeouts.CalculateTimeoutFromFileSize(10 * 1048576L));
        Assert.Equal(60000, IPCTimeouts.CalculateTimeoutFromFileSize(100 * 1024));
    }

    [Fact]
    public void TimeoutTooLargeForAnIntIsTheLargest()
    {
        // 40 GiB would give more than an int holds, so the result is int.MaxValue.
        Assert.Equal(int.MaxValue, IPCTimeouts.CalculateTimeoutFromFileSize(40L << 30));
    }
}
