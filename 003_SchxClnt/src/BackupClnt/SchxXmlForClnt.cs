/*
 * Writes scheduled-task JSON files that a separate service picks up, then asks SrvControllerUtil
 * to act on them. Create and run-now serialize the task to <id>.json under SchxConfig.BaseSrcDir
 * and move it into SchxConfig.SchdDir; delete writes a trigger file and moves it into
 * SchxConfig.TrigrDir; update rewrites the schedule file directly. GetTempPath records the id in
 * tempFileId and jsonTempPath rebuilds the path from it, so each method calls GetTempPath before
 * reading jsonTempPath. The static clntLocker guards the direct writes in UpdateForClient and
 * DeleteForClient across all instances.
 */
using CalraTor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace BackupClnt
{
    class SchxXmlForClnt
    {
        private static object clntLocker = new object();

        /// <summary>
        /// Filled by ScheduleTimeData, FromPathAdd and ToPathAdd; the *ForClient methods take
        /// everything from the SchxData they receive instead.
        /// </summary>
        private DateTime pvStartDate;
        private DateTime pvEndDate;
        private TimeSpan? pvBackupAt;//排程時間
        private string pvJobName = string.Empty;//排程名稱
        private string pvTkName = string.Empty;
        private string pvModel = string.Empty;
        private string pvIP = string.Empty;
        private List<string> pvFromPath = new List<string>(5);
        private string pvToPath = string.Empty;
        private ScheduleMode pvSchMode;
        private int pvInterval;
        private string pvParam = string.Empty;

        /// <summary>
        /// Last id passed to GetTempPath; jsonTempPath depends on it, so it is instance state
        /// carried between calls.
        /// </summary>
        private Guid tempFileId;
        public SchxXmlForClnt(string jobName)
        {
            pvJobName = jobName;
        }

        #region property
        public string JobName
        {
            get { return pvJobName; }
            set { pvJobName = value; }
        }
        public string TkName { get { return pvTkName; } }
        public string Model { get { return pvModel; } }
        public string IP { get { return pvIP; } }
        public List<string> FromPath { get { return pvFromPath; } }
        public string ToPath { get { return pvToPath; } }
        #endregion
        #region method

        /// <summary>
        /// Rejects a path already present using ordinal, case-sensitive equality, so C:\Data and
        /// c:\data are both kept.
        /// </summary>
        public bool FromPathAdd(string path)
        {
            if (pvFromPath.Contains(path)) return false;
            pvFromPath.Add(path);
            return true;
        }
        /// <summary>
        /// Holds a single destination: a second call replaces the first, and the result is always
        /// true.
        /// </summary>
        public bool ToPathAdd(string path)
        {
            pvToPath = path;
            return true;
        }

        /// <summary>
        /// Stores the values as given, without checking that startDate precedes endDate or that
        /// interval is positive; always returns true.
        /// </summary>
        public bool ScheduleTimeData(DateTime startDate, DateTime endDate, TimeSpan? backupAt, ScheduleMode mode, int interval, string param = "")
        {
            pvStartDate = startDate;
            pvEndDate = endDate;
            pvBackupAt = backupAt;
            pvSchMode = mode;
            pvInterval = interval;

            pvParam = param;
            return true;
        }

        private string jsonTempPath { get { return GetTempPath(tempFileId); } }

        /// <summary>
        /// Also records id in tempFileId, which later reads of jsonTempPath rely on.
        /// </summary>
        private string GetTempPath(Guid id)
        {
            var result = Path.Combine(SchxConfig.BaseSrcDir, id + ".json");
            tempFileId = id;
            return result;
        }

        /// <summary>
        /// An empty Guid gets a new one. A given id is kept unless SchdDir already has
        /// &lt;id&gt;.json, in which case fresh Guids are drawn until one has no file: id A with
        /// A.json present becomes a new B whose B.json is absent.
        /// </summary>
        private static Guid GetSchxDataId(Guid id)
        {
            if (id == default(Guid)) return Guid.NewGuid();
            else
            {
                bool isNew = false;
                while (!isNew)
                {
                    string schdPath = Path.Combine(SchxConfig.SchdDir, id + ".json");
                    if (File.Exists(schdPath)) id = Guid.NewGuid();
                    else isNew = true;//若此ID原本的schd是存在的先排除掉
                }
                return id;
            }
        }

        /// <summary>
        /// Turns the task into a one-off run: RunAt is now, the window spans today from midnight to
        /// 23:59:59, mode is Now with zero interval and no parameter. The id is returned only when
        /// the overwriting move into SchdDir and SrvControllerUtil.Check both succeed; otherwise
        /// null.
        /// </summary>
        public string RunNowForClient(SchxData tk)
        {
            Guid? id = null;
            try
            {
                tk.TaskItem.Id = GetSchxDataId(tk.TaskItem.Id);
                tk.TaskItem.ModifiedTime = DateTime.Now;
                tk.TaskItem.RunAt = tk.TaskItem.ModifiedTime;
                tk.TaskItem.StartDate = DateTime.Now.Date;
                tk.TaskItem.EndDate = DateTime.Now.Date.Add(TimeSpan.Parse("23:59:59"));
                tk.TaskItem.ScheduleMode = ScheduleMode.Now;
                tk.TaskItem.SchInterval = 0;
                tk.TaskItem.SchParam = null;

                string json = JsonConvert.SerializeObject(tk, Formatting.Indented);
                File.WriteAllText(GetTempPath(tk.TaskItem.Id), json);

                var fileName = Path.GetFileName(jsonTempPath);
                if (File.Exists(jsonTempPath))
                {
                    var schdPath = Path.Combine(SchxConfig.SchdDir, fileName);
                    var fileMoved = MoveFile(jsonTempPath, schdPath, true);
                    if (fileMoved)
                    {
                        var isPass = SrvControllerUtil.Check();
                        if (isPass)
                        {
                            id = tk.TaskItem.Id;
                            SchxClient.Log.AddInfo("RunNowForClient success! Id:{0}", id);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                SchxClient.Log.AddError(ex, "RunNowForClient Exception");
            }

            return id.HasValue ? id.ToString() : null;
        }

        /// <summary>
        /// Unlike RunNowForClient, the written file is read back to confirm it deserializes, and
        /// the move does not overwrite, so an existing schedule file with this name makes the call
        /// fail. Scheduling fields are kept as supplied, and failure returns an empty string rather
        /// than null.
        /// </summary>
        public string CreateForClient(SchxData tk)
        {
            string id = string.Empty;
            try
            {
                tk.TaskItem.Id = GetSchxDataId(tk.TaskItem.Id);

                foreach (var item in tk.TaskItem.TargetList)
                    item.Id = Guid.NewGuid();//防止用console建立時，config固定的target_id以及timetorun_id，會讓FIFO程式中部分正在執行的id被清除掉導致執行錯誤

                string json = JsonConvert.SerializeObject(tk, Formatting.Indented);
                File.WriteAllText(GetTempPath(tk.TaskItem.Id), json);

                if (File.Exists(jsonTempPath))
                {
                    var savedJson = File.ReadAllText(jsonTempPath);
                    var savedTk = JsonConvert.DeserializeObject<SchxData>(savedJson);
                    if (savedTk != null)
                    {
                        var schdPath = Path.Combine(SchxConfig.SchdDir, Path.GetFileName(jsonTempPath));
                        var fileMoved = MoveFile(jsonTempPath, schdPath, false);
                        if (fileMoved)
                        {
                            var isPass = SrvControllerUtil.Check();
                            if (isPass) id = savedTk.TaskItem.Id.ToString();
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                SchxClient.Log.AddError(ex, "CreateForClient Exception");
            }

            return id;
        }

        /// <summary>
        /// Changes a task only if SchdDir already holds &lt;id&gt;.json, writing it in place under
        /// the lock with no temp file and no new id; success is whatever SrvControllerUtil.Check
        /// returns.
        /// </summary>
        public bool UpdateForClient(SchxData tk)
        {
            var isSuccess = false;
            try
            {
                Guid id = tk.TaskItem.Id;//這裡為和console界面重現叫一致使用Guid和SchedulerTaskItem的Id

                foreach (var item in tk.TaskItem.TargetList)
                    item.Id = Guid.NewGuid();//防止用console建立時，config固定的target_id以及timetorun_id，會讓FIFO程式中部分正在執行的id被清除掉導致執行錯誤

                var cfgfile = Path.Combine(SchxConfig.SchdDir, id + ".json");
                if (File.Exists(cfgfile))
                {
                    string json = JsonConvert.SerializeObject(tk, Formatting.Indented);
                    lock (clntLocker)
                    {
                        File.WriteAllText(cfgfile, json);
                    }

                    isSuccess = SrvControllerUtil.Check();
                    if (isSuccess) SchxClient.Log.AddInfo("UpdateForClient success! Id:{0}", id);
                    else SchxClient.Log.AddError("UpdateForClient Err! Id:{0}", id);
                }
            }
            catch (Exception ex)
            {
                SchxClient.Log.AddError(ex, "UpdateForClient Exception");
            }

            return isSuccess;
        }

        /// <summary>
        /// Leaves the schedule file alone: it writes a TriggerTask carrying only this id, moves it
        /// into TrigrDir with overwrite, and takes SrvControllerUtil.Delete's result as success.
        /// </summary>
        public bool DeleteForClient(Guid id)
        {
            var isSuccess = false;
            try
            {
                var tk = new TriggerTask();
                tk.TaskItem.Id = id;

                string json = JsonConvert.SerializeObject(tk, Formatting.Indented);
                lock (clntLocker)
                {
                    File.WriteAllText(GetTempPath(id), json);
                }

                if (File.Exists(jsonTempPath))
                {
                    var fileMoved = MoveFile(jsonTempPath, Path.Combine(SchxConfig.TrigrDir, Path.GetFileName(jsonTempPath)), true);
                    if (fileMoved)
                        isSuccess = SrvControllerUtil.Delete();
                }
            }
            catch(Exception ex)
            {
                SchxClient.Log.AddError(ex, "DeleteForClient Exception, Id:{0}", id);
            }

            return isSuccess;
        }
        #endregion


        /// <summary>
        /// Reads *.xml files from SchdDir, not the .json files written above. Each task is
        /// serialized without its own declaration and a single XML declaration is put in front; no
        /// files gives an empty string.
        /// </summary>
        private string ListAllToXmlstring()
        {
            string body = string.Empty;
            try
            {
                StringBuilder xmlBuilder = new StringBuilder();
                string[] paths = Directory.GetFiles(SchxConfig.SchdDir, "*.xml");
                foreach (var cfgPath in paths)
                {
                    var tk = WelnolioXmlSerialize.DeserializeFromXml<SchxData>(cfgPath);
                    xmlBuilder.Append(WelnolioXmlSerialize.SerializeToStringOmitDeclaration(tk));
                }
                if (xmlBuilder.Length > 0) body = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" + xmlBuilder.ToString();
            }
            catch (Exception ex)
            {
                SchxClient.Log.AddError(ex, "ListTaskToXmlstring Exception");
            }

            return body;
        }

        /// <summary>
        /// Returns &lt;id&gt;.xml from SchdDir serialized with its declaration, or an empty string
        /// when the file is missing or fails to load.
        /// </summary>
        private string ListTaskToXmlstring(Guid id)
        {
            string body = string.Empty;
            try
            {
                string cfgPath = Path.Combine(SchxConfig.SchdDir, id + ".xml");
                if (File.Exists(cfgPath))
                {
                    var tk = WelnolioXmlSerialize.DeserializeFromXml<SchxData>(cfgPath);
                    body = WelnolioXmlSerialize.SerializeToString(tk);
                }
            }
            catch (Exception ex)
            {
                SchxClient.Log.AddError(ex, "ListTaskToXmlstring by Id Exception");
            }

            return body;
        }

        /// <summary>
        /// Creates both directories if needed. A missing source, or an existing destination when
        /// overwrite is false, returns false at once without retry; with overwrite the destination
        /// is deleted before File.Move. Exceptions are retried after 100 ms while count is 1 to 3,
        /// so up to four attempts run. Success means the destination exists after the move.
        /// </summary>
        private static bool MoveFile(string sourcePath, string destPath, bool overwrite = false)
        {
            bool isSuc = false;
            int count = 0;
            while (true)
            {
                try
                {
                    count++;

                    string sPath = Path.GetDirectoryName(sourcePath);
                    if (!Directory.Exists(sPath)) Directory.CreateDirectory(sPath);

                    string dPath = Path.GetDirectoryName(destPath);
                    if (!Directory.Exists(dPath)) Directory.CreateDirectory(dPath);

                    if (!File.Exists(sourcePath) || (!overwrite && File.Exists(destPath)))
                    {
                        SchxClient.Log.AddError("MoveFile Err! sourcePath:{0} is no exists, or destPath:{1} is exists, overwrite:{2}",
                                sourcePath, destPath, overwrite);
                        return false;
                    }

                    if (overwrite && File.Exists(destPath))
                    {
                        File.Delete(destPath);
                        SchxClient.Log.AddInfo("MoveFile destPath:{0} is exists, delete file success!", destPath);
                    }

                    File.Move(sourcePath, destPath);

                    if (File.Exists(destPath))
                    {
                        SchxClient.Log.AddInfo("MoveFile success! {0} was moved to {1}", sourcePath, destPath);
                        isSuc = true;
                    }
                }
                catch (Exception ex)
                {
                    SchxClient.Log.AddError(ex, "MoveFile Exception, sourcePath:{0}, destPath:{1}, overwrite:{2}", sourcePath, destPath, overwrite);
                    if (count <= 3)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                }
                break;
            }

            return isSuc;
        }
    }
}
