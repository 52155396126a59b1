/*
 * Wraps one scheduled command as a job that joins a shared list, gets a cancellation token and
 * starts a long-running task that sleeps until RunAt and then runs the command. A job is built
 * either from values or from a JSON file whose TaskItem supplies the run time, id and name. Enroll
 * must come first, because ExecuteJob refuses to run while parent is unset. At run time ExecuteJob
 * checks for cancellation, then checks under TaskArc.Locker that the id is still in the parent
 * list. ExecuteNow then runs the process and writes success or failure to both logs.
 */
using CalraTor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Arc2015
{
    public class archiveJob<T>
    {
        Guid pvId;
        string pvName;
        DateTime pvRunAt;
        T pvExecFname;
        T pvCommand;
        /// <summary>
        /// Index in the parent list at enrollment (Count - 1), or copied from an already enrolled
        /// job with the same Id.
        /// </summary>
        int seqId;
        Task<string> workItem;
        /// <summary>
        /// Set only by Enroll; null marks a job that was never enrolled, and ExecuteJob rejects
        /// such a job.
        /// </summary>
        List<archiveJob<T>> parent;
        CancellationTokenSource tokenSrc;

        public archiveJob(T execFname, T cmd, DateTime runAt, Guid prntId, string name)
        {
            pvExecFname = execFname;
            pvCommand = cmd;
            pvRunAt = runAt;
            pvId = prntId;
            pvName = name;
        }
        /// <summary>
        /// jsonPath must be a string file path, and TaskItem.RunAt in the file must have a value or
        /// .Value throws.
        /// </summary>
        public archiveJob(T execFname, T jsonPath)
        {
            string jsonFileContent = File.ReadAllText((jsonPath as string));
            SchxData schxData = JsonConvert.DeserializeObject<SchxData>(jsonFileContent);
            TaskItem taskItem = schxData.TaskItem;
            pvExecFname = execFname;
            // The command becomes the JSON path itself, so ExecuteNow passes that path to the
            // process.
            pvCommand = jsonPath;
            pvRunAt = taskItem.RunAt.Value;
            pvId = taskItem.Id;
            pvName = taskItem.TaskName;
        }

        public Guid Id
        {
            get { return pvId; }
        }
        public string Name { get { return pvName; } }
        public DateTime RunAt
        {
            get { return pvRunAt; }
        }
        public T ExecFname
        {
            get { return pvExecFname; }
        }
        public T ProcCommand
        {
            get { return pvCommand; }
        }

        /// <summary>
        /// called by WorkItem
        /// </summary>
        public bool ExecuteJob()
        {
            bool isExecOk = false;
            if (DailyTask.IsVerboseLog) Utility.Log.AddNote("archiveJob ExecuteJob Init! Id:{0}, RunAt:{1}", this.Id, this.pvRunAt);
            if (this.parent == null)
            {
                Utility.Log.AddInfo("未執行工作! Task has not yet been Enrolled. Id:{0}", this.Id);
                return false;
            }

            try
            {
                // Checked once before the list lookup; a cancellation after this point does not
                // stop ExecuteNow.
                if (this.tokenSrc.IsCancellationRequested)
                {
                    Utility.Log.AddInfo("待辦工作已刪除，工作已取消! Task was cancelled before it got started.Id:{0}", this.Id);
                    return false;
                }
                // The lookup is done under the shared lock so that it agrees with other code that
                // removes jobs from the list under TaskArc.Locker; a removed job returns false
                // without running.
                lock (TaskArc.Locker)
                {
                    if (this.parent.Count(o => o.Id == this.Id) == 0)
                    {
                        Utility.Log.AddInfo("Task not found! Id: " + this.Id);
                        return false;
                    }
                }
                isExecOk = this.ExecuteNow();
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "archiveJob ExecuteJob Exception");
            }
            return isExecOk;
        }   //ExecuteJob
        public bool ExecuteNow()
        {
            string logMsg = string.Format("Id:{0}, RunAt:{1}, ProcCommand:{2}", this.Id, this.RunAt, this.ProcCommand);
            string result = ProcessUtil.Execute(this.ExecFname as string, this.pvCommand as string);
            if (string.IsNullOrEmpty(result)) {
                Utility.Log.AddError("執行工作失敗!"+ logMsg);
                Utility.LogRecord.AddError(Utility.XmlLogFormat, Id, Name, "工作執行失敗", DateTime.Now);
            }
            else
            {
                Utility.Log.AddInfo("已執行工作!" + logMsg);
                Utility.LogRecord.AddInfo(Utility.XmlLogFormat, Id, Name, "工作已完成", DateTime.Now);
            }
            // Success means the process returned non-empty output; null or empty counts as
            // failure.
            return !string.IsNullOrEmpty(result);
        }

        public int SeqId
        {
            get
            { return this.seqId; }
        }
        public Task<string> WorkItem
        {
            get { return workItem; }
        }
        /// <summary>
        /// Task token
        /// </summary>
        public CancellationTokenSource CancellationTokenSrc
        {
            get { return this.tokenSrc; }
            set
            {
                this.tokenSrc = value;
            }
        }
        public bool Enroll(List<archiveJob<T>> prnt)
        {
            bool isComplete = false;
            try
            {
                // The duplicate check is by Id against TaskArc.TaskArcList, not prnt; on a match
                // the existing SeqId is copied and true is returned without starting a task,
                // leaving parent and the token unset.
                int idIndex = TaskArc.TaskArcList.Count(o => o.Id== this.Id );
                if (idIndex>0)
                {
                    Utility.Log.AddNote("TaskArc has been enrolled!! Id:{0}, RunAt:{1}, command:{2}", this.Id, this.pvRunAt, this.pvCommand);
                    this.seqId = TaskArc.TaskArcList.First(o => o.Id == this.Id).SeqId;
                    return true;
                }
                prnt.Add(this);
                this.parent = prnt;
                // For example, the third job added gets SeqId 2.
                this.seqId = prnt.Count - 1;
                Utility.Log.AddInfo("Enroll add task Id:{0}, RunAt:{1}, command:{2}, SeqId:{3}", this.Id, this.pvRunAt, this.pvCommand, this.seqId);

                //有token後才能設定派工，派工內如果取消再拿token做終止派工
                this.tokenSrc = new CancellationTokenSource();
                // When the token is cancelled, the callback only writes a log line.
                this.tokenSrc.Token.Register(() => archiveJob<T>.ExecTaskCanceled(this));

                Func<object, string> newAction = ArchiveExec;
                // The token stops the task only if it is cancelled before the task starts; a
                // sleeping ArchiveExec is not woken, and the later ExecuteJob check is what skips
                // the run. LongRunning suits the long Thread.Sleep inside.
                Task<string> newTask = Task.Factory.StartNew<string>(newAction, this, this.tokenSrc.Token, TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent , TaskScheduler.Default);
                this.workItem = newTask;  
                if(TaskArc.TaskArcList.Count(o=>o.Id==this.Id) ==TodoJobRecord.Todolist.Single(o=>o.Id==this.Id).TargetList.Count)
                Utility.LogRecord.AddInfo(Utility.XmlLogFormat, Id, Name, "工作加入排程", DateTime.Now);
                isComplete = true;
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "Enroll Exception");
            }
            return isComplete;
        }
        private string ArchiveExec(object job)
        {
            string procStatus = string.Empty;
            try
            {
                archiveJob<string> thisTask = (archiveJob<string>)job;
                DateTime execAt = thisTask.RunAt;
                // Truncated seconds: RunAt 90.5 s ahead sleeps 90 s, 30 s late runs at once, 60 s
                // or more late is skipped with a warning.
                int waitSeconds = (int)(execAt - DateTime.Now).TotalSeconds;
                if (waitSeconds < -59) Utility.Log.AddWarn("ArchiveExec wait seconds error:{0}, Id:{1}, Command:{2}, SeqId:{3}", waitSeconds,thisTask.Id, thisTask.ProcCommand, thisTask.SeqId);
                else
                {
                    if (DailyTask.IsVerboseLog) Utility.Log.AddNote("archiveJob ArchiveExec WaitOne started! Id:{0}, RunAt:{1}, WaitSecs:{2}", Id, pvRunAt, waitSeconds);
                    if (waitSeconds > 0)
                        Thread.Sleep(waitSeconds * 1000);
                    Utility.Log.AddInfo("開始執行工作!預計工作時間為:{0}, Id:{1}, Command:{2}, SeqId:{3}", thisTask.RunAt, thisTask.Id, thisTask.ProcCommand, thisTask.SeqId);
                    thisTask.ExecuteJob();
                }
                // Set to the Id even when the run was skipped; procStatus stays empty only when an
                // exception occurs.
                procStatus = thisTask.Id.ToString();
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "archiveJob ArchiveExec Exception");
                Utility.LogRecord.AddError(Utility.XmlLogFormat, Id, Name, "工作執行失敗", DateTime.Now);
            }
            return procStatus;
        }   //ArchiveExec

        public static void ExecTaskCanceled(archiveJob<T> job)
        {
            Utility.Log.AddInfo("archiveJob has been canceled! Id:{0}, RunAt:{1}, Command:{2}, SeqId:{3}", job.Id, job.RunAt, job.ProcCommand, job.SeqId);
        }
    }
}
