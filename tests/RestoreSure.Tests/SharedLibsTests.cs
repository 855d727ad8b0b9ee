using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using DDSErrorLib;
using DDSProfileManagement;
using DDSStats;
using F2FEncrypt;
using Microsoft.Win32;
using NICManagement;
using Xunit;

public class SharedLibsTests
{
    private const string LoggingKey = "Software\\TelroLin Software\\RestoreSure\\Logging";

    // What each logging mode writes: Off nothing, Normal exceptions, Verbose also operations, Full also debug.
    [Fact]
    public void LoggingModeDecidesWhatIsWritten()
    {
        string category = "SharedLibsTests" + Guid.NewGuid().ToString("N");
        try
        {
            foreach (string mode in new[] { "Off", "Normal", "Verbose", "Full", null })
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LoggingKey))
                {
                    if (mode == null)
                        key.DeleteValue("LoggingMode", false);
                    else
                        key.SetValue("LoggingMode", mode);
                }
                LBLogger log = new LBLogger(category);
                string file = Path.Combine(log.OutputFolder, category + ".log");
                File.Delete(file);
                log.LogException(new InvalidOperationException("boom"));
                log.Log("operation");
                log.Log(LBLogger.Level.Debug, "detail");
                string text = File.Exists(file) ? File.ReadAllText(file) : "";
                bool verbose = mode == "Verbose" || mode == "Full";
                Assert.Equal(mode != "Off", text.Contains("boom"));    // a missing value means Normal
                Assert.Equal(verbose, text.Contains("operation"));
                Assert.Equal(mode == "Full", text.Contains("detail"));
                File.Delete(file);
            }
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKey(LoggingKey, false);
        }
    }

    [Fact]
    public void ErrorCodesAreTellableFromLengths()
    {
        Assert.Equal(0, (int)DDSErrors.DDSERROR.DDSERROR_SUCCESS);
        Assert.Equal(DDSErrors.DDSERROR.DDSERROR_NO_ERROR, DDSErrors.DDSERROR.DDSERROR_SUCCESS);
        foreach (DDSErrors.DDSERROR error in new[] { DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND })
        {
            long lDataSize = (int)error;
            Assert.True(DDSErrors.IsError(lDataSize));
            Assert.True(DDSErrors.IsDDSStatusCode(lDataSize));
        }
        long existsOk = (int)DDSErrors.DDSERROR.DDSERROR_FILE_EXISTS_OK;
        Assert.False(DDSErrors.IsError(existsOk));
        Assert.True(DDSErrors.IsDDSStatusCode(existsOk));
        Assert.False(DDSErrors.IsError(0) || DDSErrors.IsError(65536) || DDSErrors.IsDDSStatusCode(65536));
        Assert.Contains("not licensed", DDSErrors.GetErrorString(DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED));
    }

    // The policy file shipped with the server holds every value the server reads.
    [Fact]
    public void ServerPolicyValuesReadFromFile()
    {
        string windir = Path.Combine(Path.GetTempPath(), "SharedLibsTests" + Guid.NewGuid().ToString("N"));
        string oldWindir = Environment.GetEnvironmentVariable("windir");
        Directory.CreateDirectory(windir);
        try
        {
            Environment.SetEnvironmentVariable("windir", windir);
            ServerPolicyManager spm = new ServerPolicyManager(true);
            Assert.ThrowsAny<IOException>(() => spm.Load());

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "RestoreSure.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            File.Copy(Path.Combine(dir, "003_DDSServer", ServerPolicyManager.ServerPolicyFileName), Path.Combine(windir, ServerPolicyManager.ServerPolicyFileName));
            spm.Load();

            foreach (string name in new[] { "LBNetworkNameLAN", "DataPath", "NotificationTo", "NotificationFrom", "SMTPServer" })
                Assert.NotEqual("", spm.GetStringValue(name));
            Assert.Equal(500UL, spm.GetULONGValue("MinFreeDiskSpaceMB"));
            Assert.Equal(200UL, spm.GetULONGValue("MinDiscardMB"));
            Assert.Equal(3U, spm.GetUInt32Value("MaxRTVersions"));
            Assert.Equal(7U, spm.GetUInt32Value("OrphanedRTFileAge"));
            Assert.Equal(4U, spm.GetUInt32Value("MaxEventAgeWeeks"));
            Assert.Equal(7, spm.GetInt32Value("MaxNumberOfScheduledBackupSetsPerClient"));
            foreach (string name in new[] { "MaxNumberOfOnDemandBackupSetsPerClient", "MaxAgeWeeksScheduledBackupSets", "MaxAgeWeeksOnDemandBackupSets", "BackupSetReportMaxSetsPerClient", "BackupSetReportReportPeriodDays" })
                Assert.True(spm.GetInt32Value(name) > 0);
            Assert.True(spm.GetBoolValue("AllowRemoteManagement") && spm.GetBoolValue("VolumeReportsEnabled"));
            Assert.Throws<ArgumentException>(() => spm.GetStringValue("NoSuchValue"));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(spm.AsString());
            Assert.Equal("ServerPolicy", doc.DocumentElement.Name);
        }
        finally
        {
            Environment.SetEnvironmentVariable("windir", oldWindir);
            Directory.Delete(windir, true);
        }
    }

    // No policy: Load fails; the default is created, edited through the bag, saved and loaded back.
    [Fact]
    public void ClientPolicyEditedThroughBagIsSavedAndLoaded()
    {
        string path = ClientPolicyManager.PolicyPathname;
        byte[] existing = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            File.Delete(path);
            ClientPolicyManager cpm = new ClientPolicyManager(false, true);
            Assert.ThrowsAny<IOException>(() => cpm.Load());
            cpm.CreateDefaultPolicy();
            cpm.Save();
            Assert.False(cpm.Modified);

            PropertyBag bag = cpm.GetPropertyBag();
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(bag);
            Assert.Equal("BackupLAN", properties["LBNetworkNameLAN"].GetValue(bag));
            properties["ServerPort"].SetValue(bag, 12000);
            cpm.CommitPropertyChanges();
            Assert.True(cpm.Modified);
            cpm.Save();

            ClientPolicyManager loaded = new ClientPolicyManager(false, true);
            loaded.Load();
            PropertyBag loadedBag = loaded.GetPropertyBag();
            Assert.Equal(12000, TypeDescriptor.GetProperties(loadedBag)["ServerPort"].GetValue(loadedBag));
            loaded.CommitPropertyChanges();
            Assert.False(loaded.Modified);
        }
        finally
        {
            File.Delete(path);
            if (existing != null)
                File.WriteAllBytes(path, existing);
        }
    }

    [Fact]
    public void StatsAddUpAcrossThreadsAndGiveXml()
    {
        LBStats stats = new LBStats();
        stats.RegisterStat("ServerConnections", 0);
        stats.SetStat("VolumeStatus", "Normal");
        Parallel.For(0, 1000, i => { stats.AddStat("ServerConnections", 1); stats.AddStat("TotalRxBytes", (long)i); });

        XmlDocument doc = new XmlDocument();
        doc.LoadXml(stats.GetStatsXml());
        Assert.Equal("1000", doc.DocumentElement["ServerConnections"].InnerText);
        Assert.Equal("499500", doc.DocumentElement["TotalRxBytes"].InnerText);
        Assert.Equal("Normal", stats.GetStat("VolumeStatus"));
        Assert.Null(stats.GetStat("NoSuchStat"));
    }

    // A stored value is AES-256-CBC with the library's key and IV, in Base64 (as openssl enc -base64 makes it).
    [Fact]
    public void EncryptedValueDecrypts()
    {
        byte[] plain = Encoding.UTF8.GetBytes("smtp-user");
        byte[] cipher;
        using (Aes aes = Aes.Create())
        using (ICryptoTransform encryptor = aes.CreateEncryptor(Hex("131a2024daa93cfdcd6e9c21634a548618cd0f4089ef0c9051474deb5118ae73"), Hex("ee5d9d2eb235a1806ed3c7a2b0457182")))
            cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);

        F2FStringEncrypt encoder = new F2FStringEncrypt();
        encoder.EncryptedText = Convert.ToBase64String(cipher);
        encoder.Decrypt();
        Assert.Equal("smtp-user", encoder.PlainText);

        encoder.EncryptedText = "not base64!";
        Assert.Throws<FormatException>(() => encoder.Decrypt());
    }

    private static byte[] Hex(string hex)
    {
        return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    [Fact]
    public void NicAffinityPicksLoopback()
    {
        LocalEndPoint lep = new LocalEndPoint("SharedLibsTests");
        Assert.Equal(IPAddress.Loopback, lep.GetLocalIPAddress("lo"));
        IPAddress any = lep.GetLocalIPAddress("Any");
        Assert.True(any == null || !IPAddress.IsLoopback(any));
        Assert.Null(lep.GetLocalIPAddress("nosuchnic0"));
    }
}
