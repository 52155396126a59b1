using System;
using System.Configuration;
using System.IO;
using System.ServiceProcess;
using BackupClnt;
using CalraTor;

namespace Arc2015
{
    /// <summary>
    /// The scheduler service: SchxTaskMain sweeps the task files and runs NXCopy on them;
    /// the custom commands 128 (check now) and 129 (delete now) go to SrvCustomCommand.
    /// </summary>
    public class PowerNasBackupService : ServiceBase
    {
        private static readonly string IsMoveExpiredStr = ConfigurationManager.AppSettings["IsMoveExpired"];
        private readonly SrvCustomCommandBase customCommand = new SrvCustomCommand();
        private readonly NXCopyProc execProc = new NXCopyProc("NXCopy");

        public PowerNasBackupService()
        {
            ServiceName = execProc.GetServiceName();
        }

        /// <summary>
        /// Accepts whatever bool.TryParse accepts ("true"/"false", any case) and also "1". A
        /// missing setting or any other text gives false.
        /// </summary>
        private static bool GetIsMoveExpired()
        {
            bool r = false;
            bool.TryParse(IsMoveExpiredStr, out r);
            return r || IsMoveExpiredStr == "1";
        }

        protected override void OnStart(string[] args)
        {
            // A service starts with the system directory as its current directory, so relative
            // paths are pinned to the executable's folder before anything else runs.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            SchxConfig.IsMoveExpired = GetIsMoveExpired();
            new SchxTaskMain(execProc).Start();
        }

        protected override void OnCustomCommand(int command)
        {
            customCommand.ExecuteCommand(command);
        }

        static void Main()
        {
            ServiceBase.Run(new PowerNasBackupService());
        }
    }
}
