/*
 * Hands out ArchiveExecution as a delegate that sleeps until a given time, runs an xcopy command
 * through ProcessUtil and logs whether it produced output.
 */
using System;
using CalraTor;

namespace Arc2015
{
    class ArcvJob
    {
        public Func<DateTime, string, string> ArcvItem
        {
            get { return new Func<DateTime, string, string>(ArchiveExecution); }
        }
        private string ArchiveExecution(DateTime backupAt, string command)
        {
            // Truncated toward zero: 2.7 seconds ahead gives 2, and a time already passed gives
            // zero or less, so there is no sleep.
            int execSec = (int)(backupAt- DateTime.Now).TotalSeconds;
            Utility.LogRecord.LogLines(string.Format("等待:{0} 秒後執行 {1}", execSec, command));
            if (execSec > 0)
                System.Threading.Thread.Sleep(execSec * 1000);
            string execCommand = " BackupAt:" + backupAt + ", XcopyCommand:" + command;
            string result = ProcessUtil.ExecuteXcopy(command);
            if (string.IsNullOrEmpty(result)) Utility.LogRecord.LogErrLines("執行Xcopy失敗!" + execCommand);
            else Utility.LogRecord.LogLines("已執行Xcopy!" + execCommand);
            // Returns "ok" whatever xcopy returned; a failure shows only in the error log.
            return "ok";
        }
    }

}
