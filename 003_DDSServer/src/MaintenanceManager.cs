/*
 * Runs the server's background maintenance loop. DoMaintenance reads schedule settings from the
 * instance registry key and limits from the server policy, opens a BackupDataManager on the data
 * path, then repeats a pass every five seconds until the quit flag stops it. Each job compares
 * DateTime.Now with its own next-run field and does nothing until that time has passed. Remote
 * upload runs on every pass; disk space discard, the hourly deletion purge, the backup set report,
 * volume maintenance with checksum error mails, and bad file cleanup run only when no restore
 * happened recently. Policy limits are written under lock(this) and read through locked private
 * properties, and InitStop can be called from another thread to end the loop.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DDSErrorLib;
using DDSServerDataInterface;
using DDSServerNotifications;
using DDSProfileManagement;
using F2FEncrypt;
using F2FNAS;
using DDSStats;
using DBackupCommsEngine;

namespace DDSServer
{
// This class is the 1st thread which maintains the DDS. See inidividual method headers for a description
// of what the method does.
// ----------------------------------------------------------------------------------------------------------------

public class MaintenanceManager
{
    const string        m_szDDSClientName = "$ROOT";

    /// <summary>
    /// The loop checks the quit flag, sleeps this long and then runs the jobs, so a stop request
    /// made during the sleep takes effect only after that pass's jobs have finished.
    /// </summary>
    const int _MaintenanceThreadCycleWaitMs = 5000;
    
    /// <summary>
    /// Created and opened in DoMaintenance and closed in its finally block; every job method calls
    /// it, so none of them may run before DoMaintenance has set it.
    /// </summary>
    public BackupDataManager    m_backupDataManager = null;
                                            
    
    /// <summary>
    /// Default of 7 × 24 hours, replaced by the HoursBetweenMaintenance registry value when
    /// InitFromRegistry finds it.
    /// </summary>
    double  m_dblHoursBetweenMaintenanceOp  = 168.0;
    string  m_szDDSPath                     = @"c:\RS4";
    string  m_szDDSDrive                    = @"c:\";
    /// <summary>
    /// In bytes; LoadPolicySettings replaces it with the policy's MinFreeDiskSpaceMB times 1024 ×
    /// 1024.
    /// </summary>
    ulong   m_ulDDSMinFreeDiskSpaceBytes    = 524288000;    // 500MB
    /// <summary>
    /// 0x0C800000 is 209,715,200 bytes, which is 200 × 1024 × 1024.
    /// </summary>
    ulong   m_ulMinBytesToDiscardPerCycle   = 0x0C800000;   // 200MB
    /// <summary>
    /// After LoadPolicySettings this holds the policy MaxRTVersions minus one, capped at 10.
    /// </summary>
    uint    m_dwMaxPreviousVersions         = 2;
    int     m_iMaxNumberOfScheduledBackupSetsPerClient = 7;
    uint    m_uiOrphanedRTFileAgeInDays     = 7;
    uint    m_uiMaxEventAgeInWeeks          = 4;
    /// <summary>
    /// Named event from Init; InitStop signals it and Cleanup closes it and sets it back to zero.
    /// </summary>
    IntPtr  m_hStopEvent = IntPtr.Zero;
    /// <summary>
    /// Schedule times. Each is compared with DateTime.Now on every pass, and the job runs only once
    /// the time has passed.
    /// </summary>
    DateTime    m_dtNextDeletionPurgeTime, m_dtNextDDSSizeCheckTime; 
    DateTime    m_dtNextDDSMaintenanceTime, m_dtNextPortalContactTime, _dtNextBackupSetReportTime, _dtNextBadFilesCleanUpTime;
    int     m_iMaxNumberOfOnDemandBackupSetsPerClient;
    int     m_iMaxAgeOfScheduledBackupSetsInWeeks;
    int     m_iMaxAgeOfOnDemandBackupSetsInWeeks;
    DateTime    m_dtNextDiskFullNotificationTime;

    /// <summary>
    /// Init sets this one hour in the past so that the first checksum error mail is not held back.
    /// </summary>
    DateTime    m_dtLastRebuildEmailTime;
    /// <summary>
    /// Checksum error text that is waiting for the next hourly mail; it is cleared only after a
    /// mail has been sent.
    /// </summary>
    string      m_sRebuldErrorsEmailBuffer;
    
    LBLogger    m_log = new LBLogger("MaintenanceManager");
    /// <summary>
    /// DoMaintenance sets this to 0 and InitStop sets it to 1; the loop compares it with QuitFlags
    /// values through Interlocked calls.
    /// </summary>
    int         m_iQuitFlag;
    NAS_Settings m_NAS = new NAS_Settings();
    /// <summary>
    /// Filled with decrypted text in InitFromRegistry, and left empty when the stored value is
    /// blank or cannot be decrypted.
    /// </summary>
    string      NAS_Username = "";
    string      NAS_Password = "";
    string      m_szComputerName = "";

    /// <summary>
    /// Delay after Init before the first deletion purge.
    /// </summary>
    double      _initialDeletionPurgeDelayMinutes = 60.0;
    bool        _canContactPortal = true;
    /// <summary>
    /// Delay after Init before the first remote upload; after that, uploads come one period apart.
    /// </summary>
    double      _initialPortalContactDelayMinutes = 3.0;
    double      _portalContactPeriodMinutes = 60.0;
    /// <summary>
    /// Registry BadFilesCleanUpPeriodDays replaces this, with a floor of one day.
    /// </summary>
    double      _badFilesCleanUpPeriodDays = 7.0;
    double      _daysToKeepBadFilesFor = 60.0;
    bool        _backupVolumeReportsEmailEnabled = true;
    double      _backupSetReportPeriodDays = 7.0;
    double      _backupSetReportInitialDelayDays = 3.0;
    /// <summary>
    /// When a stored schedule time has already passed at startup, the job is moved to now plus one
    /// of these delays, so it is not started the moment the server comes up.
    /// </summary>
    double      _overdueBackupSetReportDelayMinutes = 30.0;
    double      _overdueMaintenanceCycleDelayMinutes = 3.0;
    int         _maxBackupSetsPerClientInReport = 2;
    string      _productKey = "";
    string      _licenseKey = "";
    Guid        _SNS;
/// <summary>
/// IsSystemIdle treats the server as busy until this many minutes have passed since the last
/// restore.
/// </summary>
private double _MinutesIdleBeforeMaintenanceCycle = 5;

/// <summary>
/// Registers the storage stats with "Unknown" so that they exist before Init and the jobs set real
/// values.
/// </summary>
public MaintenanceManager()
{
    // Register DDS Storage stats...
    DDSServerCommsEngineAsync.m_Stats.RegisterStat("FreeDriveSpace", "Unknown");
    DDSServerCommsEngineAsync.m_Stats.RegisterStat("TimeUntilNextDeletionPurge", "Unknown");
    DDSServerCommsEngineAsync.m_Stats.RegisterStat("TimeUntilNextVolumeCycle", "Unknown");
    DDSServerCommsEngineAsync.m_Stats.RegisterStat("VolumeStatus", "Unknown");
}


// This method asynchronously halts this thread. Just sets the HaltFlag.
// ----------------------------------------------------------------------
public void InitStop()
{
    // The flag is only raised from 0. The event is signalled only if Init has already created it,
    // so InitStop can be called safely before or after DoMaintenance.
    if(object.Equals(m_iQuitFlag, 0))
        Interlocked.Exchange(ref m_iQuitFlag, 1);
    if(m_hStopEvent != IntPtr.Zero)
        Win32.SetEvent(m_hStopEvent);
}

// Called the the management thread is initialised for the 1st time.
private void Init()
{
    // Registry first: it fills m_NAS, and GetDataPath inside LoadPolicySettings uses m_NAS to
    // choose the drive letter.
    InitFromRegistry();

    LoadPolicySettings();

	// The first deletion purge is scheduled 60 minutes after start, and the stat is seeded so that
	// it shows a countdown straight away.
	m_dtNextDeletionPurgeTime = System.DateTime.Now;
	m_dtNextDeletionPurgeTime = m_dtNextDeletionPurgeTime.AddMinutes(_initialDeletionPurgeDelayMinutes);
    TimeSpan ts = m_dtNextDeletionPurgeTime - System.DateTime.Now;
    // Only hours, minutes and seconds are shown, so any whole days in the span are dropped from
    // the text.
    DDSServerCommsEngineAsync.m_Stats.SetStat("TimeUntilNextDeletionPurge", String.Format("{0:d2}:{1:d2}:{2:d2}", ts.Hours, ts.Minutes, ts.Seconds));

	m_dtNextPortalContactTime = System.DateTime.Now.AddMinutes(_initialPortalContactDelayMinutes);

	_dtNextBadFilesCleanUpTime = System.DateTime.Now.AddDays(_badFilesCleanUpPeriodDays);

	// The first disk space check runs about 20 seconds after start, and later ones every two
	// minutes.
	m_dtNextDDSSizeCheckTime = System.DateTime.Now;
	m_dtNextDDSSizeCheckTime = m_dtNextDDSSizeCheckTime.AddSeconds(20);

	// Setting this to now lets the first out-of-space notice go out as soon as it is needed.
	m_dtNextDiskFullNotificationTime = System.DateTime.Now;

	m_dtLastRebuildEmailTime = System.DateTime.Now.AddHours(-1);
	m_sRebuldErrorsEmailBuffer = "";

    // Create the stop-event for graceful shutdown
    string sStopEvent = "DDSServer_StopMaintenanceEvent_" + ServerInstanceInfo.InstanceName;
    // The name includes the server instance name, so each instance gets its own stop event.
    m_hStopEvent = Win32.CreateEvent(IntPtr.Zero, false, false, sStopEvent);
}

/// <summary>
/// Returns the policy DataPath. In NAS mode, everything from the first colon onward is kept and
/// placed after the NAS drive letter. For example, with policy "c:\RS4\DATA" and a drive letter of
/// "Z", the result is "Z:\RS4\DATA". A path that has no colon gives only the drive letter.
/// </summary>
public string GetDataPath()
{
    string      szUpdatedPath = "";
    // Get the data path from the server policy.
    ServerPolicyManager SPM = new ServerPolicyManager(true);
    SPM.Load();
    string maintenanceDataPath = SPM.GetStringValue("DataPath");
    
    if (m_NAS.iNASMode > 0)
    {
        // Must check the real drive letter.
        int iDrivePos = maintenanceDataPath.IndexOf(':');
        string szUncPart = "";
        if (iDrivePos != -1)
            szUncPart = maintenanceDataPath.Substring(iDrivePos);
        szUpdatedPath = m_NAS.sNASDriveLetter + szUncPart;       // c:\RS4\DATA
    }
    else
    {
        // We don't care!
        szUpdatedPath = maintenanceDataPath;
    }

    return szUpdatedPath;
}

// This method loads the server data from the registry.
// ----------------------------------------------------
public void LoadPolicySettings()
{
    // The policy is loaded outside the lock and only the assignments are made under it, so the
    // locked getters never wait on policy I/O. If one Get throws, the fields before it keep their
    // new values and those after it keep their old ones.
    ServerPolicyManager SPM = new ServerPolicyManager(true);
    SPM.Load();
    lock(this)
    {
        try
        {
            // Grab the data path from the policy manager.
            m_szDDSPath = GetDataPath();

            // Keeps the text up to and including the first backslash, so "c:\RS4" gives "c:\". A
            // path with no backslash gives an empty drive string.
            m_szDDSDrive = m_szDDSPath.Substring(0, m_szDDSPath.IndexOf(@"\") + 1);

            m_ulDDSMinFreeDiskSpaceBytes = SPM.GetULONGValue("MinFreeDiskSpaceMB");
            // Converts megabytes to bytes. With the default of 500 MB this is 524,288,000.
            m_ulDDSMinFreeDiskSpaceBytes *= 1024*1024;

    		// On disk space primary retention
            m_dwMaxPreviousVersions = SPM.GetUInt32Value("MaxRTVersions");
            // Because the field is unsigned, a policy value of 0 wraps to uint.MaxValue, and the
            // cap below then turns it into 10. A value of 3 becomes 2.
            m_dwMaxPreviousVersions--;        // Storage manager means something different.
            if(m_dwMaxPreviousVersions > 10)
                m_dwMaxPreviousVersions = 10; // make sure we don't blow remote storage!
                
			// Volume purge settings
            m_ulMinBytesToDiscardPerCycle = SPM.GetULONGValue("MinDiscardMB");
            // Converts megabytes to bytes in the same way, so 200 MB gives 209,715,200.
            m_ulMinBytesToDiscardPerCycle *= 1024*1024;

            m_uiOrphanedRTFileAgeInDays = SPM.GetUInt32Value("OrphanedRTFileAge");
            m_uiMaxEventAgeInWeeks = SPM.GetUInt32Value("MaxEventAgeWeeks");

            // Version/REtention policies
            m_iMaxNumberOfScheduledBackupSetsPerClient = SPM.GetInt32Value("MaxNumberOfScheduledBackupSetsPerClient");
            m_iMaxNumberOfOnDemandBackupSetsPerClient = SPM.GetInt32Value("MaxNumberOfOnDemandBackupSetsPerClient");
        
            m_iMaxAgeOfScheduledBackupSetsInWeeks = SPM.GetInt32Value("MaxAgeWeeksScheduledBackupSets");
            m_iMaxAgeOfOnDemandBackupSetsInWeeks = SPM.GetInt32Value("MaxAgeWeeksOnDemandBackupSets");

            _canContactPortal = SPM.GetBoolValue("AllowRemoteManagement");
            _maxBackupSetsPerClientInReport = SPM.GetInt32Value("BackupSetReportMaxSetsPerClient");
            // The policy value is an integer, so the report period is always a whole number of
            // days.
            _backupSetReportPeriodDays = SPM.GetInt32Value("BackupSetReportReportPeriodDays");
            _backupVolumeReportsEmailEnabled = SPM.GetBoolValue("VolumeReportsEnabled");
        }
        catch(Exception E)
        {
            m_log.LogException(E);
        }
    }
}

/// <summary>
/// The value held when DoMaintenance opens the database is the one passed to OpenDatabase. Later
/// reads pick up any change made through the setter.
/// </summary>
public string ComputerName
{
    get
    {
        lock(this)
        {
            return m_szComputerName;
        }
    }
    set
    {
        lock(this)
        {
            m_szComputerName = value;
        }
    }
}

public string DDSPath
{
    get
    {
        lock(this)
        {
            return m_szDDSPath;
        }
    }
}
/// <summary>
/// These private getters take the same lock that LoadPolicySettings uses, so a value is never read
/// while it is being written.
/// </summary>
string DDSDrive
{
    get
    {
        lock(this)
        {
            return m_szDDSDrive;
        }
    }
}

ulong DDSMinFreeDiskSpaceBytes
{
    get
    {
        lock(this)
        {
            return m_ulDDSMinFreeDiskSpaceBytes;
        }
    }
}

uint MaxPreviousRTVersions
{
    get
    {
        lock(this)
        {
            return m_dwMaxPreviousVersions;
        }
    }
}

ulong MinBytesToDiscardPerCycle
{
    get
    {
        lock(this)
        {
            return m_ulMinBytesToDiscardPerCycle;
        }
    }
}

uint OrphanedRTFileAgeInDays
{
    get
    {
        lock(this)
        {
            return m_uiOrphanedRTFileAgeInDays;
        }
    }
}

uint MaxEventAgeInWeeks
{
    get
    {
        lock(this)
        {
            return m_uiMaxEventAgeInWeeks;
        }
    }
}

int MaxNumberOfScheduledBackupSetsPerClient
{
    get
    {
        lock(this)
        {
            return m_iMaxNumberOfScheduledBackupSetsPerClient;
        }
    }
}

int MaxNumberOfOnDemandBackupSetsPerClient
{
    get
    {
        lock(this)
        {
            return m_iMaxNumberOfOnDemandBackupSetsPerClient;
        }
    }
}

int MaxAgeOfScheduledBackupSetsInWeeks
{
    get
    {
        lock(this)
        {
            return m_iMaxAgeOfScheduledBackupSetsInWeeks;
        }
    }
}

int MaxAgeOfOnDemandBackupSetsInWeeks
{
    get
    {
        lock(this)
        {
            return m_iMaxAgeOfOnDemandBackupSetsInWeeks;
        }
    }
}

/// <summary>
/// The handle is set back to zero after closing, so a later InitStop will not signal a closed
/// handle.
/// </summary>
private void Cleanup()
{
    if(m_hStopEvent != IntPtr.Zero)
    {
        Win32.CloseHandle(m_hStopEvent);
        m_hStopEvent = IntPtr.Zero;
    }
}

/// <summary>
/// Reads the maintenance and report schedules, product identity, the remote upload period, the idle
/// threshold and the NAS settings from the instance key. Any exception in the outer block is
/// logged, and every setting read after the failing line keeps its default. The key is opened
/// writable because missing schedule times are written back.
/// </summary>
private void InitFromRegistry()
{
    RegistryKey key = null;
    try
    {
        // Now the data is all in the matching registry value
        string szKey = ServerInstanceInfo.InstanceRegistryKey;
        bool bWritable = true;
        object objValue = "";
        key = Registry.LocalMachine.OpenSubKey(szKey, bWritable);

        // Get the HoursBetweenMaintenance (7 days by default)
        objValue = key.GetValue("HoursBetweenMaintenance");
        if(objValue != null)
            m_dblHoursBetweenMaintenanceOp  	= Convert.ToDouble(objValue);
        else
            m_dblHoursBetweenMaintenanceOp  	= 168.0; 
                
        // Stored times are written as an en-GB date followed by the short time, and parsed back
        // with the same culture so that the day and month are not swapped.
        IFormatProvider _ifp = new System.Globalization.CultureInfo("en-GB", true);               
        
        objValue = key.GetValue("NextMaintenanceTime");
        if(objValue != null && objValue.ToString() != "")
        {
            m_dtNextDDSMaintenanceTime		= DateTime.Parse(objValue.ToString(), _ifp);
            // A persisted time that passed while the server was stopped is replaced, so the cycle
            // runs three minutes after startup instead of at once.
            if (m_dtNextDDSMaintenanceTime < DateTime.Now)
            {
            	m_dtNextDDSMaintenanceTime = DateTime.Now.AddMinutes(_overdueMaintenanceCycleDelayMinutes);
            }
        }
        else
        {
            m_dtNextDDSMaintenanceTime		= System.DateTime.Now;
            m_dtNextDDSMaintenanceTime		= m_dtNextDDSMaintenanceTime.AddHours(m_dblHoursBetweenMaintenanceOp);
            // The new target is persisted at once, so a restart before it arrives keeps the same
            // time instead of starting a fresh period.
            key.SetValue("NextMaintenanceTime", m_dtNextDDSMaintenanceTime.ToString("d", _ifp) + " " + m_dtNextDDSMaintenanceTime.ToShortTimeString());
        }
        TimeSpan ts = m_dtNextDDSMaintenanceTime - System.DateTime.Now;
        // Shows days and h:m:s until the next volume maintenance, using the same format that
        // DoDDSMaintenance refreshes on each pass.
        DDSServerCommsEngineAsync.m_Stats.SetStat("TimeUntilNextVolumeCycle", String.Format("{0:d} days, {1:d2}:{2:d2}:{3:d2}", ts.Days, ts.Hours, ts.Minutes, ts.Seconds));

        objValue = key.GetValue("ProductKey");
        // These three values are read without a null check. If one is missing, the exception moves
        // control to the outer catch and the later settings are not read.
        _productKey = objValue.ToString().ToUpper();

        objValue = key.GetValue("LicenseKey");
        _licenseKey = objValue.ToString().ToUpper();

        objValue = key.GetValue("SNS");
        _SNS = new Guid(objValue.ToString());

        if ((objValue = key.GetValue("PortalContactPeriodMinutes")) != null)
        {
            _portalContactPeriodMinutes = Convert.ToDouble(objValue);
        }

        if ((objValue = key.GetValue("MinutesIdleBeforeMaintenanceCycle")) != null)
        {
            _MinutesIdleBeforeMaintenanceCycle = Convert.ToDouble(objValue);
        }

        
        if ((objValue = key.GetValue("BackupSetReportInitialDelayDays")) != null)
        {
            _backupSetReportInitialDelayDays = Convert.ToDouble(objValue);
        }

        objValue = key.GetValue("NextBackupSetReportTime");
        if(objValue != null && objValue.ToString() != "")
        {
            _dtNextBackupSetReportTime = DateTime.Parse(objValue.ToString(), _ifp);
            // on restart, work out if report is now overdue.
            if (_dtNextBackupSetReportTime < DateTime.Now)
            {
            	// If the report time passed while the server was stopped, the report runs 30
            	// minutes after startup.
            	_dtNextBackupSetReportTime = DateTime.Now.AddMinutes(_overdueBackupSetReportDelayMinutes);
            }
        }
        else
        {
            _dtNextBackupSetReportTime		= System.DateTime.Now;
            // With no stored time, the first report comes after the initial delay, which is three
            // days by default, and that time is persisted.
            _dtNextBackupSetReportTime		= _dtNextBackupSetReportTime.AddDays(_backupSetReportInitialDelayDays);
            key.SetValue("NextBackupSetReportTime", _dtNextBackupSetReportTime.ToString("d", _ifp) + " " + _dtNextBackupSetReportTime.ToShortTimeString());                
        }

        if ((objValue = key.GetValue("BadFilesCleanUpPeriodDays")) != null)
        {
            _badFilesCleanUpPeriodDays = Convert.ToDouble(objValue);
            if (_badFilesCleanUpPeriodDays < 1)
            {
            	_badFilesCleanUpPeriodDays = 1;
            }
        }

        // Now decode any encoded stuff.
        bool bWriteBackPassword = false;
        // Loads the NAS mode, drive letter and encrypted credentials into m_NAS for later use by
        // GetDataPath and the decryption below.
        m_NAS.GetFromRegistry(szKey, ref bWriteBackPassword);
        try
        {
            NAS_Username = "";
            NAS_Password = "";
            // Each credential is decrypted only when its stored text is not blank. Failures here
            // are logged by the inner catch, so the NAS fields are still set.
            if(m_NAS.sEncryptedNASSharePassword.Trim().Length > 0)
            {
                F2FStringEncrypt encoder = new F2FStringEncrypt();
                encoder.EncryptedText = m_NAS.sEncryptedNASSharePassword;
                encoder.Decrypt();
                NAS_Password = encoder.PlainText;
            }
            if(m_NAS.sEncryptedNASShareUsername.Trim().Length > 0)
            {
                F2FStringEncrypt encoder = new F2FStringEncrypt();
                encoder.EncryptedText = m_NAS.sEncryptedNASShareUsername;
                encoder.Decrypt();
                NAS_Username = encoder.PlainText;
            }
        }
        catch(Exception Eg)
        {
            m_log.LogException(Eg);
        }
    }
    catch(Exception E)
    {
        if(m_log != null)
            m_log.LogException(E);
    }
    finally
    {
        if(key != null)
            key.Close();
    }
}

/// <summary>
/// Returns false only when the LastRestoreTime stat holds a time, parsed with the current culture,
/// that is less than the idle threshold before now. For example, with a threshold of 5 minutes, a
/// restore 3 minutes ago gives false. A missing value, "Unknown" or a parse error gives true.
/// </summary>
bool IsSystemIdle()
{
    bool bSystemIdle = true;
    
    try
    {
        string szLastClientTransactionTime = (string)DDSServerCommsEngineAsync.m_Stats.GetStat("LastRestoreTime");
        if(szLastClientTransactionTime != null && szLastClientTransactionTime != "Unknown")
        {
                
			DateTime _dComparisonTime = DateTime.Parse(szLastClientTransactionTime);
			if ((DateTime.Now - _dComparisonTime).TotalMinutes < _MinutesIdleBeforeMaintenanceCycle)
			    bSystemIdle = false;
		}
    }
    catch(Exception E)
    {
        m_log.Log(LBLogger.Level.Debug, E.ToString());
    }

    return bSystemIdle;
}

// This is the main maintenance method. Every 5 seconds this thread executes a set of method calls.
// If the system is not in a critical failure state then several other methods are executed to maintain
// the server. The jobs performed on behalf of the server include:
//  (1) Disk space monitoring.
//  (2) Volume purging / discarding.
//  (3) Table deletion queue purging.
// --------------------------------------------------------------------------------------------------
public void DoMaintenance() 
{
    try
    {
        // Reset the halt flag so that we will execute most of the following
        Interlocked.Exchange(ref m_iQuitFlag, 0);
    
        // First initialise.
        Init();

        // This check runs after Init, so the event has already been created. The throw goes to the
        // outer catch, and Cleanup still closes the event.
        if(Thread.CurrentThread.GetApartmentState() != ApartmentState.MTA)
            throw new Exception("Error: thread is not in MTA apartment state.");

        // create new data manager and open database using the policy derrived parameters
        m_backupDataManager = new BackupDataManager(DDSPath);
        // MaxPreviousRTVersions already has the policy's minus-one and cap applied by
        // LoadPolicySettings.
        m_backupDataManager.OpenDatabase(MaxPreviousRTVersions, m_szComputerName);

        while(true)
        {   
            // Has the server been halted?
            int iTemp = (int)QuitFlags.ServerIsRunning;
            // The exchange only changes the local copy: iTemp becomes ServerShutdown when
            // m_iQuitFlag equals the ServerIsRunning value, and the loop ends in that case.
            Interlocked.CompareExchange(ref iTemp, (int)QuitFlags.ServerShutdown, m_iQuitFlag);
            if(iTemp == (int)QuitFlags.ServerShutdown)
                break;

            Thread.Sleep(_MaintenanceThreadCycleWaitMs);

            // A job that fails is logged, and the next pass runs the jobs again.
            try
            {
                // Remote upload is not gated on idleness; its own timer and the policy flag decide
                // whether it runs.
                ContactRSPortal();
            
                if(IsSystemIdle())
                {
                    // The deletion purge is tried only when the size check did not finish a
                    // discard. That covers the cases where no check was due, nothing needed
                    // discarding, or the discard returned a code other than 0 or 112.
                    bool bDDSSizeCheckDone = DoDDSSizeCheck();
                
                    if(!bDDSSizeCheckDone)
                        bDDSSizeCheckDone = DoDeletionPurge(); // Do another discard if time permits
	
                    CheckPeriodicStatusReport();

                    DoDDSMaintenance();
                    CleanUpBadFilesFolders();
                }
            }
            catch(Exception E)
            {
                m_log.LogException(E);
            }
        }
    }
    catch(Exception E)
    {
        // Errors that escape the loop, including from Init or the database opening, are written to
        // the trace output instead of the logger.
        System.Diagnostics.Trace.WriteLine(E.ToString());
    }
    finally
    {
    	// The database is closed before Cleanup releases the stop event, both after the loop ends
    	// and after a failure.
    	if (m_backupDataManager != null)
    		m_backupDataManager.CloseDatabase();
    }
    Cleanup();
    
}

void CleanUpBadFilesFolders()
{
	try
	{
		if (DateTime.Now > _dtNextBadFilesCleanUpTime)
		{
			// The next time is advanced from the scheduled time, not from now. If the thread falls
			// several periods behind, the job runs on consecutive passes until the schedule is
			// ahead of the clock again. The same pattern is used for portal contact, deletion
			// purge and size checks.
			_dtNextBadFilesCleanUpTime = _dtNextBadFilesCleanUpTime.AddDays(_badFilesCleanUpPeriodDays);
			// The 60-day retention is negated so AddDays gives a cutoff that far in the past; bad
			// files older than it are deleted.
			double dblDaysToDeleteBadFilesOlderThanXAgo = _daysToKeepBadFilesFor * (-1);
			DateTime overdueBadFilesCleanUpDate = DateTime.Now.AddDays(dblDaysToDeleteBadFilesOlderThanXAgo); 
			// The count returned by the data manager is recorded as a server event.
			int iFilesDeleted = m_backupDataManager.CleanUpOldBadFiles(overdueBadFilesCleanUpDate);
			
			ServerEvents _Events = new ServerEvents();
			_Events.AddEvent(String.Format("Periodic failed checksum files cleanup finished. {0} file(s) deleted.", iFilesDeleted));			
		}
	}
	catch (Exception E)
	{
		m_log.LogException(E);
	}
}

int MaxBackupSetsPerClientInReport
{
	get
	{
		// Read without the lock, unlike the policy getters above, even though LoadPolicySettings
		// writes the field under it.
		return _maxBackupSetsPerClientInReport;
	}
}

void CheckPeriodicStatusReport()
{
    try
    {
        if (DateTime.Now > _dtNextBackupSetReportTime)
        {
            // The next time is set and persisted before the report is built. If building or
            // sending fails, the report is not retried on every five-second pass but waits a full
            // period counted from now.
            SetNextBackupSetReportTime();

            // The same summary XML feeds both the email and the upload.
            string xml = m_backupDataManager.GetBackupSetSummaryXML(m_szComputerName, _maxBackupSetsPerClientInReport);

            // Always do email if it's enabled - irregardless of connectivity to the portal.                
            try
            {
                if (_backupVolumeReportsEmailEnabled)
                {
                    // Get the path to the executable...
                    DirectoryInfo di = new DirectoryInfo(Assembly.GetExecutingAssembly().Location);
                    // The assembly location is a file path, so its parent is the folder that holds
                    // the executable, where the XSLT is expected to be.
                    string exeFolder = di.Parent.FullName;
            
                    // Transform the xml into HTML
                    string path = string.Format(@"{0}\{1}", exeFolder, "BackupSetReport.xslt");
                    string emailBody = TransformXml(xml, path);
                    
                    string subject = "Backup Set Report - " + DateTime.Now.ToString();
        
                    DDSServerNotifications.ServerEmailerSync se = new DDSServerNotifications.ServerEmailerSync();
                    se.IncludeHeaderText = false;
                    se.SendServerSummaryReport(subject, emailBody);
                }
            }
            catch (Exception E)
            {
                m_log.LogException(E);
            }
                    
            // The upload does not depend on the email: it runs even when mail is disabled or the
            // transform or send threw an exception.
            if (_canContactPortal)
            {
                UploadVolumeStats(xml);
            }
        }
    }
    catch(Exception E)
    {
        m_log.LogException(E);
    }
}

/// <summary>
/// Applies the XSLT file at xslFileName to the XML text and returns the output as a string. Any
/// exception is thrown again to the caller, which logs it and skips the mail. The readers are
/// closed first, then the XmlWriter, and the StringWriter last.
/// </summary>
string TransformXml(string data, string xslFileName)
{
    // xsl transform the xml into something pretty.
    string stringTransform = "<html><body>No Report Data</body></html>";
    StreamReader reader = null;
    StringReader stringReader = null;
    XmlReader myReader = null;
    StringWriter stringWriter = null;
    XmlWriter myWriter = null;

    // now run the generic xml to html translation.
    try
    {
        stringReader = new StringReader(data);
        // With no resolver, external references in the report XML are not fetched while it is
        // read.
        myReader = new XmlTextReader(stringReader) { XmlResolver = null };
        XslCompiledTransform compiled = new XslCompiledTransform();
        compiled.Load(xslFileName);
        StringBuilder stringBackupTransform = new StringBuilder();
        stringWriter = new StringWriter(stringBackupTransform);
        XmlWriterSettings ws = new XmlWriterSettings();
        // The XML declaration is left out, so the mail body starts directly with the transformed
        // markup.
        ws.OmitXmlDeclaration = true;
        myWriter = XmlWriter.Create(stringWriter, ws);
        compiled.Transform(myReader, null, myWriter);
        // The output is flushed before it is read from the builder, because XmlWriter can hold
        // back written content.
        myWriter.Flush();
        stringTransform = stringBackupTransform.ToString();
    }
    catch (Exception E)
    {
        throw E;
    }
    finally
    {
        if (reader != null)
        {
            reader.Close();
        }
        if (myReader != null)
        {
            myReader.Close();
        }
        if (stringReader != null)
        {
            stringReader.Close();
        }
        if (myWriter != null)
        {
            myWriter.Close();
        }
        if (stringWriter != null)
        {
            stringWriter.Close();
        }
    }
    
    return stringTransform;
}

/// <summary>
/// When remote management is allowed and the period has passed, uploads the policy XML and then the
/// live stats XML through the web service proxy. A false return from either upload is logged as a
/// warning. An exception stops the remaining steps and is logged. The proxy is disposed in every
/// case.
/// </summary>
void ContactRSPortal()
{
    com.obnotra.www.ServerInformationOperations serverInformation = null;
    try
    {
        if((_canContactPortal) && (DateTime.Now > m_dtNextPortalContactTime))
        {
            // The schedule moves on before the upload starts, so a failed or slow upload does not
            // cause a retry on the next five-second pass.
            m_dtNextPortalContactTime = m_dtNextPortalContactTime.AddMinutes(_portalContactPeriodMinutes);

     		serverInformation = new DDSServer.com.obnotra.www.ServerInformationOperations();
    		// The URL is read from the registry on each contact, so a changed ServerWebServiceURL
    		// takes effect without a restart.
    		serverInformation.Url = ServerServicesURL;

        // Upload Policy Settings Data
            ServerPolicyManager SPM = new ServerPolicyManager(true);
            SPM.Load();
            System.Xml.XmlDocument policyDoc = new System.Xml.XmlDocument();
            policyDoc.XmlResolver = null;
            policyDoc.LoadXml(SPM.AsString());
            // The parent of the document element is the XmlDocument itself, so the whole document
            // is passed to the service.
            XmlNode policyNode = policyDoc.DocumentElement.ParentNode;            
            if (!serverInformation.uploadPolicy(policyNode, _SNS, _productKey, _licenseKey, m_szComputerName, "0.0.0.0", 0, AssemblyFileVersion))
            {
                m_log.Log("Warning - Failed to upload policy to obnotra.com.");
            }
            
            // Upload DDSServerCommsEngineAsync Stats
            TimeSpan ts = DateTime.Now-DDSServerCommsEngineAsync.m_dtServerStartTime;
            // At least update the server start time stat so it can be sent up to the server manager..
            DDSServerCommsEngineAsync.m_Stats.SetStat("ServerRunningTime", String.Format("{0:d} days, {1:d} hours, {2:d} minutes and {3:d} seconds.", ts.Days, ts.Hours, ts.Minutes, ts.Seconds));
            
            // The running time stat is set just before the export, so the uploaded stats carry the
            // current uptime.
            string statsXml = DDSServerCommsEngineAsync.m_Stats.GetStatsXml();
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(statsXml);
            XmlNode node = doc.DocumentElement.ParentNode;            
            if (!serverInformation.uploadStats(node, _SNS, _productKey, _licenseKey, m_szComputerName, "0.0.0.0", 0, AssemblyFileVersion))
            {
                m_log.Log("Warning - Failed to upload live stats to obnotra.com.");
            }
        }
    }
    catch(Exception E)
    {
        m_log.LogException(E);
    }
	finally
    {
        if(serverInformation != null)
        {
            serverInformation.Dispose();
            serverInformation = null;
        }
    
    }
}

/// <summary>
/// Sends the backup set summary XML built by CheckPeriodicStatusReport. It is called only after the
/// remote-management check there, and it logs failures instead of throwing, so the report job goes
/// on.
/// </summary>
void UploadVolumeStats(string xml)
{
	com.obnotra.www.ServerInformationOperations serverInformation = null;
    try
    {
        serverInformation = new DDSServer.com.obnotra.www.ServerInformationOperations();
        serverInformation.Url = ServerServicesURL;
    
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        doc.XmlResolver = null;
        doc.LoadXml(xml);
        XmlNode node = doc.DocumentElement.ParentNode;            
        if (!serverInformation.uploadVolumeStats(node, _SNS, _productKey, _licenseKey, m_szComputerName, "0.0.0.0", 0, AssemblyFileVersion))
        {
            m_log.Log("Warning - Failed to upload backup set stats to obnotra.com.");
        }
    }
    catch(Exception E)
    {
        m_log.LogException(E);
    }
    finally
    {
        if(serverInformation != null)
        {
            serverInformation.Dispose();
            serverInformation = null;
        }
    }
}

/// <summary>
/// Gets the version of the executing assembly.
/// </summary>
string AssemblyFileVersion
{
    get
    {
        // Reads the file version resource from the assembly's file on disk on every access.
        Assembly objAssembly = Assembly.GetExecutingAssembly();
        FileVersionInfo objFileVersionInfo = FileVersionInfo.GetVersionInfo(objAssembly.Location);
        return objFileVersionInfo.FileVersion;
    }
}

string ServerServicesURL
{
	get
	{		
		// This default is returned when the key or the ServerWebServiceURL value cannot be read; a
		// missing value throws on ToString and ends up here through the catch.
		string serverServicesURL = "https://www.obnotra.com/ServerInformationOperations.asmx"; 
		
		RegistryKey key = null;
		try
		{
		    string sRegistryKey = ServerInstanceInfo.InstanceRegistryKey;
		    key = Registry.LocalMachine.OpenSubKey(sRegistryKey);
			serverServicesURL = key.GetValue("ServerWebServiceURL").ToString();
		}
		catch (Exception e)
		{
            LBLogger _log = new LBLogger("DDSServerMaintenanceModule");
		    _log.LogException(e);
		}
		finally
		{
			if (key != null)
			{
				key.Close();
			}				
		}
		return serverServicesURL;
	}
}

// Called to purge deleted tables.
// Then sets the next deletion purge period.
// -----------------------------------------
bool DoDeletionPurge()
{
	// Returns true when no purge was due or when the purge returned 0; otherwise it returns false.
	bool	bManagementCycleComplete = true;
	
    if(System.DateTime.Now > m_dtNextDeletionPurgeTime)
    {
        // Do the deletion purge...
        string szMaintenanceParameters = MaxNumberOfScheduledBackupSetsPerClient.ToString();
        szMaintenanceParameters += "\n";
        szMaintenanceParameters += MaxNumberOfOnDemandBackupSetsPerClient.ToString(); 
        szMaintenanceParameters += "\n";
        szMaintenanceParameters += MaxAgeOfScheduledBackupSetsInWeeks.ToString();
        szMaintenanceParameters += "\n";
        szMaintenanceParameters += MaxAgeOfOnDemandBackupSetsInWeeks.ToString();
        
        string szErrors = "";
        // szErrors is filled by this call, but the purge path does not use it.
        uint uiMaintenanceResult = m_backupDataManager.DoMaintenance("DDSMaintenance1", szMaintenanceParameters, ref szErrors);
        bManagementCycleComplete = (uiMaintenanceResult == 0);
        
        // Delete purge next time...
        m_dtNextDeletionPurgeTime = m_dtNextDeletionPurgeTime.AddHours(1);
    }

    // Always refresh the stat
    TimeSpan ts = m_dtNextDeletionPurgeTime - System.DateTime.Now;
    // After an overdue pass the span can be negative, and the stat then shows negative parts.
    DDSServerCommsEngineAsync.m_Stats.SetStat("TimeUntilNextDeletionPurge", String.Format("{0:d2}:{1:d2}:{2:d2}", ts.Hours, ts.Minutes, ts.Seconds));

    return bManagementCycleComplete;
}

// Called periodically to perform a a volume rebuild.
// -------------------------------------------------
bool DoDDSMaintenance()
{
	// When maintenance is due, this logs free space, runs the volume maintenance step with the
	// orphaned file age, trims old database events, reschedules, and logs free space again. On
	// every other idle pass it collects checksum errors and mails them at most once an hour.
	bool	    bManagementCycleComplete = true;

    if(System.DateTime.Now > m_dtNextDDSMaintenanceTime)
    {
        ServerEvents _Events = new ServerEvents();
        
        uint          ulFreeDiskSpaceLowWord = 0;
        uint          ulFreeDiskSpaceHighWord = 0;
        
        if(m_backupDataManager.GetFreeDiskSpace(DDSDrive, out ulFreeDiskSpaceHighWord, out ulFreeDiskSpaceLowWord))
        {
            ulong   ulHigh = ulFreeDiskSpaceHighWord;
            ulong   ulLow = ulFreeDiskSpaceLowWord;
            // Free space arrives as two 32-bit halves. For example, a high part of 1 and a low
            // part of 0 give 4,294,967,296 bytes, which is shown as 4.0 GB.
            ulong   ulFreeSpaceBefore = (ulHigh << 32) + ulLow;
            
            double dblFSB = ulFreeSpaceBefore;
            dblFSB = dblFSB / (1024.0*1024.0*1024.0);
        
            // The format prints "Zero" for exactly zero bytes and puts brackets around negative
            // values.
            _Events.AddEvent("Periodic maintenance started.\r\n\r\nCurrent free backup drive space = " + dblFSB.ToString("#,#0.0;(#,#0.0);Zero") + " GB.");
        }
        
        string szParameters = "OrphanedRTFileAgeInDays=" + OrphanedRTFileAgeInDays;
        
        string szErrors = "";
        // The parameters are sent as a single name=value pair, for example
        // "OrphanedRTFileAgeInDays=7".
        uint uiMaintenanceResult = m_backupDataManager.DoMaintenance("DDSMaintenance2", szParameters, ref szErrors);
        bManagementCycleComplete = (uiMaintenanceResult == 0);

        // Do data base maintenance
	    DoDatabaseMaintenance();
	    
	    // Now calculate the next rebuild time.
	    SetNextMaintenanceTime();
	
	    // The second reading shows how much space the maintenance freed; no event is added if the
	    // disk space query fails.
	    if(m_backupDataManager.GetFreeDiskSpace(DDSDrive, out ulFreeDiskSpaceHighWord, out ulFreeDiskSpaceLowWord))
        {
            ulong   ulHigh = ulFreeDiskSpaceHighWord;
            ulong   ulLow = ulFreeDiskSpaceLowWord;
            ulong   ulFreeSpaceAfter = (ulHigh << 32) + ulLow;
            
            double dblFSA = ulFreeSpaceAfter;
            dblFSA = dblFSA / (1024.0*1024.0*1024.0);
        
            _Events.AddEvent("Periodic maintenance complete.\r\n\r\nFinal free backup drive space = " + dblFSA.ToString("#,#0.0;(#,#0.0);Zero") + " GB.");
        }

    }
    else
    {
        // Send out CheckSum errors notifications.
        string szErrors = "";
        // This runs on every idle pass when no volume maintenance is due. Any checksum error text
        // is returned in szErrors.
        m_backupDataManager.DoMaintenance("DDSMaintenance3", "", ref szErrors);

        if(szErrors.Length > 0 || m_sRebuldErrorsEmailBuffer.Length > 0)
        {
            DateTime dtNow = System.DateTime.Now;
                
            // For example, after a mail at 10:00, errors found at 10:20 are buffered, and they go
            // out with any newer errors on the first pass at or after 11:00.
            if(dtNow.AddHours(-1.0) >= m_dtLastRebuildEmailTime)
            {
                // Send only one email every hour.

                ServerEmailerSync sm = new DDSServerNotifications.ServerEmailerSync();

                // First add our new errors to the end of the buffer
                m_sRebuldErrorsEmailBuffer += szErrors;

                // If sending fails, the buffer keeps all errors and the last-sent time stays the
                // same, so the next pass tries again.
                if(sm.SendCheckSumError("CheckSum Error", m_sRebuldErrorsEmailBuffer))
                {
                    m_dtLastRebuildEmailTime = dtNow;

                    // And finaly clear the buffer.
                    m_sRebuldErrorsEmailBuffer = "";
                }
            }
            else
            {
                // The email has been recently sent, wait another hour, or accumulate the errors until it goes.
                m_sRebuldErrorsEmailBuffer += szErrors;
            }
        }
    }

    // Always refresh the stat
    TimeSpan tsx = m_dtNextDDSMaintenanceTime - System.DateTime.Now;
    DDSServerCommsEngineAsync.m_Stats.SetStat("TimeUntilNextVolumeCycle", String.Format("{0:d} days, {1:d2}:{2:d2}:{3:d2}", tsx.Days, tsx.Hours, tsx.Minutes, tsx.Seconds));
    
    return bManagementCycleComplete;
}

// This method performs the task of cleaning out older records from the data base older than
// the spacified time interval.
// -----------------------------------------------------------------------------------------
void DoDatabaseMaintenance()
{
    // Passes the event age limit in weeks, together with the computer name, to DDSObjectData.
    // Failures are logged, so the maintenance cycle still reschedules.
    try
    {
        DDSObjectData objData = new DDSObjectData(ComputerName);
        objData.DoMaintenance(MaxEventAgeInWeeks);
    }
    catch(Exception E)
    {
        m_log.LogException(E);
    }
}

// Called to set the next time the system should rebuild the DDS. This is a period of 7*24 hours after
// the last rebuild.
// ------------------------------------------------------------------------------
void SetNextMaintenanceTime()
{
    // Counts from now, not from the old target, so a slow maintenance run pushes every later run
    // back by the time it took.
    m_dtNextDDSMaintenanceTime = System.DateTime.Now;
    m_dtNextDDSMaintenanceTime = m_dtNextDDSMaintenanceTime.AddHours(m_dblHoursBetweenMaintenanceOp);
    
    IFormatProvider _ifp = new System.Globalization.CultureInfo("en-GB", true);           
    
    string szKey = ServerInstanceInfo.InstanceRegistryKey;
    bool bWritable = true;
    RegistryKey key;
    key = Registry.LocalMachine.OpenSubKey(szKey, bWritable);
    
    // Written in the format that InitFromRegistry parses. A registry failure here propagates to
    // the loop's catch in DoMaintenance.
    key.SetValue("NextMaintenanceTime", m_dtNextDDSMaintenanceTime.ToString("d", _ifp) + " " + m_dtNextDDSMaintenanceTime.ToShortTimeString());

    key.Close();
}

void SetNextBackupSetReportTime()
{
    // Like the maintenance time, the next report is counted from now plus the policy period in
    // days.
    _dtNextBackupSetReportTime = System.DateTime.Now;
    _dtNextBackupSetReportTime = _dtNextBackupSetReportTime.AddDays(_backupSetReportPeriodDays);    
    
    IFormatProvider _ifp = new System.Globalization.CultureInfo("en-GB", true);           
    
    string szKey = ServerInstanceInfo.InstanceRegistryKey;
    bool bWritable = true;
    RegistryKey key;
    key = Registry.LocalMachine.OpenSubKey(szKey, bWritable);
    
    key.SetValue("NextBackupSetReportTime", _dtNextBackupSetReportTime.ToString("d", _ifp) + " " + _dtNextBackupSetReportTime.ToShortTimeString());

    key.Close();
}

    /// <summary>
    /// Returns the current free bytes on the data drive plus 10. The return value of the disk space
    /// query is not checked.
    /// </summary>
    ulong Debug_ForceDiskSpaceToDiscardDiscard()
    {
        // force a disk space situation which result in a discard / volume purge
        ulong DiskSpace = 0;
        uint          ulFreeDiskSpaceLowWord = 0;
        uint          ulFreeDiskSpaceHighWord = 0;
        
        m_backupDataManager.GetFreeDiskSpace(DDSDrive, out ulFreeDiskSpaceHighWord, out ulFreeDiskSpaceLowWord);
        ulong   ulHigh = ulFreeDiskSpaceHighWord;
        ulong   ulLow = ulFreeDiskSpaceLowWord;
        DiskSpace = (ulHigh << 32) + ulLow;
        
        DiskSpace += 10;
        
        return DiskSpace;
    }

// Called to determine if the volume has enough free space to avoid a volume purge / discard.
// If the size of the volume is large than the policies specified then a discard is required.
// -----------------------------------------------------------------------------------------
bool DoDDSSizeCheck()
{
    // Returns true only when a discard was needed and returned 0 or 112. It returns false when no
    // check was due, when nothing needed discarding, or when the discard failed with another code.
    bool bManagementCycleComplete = false;
    if(System.DateTime.Now > m_dtNextDDSSizeCheckTime)
    {
        ulong ulSpaceToDiscard = GetDiscardBytesRequired();
        if(ulSpaceToDiscard > 0)
        {
            // With the defaults this is 500 MB + 200 MB = 734,003,200 bytes.
            ulong   ulMinimumDiscardAmount = DDSMinFreeDiskSpaceBytes + MinBytesToDiscardPerCycle;

            bool disk_space_fault = false;
            
            uint uiDiscardResult = m_backupDataManager.DoDataDiscard(ulMinimumDiscardAmount, out disk_space_fault);
            bManagementCycleComplete = ((uiDiscardResult == 0) || (uiDiscardResult == 112));
                
            if ((uiDiscardResult == 112) || disk_space_fault)
            { // Insufficient disk space: 0x70
                // The out-of-space event is added only when this time has passed. After a
                // successful mail the next notice waits a day; after a failed mail it waits an
                // hour.
                if(m_dtNextDiskFullNotificationTime < System.DateTime.Now)
                {
                    // An email notification should be sent once a day when the disk is out of space and the server can't keep up.

                    ServerEvents _Events = new ServerEvents();
                    _Events.AddEvent(ServerEvents.Level.Critical, "Out of disk space.  The server is maintaining primary backup sets but additional versions have been purged.\r\n\r\nTo ensure all backed up data is available, either increase the storage limits using ObnoTra Server Manager or move the backup volume to a larger disk.\r\n\r\nBackup operations are still continuing but older files are being purged.");

                    DDSServerNotifications.ServerEmailerSync es = new DDSServerNotifications.ServerEmailerSync();
                    if(es.SendDiskFullEMail() )
                        m_dtNextDiskFullNotificationTime = System.DateTime.Now.AddDays(1);
                    else
                        m_dtNextDiskFullNotificationTime = System.DateTime.Now.AddHours(1);
                }

                // StatsVolume
                DDSServerCommsEngineAsync.m_Stats.SetStat("VolumeStatus", "Full");
            }
            else
            {
                DDSServerCommsEngineAsync.m_Stats.SetStat("VolumeStatus", "Normal");
            }
        }
        else
        {
            // StatsVolume
            DDSServerCommsEngineAsync.m_Stats.SetStat("VolumeStatus", "Normal");
        }

        // Advanced from the scheduled time by two minutes, like the other interval jobs.
        m_dtNextDDSSizeCheckTime = m_dtNextDDSSizeCheckTime.AddMinutes(2);
    }

    return bManagementCycleComplete;
}

// Called to determine how much discarding must be done
// ----------------------------------------------------
ulong GetDiscardBytesRequired()
{
    // Returns 0 when the query fails or free space is at or above the minimum. Otherwise it
    // returns one cycle's minimum discard. For example, 400 MB free against a 500 MB minimum gives
    // 200 MB.
    ulong ulAmountToDiscard = 0;
    
    uint ulFreeDiskSpaceLow=0, ulFreeDiskSpaceHigh=0;
    
    if(!m_backupDataManager.GetFreeDiskSpace(DDSDrive, out ulFreeDiskSpaceHigh, out ulFreeDiskSpaceLow))
    {
    	return 0;	//cant determine so steer clear.
    }
    
    ulong ulHigh = ulFreeDiskSpaceHigh;
    ulong ulLow = ulFreeDiskSpaceLow;
    ulong ulFreeDiskSpaceBytes = (ulHigh << 32) + ulLow;
    // The free space stat is refreshed on every check, whether or not a discard follows.
    DDSServerCommsEngineAsync.m_Stats.SetStat("FreeDriveSpace", ToGBString(ulFreeDiskSpaceBytes));

    if(ulFreeDiskSpaceBytes < DDSMinFreeDiskSpaceBytes)
        ulAmountToDiscard += MinBytesToDiscardPerCycle;

    return ulAmountToDiscard;
}

    /// <summary>
    /// Formats bytes as gigabytes with one decimal: 1,610,612,736 gives "1.5 GB", and 0 gives "Zero
    /// GB". An empty string is returned only if the conversion throws.
    /// </summary>
    static string ToGBString(ulong ulSize)
    {
        try
        {
            long KB = 1024;
            long MB = KB * KB;
            long GB = MB * KB;

            double dblGB = Convert.ToDouble(ulSize);
            dblGB /= Convert.ToDouble(GB);
            return dblGB.ToString("#,#0.0;(#,#0.0);Zero") + " GB";
        }
        catch(Exception E)
        {
            LBLogger log= new LBLogger("MaintanceManager");
            log.LogException(E);
        }
        
        return "";
    }

    long GetCurrentDatabaseSize(string szDDSDir)
    {
        long DDSSize = 0;
        
        // Adds up the sizes of the .lba files under the directory tree, recursing through
        // subfolders.
        EnumDirectoryDDSSize(szDDSDir, ref DDSSize);
        
        return DDSSize;
    }

    void EnumDirectoryDDSSize(string szDDSDir, ref long lDDSSize)
    { 
        try
        { 
            // Has the server been halted?
            int iTemp = (int)QuitFlags.ServerIsRunning;
            Interlocked.CompareExchange(ref iTemp, (int)QuitFlags.ServerShutdown, m_iQuitFlag);
            // Uses the same quit flag comparison as the main loop, so a stop request ends the walk
            // early with a partial total.
            if(iTemp == (int)QuitFlags.ServerShutdown)
                return;
            
            // Subfolders are counted before this folder's own files. An exception anywhere drops
            // the rest of this folder's subtree, and sizes already added are kept.
            string[] Directories = Directory.GetDirectories(szDDSDir);
            foreach(string directory in Directories)
            {
                EnumDirectoryDDSSize(directory, ref lDDSSize);
            }
            {
                // Count this directory
                string[] lbfiles = Directory.GetFiles(szDDSDir, "*.lba");
                foreach(string file in lbfiles)
                {
                    FileInfo fi = new FileInfo(file);
                    lDDSSize += fi.Length;
                }
            }
        }
        catch
        {
        }
    }
}
}
