/*
 * Runs the service's periodic checks on two timers that keep rescheduling themselves, both calling
 * DailyTask.RunCheck. Start runs one check right away. It then starts a fixed-interval loop
 * (RegularSwept) and a midnight initializer (MidnightInitSwept), which hands over to a 24-hour
 * loop (HoursSwept). Each loop sleeps, starts RunCheckSwept on a long-running task, and then
 * invokes itself again asynchronously through its stored delegate. All state is static, so every
 * instance shares the same DailyTask, delegates and running flag.
 */
using CalraTor;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Arc2015
{
    /// <summary>
    /// SchxTaskMain
    /// </summary>
    public class SchxTaskMain
    {
        /// <summary>
        /// 日工作排程(不可修改)
        /// </summary>
        static DailyTask dailyTask;

        /// <summary>
        /// Static, so the last constructed instance's process object is the one exposed through
        /// ExecProc.
        /// </summary>
        static ExecProcBase _execProc;

        /// <summary>
        /// Interval in minutes, read once when the type is initialized; a missing or non-numeric
        /// TimeInterval setting makes Int32.Parse throw at that point.
        /// </summary>
        static readonly int sweptMins = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["TimeInterval"]);

        /// <summary>
        /// For example, TimeInterval 5 gives 300 seconds per regular sweep.
        /// </summary>
        static int sweptSecs { get { return sweptMins * 60; } }

        /// <summary>
        /// Delegates are kept so the loops can re-invoke themselves asynchronously with
        /// BeginInvoke.
        /// </summary>
        static Func<int, bool> RoutineFunctor;

        static Func<Object, bool> ChkSweptFunc;

        public static DailyTask DailyTask { get { return dailyTask; } }

        public static ExecProcBase ExecProc { get { return _execProc; } }

        public SchxTaskMain(ExecProcBase execProc)
        {
            _execProc = execProc;
            SchxConfig.Init(execProc.ExecFname, execProc.GetExeWorkDir());
        }

        public void Start()
        {
            try
            {
                Utility.Log.AddInfo("SchxTaskMain started.");

                // Reuses an existing DailyTask on a repeated Start, so scheduled state survives.
                if (dailyTask == null)
                    dailyTask = new DailyTask();

                DateTime initDay = DateTime.Now;
                // The delegates are null only before the first Start, so the synchronous initial
                // check runs once per process.
                if (RoutineFunctor == null)
                {
                    Utility.Log.AddInfo("Init RunCheck started.");
                    dailyTask.RunCheck(initDay);
                    Utility.Log.AddInfo("Init RunCheck finished.");

                    RoutineFunctor = new Func<int, bool>(RegularSwept);
                    HoursFunctor = new Func<DateTime, int, bool>(HoursSwept);
                    ChkSweptFunc = new Func<object, bool>(RunCheckSwept);
                }

                // Keeps a repeated Start from launching a second set of self-rescheduling loops.
                if (!onRoutineDuty)
                {
                    onRoutineDuty = true;
                    Func<object, bool> midnightInit = new Func<object, bool>(MidnightInitSwept);
                    Task.Factory.StartNew(midnightInit, initDay, TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent);
                    Utility.Log.AddInfo("RoutineSwept init next regular swept wait total seconds:" + sweptSecs);
                    RoutineFunctor.BeginInvoke(sweptSecs, null, null);
                }
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "SchxTaskMain Start Exception");
            }

        }

        /// <summary>
        /// Sleeps first, then starts a check and queues itself again with the same duration. This
        /// gives an endless sweep every duration seconds, and each sleep happens on an asynchronous
        /// delegate call. Always returns true; exceptions are only logged.
        /// </summary>
        private static bool RegularSwept(int duration)
        {
            try
            {
                Thread.Sleep(duration * 1000);
                var now = DateTime.Now;
                Task.Factory.StartNew(ChkSweptFunc, now, TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent);
                RoutineFunctor.BeginInvoke(duration, null, null);
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "RoutineSwept Exception");
            }
            return true;
        }

        private static bool RunCheckSwept(Object day)
        {
            try
            {
                var now = (DateTime)day;
                dailyTask.RunCheck(now);
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "RunCheckSwept Exception");
            }
            return true;
        }

        /// <summary>
        /// 等待至runAt後執行檢查，並以cycleHrs為週期排定下一次執行
        /// </summary>
        /// <param name="runAt">執行時間</param>
        /// <param name="cycleHrs">週期(小時)</param>
        /// <returns></returns>
        private static bool HoursSwept(DateTime runAt, int cycleHrs)
        {
            try
            {
                Utility.Log.AddInfo("HoursSwept swept wait runAt:{0}", runAt);
                // If runAt is already past, the loop is skipped and the check runs immediately.
                while (DateTime.Now < runAt)
                {
                    // Whole seconds are truncated: 0.4 s left gives Sleep(0), and the millisecond
                    // sleep below covers the remainder.
                    var waitSeconds = (int)(runAt.Subtract(DateTime.Now).TotalSeconds);
                    Utility.Log.AddInfo("HoursSwept next swept TotalSeconds:{0}", waitSeconds); 
                    Thread.Sleep(waitSeconds * 1000);
                    if (DateTime.Now < runAt)
                    {
                        var waitms = (int)(runAt.Subtract(DateTime.Now).TotalMilliseconds);
                        Thread.Sleep(waitms);
                    }
                    else
                    {
                        Utility.Log.AddInfo("HoursSwept next swept started! RunAt:{0}", runAt);
                        break;
                    }
                }
                // The next run is based on the scheduled time, not the actual finish, so midnight
                // runs stay at midnight without drifting.
                var nextrunAt = runAt.AddHours(cycleHrs);
                Utility.Log.AddInfo("HoursSwept started.RunAt:" + runAt);
                var execNow = DateTime.Now;
                Task.Factory.StartNew(ChkSweptFunc, execNow, TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent);
                Utility.Log.AddInfo("HoursSwept start new work.Execute total seconds:{0}, next runAt:{1}", DateTime.Now.Subtract(execNow).TotalSeconds, nextrunAt);
                HoursFunctor.BeginInvoke(nextrunAt, cycleHrs, null, null);
                Utility.Log.AddInfo("HoursSwept finished.Next runAt:" + nextrunAt);
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "HoursSwept Exception");
            }
            return true;
        }

        /// <summary>
        /// Set only by Start and never cleared.
        /// </summary>
        static bool onRoutineDuty = false;

        /// <summary>
        /// 換日初期化
        /// </summary>
        /// <param name="day"></param>
        /// <returns></returns>
        private static bool MidnightInitSwept(Object day)
        {
            try
            {
                // The first 24-hour run is the next midnight after now; for example, a call at
                // 15:20 on one day targets 00:00 on the next.
                var initDay = (DateTime)day;
                DateTime now = DateTime.Now;
                var nextDay = now.AddDays(1);
                var initRun = new DateTime(nextDay.Year, nextDay.Month, nextDay.Day, 0, 0, 0);
                var hrsCycle = 24;

                // If the date changed between Start capturing initDay and this task running, an
                // extra check is run for initDay so that day is not skipped.
                if (initDay.Date != now.Date)
                {
                    Task.Factory.StartNew(ChkSweptFunc, initDay, TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent);
                    Utility.Log.AddInfo("MidnightInitSwept init next swept!initDay.Date != now.Date");
                    HoursFunctor.BeginInvoke(initRun, hrsCycle, null, null);
                }
                else
                {
                    Utility.Log.AddInfo("MidnightInitSwept init next swept:" + initRun);
                    HoursFunctor.BeginInvoke(initRun, hrsCycle, null, null);
                }
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "MidnightInitSwept Exception");
            }
            return true;
        }

        static Func<DateTime, int, bool> HoursFunctor;
    }
}
