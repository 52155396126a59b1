using System;
using System.IO;
using BackupClnt;
using CalraTor;
using Newtonsoft.Json;
using PridaTix.Models;

namespace PridaTix
{
    public static class AppUtil
    {
        public static readonly LogSingleton Log = LogSingleton.InitLog(AppDomain.CurrentDomain.BaseDirectory + "\\Log\\PridaTix", "Log");

        public static readonly NXCopyProc NXCopyProc = new NXCopyProc("NXCopy");

        /// <summary>The account info the task form saved last (BackupSet.ShowPrevLoginSet reads it back).</summary>
        public static readonly string backupAccessInfoFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupAccessInfo.json");

        public static bool SaveBackupAccessInfo(BackupAccessInfo info)
        {
            try
            {
                File.WriteAllText(backupAccessInfoFile, JsonConvert.SerializeObject(info, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                Log.LogErrLines("SaveBackupAccessInfo Exception:" + ex);
                return false;
            }
        }
    }

    public static class SchxUtil
    {
        public static readonly LogSingleton Log = LogSingleton.InitLog(AppDomain.CurrentDomain.BaseDirectory + "\\Log\\PridaTix", "Schx");
    }

    /// <summary>The task list that BackupList shows: the tasks of the scheduler's client.</summary>
    public class JobLists : System.Collections.Generic.List<TaskItem>
    {
        /// <summary>The client of the list last built: it reads the task folder anew each time.</summary>
        public static SchxClient SchxClnt { get; private set; }

        public JobLists() : base((SchxClnt = new SchxClient(AppUtil.NXCopyProc)).ListAll()) { }
    }
}
