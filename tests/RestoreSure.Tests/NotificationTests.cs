using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xunit;
using DDSErrorLib;
using DDSServerNotifications;

// The server's notifications: its e-mails through an aiosmtpd sink, the portal upload through the proxy against
// stubs/PortalStandIn, and the UDP heartbeat received on loopback.
public class NotificationTests
{
    /// <summary>
    /// Machine name used to build the expected subjects, sender address, uploads and heartbeat
    /// fields.
    /// </summary>
    static readonly string Host = SystemInformation.ComputerName;

    [Fact]
    public void EachServerMailArrivesWithItsSubjectAndBodyAndABadRecipientListFails()
    {
        using (ServerFixture server = new ServerFixture(false))
        using (MailSink sink = new MailSink(server, false))
        {
            ServerEmailerSync emailer = new ServerEmailerSync();
            Assert.True(emailer.SendServerStartEMail());
            Assert.True(emailer.SendServerStopEMail());
            Assert.True(emailer.SendDiskFullEMail());
            Assert.True(emailer.SendCheckSumError("CheckSum Error", "Bad checksum: c:\\data\\a.txt"));
            emailer.IncludeHeaderText = false;
            Assert.True(emailer.SendServerSummaryReport("Backup Set Report", "<html><body>2 sets</body></html>"));

            // Five sends above, so this waits for five files, and index i matches the i-th send.
            string[][] mails = sink.Wait(5);
            string header = "RestoreSure Server (" + Host + ").\n\n";
            // Every subject starts with "RestoreSure Server (Host) - ". That prefix's length is
            // cut off so only the per-mail part is compared.
            Assert.Equal(new[] { "Server Started.", "Server Stopped.", "Out of space", "CheckSum Error", "Backup Set Report" },
                mails.Select(m => m[0].Substring(("RestoreSure Server (" + Host + ") - ").Length)));
            Assert.Equal(header + "The RestoreSure Server service has started correctly.", mails[0][1]);
            Assert.Equal(header + "The RestoreSure Server service has stopped.", mails[1][1]);
            Assert.StartsWith(header + "The RestoreSure Server service has determined that the allocated backup space is full.\n\nThe server", mails[2][1]);
            Assert.EndsWith("Backup operations are still continuing but older files are being purged.", mails[2][1]);
            Assert.Equal(header + "Bad checksum: c:\\data\\a.txt", mails[3][1]);
            // IncludeHeaderText was set to false before the summary report, so this HTML body has
            // no header line, unlike the four mails before it.
            Assert.Equal("<html><body>2 sets</body></html>", mails[4][1]);
            // The third element of each entry is the raw header block, so addresses and content
            // types are checked as substrings.
            Assert.Contains("To: admin@localhost", mails[0][2]);
            Assert.Contains("From: server@localhost", mails[0][2]);
            Assert.Contains("text/plain", mails[0][2]);
            Assert.Contains("text/html", mails[4][2]);

            // An empty sender in the policy keeps the default one
            server.SetPolicyValue("NotificationFrom", "");
            Assert.True(new ServerEmailerSync().SendServerStartEMail());
            // The new mail is the sixth, at index 5. Wait(6) returns once it has arrived.
            Assert.Contains("From: RestoreSure_Server@" + Host, sink.Wait(6)[5][2]);

            // A bad recipient list (an empty entry) is reported as failure, with its reason
            server.SetPolicyValue("NotificationTo", "admin@localhost;");
            string error;
            Assert.False(new ServerEmailerSync().SendEMail("Server Started.", "body", out error));
            Assert.NotEqual("", error);
            // Wait(0) returns at once with what is on disk. The count staying at six shows the
            // failed send delivered nothing.
            Assert.Equal(6, sink.Wait(0).Length);
        }
    }

    // SMTPServer_AuthenticationType 1 sends the decrypted user name and password; without it the sink refuses.
    [Fact]
    public void PlainTextAuthenticationSendsTheStoredCredentials()
    {
        using (ServerFixture server = new ServerFixture(false))
        using (MailSink sink = new MailSink(server, true))
        {
            // The sink requires a login and no authentication type is set yet, so this send fails.
            Assert.False(new ServerEmailerSync().SendServerStartEMail());
            using (RegistryKey rk = server.ServerKey)
            {
                // These values are written before the next emailer is created, and that emailer is
                // the one expected to use them.
                rk.SetValue("SMTPServer_AuthenticationType", 1);
                rk.SetValue("SMTPServer_Username", "SE1lBOB6wWGeOtFtX7Sn+A==");   // "mailuser"
                rk.SetValue("SMTPServer_Password", "W3TIyxb5H8qtrI6JpvUaxR==");   // "mail secret"
            }
            Assert.True(new ServerEmailerSync().SendServerStartEMail());
            Assert.EndsWith("Server Started.", sink.Wait(1)[0][0]);
        }
    }

    // SMTPServer_SendUsing 1 writes the mail to the pickup folder of the application's mail configuration.
    [Fact]
    public void PickupFolderDeliveryWritesTheMailThere()
    {
        using (ServerFixture server = new ServerFixture(false))
        {
            string pickup = Path.Combine(server.Folder, "pickup");
            Directory.CreateDirectory(pickup);
            string config = Path.Combine(server.Folder, "pickup.config");
            // A minimal application configuration whose only setting is the SMTP pickup directory.
            // It takes effect only when a domain loads it as its ConfigurationFile.
            File.WriteAllText(config, "<configuration><system.net><mailSettings><smtp><specifiedPickupDirectory pickupDirectoryLocation=\""
                + pickup + "\"/></smtp></mailSettings></system.net></configuration>");
            using (RegistryKey rk = server.ServerKey)
                rk.SetValue("SMTPServer_SendUsing", 1);

            // A new domain loads that configuration without touching the test process's own. It
            // shares the test's base directory so the same assemblies resolve.
            AppDomain domain = AppDomain.CreateDomain("pickup", null, new AppDomainSetup
                { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            domain.DoCallBack(SendStartMail);
            // The result crosses the domain boundary under "sent", set by SendStartMail inside the
            // domain.
            Assert.True((bool)domain.GetData("sent"));
            AppDomain.Unload(domain);

            // Single() also asserts that exactly one file was written to the pickup folder.
            string mail = File.ReadAllText(Directory.GetFiles(pickup).Single());
            Assert.Contains("Subject: RestoreSure Server (" + Host + ") - Server Started.", mail);
            Assert.Contains("The RestoreSure Server service has started correctly.", mail);
        }
    }

    /// <summary>
    /// Static, so the callback needs no test instance in the other domain. It stores its boolean
    /// result under "sent" for the caller.
    /// </summary>
    static void SendStartMail()
    {
        AppDomain.CurrentDomain.SetData("sent", new ServerEmailerSync().SendServerStartEMail());
    }

    // Queued jobs go out at the next minute's run; the error text is added to plain-text bodies only.
    [Fact]
    public void AsyncQueueSendsJobsOnceAMinuteWithTheErrorText()
    {
        using (ServerFixture server = new ServerFixture(false))
        using (MailSink sink = new MailSink(server, false))
        using (ServerEmailerAsync emailer = new ServerEmailerAsync())
        {
            emailer.Start(Host);
            Assert.True(emailer.AddEmailJob("Client alert", "Backup failed.", DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, false));
            Assert.True(emailer.AddEmailJob("Client report", "<p>Backup failed.</p>", DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, true));
            // Fifty seconds is still inside the first minute, so nothing may be sent yet. The
            // following Wait(2) then polls up to 15 s more, reaching about 65 s in all, past the
            // first run.
            Thread.Sleep(50000);
            Assert.Empty(sink.Wait(0));

            string[][] mails = sink.Wait(2);
            emailer.Stop();
            string header = "RestoreSure Server (" + Host + ").\n\n";
            // The plain-text job gets a blank line, "Error code: " and the GetErrorString text
            // appended. The HTML job at index 1 gets nothing added.
            Assert.Equal(header + "Backup failed.\n\nError code: " + DDSErrors.GetErrorString(DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED), mails[0][1]);
            Assert.Equal(header + "<p>Backup failed.</p>", mails[1][1]);
        }
    }

    [Fact]
    public void PortalProxyUploadsReachThePortal()
    {
        using (ServerFixture server = new ServerFixture(false))
        using (Python portal = new Python(Path.Combine(server.Folder, "portal"), RepoFile("stubs/PortalStandIn/portal_standin.py"), "{0}"))
        {
            // Under Mono the web services configuration replaces the application's own: the proxy runs in a domain of its own.
            AppDomain domain = AppDomain.CreateDomain("portal", null, AppDomain.CurrentDomain.SetupInformation);
            Guid sns = Guid.NewGuid();
            domain.SetData("url", "http://127.0.0.1:" + portal.Port + "/ServerInformationOperations.asmx");
            domain.SetData("sns", sns);
            domain.DoCallBack(Upload);
            // Each of the three upload calls returned true.
            Assert.Equal(new[] { true, true, true }, (bool[])domain.GetData("sent"));
            AppDomain.Unload(domain);

            string[] files = Directory.GetFiles(Path.Combine(server.Folder, "portal")).OrderBy(f => f).ToArray();
            // File names start with a sequence number, so ordinal sorting gives call order.
            Assert.Equal(new[] { "0001-uploadPolicy.txt", "0002-uploadStats.txt", "0003-uploadVolumeStats.txt" }, files.Select(Path.GetFileName));
            string upload = File.ReadAllText(files[0]);
            // Each upload file holds operation, sns and computer name lines, a blank line, then
            // the policy XML.
            Assert.StartsWith("operation: uploadPolicy\nsns: " + sns + "\ncomputerName: " + Host + "\n\n<ServerPolicy>", upload);
            Assert.Contains("<NotificationTo>admin@localhost</NotificationTo>", upload);
        }
    }

    static void Upload()
    {
        // Runs inside the portal domain. It reads "url" and "sns" set by the caller and stores the
        // three results under "sent".
        using (DDSServer.com.obnotra.www.ServerInformationOperations proxy = new DDSServer.com.obnotra.www.ServerInformationOperations())
        {
            proxy.Url = (string)AppDomain.CurrentDomain.GetData("url");
            Guid sns = (Guid)AppDomain.CurrentDomain.GetData("sns");
            // The loaded policy is rendered as a string and parsed into an XmlDocument, because
            // the proxy calls take XML. The same document goes to all three uploads.
            DDSProfileManagement.ServerPolicyManager policy = new DDSProfileManagement.ServerPolicyManager(true);
            policy.Load();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(policy.AsString());
            AppDomain.CurrentDomain.SetData("sent", new[] {
                proxy.uploadPolicy(doc, sns, ServerFixture.ProductKey, "LK", Host, "0.0.0.0", 0, "4.0.0.0"),
                proxy.uploadStats(doc, sns, ServerFixture.ProductKey, "LK", Host, "0.0.0.0", 0, "4.0.0.0"),
                proxy.uploadVolumeStats(doc, sns, ServerFixture.ProductKey, "LK", Host, "0.0.0.0", 0, "4.0.0.0") });
        }
    }

    // DDS_SERVER_ALIVE every period, the resync flag on one heartbeat only, DDS_SERVER_SHUTDOWN at stop.
    [Fact]
    public void HeartbeatsCarryTheirFieldsAndTheShutdownFollows()
    {
        // The listener is bound before the broadcaster starts, so the first heartbeat cannot be
        // missed.
        using (ServerFixture server = new ServerFixture(false))
        using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 18080)))
        {
            string sns;
            using (RegistryKey rk = server.ServerKey)
            {
                // Port and period are written before the broadcaster is created, so it sends to
                // 18080 every 5 s.
                rk.SetValue("UDPMulticastPort", 18080);
                rk.SetValue("UDPBroadcastPeriodSeconds", 5);
                sns = rk.GetValue("SNS").ToString();
            }
            // A 10 s timeout covers one 5 s period with margin. A missing datagram raises
            // SocketException instead of blocking the test.
            listener.Client.ReceiveTimeout = 10000;
            IPEndPoint from = null;
            DDSServer.DDSServerUDPBroadcaster broadcaster = new DDSServer.DDSServerUDPBroadcaster();
            // Flagging twice still sets only one heartbeat's resync field. The first heartbeat
            // carries 1 there, and the second shows 0.
            broadcaster.FlagResyncRequest();
            broadcaster.FlagResyncRequest();
            broadcaster.Start(Host);
            string[] first = Encoding.ASCII.GetString(listener.Receive(ref from)).Split('\n');
            string[] second = Encoding.ASCII.GetString(listener.Receive(ref from)).Split('\n');
            broadcaster.Stop();

            // Fields 1 and 2 are skipped because their values aren't known in advance. From index
            // 3 on come 9, the resync flag 1, "BackupLAN", the host and the SNS.
            Assert.Equal(new[] { "DDS_SERVER_ALIVE:" + Host, "9", "1", "BackupLAN", Host, sns },
                first.Take(1).Concat(first.Skip(3)));
            // For the two skipped fields, only a positive sum is checked.
            Assert.True(uint.Parse(first[1]) + uint.Parse(first[2]) > 0);
            Assert.Equal("0", second[4]);
            // Stop sends one final datagram: the shutdown message with only the host after the
            // colon.
            Assert.Equal("DDS_SERVER_SHUTDOWN:" + Host, Encoding.ASCII.GetString(listener.Receive(ref from)));
        }
    }

    /// <summary>
    /// Walks up parent folders from the test's base directory until one contains the relative path,
    /// then returns the full path there.
    /// </summary>
    internal static string RepoFile(string relative)
    {
        DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, relative)))
            dir = dir.Parent;
        return Path.Combine(dir.FullName, relative);
    }
}

// /usr/bin/python3 with args ({0} is a free port) and a folder, answering on 127.0.0.1:Port; Dispose ends it
class Python : IDisposable
{
    public readonly int Port;
    readonly Process _process;

    public Python(string folder, params string[] args)
    {
        // Binding to port 0 makes the OS choose a free port. It is read back, then released for
        // the child process to take.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Each argument, then the folder, has "{0}" replaced by the port and is wrapped in double
        // quotes before all are joined into one command line.
        _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Join(" ",
            args.Concat(new[] { folder }).Select(a => "\"" + string.Format(a, Port) + "\"")))
            { UseShellExecute = false });
        // Connects every 100 ms until the child answers. After 101 failed attempts, about 10 s,
        // the last SocketException is rethrown.
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", Port).Close(); return; }
            catch (SocketException) { if (i == 100) throw; Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        // WaitForExit after Kill means the process has ended by the time Dispose returns.
        _process.Kill();
        _process.WaitForExit();
    }
}

// aiosmtpd set as the server's SMTP port, keeping each mail under <Folder>/mail/new; with auth it takes mail
// only after a login with the user name "mailuser" and the password "mail secret".
class MailSink : IDisposable
{
    /// <summary>
    /// In this script, sys.argv[1] is the port and sys.argv[2] the mailbox folder. They come from
    /// the "{0}" argument and the folder that Python appends. The login is compared as byte
    /// strings, and the hour-long sleep keeps the process alive until it is killed.
    /// </summary>
    const string AuthSink = "import sys, time; from aiosmtpd.controller import Controller; from aiosmtpd.handlers import Mailbox; "
        + "from aiosmtpd.smtp import AuthResult; Controller(Mailbox(sys.argv[2]), hostname='127.0.0.1', port=int(sys.argv[1]), "
        + "auth_required=True, auth_require_tls=False, authenticator=lambda s, se, e, m, d: "
        + "AuthResult(success=(d.login, d.password) == (b'mailuser', b'mail secret'))).start(); time.sleep(3600)";
    readonly Python _sink;
    readonly string _dir;

    public MailSink(ServerFixture server, bool auth)
    {
        _dir = Path.Combine(server.Folder, "mail", "new");
        // Both variants use the Mailbox handler, which stores each message as a Maildir file under
        // the folder's new subfolder, where _dir points.
        _sink = auth ? new Python(Path.Combine(server.Folder, "mail"), "-c", AuthSink, "{0}")
            : new Python(Path.Combine(server.Folder, "mail"), "-m", "aiosmtpd", "-n", "-c", "aiosmtpd.handlers.Mailbox", "-l", "127.0.0.1:{0}");
        // The sink's port goes into the server's registry so emailers created afterwards send to
        // it.
        using (RegistryKey rk = server.ServerKey)
            rk.SetValue("SMTPServer_SMTPServerPort", _sink.Port);
    }

    // Waits up to 15 s for count mails; each is { subject, body, headers }, in arrival order
    public string[][] Wait(int count)
    {
        string[] files;
        // Polls every 100 ms for up to 150 rounds (15 s). On timeout it returns whatever has
        // arrived, so a short result fails the caller's count or index checks.
        for (int i = 0; ; i++, Thread.Sleep(100))
        {
            files = Directory.Exists(_dir) ? Directory.GetFiles(_dir) : new string[0];
            if (files.Length >= count || i == 150)
                break;
        }
        // Maildir file names contain a P<pid>Q<n> part. Sorting by n gives arrival order.
        return files.OrderBy(f => int.Parse(Regex.Match(f, @"P\d+Q(\d+)\.").Groups[1].Value)).Select(f =>
        {
            string text = File.ReadAllText(f);
            // Headers and body are split at the first blank line. The body's trailing newlines are
            // trimmed.
            int split = text.IndexOf("\n\n");
            string headers = text.Substring(0, split);
            // Substring(9) drops "Subject: ", which is nine characters long.
            string subject = headers.Split('\n').First(l => l.StartsWith("Subject: ")).Substring(9);
            return new[] { subject, text.Substring(split + 2).TrimEnd('\n'), headers };
        }).ToArray();
    }

    // Each mail as it arrived, headers and body
    public string[] Mails
    {
        get { return Directory.Exists(_dir) ? Directory.GetFiles(_dir).Select(File.ReadAllText).ToArray() : new string[0]; }
    }

    public void Dispose()
    {
        _sink.Dispose();
    }
}
