using System;
using System.IO;

namespace SybeZo.DeskLink
{
    /// <summary>
    /// Appends timestamped lines to SybeZo.DeskLink.scan.log in the temp folder.
    /// </summary>
    static class ScanLog
    {
        public static readonly string FilePath = Path.Combine(Path.GetTempPath(), "SybeZo.DeskLink.scan.log");

        public static void Write(string message)
        {
            File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
