/*
 * Tests the NXCopy backup tool end to end on temporary folders: task files, the first full copy,
 * versioned history, restore, the older folder copier and the command line the service uses.
 * WriteTask builds a JSON task whose targets all copy into one NAS folder. That task is then run
 * either as a separate mono process through RunNXCopy or in-process through
 * ParseParams.doParseParams. Assertions read files at the expected mirror path under host name,
 * job name and a DRV_ folder, and in numbered hist folders. The helpers NewDir, WriteTask and
 * RunNXCopy are public so the scheduler client tests can reuse them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using CalraTor;
using ExecNXCopy;
using Newtonsoft.Json;
using NXCopy;
using Xunit;

namespace NasBackup.Tests
{
    public class NXCopyTests
    {
        public static string NewDir()
        {
            // The N format gives 32 hex digits without hyphens, so each call gets its own folder.
            string d = Path.Combine(Path.GetTempPath(), "nasbackup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A task file whose targets copy each source into nas.</summary>
        public static string WriteTask(string dir, string nas, ScheduleMode mode, params string[] sources)
        {
            // The schedule window starts yesterday and ends ten days ahead, so the task counts as
            // active today. Each source gets its own target with a new Guid, and all targets share
            // the same To. The file is named after the task's Id.
            var data = new SchxData();
            data.TaskItem.TaskName = "job";
            data.TaskItem.ScheduleMode = mode;
            data.TaskItem.StartDate = DateTime.Today.AddDays(-1);
            data.TaskItem.EndDate = DateTime.Today.AddDays(10);
            foreach (string s in sources)
                data.TaskItem.TargetList.Add(new TargetItem { Id = Guid.NewGuid(), From = s, To = nas, Recursive = true });
            string file = Path.Combine(dir, data.TaskItem.Id + ".json");
            File.WriteAllText(file, JsonConvert.SerializeObject(data));
            return file;
        }

        public static string RunNXCopy(params string[] args)
        {
            // Starts NXCopy.exe from the test output folder under mono, wrapping each argument in
            // double quotes.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NXCopy.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                // Standard output is read to the end before waiting for exit, so a full pipe
                // cannot block the child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The exit code must be 0 even in the error cases tested below, which report their
                // exceptions on standard output.
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        static string Drv(string nas, string source)
        {
            // Leading slashes are trimmed because Path.Combine drops every earlier part when a
            // later one is rooted. For example, source /tmp/x maps to nas, host, job, DRV_, tmp/x.
            return Path.Combine(nas, Dns.GetHostName(), "job", "DRV_", source.TrimStart('/'));
        }

        static void Touch(string file, string text, int secondsLater)
        {
            File.WriteAllText(file, text);
            // The modification time is pushed into the future so the next run sees the file as
            // newer, even when it runs within the same second.
            File.SetLastWriteTime(file, DateTime.Now.AddSeconds(secondsLater));
        }

        [Fact]
        public void FirstRunCopiesEverySourceAndLaterRunsKeepVersions()
        {
            string dir = NewDir(), src = Path.Combine(dir, "src"), nas = Path.Combine(dir, "nas"), single = Path.Combine(dir, "one.txt");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            Directory.CreateDirectory(nas);
            File.WriteAllText(Path.Combine(src, "a.txt"), "a1");
            File.WriteAllText(Path.Combine(src, "d.txt"), "d1");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "b1");
            File.WriteAllText(single, "s1");
            string task = WriteTask(dir, nas, ScheduleMode.Now, src, single);

            // The first run goes through a separate process and must print its finish line. It
            // copies both the folder target and the single-file target.
            Assert.Contains("NXCopy Finished.", RunNXCopy(task));
            Assert.Equal("b1", File.ReadAllText(Path.Combine(Drv(nas, src), "sub", "b.txt")));
            Assert.Equal("s1", File.ReadAllText(Drv(nas, single)));

            Touch(Path.Combine(src, "a.txt"), "a2", 5);
            Touch(Path.Combine(src, "c.txt"), "c1", 5);
            File.Delete(Path.Combine(src, "d.txt"));
            // The second run is in-process. It should record the previous a1 as an update, c as an
            // add and the last contents of d as a delete.
            ParseParams.doParseParams(new[] { task }).Wait();
            string hist0 = Path.Combine(nas, Dns.GetHostName(), "job", "hist_000000", "DRV_", src.TrimStart('/'));
            Assert.Equal("a2", File.ReadAllText(Path.Combine(Drv(nas, src), "a.txt")));
            Assert.Equal("a1", File.ReadAllText(Path.Combine(hist0, "a.txt.update")));
            Assert.Equal("c1", File.ReadAllText(Path.Combine(hist0, "c.txt.add")));
            Assert.Equal("d1", File.ReadAllText(Path.Combine(hist0, "d.txt.delete")));
            Assert.False(File.Exists(Path.Combine(Drv(nas, src), "d.txt")));

            // Ten seconds is later than the earlier five, so a.txt is newer again. This third run
            // writes a new hist_000001 and leaves the a2 entry in hist_000000 unchanged.
            Touch(Path.Combine(src, "a.txt"), "a3", 10);
            ParseParams.doParseParams(new[] { task }).Wait();
            Assert.Equal("a2", File.ReadAllText(Path.Combine(hist0, "a.txt.update")));
            Assert.True(File.Exists(Path.Combine(hist0.Replace("hist_000000", "hist_000001"), "c.txt.add")));

            var data = FileCopyJob.findSchxData(task).Result;
            var record = FileCopyJob.searchHistory(data).Result;
            // Three runs give three records. The first is the initial copy, and the third points
            // at hist_000001.
            Assert.Equal(new[] { 0, 1, 2 }, record.RecordList.Select(r => r.SeqId));
            Assert.EndsWith("hist_000001", record.RecordList[2].DestPath);
            // Four entries match two tasks with two targets each. The single-file target never
            // changed, so it holds a single record.
            var all = FileCopyJob.searchAllHistory(new[] { data, data }.ToList()).Result;
            Assert.Equal(4, all.Count);
            Assert.Equal(3, all[0].RecordList.Count);
            Assert.Single(all[1].RecordList);
        }

        [Fact]
        public void RestoreBringsTheBackupBack()
        {
            string dir = NewDir(), src = Path.Combine(dir, "src"), nas = Path.Combine(dir, "nas");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            Directory.CreateDirectory(nas);
            File.WriteAllText(Path.Combine(src, "a.txt"), "a1");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "b1");
            string task = WriteTask(dir, nas, ScheduleMode.Now, src);
            ParseParams.doParseParams(new[] { task }).Wait();
            File.Delete(Path.Combine(src, "a.txt"));
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "changed");
            File.WriteAllText(Path.Combine(src, "sub", "junk.txt"), "junk");

            var data = FileCopyJob.findSchxData(task).Result;
            // Rebuilds the copy project for one target by its id. An unknown id gives null, as
            // checked next.
            var fc = FileCopyJob.RebuildBackupProject(data, data.TaskItem.TargetList[0].Id).Result;
            Assert.Null(FileCopyJob.RebuildBackupProject(data, Guid.NewGuid()).Result);
            // Restores from the target's mirror folder. The deleted a.txt and the original b.txt
            // come back, and junk.txt, which is absent from the backup, is removed.
            fc.RestoreFromNas(Path.Combine(fc.TargetRootHostJobDriverFolder.Path, fc.getSrcFolderNoRoot(fc.SrcFullPath)), false).Wait();
            Assert.Equal("a1", File.ReadAllText(Path.Combine(src, "a.txt")));
            Assert.Equal("b1", File.ReadAllText(Path.Combine(src, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(src, "sub", "junk.txt")));

            // Task.Wait and Result wrap failures in AggregateException, which is why ThrowsAny is
            // used instead of Throws.
            Assert.ThrowsAny<Exception>(() => fc.RestoreFromNas(Path.Combine(nas, "none"), false).Wait());
            data.TaskItem.TargetList[0].To = Path.Combine(nas, "none");
            Assert.ThrowsAny<Exception>(() => FileCopyJob.RebuildBackupProject(data, data.TaskItem.TargetList[0].Id).Result);
        }

        [Fact]
        public void PathJobBacksUpASourceAndDriveRootsHaveNoFolder()
        {
            string dir = NewDir(), src = Path.Combine(dir, "src"), nas = Path.Combine(dir, "nas");
            Directory.CreateDirectory(src);
            Directory.CreateDirectory(nas);
            File.WriteAllText(Path.Combine(src, "a.txt"), "a1");
            // Only checks that a.txt with the original text lands somewhere under the NAS folder.
            new FileCopyJob().FileCopyJobStarts(src, nas, true, 0).Wait();
            Assert.Contains(Directory.GetFiles(nas, "a.txt", SearchOption.AllDirectories), f => File.ReadAllText(f) == "a1");
            // A drive root has no folder part, so its relative path is empty.
            Assert.Equal("", new FileCopyJob().getSrcFolderNoRoot(Path.GetPathRoot(src)));
        }

        [Fact]
        public void OldFileCopyCopiesAFolder()
        {
            string dir = NewDir(), src = Path.Combine(dir, "src"), nas = Path.Combine(dir, "nas");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "b1");
            // Arguments use the slash-key-value form. The quoted From must come back unquoted in
            // sDir.
            var param = new CopyTaskParam(new[] { "/From \"" + src + "\"", "/To " + nas, "/Recursive true" }.ToList());
            Assert.Equal(src, param.sDir);
            Assert.True(param.recursive);
            oldFileCopy.Copy(param);
            Assert.Contains(Directory.GetFiles(nas, "b.txt", SearchOption.AllDirectories), f => File.ReadAllText(f) == "b1");

            // Repeated copies carry an update across, and then the deletion.
            Touch(Path.Combine(src, "sub", "b.txt"), "b2", 5);
            oldFileCopy.Copy(param);
            Assert.Contains(Directory.GetFiles(nas, "b.txt", SearchOption.AllDirectories), f => File.ReadAllText(f) == "b2");
            File.Delete(Path.Combine(src, "sub", "b.txt"));
            oldFileCopy.Copy(param);
            Assert.Empty(Directory.GetFiles(nas, "b.txt", SearchOption.AllDirectories));

            var output = new StringWriter();
            var stdout = Console.Out;
            // Console output is captured so the message can be checked. The finally block puts the
            // real writer back even if Copy throws.
            Console.SetOut(output);
            try { oldFileCopy.Copy(new CopyTaskParam(new[] { "/From \"" + Path.Combine(dir, "none") + "\"", "/To " + Path.Combine(dir, "nas2") }.ToList())); }
            finally { Console.SetOut(stdout); }
            // A source that does not exist must not be reported as done.
            Assert.DoesNotContain("has been done", output.ToString());
        }

        [Fact]
        public void MissingTaskFileOrNoArgumentIsReportedWithoutCrash()
        {
            // A missing task file prints the exception name without the finish line. Calling with
            // no argument also reports an exception, and both still exit with code 0.
            string output = RunNXCopy(Path.Combine(NewDir(), "none.json"));
            Assert.Contains("FileNotFoundException", output);
            Assert.DoesNotContain("NXCopy Finished.", output);
            Assert.Contains("Exception", RunNXCopy());
        }

        [Fact]
        public void ExecCommandCarriesTheTargetAndItsAccount()
        {
            var proc = new NXCopyProc("NXCopy");
            Assert.Equal("PowerNasBackupService", proc.ServiceName);
            var target = new TargetItem { From = "/a", To = "/b", Recursive = true };
            // Paths are quoted, and Recursive prints as True, as bool.ToString gives it.
            Assert.Equal("/From \"/a\" /To \"/b\" /Recursive True", proc.GetExecCommand(target));
            // A trailing backslash is doubled so it cannot escape the closing quote.
            Assert.Equal("/From \"D:\\\\\" /To \"/b\" /Recursive True", proc.GetExecCommand(new TargetItem { From = "D:\\", To = "/b", Recursive = true }));
            target.UserName = "u";
            // The password is kept encrypted in the target and appears decrypted in the command.
            target.Password = SecureStr.EncryptString(SecureStr.ToSecureString("pw"));
            Assert.EndsWith("/User \"u\" /Password \"pw\"", proc.GetExecCommand(target));
            target.UserName = "corp\\back up";
            target.Password = SecureStr.EncryptString(SecureStr.ToSecureString("p \"w\\"));
            // Spaces stay inside the quotes, and a backslash in the middle is left alone. An
            // embedded quote becomes a backslash and a quote, and the trailing backslash is
            // doubled.
            Assert.EndsWith("/User \"corp\\back up\" /Password \"p \\\"w\\\\\"", proc.GetExecCommand(target));
            Assert.ThrowsAny<Exception>(() => proc.GetExecCommand<TargetItem>(null));
            // The NXCopyProc in BackupClnt must build exactly the same command.
            Assert.Equal(proc.GetExecCommand(target), new BackupClnt.NXCopyProc("NXCopy").GetExecCommand(target));
        }
    }
}
