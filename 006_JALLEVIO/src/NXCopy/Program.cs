/*
 * Entry point: substitutes one built-in argument when none are given and logs the start. It then
 * makes the executable's folder the working directory and hands the arguments to ParseParams,
 * blocking until that work completes. Any exception, including one surfaced by the wait, is
 * printed and written to the shared log.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using CalraTor;

namespace NXCopy
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // With no arguments, a single fixed file path is substituted so the run still has
                // input.
                if (args.Length == 0)
                    args = new string[] {
                        @"D:\Source\Workspaces\tfs2013\Ite2Nas2017\TestConsole\bin\Debug\resources\NXCopy\schd\d3335c37-c62a-479b-9fc3-eb4de37b01b5.json"
                        };

                log.Log(@"NXCopy starts.");

                string path = AppDomain.CurrentDomain.BaseDirectory;
                // Set before parsing so any relative path used later resolves against the program
                // folder rather than the caller's directory.
                Directory.SetCurrentDirectory(path);

                // Wait blocks the synchronous Main; a fault in the task is rethrown here inside an
                // AggregateException and reaches the catch below.
                ParseParams.doParseParams(args).Wait();
                    
                Console.WriteLine("NXCopy Finished.");

            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: {0}", ex.ToString());
                log.LogErrLines(ex);
            }


        }//.end of Main


        private static readonly Regex _user = new Regex(@"^[/-]u(ser)?", RegexOptions.IgnoreCase);
        private static readonly Regex _pswd = new Regex(@"^[/-]p(assword)?", RegexOptions.IgnoreCase);
        private static readonly Regex _cuser = new Regex(@"^[/-]c(user)?", RegexOptions.IgnoreCase);
        private static readonly Regex _lpswd = new Regex(@"^[/-]l(password)?", RegexOptions.IgnoreCase);

        private static readonly Regex _recursive = new Regex(@"^[/-]r(ecursive)?", RegexOptions.IgnoreCase);
        private static readonly Regex _from = new Regex(@"^[/-]f(rom)?", RegexOptions.IgnoreCase);
        private static readonly Regex _to = new Regex(@"^[/-]t(o)?", RegexOptions.IgnoreCase);

        private static readonly Regex _help = new Regex(@"^[/-](\?|h(elp)?)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Created during class initialisation, under a Log\NXCopy folder beside the executable,
        /// and public so other classes can write to it.
        /// </summary>
        public static LogSingleton log = LogSingleton.InitLog(true,
            AppDomain.CurrentDomain.BaseDirectory + @"\Log\NXCopy", "log");

        /// <summary>
        /// Entries start at the colon, so they carry no drive letter.
        /// </summary>
        private static readonly string[] _ignoreList = new string[]{
                ":\\System Volume Information" 
                , ":\\$RECYCLE.BIN" 
                , ":\\RECYCLER"
                , ":\\Recycled"};

        #region External

        /// <summary>
        /// SetLastError lets a failed logon's Win32 error be read with Marshal.GetLastWin32Error;
        /// on success the token comes back wrapped in a SafeTokenHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeTokenHandle phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        #endregion

    }



}
