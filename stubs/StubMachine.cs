// Stand-in helper: every stand-in in this project reads the machine folder named by the
// environment variable TORRITIX_STUB_ROOT (layout in README.md) through this class.
using System;
using System.IO;
using System.Xml.Serialization;

namespace Stubs
{
    internal static class StubMachine
    {
        /// <summary>
        /// Full path of a part of the machine folder, or null when TORRITIX_STUB_ROOT is unset.
        /// </summary>
        public static string PathOf(params string[] parts)
        {
            string root = Environment.GetEnvironmentVariable("TORRITIX_STUB_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            string path = Path.GetFullPath(root);
            foreach (string part in parts)
            {
                path = Path.Combine(path, part);
            }
            return path;
        }

        /// <summary>
        /// Reads an XML file of the machine folder, or null when it is missing.
        /// </summary>
        public static T Read<T>(string fileName) where T : class
        {
            string path = PathOf(fileName);
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public static void Write<T>(string fileName, T value)
        {
            using (FileStream stream = File.Create(PathOf(fileName)))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
        }
    }
}
