/*
 * Helpers for copying, moving and creating files and folders, writing and reading XML manifests,
 * and copying the readme into a backup destination. Several methods throw on failure while others
 * log through LogWrapper.Logger and return false, so callers pick a method by how they want
 * failure reported. CopyFile and ManifestUtil.Serialize create the destination's folder through
 * CreateDirQuietly with throwOnError true, so a folder that cannot be made reaches the caller as
 * an exception or a false result. GetFileLength is the size measure that DirNode sums over a tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SOSCore;
using TorritixExcaliburShareWinRE;

namespace utilities
{
    public static class FileUtils
    {
        /// <summary>
        /// Throws when the file cannot be copied.
        /// </summary>
        public static void CopyFile(string source, string destination, bool overwrite, bool createFolder)
        {
            // Passing throwOnError true means a parent folder that cannot be created ends the copy
            // with that exception instead of only being logged.
            if (createFolder)
            {
                CreateDirQuietly(Path.GetDirectoryName(destination), true);
            }
            // With overwrite false an existing destination makes File.Copy throw; CopyReadmeFile
            // passes true so the readme is always replaced.
            File.Copy(source, destination, overwrite);
        }

        /// <summary>
        /// Copies a folder tree, leaving out the files and folders whose names are in exclusions
        /// (null copies all).
        /// </summary>
        public static void CopyDirectory(string source, string destination, IEnumerable<string> exclusions)
        {
            // CreateDirectory does nothing for an existing folder, so copying into one merges the
            // trees, and same-named files are replaced by the copy at the bottom of the loop.
            Directory.CreateDirectory(destination);
            foreach (string entry in Directory.GetFileSystemEntries(source))
            {
                string name = Path.GetFileName(entry);
                // Exclusions match bare names at every depth: excluding "logs" skips both
                // source\logs and source\a\logs, whether each is a file or a folder.
                if (exclusions != null && exclusions.Contains(name))
                {
                    continue;
                }
                if (Directory.Exists(entry))
                {
                    CopyDirectory(entry, Path.Combine(destination, name), exclusions);
                }
                else
                {
                    File.Copy(entry, Path.Combine(destination, name), true);
                }
            }
        }

        /// <summary>
        /// False instead of an exception when the file cannot be moved.
        /// </summary>
        public static bool MoveFile(string source, string destination)
        {
            try
            {
                File.Move(source, destination);
                return true;
            }
            catch (Exception e)
            {
                // The exception text, including its type and stack, is logged with both paths
                // before false is returned.
                LogWrapper.Logger.Error("[FileUtils.MoveFile] failed to move " + source + " to " + destination + " : " + e);
                return false;
            }
        }

        public static void CreateDirQuietly(string path, bool throwOnError)
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                // With throwOnError false the failure is only logged, so the caller must not
                // assume the folder exists afterwards.
                if (throwOnError)
                {
                    throw;
                }
                LogWrapper.Logger.Error("[FileUtils.CreateDirQuietly] failed to create " + path + " : " + e);
            }
        }

        public static long GetFileLength(string path)
        {
            // FileInfo.Length throws for a missing file, so DirNode's sum fails if a file vanishes
            // between listing and measuring.
            return new FileInfo(path).Length;
        }
    }

    public static class ManifestUtil
    {
        /// <summary>
        /// Writes obj as XML, creating the folder; an existing file is left alone when overwrite is
        /// false. False when nothing was written.
        /// </summary>
        public static bool Serialize<T>(T obj, string path, bool overwrite)
        {
            try
            {
                // This check must come before File.Create, which would otherwise truncate the
                // existing file.
                if (!overwrite && File.Exists(path))
                {
                    return false;
                }
                // GetFullPath first, so a bare relative file name still yields a real parent
                // folder to create.
                FileUtils.CreateDirQuietly(Path.GetDirectoryName(Path.GetFullPath(path)), true);
                using (FileStream stream = File.Create(path))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, obj);
                }
                return true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("[ManifestUtil.Serialize] failed to write " + path + " : " + e);
                return false;
            }
        }

        /// <summary>
        /// Unlike Serialize, nothing is caught: a missing file or XML that does not match T throws
        /// to the caller.
        /// </summary>
        public static T Deserialize<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }

    public static class CopyReadme
    {
        /// <summary>
        /// Copies readme.html from the base folder's apps bin folder; false when it cannot.
        /// </summary>
        public static bool CopyReadmeFile(string destination)
        {
            try
            {
                // GetBaseFolder ends in a separator, giving <base>apps\bin\readme.html; when the
                // partition is not mounted it returns null and the path stays relative to the
                // current folder.
                FileUtils.CopyFile(SOSUtils.GetBaseFolder() + SharedConstantsWinRE.APPS_BIN_PATH + "\\readme.html", destination, true, true);
                return true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("[CopyReadme.CopyReadmeFile] failed to copy readme to " + destination + " : " + e);
                return false;
            }
        }
    }
}
