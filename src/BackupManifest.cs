/*
 * Defines the XML form of the manifest that BackupManager writes after an archive run and reads
 * back in GetLastBackupInfo. Element names differ from property names, so changing an attribute
 * stops existing files from mapping onto these properties.
 */
using System.Xml;
using System.Xml.Serialization;

namespace QualaDor
{
    [XmlRoot("BackupManifestRoot")]
    public class BackupManifest
    {
        [XmlElement("BackupFileName")]
        public string BackupName { get; set; }

        [XmlElement("TargetVolumeName")]
        public string VolumeName { get; set; }
        [XmlElement("CreateTime")]
        public string CreateTime { get; set; }

        [XmlElement("BackupFilesSize")]
        public long BackupFilesSize { get; set; }

        [XmlElement("BackupFilesCount")]
        public long BackupFilesCnt { get; set; }

        [XmlElement("FailedBackupFilesCount")]
        public long FailedBackupFilesCnt { get; set; }
    }
}
