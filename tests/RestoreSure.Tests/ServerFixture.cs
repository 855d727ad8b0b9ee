using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using DBackupCommsEngine;
using DDSServerNotifications;

// The backup server started in this process as DDSServer's Main starts it (DDSServer.Program.Start/Stop), with
// its own registry values, windir (holding the default server policy) and data folder under a temp folder.
// new ServerFixture() starts it; new ServerFixture(false) only sets it up, for tests that start parts of it
// themselves. Dispose stops it and removes the key and the folder.
public class ServerFixture : IDisposable
{
    public const string ProductKey = "TEST-PRODUCT-KEY";
    public const string AdminPassword = "RS4-local-admin";   // the README's

    public readonly string Folder = Path.Combine(Path.GetTempPath(), "server-" + Path.GetRandomFileName());
    public readonly int Port = FreePort();
    bool _started;

    public ServerFixture(bool start = true)
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("windir", Folder);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DDSProfileManagement.ServerPolicyManager.ServerPolicyFileName), PolicyPath);
        SetPolicyValue("DataPath", Path.Combine(Folder, "DATA").Replace('/', '\\'));

        // The admin password's hash as the shipped registry setup holds it
        string passwordHash = Regex.Match(File.ReadAllText(NotificationTests.RepoFile("003_DDSServer/setup-registry.sh")), "\"PasswordHash\" type=\"string\">(\\w+)<").Groups[1].Value;

        using (RegistryKey rk = ServerKey)
        {
            rk.SetValue("ServerPort", Port);
            rk.SetValue("NICAffinity", "lo");
            rk.SetValue("ProductKey", ProductKey);
            rk.SetValue("LicenseKey", "TEST-LICENSE-KEY");
            rk.SetValue("SNS", Guid.NewGuid().ToString());
            rk.SetValue("PasswordHash", passwordHash);
            rk.SetValue("SMTPServer_SMTPServerPort", 2525);
            rk.SetValue("ServerWebServiceURL", "http://127.0.0.1:8181/ServerInformationOperations.asmx");
            rk.SetValue("UDPMulticastAddress", "127.0.0.1");
        }
        if (start)
            DDSServer.Program.Start();
        _started = start;
    }

    // The server's registry key, writable; the caller closes it
    public RegistryKey ServerKey
    {
        get { return Registry.LocalMachine.CreateSubKey(ServerInstanceInfo.InstanceRegistryKey); }
    }

    public string PolicyPath
    {
        get { return Path.Combine(Folder, DDSProfileManagement.ServerPolicyManager.ServerPolicyFileName); }
    }

    public void SetPolicyValue(string name, string value)
    {
        XmlDocument policy = new XmlDocument();
        policy.Load(PolicyPath);
        XmlElement element = policy.DocumentElement[name];
        if (element == null)
            element = (XmlElement)policy.DocumentElement.AppendChild(policy.CreateElement(name));
        element.InnerText = value;
        policy.Save(PolicyPath);
    }

    // A client connected to the server, once its listener accepts
    public ServerClient Connect()
    {
        for (int i = 0; ; i++)
        {
            try { return new ServerClient(Port); }
            catch (SocketException) { if (i == 50) throw; Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        if (_started)
            DDSServer.Program.Stop();
        Registry.LocalMachine.DeleteSubKeyTree(ServerInstanceInfo.InstanceRegistryKey, false);
        Directory.Delete(Folder, true);
    }

    static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

// A protocol client built on CommsEngine's header code. Request sends a header and, unless text is null, the
// text as UTF-16 ending in "::"; it returns the reply's header (its extra data and body are not read).
public class ServerClient : CommsEngine, IDisposable
{
    readonly TcpClient _client = new TcpClient();

    public ServerClient(int port)
    {
        _client.Connect(IPAddress.Loopback, port);
    }

    public IPEndPoint LocalEndPoint
    {
        get { return (IPEndPoint)_client.Client.LocalEndPoint; }
    }

    public MsgHeader Request(DBackupMsgType msgType, string text)
    {
        byte[] data = Encoding.Unicode.GetBytes(text == null ? "" : text + "::");
        Send(msgType, data.Length, data);

        MsgHeader header = new MsgHeader();
        byte[] buffer = new byte[m_iHeaderSizeInBytes];
        NetworkStream stream = _client.GetStream();
        int read = 0;
        while (!ReceiveMsgHeader(buffer, read, ref header))
        {
            int count = stream.Read(buffer, read, m_iHeaderSizeInBytes - read);
            if (count == 0)
                throw new EndOfStreamException("The server closed the connection.");
            read += count;
        }
        return header;
    }

    // Sends the header of a message of dataSize bytes, then data: all or only the first of them
    public void Send(DBackupMsgType msgType, long dataSize, byte[] data)
    {
        MsgHeader header = new MsgHeader();
        header.szSignature = szDDSMsgSignature;
        header.msgType = msgType;
        header.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
        header.lDataSize = dataSize;
        byte[] buffer = new byte[m_iHeaderSizeInBytes + data.Length];
        data.CopyTo(buffer, MsgHeaderToByteBuffer(buffer, header));
        _client.GetStream().Write(buffer, 0, buffer.Length);
    }

    public void Dispose()
    {
        _client.Close();
    }
}
