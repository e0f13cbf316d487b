// Stand-in for the main OS's user profiles: each folder under <root>/Users is one user;
// Documents, Music, Pictures and Videos are its standard libraries, its other folders the
// additional ones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs;

namespace Torritix.SARemediation.Profile
{
    public class MainOSProfile
    {
        private static readonly object sync = new object();
        private static MainOSProfile instance;
        private readonly List<WinUserProfile> users;

        private MainOSProfile()
        {
            string usersFolder = StubMachine.PathOf("Users");
            if (usersFolder != null && Directory.Exists(usersFolder))
            {
                users = Directory.GetDirectories(usersFolder).OrderBy(x => x)
                    .Select(folder => new WinUserProfile(folder)).ToList();
            }
        }

        /// <summary>
        /// One instance; refresh reads the Users folder again.
        /// </summary>
        public static MainOSProfile GetInstance(bool refresh)
        {
            lock (sync)
            {
                if (instance == null || refresh)
                {
                    instance = new MainOSProfile();
                }
                return instance;
            }
        }

        /// <summary>
        /// Null when the machine has no Users folder.
        /// </summary>
        public List<WinUserProfile> GetAllWinUsersProfile()
        {
            return users;
        }
    }

    public class WinUserProfile
    {
        private static readonly string[] StandardLibraries = { "Documents", "Music", "Pictures", "Videos" };
        private readonly string folder;

        public WinUserProfile(string folder)
        {
            this.folder = folder;
            UserName = Path.GetFileName(folder);
            Domain = Environment.MachineName;
            SID = "S-1-5-21-" + (uint)UserName.GetHashCode();
        }

        public string UserName { get; private set; }

        public string Domain { get; private set; }

        public string SID { get; private set; }

        /// <summary>
        /// The two flags of the host's call change nothing in this stand-in.
        /// </summary>
        public void GetWindowsLibraries(ref List<WindowsLibrary> standard, ref List<WindowsLibrary> additional,
            bool firstFlag, bool secondFlag)
        {
            foreach (string name in StandardLibraries)
            {
                standard.Add(new WindowsLibrary(name, Path.Combine(folder, name)));
            }
            foreach (string other in Directory.GetDirectories(folder).OrderBy(x => x))
            {
                if (!StandardLibraries.Contains(Path.GetFileName(other)))
                {
                    additional.Add(new WindowsLibrary(Path.GetFileName(other), other));
                }
            }
        }
    }

    public class WindowsLibrary
    {
        public WindowsLibrary(string name, string location)
        {
            Name = name;
            Locations = new List<SaveLocation> { new SaveLocation { URL = location } };
        }

        public string Name { get; private set; }

        public List<SaveLocation> Locations { get; private set; }
    }

    public class SaveLocation
    {
        /// <summary>
        /// Full path of the library's folder.
        /// </summary>
        public string URL { get; set; }
    }
}
