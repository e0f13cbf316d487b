/*
 * Checks the rules of BackupManager through the Machine harness. Each test builds input files or
 * log files, starts a job with Machine.Run or Machine.Conclude under one error policy, then
 * inspects the zip, the recorded progress reports, the manifest or the log folder. All tests share
 * the singleton manager and Machine's report lists, which Run clears before each job. The last
 * test calls Utils.HandleIOException directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using QualaDor;
using utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData(BACKUPERRORPOLICY.IGNORE)]
        [InlineData(BACKUPERRORPOLICY.REPORTREASON)]
        public void AnUnreadableFileIsSkippedAndCountedAsFailed(BACKUPERRORPOLICY policy)
        {
            List<string> files = Machine.MakeFiles(2, 100);
            // A path that does not exist goes between the two real files, so the middle entry
            // cannot be read and files[2] is the second real file.
            files.Insert(1, files[0] + ".missing");
            string archive = Path.Combine(Machine.NewFolder(), "backup", "backup.zip");

            Machine.Run(() => Machine.Manager.BackUpFile(archive, "Media", files, 200), policy);

            using (ZipFile zip = ZipFile.Read(archive))
            {
                // Only the two real files reach the zip, under either policy.
                Assert.Equal(2, zip.Entries.Count);
            }
            List<Machine.Report> exceptions = Machine.Reports.Where(report => report.Status == BACKUPSTATUS.EXCEPTION).ToList();
            // Only REPORTREASON sends an EXCEPTION report, naming the missing path; IGNORE sends
            // none.
            Assert.Equal(policy == BACKUPERRORPOLICY.REPORTREASON ? new[] { files[1] } : new string[0], exceptions.Select(report => report.File));
            BackupManifest manifest = Machine.Manager.GetLastBackupInfo();
            // Both policies count the two stored files and the one missing file in the manifest.
            Assert.Equal(2, manifest.BackupFilesCnt);
            Assert.Equal(1, manifest.FailedBackupFilesCnt);
        }

        [Fact]
        public void CancelablePolicyStopsAtAnUnreadableFileAsFailed()
        {
            List<string> files = Machine.MakeFiles(2, 100);
            files.Insert(1, files[0] + ".missing");
            string archive = Path.Combine(Machine.NewFolder(), "backup", "backup.zip");

            Machine.Run(() => Machine.Manager.BackUpFile(archive, "Media", files, 200), BACKUPERRORPOLICY.CANCELABLE);

            // Filtering on statuses at or above EXCEPTION depends on the enum's order; the
            // expected sequence is CANCELLED for the missing file, then FAILED.
            Assert.Equal(new List<BACKUPSTATUS> { BACKUPSTATUS.CANCELLED, BACKUPSTATUS.FAILED },
                Machine.Reports.Where(report => report.Status >= BACKUPSTATUS.EXCEPTION).Select(report => report.Status).ToList());
            Assert.Equal(files[1], Machine.Reports.Single(report => report.Status == BACKUPSTATUS.CANCELLED).File);
            Assert.Equal(BackupFailedPhase.COMPRESSING, Machine.Manager.FailurePhase);
            // The job stops at the missing file, so the third file is never reported.
            Assert.DoesNotContain(Machine.Reports, report => report.File == files[2]);
        }

        [Fact]
        public void ABackupIsRefusedWhileOneRunsOrWhenItsFolderExists()
        {
            List<string> files = Machine.MakeFiles(1, 100);
            string folder = Machine.NewFolder();
            string archive = Path.Combine(folder, "backup.zip");
            // A file already in the archive's folder makes the next call return DESTFILE_EXITS;
            // the run below uses OVERWRITEARCHIVE to go ahead anyway.
            File.WriteAllText(Path.Combine(folder, "old.txt"), "old");

            Assert.Equal(BACKUPSTATUS.DESTFILE_EXITS, Machine.Manager.BackUpFile(archive, "Media", files, 100));

            BACKUPSTATUS whileRunning = BACKUPSTATUS.INPROCESS;
            // InlineContext runs this handler on the worker's thread while the job is running, so
            // this second backup gets BUSY.
            Machine.OnProgress = report => whileRunning = Machine.Manager.BackUpFile(archive + "2", "Media", files, 100);
            Assert.Equal(BACKUPSTATUS.INPROCESS, Machine.Run(() => Machine.Manager.BackUpFile(archive, "Media", files, 100), BACKUPERRORPOLICY.OVERWRITEARCHIVE));
            Assert.Equal(BACKUPSTATUS.BUSY, whileRunning);
            // After the run the folder holds only the archive, without old.txt.
            Assert.Equal(new[] { archive }, Directory.GetFiles(folder));
        }

        [Fact]
        public void ConclusionAfterAFailedBackupKeepsThreeHistoriesAndCopiesNothing()
        {
            string logs = Path.Combine(Machine.Dsp, "logs");
            // Existing histories are removed, so only the three made here count.
            foreach (string old in Directory.GetFiles(logs, "*.xml"))
            {
                File.Delete(old);
            }
            for (int day = 1; day <= 3; day++)
            {
                string history = Path.Combine(logs, "2026-01-0" + day + "_00-00-00.xml");
                File.WriteAllText(history, "<old />");
                // Write times follow the names, so day 1 is the oldest.
                File.SetLastWriteTime(history, new DateTime(2026, 1, day));
            }
            string destination = Machine.NewFolder();

            Machine.Conclude(JobTests.Conclusion(destination, destination, "2026-12-13_10-20-30", BACKUPSTATUS.FAILED));

            // Concluding adds a history named by the given timestamp and drops the day 1 file,
            // which leaves three.
            Assert.Equal(new[] { "2026-01-02_00-00-00.xml", "2026-01-03_00-00-00.xml", "2026-12-13_10-20-30.xml" },
                Directory.GetFiles(logs, "*.xml").Select(Path.GetFileName).OrderBy(name => name));
            // A FAILED conclusion copies only BackupHistory.xml to the destination and sends no
            // progress reports.
            Assert.Equal(new[] { "BackupHistory.xml" }, Directory.GetFiles(destination).Select(Path.GetFileName));
            Assert.Empty(Machine.ConclusionReports);
        }

        [Fact]
        public void DiskFullIsToldByTheErrorCodeEvenInside()
        {
            // The first two codes give -2, even when the IOException is inner; another code or a
            // FileNotFoundException gives -1.
            Assert.Equal(-2, Utils.HandleIOException(new IOException("full", unchecked((int)0x80070070))));
            Assert.Equal(-2, Utils.HandleIOException(new Exception("save", new IOException("full", unchecked((int)0x80070027)))));
            Assert.Equal(-1, Utils.HandleIOException(new IOException("denied", unchecked((int)0x80070005))));
            Assert.Equal(-1, Utils.HandleIOException(new FileNotFoundException("gone")));
        }
    }
}
