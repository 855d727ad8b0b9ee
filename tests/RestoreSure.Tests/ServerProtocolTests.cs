/*
 * Drives a server fixture over loopback TCP as a protocol client. Each test opens a ServerClient
 * from the fixture, sends framed requests and checks the reply header's signature, message type
 * and lDataSize. Replies here carry no payload, so lDataSize holds an error code or a login
 * challenge instead of a length. Login has to come first on a connection, because before it the
 * server answers other requests with ACCESS_DENIED. Connection closes are seen through Trace lines
 * caught by a listener, and a second class starts the server program as a child process to check
 * stopping while its port is held.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DBackupCommsEngine;
using DDSErrorLib;
using Xunit;

// Clients of the started server over loopback; the licence flag is off.
public class ServerProtocolTests : IDisposable
{
    /// <summary>
    /// xUnit builds this class once per test, so every test gets its own fixture, and Dispose below
    /// tears it down.
    /// </summary>
    readonly ServerFixture _server = new ServerFixture();

    public void Dispose()
    {
        _server.Dispose();
    }

    /// <summary>
    /// The error enum's numeric value travels in lDataSize, so comparing it cast to long checks the
    /// result code.
    /// </summary>
    static void AssertReply(DBackupMsgType msgType, DDSErrors.DDSERROR error, MsgHeader reply)
    {
        Assert.Equal(CommsEngine.szDDSMsgSignature, reply.szSignature);
        Assert.Equal(msgType, reply.msgType);
        Assert.Equal((long)error, reply.lDataSize);
    }

    MsgHeader Login(ServerClient client, string text)
    {
        // The text is a product key, optionally followed by a newline and the admin password, as
        // the theory data builds it.
        return client.Request(DBackupMsgType.DBackupMsgType_DDSClient_ServerLoginRequest, text);
    }

    // The product key is compared ignoring case; a right admin password logs in as admin
    [Theory]
    [InlineData("test-product-key", DDSErrors.DDSERROR.DDSERROR_NO_ERROR)]
    [InlineData("OTHER-KEY", DDSErrors.DDSERROR.DDSERROR_INVALID_SERVER_PRODUCT_KEY)]
    [InlineData(ServerFixture.ProductKey + "\n" + ServerFixture.AdminPassword, DDSErrors.DDSERROR.DDSERROR_NO_ERROR)]
    public void LoginAnswersForProductKeyAndPassword(string text, DDSErrors.DDSERROR error)
    {
        using (ServerClient client = _server.Connect())
            AssertReply(DBackupMsgType.DBackupMsgType_DDSServer_ServerLoginResponse, error, Login(client, text));
    }

    // The reply's lDataSize is the new challenge, a negative number, in place of INVALID_PASSWORD_ENCRYPTION_KEY
    [Fact]
    public void LoginWithWrongPasswordGivesNewChallenge()
    {
        using (ServerClient client = _server.Connect())
        {
            MsgHeader first = Login(client, ServerFixture.ProductKey + "\nwrong");
            MsgHeader second = Login(client, ServerFixture.ProductKey + "\nwrong");
            Assert.Equal(DBackupMsgType.DBackupMsgType_DDSServer_ServerLoginResponse, first.msgType);
            // Both bounds exclude zero and int.MinValue, so each challenge is a nonzero negative
            // int; asserting the two differ shows every failed attempt issues a new one.
            Assert.InRange(first.lDataSize, -2147483646L, -1L);
            Assert.InRange(second.lDataSize, -2147483646L, -1L);
            Assert.NotEqual(first.lDataSize, second.lDataSize);
        }
    }

    [Fact]
    public void RequestBeforeLoginIsDenied()
    {
        // With no login sent, the folder-info request gets the generic RequestFailure type rather
        // than its own response type.
        using (ServerClient client = _server.Connect())
            AssertReply(DBackupMsgType.DBackupMsgType_RequestFailure, DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, client.Request(DBackupMsgType.DBackupMsgType_DDSClient_FolderInfoRequest, "$ROOT\\"));
    }

    [Fact]
    public void StoreRequestIsNotAcknowledged()
    {
        using (ServerClient client = _server.Connect())
        {
            Login(client, ServerFixture.ProductKey);
            // StoreRequest is sent with no payload and gets a bare Ack with zero lDataSize, unlike
            // the requests answered NOT_LICENSED below.
            MsgHeader reply = client.Request(DBackupMsgType.DBackupMsgType_DDSClient_StoreRequest, null);
            Assert.Equal(DBackupMsgType.DBackupMsgType_Ack, reply.msgType);
            Assert.Equal(0, reply.lDataSize);
        }
    }

    // One connection carries every request in turn, so it also shows the connection stays open between them
    [Fact]
    public void EveryOtherRequestAfterLoginIsNotLicensed()
    {
        Dictionary<string, string> replies = new Dictionary<string, string>
        {
            { "DataInfo", "FolderInfoResponse" }, { "FileSDRequest", "FileSDResponse" }, { "FileRestoreRequest", "FileRestoreResponse" },
            { "FileDeleteRequest", "FileDeleteResponse" }, { "FolderDeleteRequest", "FolderDeleteResponse" },
            { "FileExistsRequest", "FileExistsResponse" }, { "BatchFileExistsRequest", "FileExistsResponse" },
        };
        // Adds every other client request in the enum with FolderInfoResponse as its expected
        // reply; ContainsKey keeps the explicit reply types above, and the login and store
        // requests are skipped since their answers differ.
        foreach (DBackupMsgType request in Enum.GetValues(typeof(DBackupMsgType)))
        {
            string name = request.ToString().Replace("DBackupMsgType_DDSClient_", "");
            if (name.EndsWith("Request") && name != "StoreRequest" && name != "ServerLoginRequest" && !replies.ContainsKey(name))
                replies[name] = "FolderInfoResponse";
        }

        using (ServerClient client = _server.Connect())
        {
            // Logging in as admin shows NOT_LICENSED comes from the licence flag being off, not
            // from missing rights.
            Login(client, ServerFixture.ProductKey + "\n" + ServerFixture.AdminPassword);
            foreach (KeyValuePair<string, string> pair in replies)
            {
                MsgHeader reply = client.Request((DBackupMsgType)Enum.Parse(typeof(DBackupMsgType), "DBackupMsgType_DDSClient_" + pair.Key), "FN=$ROOT\\client\\file.txt");
                AssertReply((DBackupMsgType)Enum.Parse(typeof(DBackupMsgType), "DBackupMsgType_DDSServer_" + pair.Value), DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, reply);
            }
        }
    }

    class TraceLines : TraceListener
    {
        /// <summary>
        /// BlockingCollection lets the test thread wait, with a timeout, for lines the server
        /// writes from its own threads.
        /// </summary>
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public override void Write(string message) { }
        /// <summary>
        /// Only whole WriteLine messages are collected; Write fragments are dropped.
        /// </summary>
        public override void WriteLine(string message) { Lines.Add(message); }
    }

    // Also when the client goes in the middle of a file's data
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ClosingTheConnectionRaisesConnectionClosed(bool duringStoreData)
    {
        TraceLines trace = new TraceLines();
        Trace.Listeners.Add(trace);
        try
        {
            ServerClient client = _server.Connect();
            Login(client, ServerFixture.ProductKey);
            if (duringStoreData)
                client.Send(DBackupMsgType.DBackupMsgType_DDSClient_StoreData, 100, new byte[10]);
            // Taken before Dispose, since the client's endpoint names this connection in the
            // server's trace line.
            string expected = "Connection closed: " + client.LocalEndPoint;
            client.Dispose();
            string line;
            // Skips unrelated trace lines; a wait that times out after 10 seconds leaves line
            // null, so the assertion fails.
            while (trace.Lines.TryTake(out line, 10000) && line != expected) { }
            Assert.Equal(expected, line);
        }
        finally { Trace.Listeners.Remove(trace); }
    }
}

// The server's program started while its port is taken: its listener waits to retry the bind, and a line entered
// then stops the program as usual
public class ServerListenerTests
{
    [Fact]
    public void StopDuringTheRetryAfterAFailedBindStopsTheServer()
    {
        // Here the fixture only supplies the port, and the server program is started as a separate
        // process below.
        using (ServerFixture server = new ServerFixture(false))
        {
            // Holding the port on loopback makes the server's bind fail, so its listener goes into
            // the retry wait.
            TcpListener taken = new TcpListener(IPAddress.Loopback, server.Port);
            taken.Start();
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DDSServer.exe"))
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Gives the program time to start and fail its first bind before the stop line is
                // entered.
                Thread.Sleep(3000);
                process.StandardInput.WriteLine();
                // Reading output to the end before WaitForExit stops a full stdout pipe from
                // blocking the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Released only after the exit, so the bind could never succeed during the run.
                taken.Stop();

                Assert.EndsWith("RestoreSure Server stopped.", output.Trim());
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
