using System;
using System.IO;

namespace JalsaVia.Security
{
    /// <summary>
    /// Process-wide log file: one timestamped line per call, appended to a
    /// daily file in the folder given to <see cref="Init"/>. Thread-safe and
    /// never throws; lines logged before Init go to the debug output only.
    /// </summary>
    public static class Logger
    {
        private static readonly object Lock = new object();
        private static string _logDir;

        public static void Init(string logDir)
        {
            lock (Lock)
            {
                try
                {
                    Directory.CreateDirectory(logDir);
                    _logDir = logDir;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("[Logger] Init failed: " + ex.Message);
                }
            }
        }

        public static void Log(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
            lock (Lock)
            {
                try
                {
                    if (_logDir == null)
                    {
                        System.Diagnostics.Debug.WriteLine(line);
                        return;
                    }
                    File.AppendAllText(Path.Combine(_logDir, "jalsavia-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        line + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("[Logger] Write failed: " + ex.Message);
                }
            }
        }
    }
}
