/*
 * Supplies the process-specific pieces a base executor needs: a service name, a working directory
 * read from the ExecCopyDir app setting, and an argument string built from a job object. The job's
 * properties are read by name through reflection, so any type with From, To, Recursive, UserName
 * and Password properties of matching types can be passed.
 */
using System;
using System.Linq;
using CalraTor;
using System.Configuration;

namespace NXCopy
{
    public class NXCopyProc : ExecProcBase
    {
        const string execCmdFormat = "/From {0} /To {1} /Recursive {2}";
        const string execLoginCmdFormat = "/From {0} /To {1} /Recursive {2} /User {3} /Password {4}";
        
        public NXCopyProc(string fname) : base(fname)
        { }
        
        public override string GetServiceName()
        {
            return "PowerNasBackupService";
        }

        public override string GetExeWorkDir()
        {
            return ConfigurationManager.AppSettings["ExecCopyDir"];
        }

        /// <summary>
        /// Every failure, including the null check, is rethrown as a plain Exception holding the
        /// original text; Command then shows an empty string, since ret is only assigned by the
        /// final Format call.
        /// </summary>
        public override string GetExecCommand<T>(T execData)
        {
            string ret = string.Empty;
            try
            {
                if (execData == null) throw new ArgumentNullException("execData Type: " + typeof(T).Name);

                Type type = typeof(T);
                string from = (string)type.GetProperty("From").GetValue(execData);
                string to = (string)type.GetProperty("To").GetValue(execData);
                // A missing property makes GetProperty return null and GetValue throw; a non-bool
                // Recursive fails the cast. Recursive is written as True or False.
                bool recursive = (bool)type.GetProperty("Recursive").GetValue(execData);
                string userName = (string)type.GetProperty("UserName").GetValue(execData);
                string password = (string)type.GetProperty("Password").GetValue(execData);
                // The stored password is encrypted and is decrypted before the emptiness check, so
                // the login form depends on the decrypted value.
                password = SecureStr.ToInsecureString(SecureStr.DecryptString(password));

                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                    ret = string.Format(execCmdFormat, QuoteArgument(from), QuoteArgument(to), recursive);
                else
                    ret = string.Format(execLoginCmdFormat, QuoteArgument(from), QuoteArgument(to), recursive, QuoteArgument(userName), QuoteArgument(password));
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("NXCopyProc Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}\r\nCommand:{3}", e.ToString(), e.Source, e.StackTrace, ret));
            }
            return ret;
        }
    }
}
