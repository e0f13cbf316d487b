using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using QualaDor;
using utilities;
using Xunit;

// The library's classes are singletons over one machine folder: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A copy of the sample machine folder in a temporary folder, set as TORRITIX_STUB_ROOT before
    /// any of the library's singletons is made, and the handlers that the library's caller
    /// registers. Reports are delivered in order on the worker's thread, as a UI's dispatcher does.
    /// </summary>
    public static class Machine
    {
        public static readonly string Root = NewFolder();
        public static readonly string Dsp;
        public static readonly BackupManager Manager;
        public static readonly List<Report> Reports = new List<Report>();
        public static readonly List<int> ConclusionReports = new List<int>();
        public static RunWorkerCompletedEventArgs Completed;
        public static Action<Report> OnProgress;
        private static readonly AutoResetEvent done = new AutoResetEvent(false);
        private static readonly Lazy<bool> started = new Lazy<bool>(Start);

        static Machine()
        {
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "machine");
            FileUtils.CopyDirectory(sample, Root, null);
            Environment.SetEnvironmentVariable("TORRITIX_STUB_ROOT", Root);
            Dsp = Path.Combine(Root, "partitions", "_B_DSP");
            Manager = BackupManager.GetInstance();
            Manager.RegisterProgressChangedCB((sender, e) =>
            {
                BackUpProgressChangedArgs args = (BackUpProgressChangedArgs)e.UserState;
                Report report = new Report { Percent = e.ProgressPercentage, Status = args.status, File = args.LastBackupfile };
                Reports.Add(report);
                OnProgress?.Invoke(report);
            });
            Manager.RegisterWorkerCompletedCB((sender, e) => { Completed = e; done.Set(); });
            Manager.RegisterConclusionProgressChangedCB((sender, e) => ConclusionReports.Add(e.ProgressPercentage));
            Manager.RegisterConclusionWorkerCompletedCB((sender, e) => done.Set());
        }

        /// <summary>
        /// True when the enabler raised BACKUPMANAGER; it is started once.
        /// </summary>
        public static bool Started
        {
            get { return started.Value; }
        }

        private static bool Start()
        {
            ManualResetEvent raised = new ManualResetEvent(false);
            TorritixSupportInitializer.GetInstance().RegisterInitializationEventHanler((sender, e) =>
            {
                if (e.InitState == InitializedState.BACKUPMANAGER)
                {
                    raised.Set();
                }
            });
            TorritixSupportInitializer.GetInstance().Initialize();
            return raised.WaitOne(TimeSpan.FromSeconds(30));
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Files of random bytes in a new folder.
        /// </summary>
        public static List<string> MakeFiles(int count, int size)
        {
            string folder = NewFolder();
            Random random = new Random(count);
            List<string> files = new List<string>();
            for (int i = 0; i < count; i++)
            {
                byte[] bytes = new byte[size];
                random.NextBytes(bytes);
                files.Add(Path.Combine(folder, "file" + i + ".bin"));
                File.WriteAllBytes(files[i], bytes);
            }
            return files;
        }

        /// <summary>
        /// Starts a backup or a conclusion with the given policy and waits for its worker.
        /// </summary>
        public static BACKUPSTATUS Run(Func<BACKUPSTATUS> start, BACKUPERRORPOLICY policy = BACKUPERRORPOLICY.IGNORE)
        {
            Manager.SetErrorPolicy(policy);
            Reports.Clear();
            ConclusionReports.Clear();
            Completed = null;
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            try
            {
                BACKUPSTATUS status = start();
                if (status == BACKUPSTATUS.INPROCESS)
                {
                    Assert.True(done.WaitOne(TimeSpan.FromSeconds(60)));
                }
                return status;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                OnProgress = null;
            }
        }

        public static void Conclude(BackupConclusionArgs args)
        {
            Run(() => { Manager.RunBackConclusionWork(args); return BACKUPSTATUS.INPROCESS; });
        }

        public class Report
        {
            public int Percent;
            public BACKUPSTATUS Status;
            public string File;
        }

        private class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }
    }
}
