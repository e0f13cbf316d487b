// Stand-in for the partition manager: a partition is mounted when <root>/partitions/<type>/ exists.
using System.IO;
using Stubs;

namespace TorritixExcaliburShareWinRE
{
    public enum PartitionType
    {
        _B_FACTORY_IMAGE,
        _B_DSP,
        _B_ESP,
    }

    public static class PartitionInfoMng
    {
        /// <summary>
        /// The partition's mounted root ending in a separator, or null when it is not mounted.
        /// </summary>
        public static string GetMountedDriveRoot(PartitionType type)
        {
            string root = StubMachine.PathOf("partitions", type.ToString());
            if (root == null || !Directory.Exists(root))
            {
                return null;
            }
            return root + Path.DirectorySeparatorChar;
        }
    }
}
