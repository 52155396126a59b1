/*
 * Turns a JSON job file into copy work. doParseParams reads the file named by the first argument
 * and hands the job data to a FileCopyJob, waiting for it to finish. The other two methods form a
 * separate route: each target's properties become a flat list of /Name value tokens, which Copyto
 * regroups into one string per switch before passing them to oldFileCopy.Copy. Passwords in the
 * job file are encrypted and are decrypted as they are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using CalraTor;
using System.Web;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace NXCopy
{
    public class ParseParams
    {

        public static LogSingleton ite2log = NXCopy.Program.log;

        private static string Ite2CopyNamespace = typeof (ParseParams).Namespace;

        private static NXCopyProc Ite2CopyProc { get; set; }


        /// <summary>
        /// Each pattern is anchored only at the start, so /UserName matches _user and /Password
        /// matches _pswd, and so does any property name beginning with the same letter.
        /// </summary>
        private static readonly Regex _user = new Regex (@"^[/-]u(ser)?", RegexOptions.IgnoreCase);
        private static readonly Regex _pswd = new Regex (@"^[/-]p(assword)?", RegexOptions.IgnoreCase);
        private static readonly Regex _cuser = new Regex (@"^[/-]c(user)?", RegexOptions.IgnoreCase);
        private static readonly Regex _lpswd = new Regex (@"^[/-]l(password)?", RegexOptions.IgnoreCase);
        private static readonly Regex _localpwd = new Regex (@"^[/-]localpwd?", RegexOptions.IgnoreCase);
        private static readonly Regex _recursive = new Regex (@"^[/-]r(ecursive)?", RegexOptions.IgnoreCase);
        private static readonly Regex _from = new Regex (@"^[/-]f(rom)?", RegexOptions.IgnoreCase);
        private static readonly Regex _to = new Regex (@"^[/-]t(o)?", RegexOptions.IgnoreCase);
        private static readonly Regex _help = new Regex (@"^[/-](\?|h(elp)?)$", RegexOptions.IgnoreCase);
        public static async Task doParseParams(string[] args)
        {
            // The processor is created once and kept in the static property; later calls reuse it.
            if (Ite2CopyProc == null) Ite2CopyProc = new NXCopyProc (Ite2CopyNamespace);
            // args[0] must be the path of a readable JSON file; an empty args array throws here.
            string jsonString = File.ReadAllText(args[0]);
            
            SchxData data = JsonConvert.DeserializeObject<SchxData>(jsonString);
            var taskFile = await StorageFile.GetFileFromPathAsync(args[0]);
            // The job data actually run is the one findSchxData returns for the same path.
            SchxData taskData = await ExecNXCopy.FileCopyJob.findSchxData(args[0]);

            ExecNXCopy.FileCopyJob copyJob = new ExecNXCopy.FileCopyJob();
            await copyJob.FileCopyJobStarts(taskData);
        }
        /// <summary>
        /// Builds one token array per target in the job file: for each chosen property, the switch
        /// /PropertyName followed by its value as text, or an empty string for null. A file that
        /// deserializes to null yields an empty list; any failure is logged with the path and
        /// rethrown wrapped.
        /// </summary>
        static List<string[]> Ite2CopyArgs(string p)
        {
            List<string[]> ret = new List<string[]>();
            try
            {
                string jsonString = File.ReadAllText(p);
                SchxData data = JsonConvert.DeserializeObject<SchxData>(jsonString);
                if (data != null)
                {
                    TaskItem taskItem = data.TaskItem;
                    foreach (TargetItem t in taskItem.TargetList)
                    {
                        List<string> args = new List<string>();
                        foreach (PropertyInfo pi in t.GetType().GetProperties())
                        {
                            string argName = "/" + pi.Name;
                            // Properties beginning with r, f or t, such as Recursive, From and To,
                            // are always taken; those beginning with u, p, c or l are taken only
                            // when the target has both a user name and a password.
                            if (((_user.IsMatch(argName) || _pswd.IsMatch(argName) || _cuser.IsMatch(argName) || _lpswd.IsMatch(argName))
                                    && !string.IsNullOrEmpty(t.UserName) && !string.IsNullOrEmpty(t.Password))
                                || _recursive.IsMatch(argName) || _from.IsMatch(argName) || _to.IsMatch(argName))
                            {
                                args.Add("/" + pi.Name);
                                object value = pi.GetValue(t);
                                // Values of properties beginning with p, or with localpw, are
                                // decrypted first; null values are never decrypted.
                                if ((_pswd.IsMatch(argName) || _localpwd.IsMatch(argName)) && value != null)
                                    args.Add(SecureStr.ToInsecureString(SecureStr.DecryptString(value.ToString())));
                                else
                                    args.Add(value == null ? "" : value.ToString());
                            }
                        }
                        ret.Add(args.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                ite2log.LogLines(string.Format("Ite2CopyArgs get command Err! FilePath:{0}", p));
                throw new Exception(string.Format("Ite2CopyArgs Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}\r\nFilePath:{3}", ex.ToString(), ex.Source, ex.StackTrace, p));
            }
            return ret;
        }
        /// <summary>
        /// Regroups tokens so each switch carries its whole value even when it was split into
        /// several tokens. Example: /From, C:\a, b, /Recursive, True becomes "/From C:\a b" and
        /// "/Recursive True". A value that itself starts with / or - opens a new group.
        /// </summary>
        private static void Copyto(string[] args)
        {
            List<string> filterArgs = new List<string>();
            string aStr = string.Empty;
            string argStr = string.Empty;
            foreach (string arg in args)
            {
                if (arg.StartsWith("/") || arg.StartsWith("-"))
                {
                    if (!string.IsNullOrEmpty(aStr)) filterArgs.Add(aStr);
                    aStr = arg;
                }
                else
                    aStr = aStr + " " + arg;
            }
            // The last group has no following switch to flush it, so it is added here.
            if (!string.IsNullOrEmpty(aStr)) filterArgs.Add(aStr);

            NXCopy.oldFileCopy.Copy(new CopyTaskParam(filterArgs));
        }
    }
}
