// Stand-in for the hardware, driver and network queries of the recovery environment:
// <root>/device.xml describes the device; a missing file or element reads as null.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml.Serialization;
using Stubs;

namespace Stubs
{
    /// <summary>
    /// The content of device.xml.
    /// </summary>
    public class Device
    {
        public string BIOSVersion { get; set; }
        public string SystemModel { get; set; }
        public string ServiceTag { get; set; }
        public utilities.MainOSVersion MainOS { get; set; }
        public string KeyboardLayout { get; set; }
        public string Language { get; set; }
        public string TimeZoneId { get; set; }
        public List<Rectangle> Screens { get; set; }
        public List<utilities.DevInfo> Devices { get; set; }
        public List<NTCore.WifiAccessPoint> AccessPoints { get; set; }
        [XmlArrayItem("SSID")]
        public List<string> ConnectedAccessPoints { get; set; }

        /// <summary>
        /// The device, with no facts when the machine has no device.xml.
        /// </summary>
        internal static Device Read()
        {
            return StubMachine.Read<Device>("device.xml") ?? new Device();
        }
    }
}

namespace utilities
{
    public class DevInfo
    {
        public string Name { get; set; }
    }

    public class MainOSVersion
    {
        public string CurrentVersion { get; set; }
        public string CurrentBuildNumber { get; set; }
    }

    public static class HardwareInfo
    {
        public static List<DevInfo> GetAllDeviceInfo()
        {
            return Device.Read().Devices;
        }

        public static string GetBIOSVersion()
        {
            return Device.Read().BIOSVersion;
        }

        public static string GetSystemModel()
        {
            return Device.Read().SystemModel;
        }

        public static List<Rectangle> GetScreenResolution()
        {
            return Device.Read().Screens;
        }

        /// <summary>
        /// The main OS's version; its values are null when the machine names none.
        /// </summary>
        public static MainOSVersion GetMainOSVersion(string mainOSRoot)
        {
            return Device.Read().MainOS ?? new MainOSVersion();
        }
    }

    public static class TimeZoneSARemediation
    {
        /// <summary>
        /// The zone that device.xml names, found on this machine; false when there is none.
        /// </summary>
        public static bool GetSystemTimeZone(out TimeZoneInfo timeZone)
        {
            timeZone = null;
            string id = Device.Read().TimeZoneId;
            if (id == null)
            {
                return false;
            }
            try
            {
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(id);
                return true;
            }
            catch (TimeZoneNotFoundException)
            {
                return false;
            }
        }
    }

    public static class UserPreference
    {
        public static string GetKeyboardLayoutName()
        {
            return Device.Read().KeyboardLayout;
        }

        public static CultureInfo GetSystemNonUnicodeLanguage()
        {
            string language = Device.Read().Language;
            return language == null ? null : new CultureInfo(language);
        }
    }
}

namespace NTCore
{
    public class WifiAccessPoint
    {
        public string SSID { get; set; }
    }

    public class NTManager
    {
        public static readonly NTManager Instance = new NTManager();

        public List<string> GetAllConnectedAPs()
        {
            return Device.Read().ConnectedAccessPoints;
        }

        /// <summary>
        /// The access points in range; the rescan flag changes nothing here.
        /// </summary>
        public List<WifiAccessPoint> GetAllAccessPoints(bool rescan)
        {
            return Device.Read().AccessPoints;
        }
    }
}
