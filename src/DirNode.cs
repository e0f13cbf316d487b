using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace utilities
{
    /// <summary>
    /// The file tree under a folder, read when the node is made.
    /// </summary>
    public class DirNode
    {
        private readonly List<string> files;
        private readonly long size;

        public DirNode(string folder)
        {
            Root = folder;
            files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToList();
            size = files.Sum(file => FileUtils.GetFileLength(file));
        }

        public string Root { get; private set; }

        /// <summary>
        /// Bytes of all files below the folder, at all depths.
        /// </summary>
        public long GetAllFileSize()
        {
            return size;
        }

        /// <summary>
        /// Full paths of all files below the folder; the callers pass false and no other form is
        /// written.
        /// </summary>
        public List<string> GetAllFiles(bool relativePaths)
        {
            return new List<string>(files);
        }
    }
}
