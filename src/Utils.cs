/*
 * Recognizes disk-full IO errors anywhere in an exception chain, mapping them to -2 and anything
 * else to -1, and tells whether the device model from HardwareInfo starts with Alienware.
 */
using System;
using System.IO;

namespace utilities
{
    public static class Utils
    {
        private const int ERROR_HANDLE_DISK_FULL = 39;
        private const int ERROR_DISK_FULL = 112;

        /// <summary>
        /// -2 when the exception, or one inside it, is a disk-full IOException; else -1.
        /// </summary>
        public static int HandleIOException(Exception exception)
        {
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                // The low 16 bits of a Win32-derived HResult hold the Win32 code: 0x80070070 masks
                // to 0x70, which is 112, so it returns -2.
                int code = e.HResult & 0xFFFF;
                if (e is IOException && (code == ERROR_DISK_FULL || code == ERROR_HANDLE_DISK_FULL))
                {
                    return -2;
                }
            }
            return -1;
        }

        public static bool IsAlienware()
        {
            string model = HardwareInfo.GetSystemModel();
            // A model of null, when the device facts name none, reads as false instead of
            // throwing.
            return model != null && model.StartsWith("Alienware");
        }
    }
}
