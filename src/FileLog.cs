using System;
using BepInEx.Logging;

namespace PenPosts
{
    /// <summary>
    /// Writes a line straight to the BepInEx disk log, falling back to a debug line on the source.
    /// </summary>
    internal static class FileLog
    {
        private static DiskLogListener s_disk;
        private static bool s_looked;

        internal static void Info(ManualLogSource src, string msg)
        {
            try
            {
                if (!s_looked)
                {
                    // Set before the search so it runs at most once, even if it throws; a disk
                    // listener added later is never found.
                    s_looked = true;
                    foreach (ILogListener l in Logger.Listeners)
                    {
                        DiskLogListener d = l as DiskLogListener;
                        if (d != null)
                        {
                            s_disk = d;
                            break;
                        }
                    }
                }
                if (s_disk != null)
                {
                    // Only the disk listener receives this event; other listeners never see it.
                    s_disk.LogEvent(src, new LogEventArgs(msg, LogLevel.Info, src));
                    return;
                }
            }
            catch (Exception)
            {
                // Fall through to the BepInEx log.
            }
            try
            {
                // Reached when no disk listener exists or writing to it threw.
                if (src != null) src.LogDebug(msg);
            }
            catch (Exception)
            {
            }
        }
    }
}
