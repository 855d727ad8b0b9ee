using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using DBackupCommsEngine;
using DDSErrorLib;
using Xunit;

// Clients of the started server over loopback; the licence flag is off.
public class ServerProtocolTests : IDisposable
{
    readonly ServerFixture _server = new ServerFixture();

    public void Dispose()
    {
        _server.Dispose();
    }

    static void AssertReply(DBackupMsgType msgType, DDSErrors.DDSERROR error, MsgHeader reply)
    {
        Assert.Equal(CommsEngine.szDDSMsgSignature, reply.szSignature);
        Assert.Equal(msgType, reply.msgType);
        Assert.Equal((long)error, reply.lDataSize);
    }

    MsgHeader Login(ServerClient client, string text)
    {
        return client.Request(DBackupMsgType.DBackupMsgType_DDSClient_ServerLoginRequest, text);
    }

    [Fact]
    public void LoginWithProductKeySucceeds()
    {
        using (ServerClient client = _server.Connect())
            AssertReply(DBackupMsgType.DBackupMsgType_DDSServer_ServerLoginResponse, DDSErrors.DDSERROR.DDSERROR_NO_ERROR, Login(client, ServerFixture.ProductKey.ToLower()));
    }

    [Fact]
    public void LoginWithWrongProductKeyIsRefused()
    {
        using (ServerClient client = _server.Connect())
            AssertReply(DBackupMsgType.DBackupMsgType_DDSServer_ServerLoginResponse, DDSErrors.DDSERROR.DDSERROR_INVALID_SERVER_PRODUCT_KEY, Login(client, "OTHER-KEY"));
    }

    [Fact]
    public void LoginWithAdminPasswordSucceeds()
    {
        using (ServerClient client = _server.Connect())
            AssertReply(DBackupMsgType.DBackupMsgType_DDSServer_ServerLoginResponse, DDSErrors.DDSERROR.DDSERROR_NO_ERROR, Login(client, ServerFixture.ProductKey + "\n" + ServerFixture.AdminPassword));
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
            Assert.InRange(first.lDataSize, -2147483646L, -1L);
            Assert.InRange(second.lDataSize, -2147483646L, -1L);
            Assert.NotEqual(first.lDataSize, second.lDataSize);
        }
    }

    [Fact]
    public void RequestBeforeLoginIsDenied()
    {
        using (ServerClient client = _server.Connect())
            AssertReply(DBackupMsgType.DBackupMsgType_RequestFailure, DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, client.Request(DBackupMsgType.DBackupMsgType_DDSClient_FolderInfoRequest, "$ROOT\\"));
    }

    [Fact]
    public void StoreRequestIsNotAcknowledged()
    {
        using (ServerClient client = _server.Connect())
        {
            Login(client, ServerFixture.ProductKey);
            MsgHeader reply = client.Request(DBackupMsgType.DBackupMsgType_DDSClient_StoreRequest, null);
            Assert.Equal(DBackupMsgType.DBackupMsgType_Ack, reply.msgType);
            Assert.Equal(0, reply.lDataSize);
        }
    }

    // One connection carries every request in turn, so it also shows the connection stays open between them
    [Fact]
    public void EveryOtherRequestAfterLoginIsNotLicensed()
    {
        Dictionary<DBackupMsgType, DBackupMsgType> replies = new Dictionary<DBackupMsgType, DBackupMsgType>();
        foreach (DBackupMsgType request in Enum.GetValues(typeof(DBackupMsgType)))
            if (request.ToString().EndsWith("Request") && request.ToString().Contains("_DDSClient_"))
                replies[request] = DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoResponse;
        replies.Remove(DBackupMsgType.DBackupMsgType_DDSClient_StoreRequest);
        replies.Remove(DBackupMsgType.DBackupMsgType_DDSClient_ServerLoginRequest);
        replies[DBackupMsgType.DBackupMsgType_DDSClient_DataInfo] = DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoResponse;
        replies[DBackupMsgType.DBackupMsgType_DDSClient_FileSDRequest] = DBackupMsgType.DBackupMsgType_DDSServer_FileSDResponse;
        replies[DBackupMsgType.DBackupMsgType_DDSClient_FileRestoreRequest] = DBackupMsgType.DBackupMsgType_DDSServer_FileRestoreResponse;
        replies[DBackupMsgType.DBackupMsgType_DDSClient_FileDeleteRequest] = DBackupMsgType.DBackupMsgType_DDSServer_FileDeleteResponse;
        replies[DBackupMsgType.DBackupMsgType_DDSClient_FolderDeleteRequest] = DBackupMsgType.DBackupMsgType_DDSServer_FolderDeleteResponse;
        replies[DBackupMsgType.DBackupMsgType_DDSClient_FileExistsRequest] = DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse;
        replies[DBackupMsgType.DBackupMsgType_DDSClient_BatchFileExistsRequest] = DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse;

        using (ServerClient client = _server.Connect())
        {
            Login(client, ServerFixture.ProductKey + "\n" + ServerFixture.AdminPassword);
            foreach (KeyValuePair<DBackupMsgType, DBackupMsgType> pair in replies)
                AssertReply(pair.Value, DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, client.Request(pair.Key, "FN=$ROOT\\client\\file.txt"));
        }
    }

    class TraceLines : TraceListener
    {
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public override void Write(string message) { }
        public override void WriteLine(string message) { Lines.Add(message); }
    }

    [Fact]
    public void ClosingTheConnectionRaisesConnectionClosed()
    {
        TraceLines trace = new TraceLines();
        Trace.Listeners.Add(trace);
        try
        {
            ServerClient client = _server.Connect();
            Login(client, ServerFixture.ProductKey);
            string expected = "Connection closed: " + client.LocalEndPoint;
            client.Dispose();
            string line;
            while (trace.Lines.TryTake(out line, 10000) && line != expected) { }
            Assert.Equal(expected, line);
        }
        finally { Trace.Listeners.Remove(trace); }
    }
}
