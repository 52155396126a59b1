/*
 * Tests the scheduler clients that write task files into SchxConfig's schedule folder and signal
 * changes through trigger files in its trigger folder. Task builds a Day-scheduled SchxData
 * through NXCopyTests.WriteTask and reads it back as an object. SchxClient works with SchxData
 * objects and Guids, while SchxTimerClient works with paths to task files. The last test flips the
 * static IsInvokeEXE flag and then restores it for the other tests.
 */
using System;
using System.IO;
using System.Linq;
using BackupClnt;
using CalraTor;
using Newtonsoft.Json;
using Xunit;

namespace NasBackup.Tests
{
    public class SchxClntTests
    {
        /// <summary>
        /// The temporary folder holding the written task is only used to round-trip the JSON.
        /// </summary>
        static SchxData Task(string nas, params string[] sources)
        {
            return JsonConvert.DeserializeObject<SchxData>(File.ReadAllText(NXCopyTests.WriteTask(NXCopyTests.NewDir(), nas, ScheduleMode.Day, sources)));
        }

        /// <summary>
        /// A task with a given id is expected at SchdDir, and its change signal at TrigrDir, each
        /// as the id plus .json.
        /// </summary>
        static string Schd(object id) { return Path.Combine(SchxConfig.SchdDir, id + ".json"); }
        static string Trigger(object id) { return Path.Combine(SchxConfig.TrigrDir, id + ".json"); }

        [Fact]
        public void ClientCreatesListsUpdatesRemovesAndRuns()
        {
            var client = new SchxClient(new NXCopyProc("NXCopy"));
            var data = Task("/nas", "/src");
            Guid oldTarget = data.TaskItem.TargetList[0].Id;
            // Create returns the task id as a string, but it gives the targets new ids.
            string id = client.Create(data);
            Assert.Equal(data.TaskItem.Id.ToString(), id);
            Assert.NotEqual(oldTarget, client.ListTask(data.TaskItem.Id).TaskItem.TargetList[0].Id);
            Assert.Contains(client.ListAll(), t => t.Id == data.TaskItem.Id);
            Assert.Null(client.ListTask(Guid.NewGuid()));
            var noTargets = client.ListTask(data.TaskItem.Id);
            noTargets.TaskItem.TargetList = null;
            // With no targets, Update returns an empty string and writes no trigger.
            Assert.Equal("", client.Update(noTargets));
            Assert.False(File.Exists(Trigger(id)));

            // A real update gives a new id. It leaves a trigger for the old id and a schedule file
            // for the new one.
            string newId = client.Update(data);
            Assert.NotEqual(id, newId);
            Assert.True(File.Exists(Trigger(id)));
            Assert.True(File.Exists(Schd(newId)));
            // Remove leaves a trigger for the removed id, and Guid.Empty is refused.
            Assert.True(client.Remove(Guid.Parse(newId)));
            Assert.True(File.Exists(Trigger(newId)));
            Assert.False(client.Remove(Guid.Empty));

            var now = Task("/nas", "/src");
            // RunNow stores the task in Now mode, whatever mode it came with.
            string runId = client.RunNow(now);
            Assert.Equal(ScheduleMode.Now, JsonConvert.DeserializeObject<SchxData>(File.ReadAllText(Schd(runId))).TaskItem.ScheduleMode);
            File.Delete(Schd(runId));
            // A JSON round trip copies the task with the same id. Running it again returns that id
            // and replaces the stored name.
            var rerun = JsonConvert.DeserializeObject<SchxData>(JsonConvert.SerializeObject(now));
            rerun.TaskItem.TaskName = "rerun";
            Assert.Equal(runId, client.RunNow(rerun));
            Assert.Equal("rerun", client.ListAll().Single(t => t.Id.ToString() == runId).TaskName);
            Assert.True(client.RunExecNow(Task("/nas", "/src")));
            File.Delete(Schd(runId));
        }

        [Fact]
        public void RunExecNowBacksUpTheTaskWithNXCopy()
        {
            string dir = NXCopyTests.NewDir(), src = Path.Combine(dir, "src"), nas = Path.Combine(dir, "nas");
            Directory.CreateDirectory(src);
            Directory.CreateDirectory(nas);
            File.WriteAllText(Path.Combine(src, "a.txt"), "a1");
            var client = new SchxClient(new NXCopyProc("NXCopy"));
            var data = Task(nas, src);
            client.Create(data);
            // RunExecNow runs from the test output folder, which is where NXCopy.exe sits.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Assert.True(client.RunExecNow(data.TaskItem.Id));
            Assert.Single(Directory.GetFiles(nas, "a.txt", SearchOption.AllDirectories));
            // An id with no stored task gives false.
            Assert.False(client.RunExecNow(Guid.NewGuid()));
            File.Delete(Schd(data.TaskItem.Id));
        }

        [Fact]
        public void TimerClientDrivesTaskFiles()
        {
            var timer = new SchxTimerClient(new NXCopyProc("NXCopy"));
            string dir = NXCopyTests.NewDir();
            string file = NXCopyTests.WriteTask(dir, "/nas", ScheduleMode.Day, "/src");
            // Create takes a task file, but Update and Delete take the stored schedule file.
            string id = timer.Create(file);
            Assert.True(File.Exists(Schd(id)));
            string newId = timer.Update(Schd(id));
            Assert.True(File.Exists(Trigger(id)));
            Assert.True(timer.Delete(Schd(newId)));
            Assert.True(File.Exists(Trigger(newId)));
            string runId = timer.RunNow(file);
            Assert.True(File.Exists(Schd(runId)));
            File.Delete(Schd(runId));

            // A failing Create must leave no partial schedule file behind.
            int before = Directory.GetFiles(SchxConfig.SchdDir).Length;
            Assert.ThrowsAny<Exception>(() => timer.Create(Path.Combine(dir, "none.json")));
            Assert.Equal(before, Directory.GetFiles(SchxConfig.SchdDir).Length);
        }

        [Fact]
        public void ServiceSignalsAreSkippedWithIsInvokeEXE()
        {
            SrvControllerUtil.Init("PowerNasBackupService");
            Assert.True(SrvControllerUtil.Check());
            Assert.True(SrvControllerUtil.Delete());
            // With the flag off, Check and Delete return false. The flag is static, so the finally
            // block restores it for other tests.
            SchxClient.IsInvokeEXE = false;
            try
            {
                Assert.False(SrvControllerUtil.Check());
                Assert.False(SrvControllerUtil.Delete());
            }
            finally { SchxClient.IsInvokeEXE = true; }
        }
    }
}
