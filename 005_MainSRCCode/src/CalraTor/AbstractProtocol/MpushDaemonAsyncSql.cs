/*
 * Writes and updates rows of type T through the base class's slot pool without blocking the
 * caller. A Begin method waits for a free slot, marks it busy and runs the matching Exec method
 * through delegate BeginInvoke. The End callback gets the slot index back from EndInvoke, stamps
 * the time and signals the slot free again. The Exec methods make sure the slot's connection is
 * open, copy the object's property values into the command's parameters by reflection, execute,
 * and close the connection. Failures go to the event log and to a file log as an XML-like dump of
 * the object.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Configuration;
using System.IO;

namespace CalraTor
{
    public class MpushDaemonAsyncSql<T> : AbstractAsyncSql<T>
    {
        /// <summary>
        /// Runs once per closed type T. It changes the process's current directory to FmsWorkPath,
        /// or to the application's base directory if that setting is absent. It then opens the
        /// error log under DbErrorLogFileBasePath, which defaults to DbErrorLog.
        /// </summary>
        static MpushDaemonAsyncSql()
        {
            Directory.SetCurrentDirectory(ConfigurationManager.AppSettings["FmsWorkPath"] ?? AppDomain.CurrentDomain.BaseDirectory);
            dbLog = LogSingleton.InitLog((ConfigurationManager.AppSettings["DbErrorLogFileBasePath"] ?? "DbErrorLog") + "\\dbError", ".cctor");
        }
        public static LogSingleton dbLog;
        /// <summary>
        /// Compared against property names exactly, including case: Id is skipped on insert, and a
        /// null SmscMsgId string is stored as "Failed".
        /// </summary>
        private string Id = "Id";
        private string MsgId = "SmscMsgId";
        /// <summary>
        /// Both the Begin and the End methods go through these fields. A replacement must keep the
        /// same signature and must not be swapped while a call is pending, since EndInvoke is
        /// called on the current delegate.
        /// </summary>
        public Func<T, int, int> WriteToDb;
        public Func<T, int, string[], string[], int> UpdateToDb;

        public MpushDaemonAsyncSql()
            : base()
        {
            WriteToDb = ExecWriteToDb;
            UpdateToDb = ExecUpdateToDb;
        }

        #region async method

        public void BeginAsyncWriteToDb(AbstractStateObject sto, T obj)
        {
            int spinCount = 0;
            int activeHandle = WaitHandle.WaitTimeout;
            // The lock makes finding a signalled slot and resetting it one step, so two callers
            // cannot claim the same slot; other callers wait on the lock in the meantime.
            lock (DbWaitHandles)
            {
                // Each wait lasts up to 10 seconds. After the 13th timeout, about 130 seconds in
                // all, the object is logged as failed and nothing is written.
                while ((activeHandle = WaitHandle.WaitAny(DbWaitHandles, 10000, false)) == WaitHandle.WaitTimeout)
                {
                    spinCount++;
                    if (spinCount > 12)
                    {
                        LoggingDbError(obj, new Exception("Db Operation time out, count: " + spinCount));
                        return;
                    }
                    sto.logWarning("waiting free DB WaitHandler...", "BeginAsyncWriteToDb");
                }
                AsyncDbDone[activeHandle].Reset();  // initial its status is blocking. 
            }

            try
            {
                // The slot index travels as the delegate argument and comes back as its return
                // value; sto is passed as the async state.
                WriteToDb.BeginInvoke(obj, activeHandle, EndAsyncWriteToDb, sto);
            }
            catch (Exception ex)
            {
                LoggingDbError(obj, ex);
            }
        }

        public void EndAsyncWriteToDb(IAsyncResult ar)
        {
            AbstractStateObject sto = (AbstractStateObject)ar.AsyncState;
            // The Exec methods return the same index whether the write succeeded or was logged as
            // failed, so the slot is released in both cases.
            int activeHandle = WriteToDb.EndInvoke(ar);
            // Records when this slot last finished.
            StampTime[activeHandle] = DateTime.Now;
            AsyncDbDone[activeHandle].Set();
        }

        public void BeginAsyncUpdateToDb(AbstractStateObject sto, T obj, string[] valueFlds, string[] keyFlds)
        {
            int spinCount = 0;
            int activeHandle = WaitHandle.WaitTimeout;
            // Same slot-claiming steps as BeginAsyncWriteToDb, with a different log message on
            // each wait.
            lock (DbWaitHandles)
            {
                while ((activeHandle = WaitHandle.WaitAny(DbWaitHandles, 10000, false)) == WaitHandle.WaitTimeout)
                {
                    spinCount++;
                    if (spinCount > 12)
                    {
                        LoggingDbError(obj, new Exception("Db Operation time out, count: " + spinCount));
                        return;
                    }
                    sto.log("Waiting free WaitHandler...", "BeginAsyncUpdateToDb");
                }
                AsyncDbDone[activeHandle].Reset();
            }

            try
            {
                UpdateToDb.BeginInvoke(obj, activeHandle, valueFlds, keyFlds, EndAsyncUpdateToDb, sto);
            }
            catch (Exception ex)
            {
                LoggingDbError(obj, ex);
            }
        }

        public void EndAsyncUpdateToDb(IAsyncResult ar)
        {
            AbstractStateObject sto = (AbstractStateObject)ar.AsyncState;
            int activeHandle = UpdateToDb.EndInvoke(ar);
            StampTime[activeHandle] = DateTime.Now;
            AsyncDbDone[activeHandle].Set();
        }
        #endregion async method
        public string SqlConnStr
        { get { return AbstractAsyncSql<T>.sqlConnStr; } }

        public int SqlConnectionMax
        { get { return AbstractAsyncSql<T>.sqlConnectionMax; } set { AbstractAsyncSql<T>.sqlConnectionMax = value; } }
        public WaitHandle[] DbWaitHandles
        { get { return dbWaitHandles; } }

        public ManualResetEventSlim[] AsyncDbDone
        { get { return asyncDbDone; } }

        public SqlCommand[] SqlCmdPool
        { get { return sqlCmdPool; } }
        protected DateTime[] StampTime
        {
            get { return stampTime; }
        }

        #region XMsg specific methods
        /// <summary>
        /// Calls LogProperty and discards its text, then sets each item's Encoding property to
        /// "UCS-2". Both passes enumerate the query. T must have a writable string property named
        /// Encoding, otherwise GetProperty returns null and the loop throws.
        /// </summary>
        public virtual void ReserveObject(IQueryable<T> data)
        {
            Type ourType = typeof(T);
            LogProperty(data);
            foreach (T tItem in data)
            {
                ourType.GetProperty("Encoding").SetValue(tItem, "UCS-2");
            }
        }

        /// <summary>
        /// For a type Msg with Body "hi" and Count null this builds
        /// "&lt;Msg&gt;&lt;Body&gt;hi&lt;/Body&gt;&lt;/Msg&gt;": null properties are left out and
        /// values are inserted as their ToString text. The event log entry also carries the caller
        /// name and the exception, while the file log gets only the XML text.
        /// </summary>
        public void LoggingDbError(T obj, Exception err)
        {
            Type trgType = typeof(T);
            string xmlText = "<" + trgType.Name + ">";
            foreach (PropertyInfo pi in trgType.GetProperties())
            {
                Type ptype = pi.PropertyType;
                string typeName = ptype.Name;
                if (ptype.IsGenericType)
                {
                    typeName = ptype.GetGenericArguments()[0].Name;
                }
                object pv = pi.GetValue(obj);
                string pvStr = string.Empty;
                if (pv != null)
                {
                    pvStr = pv.ToString();
                    xmlText += "<" + pi.Name + ">" + pvStr + "</" + pi.Name + ">";
                }
            }
            xmlText += "</" + trgType.Name + ">";
            Ite2EventLog.WriteError(TcpHelper.GetCallerName("LoggingDbError") + xmlText + "\r\n" + err, 4001);

            dbLog.LogErrLines(xmlText);
        }

        /// <summary>
        /// Needs a slot whose command still holds the insert built by the base constructor, because
        /// each property except Id is bound to the parameter of the same name.
        /// </summary>
        public int ExecWriteToDb(T obj, int activeIndex)
        {
            SqlCommand insertCmd = SqlCmdPool[activeIndex];
            if (!ConnectionIsOk(insertCmd))
            {
                LoggingDbError(obj, new Exception("WriteToDb connection failed, activeIndex: " + activeIndex));
                return activeIndex;
            }

            Type trgType = typeof(T);

            try
            {
                foreach (PropertyInfo pi in trgType.GetProperties())
                {
                    if (pi.Name == Id) continue;
                    Type ptype = pi.PropertyType;
                    string typeCate = string.Empty;
                    string typeName = ptype.Name;
                    if (ptype.IsGenericType)
                    {
                        typeName = ptype.GetGenericArguments()[0].Name;
                    }
                    object pv = new object();
                    // Nullable and plain value types are sorted by their underlying type name, as
                    // in ToSqlDbType.
                    if (typeName == "String")
                    {
                        pv = pi.GetValue(obj);
                        if (pv == null)
                        {
                            if (pi.Name == MsgId)
                            {
                                pv = "Failed";
                            }
                            else pv = DBNull.Value;
                        }
                        else
                        {
                            // Non-null strings go through an encode and decode with the ucs-2
                            // encoding before binding.
                            pv = Encoding.GetEncoding("ucs-2").GetString(Encoding.GetEncoding("ucs-2").GetBytes((string)pv));
                        }
                    }
                    else
                    {
                        pv = pi.GetValue(obj);
                        if (pv == null) pv = DBNull.Value;
                    }
                    insertCmd.Parameters["@" + pi.Name].Value = pv;
                }
                // The connection is closed after each successful command, and ConnectionIsOk
                // reopens it on the next use of this slot; after an exception it is left in
                // whatever state it reached.
                insertCmd.ExecuteNonQuery();
                insertCmd.Connection.Close();
            }
            catch (Exception ex)
            {
                LoggingDbError(obj, ex);
                Ite2EventLog.WriteError(TcpHelper.GetCallerName("ExecWriteToDb") + "\r\n" + ex, 4001);
            }
            return activeIndex;
        }
        // when connection trouble, retry to get a ok one
        private bool ConnectionIsOk(SqlCommand insertCmd)
        {
            // Opens a closed connection and returns true once it is open. While it stays
            // Connecting or in another state, it sleeps one second and logs each round, returning
            // false after 121 rounds, roughly two minutes. Any exception, including a failed Open,
            // is logged and returns false at once without retrying.
            int retry = 0;
            try
            {
                while (true)
                {
                    if (insertCmd.Connection.State == ConnectionState.Closed) insertCmd.Connection.Open();
                    if (insertCmd.Connection.State == ConnectionState.Open) break;
                    if (insertCmd.Connection.State == ConnectionState.Closed) insertCmd.Connection.Open();
                    if (retry > 120) return false;
                    retry++;
                    if (insertCmd.Connection.State == ConnectionState.Connecting)
                    {
                        Thread.Sleep(1000);
                        Ite2EventLog.WriteWarning(TcpHelper.GetCallerName("ConnectionIsOk") + " ExecWriteToDb<" + typeof(T).Name + ">(T obj, int activeIndex) db connection jammed.", 4001);
                    }
                    else if (insertCmd.Connection.State == ConnectionState.Open) break;
                    else
                    {
                        Thread.Sleep(1000);
                        Ite2EventLog.WriteError(TcpHelper.GetCallerName("ConnectionIsOk") + " ExecWriteToDb<" + typeof(T).Name + ">(T obj, int activeIndex) db connection state: " + insertCmd.Connection.State, 4001);
                    }
                }
            }
            catch (Exception ex)
            {
                Ite2EventLog.WriteError(TcpHelper.GetCallerName("ConnectionIsOk") + "\r\n" + ex, 4001);
                return false;
            }
            return true;
        }

        // activeIndex : SqlCmdPool[activeIndex]
        public int ExecUpdateToDb(T obj, int activeIndex, string[] fldNames, string[] keyFldName)
        {
            // The first update on a slot replaces its insert text and parameters with an UPDATE.
            // After that the text starts with "Update", so later calls on that slot reuse the
            // field lists given the first time and ignore the ones passed in.
            SqlCommand updCmd = sqlCmdPool[activeIndex];
            string cmdText = updCmd.CommandText;
            if (!cmdText.StartsWith("Update")) BuildUpdateCmd(obj, updCmd, fldNames, keyFldName);
            if (!ConnectionIsOk(updCmd))
            {
                LoggingDbError(obj, new Exception("Update db connection failed, activeIndex: " + activeIndex));
                return activeIndex;
            }

            try
            {
                Type trgType = typeof(T);
                // Values come from the properties named by the parameters, with the leading @
                // removed, so each parameter must match a public property of T.
                foreach (SqlParameter param in updCmd.Parameters)
                {
                    string pName = param.ParameterName.Substring(1);
                    PropertyInfo pi = trgType.GetProperty(pName);
                    Type ptype = pi.PropertyType;
                    string typeCate = string.Empty;
                    string typeName = ptype.Name;
                    if (ptype.IsGenericType)
                    {
                        typeName = ptype.GetGenericArguments()[0].Name;
                    }
                    object pv = new object();
                    if (typeName == "String")
                    {
                        pv = pi.GetValue(obj);
                        if (pv == null)
                        {
                            if (pi.Name == MsgId)
                            {
                                pv = "Failed";
                            }
                            else
                                pv = DBNull.Value;
                        }
                        else
                        {
                            // Non-null strings go through an encode and decode with
                            // Encoding.Default here, unlike the ucs-2 step used for inserts.
                            pv = Encoding.Default.GetString(Encoding.Default.GetBytes(pv.ToString()));
                        }
                    }
                    else
                    {
                        pv = pi.GetValue(obj);
                        if (pv == null) pv = DBNull.Value;
                    }
                    updCmd.Parameters["@" + pi.Name].Value = pv;
                }
                updCmd.ExecuteNonQuery();
                updCmd.Connection.Close();
            }
            catch (Exception ex)
            {
                LoggingDbError(obj, ex);
                Ite2EventLog.WriteError(TcpHelper.GetCallerName("ExecUpdateToDb") + "\r\n" + ex, 4001);
            }
            return activeIndex;
        }

        private void BuildUpdateCmd(T obj, SqlCommand updCmd, string[] updFldNames, string[] keyFldNames)
        {
            string delimiter = string.Empty;
            Type targetType = typeof(T);
            // Clearing removes the insert parameters, so only the SET and WHERE parameters remain
            // for the loop in ExecUpdateToDb.
            updCmd.Parameters.Clear();
            string setClause = string.Empty;
            foreach (string ufn in updFldNames) // "MsgStatus", type: Int
            {
                PropertyInfo pi = targetType.GetProperty(ufn);
                Type ptype = pi.PropertyType;
                SqlDbType dbType = ToSqlDbType(ptype);
                updCmd.Parameters.Add(new SqlParameter("@" + pi.Name, dbType));
                setClause = setClause + delimiter + ufn + "=@" + ufn;
                delimiter = ", ";
            }

            delimiter = string.Empty;
            string whereClause = string.Empty;
            foreach (string kfn in keyFldNames)
            {
                PropertyInfo pi = targetType.GetProperty(kfn);
                Type ptype = pi.PropertyType;
                SqlDbType dbType = ToSqlDbType(ptype);
                updCmd.Parameters.Add(new SqlParameter("@" + pi.Name, dbType));
                whereClause = whereClause + delimiter + kfn + "=@" + kfn;
                delimiter = " and ";
            }
            updCmd.CommandText = "Update " + targetType.Name + " set " + setClause + " where " + whereClause;
        }
        #endregion XMsg specific methods
    }
}
