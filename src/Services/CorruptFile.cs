/*
 * Moves a file that could not be read out of the way under a timestamped name, returning the new
 * path, or the original path if the move fails.
 */
using System;
using System.IO;
using JalsaVia.Security;

namespace JalsaVia.Services
{
    public static class CorruptFile
    {
        public static string SetAside(string path)
        {
            // Local time to the second: setting aside the same path twice within one second gives
            // the same name, so the move fails and is logged.
            string renamed = path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try
            {
                File.Move(path, renamed);
                return renamed;
            }
            catch (Exception ex)
            {
                Logger.Log("[Store] Could not set aside corrupt file " + path + ": " + ex.Message);
                return path;
            }
        }
    }
}
