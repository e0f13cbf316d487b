using TorritixExcaliburShareWinRE;

namespace TorritixExcaliburShareWinRE
{
    public static class SharedConstantsWinRE
    {
        /// <summary>
        /// Relative to the work folder.
        /// </summary>
        public const string BackupManifestFilePath = "BackupManifest.xml";

        /// <summary>
        /// Relative to the base folder.
        /// </summary>
        public const string APPS_BIN_PATH = "apps\\bin";
    }
}

namespace SOSCore
{
    public enum SOSBootMode
    {
        Legacy,
        UEFI,
    }

    public static class SOSUtils
    {
        /// <summary>
        /// The mounted root of the support partition, ending in a separator.
        /// </summary>
        public static string GetWorkFolder()
        {
            return PartitionInfoMng.GetMountedDriveRoot(PartitionType._B_DSP);
        }

        /// <summary>
        /// The mounted root of the support partition, ending in a separator.
        /// </summary>
        public static string GetBaseFolder()
        {
            return PartitionInfoMng.GetMountedDriveRoot(PartitionType._B_DSP);
        }

        /// <summary>
        /// UEFI when the EFI system partition is mounted.
        /// </summary>
        public static SOSBootMode SOSBootMode
        {
            get
            {
                return PartitionInfoMng.GetMountedDriveRoot(PartitionType._B_ESP) != null ? SOSBootMode.UEFI : SOSBootMode.Legacy;
            }
        }
    }
}
