/*
 * Runs the library's jobs against a sample machine folder and checks their results: initialization
 * and the users cache, merged library lists, zip and move backups, cancellation, conclusion, the
 * last manifest, split archives, device and mailbox facts, the login session and finalize. Most
 * backup tests create fresh files and folders through Machine, run a job through Machine.Run and
 * then inspect Machine.Reports, Machine.Completed or the files on disk. Several tests change
 * shared state, such as a new user, device.xml, the mailbox or the segment size, and put it back
 * in finally blocks so later tests see the sample machine again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Ionic.Zip;
using QualaDor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test for each job of the library, on the sample machine folder.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void InitializeBuildsTheUsersCacheAndRaisesBackupManager()
        {
            // Checking Machine.Started first makes a failed start show up as such rather than as
            // an empty cache.
            Assert.True(Machine.Started);
            Assert.True(BackupInfoCache.GetInstance().IsInitialized);
            // The users come back in name order because MainOSProfile sorts the Users folders
            // before building the profiles.
            Assert.Equal(new[] { "alice", "bob" }, BackupInfoCache.GetInstance().WinUsersCache.Select(user => user.UserName));
        }

        [Fact]
        public void AllUsersLibInfoMergesLibrariesByNameCountingEachFolderOnce()
        {
            Assert.True(Machine.Started);
            // Two calls check the merge is repeatable: if merging added the second user's folders
            // into cached lists, the second call would count them twice.
            for (int call = 0; call < 2; call++)
            {
                List<UserLibraryInfo> libraries = TorritixSupportInitializer.GetInstance().GetAllUsersLibInfo();
                Assert.Equal(new[] { "Documents", "Music", "Pictures", "Videos" }, libraries.Select(library => library.Name));
                UserLibraryInfo documents = libraries[0];
                Assert.Equal(2, documents.Count);
                // Documents merges both users' Documents folders into 2 files totalling 33 bytes,
                // listed with list.txt before report.txt.
                Assert.Equal(33, documents.Size);
                Assert.Equal(new[] { "list.txt", "report.txt" }, documents.Filelist.Select(Path.GetFileName));
            }
            // Merging leaves the first user's own cache with that user's folder alone.
            Assert.Single(BackupInfoCache.GetInstance().WinUsersCache[0].WindowsLibrariesStandardCache.Single(library => library.LibarayName == "Documents").LocationsFolder);
        }

        [Fact]
        public void UpdateWinUsersCacheShowsAUserAddedOnDisk()
        {
            Assert.True(Machine.Started);
            // A third user folder is created on disk so the refreshed cache must pick it up.
            string carl = Path.Combine(Machine.Root, "Users", "carl");
            Directory.CreateDirectory(Path.Combine(carl, "Videos"));
            File.WriteAllText(Path.Combine(carl, "Videos", "clip.txt"), "clip");
            try
            {
                BackupInfoCache.GetInstance().UpdateWinUsersCache();
                UserLibraryInfo videos = TorritixSupportInitializer.GetInstance().GetAllUsersLibInfo().Single(library => library.Name == "Videos");
                Assert.Equal(1, videos.Count);
                // One file of 4 bytes, the UTF-8 text clip, so the sample users' Videos folders
                // hold no files of their own.
                Assert.Equal(4, videos.Size);
            }
            finally
            {
                // Removing carl and refreshing again keeps later tests at the two sample users.
                Directory.Delete(carl, true);
                BackupInfoCache.GetInstance().UpdateWinUsersCache();
            }
        }

        [Fact]
        public void ZipBackupWritesEveryListedFileButDuplicatesAndBlocklisted()
        {
            List<string> files = Machine.MakeFiles(3, 1000);
            string archive = Path.Combine(Machine.NewFolder(), "backup", "backup.zip");
            // files[0] is listed twice and files[2] is also passed as the last argument to
            // BackUpFile, so only file0 and file1 may reach the archive.
            List<string> listed = new List<string> { files[0], files[1], files[0], files[2] };

            Assert.Equal(BACKUPSTATUS.INPROCESS, Machine.Run(() => Machine.Manager.BackUpFile(archive, "Media", listed, 2000, new List<string> { files[2] })));

            Assert.False(Machine.Completed.Cancelled);
            using (ZipFile zip = ZipFile.Read(archive))
            {
                Assert.Equal(new[] { "file0.bin", "file1.bin" }, zip.Entries.Select(entry => Path.GetFileName(entry.FileName)));
            }
            // FILEADDED reports follow archive order and name each written file once, so the
            // duplicate entry adds no report.
            Assert.Equal(new[] { files[0], files[1] }, Machine.Reports.Where(report => report.Status == BACKUPSTATUS.FILEADDED).Select(report => report.File));
            Assert.Equal(100, Machine.Reports.Last().Percent);
            // The maximum equals the last value, so the percentage never exceeds 100 even with a
            // duplicate and a skipped file in the list.
            Assert.Equal(100, Machine.Reports.Max(report => report.Percent));

            // A following backup of one file ends at 100 too.
            archive = Path.Combine(Machine.NewFolder(), "backup", "backup.zip");
            // A second, separate backup must also end at 100, so progress starts over with each
            // backup.
            Machine.Run(() => Machine.Manager.BackUpFile(archive, "Media", new List<string> { files[2] }, 1000));
            Assert.Equal(100, Machine.Reports.Last().Percent);
        }

        [Fact]
        public void MoveBackupMovesTheFileUnderTheDestination()
        {
            List<string> files = Machine.MakeFiles(1, 10);
            byte[] content = File.ReadAllBytes(files[0]);
            string destination = Machine.NewFolder();

            // This overload takes a destination folder instead of an archive and moves the file:
            // the source is gone and the only file under the destination has the same bytes.
            Assert.Equal(BACKUPSTATUS.INPROCESS, Machine.Run(() => Machine.Manager.BackUpFile(destination, files, 10)));

            Assert.False(File.Exists(files[0]));
            Assert.Equal(content, File.ReadAllBytes(Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Single()));
            Machine.Report added = Machine.Reports.Single();
            Assert.Equal(BACKUPSTATUS.FILEADDED, added.Status);
            Assert.Equal(files[0], added.File);
            Assert.Equal(100, added.Percent);
        }

        [Fact]
        public void CancelWorkStopsTheSave()
        {
            List<string> files = Machine.MakeFiles(3, 100000);
            string archive = Path.Combine(Machine.NewFolder(), "backup", "backup.zip");
            // Cancelling on the first progress report stops the save before any entry is added and
            // leaves no archive behind.
            Machine.OnProgress = report => Machine.Manager.CancelWork();

            Machine.Run(() => Machine.Manager.BackUpFile(archive, "Media", files, 300000));

            Assert.True(Machine.Completed.Cancelled);
            Assert.Contains(Machine.Reports, report => report.Status == BACKUPSTATUS.CANCELLED);
            Assert.DoesNotContain(Machine.Reports, report => report.Status == BACKUPSTATUS.FILEADDED);
            Assert.False(File.Exists(archive));

            // A move backup stops after the file it was moving.
            files = Machine.MakeFiles(3, 10);
            // In a move backup, cancelling on the first report still lets files[0] finish, but
            // files[1] and files[2] stay where they are.
            Machine.OnProgress = report => Machine.Manager.CancelWork();
            Machine.Run(() => Machine.Manager.BackUpFile(Machine.NewFolder(), files, 30));
            Assert.True(Machine.Completed.Cancelled);
            Assert.True(File.Exists(files[1]) && File.Exists(files[2]));
        }

        [Fact]
        public void ConclusionWritesTheHistoryAndCopiesTheRestoreTool()
        {
            string media = Machine.NewFolder();
            string destination = Path.Combine(media, "backup");
            Directory.CreateDirectory(destination);

            // The history's size is BackFileSize minus FailedBackupTotalSize from Conclusion: 1200
            // minus 200 gives "1000 bytes", and the count is FileCount, 2.
            Machine.Conclude(Conclusion(destination, media, "2026-12-13_10-20-30", BACKUPSTATUS.SUCCESS));

            BackupSelectionHistory history = utilities.ManifestUtil.Deserialize<BackupSelectionHistory>(Path.Combine(destination, "BackupHistory.xml"));
            Assert.Equal("1000 bytes", history.BackedUpFilesSize);
            Assert.Equal(2, history.BackedUpFilesCnt);
            // The log goes to the support partition's logs folder, named after LastCreateDate.
            Assert.True(File.Exists(Path.Combine(Machine.Dsp, "logs", "2026-12-13_10-20-30.xml")));
            foreach (string copied in new[] { "File_Restore.exe", "File_Restore.exe.config", "lib/Restore.dll", "readme.html" })
            {
                Assert.True(File.Exists(Path.Combine(destination, copied)), copied);
            }
            // The icon and AUTORUN.inf go to the media root passed as LogicalDriver, not to the
            // destination folder.
            Assert.True(File.Exists(Path.Combine(media, "SAOS.ico")));
            Assert.True(File.Exists(Path.Combine(media, "AUTORUN.inf")));
            // Conclusion progress steps by 10 up to 80 and then jumps to 100, with no 90 report.
            Assert.Equal(new[] { 10, 20, 30, 40, 50, 60, 70, 80, 100 }, Machine.ConclusionReports);
        }

        [Fact]
        public void LastBackupInfoIsTheManifestOfTheLastBackup()
        {
            // With BackupManifest.xml gone from the support partition there is no last backup and
            // the result is null.
            File.Delete(Path.Combine(Machine.Dsp, "BackupManifest.xml"));
            Assert.Null(Machine.Manager.GetLastBackupInfo());

            List<string> files = Machine.MakeFiles(2, 100);
            string archive = Path.Combine(Machine.NewFolder(), "backup", "backup.zip");
            Machine.Run(() => Machine.Manager.BackUpFile(archive, "Media", files, 200));

            BackupManifest manifest = Machine.Manager.GetLastBackupInfo();
            // The manifest keeps the archive path, the volume name and the size exactly as passed
            // to BackUpFile, with 2 files backed up and none failed.
            Assert.Equal(archive, manifest.BackupName);
            Assert.Equal("Media", manifest.VolumeName);
            Assert.Equal(200, manifest.BackupFilesSize);
            Assert.Equal(2, manifest.BackupFilesCnt);
            Assert.Equal(0, manifest.FailedBackupFilesCnt);
        }

        [Fact]
        public void SpannedArchiveCountIsTheNumberOfParts()
        {
            List<string> files = Machine.MakeFiles(3, 100000);
            string archive = Path.Combine(Machine.NewFolder(), "backup", "backup.zip");
            // About 300000 bytes in 65536-byte parts need five parts, .z01 to .z04 and the .zip,
            // so .z04 must exist.
            Machine.Manager.MaxOutputSegmentSize = 65536;
            try
            {
                Machine.Run(() => Machine.Manager.BackUpFile(archive, "Media", files, 300000));
            }
            finally
            {
                // Put back to 1 GiB so later backups in this class are not split.
                Machine.Manager.MaxOutputSegmentSize = 1024 * 1024 * 1024;
            }

            string[] parts = Directory.GetFiles(Path.GetDirectoryName(archive));
            Assert.Contains(Path.ChangeExtension(archive, ".z04"), parts);
            Assert.Equal(parts.Length, Machine.Manager.GetSpannedArchiveCount(archive));
            // A path with no archive counts as 0 parts.
            Assert.Equal(0, Machine.Manager.GetSpannedArchiveCount(archive + ".missing"));
        }

        [Fact]
        public void FactoryUtilsReportTheDeviceAndTheMailbox()
        {
            string image = Path.Combine(Machine.Root, "partitions", "_B_FACTORY_IMAGE", "Image");
            Assert.Equal("Wireless Adapter", TorritixSupportFactoryUtils.AllDeviceInfo.Single().Name);
            Assert.Equal(new[] { "HomeNet" }, TorritixSupportFactoryUtils.AllAPListINMailbox);
            Assert.Equal(new[] { "HomeNet" }, TorritixSupportFactoryUtils.ConnectedAP);
            Assert.Equal(new[] { "HomeNet" }, TorritixSupportFactoryUtils.AllAvailableAP);
            Assert.Equal("1.14.0", TorritixSupportFactoryUtils.BIOSVersion);
            Assert.Equal(new System.Drawing.Rectangle(0, 0, 1920, 1080), TorritixSupportFactoryUtils.ScreenResolution.Single());
            Assert.Equal("6.3", TorritixSupportFactoryUtils.MainOSversion);
            Assert.Equal("19045", TorritixSupportFactoryUtils.MainOSBuildNumber);
            Assert.Equal("Europe/Berlin", TorritixSupportFactoryUtils.TimeZone.Id);
            Assert.Equal("00000409", TorritixSupportFactoryUtils.KeyboardLayout);
            Assert.Equal("en-US", TorritixSupportFactoryUtils.Locale);
            Assert.Equal("7XK2QF3", TorritixSupportFactoryUtils.ServiceTag);

            // With no system language and no valid locale in the mailbox, the locale is en-US.
            string device = Path.Combine(Machine.Root, "device.xml");
            string facts = File.ReadAllText(device);
            // Removing the Language element makes the system language read as null, and the cached
            // mailbox instance gets an unknown locale, so Locale must fall back to en-US.
            File.WriteAllText(device, facts.Replace("<Language>en-US</Language>", ""));
            Mailbox.MainMailBox.GetInstance().Locale = "no-such-locale";
            try
            {
                Assert.Equal("en-US", TorritixSupportFactoryUtils.Locale);
            }
            finally
            {
                File.WriteAllText(device, facts);
                // Restoring device.xml alone is not enough: disposing the mailbox drops the
                // in-memory bad locale so the next GetInstance reads the file again.
                Mailbox.MainMailBox.GetInstance().Dispose();
            }

            // No file exists under the factory image folder yet; one file in its Image folder is
            // enough to count as present.
            Assert.False(TorritixSupportFactoryUtils.IsFactoryImagePresent);
            Directory.CreateDirectory(image);
            File.WriteAllText(Path.Combine(image, "install.swm"), "image");
            Assert.True(TorritixSupportFactoryUtils.IsFactoryImagePresent);

            Assert.Equal(new DateTime(2027, 6, 30), TorritixSupportFactoryUtils.WarrantyEndDateInMailBox);
            // After Dispose the mailbox is read again from disk, so getting the new date back
            // shows the setter wrote it to the file.
            TorritixSupportFactoryUtils.WarrantyEndDateInMailBox = new DateTime(2028, 1, 31);
            Mailbox.MainMailBox.GetInstance().Dispose();
            Assert.Equal(new DateTime(2028, 1, 31), TorritixSupportFactoryUtils.WarrantyEndDateInMailBox);
        }

        [Fact]
        public void LoginSessionRecordsTheLogIn()
        {
            List<string> changed = new List<string>();
            SOSLoginSession session = SOSLoginSession.Instance;
            session.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // Logging in sets SuccessfulLogin and a login time; logging out clears the flag but
            // keeps that time, and PropertyChanged names only SuccessfulLogin, once per call.
            session.SetUserSession(true);
            Assert.True(session.SuccessfulLogin);
            DateTime? loggedIn = session.LoginDateTime;
            Assert.NotNull(loggedIn);

            session.SetUserSession(false);
            Assert.False(session.SuccessfulLogin);
            Assert.Equal(loggedIn, session.LoginDateTime);
            Assert.Equal(new[] { "SuccessfulLogin", "SuccessfulLogin" }, changed);
        }

        [Fact]
        public void FinalizeDisposesTheMailbox()
        {
            Assert.True(Machine.Started);
            Mailbox.MainMailBox opened = Mailbox.MainMailBox.GetInstance();
            // Finalize must dispose the mailbox, so the next GetInstance opens a new object.
            TorritixSupportInitializer.GetInstance().Finalize();
            Assert.NotSame(opened, Mailbox.MainMailBox.GetInstance());
        }

        /// <summary>
        /// Three files selected, two backed up and one failed, with 1200 bytes in total of which
        /// 200 failed; the archive name sits under the destination folder.
        /// </summary>
        internal static BackupConclusionArgs Conclusion(string destination, string media, string date, BACKUPSTATUS result)
        {
            return new BackupConclusionArgs
            {
                LastCreateDate = date,
                BackFileSize = 1200,
                FailedBackupTotalSize = 200,
                FileCount = 2,
                FailedCount = 1,
                BackupFiles = new List<string> { "a", "b" },
                UserSelectedFiles = new List<string> { "a", "b", "c" },
                FailedFiles = new List<FailedFiles> { new FailedFiles { FileName = "c", ErrorMessage = "unreadable" } },
                DestinationFolder = destination,
                LogicalDriver = media,
                BackupResult = result,
                CompleteFormat = "{0}%",
                RemainingTimeFormat = "{0}",
                BackedupArchiveName = Path.Combine(destination, "backup.zip"),
            };
        }
    }
}
