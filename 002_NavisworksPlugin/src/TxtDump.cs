/*
 * Appends timestamped lines to a text log whose path is held in a static field. If no path has
 * been set, the first write creates a default file in the temp folder. The whole log can be read
 * back as one string.
 */
using System;
using System.IO;

namespace NavisworksPlugin
{
    public class TxtDump
    {
        private static string path;

        public static string GetLog()
        {
            // Returns an empty string when no path is set or the file is missing, rather than
            // letting ReadAllText throw.
            if (path == null || !File.Exists(path))
            {
                return "";
            }

            return File.ReadAllText(path);
        }
        public static void SetPath(string path)
        {
            if(path == null)
            {
                var tempPath = System.IO.Path.GetTempPath();
                var fileName = "CalbedexBIM-Navisworks-log.txt";
                var logPath = System.IO.Path.Combine(tempPath, fileName);
                if (File.Exists(logPath))
                {
                    // Deleting the old file makes each default-path setup start a fresh log
                    // instead of appending to a previous one.
                    File.Delete(logPath);
                }
                // This assigns the parameter, which shadows the field; the field itself is set on
                // the next line.
                path = logPath;
            }
            TxtDump.path = path;
        }

        public static void WriteLine(string line)
        {
            if(path == null)
            {
                SetPath(null);
            }
            // Each line is prefixed with the local time and ends with CRLF.
            lock(path)
                File.AppendAllText(path, $"{DateTime.Now} {line}\r\n");
        }
    }
}
