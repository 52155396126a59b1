using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CalraTor;
using static CalraTor.Utility;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace Arc2015
{
    public class DailyTask
    {
        #region field define

        private DateTime today = DateTime.Now.Date;
        /// <summary>
        /// 從啟動到目前為止 Job Id集合
        /// </summary>
        private List<string> Autolist = new List<string>(10000);

        /// <summary>
        /// Static initializers run in textual order, so this setting is read before GetIsExecLoop
        /// uses it on the next line; the same pairing holds for the verbose and archive-days
        /// settings below.
        /// </summary>
        private static readonly string IsExecLoopStr = ConfigurationManager.AppSettings["IsExecLoop"];
        /// <summary>
        /// When true, every schedule file is re-read on each cycle and any unexpired non-Now item
        /// is run immediately instead of being queued for its run time.
        /// </summary>
        public static bool IsExecLoop = GetIsExecLoop();

        /// <summary>
        /// Paths already examined since the last date change in non-loop mode; RunCheck replaces it
        /// at the end of each cycle, so files that no longer exist drop out.
        /// </summary>
        private List<string> checkedJobs = new List<string>(10000);
        /// <summary>
        /// Working list for a single RunCheck pass; it is set to null once the pass ends.
        /// </summary>
        private List<string> exeChkJobs = new List<string>(10000);
        private static readonly string verboseLogStr = ConfigurationManager.AppSettings["IsVerboseLog"];
        public static bool IsVerboseLog = GetIsVerboseLog();
        private static readonly string toArcOverDaysStr = ConfigurationManager.AppSettings["ToArcOverDays"];
        /// <summary>
        /// Number of extra days after an item's expiry time before its schedule file is moved to
        /// the archive directory.
        /// </summary>
        private static int ToArcOverDays = GetToArcOverDays();
        /// <summary>
        /// Wraps RunNow so it can be started asynchronously with BeginInvoke; RunCheck assigns it
        /// on first use.
        /// </summary>
        private static Func<TaskItem, bool> RunNowFunctor;
        /// <summary>
        /// Time of the check in progress; IsTodayTask, checkTodayTask, DeletePastTodos and
        /// MoveExpired (for the archive folder name) all read it, so RunCheck must set it before
        /// any file is checked.
        /// </summary>
        private DateTime currentChkTime;
        #endregion
        #region private function

        /// <summary>
        /// Accepts any text bool.TryParse accepts as true, or the literal "1"; a missing key or any
        /// other text yields false because a failed TryParse leaves r false.
        /// </summary>
        private static bool GetIsExecLoop()
        {
            bool r = false;
            bool.TryParse(IsExecLoopStr, out r);
            return r || IsExecLoopStr == "1";
        }

        private static bool GetIsVerboseLog()
        {
            bool r = false;
            bool.TryParse(verboseLogStr, out r);
            return r || verboseLogStr == "1";
        }

        /// <summary>
        /// Empty or missing text parses as "1"; unparsable text leaves result at 0 and returns 0; a
        /// negative value becomes 1. For example, "5" gives 5, "" gives 1, "abc" gives 0 and "-3"
        /// gives 1.
        /// </summary>
        private static int GetToArcOverDays()
        {
            int result;
            int.TryParse(string.IsNullOrEmpty(toArcOverDaysStr) ? "1" : toArcOverDaysStr, out result);
            return result >= 0 ? result : 1;
        }


        #region Todo Data

        private static List<TaskItem> Todolist
        {
            get { return TodoJobRecord.Todolist; }
        }

        private static TaskItem GetTodoBySchxId(Guid id)
        {
            TaskItem data = null;
            lock (TodoJobRecord.Locker)
            {
                data = Todolist.FirstOrDefault(o => o.Id == id);
            }
            return data;
        }

        /// <summary>
        /// 刪除舊的待辦工作.
        /// </summary>
        private void DeletePastTodos()
        {
            if (Todolist.Count > 0)
            {
                //刪除Todolist過期資料.
                int delCount = TodoJobRecord.RemoveTodo(o =>
                    ((o.RunAt.HasValue && o.RunAt.Value.Date != today)
                    || (o.ScheduleMode == ScheduleMode.Now && o.StartDate.Date != today)
                    || (o.ScheduleMode == ScheduleMode.Auto && (o.StartDate > currentChkTime || currentChkTime > o.EndDate))));
                if (delCount > 0)
                {
                    Log.AddInfo("Remove past Todolist data! Remove count:{0}", delCount);
                }

                //刪除TaskArcList過期資料.
                List<archiveJob<string>> delList = null;
                // The list is copied under the lock so that each DeleteTask call runs outside it;
                // entries with a RunAt on any day other than today are removed.
                lock (TaskArc.Locker)
                {
                    delList = TaskArc.TaskArcList.Where(o => o.RunAt.Date != today).ToList();
                }
                foreach (var item in delList)
                {
                    TaskArc.DeleteTask(item.Id, false);
                    Log.AddInfo("Remove past TaskArcList data! Id:{0}, runAt:{1}", item.Id, item.RunAt);
                }
            }
        }

        /// <summary>
        /// Raised on a system clock change. Clearing checkedJobs makes the next cycle re-read every
        /// schedule file, and emptying the queue lets that cycle queue items again from their
        /// files.
        /// </summary>
        void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            Log.AddInfo("Time changed! It is now:" + DateTime.Now);
            checkedJobs = new List<string>();
            DeleteAllTodos(); //由於秒數會歸0，所以直接刪除，交由下個檢查週期，由驅動檔重新建立.
        }

        /// <summary>
        /// 刪除待辦工作.
        /// </summary>
        private static void DeleteAllTodos()
        {
            if (Todolist.Count > 0)
            {
                //刪除TaskArcList過期資料.
                List<archiveJob<string>> delList = null;
                lock (TaskArc.Locker)
                {
                    delList = TaskArc.TaskArcList.ToList();
                }
                foreach (var item in delList)
                {
                    TaskArc.DeleteTask(item.Id, false);
                    Log.AddInfo("Remove wait TaskArcList data! Id:{0}, runAt:{1}", item.Id, item.RunAt);
                }
            }
        }
        #endregion


        #endregion


        #region public function
        
        /// <summary>
        /// Run check
        /// </summary>
        /// <param name="now"></param>
        public void RunCheck(DateTime now)
        {
            try
            {
                // SystemEvents.TimeChanged is static, so removing the handler before adding it
                // keeps exactly one subscription for this instance across repeated RunCheck calls;
                // removing an unregistered handler does nothing.
                SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
                SystemEvents.TimeChanged += SystemEvents_TimeChanged;
                // Only non-loop mode tracks the day; loop mode re-reads every file anyway, so it
                // has no per-day state to reset.
                if (!IsExecLoop && now.Date != today.Date)
                {
                    today = now.Date;
                    Log.AddInfo("Today changed! Today:" + today.ToString("yyyy/MM/dd"));
                    checkedJobs.Clear();
                    DeletePastTodos();
                }
                currentChkTime = now;
                Log.AddInfo("Check time:" + currentChkTime.ToString("yyyy/MM/dd HH:mm:ss"));

                if (RunNowFunctor == null) RunNowFunctor = RunNow;

				//delete the task by Trigger.json
                DeleteSchxTask();
				//Stat to check the task.
                var schdCfgs = Directory.GetFiles(SchxConfig.SchdDir, "*.json");
                if (IsExecLoop) exeChkJobs = schdCfgs.ToList();
                else
                {
                    // Non-loop mode checks only files not seen since the last reset, plus the
                    // Auto-mode paths in Autolist, which must be rechecked every cycle.
                    exeChkJobs = schdCfgs.Where(o => !checkedJobs.Contains(o)).ToList();
                    exeChkJobs.AddRange(Autolist);
                }
						
                foreach (var cfgPath in exeChkJobs)
                {
                    try
                    {
                        // A listed path can disappear before it is processed, for example when a
                        // trigger deletes it or MoveExpired archives it, so the file is tested
                        // again here.
                        if (File.Exists(cfgPath))
                        {
                            Log.AddInfo("Check path:{0}", cfgPath);
                            checkTodayTaskFromFile(cfgPath);
                        }
                        else
                            Log.AddInfo("Check path:{0}, file does not exist!", cfgPath);
                    }
                    catch (Exception ex)
                    {
                        Ite2EventLog.WriteError(String.Format("DailyTask RunCheck foreach config Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}\r\ncfgPath:{3}", ex.ToString(), ex.Source, ex.StackTrace, cfgPath), 4000);
                        Log.AddError(ex, "DailyTask RunCheck foreach config Exception, cfgPath:{0}", cfgPath);
                        // A file that throws is dropped from schdCfgs, so it stays out of
                        // checkedJobs and is retried on the next cycle. For example, with files a,
                        // b and c where b throws, checkedJobs becomes a and c.
                        schdCfgs = schdCfgs.Where(o => o != cfgPath).ToArray();
                    }
                }
                exeChkJobs = null;
                // Replacing checkedJobs, rather than appending to it, makes it mirror the current
                // directory listing minus failed files.
                if (!IsExecLoop) checkedJobs = schdCfgs.ToList();
            }
            catch (Exception e)
            {
                Ite2EventLog.WriteError(String.Format("DailyTask RunCheck Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", e.ToString(), e.Source, e.StackTrace), 4000);
                Log.AddError(e, "DailyTask RunCheck Exception");
            }
        }

        private static SchxData GetSchxDataByFile(string cfgPath)
        {
            SchxData schxData = null;
            lock (TodoJobRecord.Locker)
            {
                string dataStr = File.ReadAllText(cfgPath);
                schxData = JsonConvert.DeserializeObject<SchxData>(dataStr);
            }
            return schxData;
        }

        /// <summary>
        /// Any exception, including the one raised when deserialization yields null, propagates to
        /// RunCheck's per-file catch; otherwise the method always returns true.
        /// </summary>
        private bool checkTodayTaskFromFile(string cfgPath)
        {
            SchxData schxData = GetSchxDataByFile(cfgPath);
            checkTodayTask(schxData.TaskItem);
            return true;
        }

        /// <summary>
        /// With RunAt set, expiry is the EndDate's date combined with RunAt's time of day: an
        /// EndDate on day D at 00:00 with RunAt 14:30 expires at D 14:30. Without RunAt, EndDate
        /// itself is used.
        /// </summary>
        private static DateTime GetSchxExpiryTime(TaskItem schxItem)
        {
            //不論是立即或排程工作，設定runAt時已過時，仍要執行.
            return schxItem.RunAt.HasValue ? schxItem.EndDate.Date.Add(schxItem.RunAt.Value.TimeOfDay) : schxItem.EndDate;
        }

        /// <summary>
        /// Completion callback for Now-mode runs; AsyncState carries the Guid passed to
        /// BeginInvoke, and the file is archived whatever RunNow returned. It runs after RunNow's
        /// rewrite of the file, so the archived copy carries IsJoined.
        /// </summary>
        private void RunNowFinal(IAsyncResult ar)
        {
            var id = (Guid)ar.AsyncState;
            MoveExpired(id);
        }

        /// <summary>
        /// Does nothing unless SchxConfig.IsMoveExpired is set. The file moves to ArchiveDir under
        /// a yyyyMMdd folder named from currentChkTime, and a missing source file counts as
        /// success. The method always returns true.
        /// </summary>
        private bool MoveExpired(Guid id)
        {
            if (SchxConfig.IsMoveExpired)
            {
                string srcPath = Path.Combine(SchxConfig.SchdDir, id + ".json");
                string destPath = Path.Combine(SchxConfig.ArchiveDir, currentChkTime.ToString("yyyyMMdd"), Path.GetFileName(srcPath));
                bool bSuc = false;
                lock (TodoJobRecord.Locker)
                {
                    if (File.Exists(srcPath))
                        bSuc = FileUtil.MoveFile(srcPath, destPath, true);
                    else
                    {
                        bSuc = true;
                        Log.AddInfo("No move to ArchiveDir! File does not exist! Id:" + id);
                    }
                }
                if (!bSuc) Log.AddInfo("Expired! Move to ArchiveDir Err! Id:" + id);
            }
            return true;
        }

        private bool checkTodayTask(TaskItem schxItem)
        {
            // The order of branches matters: Now mode first, then loop-mode immediate runs, then
            // expiry, then the day-schedule decision.
            var id = schxItem.Id;
            //立即執行
            if (schxItem.ScheduleMode == ScheduleMode.Now)
            {
                // Now-mode items skip the expiry and day checks here; RunNow itself refuses items
                // whose StartDate is not today or that are already marked IsJoined.
                RunNowFunctor.BeginInvoke(schxItem, RunNowFinal, id);
                return true;
            }

            DateTime schxExpiryTime = GetSchxExpiryTime(schxItem);
            if (IsExecLoop && currentChkTime <= schxExpiryTime)
            {
                RunNowFunctor.BeginInvoke(schxItem, null, null);
                return true;
            }

            var cfgPath = Path.Combine(SchxConfig.SchdDir, id + ".json");
            // Once expired, an item leaves Autolist, and its file is archived on a thread-pool
            // task only after ToArcOverDays more days have passed. For example, with expiry at D
            // 14:30 and ToArcOverDays 1, the file stays until a check after D+1 14:30.
            if (schxExpiryTime < currentChkTime)
            {
                //自動排程工作過期刪除.
                if (schxItem.ScheduleMode == ScheduleMode.Auto
                    && Autolist.Count(o => o == cfgPath) > 0)
                {
                    Autolist.Remove(cfgPath);
                    Log.AddInfo("Auto Expired, remove Autolist success! Id:" + id);
                }

                //過期一個天數之後的工作，會由SchdTask驅動檔Log 是否已執行或未執行成功則移到 ArchiveDir目錄.
                if(schxExpiryTime.AddDays(ToArcOverDays) < currentChkTime)
                    (new Task<bool>(() => MoveExpired(id))).Start();
                return true;
            }

            // Recording an in-window Auto item in Autolist keeps it checked on later non-loop
            // cycles, even though its file is already in checkedJobs.
            if (schxItem.ScheduleMode == ScheduleMode.Auto)
            {
                if (Autolist.Count(o => o == cfgPath) == 0)
                {
                    Autolist.Add(cfgPath);
                    Log.AddInfo("Add Autolist success! Id:" + id);
                }
            }
        
            if (IsTodayTask(schxItem))
            {
                //自動排程執行
                if (schxItem.ScheduleMode == ScheduleMode.Auto)
                {
                    RunNowFunctor.BeginInvoke(schxItem, null, null);
                    return true;
                }

                bool bSuc = AddTodoList(schxItem);
                if (bSuc) JoinAwaitTask(schxItem);
            }
            else
            {
                if (IsVerboseLog) Log.AddNote("It's not todo task.Id:{0}", id);
                DeleteAwaitTask(schxItem);
                Log.AddInfo("Delete not today todolist. Deleted Id:{0}", id);
            }
            return true;
        }

        #region TaskArc Data

        private bool IsTodayTask(TaskItem schxItem)
        {
            bool isRun = false;
            try
            {
                // Formatting and parsing drops the seconds, so 14:30:45 becomes 14:30. runAt is
                // then rebuilt on today's date from StrRunAt, which makes the comparison depend
                // only on the time of day.
                var currTime = DateTime.Parse(currentChkTime.ToString("yyyy/MM/dd HH:mm"));

                //設定特定時間執行時，到目前工作檢查時間為止已過，
                var runAt = schxItem.RunAt.HasValue
                    ? DateTime.Parse(currTime.ToShortDateString() + " " + schxItem.StrRunAt)
                    : schxItem.RunAt;

                // The item must be within its StartDate to EndDate range and either have a runAt
                // not yet passed or be in Auto mode. With runAt 14:30, a check at 14:30 passes and
                // one at 14:31 fails.
                if (schxItem.StartDate <= currTime && currTime <= schxItem.EndDate
                    && ((runAt.HasValue && currTime <= runAt) || schxItem.ScheduleMode == ScheduleMode.Auto))
                {
                    //Today is between time work.
                    if (schxItem.TodayIsBetween)
                    {
                        // For TodayIsBetween items, the answer rests only on the time-of-day
                        // window, and the weekend and mode checks below are skipped. With a window
                        // of 08:00 to 17:00, a check at 12:00 returns true.
                        if (IsVerboseLog && schxItem.StartDate.TimeOfDay <= currTime.TimeOfDay &&
                            currTime.TimeOfDay <= schxItem.EndDate.TimeOfDay)
                            Log.AddInfo("Current is today between time work. Id:{0}", schxItem.Id);
                        return schxItem.StartDate.TimeOfDay <= currTime.TimeOfDay &&
                            currTime.TimeOfDay <= schxItem.EndDate.TimeOfDay;
                    }

                    //Exclude week of Holiday
                    if (schxItem.ExcludeHolidays
                        && (currTime.DayOfWeek == DayOfWeek.Saturday
                            || currTime.DayOfWeek == DayOfWeek.Sunday))
                    {
                        // Only Saturday and Sunday count as excluded days.
                        return false;
                    }

                    if (schxItem.ScheduleMode == ScheduleMode.Auto)
                    {
                        // Auto items are due on every day within their range.
                        return true;
                    }

                    // Any exception in the mode checks, such as dividing by a SchInterval of 0 in
                    // Day or Month mode or a non-digit in SchParam, is caught below and yields
                    // false.
                    long weekDiff, daysDiff;
                    List<string> monDaysList;
                    switch (schxItem.ScheduleMode)
                    {
                        case ScheduleMode.Day:
                            // TimeSpan.Days counts whole days, so time of day matters. With
                            // StartDate D 09:00 and interval 3, a check at D+6 10:00 gives 6 and
                            // runs, while one at D+6 08:00 gives 5 and does not.
                            if (currTime.Subtract(schxItem.StartDate).Days % schxItem.SchInterval == 0)
                                isRun = true;
                            break;
                        case ScheduleMode.Week:
                            //每次間若為0.則為週間不同天數執行，由DaysOfWeek字串判別。
                            weekDiff = DateAndTime.DateDiff(DateInterval.WeekOfYear, new DateTime(schxItem.StartDate.Year, 1, 1),
                                schxItem.StartDate, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);//first day on Sunday
                            // Both week numbers count from January 1 of StartDate's year with
                            // Sunday-start weeks, so the difference keeps counting into later
                            // years. An interval of 0 means every week; with interval 2, start
                            // week 3 and current week 7, the difference 4 runs.
                            daysDiff = DateAndTime.DateDiff(DateInterval.WeekOfYear, new DateTime(schxItem.StartDate.Year, 1, 1),
                                currTime, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
                            if (schxItem.SchInterval == 0 || (daysDiff - weekDiff) % schxItem.SchInterval == 0)
                            {
                                //day of week format （0=Sun，1=Mon，.... 6=Sat）
                                var daysOfWeeks = schxItem.SchParam.ToCharArray().Select(p => (DayOfWeek)int.Parse(p.ToString())).ToList();
                                // Each SchParam character is a digit, 0 for Sunday to 6 for
                                // Saturday, so "135" selects Monday, Wednesday and Friday.
                                if (daysOfWeeks.Contains(currentChkTime.DayOfWeek)) //星期幾
                                    isRun = true;
                            }
                            break;
                        case ScheduleMode.Month:
                            //By month only current day. 2011/5/29
                            monDaysList = schxItem.SchParam.SplitByLength(2).ToList();
                            // SchParam is split with SplitByLength(2), and each piece is compared
                            // with the zero-padded day of the month produced by "dd".
                            if (monDaysList.Contains(currTime.ToString("dd")))
                            {
                                // Counts months elapsed since StartDate. From March of one year to
                                // January of the next gives 12 + 1 - 3 = 10, which runs with an
                                // interval of 5 or 10.
                                if (((currTime.Year - schxItem.StartDate.Year) * 12 + currTime.Month - schxItem.StartDate.Month) % schxItem.SchInterval == 0) isRun = true;
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "IsTodayTask Exception");
            }
            return isRun;
        }

        /// <summary>
        /// 寫入DataBase Todo待辦工作
        /// </summary>
        /// <param name="schxItem"></param>
        /// <returns>true:成功； false:失敗</returns>
        private bool AddTodoList(TaskItem schxItem)
        {
            bool isTodo = false;
            try
            {
                // A missing entry means a new item. An existing entry is compared by target Ids,
                // and the entry is re-added when targets changed or RunAt is absent.
                var todoItem = GetTodoBySchxId(schxItem.Id);
                if (todoItem == null)
                {
                    //新工作
                    var bSuc = TodoJobRecord.AddNewTodo(schxItem);
                    if (bSuc)
                    {
                        isTodo = true;
                        Log.AddInfo("Add new todo task!\r\n{0}", schxItem.ToString());
                    }
                }
                else
                {
                    //todolist 已存在，檢查是否有被挑掉的Target與新增的Target.
                    bool isModified = false;
                    var todoTgtList = todoItem.TargetList.Select(t => t.Id);
                    var schTgtList = schxItem.TargetList.Select(d => d.Id);
                    var modTargetList = todoTgtList.Union(schTgtList).ToList();
                    // Union minus the Ids present in both lists leaves the symmetric difference.
                    // Old targets {A,B} and new targets {B,C} leave {A,C}, so the entry counts as
                    // modified.
                    modTargetList.RemoveAll(o => schTgtList.Count(d => d == o) > 0 && todoTgtList.Count(t => t == o) > 0);
                    if (modTargetList.Count > 0) isModified = true;

                    //todolist工作有修改， 則刪除待辦工作
                    if (isModified)
                    {
                        // A changed entry must be removed from the queue before it is re-added. If
                        // removal fails, the error is recorded and false is returned, so nothing
                        // is re-joined.
                        bool bDel = DeleteAwaitTask(todoItem);
                        if (!bDel)
                        {
                            LogRecord.AddError(XmlLogFormat,
                                schxItem.Id, schxItem.TaskName, "更新工作排程失敗", DateTime.Now);
                            return false;
                        }
                    }
                    var pastRunAt = todoItem.RunAt;
                    // A non-Auto item without RunAt is treated as cancelled: it returns false and
                    // is not re-added. Otherwise the item is added again, and AddNewTodo's result
                    // is not checked on this path.
                    if (isModified || !schxItem.RunAt.HasValue)
                    {
                        if (schxItem.ScheduleMode != ScheduleMode.Auto)
                            Log.AddInfo("RunAt is modified. Todolist past runAt:{0}, latest dataItem:\r\n{1}", pastRunAt, schxItem.ToString());
                        if (!schxItem.RunAt.HasValue && schxItem.ScheduleMode != ScheduleMode.Auto)
                        {
                            Log.AddInfo("Todolist has been canceled. Id:{0}", schxItem.Id);
                            return false;
                        }
                        TodoJobRecord.AddNewTodo(schxItem);
                        Log.AddInfo("Rejoin todolist! Todolist is modified success.Id:{0}", schxItem.Id);
                    }

                    // The entry is fetched again because it may have just been re-added. IsJoined
                    // false means it is not yet in the TaskArc queue, and returning true tells
                    // checkTodayTask to call JoinAwaitTask. A missing entry throws here and ends
                    // up as false.
                    var todoTaskItem = GetTodoBySchxId(schxItem.Id);
                    if (!todoTaskItem.IsJoined)
                    {
                        isTodo = true;
                        Log.AddInfo("Rejoin wait execute ArchiveExec task!\r\n{0}",
                            schxItem.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "AddTodoList Exception");
            }

            return isTodo;
        }

        /// <summary>
        /// Runs on a thread-pool thread through BeginInvoke and returns true only after a non-empty
        /// response from the external process.
        /// </summary>
        private static bool RunNow(TaskItem schxItem)
        {
            bool isSuc = false;
            try
            {
                var id = schxItem.Id;

                //立即執行，是可以過期的 issue:201601-02
                if (schxItem.ScheduleMode == ScheduleMode.Now
                    && (schxItem.StartDate.Date != DateTime.Today || schxItem.IsJoined))
                {
                    // A Now-mode item runs only on its StartDate's day and only once, because
                    // IsJoined is saved back to its file after a successful run.
                    if(IsVerboseLog) Log.AddNote("RunNow is expired! Id:" + id);
                    return false;
                }

                // Items with no targets return false without running or logging.
                if (schxItem.TargetList.Count > 0)
				{
					var jsonFilePath = Path.Combine(SchxConfig.SchdDir, id + ".json");
                    // The command line wraps the schedule file path in
                    // ExecProcBase.BasicCmdFormat; a null or empty result from ProcessUtil.Execute
                    // is treated as a failed run.
                    string command = string.Format(ExecProcBase.BasicCmdFormat, jsonFilePath);//cmdArgs 轉為全文字
                    var val = ProcessUtil.Execute(SchxTaskMain.ExecProc.ExecFname, command);
                    if (string.IsNullOrEmpty(val))
                    {
                        Log.AddError("RunNow Err! Id:{0}, Command:{1}", id, command);
                        LogRecord.AddError(XmlLogFormat, id, schxItem.TaskName, "立即工作執行失敗", DateTime.Now);
                    }
                    else
                    {
                        if (schxItem.ScheduleMode == ScheduleMode.Now)
                        {
                            lock (TodoJobRecord.Locker)
                            {
                                // GetSchxDataByFile takes the same lock again; C# locks are
                                // re-entrant on the same thread, so this does not block. Setting
                                // IsJoined in the file keeps the task from running again after a
                                // restart.
                                if (File.Exists(jsonFilePath))
                                {
                                    var schData = GetSchxDataByFile(jsonFilePath);
                                    schData.TaskItem.IsJoined = true;//執行成功後。cfg.IsJoined=true，重啟後，該工作就不再執行。
                                    //Convert data to json str.
                                    string jsonStr = JsonConvert.SerializeObject(schData, Formatting.Indented);
                                    //save to json file
                                    File.WriteAllText(jsonFilePath, jsonStr);
                                }
                                else
                                    Log.AddInfo("RunNow ScheduleMode=Now, file does not exist! Id:" + id);

                            }
                            Log.AddInfo("RunNow ScheduleMode=Now success! Id:" + id);
                        }
                        else
                            Log.AddInfo("RunNow success! Id:" + id);
                        LogRecord.AddInfo(XmlLogFormat, id, schxItem.TaskName, "立即工作已完成", DateTime.Now);
                        isSuc = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "RunNow Exception, Id:{0}", schxItem.Id);
                LogRecord.AddError(XmlLogFormat, schxItem.Id, schxItem.TaskName, "立即工作執行失敗", DateTime.Now);
            }
            return isSuc;
        }

        /// <summary>
        /// 待辦工作 加入排程
        /// </summary>
        /// <param name="schxItem"></param>
        /// <returns>true:成功； false:失敗</returns>
        private static bool JoinAwaitTask(TaskItem schxItem)
        {
            bool isSuc = false;
            try
            {
                var id = schxItem.Id;
				
                // An item with no targets returns false and is never queued. A null RunAt makes
                // RunAt.Value throw, and the catch records a join failure.
                if (schxItem.TargetList.Count > 0)
                {
                    var jsonFilePath = Path.Combine(SchxConfig.SchdDir, id + ".json");
                    string command = string.Format(ExecProcBase.BasicCmdFormat, jsonFilePath);//cmdArgs 轉為全文字
                    string respond = TaskArc.AddTask(SchxTaskMain.ExecProc.ExecFname, command, schxItem.RunAt.Value, id, schxItem.TaskName);
                    if (string.IsNullOrEmpty(respond))
                    {
                        Log.AddError("JoinAwaitTask Err! Id:{0}, command:{1}, runAt:{2}",
                            id, command, schxItem.StrRunAt);
                        LogRecord.AddError(XmlLogFormat,
                            id, schxItem.TaskName, "工作加入排程失敗", DateTime.Now);
                        //mark in todolist
                        DeleteAwaitTask(schxItem);
                        return false;
                    }

                    var todoData = GetTodoBySchxId(id);
                    todoData.IsJoined = true;
                    Log.AddInfo("JoinSchedule success! Id:{0}, runAt:{1}",
                        id, schxItem.StrRunAt);
                    isSuc = true;
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "JoinSchedule Exception");
                LogRecord.AddError(XmlLogFormat,
                    schxItem.Id, schxItem.TaskName, "工作加入排程失敗", DateTime.Now);
            }
            return isSuc;
        }

        /// <summary>
        /// 刪除未執行待辦工作 從Todolist, 及 TaskArcList
        /// </summary>
        /// <param name="schxItem"></param>
        /// <returns></returns>
        private static bool DeleteAwaitTask(TaskItem schxItem)
        {
            bool isDeleted = false;
            try
            {
                //delete from todolist.
                TaskItem todoData = GetTodoBySchxId(schxItem.Id);

                if (todoData != null)
                {
                    //已在刪除清單中，不須再刪除
                    if (ArcJobRecord.DeletedList.Count(o => o.Id == todoData.Id
                        && o.RunAt == todoData.RunAt) > 0)
                    {
                        // An entry already recorded in ArcJobRecord.DeletedList with the same Id
                        // and RunAt is treated as deleted, and TaskArc is not asked again.
                        Log.AddInfo("Task has been deleted! DeletedList has data. Id:{0}, todolist runAt:{1}", todoData.Id, todoData.RunAt);
                        return true;
                    }
                    //delete from TaskArcList
                    isDeleted = TaskArc.DeleteTask(todoData.Id, true);
                    if (isDeleted)
                    {
                        //delete from Todolist
                        TodoJobRecord.RemoveTodo(t => t.Id == schxItem.Id);
                        Log.AddInfo("DeleteAwaitTask success! Id:{0}, todolist runAt:{1}", schxItem.Id, todoData.RunAt);
                    }
                    else
                        Log.AddError("DeleteAwaitTask Err! Id:{0}, todolist runAt:{1}", todoData.Id, todoData.RunAt);
                }
                else
                {
                    Log.AddInfo("DeleteAwaitTask no work! Todolist no data. Id:{0}", schxItem.Id);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "DeleteAwaitTask Exception");
            }
            return isDeleted;
        }
        #endregion
        #region DelSchd

        /// <summary>
        /// Delete Task base on Config .json.
        /// </summary>
        public void DeleteSchxTask()
        {
            try
            {
                // Each trigger file shares its file name with the schedule file it deletes. The
                // per-file catch lets the other triggers run, and a failing trigger file is left
                // for the next cycle.
                var trigrCfgs = Directory.GetFiles(SchxConfig.TrigrDir, "*.json");
                foreach (var cfgPath in trigrCfgs)
                {
                    try
                    {
                        if (File.Exists(cfgPath))
                        {
                            Log.AddInfo("Starting delete:{0}", cfgPath);
                            DeleteSchxTaskFromFile(cfgPath);
                        }
                        else
                            Log.AddInfo("Starting delete:{0}, file does not exist!", cfgPath);
                    }
                    catch (Exception ex)
                    {
                        Ite2EventLog.WriteError(String.Format("DailyTask DeleteSchxTask foreach config Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}\r\ncfgPath:{3}", ex.ToString(), ex.Source, ex.StackTrace, cfgPath), 4000);
                        Log.AddError(ex, "DailyTask DeleteSchxTask foreach config Exception, cfgPath:{0}", cfgPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "DailyTask DeleteSchxTask Exception");
            }
        }

        private static bool DeleteSchxTaskFromFile(string cfgPath)
        {
            bool isSuc = false;
            var json = File.ReadAllText(cfgPath);
            // The trigger's contents are only tested for null; the schedule file to delete is
            // located purely by the trigger's file name.
            TriggerTask trigrData = JsonConvert.DeserializeObject<TriggerTask>(json);
            if (trigrData != null)
            {
                string fname = Path.GetFileName(cfgPath);
                string schdCfgPath = Path.Combine(SchxConfig.SchdDir, fname);
                //檢查是否有schd設定檔存在，沒有，代表已刪除了， 則刪除trigr設定檔
                if (!File.Exists(schdCfgPath))
                {
                    // With no matching schedule file, only the trigger and the deleted-list record
                    // remain to clear. Guid.Parse throws if the trigger's name is not a Guid, and
                    // DeleteSchxTask's catch logs it.
                    Log.AddError("DailyTask DeleteSchxTaskFromFile Schd config does not exist! cfgPath:{0}", cfgPath);
                    FileUtil.DeleteFile(cfgPath);
                    //刪除deletedlist .db, db中val.ToString()問題在於binary型態之string，必須build為x86之程式方可用此方式轉成sitring
                    ArcJobRecord.ClearDeletedRecord(Guid.Parse(Path.GetFileNameWithoutExtension(cfgPath)));
                    return true;
                }
                var schdJson = File.ReadAllText(schdCfgPath);
                SchxData schdData = JsonConvert.DeserializeObject<SchxData>(schdJson);
                if (schdData != null)
                {
                    TaskItem schxItem = schdData.TaskItem;
                    //Delete from TodoList & TaskArcList
                    if (schxItem.ScheduleMode != ScheduleMode.Now)
                        isSuc = DeleteAwaitTask(schxItem);
                    //立即執行可以直接刪除，不需要排程刪除成功.
                    if (isSuc || schxItem.ScheduleMode == ScheduleMode.Now)
                    {
                        //Delete Schd config
                        FileUtil.DeleteFile(schdCfgPath);
                        // The schedule file is deleted before the trigger file, so the
                        // ArcJobRecord record is cleared only after both file deletions have been
                        // issued.
                        isSuc = true;
 
                        //Delete trigger .json 設定檔
                        FileUtil.DeleteFile(cfgPath);
                        LogRecord.AddInfo(XmlLogFormat, schxItem.Id, schxItem.TaskName, "刪除工作已完成", DateTime.Now);
                        //刪除deletedlist .db, db中val.ToString()問題在於binary型態之string，必須build為x86之程式方可用此方式轉成sitring
                        ArcJobRecord.ClearDeletedRecord(schxItem.Id);
                        return true;
                    }
                    else
                    {
                        // On failure, both files are kept, so the same trigger is tried again on
                        // the next RunCheck.
                        LogRecord.AddError(XmlLogFormat, schxItem.Id, schxItem.TaskName, "刪除工作失敗", DateTime.Now);
                    }
                }
            }
            // Reached when either file deserializes to null or a queued task could not be removed.
            Log.AddError("DailyTask DeleteSchxTaskFromFile Err! cfgPath:{0}", cfgPath);
            return isSuc;
        }
        #endregion


        #endregion
    }

}
