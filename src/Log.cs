/*
 * Appends timestamped lines to launcher.log in the data folder, creating the folder first. A lock
 * keeps lines from concurrent threads whole, and any failure is dropped, so writing a log line
 * never throws.
 */
using System;
using System.Globalization;
using System.IO;

namespace MelriRix
{
    internal static class Log
    {
        private static readonly object Gate = new object();
        private static readonly string LogFile = Path.Combine(Installer.DataDir, "launcher.log");

        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Installer.DataDir);
                    File.AppendAllText(LogFile,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
