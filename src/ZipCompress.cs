using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;

namespace utilities
{
    /// <summary>
    /// What to do with a file that cannot be read into the archive.
    /// </summary>
    public enum ZipItemErrorAction
    {
        Skip,
        Throw,
    }

    public class ZipCompress
    {
        /// <summary>
        /// Writes one entry per file, in list order, into an archive split into parts of at most
        /// maxSegmentSize bytes (.z01, .z02, ... and the .zip), and returns when it is written.
        /// itemProgress(file, size, saved, entriesSaved) runs before and after each entry;
        /// bytesProgress(zipPath, file, bytes of the entry done) during an entry, true cancels the
        /// save; errorHandler(file, size, exception) for an entry that cannot be read, Throw ends
        /// the save with that exception; buildingProgress(percent of all listed bytes written)
        /// after each saved entry's itemProgress.
        /// </summary>
        public void ZipMultipleFiles(string zipPath, List<string> files, int maxSegmentSize,
            Action<string, long, bool, int> itemProgress,
            Func<string, string, long, bool> bytesProgress,
            Func<string, long, Exception, ZipItemErrorAction> errorHandler,
            Action<int> buildingProgress)
        {
            long[] sizes = files.Select(file => File.Exists(file) ? FileUtils.GetFileLength(file) : 0).ToArray();
            long totalBytes = sizes.Sum();
            long writtenBytes = 0;
            int current = 0;

            using (ZipFile zip = new ZipFile())
            {
                zip.MaxOutputSegmentSize = maxSegmentSize;
                zip.ZipErrorAction = ZipErrorAction.InvokeErrorEvent;
                foreach (string file in files)
                {
                    zip.AddFile(file);
                }

                zip.ZipError += (sender, e) =>
                {
                    ZipItemErrorAction action = errorHandler(files[current], sizes[current], e.Exception);
                    e.CurrentEntry.ZipErrorAction = action == ZipItemErrorAction.Skip ? ZipErrorAction.Skip : ZipErrorAction.Throw;
                };

                zip.SaveProgress += (sender, e) =>
                {
                    switch (e.EventType)
                    {
                        case ZipProgressEventType.Saving_BeforeWriteEntry:
                            current = e.EntriesSaved;
                            itemProgress(files[current], sizes[current], false, e.EntriesSaved);
                            break;
                        case ZipProgressEventType.Saving_EntryBytesRead:
                            e.Cancel = bytesProgress(zipPath, files[current], e.BytesTransferred);
                            break;
                        case ZipProgressEventType.Saving_AfterWriteEntry:
                            // A skipped entry was reported to errorHandler and is not in the archive.
                            if (e.CurrentEntry.IncludedInMostRecentSave)
                            {
                                itemProgress(files[current], sizes[current], true, e.EntriesSaved);
                                writtenBytes += sizes[current];
                                buildingProgress(totalBytes == 0 ? 100 : (int)(writtenBytes * 100 / totalBytes));
                            }
                            break;
                    }
                };

                zip.Save(zipPath);
            }
        }

        /// <summary>
        /// The number of parts of an archive: its .z01, .z02, ... and the .zip; 0 when there is none.
        /// </summary>
        public int GetSplitZipPartsCount(string zipPath)
        {
            if (!File.Exists(zipPath))
            {
                return 0;
            }
            int parts = 1;
            while (File.Exists(Path.ChangeExtension(zipPath, string.Format(".z{0:00}", parts))))
            {
                parts++;
            }
            return parts;
        }
    }
}
