// Stand-in for the mailbox store that the main OS and the recovery environment share:
// <root>/mailbox.xml holds the locale, the warranty end date and the Wi-Fi networks.
// Also the driver bridge (service tag, from device.xml) and the user settings type.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Stubs;

namespace Mailbox
{
    [XmlRoot("Mailbox")]
    public class MainMailBox
    {
        private const string FileName = "mailbox.xml";
        private static readonly object sync = new object();
        private static MainMailBox instance;

        public string Locale { get; set; }

        public DateTime WarrantyEndDateTime { get; set; }

        public List<WifiNetwork> WifiNetworks { get; set; }

        /// <summary>
        /// Opens the mailbox once; an empty one when the machine has none.
        /// </summary>
        public static MainMailBox GetInstance()
        {
            lock (sync)
            {
                if (instance == null)
                {
                    instance = StubMachine.Read<MainMailBox>(FileName) ?? new MainMailBox();
                }
                return instance;
            }
        }

        public List<WifiNetwork> GetWifiNetworks()
        {
            return WifiNetworks;
        }

        public string GetLocale()
        {
            return Locale;
        }

        public DateTime GetWarrantyEndDateTime()
        {
            return WarrantyEndDateTime;
        }

        public void SetWarrantyEndDateTime(DateTime value)
        {
            WarrantyEndDateTime = value;
            StubMachine.Write(FileName, this);
        }

        /// <summary>
        /// Closes the mailbox; the next GetInstance opens it again.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                instance = null;
            }
        }
    }

    public class WifiNetwork
    {
        public string SSID { get; set; }
    }

    /// <summary>
    /// The logged-in user's settings; no members are read by the library.
    /// </summary>
    public class WindowsUserSettings
    {
    }

    public class DiagDriverBridge
    {
        public static readonly DiagDriverBridge Instance = new DiagDriverBridge();

        public string GetServiceTag()
        {
            return Device.Read().ServiceTag;
        }
    }
}
