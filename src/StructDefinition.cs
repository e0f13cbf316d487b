using System;
namespace QualaDor
{
    /// <summary>
    /// This enum will list error policy, each policy can be combined with "|" operator.
    /// </summary>
    [Flags]
    public enum BACKUPERRORPOLICY
    {
        /// <summary>
        /// Ignore error - default policy
        /// </summary>
        IGNORE = 0,

        /// <summary>
        /// Report backup error to user.
        /// </summary>
        REPORTREASON = 0X01,

        /// <summary>
        /// Cancel backup process on error.
        /// </summary>
        CANCELABLE = 0X02,

        /// <summary>
        /// Overwrite the archive which backedup in last backup.
        /// </summary>
        OVERWRITEARCHIVE = 0X04,

        /// <summary>
        /// Keep the archive which backedup in last backup when cancel the backup process( provied by user ).
        /// </summary>
        KEEPARCHIVEWHENCANCELATION = 0X08,
    }


    /// <summary>
    /// The phases in which a problem may occur in the backup process
    /// </summary>
    public struct BackupFailedPhase
    {
        /// <summary>
        /// Not started compression and file copying
        /// </summary>
        public const string INITIATING = "Initiating";
        
        /// <summary>
        /// All files are copying successfully, but broken in compression
        /// </summary>
        public const string COMPRESSING = "Compressing";
        
        /// <summary>
        /// Partially file copied
        /// </summary>
        public const string FILE_COPYING = "FileCopying";
        
        /// <summary>
        /// Compression Happened
        /// </summary>
        public const string ARCHIVING = "Archiving";
        
        /// <summary>
        /// preparing to copy restore applet
        /// </summary>
        public const string RESTORE_APPLET_COPYING = "RestoreAppletCopying";
        
        /// <summary>
        /// creating backup xml file and writing backup informations
        /// </summary>
        public const string HISTORY_UPDATING = "HistoryUpdating";
    }
}
