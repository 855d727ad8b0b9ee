/*
 * Tests the server's maintenance over a store laid out with Store: Set and Version add Catalog.xml
 * entries and .lbx files, and Save must come before anything reads the store. Each test runs
 * DDSServerMaintenanceModule's thread through RunMaintenance until a condition holds, calls one
 * private MaintenanceManager job by reflection, or calls BackupDataManager directly. Settings go
 * in through the fixture's policy values and server registry key. Results are read back from
 * Events.txt, the stats, Catalog.xml, the files on disk and the mails MailSink collects.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Xunit;
using DBackupCommsEngine;
using DDSServer;

// The server's maintenance cycle (DDSServerMaintenanceModule / MaintenanceManager) over its data store
// (BackupDataManager), on a store each test lays out under the fixture's DataPath.
public class MaintenanceTests
{
    /// <summary>
    /// Catalog paths for client PC1; Version stores each version of them under the client and set
    /// folders.
    /// </summary>
    const string FileA = "$ROOT\\PC1\\C\\a.txt", FileB = "$ROOT\\PC1\\C\\b.txt", FileC = "$ROOT\\PC1\\C\\c.txt";

    // Due 20 s after the start; a minimum free space no disk has makes the volume full.
    [Fact]
    public void SizeCheckDiscardsAndReportsAFullVolume()
    {
        using (ServerFixture server = Server())
        using (MailSink mail = new MailSink(server, false))
        {
            // 100,000,000 MB exceeds any disk, so the volume counts as full whatever is discarded.
            server.SetPolicyValue("MinFreeDiskSpaceMB", "100000000");
            Store store = new Store(server);
            store.Set("PC1", 1, "Scheduled", 2);
            // Both are the same file in set 1: the 2-day-old version is the previous one and the
            // 1-day-old one is the latest.
            string previous = store.Version("PC1", FileA, 1, 2, 10), latest = store.Version("PC1", FileA, 1, 1, 10);
            store.Save();

            // Waits up to 40 s for both the Full status and the one out-of-space mail.
            RunMaintenance(() => (string)DDSServerCommsEngineAsync.m_Stats.GetStat("VolumeStatus") == "Full" && mail.Mails.Length == 1, 40);

            // The previous version is discarded and the latest kept, even though the free-space
            // target cannot be reached.
            Assert.True(!File.Exists(previous) && File.Exists(latest));
            Assert.EndsWith(" GB", (string)DDSServerCommsEngineAsync.m_Stats.GetStat("FreeDriveSpace"));
            Assert.Contains("\tCritical\t" + Environment.MachineName + "\tOut of disk space.", store.Events);
            Assert.Contains("Subject: RestoreSure Server (" + Environment.MachineName + ") - Out of space", mail.Mails[0]);
        }
    }

    // Brought near by HoursBetweenMaintenance; the pass after it mails the checksum error.
    [Fact]
    public void PeriodicMaintenanceCleansTheStoreAndMailsChecksumErrors()
    {
        using (ServerFixture server = Server())
        using (MailSink mail = new MailSink(server, false))
        {
            // 0.002 hours is 7.2 s between passes.
            using (RegistryKey rk = server.ServerKey)
                rk.SetValue("HoursBetweenMaintenance", "0.002");
            Store store = new Store(server);
            store.Set("PC1", 1, "Scheduled", 1);
            string good = store.Version("PC1", FileA, 1, 1, 10), damaged = store.Version("PC1", FileB, 1, 1, 10);
            // Rewritten after Version stored its MD5, so its checksum no longer matches.
            File.WriteAllText(damaged, "changed");
            // One orphan sits in the client folder and one in a set folder; only the first is
            // aged, by 8 days.
            string oldOrphan = Path.Combine(store.Folder, "PC1", "x.tmp"), newOrphan = Path.Combine(store.Folder, "PC1", "1", "y.tmp");
            File.WriteAllText(oldOrphan, "");
            File.SetLastWriteTime(oldOrphan, DateTime.Now.AddDays(-8));
            File.WriteAllText(newOrphan, "");
            // These events are 29 and 27 days old, and the pass drops only the older one.
            File.WriteAllLines(Path.Combine(store.Folder, "Events.txt"), new[] { DateTime.Now.AddDays(-29).ToString("s") + "\tInformation\tPC1\told",
                DateTime.Now.AddDays(-27).ToString("s") + "\tInformation\tPC1\trecent" });
            store.Save();

            // The start writes the first due time; the maintenance writes the next
            RunMaintenance(() => mail.Mails.Length == 1, 40, () => { using (RegistryKey rk = server.ServerKey) rk.DeleteValue("NextMaintenanceTime"); });

            // The aged orphan goes, the fresh one stays and the good version stays. The damaged
            // version is gone, with one file now in PC1\BadFiles.
            Assert.Equal(new[] { false, true, true, false }, new[] { oldOrphan, newOrphan, good, damaged }.Select(File.Exists));
            Assert.Single(Directory.GetFiles(Path.Combine(store.Folder, "PC1", "BadFiles")));
            Assert.DoesNotContain("\told", store.Events);
            Assert.Contains("\trecent", store.Events);
            // The pattern's \\r\\n matches a backslash-r-backslash-n sequence as text, so
            // Events.txt holds these line breaks escaped.
            Assert.Matches(@"Periodic maintenance started.\\r\\n\\r\\nCurrent free backup drive space = [\d,.]+ GB.", store.Events);
            Assert.Matches(@"Periodic maintenance complete.\\r\\n\\r\\nFinal free backup drive space = [\d,.]+ GB.", store.Events);
            // atStart deleted the due time that the start had written, so any value here was
            // written by the pass.
            using (RegistryKey rk = server.ServerKey)
                Assert.NotNull(rk.GetValue("NextMaintenanceTime"));
            Assert.Contains("CheckSum Error", mail.Mails[0]);
            Assert.Contains("Checksum error: " + FileB + " (backup set 1", mail.Mails[0]);
        }
    }

    // Brought near by BackupSetReportInitialDelayDays; each client's latest 2 sets (the policy's number).
    [Fact]
    public void BackupSetReportIsMailedAsHtmlTable()
    {
        using (ServerFixture server = Server())
        using (MailSink mail = new MailSink(server, false))
        {
            // 0.00001 days is about 0.86 s.
            using (RegistryKey rk = server.ServerKey)
                rk.SetValue("BackupSetReportInitialDelayDays", "0.00001");
            Store store = new Store(server);
            // PC1's sets are aged 3, 2 and 1 days, so the newest two are sets 3 and 2 and set 1
            // stays out of the report.
            store.Set("PC1", 1, "Scheduled", 3);
            store.Set("PC1", 2, "OnDemand", 2);
            store.Set("PC1", 3, "Scheduled", 1);
            store.Set("PC2", 4, "Scheduled", 1);
            // Set 3's two files, of 1000 and 234 bytes, give the report's count of 2 and total of
            // 1234.
            store.Version("PC1", FileA, 3, 1, 1000);
            store.Version("PC1", FileB, 3, 1, 234);
            store.Save();

            RunMaintenance(() => mail.Mails.Length == 1, 20);

            string report = mail.Mails[0];
            Assert.Contains("Subject: RestoreSure Server (" + Environment.MachineName + ") - Backup Set Report - ", report);
            Assert.Contains("text/html", report);
            Assert.Contains("<td>PC1</td><td>Set 3</td><td>Scheduled</td>", report);
            Assert.Contains("<td>Complete</td><td>2</td><td>1234</td>", report);
            Assert.Contains("<td>PC1</td><td>Set 2</td><td>OnDemand</td>", report);
            Assert.Contains("<td>PC2</td><td>Set 4</td>", report);
            Assert.DoesNotContain("Set 1<", report);
        }
    }

    // With the server's key gone, writing the next maintenance time fails; the maintenance after it still comes.
    [Fact]
    public void AFailedMaintenanceIsFollowedByTheNext()
    {
        using (ServerFixture server = Server())
        {
            // A pass every 7.2 s, so two passes can start within the 40 s wait.
            using (RegistryKey rk = server.ServerKey)
                rk.SetValue("HoursBetweenMaintenance", "0.002");
            Store store = new Store(server);
            store.Save();

            // Done when Events.txt holds two starts, because splitting on the phrase then gives 3
            // parts. atStart deletes the whole instance key once the settings are read.
            RunMaintenance(() => File.Exists(Path.Combine(store.Folder, "Events.txt")) && store.Events.Split(new[] { "Periodic maintenance started." }, StringSplitOptions.None).Length == 3, 40,
                () => Registry.LocalMachine.DeleteSubKeyTree(DDSServerNotifications.ServerInstanceInfo.InstanceRegistryKey));

            // No pass completes, because writing the next time fails each time.
            Assert.DoesNotContain("Periodic maintenance complete.", store.Events);
        }
    }

    // First due an hour after the start: called as the loop calls it once due.
    [Fact]
    public void DeletionPurgeRemovesTheSetsPastThePolicy()
    {
        using (ServerFixture server = Server())
        {
            // Keeps 2 scheduled sets per client and on-demand sets up to 4 weeks, that is 28 days.
            server.SetPolicyValue("MaxNumberOfScheduledBackupSetsPerClient", "2");
            server.SetPolicyValue("MaxAgeWeeksOnDemandBackupSets", "4");
            Store store = new Store(server);
            // The scheduled sets are aged 3, 2 and 1 days, so the newest two (2 and 3) stay and
            // set 1 goes. On-demand set 4, at 30 days, is past 28 and goes, while set 5 at 27 days
            // stays.
            store.Set("PC1", 1, "Scheduled", 3);
            store.Set("PC1", 2, "Scheduled", 2);
            store.Set("PC1", 3, "Scheduled", 1);
            store.Set("PC1", 4, "OnDemand", 30);
            store.Set("PC1", 5, "OnDemand", 27);
            // The purged version sits in set 1, and the kept one in set 2, which stays.
            string purged = store.Version("PC1", FileA, 1, 3, 10), kept = store.Version("PC1", FileA, 2, 2, 10);
            store.Save();

            // The job returns a bool, true here.
            Assert.True((bool)CallMaintenanceJob("DoDeletionPurge"));

            Assert.Equal(new[] { "2", "3", "5" }, store.SetIDs("PC1"));
            Assert.True(!File.Exists(purged) && File.Exists(kept));
        }
    }

    // Due days apart: called as the loop calls it once due; it keeps bad files for 60 days.
    [Fact]
    public void BadFilesCleanUpDeletesOldBadFiles()
    {
        using (ServerFixture server = Server())
        {
            Store store = new Store(server);
            store.Save();
            string[] badFiles = { Path.Combine(store.Folder, "PC1", "BadFiles", "old"), Path.Combine(store.Folder, "PC2", "BadFiles", "old"),
                Path.Combine(store.Folder, "PC1", "BadFiles", "new") };
            foreach (string badFile in badFiles)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(badFile));
                File.WriteAllText(badFile, "");
                // 61 days is past the 60-day keep time and goes; 59 stays.
                File.SetLastWriteTime(badFile, DateTime.Now.AddDays(badFile.EndsWith("old") ? -61 : -59));
            }

            CallMaintenanceJob("CleanUpBadFilesFolders");

            Assert.Equal(new[] { false, false, true }, badFiles.Select(File.Exists));
            // The count spans both clients' BadFiles folders.
            Assert.Contains("Periodic failed checksum files cleanup finished. 2 file(s) deleted.", store.Events);
        }
    }

    // Oldest previous versions first, only until the target is reached (short of it: SizeCheckDiscardsAndReportsAFullVolume).
    [Fact]
    public void DiscardTakesOldestPreviousVersionsUntilTarget()
    {
        using (ServerFixture server = Server())
        {
            const int MB = 1024 * 1024;
            Store store = new Store(server);
            store.Set("PC1", 1, "Scheduled", 3);
            // Four versions: FileA at 3 days (8 MB), FileB at 3 days (1 MB, its only version and
            // so its latest), FileA at 2 days (8 MB) and FileA at 1 day (1 MB, its latest).
            string[] versions = { store.Version("PC1", FileA, 1, 3, 8 * MB), store.Version("PC1", FileB, 1, 3, MB),
                store.Version("PC1", FileA, 1, 2, 8 * MB), store.Version("PC1", FileA, 1, 1, MB) };
            store.Save();
            BackupDataManager manager = store.Open();
            bool fault;

            // The target is 4 MB above the current free space. The oldest previous version, 8 MB,
            // reaches it alone, so FileA's 2-day version stays; 0 is returned with no fault.
            Assert.Equal(0u, manager.DoDataDiscard(FreeBytes(manager) + 4 * MB, out fault));
            Assert.False(fault);
            Assert.Equal(new[] { false, true, true, true }, versions.Select(File.Exists));
            manager.CloseDatabase();
        }
    }

    // Per type the newest sets within the count and the age stay (0: no limit), an open one too; a purged set's
    // versions go unless one is its file's latest; a set flagged for deletion goes, with all its files if so flagged.
    [Fact]
    public void RetentionKeepsNewestSetsWithinCountAndAgeAndLatestVersions()
    {
        using (ServerFixture server = Server())
        {
            Store store = new Store(server);
            store.Set("PC1", 1, "Scheduled", 1);
            store.Set("PC1", 2, "Scheduled", 60, "Open");
            store.Set("PC1", 3, "Scheduled", 2);
            store.Set("PC1", 4, "Scheduled", 3);
            store.Set("PC1", 5, "OnDemand", 400);
            store.Set("PC1", 6, "OnDemand", 1, "Complete", "True", "True");
            store.Set("PC2", 7, "Scheduled", 30);
            store.Set("PC2", 8, "Scheduled", 20);
            // FileA's set-4 version is not its latest (set 1's is), so it goes. FileB's set-4
            // version is its only one and stays. FileC's only version goes with set 6, which is
            // flagged to delete its files.
            string[] versions = { store.Version("PC1", FileA, 4, 3, 10), store.Version("PC1", FileB, 4, 3, 10),
                store.Version("PC1", FileA, 1, 1, 10), store.Version("PC1", FileC, 6, 1, 10) };
            store.Save();
            BackupDataManager manager = store.Open();
            string errors = "";

            // With these settings, PC1 keeps its newest two scheduled sets, 1 and 3, plus open set
            // 2, and loses set 4. On-demand set 5 stays at 400 days and flagged set 6 goes. PC2
            // loses set 7 at 30 days and keeps set 8 at 20.
            Assert.Equal(0u, manager.DoMaintenance("DDSMaintenance1", "2\n0\n4\n0", ref errors));

            manager.CloseDatabase();
            Assert.Equal(new[] { "1", "2", "3", "5" }, store.SetIDs("PC1"));
            Assert.Equal(new[] { "8" }, store.SetIDs("PC2"));
            Assert.Equal(new[] { false, true, true, false }, versions.Select(File.Exists));
            // FileC's catalog entry goes with its last version.
            Assert.Equal(new[] { FileA, FileB }, store.Catalog.SelectNodes("//File/@Path").Cast<XmlNode>().Select(n => n.Value));
        }
    }

    static ServerFixture Server()
    {
        ServerFixture server = new ServerFixture(false);
        server.SetPolicyValue("AllowRemoteManagement", "false");
        return server;
    }

    // Runs the maintenance thread as the server starts it until done; atStart runs once it has read its settings
    static void RunMaintenance(Func<bool> done, int seconds, Action atStart = null)
    {
        DDSServerMaintenanceModule module = new DDSServerMaintenanceModule();
        module.Start(Environment.MachineName);
        try
        {
            // Waits up to 10 s for TimeUntilNextVolumeCycle to leave Unknown, taken as the sign
            // that the thread has read its settings.
            WaitFor(() => (string)DDSServerCommsEngineAsync.m_Stats.GetStat("TimeUntilNextVolumeCycle") != "Unknown", 10);
            if (atStart != null)
                atStart();
            WaitFor(done, seconds);
        }
        finally
        {
            // Stopped in finally so a failed wait does not leave the thread running into the next
            // test.
            module.Stop();
        }
    }

    // A private job of MaintenanceManager, set up as its loop sets it up, with the job due
    static object CallMaintenanceJob(string job)
    {
        MaintenanceManager manager = new MaintenanceManager();
        // Loads the policy first, then opens the database at the manager's DDSPath, as the loop
        // does before a job runs.
        manager.LoadPolicySettings();
        manager.m_backupDataManager = new BackupDataManager(manager.DDSPath);
        manager.m_backupDataManager.OpenDatabase(2, Environment.MachineName);
        // Looks up the private instance method by name and calls it with no arguments; its return
        // value is passed back boxed.
        object result = typeof(MaintenanceManager).GetMethod(job, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, null);
        manager.m_backupDataManager.CloseDatabase();
        return result;
    }

    static void WaitFor(Func<bool> done, int seconds)
    {
        // Checks every 100 ms and fails after seconds * 10 checks, e.g. 400 checks for 40 s.
        for (int i = 0; !done(); i++, Thread.Sleep(100))
            Assert.True(i < seconds * 10, "timed out");
    }

    static ulong FreeBytes(BackupDataManager manager)
    {
        uint high, low;
        Assert.True(manager.GetFreeDiskSpace("\\", out high, out low));
        // The high word is shifted up 32 bits and the low word added, e.g. high 1 and low 0 give
        // 4,294,967,296 bytes.
        return ((ulong)high << 32) + low;
    }

    // A store laid out as BackupDataManager keeps it (Catalog.xml, <client>\<set>\<version ID>.lbx) in DataPath
    class Store
    {
        /// <summary>
        /// The DATA folder inside the fixture's folder.
        /// </summary>
        public readonly string Folder;
        readonly XmlDocument _catalog = new XmlDocument();
        /// <summary>
        /// Serves as the version ID, the stored file name and the Random seed at once, so each
        /// version gets its own reproducible content.
        /// </summary>
        int _nextID = 100;

        public Store(ServerFixture server)
        {
            Folder = Path.Combine(server.Folder, "DATA");
            Directory.CreateDirectory(Folder);
            // NextID starts above every ID that Version hands out in these tests, which count up
            // from 100.
            _catalog.LoadXml("<Catalog NextID=\"1000\" />");
        }

        /// <summary>
        /// Created and Closed are both set to ageDays before now.
        /// </summary>
        public void Set(string client, int id, string type, double ageDays, string status = "Complete", string deleted = "False", string deleteFiles = "False")
        {
            Add(Client(client), "Set", "ID", id.ToString(), "Name", "Set " + id, "Type", type, "Created", Date(ageDays), "Closed", Date(ageDays),
                "Status", status, "Deleted", deleted, "DeleteFiles", deleteFiles);
        }

        // A version of size random bytes; returns its stored file
        public string Version(string client, string path, int set, double ageDays, int size)
        {
            // Reuses the file's element when the path is already there, so all versions of one
            // file share it. The path is pasted into the XPath, so it must not contain an
            // apostrophe.
            XmlElement file = (XmlElement)Client(client).SelectSingleNode("File[@Path='" + path + "']") ?? Add(Client(client), "File", "Path", path);
            byte[] data = new byte[size];
            new Random(_nextID).NextBytes(data);
            string stored = Path.Combine(Folder, client, set.ToString(), _nextID + ".lbx");
            Directory.CreateDirectory(Path.GetDirectoryName(stored));
            File.WriteAllBytes(stored, data);
            // OS and Size are both the byte count, and the checksum is the MD5 of the stored bytes
            // as upper-case hex without hyphens.
            Add(file, "Version", "ID", (_nextID++).ToString(), "Set", set.ToString(), "Date", Date(ageDays), "BT", "", "MT", "", "OS", size.ToString(),
                "Size", size.ToString(), "Checksum", BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", ""));
            return stored;
        }

        public void Save()
        {
            _catalog.Save(Path.Combine(Folder, "Catalog.xml"));
        }

        public BackupDataManager Open()
        {
            // The folder is passed with backslash separators.
            BackupDataManager manager = new BackupDataManager(Folder.Replace('/', '\\'));
            manager.OpenDatabase(2, Environment.MachineName);
            return manager;
        }

        public XmlDocument Catalog
        {
            // Loaded from disk on every read, so it shows what the server wrote rather than
            // _catalog.
            get { XmlDocument catalog = new XmlDocument(); catalog.Load(Path.Combine(Folder, "Catalog.xml")); return catalog; }
        }

        public string[] SetIDs(string client)
        {
            return Catalog.SelectNodes("/Catalog/Client[@Name='" + client + "']/Set/@ID").Cast<XmlNode>().Select(n => n.Value).ToArray();
        }

        public string Events
        {
            get { return File.ReadAllText(Path.Combine(Folder, "Events.txt")); }
        }

        XmlElement Client(string name)
        {
            return (XmlElement)_catalog.SelectSingleNode("/Catalog/Client[@Name='" + name + "']") ?? Add(_catalog.DocumentElement, "Client", "Name", name);
        }

        static XmlElement Add(XmlNode parent, string name, params string[] attributes)
        {
            // Attributes come as name, value pairs.
            XmlElement element = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
            for (int i = 0; i < attributes.Length; i += 2)
                element.SetAttribute(attributes[i], attributes[i + 1]);
            return element;
        }

        static string Date(double ageDays)
        {
            // Sortable local time, to the second.
            return DateTime.Now.AddDays(-ageDays).ToString("s");
        }
    }
}
