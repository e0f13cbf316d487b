using System;

namespace LogWrapper
{
    /// <summary>
    /// Writes one line per call, with the time and the level, to standard error.
    /// </summary>
    public static class Logger
    {
        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Fatal(string message)
        {
            Write("FATAL", message);
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
        }
    }
}
