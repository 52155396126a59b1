/*
 * Supplies what an external copy run needs: a fixed service name, a work directory from the
 * ExecCopyDir app setting, and a command line built by reflection from any object with From, To,
 * Recursive, UserName and Password properties.
 */
using CalraTor;
using System;
using System.Configuration;

namespace BackupClnt
{ 
    public class NXCopyProc : ExecProcBase
    {
        /// <summary>
        /// Used when UserName or the processed Password is null or empty; string.Format writes
        /// Recursive as True or False.
        /// </summary>
        private const string execCmdFormat = @"/From {0} /To {1} /Recursive {2}";
        private const string execLoginCmdFormat = @"/From {0} /To {1} /Recursive {2} /User {3} /Password {4}";

        public NXCopyProc(string fname) : base(fname) { }

        public override string GetServiceName() { return "PowerNasBackupService"; }

        public override string GetExeWorkDir()
        {
            return ConfigurationManager.AppSettings["ExecCopyDir"];
        }

        /// <summary>
        /// Each GetProperty lookup is by exact name, so a type lacking one of the five properties,
        /// or a Recursive that is not a bool, makes the call throw.
        /// </summary>
        public override string GetExecCommand<T>(T execData)
        {
            string execCommand = string.Empty;
            try
            {
                if (execData == null) throw new ArgumentNullException("execData Type: " + typeof(T).Name);

                Type type = typeof(T);
                var pFrom = (string)type.GetProperty("From").GetValue(execData);
                var pTo = (string)type.GetProperty("To").GetValue(execData);
                var pRecursive = (bool)type.GetProperty("Recursive").GetValue(execData);
                var pUserName = (string)type.GetProperty("UserName").GetValue(execData);
                var pPassword = (string)type.GetProperty("Password").GetValue(execData);

                // Password passes through SecureStr.DecryptString and ToInsecureString before the
                // empty check below, so login arguments are added only when that result is
                // non-empty.
                pPassword = SecureStr.ToInsecureString(SecureStr.DecryptString(pPassword));

                if (string.IsNullOrEmpty(pUserName) || string.IsNullOrEmpty(pPassword))
                    execCommand = string.Format(execCmdFormat, QuoteArgument(pFrom), QuoteArgument(pTo), pRecursive);
                else
                    execCommand = string.Format(execLoginCmdFormat, QuoteArgument(pFrom), QuoteArgument(pTo), pRecursive, QuoteArgument(pUserName), QuoteArgument(pPassword));
            }
            catch (Exception ex)
            {
                // Any failure, including a null execData, is rethrown with its details and the
                // command built so far, which is still empty at that point.
                throw new Exception(
                   string.Format("NXCopyProc Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}\r\nCommad:{3}",
                   ex.ToString(), ex.Source, ex.StackTrace, execCommand
                ));
            }

            return execCommand;
        } 
    }


}
