/*
 * Exercises the shared libraries the server uses, each test standing alone: logging levels chosen
 * by a registry value, the error-code helpers, the server policy file, statistics added from many
 * threads and turned into XML, Base64 checking in the string decryptor, and picking a local
 * address by interface name. The logging test changes a machine-wide registry value and removes
 * the key afterwards, and the policy test borrows a server fixture for its policy file.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using DDSErrorLib;
using DDSProfileManagement;
using DDSStats;
using F2FEncrypt;
using NICManagement;
using Microsoft.Win32;
using Xunit;

public class SharedLibsTests
{
    /// <summary>
    /// LBLogger reads LoggingMode under this path in HKLM; the test writes there, so it needs
    /// rights to that hive.
    /// </summary>
    private const string LoggingKey = "Software\\TelroLin Software\\RestoreSure\\Logging";

    // What each logging mode writes: Off nothing, Normal exceptions, Verbose also operations, Full also debug.
    [Fact]
    public void LoggingModeDecidesWhatIsWritten()
    {
        // A unique category gives a log file that no other test or run shares.
        string category = "SharedLibsTests" + Guid.NewGuid().ToString("N");
        try
        {
            // null stands for an absent value; DeleteValue with false does not throw if it is
            // already missing.
            foreach (string mode in new[] { "Off", "Normal", "Verbose", "Full", null })
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LoggingKey))
                {
                    if (mode == null)
                        key.DeleteValue("LoggingMode", false);
                    else
                        key.SetValue("LoggingMode", mode);
                }
                // A new logger for each mode, made after the registry write, so each one sees that
                // pass's mode.
                LBLogger log = new LBLogger(category);
                string file = Path.Combine(log.OutputFolder, category + ".log");
                // Cleared first so the text holds only this pass's writes; an absent file reads as
                // empty, as under Off.
                File.Delete(file);
                log.LogException(new InvalidOperationException("boom"));
                log.Log("operation");
                log.Log(LBLogger.Level.Debug, "detail");
                string text = File.Exists(file) ? File.ReadAllText(file) : "";
                bool verbose = mode == "Verbose" || mode == "Full";
                // For the null pass: mode != "Off" is true, verbose and Full are false, so only
                // the exception must appear.
                Assert.Equal(mode != "Off", text.Contains("boom"));    // a missing value means Normal
                Assert.Equal(verbose, text.Contains("operation"));
                Assert.Equal(mode == "Full", text.Contains("detail"));
                File.Delete(file);
            }
        }
        finally
        {
            // Runs even after a failed assertion; false keeps it from throwing when the key is
            // already gone.
            Registry.LocalMachine.DeleteSubKey(LoggingKey, false);
        }
    }

    [Fact]
    public void ErrorCodesAreTellableFromLengths()
    {
        foreach (DDSErrors.DDSERROR error in new[] { DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND })
        {
            // Codes travel as a header's lDataSize, so each is widened from int to long as that
            // field holds it.
            long lDataSize = (int)error;
            Assert.True(DDSErrors.IsError(lDataSize));
            Assert.True(DDSErrors.IsDDSStatusCode(lDataSize));
        }
        // FILE_EXISTS_OK is a status code but not an error, so the two helpers disagree for it.
        long existsOk = (int)DDSErrors.DDSERROR.DDSERROR_FILE_EXISTS_OK;
        Assert.False(DDSErrors.IsError(existsOk));
        Assert.True(DDSErrors.IsDDSStatusCode(existsOk));
        // Zero and 65536 must read as plain sizes, neither errors nor status codes.
        Assert.False(DDSErrors.IsError(0) || DDSErrors.IsError(65536) || DDSErrors.IsDDSStatusCode(65536));
        Assert.Contains("not licensed", DDSErrors.GetErrorString(DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED));
    }

    // The policy file shipped with the server holds every value the server reads; without the file Load throws.
    [Fact]
    public void ServerPolicyValuesReadFromFile()
    {
        using (ServerFixture server = new ServerFixture(false))
        {
            // Load reads the policy file the fixture placed at PolicyPath, which is deleted below
            // to show the failure.
            ServerPolicyManager spm = new ServerPolicyManager(true);
            spm.Load();
            foreach (string name in new[] { "LBNetworkNameLAN", "DataPath", "NotificationTo", "NotificationFrom", "SMTPServer" })
                Assert.NotEqual("", spm.GetStringValue(name));
            // Each typed getter returns the value in its own width, so ULONG values compare as
            // ulong and UInt32 values as uint.
            Assert.Equal(500UL, spm.GetULONGValue("MinFreeDiskSpaceMB"));
            Assert.Equal(200UL, spm.GetULONGValue("MinDiscardMB"));
            Assert.Equal(3U, spm.GetUInt32Value("MaxRTVersions"));
            Assert.Equal(7U, spm.GetUInt32Value("OrphanedRTFileAge"));
            Assert.Equal(4U, spm.GetUInt32Value("MaxEventAgeWeeks"));
            Assert.Equal(7, spm.GetInt32Value("MaxNumberOfScheduledBackupSetsPerClient"));
            foreach (string name in new[] { "MaxNumberOfOnDemandBackupSetsPerClient", "MaxAgeWeeksScheduledBackupSets", "MaxAgeWeeksOnDemandBackupSets", "BackupSetReportMaxSetsPerClient", "BackupSetReportReportPeriodDays" })
                Assert.True(spm.GetInt32Value(name) > 0);
            Assert.True(spm.GetBoolValue("AllowRemoteManagement") && spm.GetBoolValue("VolumeReportsEnabled"));
            // Unknown names throw ArgumentException rather than returning an empty string.
            Assert.Throws<ArgumentException>(() => spm.GetStringValue("NoSuchValue"));

            File.Delete(server.PolicyPath);
            // ThrowsAny accepts any IOException subtype, such as a file-not-found error.
            Assert.ThrowsAny<IOException>(() => spm.Load());
        }
    }

    [Fact]
    public void StatsAddUpAcrossThreadsAndGiveXml()
    {
        LBStats stats = new LBStats();
        // Only ServerConnections is registered; TotalRxBytes is created by its first AddStat.
        stats.RegisterStat("ServerConnections", 0);
        stats.SetStat("VolumeStatus", "Normal");
        Parallel.For(0, 1000, i => { stats.AddStat("ServerConnections", 1); stats.AddStat("TotalRxBytes", (long)i); });

        XmlDocument doc = new XmlDocument();
        doc.LoadXml(stats.GetStatsXml());
        Assert.Equal("1000", doc.DocumentElement["ServerConnections"].InnerText);
        // 0 + 1 + … + 999 = 999 × 1000 / 2 = 499500, and 1000 single increments give 1000, so no
        // update was lost across threads.
        Assert.Equal("499500", doc.DocumentElement["TotalRxBytes"].InnerText);
        Assert.Equal("Normal", stats.GetStat("VolumeStatus"));
        // An unknown stat name gives null rather than throwing.
        Assert.Null(stats.GetStat("NoSuchStat"));
    }

    // Stored values are Base64 (their decryption is tested through the e-mailer's login); other text is refused.
    [Fact]
    public void BadBase64IsRefused()
    {
        F2FStringEncrypt encoder = new F2FStringEncrypt();
        encoder.EncryptedText = "not base64!";
        // The space and '!' are not Base64, and Decrypt lets the FormatException through.
        Assert.Throws<FormatException>(() => encoder.Decrypt());
    }

    [Fact]
    public void NicAffinityPicksLoopback()
    {
        LocalEndPoint lep = new LocalEndPoint("SharedLibsTests");
        // On a host whose loopback interface is named lo, that name yields the loopback address.
        Assert.Equal(IPAddress.Loopback, lep.GetLocalIPAddress("lo"));
        IPAddress any = lep.GetLocalIPAddress("Any");
        // "Any" yields either no address or a non-loopback one.
        Assert.True(any == null || !IPAddress.IsLoopback(any));
        // An interface name that does not exist gives null.
        Assert.Null(lep.GetLocalIPAddress("nosuchnic0"));
    }
}
