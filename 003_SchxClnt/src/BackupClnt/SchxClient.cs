/*
 * Keeps an in-memory list of scheduled tasks loaded from the .json files in SchxConfig.SchdDir and
 * changes them through SchxXmlForClnt, which writes or moves the files and asks SrvControllerUtil
 * to check the service. Each mutating call lets SchxXmlForClnt act on disk first and only mirrors
 * the change into TaskList after a non-empty id or true result. Errors are logged and turned into
 * empty, null or false results, and most of these calls end with Log.Stop(false). SchxTimerClient
 * serves callers that pass a JSON file path: it reads and deserializes the file, calls the shared
 * static SchxClnt, and rethrows any exception with the path attached.
 */
using CalraTor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace BackupClnt
{
    public class SchxClient
    {
        /// <summary>
        /// Read once when the class is first used; a null or empty value sends logs to a Log folder
        /// under the application base directory.
        /// </summary>
        private static string logDir = ConfigurationManager.AppSettings["LogDir"];
        public static LogSingleton Log
        {
            get
            {
                // Created on first access and then reused; with LogDir set to D:\Logs the log
                // folder becomes D:\Logs\SchxClnt.
                if (_clntlog == null)
                    _clntlog = LogSingleton.InitLog(
                        string.IsNullOrEmpty(logDir) ? AppDomain.CurrentDomain.BaseDirectory + "\\Log\\SchxClnt" : logDir + "\\SchxClnt", "Log");

                return _clntlog;
            }
        }
        private static LogSingleton _clntlog = null;

        /// <summary>
        /// Static initializers run in textual order, so this field must stay above IsInvokeEXE,
        /// whose initializer reads it.
        /// </summary>
        private static readonly string isInvokeEXEStr = ConfigurationManager.AppSettings["IsInvokeEXE"];
        /// <summary>
        /// bool.TryParse accepts true or false in any letter case and leaves val false otherwise;
        /// the extra check lets 1 count too, so 1, true and TRUE give true while 0, yes or a
        /// missing setting give false.
        /// </summary>
        private static bool GetIsInvokeEXE()
        {
            bool val = false;
            bool.TryParse(isInvokeEXEStr, out val);
            return val || isInvokeEXEStr == "1";
        }
        public static bool IsInvokeEXE = GetIsInvokeEXE();

        private SchxXmlForClnt _schxXmlClnt;

        /// <summary>
        /// Reserves room for 100000 entries up front; the constructor fills this same instance
        /// through GetListAll.
        /// </summary>
        private List<SchxData> tasklist = new List<SchxData>(100000);
        public List<SchxData> TaskList
        {
            get { return tasklist; }
            private set { tasklist = value; }
        }

        private static ServiceController srvController { get { return SrvControllerUtil.SrvController; } }

        private ExecProcBase _execProc;
        public ExecProcBase ExecProc { get { return _execProc; } }

        /// <summary>
        /// SchxConfig.Init must run first because GetListAll reads SchxConfig.SchdDir, and
        /// SrvControllerUtil.Init must precede the service checks made by later calls; any failure
        /// here is rethrown with the executable name attached.
        /// </summary>
        public SchxClient(ExecProcBase execProc)
        {
            try
            {
                _execProc = execProc;
                SchxConfig.Init(execProc.ExecFname, execProc.ExeWorkDir);

                SrvControllerUtil.Init(execProc.ServiceName);

                if (_schxXmlClnt == null) _schxXmlClnt = new SchxXmlForClnt("");
                // GetListAll adds into TaskList itself and returns that same list, so this
                // assignment keeps the instance.
                TaskList = GetListAll();
            }
            catch (Exception ex)
            {
                throw new Exception(
                    string.Format("{0} SchxClient Exception:{1}\r\nSource:{2}\r\nStackTrace:{3}",
                        execProc.ExecFname, ex.ToString(), ex.Source, ex.StackTrace
                ));
            }
        }

        /// <summary>
        /// Each file has its own try block, so an unreadable or malformed file is logged and
        /// skipped while the rest still load; a failure to list the directory itself is logged and
        /// the list is returned as it stands.
        /// </summary>
        private List<SchxData> GetListAll()
        {
            try
            {
                string[] paths = Directory.GetFiles(SchxConfig.SchdDir, "*.json");
                foreach (string cfgPath in paths)
                {
                    try
                    {
                        // A file can vanish between the directory listing and this read; that case
                        // is logged and skipped.
                        if (File.Exists(cfgPath))
                        {
                            string json = File.ReadAllText(cfgPath);
                            var tk = JsonConvert.DeserializeObject<SchxData>(json);
                            // A file holding the JSON literal null deserializes to null and is not
                            // added.
                            if (tk != null) TaskList.Add(tk);
                        }
                        else
                        {
                            Log.AddError("{0} GetListAll foreach Exception cfgPath:{1}, File does not exist!", ExecProc.ExecFname, cfgPath);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.AddError(ex, "{0} GetListAll foreach Exception", ExecProc.ExecFname);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "{0} GetListAll Exception", ExecProc.ExecFname);
            }
            return TaskList;
        }

        /// <summary>
        /// Answers from the in-memory list rather than from disk, and returns an empty list if the
        /// projection throws.
        /// </summary>
        public List<TaskItem> ListAll()
        {
            List<TaskItem> taskItems = new List<TaskItem>();
            try
            {
                taskItems = TaskList.Select(o => o.TaskItem).ToList();
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "{0} ListAll Exception", ExecProc.ExecFname);
            }
            return taskItems;
        }

        /// <summary>
        /// Unlike ListAll, this reads the file named by the id from disk, so it can return a task
        /// TaskList does not hold; null means the file is missing or unreadable.
        /// </summary>
        public SchxData ListTask(Guid id)
        {
            SchxData tk = null;
            try
            {
                Log.AddInfo("{0} ListTask Id:{1}", ExecProc.ExecFname, id);
                string cfgPath = Path.Combine(SchxConfig.SchdDir, id + ".json");
                if (File.Exists(cfgPath))
                {
                    string json = File.ReadAllText(cfgPath);
                    tk = JsonConvert.DeserializeObject<SchxData>(json);
                }
                else
                {
                    Log.AddError("{0} ListTask Id:{1}, File does not exist!", ExecProc.ExecFname, id);
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "{0} ListTask Exception", ExecProc.ExecFname);
            }

            return tk;
        }

        public bool RunExecNow(Guid id)
        {
            var isSuccess = false;
            try
            {
                Log.AddInfo("{0} RunExecNow Id:{1}", ExecProc.ExecFname, id);
                // SingleOrDefault throws if two entries share this Id, which is caught below and
                // yields false; an id not in TaskList also yields false without running anything.
                var tk = TaskList.SingleOrDefault(o => o.TaskItem.Id == id);
                if (tk != null)
                {
                    string cfgPath = Path.Combine(SchxConfig.SchdDir, id + ".json");
                    // The executable is pointed at the task's schedule file, SchdDir\<id>.json,
                    // placed into ExecProcBase.BasicCmdFormat.
                    string command = string.Format(ExecProcBase.BasicCmdFormat, cfgPath);
                    var result = ExeProcess(ExecProc.ExecFname, command);

                    // ExeProcess returns an empty string after an exception or after running out
                    // of retries, so success here means non-empty standard output with no error
                    // text.
                    if (string.IsNullOrEmpty(result))
                        Log.AddError("{0} RunExecNow Err! Id:{1}\r\nCommand:{2}", ExecProc.ExecFname, tk.TaskItem.Id, command);
                    else
                    {
                        Log.AddInfo("{0} RunExecNow success. Id:{1}, Name:{2}", ExecProc.ExecFname, tk.TaskItem.Id, tk.TaskItem.TaskName);
                        isSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "{0} RunExecNow Exception, Id:{1}", ExecProc.ExecFname, id);
            }

            // Reached on both success and failure, since the catch does not return.
            Log.Stop(false);
            return isSuccess;
        }

        public bool RunExecNow(SchxData schtk)
        {
            var isSuccess = false;
            try
            {
                foreach (var item in schtk.TaskItem.TargetList)
                    item.Id = Guid.NewGuid();//防止用console建立時，config固定的target_id以及timetorun_id，會讓FIFO程式中部分正在執行的id被清除掉導致執行錯誤

                Log.AddInfo("{0} RunExecNow Id:{1}", ExecProc.ExecFname, schtk.TaskItem.Id);
                // RunNowForClient writes its chosen id back into schtk.TaskItem.Id and draws a
                // fresh one if a schedule file with the old id exists, so the lookup below uses
                // the id actually written.
                var id = _schxXmlClnt.RunNowForClient(schtk);
                if (!string.IsNullOrEmpty(id))
                {
                    isSuccess = true;
                    var tk = TaskList.SingleOrDefault(o => o.TaskItem.Id == schtk.TaskItem.Id);
                    // Replaces the entry in place when that id is already listed, otherwise
                    // appends it.
                    if (tk == null) TaskList.Add(schtk);
                    else TaskList[TaskList.IndexOf(tk)] = schtk;
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "RunExecNow by SchxData Exception");
            }

            Log.Stop(false);
            return isSuccess;
        }

        /// <summary>
        /// Same flow as RunExecNow(SchxData) but returns the id; RunNowForClient gives null on
        /// failure, so callers should test with string.IsNullOrEmpty.
        /// </summary>
        public string RunNow(SchxData schtk)
        {
            var id = string.Empty;
            try
            {
                foreach (var item in schtk.TaskItem.TargetList)
                    item.Id = Guid.NewGuid();//防止用console建立時，config固定的target_id以及timetorun_id，會讓FIFO程式中部分正在執行的id被清除掉導致執行錯誤

                Log.AddInfo("{0} RunNow Id:{1}", ExecProc.ExecFname, schtk.TaskItem.Id);
                id = _schxXmlClnt.RunNowForClient(schtk);
                if (!string.IsNullOrEmpty(id))
                {
                    var tk = TaskList.SingleOrDefault(o => o.TaskItem.Id == schtk.TaskItem.Id);
                    if (tk == null) TaskList.Add(schtk);
                    else TaskList[TaskList.IndexOf(tk)] = schtk;
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "RunNow by SchxData Exception");
            }

            Log.Stop(false);
            return id;
        }

        public string Create(SchxData schtk)
        {
            string id = string.Empty;
            try
            {

                // CreateForClient sets the final id and fresh target ids on schtk and returns an
                // empty string on failure, leaving TaskList unchanged.
                id = _schxXmlClnt.CreateForClient(schtk);
                if (!string.IsNullOrEmpty(id))
                {
                    // Appended without a duplicate check; CreateForClient refuses to overwrite an
                    // existing schedule file, which keeps ids distinct on disk.
                    TaskList.Add(schtk);
                    Log.AddInfo("{0} Create success! Id:{1}", ExecProc.ExecFname, id);
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "{0} Create Exception", ExecProc.ExecFname);
            }

            Log.Stop(false);
            return id;
        }
        /// <summary>
        /// Rewrites the existing schedule file in place under the same id; isSuccess reflects
        /// UpdateForClient alone, and a later exception in the list replacement is only logged.
        /// </summary>
        private bool UpdatePast(SchxData schtk)
        {
            var isSuccess = false;
            Guid id = schtk.TaskItem.Id;
            try
            {
                // An empty Guid returns at once, before Log.Stop is called; Update and Remove do
                // the same.
                if (id == default(Guid)) return isSuccess;

                isSuccess = _schxXmlClnt.UpdateForClient(schtk);
                if (isSuccess)
                {
                    TaskList[TaskList.FindIndex(o => o.TaskItem.Id == id)] = schtk;

                    Log.AddInfo("{0} IsUpdate Id:{1}", ExecProc.ExecFname, id);
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "{0} Update Exception, Id:{1}", ExecProc.ExecFname, id);
            }

            Log.Stop(false);
            return isSuccess;
        }


        /// <summary>
        /// Updates by create-then-delete: the task gets a new Guid, is created under it, and only
        /// then is the old id removed. With old id A the task is created as B; if Remove(A)
        /// succeeds B is returned, otherwise B is removed again and an empty string is returned.
        /// The caller's schtk keeps the new Id either way.
        /// </summary>
        public string Update(SchxData schtk)
        {
            var id = string.Empty;
            var beforeId = schtk.TaskItem.Id;
            try
            {
                if (beforeId == default(Guid)) return id;

                schtk.TaskItem.Id = Guid.NewGuid();
                id = Create(schtk);
                if (!string.IsNullOrEmpty(id))
                {
                    var isDelSucc = Remove(beforeId);
                    if (isDelSucc) Log.AddInfo("{0} Update success! New Id:{1}", ExecProc.ExecFname, id);
                    else
                    {
                        Remove(Guid.Parse(id));
                        id = string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "{0} Update Exception, before Id:{1}, New Id:{2}", ExecProc.ExecFname, beforeId, id);
            }
            Log.Stop(false);    
            return id;
        }

        /// <summary>
        /// DeleteForClient only drops a trigger file for the service; on success the matching entry
        /// leaves TaskList, and an unlisted id gives null, which List.Remove ignores.
        /// </summary>
        public bool Remove(Guid id)
        {
            var isSuccess = false;
            try
            {
                if (id == default(Guid)) return isSuccess;

                isSuccess = _schxXmlClnt.DeleteForClient(id);
                if (isSuccess)
                {
                    var tk = TaskList.SingleOrDefault(o => o.TaskItem.Id == id);
                    TaskList.Remove(tk);
                    Log.AddInfo("{0} Delete success! Id:{1}", ExecProc.ExecFname, id);
                }
            }
            catch (Exception ex)
            {
                Log.AddError(ex, "{0} Delete Exception, Id:{1}", ExecProc.ExecFname, id);
            }

            Log.Stop(false);
            return isSuccess;
        }

        /// <summary>
        /// Runs the executable hidden with all three standard streams redirected. Standard error is
        /// read asynchronously while standard output is read to the end, so neither pipe can fill
        /// and block the child. A run counts only with non-empty output and empty error text;
        /// otherwise it waits one second and starts a new process. An exception is logged and ends
        /// the loop without retry.
        /// </summary>
        private static string ExeProcess(string tnFname, string command)
        {
            string ret = string.Empty;
            int count = 0;
            Process p = null;
            while (true)
            {
                try
                {
                    p = new Process();
                    p.StartInfo = new ProcessStartInfo(tnFname, command);
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardInput = true;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.Start();

                    StreamReader reader = p.StandardOutput;
                    var errorReading = p.StandardError.ReadToEndAsync();
                    var output = reader.ReadToEnd();
                    var error = errorReading.Result;

                    if (!string.IsNullOrEmpty(output) && string.IsNullOrEmpty(error))
                    {
                        ret = output;
                        Log.AddInfo("Execute process done with {0}. command:{1}\r\noutput:{2}", tnFname, command, output);
                    }
                    else //只要newxcopy沒收到參數，或參數有誤
                    {
                        Log.AddError("Execute process Err:{0}\r\ncommand:{1} {2}\r\noutput:{3}", error, tnFname, command, output);
                        Thread.Sleep(1000);
                        count++;
                        // count reaches 4 on the fourth failed run, so at most four processes
                        // start, with about four seconds of pauses, before an empty string is
                        // returned.
                        if (count > 3)
                        {
                            p.WaitForExit();
                            p.Close();
                            p.Dispose();
                            break;
                        }
                        // continue still runs the finally block, which disposes this attempt's
                        // process before the next one is created.
                        continue;
                    }
                    p.WaitForExit();
                    p.Close();
                    p.Dispose();
                }
                catch (Exception ex)
                {
                    Log.AddError(ex, "Execute process Exception, command:{0}, result:{1}", command, ret);
                }
                finally
                {
                    if (p != null) p.Dispose();
                }
                // Reached after a good run or after an exception; only the error branch above
                // loops.
                break;
            }

            return ret;
        }

    }

    /// <summary>
    /// SchxClnt is static, so every construction replaces the client used by all instances.
    /// </summary>
    public class SchxTimerClient
    {
        private static string logDir = ConfigurationManager.AppSettings["LogDir"];

        private static LogSingleton log = null;
        public static LogSingleton Log
        {
            get
            {
                if (log == null)
                    log = LogSingleton.InitLog(Path.Combine(baseLogDir, "SchxTimerClnt"), "Log");

                return log;
            }
        }

        /// <summary>
        /// Declared after log but only read inside the Log getter, which runs after all static
        /// initializers have finished.
        /// </summary>
        private static string baseLogDir = string.IsNullOrEmpty(logDir) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log") : logDir;

        public static SchxClient SchxClnt { get; private set; }

        public SchxTimerClient(ExecProcBase execProc) { SchxClnt = new SchxClient(execProc); }

        #region Executed program
        /// <summary>
        /// Unlike SchxClient, these methods do not swallow errors: a failure to read or parse the
        /// file is rethrown with the path. A file holding null is passed on, and SchxClient.RunNow
        /// catches that and returns an empty id.
        /// </summary>
        public string RunNow(string cfgPath)
        {
            var id = string.Empty;
            try
            {
                var json = File.ReadAllText(cfgPath);
                var data = JsonConvert.DeserializeObject<SchxData>(json);
                id = SchxClnt.RunNow(data);
                if (!string.IsNullOrEmpty(id))
                    Log.LogLines("Run succees! SchxDataId:" + id);
                else
                    Log.LogErrLines("Run Err! File:" + cfgPath);

            }
            catch (Exception ex)
            {
                throw new Exception(
                    string.Format("RunNow Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}\r\nFilePath:{3}",
                        ex.ToString(), ex.Source, ex.StackTrace, cfgPath
                ));
            }

            return id;
        }

        public string Create(string cfgPath)
        {
            var id = string.Empty;
            try
            {
                var json = File.ReadAllText(cfgPath);
                var data = JsonConvert.DeserializeObject<SchxData>(json);
                id = SchxClnt.Create(data);
                if (!string.IsNullOrEmpty(id))
                    Log.LogLines("Create succees! Id:" + id);
                else
                    Log.LogErrLines("Create Err! File:" + cfgPath);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    string.Format("Create Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}\r\nFilePath:{3}",
                        ex.ToString(), ex.Source, ex.StackTrace, cfgPath
                ));
            }

            return id;
        }

        public string Update(string cfgPath)
        {
            var id = string.Empty;
            try
            {
                var json = File.ReadAllText(cfgPath);
                var data = JsonConvert.DeserializeObject<SchxData>(json);          
                // SchxClnt.Update returns the new id, and the id stored in the file is removed on
                // success.
                id = SchxClnt.Update(data);
                if (!string.IsNullOrEmpty(id))
                    Log.LogLines("Update succees! File:" + cfgPath);
                else
                    Log.LogErrLines("Update Err! File:" + cfgPath);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    string.Format("Update Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}\r\nFilePath:{3}",
                        ex.ToString(), ex.Source, ex.StackTrace, cfgPath
                ));
            }

            return id;
        }

        public bool Delete(string cfgPath)
        {
            var isSuccess = false;
            try
            {
                var json = File.ReadAllText(cfgPath);
                // The id comes from the file name, not its contents, so the file must be named
                // <Guid>.json; any other name makes Guid.Parse throw, which is rethrown with the
                // path.
                var id = Path.GetFileNameWithoutExtension(cfgPath);
                var data = JsonConvert.DeserializeObject<SchxData>(json);
                isSuccess = SchxClnt.Remove(Guid.Parse(id));
                if (isSuccess)
                    Log.LogLines("Delete succees! File:" + cfgPath);
                else
                    Log.LogErrLines("Delete Err! File:" + cfgPath);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    string.Format("Delete Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}\r\nFilePath:{3}",
                        ex.ToString(), ex.Source, ex.StackTrace, cfgPath
                ));
            }

            return isSuccess;
        }
        #endregion
    }
}
