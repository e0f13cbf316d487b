/*
 * Backs up a list of files on a background worker and reports progress as
 * BackUpProgressChangedArgs. It runs in one of two modes. Archive mode hands the files to
 * ZipCompress, whose callbacks update the shared counters backedUpFileSize and failedBackupCnt,
 * and then writes a BackupManifest. In-place mode moves each file into a folder tree under a
 * destination. A second worker, started separately through RunBackConclusionWork, writes the
 * selection history XML and copies the restore application, icon, AUTORUN.inf and readme. One
 * lazily created instance serves all callers; handlers are added before a run and can be removed
 * only while their worker is idle.
 */
using TorritixExcaliburShareWinRE;
using SOSCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using utilities;

namespace QualaDor
{
    /// <summary>
    /// Job description passed from BackUpFile to Backup_DoWork as the worker argument.
    /// </summary>
    public class BackUpArgs
    {
        /// <summary>
        /// Files already de-duplicated and stripped of blocklisted entries by BackUpFile.
        /// </summary>
        public List<string> Backup_files { get; set; }
        /// <summary>
        /// Expected total bytes and the denominator of every percentage; a zero total makes the
        /// ratio infinite (then capped to 100) or NaN.
        /// </summary>
        public long Backupfiles_Size { get; set; }
        /// <summary>
        /// Archive path in archive mode, destination folder in in-place mode.
        /// </summary>
        public string Archive_file { get; set; }
        public string VolumeName { get; set; }
        public string TempVolumePath { get; set; }

        /// <summary>
        /// Selects the branch in Backup_DoWork: true moves files into a folder tree, false builds a
        /// zip archive.
        /// </summary>
        public bool IsInplaceBackup { get; set; }
    }

    public class BackUpProgressChangedArgs
    {
        public string LastBackupfile { get; set; }

        /// <summary>
        /// 0–100 for in-place moves; zip callbacks scale it by CompressProcessEndPointPercentage,
        /// so with the default 0.99 a finished item phase reports 99.
        /// </summary>
        public float ProgressPercentage { get; set; }

        public BACKUPSTATUS status { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Builds one DirNode per library location that exists and is not a reparse point (junction or
    /// symbolic link), keyed by path. A location that throws, including a duplicate path rejected
    /// by Dictionary.Add, is logged and skipped, so the first entry for a path wins.
    /// </summary>
    public class WinUserLibraryCache
    {
        public WinUserLibraryCache(Torritix.SARemediation.Profile.WindowsLibrary winlib)
        {
            LocationsFolder = new Dictionary<string, DirNode>();
            LibarayName = winlib.Name;
            foreach (Torritix.SARemediation.Profile.SaveLocation location in winlib.Locations)
            {
                try
                {
                    string dirName = location.URL;
                    if (Directory.Exists(dirName) && !(new DirectoryInfo(dirName).Attributes.HasFlag(FileAttributes.ReparsePoint)))
                    {
                        LocationsFolder.Add(dirName, new DirNode(dirName));
                    }
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Fatal("[WinUserLibraryCache.WinUserLibraryCache] encountered exception " + e.ToString());
                }
            }
        }
        public Dictionary<string, DirNode> LocationsFolder { get; private set; }
        public string LibarayName { get; private set; }
    }

    public class BackupManager
    {
        /// <summary>
        /// Guards singleton creation, the error policy, handler changes and worker starts.
        /// </summary>
        static object syncLock = new object();
        private static BackupManager instance;

        /// <summary>
        /// Selects earlier history files in the logs folder; Regex.IsMatch accepts a match anywhere
        /// in the name.
        /// </summary>
        private static readonly string HistoryXmlRegexString = "[0-9]-.*.xml";

        private BackgroundWorker backupWorker;
        /// <summary>
        /// Flags read by BackUpFile (OVERWRITEARCHIVE) and SaveErrorEventHandler (CANCELABLE,
        /// REPORTREASON); IGNORE by default.
        /// </summary>
        private BACKUPERRORPOLICY backupErrorPolicy;
        private string backupManifestFile;
        /// <summary>
        /// Backup_DoWork resets these run counters, and the zip callbacks on the worker thread
        /// accumulate them.
        /// </summary>
        private long backedUpFileSize;
        private long totoalBackupFilesSize;
        int failedBackupCnt;
        // default sleep timeout in mileseconds between two steps
        private int sleepTimeoutShort = 500;
        private int sleepTimeoutLong = 2000;

        /// <summary>
        /// Current run's list; SaveItemProgress maps the zip entry count onto it by position.
        /// </summary>
        private List<string> backupFiles = null;

        private BackgroundWorker backupConclusionWorker;

        //Current Backup progress in the archive building process is from 0% to _compressProcessPercentage
        //and Last copy action ends at CompressProcessLastCopyActionEndPointPercentage with 100% overall progress
        private float _compressProcessPercentage = DEFAULT_COMPRESS_END_POINT_PERCENTAGE;
        /// <summary>
        /// Share of the overall bar given to the per-item phase; the rest (up to 1.0) is left for
        /// the zip-building callback.
        /// </summary>
        const float DEFAULT_COMPRESS_END_POINT_PERCENTAGE = 0.99f;
        static readonly float DEFAULT_LAST_COPY_ACTION_END_POINT_PERCENTAGE = 1.0f;

        public float CompressProcessEndPointPercentage
        {
            get
            {
                return _compressProcessPercentage;
            }
            set
            {
                _compressProcessPercentage = value;
            }
        }

        /// <summary>
        /// Upper end point used only by BuildingZipByteProgressionCallBack to size the final
        /// zip-building slice.
        /// </summary>
        public float CompressProcessLastCopyActionEndPointPercentage { get; set; } = DEFAULT_LAST_COPY_ACTION_END_POINT_PERCENTAGE;
        public float ConclusionProcessBasePercentage { get; set; } = DEFAULT_LAST_COPY_ACTION_END_POINT_PERCENTAGE;

        /// <summary>
        /// Last per-item progress and its args object, stored by SaveItemProgress so the
        /// zip-building callback continues from that point; the args stay null until the first item
        /// report.
        /// </summary>
        float copyEndProgress;
        BackUpProgressChangedArgs copyEndArgs;
        /// <summary>
        /// Previous zip-building percent, used to drop repeated values.
        /// </summary>
        int lastZippedPercent;

        /// <summary>
        /// Assigned only on failure paths; nothing here clears it, so it keeps the last failure
        /// phase until a caller sets it.
        /// </summary>
        public string FailurePhase { get; set; }

        /// <summary>
        /// Passed to ManifestUtil.Serialize when the archive manifest is written.
        /// </summary>
        public bool OverwriteManifestFile { get; set; }

        private BackupManager()
        {
            LogWrapper.Logger.Debug("BackupManager() enter");

            // The manifest lives in the work folder, not next to the archive, so GetLastBackupInfo
            // can find it without knowing the destination.
            backupManifestFile = SOSUtils.GetWorkFolder() + SharedConstantsWinRE.BackupManifestFilePath;
            LogWrapper.Logger.Debug("BackupManager() after GetMountedDriveRoot DSP");

            backupErrorPolicy = BACKUPERRORPOLICY.IGNORE;
            OverwriteManifestFile = true;

            backupWorker = new BackgroundWorker();
            backupWorker.WorkerReportsProgress = true;
            backupWorker.WorkerSupportsCancellation = true;
            backupWorker.DoWork += new DoWorkEventHandler(Backup_DoWork);

            LogWrapper.Logger.Debug("BackupManager() before SOSLoginSession.Instance");

            // 1024 * 1024 * 1024 = 1,073,741,824 bytes, passed to ZipMultipleFiles as the output
            // segment size.
            MaxOutputSegmentSize = 1024 * 1024 * 1024;

            LogWrapper.Logger.Debug("BackupManager() before BackupInfoCache.GetInstance");

            LogWrapper.Logger.Debug("BackupManager() lever");

            backupConclusionWorker = new BackgroundWorker();
            backupConclusionWorker.WorkerReportsProgress = true;
            backupConclusionWorker.WorkerSupportsCancellation = true;
            backupConclusionWorker.DoWork += new DoWorkEventHandler(Backup_DoConclusionWork);
        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two racing threads from both constructing one.
        /// </summary>
        public static BackupManager GetInstance()
        {
            if (instance == null)
                lock (syncLock)
                { 
                    if (instance == null)
                        instance = new BackupManager();
                }
            return instance;
        }

        public void SetErrorPolicy(BACKUPERRORPOLICY policy)
        {
            lock(syncLock)
            {
                backupErrorPolicy = policy;
            }
        }

        public int MaxOutputSegmentSize { get; set; }

        /// <summary>
        /// Adding is allowed at any time; a null handler is ignored.
        /// </summary>
        public void RegisterProgressChangedCB(ProgressChangedEventHandler handler)
        {
            if(handler != null)
            {
                lock(syncLock)
                {
                    backupWorker.ProgressChanged += handler;
                }
            }
        }

        /// <summary>
        /// Removal happens only while the backup worker is idle; during a run the call does
        /// nothing, and the handler stays attached.
        /// </summary>
        public void UnregisterProgressChangedCB(ProgressChangedEventHandler handler)
        {
            if(!backupWorker.IsBusy)
            {
                if(handler != null)
                {
                    lock(syncLock)
                    {
                        backupWorker.ProgressChanged -= handler;
                    }
                }
            }
        }

        public void RegisterConclusionProgressChangedCB(ProgressChangedEventHandler handler)
        {
            if (handler != null)
            {
                lock (syncLock)
                {
                    backupConclusionWorker.ProgressChanged += handler;
                }
            }
        }
 
        public void UnregisterConclusionProgressChangedCB(ProgressChangedEventHandler handler)
        {
            if (!backupConclusionWorker.IsBusy)
            {
                if (handler != null)
                {
                    lock (syncLock)
                    {
                        backupConclusionWorker.ProgressChanged -= handler;
                    }
                }
            }
        }
 
        public void RegisterWorkerCompletedCB(RunWorkerCompletedEventHandler handler)
        {
            if(handler != null)
            {
                lock(syncLock)
                {
                    backupWorker.RunWorkerCompleted += handler;
                }
            }
        }

        public void UnregisterWorkerCompletedCB(RunWorkerCompletedEventHandler handler)
        {
            if(!backupWorker.IsBusy)
            {
                if(handler!= null)
                {
                    lock(syncLock)
                    {
                        backupWorker.RunWorkerCompleted -= handler;
                    }
                }
            }
        }
        public void RegisterConclusionWorkerCompletedCB(RunWorkerCompletedEventHandler handler)
        {
            if (handler != null)
            {
                lock (syncLock)
                {
                    backupConclusionWorker.RunWorkerCompleted += handler;
                }
            }
        }
 
        public void UnregisterConclusionWorkerCompletedCB(RunWorkerCompletedEventHandler handler)
        {
            if (!backupConclusionWorker.IsBusy)
            {
                if (handler != null)
                {
                    lock (syncLock)
                    {
                        backupConclusionWorker.RunWorkerCompleted -= handler;
                    }
                }
            }
        }

        /// <summary>
        /// True while either the backup worker or the conclusion worker is running.
        /// </summary>
        public bool IsBusy()
        {
            bool isBusy = false;
            if(backupWorker != null)
            {
                isBusy = backupWorker.IsBusy;
            }
            if (backupConclusionWorker != null)
            {
                if (!isBusy)
                {  
                    isBusy = backupConclusionWorker.IsBusy;
                }
            }
            return isBusy;
        }

        /// <summary>
        /// Only requests cancellation and returns at once; each worker stops at its next
        /// CancellationPending check.
        /// </summary>
        public void CancelWork()
        {
            if (backupWorker.IsBusy)
            {
                lock (syncLock)
                {
                    if (backupWorker != null && backupWorker.IsBusy)
                    {
                        backupWorker.CancelAsync();
                    }
                }
            }
            if (backupConclusionWorker.IsBusy)
            {
                lock (syncLock)
                {
                    if (backupConclusionWorker != null && backupConclusionWorker.IsBusy)
                    {
                        backupConclusionWorker.CancelAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Archive mode. If the archive's parent folder exists, it is deleted recursively with all
        /// its contents when OVERWRITEARCHIVE is set; otherwise the call returns DESTFILE_EXITS.
        /// The folder is then recreated, the worker starts and INPROCESS is returned; the outcome
        /// arrives only through progress and completion handlers. Example: "E:\Backup\data.zip"
        /// removes and recreates "E:\Backup".
        /// </summary>
        public BACKUPSTATUS BackUpFile(string backup_archive, string volumeName, List<string> backup_files,
            long backupfiles_Size, List<string> blocklist = null)
        {
            if (backupWorker.IsBusy)
            {
                FailurePhase = BackupFailedPhase.INITIATING;
                return BACKUPSTATUS.BUSY;
            }
            try
            {
                // For a root path such as "E:\" this is null, so CreateDirectory throws, and the
                // catch returns FAILED.
                string parent = Path.GetDirectoryName(backup_archive);
                if (Directory.Exists(parent))
                {
                    if (backupErrorPolicy.HasFlag(BACKUPERRORPOLICY.OVERWRITEARCHIVE))
                    {
                        Directory.Delete(parent, true);
                    }
                    else
                    {
                        FailurePhase = BackupFailedPhase.INITIATING;
                        return BACKUPSTATUS.DESTFILE_EXITS;
                    }
                }

                Directory.CreateDirectory(parent);
            }
            catch (Exception except)
            {
                FailurePhase = BackupFailedPhase.INITIATING;
                LogWrapper.Logger.Fatal("[BackupManager.BackUpFile] failed to delete archive folder " + backup_archive + " : " + except.ToString());
                return BACKUPSTATUS.FAILED;
            }
            lock(syncLock)
            {
                // Distinct and Except use ordinal, case-sensitive string equality, so paths that
                // differ only in case are both kept or both missed by the blocklist.
                List<string> savingFilesList = backup_files.Distinct().ToList();
                if(blocklist != null)
                {
                    savingFilesList = savingFilesList.Except(blocklist).ToList();
                }
                BackUpArgs arg = new BackUpArgs()
                    { Archive_file = backup_archive, Backup_files = savingFilesList, 
                        Backupfiles_Size = backupfiles_Size, VolumeName = volumeName ,IsInplaceBackup = false };

                backupWorker.RunWorkerAsync(arg);
                return BACKUPSTATUS.INPROCESS;
            }
        }

        /// <summary>
        /// In-place mode: the destination is neither checked nor created here; Backup_DoWork
        /// creates each file's target folder as it goes.
        /// </summary>
        public BACKUPSTATUS BackUpFile(string destfolder, List<string> backup_files,
            long backupfiles_Size, List<string> blocklist = null)
        {
            if (backupWorker.IsBusy)
            {
                FailurePhase = BackupFailedPhase.FILE_COPYING;
                return BACKUPSTATUS.BUSY;
            }
            lock (syncLock)
            {
                List<string> savingFilesList = backup_files.Distinct().ToList();
                if (blocklist != null)
                {
                    savingFilesList = savingFilesList.Except(blocklist).ToList();
                }
                BackUpArgs arg = new BackUpArgs()
                {
                    Archive_file = destfolder,
                    Backup_files = savingFilesList,
                    Backupfiles_Size = backupfiles_Size,
                    VolumeName = string.Empty,
                    IsInplaceBackup = true
                };

                backupWorker.RunWorkerAsync(arg);
                return BACKUPSTATUS.INPROCESS;
            }
        }

        /// <summary>
        /// There is no busy check; BackgroundWorker.RunWorkerAsync throws InvalidOperationException
        /// if the conclusion worker is still running.
        /// </summary>
        public void RunBackConclusionWork(BackupConclusionArgs args)
        {
            lock (syncLock)
            {
                backupConclusionWorker.RunWorkerAsync(args);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It resets the run counters first, because the zip callbacks
        /// accumulate into them during ZipMultipleFiles.
        /// </summary>
        private void Backup_DoWork(object sender, DoWorkEventArgs e)
        {
            BackUpArgs arg = (BackUpArgs)e.Argument;

            string backupfile = arg.Archive_file;
            backupFiles = arg.Backup_files;
            totoalBackupFilesSize = arg.Backupfiles_Size;
            backedUpFileSize = 0;
            failedBackupCnt = 0;
            lastZippedPercent = 0;

            if (!arg.IsInplaceBackup)
            {
                try
                {
                    // Progress comes only from the four callbacks: SaveItemProgress and
                    // SaveBytesProgress cover the per-item phase, SaveErrorEventHandler handles
                    // item errors, and the last callback covers the final zip-building phase.
                    new ZipCompress().ZipMultipleFiles(backupfile, backupFiles, MaxOutputSegmentSize,
                        SaveItemProgress, SaveBytesProgress, SaveErrorEventHandler, BuildingZipByteProgressionCallBack);

                    // Cancellation seen after the zip call returns still lets the manifest below
                    // be written.
                    if (backupWorker.CancellationPending)
                    {
                        e.Cancel = true;
                    }

                    // The file count excludes failed items; for example, 10 files with 2 item
                    // errors record 8 and 2. The en-US culture fixes the "tt" AM/PM marker
                    // whatever the system culture.
                    ManifestUtil.Serialize(new BackupManifest
                    {
                        BackupName = backupfile,
                        VolumeName = arg.VolumeName,
                        CreateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss tt", new CultureInfo("en-US")),
                        BackupFilesSize = arg.Backupfiles_Size,
                        BackupFilesCnt = arg.Backup_files.Count - failedBackupCnt,
                        FailedBackupFilesCnt = failedBackupCnt
                    }, backupManifestFile, OverwriteManifestFile);

                    LogWrapper.Logger.Info("create latest backup status xml @ " + backupManifestFile);
                }
                catch (Exception except)
                {
                    BackUpProgressChangedArgs eventArgs = new BackUpProgressChangedArgs();

                    if (backupWorker.CancellationPending)
                    {
                        eventArgs.status = BACKUPSTATUS.CANCELLED;
                        e.Cancel = true;
                    }
                    else
                    {
                        this.FailurePhase = BackupFailedPhase.COMPRESSING;

                        // A -2 result from HandleIOException is reported as NOTENOUGHSPACE; every
                        // other failure is reported as FAILED.
                        if (Utils.HandleIOException(except) == -2)
                        {
                            eventArgs.status = BACKUPSTATUS.NOTENOUGHSPACE;
                        }
                        else
                        {
                            eventArgs.status = BACKUPSTATUS.FAILED;
                        }
                        eventArgs.Message = except.ToString();
                        eventArgs.ProgressPercentage = 100;
                        // The failure is sent as a 100% report, then the worker waits
                        // sleepTimeoutLong before it completes.
                        backupWorker.ReportProgress(100, eventArgs);
                        Thread.Sleep(sleepTimeoutLong);
                    }
                    LogWrapper.Logger.Fatal("Backup failed " + except.ToString());
                }
            }
            else
            {
                try
                {
                    string newfile;
                    string newdirectoryPath;
                    bool isFileExist = false;
                    BackUpProgressChangedArgs eventArgs = new BackUpProgressChangedArgs();
                    float progressvalue = 0;

                    foreach (string file in backupFiles)
                    {
                        if (backupWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            break;
                        }
                        isFileExist = File.Exists(file);

                        // Splits at the volume separator and keeps the drive letter in the target
                        // path, except for paths under a top-level Users folder. Examples:
                        // "D:\Data\a.txt" becomes dest\D\Data\a.txt, "C:\Users\x\a.txt" becomes
                        // dest\Users\x\a.txt, and "C:\a.txt" becomes dest\C\a.txt. A path without
                        // ':' has no strarr[1]; the resulting exception ends the whole loop in the
                        // catch.
                        string[] strarr = file.Split(Path.VolumeSeparatorChar);
                        string driver = string.Empty;
                        string other = strarr[1];
                        if (other.Contains(Path.DirectorySeparatorChar))
                        {
                            if (!string.Equals(other.Split(Path.DirectorySeparatorChar)?[1], "Users", StringComparison.OrdinalIgnoreCase))
                            {
                                driver = strarr[0];
                            }
                        }
                        // Path.Combine skips the empty drive segment, and TrimStart keeps 'other'
                        // from being rooted, which would make Combine discard the destination.
                        newfile = Path.Combine(arg.Archive_file.TrimEnd(Path.DirectorySeparatorChar),
                                driver, other.TrimStart(Path.DirectorySeparatorChar));
                        newdirectoryPath = Path.GetDirectoryName(newfile);

                        if (!Directory.Exists(newdirectoryPath))
                        {
                            FileUtils.CreateDirQuietly(newdirectoryPath, false);
                        }

                        // Missing source files are skipped without a report and are not counted as
                        // failures.
                        if (isFileExist)
                        {
                            bool ret = FileUtils.MoveFile(file, newfile);
                            eventArgs.LastBackupfile = file;
                            // A false result from MoveFile leaves the counters unchanged and sends
                            // no report.
                            if(ret)
                            {
                                backedUpFileSize += FileUtils.GetFileLength(newfile);
                                eventArgs.status = BACKUPSTATUS.FILEADDED;
                                // Example: 50 MB moved of 200 MB gives 25; the cap guards against
                                // a total that was smaller than the real sizes.
                                progressvalue = backedUpFileSize * 100.0f / totoalBackupFilesSize;
                                if (progressvalue > 100)
                                    progressvalue = 100;
                                eventArgs.ProgressPercentage = progressvalue;
                                backupWorker.ReportProgress((int)progressvalue, eventArgs);
                                Thread.Sleep(25);
                            }
                        }
                    }
                }
                catch (Exception except)
                {
                    // Any exception ends the remaining moves; if cancellation is not pending, it
                    // is reported once as FAILED at 100%.
                    BackUpProgressChangedArgs eventArgs = new BackUpProgressChangedArgs();
                    if (backupWorker.CancellationPending)
                    {
                        e.Cancel = true;
                    }
                    else
                    {
                        this.FailurePhase = BackupFailedPhase.COMPRESSING;

                        eventArgs.status = BACKUPSTATUS.FAILED;
                        eventArgs.Message = except.ToString();
                        eventArgs.ProgressPercentage = 100;
                        backupWorker.ReportProgress(100, eventArgs);
                        Thread.Sleep(sleepTimeoutShort);
                    }
                    LogWrapper.Logger.Error("Backup selected file to local failed : " + except.ToString());
                }
            }
        }

        /// <summary>
        /// Records the run's history, then, unless the run failed or ran out of space, reports the
        /// result and copies the restore files. The history is written even for a cancelled result,
        /// because e.Cancel alone does not stop this method.
        /// </summary>
        private void Backup_DoConclusionWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                BackupConclusionArgs conclusionargs = (BackupConclusionArgs)e.Argument;
                if (conclusionargs.BackupResult == BACKUPSTATUS.CANCELLED)
                {
                    e.Cancel = true;
                }
                else
                {
                    if (backupConclusionWorker.CancellationPending)
                    {
                        e.Cancel = true;
                    }
                }
                BackupSelectionHistory historyObject = new BackupSelectionHistory();
                historyObject.CreateDate = conclusionargs.LastCreateDate;
                // Example: 5000 total minus 1000 failed gives "4000 bytes".
                historyObject.BackedUpFilesSize = string.Format("{0} bytes", conclusionargs.BackFileSize- conclusionargs.FailedBackupTotalSize);
                historyObject.BackedUpFilesCnt = conclusionargs.FileCount;
                historyObject.BackedupFiles = conclusionargs.BackupFiles;
                historyObject.FailedBackupFilesCnt = conclusionargs.FailedCount;
                historyObject.UserSelected = conclusionargs.UserSelectedFiles;
                historyObject.FailedFiles = conclusionargs.FailedFiles;
                historyObject.BackedupDriverType = conclusionargs.DriverType;
                historyObject.BackedupDriverInfo = conclusionargs.DriverInfo;
                historyObject.DestinationFolder = conclusionargs.DestinationFolder;
                // Counts the parts of the split archive named in the args.
                historyObject.CompressedPackagesCount = GetSpannedArchiveCount(conclusionargs.BackedupArchiveName);
                // One copy goes next to the backup as BackupHistory.xml, and a rotated copy goes
                // to the work folder's logs.
                historyObject.ToXml(Path.Combine(conclusionargs.DestinationFolder, "BackupHistory.xml"));
                updateHistoryXMLInSOS(historyObject);
                // A CANCELLED result still reaches this block; the status reported here depends
                // only on the conclusion worker's own CancellationPending.
                if (conclusionargs.BackupResult != BACKUPSTATUS.FAILED
                    && conclusionargs.BackupResult != BACKUPSTATUS.NOTENOUGHSPACE)
                {
                    BackUpConclusionProgressChangedArgs conclusioneventArgs = new BackUpConclusionProgressChangedArgs();
                    conclusioneventArgs.eventType = BackupConclusionEventType.SetBackupResult;
                    if (backupConclusionWorker.CancellationPending)
                    {
                        conclusioneventArgs.BackupResult = BACKUPSTATUS.CANCELLED;
                        e.Cancel = true;
                    }
                    else
                    {
                        conclusioneventArgs.BackupResult = BACKUPSTATUS.SUCCESS;
                    }
                    // Progress runs 10 here, then 20 to 80 inside copyFilesWhenSuccess, then 100
                    // below.
                    backupConclusionWorker.ReportProgress(10, conclusioneventArgs);
                    Thread.Sleep(sleepTimeoutShort);
                    string sourceFolder = SOSUtils.GetBaseFolder();
                    if (backupConclusionWorker.CancellationPending)
                    {
                        conclusioneventArgs.BackupResult = BACKUPSTATUS.CANCELLED;
                        e.Cancel = true;
                    }
                    // Runs even when cancellation was just detected; e.Cancel only affects the
                    // completion event.
                    copyFilesWhenSuccess(sourceFolder, conclusionargs.DestinationFolder, conclusionargs.LogicalDriver);
                    conclusioneventArgs.eventType = BackupConclusionEventType.ReportProgress;
                    // The caller's format strings must have a {0} placeholder; they are filled
                    // with 100 and a zero TimeSpan.
                    conclusioneventArgs.ConmpletePercentText = string.Format(conclusionargs.CompleteFormat, 100);
                    conclusioneventArgs.TimeLeftText = string.Format(conclusionargs.RemainingTimeFormat, TimeSpan.FromSeconds(0));
                    if (backupConclusionWorker.CancellationPending)
                    {
                        conclusioneventArgs.BackupResult = BACKUPSTATUS.CANCELLED;
                        e.Cancel = true;
                    }
                    backupConclusionWorker.ReportProgress(100, conclusioneventArgs);
                    Thread.Sleep(sleepTimeoutLong);
                }
            }
            catch (Exception except)
            {
                this.FailurePhase = BackupFailedPhase.ARCHIVING;
                LogWrapper.Logger.Fatal("BackupCompletedEventHandler failed with " + except.ToString());
            }
        }

        /// <summary>
        /// Copies the restore application and its lib folder into destFolder, and the icon and
        /// AUTORUN.inf to the logicalDriver root, reporting 20 to 80 with one shared args object.
        /// Every step sits in one try, so the first failure skips the rest, but the 80% report
        /// below still runs.
        /// </summary>
        void copyFilesWhenSuccess(string srcFolder, string destFolder, string logicalDriver)
        {
            LogWrapper.Logger.Info("copyFilesWhenSuccess start");
            BackUpConclusionProgressChangedArgs conclusionargs = new BackUpConclusionProgressChangedArgs();
            conclusionargs.eventType = BackupConclusionEventType.ReportProgress;

            try
            {
                string srcAppFolder;
                string destAppFolder;
                // copy File_Restore.exe
                srcAppFolder = srcFolder + SharedConstantsWinRE.APPS_BIN_PATH + "\\File_Restore.exe";
                destAppFolder = Path.Combine(destFolder, "File_Restore.exe");
                FileUtils.CopyFile(srcAppFolder, destAppFolder, true, true);
                LogWrapper.Logger.Info("copied File_Restore.exe");
                backupConclusionWorker.ReportProgress(20, conclusionargs);
                Thread.Sleep(sleepTimeoutShort);

                // copy File_Restore.exe.config
                srcAppFolder = srcFolder + SharedConstantsWinRE.APPS_BIN_PATH + "\\File_Restore.exe.config";
                destAppFolder = Path.Combine(destFolder, "File_Restore.exe.config");
                FileUtils.CopyFile(srcAppFolder, destAppFolder, true, true);
                LogWrapper.Logger.Info("copied File_Restore.exe.config");
                backupConclusionWorker.ReportProgress(30, conclusionargs);
                Thread.Sleep(sleepTimeoutShort);

                // copy library for File_Restore.exe
                srcAppFolder = srcFolder + SharedConstantsWinRE.APPS_BIN_PATH + "\\lib";
                destAppFolder = Path.Combine(destFolder, "lib");
                FileUtils.CopyDirectory(srcAppFolder, destAppFolder, null);
                LogWrapper.Logger.Info("copied libraries for File_Restore.exe");
                backupConclusionWorker.ReportProgress(40, conclusionargs);
                Thread.Sleep(sleepTimeoutShort);

                // copy .ico and AUTORUN.inf
                string icosrcAppFolder;
                string InfosrcAppFolder;
                string icoDestFile = string.Empty;
                // The first branch uses a different icon source and keeps its own file name on the
                // drive only in UEFI boot mode; otherwise the icon is always written as SAOS.ico.
                if (Utils.IsAlienware())
                {
                    icosrcAppFolder = srcFolder + "apps\\bin\\Images\\SAOSAlienware.ico";
                    if (SOSUtils.SOSBootMode == SOSBootMode.UEFI)
                    {
                        icoDestFile = Path.Combine(logicalDriver, "SAOSAlienware.ico");
                    }
                    else
                    {
                        icoDestFile = Path.Combine(logicalDriver, "SAOS.ico");
                    }
                }
                else
                {
                    icosrcAppFolder = srcFolder + "apps\\bin\\Images\\SAOS.ico";
                    icoDestFile = Path.Combine(logicalDriver, "SAOS.ico");
                }
                backupConclusionWorker.ReportProgress(50, conclusionargs);
                Thread.Sleep(sleepTimeoutShort);

                InfosrcAppFolder = srcFolder + "apps\\bin\\Images\\AUTORUN.inf";

                string infDestFile = Path.Combine(logicalDriver, "AUTORUN.inf");

                // Icon and AUTORUN.inf are copied only if their source exists; a missing source is
                // skipped silently.
                if (!string.IsNullOrEmpty(icosrcAppFolder) && File.Exists(icosrcAppFolder))
                {
                    FileUtils.CopyFile(icosrcAppFolder, icoDestFile, true, true);
                }

                backupConclusionWorker.ReportProgress(60, conclusionargs);
                Thread.Sleep(sleepTimeoutShort);

                if (!string.IsNullOrEmpty(InfosrcAppFolder) && File.Exists(InfosrcAppFolder))
                {
                    FileUtils.CopyFile(InfosrcAppFolder, infDestFile, true, true);
                }

                backupConclusionWorker.ReportProgress(70, conclusionargs);
                Thread.Sleep(sleepTimeoutShort);

                // A readme failure is only logged; it neither throws nor sets FailurePhase.
                if(!CopyReadme.CopyReadmeFile(Path.Combine(destFolder, "readme.html")))
                {
                    LogWrapper.Logger.Fatal("Failed to copy readme file for backup function!");
                }

                LogWrapper.Logger.Info("copyFiles README");
            }
            catch (Exception except)
            {
                this.FailurePhase = BackupFailedPhase.RESTORE_APPLET_COPYING;
                LogWrapper.Logger.Fatal("copyFilesWhenSuccess exception " + except.ToString());
            }

            backupConclusionWorker.ReportProgress(80, conclusionargs);
            Thread.Sleep(sleepTimeoutShort);

            LogWrapper.Logger.Info("copyFilesWhenSuccess end");
        }

        /// <summary>
        /// ZipCompress calls this for an item that fails and acts on the returned action, Skip by
        /// default. Every call with a name and an exception adds to failedBackupCnt under any
        /// policy. CANCELABLE takes precedence and returns Throw with a CANCELLED report.
        /// REPORTREASON counts the failed item's size as processed so the bar still reaches its end
        /// point; for example, 150 of 200 bytes gives 75 × 0.99 = 74.25, reported as 74.
        /// </summary>
        public ZipItemErrorAction SaveErrorEventHandler(string itemName, long itemSize, Exception itemException)
        {
            ZipItemErrorAction action = ZipItemErrorAction.Skip;
            if (!string.IsNullOrEmpty(itemName) && itemException != null)
            {
                LogWrapper.Logger.Fatal(string.Format("Error saving {0} exception {1}", itemName, itemException.ToString()));

                failedBackupCnt++;

                BackUpProgressChangedArgs eventArgs = new BackUpProgressChangedArgs();

                if (backupErrorPolicy.HasFlag(BACKUPERRORPOLICY.CANCELABLE))
                {
                    action = ZipItemErrorAction.Throw;
                    eventArgs.status = BACKUPSTATUS.CANCELLED;
                    eventArgs.LastBackupfile = itemName;
                    eventArgs.Message = itemException.ToString();
                    eventArgs.ProgressPercentage = 0;
                    backupWorker.ReportProgress(0, eventArgs);
                    Thread.Sleep(sleepTimeoutLong);
                }
                else if (backupErrorPolicy.HasFlag(BACKUPERRORPOLICY.REPORTREASON))
                {
                    this.FailurePhase = BackupFailedPhase.COMPRESSING;
                    eventArgs.status = BACKUPSTATUS.EXCEPTION;
                    eventArgs.LastBackupfile = itemName;
                    eventArgs.Message = itemException.ToString();
                    backedUpFileSize += itemSize;
                    float progressvalue = backedUpFileSize * 100.0f / totoalBackupFilesSize;
                    if (progressvalue > 100)
                        progressvalue = 100;

                    progressvalue *= _compressProcessPercentage;
                    
                    eventArgs.ProgressPercentage = progressvalue;
                    backupWorker.ReportProgress((int)(progressvalue), eventArgs);
                }
            }
            return action;
        }

        /// <summary>
        /// Called before each entry is saved (itemHasSaved false, entriesSaved = index of that
        /// entry) and after it is saved (entriesSaved = count done). The file name shown comes from
        /// backupFiles by position, so the zip entries must follow the list's order.
        /// </summary>
        public void SaveItemProgress(string itemName, long itemSize, bool itemHasSaved, int entriesSaved)
        {
            if (!string.IsNullOrEmpty(itemName))
            {
                BackUpProgressChangedArgs eventArgs = new BackUpProgressChangedArgs();
                float progressvalue = 0;
                if (itemHasSaved)
                {
                    LogWrapper.Logger.Info(string.Format("zip entry {0} saved successfully", itemName));
                    eventArgs.status = BACKUPSTATUS.FILEADDED;
                    backedUpFileSize += itemSize;
                    if (entriesSaved != 0 && entriesSaved <= backupFiles.Count)
                    {
                        eventArgs.LastBackupfile = backupFiles[entriesSaved - 1];
                    }
                }
                else
                {
                    LogWrapper.Logger.Info(string.Format("Begin to save zip entry {0}", itemName));
                    eventArgs.LastBackupfile = backupFiles[entriesSaved];
                }

                progressvalue = backedUpFileSize * 100.0f / totoalBackupFilesSize;
                if (progressvalue > 100)
                    progressvalue = 100;

                progressvalue *= _compressProcessPercentage;

                eventArgs.ProgressPercentage = progressvalue;

                // Kept for BuildingZipByteProgressionCallBack, which adds its slice on top of this
                // value and reuses this args object.
                copyEndProgress = eventArgs.ProgressPercentage;

                copyEndArgs = eventArgs;

                backupWorker.ReportProgress((int)(progressvalue), eventArgs);
            }
        }

        /// <summary>
        /// Reports the final zip-building phase. On cancellation it only marks the stored args as
        /// CANCELLED and sends no report. Example: from copyEndProgress 99, a zippedPercent of 50
        /// gives 99.5, reported as 99.
        /// </summary>
        public void BuildingZipByteProgressionCallBack(int zippedPercent)
        {
            if (backupWorker.CancellationPending)
            {
                copyEndArgs.status = BACKUPSTATUS.CANCELLED;
                return;
            }
            else if (lastZippedPercent == zippedPercent)
            {
                // The same value, ignore to avoid too much updating to UI
                return;
            }

            lastZippedPercent = zippedPercent;

            // Adds the zip-building phase on top of the last item progress. Defaults give a factor
            // of 1.0 - 0.99 = 0.01, so from 99% a zippedPercent of 100 reports 100%; changing
            // either end point changes this slope and its sign.
            float progressPercentage = copyEndProgress + zippedPercent * (CompressProcessLastCopyActionEndPointPercentage - CompressProcessEndPointPercentage);

            copyEndArgs.status = BACKUPSTATUS.INPROCESS;
            copyEndArgs.ProgressPercentage = progressPercentage;
            backupWorker.ReportProgress((int)(progressPercentage), copyEndArgs);
        }

        /// <summary>
        /// Returns true to ask ZipCompress to stop saving. That happens on cancellation or when the
        /// root of the archive path no longer exists, for example a removed drive. In both cases
        /// the report carries 0%. Otherwise, with 100 bytes done, 50 in progress and a total of
        /// 300, the value is 50 × 0.99 = 49.5, reported as 49.
        /// </summary>
        public bool SaveBytesProgress(string zipFilePath, string itemName, long processedSize)
        {
            bool cancelsave = false;
            if (!string.IsNullOrEmpty(itemName))
            {
                BackUpProgressChangedArgs eventArgs = new BackUpProgressChangedArgs();
                float progressvalue = 0;
                if (backupWorker.CancellationPending)
                {
                    LogWrapper.Logger.Info("Backup was cancelled, the last backup file is " + itemName);
                    eventArgs.LastBackupfile = itemName;
                    eventArgs.status = BACKUPSTATUS.CANCELLED;
                    cancelsave = true;
                }
                else if(!System.IO.Directory.Exists(System.IO.Path.GetPathRoot(zipFilePath)))
                {
                    LogWrapper.Logger.Fatal("Backup was abort as cannot detect the backup media: "+ System.IO.Path.GetPathRoot(zipFilePath) + "!");
                    eventArgs.LastBackupfile = itemName;
                    this.FailurePhase = BackupFailedPhase.ARCHIVING;
                    eventArgs.status = BACKUPSTATUS.FAILED;
                    cancelsave = true;
                }
                else
                {
                    progressvalue = (backedUpFileSize + processedSize) * 100.0f / totoalBackupFilesSize;
                }
                if (progressvalue > 100)
                    progressvalue = 100;
                progressvalue *= _compressProcessPercentage;
                eventArgs.ProgressPercentage = progressvalue;
                backupWorker.ReportProgress((int)(progressvalue), eventArgs);
            }
            return cancelsave;
        }

        /// <summary>
        /// Returns null when no archive-mode run has written the manifest yet.
        /// </summary>
        public BackupManifest GetLastBackupInfo()
        {
            if (File.Exists(backupManifestFile))
            {
                return ManifestUtil.Deserialize<BackupManifest>(backupManifestFile);
            }
            return null;
        }

        public long GetSpannedArchiveCount(string splitZipArchiveName)
        {
            ZipCompress compress = new ZipCompress();
            return compress.GetSplitZipPartsCount(splitZipArchiveName);
        }

        /// <summary>
        /// Keeps a short history in the work folder's logs. With 3 or more matching files, the one
        /// with the oldest LastWriteTime is deleted before the new file is written, so 3 files stay
        /// 3. Only one file is removed per call, so a larger backlog shrinks by one each time. The
        /// new file is named from CreateDate and is included in later rotation only if that name
        /// matches HistoryXmlRegexString.
        /// </summary>
        private void updateHistoryXMLInSOS(BackupSelectionHistory historyObject)
        {
            try
            {
                // The trailing separator makes GetDirectoryName return the logs folder itself.
                string historyPath = Path.Combine(SOSUtils.GetWorkFolder(), "logs\\");

                DirectoryInfo logfolder = new DirectoryInfo(Path.GetDirectoryName(historyPath));
                Regex reg = new Regex(HistoryXmlRegexString);
                var history = from path in logfolder.GetFiles("*.xml")
                              where reg.IsMatch(path.Name)
                              orderby path.LastWriteTime
                              select path;
                var historyFiles = history.ToList();
                if (historyFiles.Count >= 3)
                {
                    historyFiles.First().Delete();
                }

                historyObject.ToXml(Path.Combine(historyPath, historyObject.CreateDate + ".xml"));
            }
            catch(Exception e)
            {
                this.FailurePhase = BackupFailedPhase.HISTORY_UPDATING;
                LogWrapper.Logger.Fatal("[BackupExecutionPage.updateHistoryXMLInSOS] Failed to generate history manifest in Torritix support partition " + e.ToString());
            }
        }
    }
}
