/*
 * Keeps one lazily created, process-wide backup object. The first read of Instance sets the
 * working directory from app settings, starts the log and loads the XML config. Dispose clears the
 * instance, so the next read builds a new one.
 */
using System;
using System.Configuration;
using System.IO;
using BralaRia.Config;
using CalraTor;

namespace BralaRia
{
    /// <summary>
    /// The backup side of the NAS listener service: creating it loads its SolterBackup config (Ite2XmlConfig).
    /// </summary>
    public class Solter : IDisposable
    {
        public const string XMLCONFIGFILENAME = "SolterBackup.xml";
        private static readonly object _lock = new object();
        private static Solter _instance = null;
        public static LogSingleton _log;

        public static Solter Instance
        {
            get
            {
                // The lock lets threads racing on the first access create only one instance.
                lock (_lock)
                {
                    if (_instance == null) _instance = new Solter();
                    return _instance;
                }
            }
        }

        public Ite2XmlConfig Config { get; private set; }

        private Solter()
        {
            // This runs before the config is loaded, so later relative paths resolve against
            // FmsWorkPath, or the program's folder when that setting is absent.
            Directory.SetCurrentDirectory(ConfigurationManager.AppSettings["FmsWorkPath"] ?? AppDomain.CurrentDomain.BaseDirectory);
            // With no LogFileBasePath setting, the log path becomes "log\Solter".
            _log = LogSingleton.InitLog((ConfigurationManager.AppSettings["LogFileBasePath"] ?? "log") + "\\Solter", "Solter");
            Config = Ite2XmlConfig.Instance;
            _log.Log("Solter started, backup target: " + Config.TargetPath);
        }

        public void Dispose()
        {
            lock (_lock) _instance = null;
            _log.Stop();
        }
    }
}
