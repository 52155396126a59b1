/*
 * Keeps one shared list of pending archive jobs. AddTask builds a job and enrolls it; DeleteTask
 * cancels a job by Id, removes it and can record the deletion. Both hold Locker while touching the
 * list. Failures are logged rather than thrown, so callers must check the return values.
 */
using CalraTor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Arc2015
{    
    /// <summary>
    /// 封存派工表
    /// </summary>
    public static class TaskArc
    {
        /// <summary>
        /// Public so other code touching TaskArcList can lock on the same object.
        /// </summary>
        public static object Locker = new object();

        /// <summary>
        /// TaskArcList 初始容量
        /// </summary>
        static readonly int TaskRoom = 400;

        /// <summary>
        /// 終極任務列表
        /// </summary>
        static List<archiveJob<String>> taskArcList = new List<archiveJob<string>>(TaskRoom);

        /// <summary>
        /// task list of archive jobs
        /// </summary>
        public static List<archiveJob<String>> TaskArcList
        {
            get { return taskArcList; }
            private set { taskArcList = value; }
        }

        /// <summary>
        /// 新增封存
        /// </summary>
        public static String AddTask(String execFname, String command, DateTime runAt, Guid prntId, String taskname)
        {
            // Stays empty unless Enroll succeeds, so an empty string means the job was rejected or
            // an exception was caught.
            String seqid = String.Empty;
            try
            {
                Utility.Log.AddInfo("AddTask init. Id:{0}, RunAt:{1}, Command:{2}, ExecFname:{3}", prntId, runAt, command, execFname);
                var newArcJob = new archiveJob<String>(execFname, command, runAt, prntId, taskname);
                // Enroll receives the shared list, so it runs under the lock to stop concurrent
                // enrollments from interleaving.
                lock (Locker)
                {
                    var ok = newArcJob.Enroll(TaskArcList);
                    if (ok)
                        seqid = newArcJob.SeqId.ToString();
                }
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "AddTask Exception");
            }
            return seqid;
        }

        /// <summary>
        /// 刪除待辦封存工作，發生例外時傳回false
        /// </summary>
        public static bool DeleteTask(Guid id, bool IsRecord = true)
        {
            // True once the lock block completes, even when no job has the Id; false only if an
            // exception was caught.
            bool ok = false;
            archiveJob<String> job = null;
            try
            {
                lock (Locker)
                {
                    //刪除TaskArcList內的archiveJob物件
                    job = TaskArcList.SingleOrDefault(o => (o.Id == id));
                    // SingleOrDefault throws on two jobs with the same Id; that exception is
                    // caught below and makes the method return false.
                    if (job != null)
                    {
                        // Cancellation is requested before removal so the job's token is signalled
                        // even after it leaves the list.
                        job.CancellationTokenSrc.Cancel();
                        Utility.Log.AddInfo("取消待辦工作Task cancellation requested. Id:{0}, RunAt:{1}, Command:{2}, SeqId:{3}", id, job.RunAt, job.ProcCommand, job.SeqId);
                        TaskArcList.Remove(job);
                        Utility.Log.AddInfo("已刪除待辦工作! Id:" + id);

                        //寫入已刪除record
                        if (IsRecord) ArcJobRecord.AddDeletedRecord(id, job.RunAt);
                    }
                }
                ok = true;
            }
            catch (Exception ex)
            {
                Utility.Log.AddError(ex, "DeleteTask Exception");
            }
            return ok;
        }
    }
}
