/*
 * Keeps a fixed pool of SqlCommand slots for rows of type T. Each slot owns its own SqlConnection
 * and a ManualResetEventSlim whose wait handle is signalled while the slot is free. The
 * constructor builds every slot and gives its command an INSERT statement generated by reflection
 * over the public properties of the type argument. Callers can then WaitAny on the handles, claim
 * a slot and run its command. A static helper turns the rows of a query into readable text for
 * logging.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using System.Configuration;

namespace CalraTor
{
    public abstract class AbstractAsyncSql<T>
    {
        protected WaitHandle[] dbWaitHandles;
        /// <summary>
        /// Each event starts signalled, meaning free, and dbWaitHandles[i] is that same event's
        /// WaitHandle, so WaitAny on that array returns the index of a free slot.
        /// </summary>
        protected ManualResetEventSlim[] asyncDbDone;
        protected SqlCommand[] sqlCmdPool;
        protected DateTime[] stampTime;
        /// <summary>
        /// Static inside a generic class, so each closed type T has its own value; it is read only
        /// when a constructor runs, so changing it does not resize pools that already exist.
        /// </summary>
        protected static int sqlConnectionMax = 10;

        public AbstractAsyncSql()
        {
            asyncDbDone = new ManualResetEventSlim[sqlConnectionMax];
            dbWaitHandles = new WaitHandle[sqlConnectionMax];
            sqlCmdPool = new SqlCommand[sqlConnectionMax];
            stampTime = new DateTime[sqlConnectionMax];
            for (int i = 0; i < dbWaitHandles.Length; i++)
            {
                asyncDbDone[i] = new ManualResetEventSlim(true);
                dbWaitHandles[i] = asyncDbDone[i].WaitHandle;
                sqlCmdPool[i] = new SqlCommand();
                // The insert text and parameters of each slot are fixed here from T.
                SetupCmdAndParameters<T>(i);
            }
        }

        /// <summary>
        /// Returns an empty string when the named entry is missing from the config file. A value
        /// beginning with "Data Source" in any letter case is used as plain text; anything else is
        /// passed to SecureStr.DecryptString and converted back with ToInsecureString.
        /// </summary>
        protected static string sqlConnStr
        {
            get
            {
                ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["MpushDaemonContext"];
                if (setting == null) return string.Empty;

                string connStr = setting.ConnectionString;
                if (connStr.StartsWith("Data Source", StringComparison.CurrentCultureIgnoreCase)) return connStr;
                return SecureStr.ToInsecureString(SecureStr.DecryptString(connStr));
            }
        }

        #region build cmd and Parameters

        public void SetupCmdAndParameters<Y>(int index)
        {
            SqlCommand cmd = sqlCmdPool[index];
            // A separate connection per slot lets the slots run their commands at the same time;
            // it is not opened here.
            cmd.Connection = new SqlConnection(AbstractAsyncSql<T>.sqlConnStr);
            cmd.CommandType = CommandType.Text;
            SetCmdParameter<Y>(cmd);
        }

        private void SetCmdParameter<Y>(SqlCommand insertCmd)
        {
            string delimiter = "(";
            string cols = string.Empty;
            string vals = string.Empty;
            Type targetType = typeof(Y);
            foreach (PropertyInfo pi in targetType.GetProperties())
            {
                Type ptype = pi.PropertyType;
                // Any property named id in any letter case is left out of the insert.
                if (pi.Name.ToLower() != "id")
                {
                    SqlDbType dbType = ToSqlDbType(ptype);
                    insertCmd.Parameters.Add(new SqlParameter("@" + pi.Name, dbType));
                    cols = cols + delimiter + pi.Name;
                    vals = vals + delimiter + "@" + pi.Name;
                    delimiter = ", ";
                }
            }
            cols += ")";
            vals += ")";
            insertCmd.CommandText = "Insert into " + typeof(Y).Name + " " + cols + " values " + vals;
        }

        /// <summary>
        /// A generic type is mapped by its first argument, so Nullable&lt;int&gt; becomes Int; any
        /// type not in the list below, such as Int64 or Boolean, falls to VarBinary.
        /// </summary>
        protected SqlDbType ToSqlDbType(Type ptype)
        {
            string typeName = ptype.Name;
            if (ptype.IsGenericType) typeName = ptype.GetGenericArguments()[0].Name;
            if (typeName == "String") return SqlDbType.NVarChar;
            else if (typeName == "Int32") return SqlDbType.Int;
            else if (typeName == "DateTime") return SqlDbType.DateTime;
            else if (typeName == "TimeSpan") return SqlDbType.Time;
            else if (typeName == "Int16") return SqlDbType.SmallInt;
            else return SqlDbType.VarBinary;
        }

        #endregion build cmd and Parameters

        /// <summary>
        /// Enumerates the query, which runs it, and writes one line per row with each property as
        /// Name (Type): value, separated by spaces. A Nullable&lt;int&gt; shows as
        /// Nullable`1=&gt;Int32 and a null value as Null, and the text ends with an extra line
        /// break.
        /// </summary>
        public static string LogProperty(IQueryable<T> st)
        {
            string text = string.Empty;
            bool first = true;
            string delimiter = " ";
            Type targetType = typeof(T);
            foreach (T obj in st)
            {
                first = true;
                foreach (PropertyInfo pi in targetType.GetProperties())
                {
                    Type ptype = pi.PropertyType;
                    string typeCate = string.Empty;
                    string typeName = ptype.Name;
                    if (ptype.IsGenericType)
                    {
                        typeCate = typeName + "=>";
                        typeName = ptype.GetGenericArguments()[0].Name;
                    }
                    text += (first ? string.Empty : delimiter) + pi.Name + " (" + typeCate + typeName + "): " + (pi.GetValue(obj) ?? "Null");
                    first = false;
                }
                text += "\r\n";
            }
            text += "\r\n";
            return text;
        }
    }
}
