/*
 * Starts and stops two process-wide singletons under one lock. Start fetches Solter.Instance and
 * Fms2015Server.Instance only when not yet held, then starts the host outside the lock; Stop
 * disposes the host, then Solter, and clears both fields so a later Start fetches them again.
 */
using System.Diagnostics;
using CalraTor;

namespace BralaRia
{
    public static class Program
    {
        private static Solter solter = null;
        private static Fms2015Server ite2BackupHost = null;
        private static readonly object _lock = new object();

        public static void Start()
        {
            lock (_lock)
            {
                if (solter == null)
                {
                    solter = Solter.Instance;
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
                }
                if (ite2BackupHost == null)
                {
                    ite2BackupHost = Fms2015Server.Instance;
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
                }
            }

            // Runs on every Start call, including when the host was already held.
            if (ite2BackupHost != null) ite2BackupHost.Start();
        }

        public static void Stop()
        {
            lock (_lock)
            {
                if (ite2BackupHost != null)
                {
                    // Dispose errors are discarded so the field is still cleared and Solter is
                    // still disposed.
                    try
                    {
                        ite2BackupHost.Dispose();
                    }
                    catch
                    {
                    }
                    ite2BackupHost = null;
                }
                if (solter != null)
                {
                    try
                    {
                        solter.Dispose();
                    }
                    catch
                    {
                    }
                    solter = null;
                }
            }
        }
    } // Program
} // namespace
