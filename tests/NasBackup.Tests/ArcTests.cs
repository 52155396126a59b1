/*
 * Drives the backup scheduler end to end. Each test writes task JSON files into the scheduler's
 * folder through Schedule, then starts a sweep, either by sending a command number to the shared
 * SrvCustomCommand or by calling RunCheck directly. It checks the result on disk (copied files,
 * archived or removed task files) and in TaskArc's job list. The static constructor starts one
 * scheduler for the whole class against an emptied resources folder, so all tests share its state,
 * and several tests delete the jobs and task files they leave pending. WaitFor gives background
 * copying about fifteen seconds to show up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Arc2015;
using BackupClnt;
using CalraTor;
using Newtonsoft.Json;
using Xunit;

namespace NasBackup.Tests
{
    public class ArcTests
    {
        /// <summary>
        /// Shared by every test; commands 128 and 129 are the only ones sent.
        /// </summary>
        static readonly SrvCustomCommand command = new SrvCustomCommand();

        static ArcTests()
        {
            // Relative paths such as "resources" resolve against the current directory, so this
            // ties them to the test output folder whatever directory the runner started in.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (Directory.Exists("resources")) Directory.Delete("resources", true);   // no task left by an earlier run
            // ExpiredTasksAreArchivedAndExecLoopRunsEveryTask waits for an expired task to appear
            // in the archive folder, which relies on this being set before the scheduler starts.
            SchxConfig.IsMoveExpired = true;
            // Started once for the class; every test after this talks to the same running
            // scheduler.
            new SchxTaskMain(new NXCopyProc("NXCopy")).Start();
        }

        /// <summary>A task in the scheduler's folder, backing up a new folder; returns its data.</summary>
        static SchxData Schedule(ScheduleMode mode, string backupAt, Action<TaskItem> change = null)
        {
            // NewDir gives a fresh folder per task, so tasks never share a source or target; a.txt
            // is the file BackedUp later looks for.
            string dir = NXCopyTests.NewDir(), src = Path.Combine(dir, "src");
            Directory.CreateDirectory(src);
            Directory.CreateDirectory(Path.Combine(dir, "nas"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "a");
            // WriteTask writes a task file and returns its path; reading it back yields a SchxData
            // with its Id and target list, which are then adjusted before the copy goes into the
            // scheduler folder.
            var data = JsonConvert.DeserializeObject<SchxData>(File.ReadAllText(NXCopyTests.WriteTask(dir, Path.Combine(dir, "nas"), mode, src)));
            // backupAt is null for Now and Auto tasks, which take no run time here.
            data.TaskItem.StrRunAt = backupAt;
            // An interval of 1 is the baseline, so the cases in TodayRulesDecideWhatIsEnrolled
            // change only what they test.
            data.TaskItem.SchInterval = 1;
            // Runs after the defaults above, so change can override the interval or run time too.
            if (change != null) change(data.TaskItem);
            // Saved under the task Id, the same name SchdFile and the trigger file use.
            File.WriteAllText(SchdFile(data), JsonConvert.SerializeObject(data));
            return data;
        }

        static string SchdFile(SchxData data) { return Path.Combine(SchxConfig.SchdDir, data.TaskItem.Id + ".json"); }
        /// <summary>
        /// Archived tasks are kept in a folder per day named yyyyMMdd, e.g. 20260102, holding
        /// Id.json.
        /// </summary>
        static string ArchiveFile(SchxData data) { return Path.Combine(SchxConfig.ArchiveDir, DateTime.Now.ToString("yyyyMMdd"), data.TaskItem.Id + ".json"); }
        /// <summary>
        /// Searches the whole tree under the first target's To folder, so any subfolder layout the
        /// copy uses still counts.
        /// </summary>
        static bool BackedUp(SchxData data) { return Directory.GetFiles(data.TaskItem.TargetList[0].To, "a.txt", SearchOption.AllDirectories).Any(); }
        /// <summary>
        /// Read under TaskArc.Locker, the same lock the other reads of TaskArcList in this class
        /// take.
        /// </summary>
        static bool Enrolled(SchxData data) { lock (TaskArc.Locker) return TaskArc.TaskArcList.Any(j => j.Id == data.TaskItem.Id); }
        /// <summary>
        /// Past second 50 it sleeps 10 seconds so the minute returned is still current when
        /// RunCheck runs; at 10:14:55 it wakes at 10:15:05 and returns "10:15".
        /// </summary>
        static string ThisMinute() { if (DateTime.Now.Second > 50) Thread.Sleep(10000); return DateTime.Now.ToString("HH:mm"); }

        static void WaitFor(Func<bool> done)
        {
            // Up to 150 polls 100 ms apart, about 15 seconds; the assert below checks once more,
            // so a condition met on the last poll still passes.
            for (int i = 0; i < 150 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        [Fact]
        public void NowTaskRunsAtOnceIsJoinedAndArchived()
        {
            var data = Schedule(ScheduleMode.Now, null, t => t.StartDate = DateTime.Today);
            // Command 128 triggers a sweep; the Now task's archive file then shows it has run.
            command.ExecuteCommand(128);
            WaitFor(() => File.Exists(ArchiveFile(data)));
            Assert.True(BackedUp(data));
            // The archived copy has IsJoined set, and the task is gone from the scheduler folder.
            Assert.True(JsonConvert.DeserializeObject<SchxData>(File.ReadAllText(ArchiveFile(data))).TaskItem.IsJoined);
            Assert.False(File.Exists(SchdFile(data)));
        }

        [Fact]
        public void DayTaskDueNowRunsAndOneNotDueTodayIsDropped()
        {
            var due = Schedule(ScheduleMode.Day, ThisMinute());
            // Two minutes ahead: enrolled by the sweep but not yet due, so it must not be copied.
            var later = Schedule(ScheduleMode.Day, DateTime.Now.AddMinutes(2).ToString("HH:mm"));
            // A weekly task for tomorrow's weekday, so today's sweep leaves it out.
            var otherDay = Schedule(ScheduleMode.Week, "23:59", t => t.SchParam = ((int)DateTime.Today.AddDays(1).DayOfWeek).ToString());
            var halfWritten = Schedule(ScheduleMode.Day, "23:59");
            string whole = File.ReadAllText(SchdFile(halfWritten));
            // Cutting the JSON in half makes the file unreadable; the sweep must skip it and still
            // handle the others.
            File.WriteAllText(SchdFile(halfWritten), whole.Substring(0, whole.Length / 2));
            SchxTaskMain.DailyTask.RunCheck(DateTime.Now);
            WaitFor(() => BackedUp(due));
            Assert.True(Enrolled(later));
            Assert.False(BackedUp(later));
            Assert.False(Enrolled(otherDay));
            Assert.False(Enrolled(halfWritten));

            // With the whole text back, the next sweep enrolls the task, so a file that failed
            // once is read again later.
            File.WriteAllText(SchdFile(halfWritten), whole);
            SchxTaskMain.DailyTask.RunCheck(DateTime.Now);
            Assert.True(Enrolled(halfWritten));
            archiveJob<string> job;
            // Picks whichever of the two pending jobs was added last, by SeqId.
            lock (TaskArc.Locker) job = TaskArc.TaskArcList.Where(j => j.Id == later.TaskItem.Id || j.Id == halfWritten.TaskItem.Id).OrderBy(j => j.SeqId).Last();
            // Adding a job again with the same values returns the existing job's SeqId as a
            // string, so no second job is made.
            Assert.Equal(job.SeqId.ToString(), TaskArc.AddTask(job.ExecFname, job.ProcCommand, job.RunAt, job.Id, job.Name));

            halfWritten.TaskItem.TargetList.Add(new TargetItem { Id = Guid.NewGuid(), From = "/src", To = "/nas" });
            File.WriteAllText(SchdFile(halfWritten), JsonConvert.SerializeObject(halfWritten));
            new DailyTask().RunCheck(DateTime.Now);
            lock (TodoJobRecord.Locker) Assert.Equal(2, TodoJobRecord.Todolist.Single(t => t.Id == halfWritten.TaskItem.Id).TargetList.Count);
            Assert.True(Enrolled(halfWritten));
            TaskArc.DeleteTask(later.TaskItem.Id);
            TaskArc.DeleteTask(halfWritten.TaskItem.Id);
            File.Delete(SchdFile(halfWritten));
        }

        [Fact]
        public void AutoTaskRunsOnEachSweepInsideItsTime()
        {
            var auto = Schedule(ScheduleMode.Auto, null);
            var ended = Schedule(ScheduleMode.Auto, null, t => t.EndDate = DateTime.Now.AddHours(-1));
            command.ExecuteCommand(128);
            WaitFor(() => BackedUp(auto));
            // Adding "/" before GetDirectoryName yields the source folder itself: From
            // "/tmp/x/src" becomes "/tmp/x/src/", which gives "/tmp/x/src".
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(auto.TaskItem.TargetList[0].From + "/"), "b.txt"), "b");
            command.ExecuteCommand(128);
            // The second command copies b.txt as well, so an Auto task runs again on each sweep.
            WaitFor(() => Directory.GetFiles(auto.TaskItem.TargetList[0].To, "b.txt", SearchOption.AllDirectories).Any());
            // The task whose end date passed an hour ago is never copied.
            Assert.False(BackedUp(ended));
        }

        [Fact]
        public void TriggerDeletesItsPendingTask()
        {
            // Run time 23:59 keeps the task enrolled but not run while the test works.
            var data = Schedule(ScheduleMode.Day, "23:59");
            SchxTaskMain.DailyTask.RunCheck(DateTime.Now);
            Assert.True(Enrolled(data));
            var trigger = new TriggerTask();
            trigger.TaskItem.Id = data.TaskItem.Id;
            string triggerFile = Path.Combine(SchxConfig.TrigrDir, data.TaskItem.Id + ".json");
            File.WriteAllText(triggerFile, JsonConvert.SerializeObject(trigger));
            // Command 129 handles the trigger file, which removes the pending job, its task file
            // and the trigger file itself.
            command.ExecuteCommand(129);
            Assert.False(Enrolled(data));
            Assert.False(File.Exists(SchdFile(data)));
            Assert.False(File.Exists(triggerFile));
        }

        [Fact]
        public void ExpiredTasksAreArchivedAndExecLoopRunsEveryTask()
        {
            var expired = Schedule(ScheduleMode.Day, "10:00", t => { t.StartDate = DateTime.Today.AddDays(-9); t.EndDate = DateTime.Today.AddDays(-3); });
            // A malformed file under a random name; the sweep must go on past it. It is removed by
            // content at the end, since its name is not kept.
            File.WriteAllText(Path.Combine(SchxConfig.SchdDir, Guid.NewGuid() + ".json"), "{bad json");
            var notToday = Schedule(ScheduleMode.Week, "23:59", t => t.SchParam = ((int)DateTime.Today.AddDays(1).DayOfWeek).ToString());
            SchxTaskMain.DailyTask.RunCheck(DateTime.Now);
            WaitFor(() => File.Exists(ArchiveFile(expired)));
            Assert.False(BackedUp(notToday));
            // IsExecLoop is static, so the finally resets it for the other tests; with it set, a
            // sweep runs notToday even though its weekday is tomorrow.
            DailyTask.IsExecLoop = true;
            try
            {
                SchxTaskMain.DailyTask.RunCheck(DateTime.Now);
                WaitFor(() => BackedUp(notToday));
            }
            finally { DailyTask.IsExecLoop = false; }
            foreach (string bad in Directory.GetFiles(SchxConfig.SchdDir).Where(f => File.ReadAllText(f) == "{bad json")) File.Delete(bad);
            File.Delete(SchdFile(notToday));
        }

        [Fact]
        public void TodayRulesDecideWhatIsEnrolled()
        {
            DateTime today = DateTime.Today;
            bool weekend = today.DayOfWeek == DayOfWeek.Saturday || today.DayOfWeek == DayOfWeek.Sunday;
            string otherDay = today.AddDays(1).ToString("dd");
            // Each new task is paired with whether today's sweep should enroll it. Every two days
            // from two days ago falls on today, from yesterday does not. A weekly SchParam is
            // today's DayOfWeek digit, Sunday 0. A monthly one is "00" plus today's day of month,
            // or tomorrow's, which misses. ExcludeHolidays is expected to enroll only on weekdays.
            // A run time of 00:00 is expected not to be enrolled, unlike the 23:59 ones.
            var cases = new Dictionary<SchxData, bool>
            {
                { Schedule(ScheduleMode.Day, "23:59", t => { t.SchInterval = 2; t.StartDate = today.AddDays(-2); }), true },
                { Schedule(ScheduleMode.Day, "23:59", t => { t.SchInterval = 2; t.StartDate = today.AddDays(-1); }), false },
                { Schedule(ScheduleMode.Week, "23:59", t => t.SchParam = "0123456".Substring((int)today.DayOfWeek, 1)), true },
                { Schedule(ScheduleMode.Week, "23:59", t => { t.SchInterval = 0; t.SchParam = "0123456".Substring((int)today.DayOfWeek, 1); }), true },
                { Schedule(ScheduleMode.Month, "23:59", t => t.SchParam = "00" + today.ToString("dd")), true },
                { Schedule(ScheduleMode.Month, "23:59", t => t.SchParam = otherDay), false },
                { Schedule(ScheduleMode.Day, "23:59", t => t.ExcludeHolidays = true), !weekend },
                { Schedule(ScheduleMode.Day, "23:59", t => { t.TodayIsBetween = true; t.StartDate = today.AddDays(-1); t.EndDate = today.AddDays(1).AddHours(23.99); }), true },
                { Schedule(ScheduleMode.Day, "23:59", t => { t.TodayIsBetween = true; t.StartDate = today.AddDays(-1).AddHours(23.98); }), false },
                { Schedule(ScheduleMode.Day, "00:00"), false },
            };
            SchxTaskMain.DailyTask.RunCheck(DateTime.Now);
            foreach (var c in cases)
            {
                // TaskItem.ToString is the failure message, so a failing case names itself.
                Assert.True(c.Value == Enrolled(c.Key), c.Key.TaskItem.ToString());
                TaskArc.DeleteTask(c.Key.TaskItem.Id);
                File.Delete(SchdFile(c.Key));
            }
        }
    }
}
