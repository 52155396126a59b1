/*
 * Reloads logging switches from appSettings on a timer. NeedReset lets a caller-held timestamp
 * trip at most once per ten-minute window. On each trip it re-reads VerboseLog and DebugSignal
 * into AbstractStateObject under a shared lock.
 */
using System;
using System.Configuration;

namespace CalraTor
{
    public class AbstractFmsController : IFmsController
    {
        private static object locker = new object();
        /// <summary>
        /// Starts eleven minutes in the past so the first reload always reads the settings.
        /// </summary>
        private static DateTime prevAppTime = DateTime.Now.AddMinutes(-11);

        public virtual DateTime LastResetTime
        {
            get { return DateTime.Now; }
        }

        /// <summary>
        /// The time is checked again inside the lock so two threads that pass the first check
        /// together do not both reload. refTime is passed by ref so the caller's own field moves
        /// ten minutes ahead.
        /// </summary>
        public static bool NeedReset(ref DateTime refTime)
        {
            bool needReset = false;
            DateTime now = DateTime.Now;
            if (now > refTime)
            {
                lock (locker)
                {
                    if (now > refTime)
                    {
                        readAppSetting(now);
                        needReset = true;
                        refTime = now.AddMinutes(10);
                    }
                }
            }
            return needReset;
        }

        private static void readAppSetting(DateTime now)
        {
            // Has its own ten-minute gate, so callers holding different refTime values still
            // reload at most once per window.
            if (now > prevAppTime)
            {
                ConfigurationManager.RefreshSection("appSettings");
                string configValue = ConfigurationManager.AppSettings["VerboseLog"];
                if (!string.IsNullOrEmpty(configValue))
                {
                    // VerboseLog changes only when the key has a value, while DebugSignal is
                    // cleared when its key is absent or empty.
                    if (configValue.Trim().ToLower() == "true") AbstractStateObject.VerboseLog = true;
                    else AbstractStateObject.VerboseLog = false;
                }
                configValue = ConfigurationManager.AppSettings["DebugSignal"];
                if (!string.IsNullOrEmpty(configValue)) AbstractStateObject.DebugSignal = configValue;
                else AbstractStateObject.DebugSignal = string.Empty;
                prevAppTime = now.AddMinutes(10);
            }
        }
    }
}
