/*
 * Builds per-user caches of Windows libraries, merges them into per-library totals, and defines
 * the data shapes for backup history XML, backup progress and results, device and system queries,
 * and the login session. TorritixSupportInitializer.Initialize queues InitProc on the thread pool.
 * InitProc gets the BackupInfoCache singleton, whose constructor wraps every user profile in a
 * UserProfileCache, then calls its Initialize to turn each profile's raw library lists into
 * WinUserLibraryCache entries, and finally notifies registered handlers. GetAllUsersLibInfo reads
 * that cache afterwards, so it only yields data once InitProc has run. The singletons share state
 * through static lock objects and static instance fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization ;
using Torritix.SARemediation.Profile ;
using utilities;
using LogWrapper;
namespace QualaDor
{
    /// <summary>
    /// Loading is two-phase: the constructor fetches one user's raw library lists, and Initialize
    /// later wraps each raw entry in a WinUserLibraryCache.
    /// </summary>
    public class UserProfileCache
    {       
        /// <summary>
        /// Stays empty until Initialize runs. GetAllUsersLibInfo reads this list and not the
        /// additional one.
        /// </summary>
        public List<WinUserLibraryCache> WindowsLibrariesStandardCache;

        public List<WinUserLibraryCache> WindowsLibrariesAdditionalCache;

        /// <summary>
        /// Filled by GetWindowsLibraries through a ref argument, so the callee may replace the list
        /// object or leave it null.
        /// </summary>
        private List<WindowsLibrary> _windowsLibrariesStandard;

        private List<WindowsLibrary> _windowsLibrariesAdditional;

        /// <summary>
        /// Copies the identity fields and fetches the library lists at once. WinUserLibraryCache
        /// objects are built only when Initialize is called.
        /// </summary>
        public UserProfileCache(WinUserProfile userprofile)
        {
            UserName = userprofile.UserName;
            Domain = userprofile.Domain;
            SID = userprofile.SID;
            _windowsLibrariesStandard = new List<WindowsLibrary>();
            _windowsLibrariesAdditional = new List<WindowsLibrary>();
            WindowsLibrariesStandardCache = new List<WinUserLibraryCache>();
            WindowsLibrariesAdditionalCache = new List<WinUserLibraryCache>();

            // Both raw lists are created first so the callee receives non-null lists by reference.
            userprofile.GetWindowsLibraries(ref _windowsLibrariesStandard, ref _windowsLibrariesAdditional, false, false);
        }

        public string UserName
        {
            get;
            private set;
        }

        public string Domain
        {
            get;
            private set;
        }

        public string SID
        {
            get;
            private set;
        }    

        /// <summary>
        /// Each call appends and nothing clears the cache lists, so a second call on the same
        /// object adds a second copy of every entry. BackupInfoCache guards this with its
        /// IsInitialized flag.
        /// </summary>
        public void Initialize()
        {
            // The null checks cover the case where GetWindowsLibraries set a ref list to null.
            if (_windowsLibrariesStandard != null)
            {
                foreach (WindowsLibrary library in _windowsLibrariesStandard)
                {
                    WindowsLibrariesStandardCache.Add(new WinUserLibraryCache(library));
                }
            }

            if (_windowsLibrariesAdditional != null)
            {
                foreach (WindowsLibrary library in _windowsLibrariesAdditional)
                {
                    WindowsLibrariesAdditionalCache.Add(new WinUserLibraryCache(library));
                }
            }
        }
    }

    /// <summary>
    /// Process-wide singleton that holds one UserProfileCache per Windows user. Building the list
    /// and initializing the entries are separate steps, and IsInitialized records whether the
    /// second step has run over the current list.
    /// </summary>
    public class BackupInfoCache
    {
        /// <summary>
        /// Static lock shared by GetInstance and Initialize, so creating the singleton and
        /// initializing it never run at the same time.
        /// </summary>
        private static object _sync = new object();
        private bool _isInitialized;
        private static BackupInfoCache _instance = null;

        /// <summary>
        /// Created in the constructor and never replaced. UpdateWinUsersCache clears and refills
        /// this same list object.
        /// </summary>
        private List<UserProfileCache> winUsersCache;

        public bool IsInitialized
        {
            get { return _isInitialized; }
            private set { _isInitialized = value; }
        }

        /// <summary>
        /// Reads every user profile but leaves IsInitialized false; callers still have to call
        /// Initialize. Any exception is logged and leaves the list holding whatever users were
        /// added before the throw.
        /// </summary>
        private BackupInfoCache()
        {
            IsInitialized = false;
            winUsersCache = new List<UserProfileCache>();

            MainOSProfile mainOSProfile;
            try
            {
                mainOSProfile = MainOSProfile.GetInstance(false);
                LogWrapper.Logger.Info("MainOSProfile.GetInstance() is called. mainOSProfile:" + mainOSProfile);

                List<WinUserProfile> usersProfile = mainOSProfile.GetAllWinUsersProfile();
                // With no profile list the cache stays empty, and a later Initialize still marks
                // it initialized with zero users.
                if (usersProfile == null)
                {
                    LogWrapper.Logger.Error(string.Format("Failed to fetch all windows users' profile"));
                }
                else
                {
                    foreach (WinUserProfile wup in usersProfile)
                    {
                        winUsersCache.Add(new UserProfileCache(wup));
                    }
                }
            }
            catch (Exception exc)
            {
                mainOSProfile = null;
                LogWrapper.Logger.Fatal("MainOSProfile.GetInstance() exception:" + exc);
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so UpdateWinUsersCache changes what an earlier caller
        /// holds.
        /// </summary>
        public List<UserProfileCache> WinUsersCache
        {
            get { return winUsersCache; }
        }

        /// <summary>
        /// Double-checked creation under _sync: the outer check skips the lock once the instance
        /// exists, and the inner check stops two racing threads from both building one.
        /// </summary>
        public static BackupInfoCache GetInstance()
        {
            if (_instance == null)
            {
                lock (_sync)
                {
                    if (_instance == null)
                    {
                        _instance = new BackupInfoCache();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Rebuilds the user list from scratch and initializes it again. The flag is cleared first
        /// so the closing Initialize call does not skip the new entries.
        /// </summary>
        public void UpdateWinUsersCache()
        {
            IsInitialized = false;
            winUsersCache.Clear();
            try
            {
                // Passes true, where the constructor passes false.
                List<WinUserProfile> usersProfile = MainOSProfile.GetInstance(true).GetAllWinUsersProfile();
                if (usersProfile == null)
                {
                    LogWrapper.Logger.Error(string.Format("Failed to fetch all windows users' profile"));
                }
                else
                {
                    foreach (WinUserProfile wup in usersProfile)
                    {
                        winUsersCache.Add(new UserProfileCache(wup));
                    }
                }
            }
            catch (Exception exc)
            {
                LogWrapper.Logger.Fatal("MainOSProfile.GetInstance() exception:" + exc);
            }
            
            // Runs even when fetching failed. For example, if GetAllWinUsersProfile returns null,
            // the list stays empty and IsInitialized ends up true with zero users.
            Initialize();
        }

        /// <summary>
        /// Initializes each cached user once. The flag is checked before and again inside the lock,
        /// so only one thread loops over the users.
        /// </summary>
        public void Initialize()
        {
            if (!IsInitialized) 
            {
                lock (_sync)
                {
                    if (!IsInitialized)
                    {
                        foreach (UserProfileCache userProfileCache in winUsersCache)
                        {                         
                            userProfileCache.Initialize();
                        }

                        // Set only after every user finishes. If a user's Initialize throws, the
                        // flag stays false and the exception goes to the caller.
                        IsInitialized = true;
                    }
                }
            }
        }
    }

    #region BackupSelectionHistory
    /// <summary>
    /// Backup history record written as XML by ToXml. The XmlElement names differ from the property
    /// names, so the XML uses those element names. For example, CreateDate is written as
    /// CreationTime.
    /// </summary>
    [Serializable]
    public class BackupSelectionHistory
    {
        private static readonly XmlSerializer Serializer = new System.Xml.Serialization.XmlSerializer(typeof(BackupSelectionHistory));

        [XmlElement("CreationTime")]
        public string CreateDate
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the total size as text, while the file and package counts are longs.
        /// </summary>
        [XmlElement("TotalSize")]
        public string BackedUpFilesSize
        {
            get;
            set;
        }

        [XmlElement("BackedupFilesCount")]
        public long BackedUpFilesCnt
        {
            get;
            set;
        }

        [XmlElement("FailedBackupFilesCount")]
        public long FailedBackupFilesCnt
        {
            get;
            set;
        }


        [XmlElement("BackedupDriverType")]
        public string BackedupDriverType
        {
            get;
            set;
        }

        [XmlElement("BackedupDriverInformation")]
        public string BackedupDriverInfo
        {
            get;
            set;
        }

        [XmlElement("BackedupDestinationFolder")]
        public string DestinationFolder
        {
            get;
            set;
        }

        [XmlElement("BackedupCompressedPackagesCount")]
        public long CompressedPackagesCount
        {
            get;
            set;
        }

        /// <summary>
        /// With XmlArrayItem alone, XmlSerializer wraps the list in an element named after the
        /// property. For example, two entries give UserSelected containing two Selected elements.
        /// </summary>
        [XmlArrayItemAttribute("Selected")]
        public List<string> UserSelected
        {
            get;
            set;
        }

        [XmlArrayItemAttribute("BackedupFile")]
        public List<string> BackedupFiles
        {
            get;
            set;
        }
        
        /// <summary>
        /// Each entry is written as a FailedFile element holding FileName and ErrorMessage
        /// children.
        /// </summary>
        [XmlArrayItemAttribute("FailedFile")]
        public List<FailedFiles> FailedFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Hands the whole object to ManifestUtil.Serialize and returns its success flag.
        /// </summary>
        public bool ToXml(string xmlfilepath)
        {
            return ManifestUtil.Serialize<BackupSelectionHistory>(this, xmlfilepath, true);
        }

    }

    /// <summary>
    /// One failed file, written as an item of BackupSelectionHistory.FailedFiles.
    /// </summary>
    [Serializable]
    public class FailedFiles
    {
        [XmlElement("FileName")]
        public string FileName
        {
            get;
            set;
        }

        [XmlElement("ErrorMessage")]
        public string ErrorMessage
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Backup Conclusion Args class
    /// </summary>
    public class BackupConclusionArgs
    {
        /// <summary>
        /// Plain data holder: each property reads and writes its own field with no checks, and the
        /// list fields start as null until they are set.
        /// </summary>
        private String m_lastCreateDate;
             
        private long m_backFileSize;

        private long m_failedBackupTotalSize;

        private int m_fileCount;

        private List<string> m_backupFiles;

        private int m_failedCount;

        private List<string> m_userSelectedFiles;

        private List<FailedFiles> m_failedFiles;

        private string m_destinationFolder;

        /// <summary>
        /// An unset result reads as INPROCESS, because that member is the enum's zero value.
        /// </summary>
        private BACKUPSTATUS m_backupResult;

        private string m_completeFormat;

        private string m_remainingTimeFormat;

        private string m_logicalDriver;
        
        private string m_driverInfo;
        
        private string m_driverType;

        private string m_backedupArchiveName;

        /// <summary>
        /// History Selection Date
        /// </summary>
        public String LastCreateDate
        {
            get { return m_lastCreateDate; }
            set { m_lastCreateDate = value; }
        }

        /// <summary>
        /// Set and get the backup files size
        /// </summary>
        public long BackFileSize
        {
            get { return m_backFileSize; }
            set { m_backFileSize = value; }
        }

        /// <summary>
        /// Set and get the total size of failed to backup files
        /// </summary>
        public long FailedBackupTotalSize
        {
            set
            {
                m_failedBackupTotalSize = value;
            }
            get
            {
                return m_failedBackupTotalSize;
            }
        }

        /// <summary>
        /// Set and get the backup file count
        /// </summary>
        public int FileCount
        {
            get { return m_fileCount; }
            set { m_fileCount = value; }
        }

        /// <summary>
        /// Get backup files list
        /// </summary>
        public List<string> BackupFiles
        {
            get { return m_backupFiles; }
            set { m_backupFiles = value; }
        }

        /// <summary>
        /// Set and get the failed to copy file count
        /// </summary>
        public int FailedCount
        {
            get { return m_failedCount; }
            set { m_failedCount = value; }
        }

        /// <summary>
        /// Get selected files list
        /// </summary>
        public List<string> UserSelectedFiles
        {
            get { return m_userSelectedFiles; }
            set { m_userSelectedFiles = value; }
        }

        /// <summary>
        /// Get failed copy files list
        /// </summary>
        public List<FailedFiles> FailedFiles
        {
            get { return m_failedFiles; }
            set { m_failedFiles = value; }
        }

        /// <summary>
        /// Set and get destination folder
        /// </summary>
        public String DestinationFolder
        {
            get { return m_destinationFolder; }
            set { m_destinationFolder = value; }
        }

        /// <summary>
        /// Set and get the backup result
        /// </summary>
        public BACKUPSTATUS BackupResult
        {
            set
            {
                m_backupResult = value;
            }
            get
            {
                return m_backupResult;
            }
        }

        /// <summary>
        /// Set and get complete format text
        /// </summary>
        public string CompleteFormat
        {
            get { return m_completeFormat; }
            set { m_completeFormat = value; }
        }

        /// <summary>
        /// Set and get remaining time format text
        /// </summary>
        public string RemainingTimeFormat
        {
            get { return m_remainingTimeFormat; }
            set { m_remainingTimeFormat = value; }
        }
        
        /// <summary>
        /// Stored exactly as given, like DriverInfo, DriverType and BackedupArchiveName below.
        /// </summary>
        public string LogicalDriver
        {
            get { return m_logicalDriver; }
            set { m_logicalDriver = value; }
        }
      
        public string DriverInfo
        {
            get { return m_driverInfo; }
            set { m_driverInfo = value; }
        }
        
        public string DriverType
        {
            get { return m_driverType; }
            set { m_driverType = value; }
        }

        public string BackedupArchiveName
        {
            get { return m_backedupArchiveName; }
            set { m_backedupArchiveName = value ; }
        }
    }

    /// <summary>
    /// Backup Conclusion ProgressChanged Event Args
    /// </summary>
    public class BackUpConclusionProgressChangedArgs
    {
        #region Properties
        /// <summary>
        /// Set and get the event type
        /// </summary>
        public BackupConclusionEventType eventType
        {
            get;
            set;
        }

        /// <summary>
        /// Set and get the backup result
        /// </summary>
        public BACKUPSTATUS BackupResult
        {
            get;
            set;
        }

        /// <summary>
        /// Set and get the compele complete
        /// </summary>
        public String ConmpletePercentText
        {
            get;
            set;
        }
        
        public String TimeLeftText
        {
            get;
            set;
        }
        #endregion
    }

    /// <summary>
    /// Members after INPROCESS count up from 0, so SUCCESS is 1, NOTENOUGHSPACE is 8 and FAILED is
    /// 9. Inserting a member in the middle shifts every later number.
    /// </summary>
    public enum BACKUPSTATUS
    {
        INPROCESS = 0,
        SUCCESS,
        DESTFILE_EXITS,
        FILENOTFOUND,
        FILEADDED,        
        EXCEPTION,
        CANCELLED,
        BUSY,
        NOTENOUGHSPACE,
        FAILED
    };

    /// <summary>
    /// ProgressChanged Event Types:
    /// BackUpManager Class Provide Two events:
    /// ReportProgress : It is used to show the backup progress;
    /// SetBackupResult: Tell UI what is the backup result
    /// </summary>
    public enum BackupConclusionEventType
    {
        /// <summary>
        /// SetBackupResult takes the value 1.
        /// </summary>
        ReportProgress = 0,
        SetBackupResult,
    };
    #endregion

    /// <summary>
    /// Each property calls the underlying service on every read and caches nothing. Two reads can
    /// therefore differ.
    /// </summary>
    public static class TorritixSupportFactoryUtils
    {
        public static List<DevInfo> AllDeviceInfo
        {
            get
            {
                return utilities.HardwareInfo.GetAllDeviceInfo();
            }
        }

        /// <summary>
        /// Projects the mailbox's stored networks to their SSIDs. It returns null when the mailbox
        /// gives null, but an empty list when the mailbox gives an empty list.
        /// </summary>
        public static List<string> AllAPListINMailbox
        {
            get
            {
                List<Mailbox.WifiNetwork> wifiNetworks = Mailbox.MainMailBox.GetInstance().GetWifiNetworks();
                if (wifiNetworks != null)
                {
                    List<string> ssidList = new List<string>();
                    foreach (Mailbox.WifiNetwork network in wifiNetworks)
                    {
                        ssidList.Add(network.SSID);
                    }
                    return ssidList;
                }

                return null;
            }
        }

        public static List<string> ConnectedAP
        {
            get
            {
                return NTCore.NTManager.Instance.GetAllConnectedAPs();
            }
        }

        /// <summary>
        /// Projects visible access points to their SSIDs. Unlike AllAPListINMailbox, it returns
        /// null both when there is no list and when the list is empty.
        /// </summary>
        public static List<string> AllAvailableAP
        {
            get
            {
                List<NTCore.WifiAccessPoint> wifiAPList = NTCore.NTManager.Instance.GetAllAccessPoints(false);
                if (wifiAPList != null)
                {
                    if (wifiAPList.Count == 0)
                        return null;
                    List<string> ssidList = new List<string>();
                    foreach (NTCore.WifiAccessPoint ap in wifiAPList)
                    {
                        ssidList.Add(ap.SSID);
                    }
                    return ssidList;
                }
                return null;
            }
        }

        public static string BIOSVersion
        {
            get
            {
                return utilities.HardwareInfo.GetBIOSVersion();
            }
        }

        public static List<System.Drawing.Rectangle> ScreenResolution
        {
            get
            {
                return utilities.HardwareInfo.GetScreenResolution();
            }
        }

        /// <summary>
        /// Calls GetMainOSVersion separately from MainOSBuildNumber, so the version and the build
        /// number come from two separate queries.
        /// </summary>
        public static string MainOSversion
        {
            get
            {
                return utilities.HardwareInfo.GetMainOSVersion(null).CurrentVersion;
            }
        }

        public static string MainOSBuildNumber
        {
            get
            {
                return utilities.HardwareInfo.GetMainOSVersion(null).CurrentBuildNumber;
            }
        }

        /// <summary>
        /// The helper reports success through its return value and hands back the zone through the
        /// out parameter. On failure the property returns null.
        /// </summary>
        public static TimeZoneInfo TimeZone
        {
            get
            {
                TimeZoneInfo tinfo = null;
                if (utilities.TimeZoneSARemediation.GetSystemTimeZone(out tinfo))
                {
                    return tinfo;
                }
                return null;
            }
        }

        public static string KeyboardLayout
        {
            get
            {
                return utilities.UserPreference.GetKeyboardLayoutName();
            }
        }

        public static string Locale
        {
            get
            {
                System.Globalization.CultureInfo cultureInfo = utilities.UserPreference.GetSystemNonUnicodeLanguage();
                if (cultureInfo == null)
                {
                    // If the system language lookup gives null, the mailbox locale is used; when
                    // that is missing or no culture name, the en-US fallback below is used.
                    try
                    {
                        cultureInfo = new System.Globalization.CultureInfo(Mailbox.MainMailBox.GetInstance().GetLocale());
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                if (cultureInfo == null)
                {
                    cultureInfo = new System.Globalization.CultureInfo("en-US");
                }
                // Returns the culture name string, such as en-US, rather than the CultureInfo.
                return cultureInfo.Name;
            }
        }

        public static string ServiceTag
        {
            get
            {
                return Mailbox.DiagDriverBridge.Instance.GetServiceTag();
            }
        }

        /// <summary>
        /// Whether the FactoryImage partition presents
        /// </summary>
        public static bool IsFactoryImagePresent
        {
            get
            {
                string factoryImagePath = TorritixExcaliburShareWinRE.PartitionInfoMng.GetMountedDriveRoot(TorritixExcaliburShareWinRE.PartitionType._B_FACTORY_IMAGE);
                // The && short-circuit keeps a null drive root away from Path.Combine. For
                // example, a root of D:\ gives D:\Image\install.swm, and the property is true only
                // when that file exists.
                return factoryImagePath != null && File.Exists(Path.Combine(factoryImagePath, "Image\\install.swm"));
            }
        }

        /// <summary>
        /// Warranty End Date Of The Running Vendor Machine
        /// </summary>
        public static DateTime WarrantyEndDateInMailBox
        {
            // Reads and writes go straight to the mailbox singleton; no value is kept here.
            get
            {
                return Mailbox.MainMailBox.GetInstance().GetWarrantyEndDateTime();
            }

            set
            {
                Mailbox.MainMailBox.GetInstance().SetWarrantyEndDateTime(value);
            }
        }      
        
        
    }

    /// <summary>
    /// TorritixSupportInitializer class provides the APIs to initialize the enabler,
    /// which receive the notification of initialized state via the registered InitializaedEventHandler.
    /// </summary>
    public class TorritixSupportInitializer
    {
        /// <summary>
        /// Static lock guarding singleton creation, handler registration and the queueing in
        /// Initialize.
        /// </summary>
        private static Object syncLock = new object();

        private static TorritixSupportInitializer instance;
        private BackupInfoCache backupInfoCache;

        private Mailbox.MainMailBox mailbox;

        public delegate void InitializationEventHandler(object sender, InitializationEventArgs e);

        /// <summary>
        /// Private, so handlers can be attached only through RegisterInitializationEventHanler.
        /// </summary>
        private event InitializationEventHandler InitalizedEventHandlers;

        /// <summary>
        /// Set by InitProc on the worker thread and cleared by Finalize. Initialize reads it to
        /// decide whether to queue work.
        /// </summary>
        private bool isIntialized;

        private TorritixSupportInitializer()
        {
            isIntialized = false;
        }

        /// <summary>
        /// API to obtain the singleton object of TorritixSupportInitializer.
        /// </summary>
        /// <returns> the singleton object of TorritixSupportInitializer</returns>
        public static TorritixSupportInitializer GetInstance()
        {
            // Double-checked creation under syncLock; the inner check stops two racing threads
            // from both building one.
            if (instance == null)
            {
                lock (syncLock)
                {
                    if (instance == null)
                    {
                        instance = new TorritixSupportInitializer();
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// API to register the InitializationEventHanler. Please register the handler before the invoking of <c>Initialize</c>
        /// to avoid the missing of the notification of initialized state.
        /// </summary>
        /// <param name="handler">Instance of InitializationEventHanler.</param>
        public void RegisterInitializationEventHanler(InitializationEventHandler handler)
        {
            // The lock keeps concurrent registrations from losing a handler, because += on the
            // event is a read-modify-write.
            lock (syncLock)
            {
                InitalizedEventHandlers += handler;
            }
        }

        /// <summary>
        /// API to initialize the enabler component, it does the following work.
        /// 1. Create the thread to do the initialization process.
        /// 2. Invoke the InitProc. 
        /// </summary>
        public void Initialize()
        {
            // Returns as soon as the work item is queued, and does not wait for initialization.
            // Completion is reported only through the registered handlers.
            if (!isIntialized)
            {
                lock (syncLock)
                {
                    if (!isIntialized)
                    {
                        // A false result means InitProc will not run, so no notification follows
                        // and the flag stays false.
                        if (ThreadPool.QueueUserWorkItem(new WaitCallback(InitProc)))
                        {
                            LogWrapper.Logger.Info("Initialization thread have been invoked.");
                        }
                        else
                        {
                            LogWrapper.Logger.Fatal("Initialization thread haven't been invoked.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposethe initilizer object.
        /// </summary>
        public void Finalize()
        {
            // Disposes the mailbox that InitProc stored and clears the flag, so a later Initialize
            // queues InitProc again.
            LogWrapper.Logger.Info("Finalie the TorritixSupportInitizlizer: start to dispose the mailbox");
            // mailbox is assigned only by InitProc, so there is none to dispose before the
            // background work has run.
            mailbox?.Dispose();
            LogWrapper.Logger.Info("Finalie the TorritixSupportInitizlizer: finish to dispose the mailbox");
            // backupInfoCache is kept, so an InitProc run after this call skips the cache step and
            // does not send the BACKUPMANAGER notification again.
            isIntialized = false;
        }

        /// <summary>
        /// Runs the handlers on the calling thread, which is the thread-pool thread running
        /// InitProc. With no handlers attached, nothing happens.
        /// </summary>
        private void NotifyInitializationProcess(InitializedState stat)
        {
            InitializationEventArgs arg = new InitializationEventArgs(stat);
            if (InitalizedEventHandlers != null)
            {
                InitalizedEventHandlers(this, arg);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It sets the cache up once, notifies handlers on success,
        /// and marks the initializer done whatever the outcome.
        /// </summary>
        private void InitProc(object stateInfo)
        {
            mailbox = Mailbox.MainMailBox.GetInstance();

            // The cache step runs only the first time, because backupInfoCache is never reset
            // afterwards.
            if (this.backupInfoCache == null)
            {
                try
                {
                    backupInfoCache = BackupInfoCache.GetInstance();
                    backupInfoCache.Initialize();
                    
                    // A handler that throws during the notification lands in the catch below, and
                    // the success log line is skipped.
                    if (backupInfoCache != null && backupInfoCache.IsInitialized)
                    {
                        NotifyInitializationProcess(InitializedState.BACKUPMANAGER);
                        LogWrapper.Logger.Info("BackupInfoCache initialized");
                    }
                    else
                    {
                        LogWrapper.Logger.Info("BackupInfoCache failed to initialize");
                    }
                }
                catch (Exception e)
                {
                    // Failures are logged at Info level and swallowed; isIntialized is still set
                    // below.
                    LogWrapper.Logger.Info(string.Format("Exception occurred when initialize BackupInfoCache, reason : {0}", e.ToString()));
                }
            }
            
            // Set even when cache setup failed, so a later Initialize does not retry while this
            // flag stays true.
            isIntialized = true;
        }

        /// <summary>
        /// Merges every user's standard libraries into one entry per library name, summing sizes
        /// and file counts across users. If called before InitProc has set the cache, the access
        /// throws, the catch logs it and an empty list comes back.
        /// </summary>
        public List<UserLibraryInfo> GetAllUsersLibInfo()
        {
            List<UserLibraryInfo> libs = new List<UserLibraryInfo>();
            try
            {
                // Only WindowsLibrariesStandardCache is read here; the additional library caches
                // are not merged.
                foreach(UserProfileCache userProfileCache in backupInfoCache.WinUsersCache)
                {       
                    foreach (WinUserLibraryCache cache in userProfileCache.WindowsLibrariesStandardCache)
                    {
                        // Matching uses string.Equals, which is ordinal and case-sensitive, so
                        // Documents and documents become separate entries.
                        UserLibraryInfo info = libs.Find(
                            delegate (UserLibraryInfo x) { return x.Name.Equals(cache.LibarayName); });
                        if (info != null)
                        {
                            foreach (KeyValuePair<string, utilities.DirNode> location in cache.LocationsFolder)
                            {
                                // A location key already present is skipped, so a folder shared
                                // between users is counted once. For example, user A's Documents
                                // with 3 files and 300 in size plus user B's Documents with 2
                                // files and 100 give Count 5 and Size 400.
                                if (!info.LocationsFolder.ContainsKey(location.Key))
                                {
                                    // The key is added even when its node is null, but a null node
                                    // adds nothing to the totals.
                                    info.LocationsFolder.Add(location.Key, location.Value);
                                    DirNode nodeTmp = location.Value;
                                    if (nodeTmp != null)
                                    {
                                        info.Size += nodeTmp.GetAllFileSize();
                                        info.Filelist.AddRange(nodeTmp.GetAllFiles(false));                                        
                                        info.Count += nodeTmp.GetAllFiles(false).Count;
                                    }
                                }
                            }

                            // A merged library needs no new entry, so the loop moves on to the
                            // next library.
                            continue;
                        }

                        // The first user's LocationsFolder dictionary is copied, so keys added
                        // later for other users stay out of that user's cache.
                        info = new UserLibraryInfo
                        {
                            IsChecked = true,
                            Name = cache.LibarayName,
                            Size = 0,
                            Count = 0,
                            LocationsFolder = new Dictionary<string, DirNode>(cache.LocationsFolder),
                            Filelist = new List<string>(),
                        };

                        LogWrapper.Logger.Debug("WinUserLibraryCache for " + cache.LibarayName + " : ");
                        // Totals start at zero and grow from each non-null node. The file list
                        // gets the same files that are counted.
                        foreach (KeyValuePair<string, utilities.DirNode> location in cache.LocationsFolder)
                        {
                            DirNode nodeTmp = location.Value;
                            if (nodeTmp != null)
                            {
                                info.Size += nodeTmp.GetAllFileSize();
                                info.Count += nodeTmp.GetAllFiles(false).Count;
                                info.Filelist.AddRange(nodeTmp.GetAllFiles(false));

                                LogWrapper.Logger.Debug("location full path : " + location.Key);
                                LogWrapper.Logger.Debug("location URI : " + location.Value.Root);
                                LogWrapper.Logger.Debug("file size : " + info.Size);
                            }
                        }

                        // Appended only for the first user who has this library name; later users
                        // merge into this entry through the Find above.
                        libs.Add(info);
                    }
                }
            }
            catch (Exception e)
            {
                // Logs and returns whatever was collected before the failure, so the result can be
                // partial.
                LogWrapper.Logger.Fatal("GetAllUsersLibInfo failed to fetch library information for all users "+e.ToString());
            }

            return libs;
        }
    }

    /// <summary>
    /// The enum type to list the initialized states
    /// </summary>
    public enum InitializedState
    {
        /// <summary>
        /// MAILBOX takes the value 0 and BACKUPMANAGER the value 1.
        /// </summary>
        MAILBOX = 0,
        BACKUPMANAGER,
    };

    /// <summary>
    /// The class to encapsulate the state, which has been initialized.
    /// </summary>
    public class InitializationEventArgs
    {
        /// <summary>
        /// The state can be set only here, because the setter is private.
        /// </summary>
        public InitializationEventArgs(InitializedState state)
        {
            this.InitState = state;
        }

        /// <summary>
        /// It's the state which has been initialized.
        /// </summary>        
        public InitializedState InitState { private set; get; }
    }

    /// <summary>
    /// The user library info
    /// </summary>
    public class UserLibraryInfo
    {
        /// <summary>
        /// True if checked. False else.
        /// </summary>
        public Boolean IsChecked{ set; get; }

        /// <summary>
        /// user library name
        /// </summary>
        public String Name{set; get;}

        /// <summary>
        /// user library file counts
        /// </summary>
        public Int64 Count{set; get;}

        /// <summary>
        /// user library file size
        /// </summary>
        public Int64 Size{set; get;}

        /// <summary>
        /// user library file locations
        /// Key: location name
        /// Value: directory node
        /// </summary>
        public Dictionary<String, DirNode> LocationsFolder { set; get; }

        /// <summary>
        /// Libarary file path list
        /// </summary>
        public List<String> Filelist { set; get; }
    }

  
    /// <summary>
    /// SOSLoginSession class provides the APIs.
    /// </summary>
    public class SOSLoginSession : INotifyPropertyChanged
    {
        /// <summary>
        /// Lock for creating the singleton only; property reads and writes on the instance take no
        /// lock.
        /// </summary>
        private static object m_sync = new object();
        private static SOSLoginSession m_instance;

        /// <summary>
        /// API to obtain the singleton object of SOSLoginSession.
        /// </summary>
        /// <returns> the singleton object of SOSLoginSession</returns>
        public static SOSLoginSession Instance
        {
            // Double-checked creation under m_sync, with debug logging on every read of the
            // property.
            get
            {
                LogWrapper.Logger.Debug("SOSLoginSession.Instance enter");
                if (m_instance == null)
                {
                    lock (m_sync)
                    {
                        if (m_instance == null)
                        {
                            m_instance = new SOSLoginSession();
                        }
                    }
                }
                LogWrapper.Logger.Debug("SOSLoginSession.Instance leave");
                return m_instance;
            }
        }

        private bool successfulLogin;

        #region public properties

        /// <summary>
        /// To verify if the user is logged into SOS, required by the UI config.
        /// </summary>
        public bool SuccessfulLogin
        {
            get { return this.successfulLogin; }
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set
            {
                this.successfulLogin = value;
                this.OnPropertyChanged("SuccessfulLogin");
            }
        }

        /// <summary>
        /// Update SuccessfulLogin
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            // The null check covers the case with no subscribers, where invoking would throw.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// User SID
        /// </summary>
        public string LoggedUserSID { get; set; }

        /// <summary>
        /// User Name
        /// </summary>
        public Mailbox.WindowsUserSettings CurrentUser { get; set; }

        /// <summary>
        /// Login Date & Time
        /// </summary>
        public DateTime? LoginDateTime { get; set; }

        #endregion

        #region public methods


        /// <summary>
        /// Apply the user session 
        /// a. No value passing in: reset it to NOT-LOG-IN
        /// b. True passing in: set it to LOGGED-IN and record the login time
        /// </summary>
        public void SetUserSession(bool loggedIn = false)
        {
            // Only LoginDateTime and SuccessfulLogin are touched; LoggedUserSID and CurrentUser
            // keep their values.
            LogWrapper.Logger.Debug("SOSLoginSession.SetUserSession enter");

            // A logout keeps the previous login time, because LoginDateTime is written only when
            // loggedIn is true.
            if (loggedIn)
            {
                this.LoginDateTime = DateTime.Now;
            }
            SuccessfulLogin = loggedIn;

            LogWrapper.Logger.Debug("SOSLoginSession.SetUserSession leave");
        }

        #endregion

        /// <summary>
        /// Raised by OnPropertyChanged with the changed property's name, currently only
        /// SuccessfulLogin.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
