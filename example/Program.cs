// Drives the library as its caller, the recovery UI, does: starts the enabler, lists the users'
// libraries and a few device facts, zips every library file into the archive given, concludes
// the backup into the archive's folder and reads back what was written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QualaDor;

static class Program
{
    /// <summary>
    /// Exit code 2 is for bad usage and 1 for a backup that did not start; failures reported during
    /// the backup only reach the conclusion arguments and still end with 0.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Example.exe <archive path, e.g. /tmp/backup1/backup.zip>");
            return 2;
        }
        // The archive's parent folder is both the conclusion's destination and the folder named
        // when the archive is refused as existing.
        string archive = Path.GetFullPath(args[0]);
        string folder = Path.GetDirectoryName(archive);

        TorritixSupportInitializer initializer = TorritixSupportInitializer.GetInstance();
        ManualResetEvent initialized = new ManualResetEvent(false);
        // Registered before Initialize so a state raised during that call still reaches the
        // handler; other states are ignored and only BACKUPMANAGER releases the wait.
        initializer.RegisterInitializationEventHanler((sender, e) =>
        {
            if (e.InitState == InitializedState.BACKUPMANAGER)
            {
                initialized.Set();
            }
        });
        initializer.Initialize();
        // No timeout: if BACKUPMANAGER is never raised, Main blocks here forever.
        initialized.WaitOne();

        List<UserLibraryInfo> libraries = initializer.GetAllUsersLibInfo();
        foreach (UserLibraryInfo library in libraries)
        {
            Console.WriteLine("library {0}: {1} files, {2} bytes", library.Name, library.Count, library.Size);
        }
        Console.WriteLine("service tag {0}, BIOS {1}, locale {2}, time zone {3}, warranty until {4:yyyy-MM-dd}",
            TorritixSupportFactoryUtils.ServiceTag, TorritixSupportFactoryUtils.BIOSVersion, TorritixSupportFactoryUtils.Locale,
            TorritixSupportFactoryUtils.TimeZone?.Id, TorritixSupportFactoryUtils.WarrantyEndDateInMailBox);

        // The files of all libraries are flattened into one list, and their summed sizes are the
        // total handed to BackUpFile.
        List<string> files = libraries.SelectMany(library => library.Filelist).ToList();
        long size = libraries.Sum(library => library.Size);
        BackupManager manager = BackupManager.GetInstance();
        // Written from the progress callback and read only after the completed callback sets
        // finished; the last FAILED or NOTENOUGHSPACE report wins, and SUCCESS stays when neither
        // arrives.
        BACKUPSTATUS result = BACKUPSTATUS.SUCCESS;
        ManualResetEvent finished = new ManualResetEvent(false);
        manager.RegisterProgressChangedCB((sender, e) =>
        {
            // The cast throws InvalidCastException if a progress event carries any other UserState
            // type.
            BackUpProgressChangedArgs progress = (BackUpProgressChangedArgs)e.UserState;
            Console.WriteLine("backup {0,3}% {1} {2}", e.ProgressPercentage, progress.status, progress.LastBackupfile);
            if (progress.status == BACKUPSTATUS.FAILED || progress.status == BACKUPSTATUS.NOTENOUGHSPACE)
            {
                result = progress.status;
            }
        });
        manager.RegisterWorkerCompletedCB((sender, e) => finished.Set());
        BACKUPSTATUS status = manager.BackUpFile(archive, "Backup", files, size);
        // Only INPROCESS means the backup runs and the completed callback will come; any other
        // status is final and waiting would hang.
        if (status != BACKUPSTATUS.INPROCESS)
        {
            Console.Error.WriteLine("backup not started: {0}{1}", status,
                status == BACKUPSTATUS.DESTFILE_EXITS ? " (the archive's folder " + folder + " already exists)" : "");
            return 1;
        }
        finished.WaitOne();

        // Read before the conclusion so its backed-up and failed counts feed the conclusion
        // arguments.
        BackupManifest manifest = manager.GetLastBackupInfo();
        // The same event is reused for the conclusion; without the reset it is still set and the
        // next WaitOne would return at once.
        finished.Reset();
        manager.RegisterConclusionProgressChangedCB((sender, e) => Console.WriteLine("conclusion {0,3}%", e.ProgressPercentage));
        manager.RegisterConclusionWorkerCompletedCB((sender, e) => finished.Set());
        manager.RunBackConclusionWork(new BackupConclusionArgs
        {
            LastCreateDate = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"),
            BackFileSize = size,
            FileCount = (int)manifest.BackupFilesCnt,
            FailedCount = (int)manifest.FailedBackupFilesCnt,
            BackupFiles = files,
            UserSelectedFiles = files,
            FailedFiles = new List<FailedFiles>(),
            DestinationFolder = folder,
            LogicalDriver = folder,
            BackupResult = result,
            CompleteFormat = "{0}%",
            RemainingTimeFormat = "{0}",
            BackedupArchiveName = archive,
        });
        finished.WaitOne();

        // Read again after the conclusion so the printed summary reflects what was finally
        // written.
        manifest = manager.GetLastBackupInfo();
        Console.WriteLine("last backup: {0} on {1} at {2}: {3} files backed up, {4} failed, {5} bytes, {6} part(s)",
            manifest.BackupName, manifest.VolumeName, manifest.CreateTime, manifest.BackupFilesCnt,
            manifest.FailedBackupFilesCnt, manifest.BackupFilesSize, manager.GetSpannedArchiveCount(archive));
        // Finalize releases the mailbox; the next MainMailBox.GetInstance opens a new one.
        initializer.Finalize();
        return 0;
    }
}
