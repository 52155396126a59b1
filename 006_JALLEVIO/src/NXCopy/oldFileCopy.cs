/*
 * Mirrors a source file or folder into a per-host folder under the target and keeps numbered
 * history folders of replaced, added and deleted files. Copy takes the accounts and paths from a
 * CopyTaskParam, logs on and impersonates where credentials are given, rewrites mapped drive
 * letters through TcpHelper.Wmi, and then constructs an oldFileCopyJob, whose constructor does the
 * whole run. The job finds the first free history slot, walks the source tree, copies newer files
 * over the mirror, and files the previous mirror copy of each replaced or vanished file into
 * _hist00000 after shifting older history up one slot. History moves are serialized by a static
 * lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using CalraTor;
using System.Web;
using System.Runtime.CompilerServices;

namespace NXCopy
{
    public class oldFileCopy
    {
        #region 使用者帳號登入
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out SafeTokenHandle phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);
        #endregion

        private static LogSingleton log = Program.log;
        /// <summary>
        /// A null taskParam runs with the built-in defaults. Exceptions from logon or path handling
        /// reach the final catch and are only logged; log.Stop runs only when the try block
        /// completes.
        /// </summary>
        public static void Copy(CopyTaskParam taskParam = null)
        {
            string domain = string.Empty, acc = "corp\\backupuser", pswd = string.Empty, sDir = @"E:\0213-2\IntelChipset-asus.log", tDir = @"\\nas.example\Public", lAcc = string.Empty, lDomain = string.Empty, lPswd = string.Empty;
            bool recursive = false;
            if (taskParam != null)
            {
                acc = taskParam.accName;
                pswd = taskParam.accPassword;

                sDir = taskParam.sDir;
                tDir = taskParam.tDir;

                lAcc = taskParam.lAccName;
                lPswd = taskParam.lPassword;

                recursive = taskParam.recursive;
                log.Log(taskParam.ToString());
                log.Log("...........................");
            }
            else
                log.Log("............. Called without parameters................");

            try
            {
                SafeTokenHandle safeTokenHandle;
                if (!string.IsNullOrEmpty(acc) && acc.Contains(@"\"))
                {
                    string[] arr = acc.Split('\\');
                    domain = arr[0];
                    acc = arr[1];
                }

                // Without a local account the target path is resolved under the current identity;
                // with one, it is resolved while impersonating that account, so TcpHelper is
                // queried under that identity.
                if (string.IsNullOrEmpty(lAcc))
                {
                    bool notMapped = false;

                    log.Log("03.:" + tDir);
                    // A path whose second character is a colon is treated as drive-rooted; a path
                    // shorter than two characters throws here and is caught below. Only a drive
                    // found in MappedDrivers is rewritten: for Z:\backup the Z: prefix is replaced
                    // by what TcpHelper.Wmi returns for Z: and \backup is appended.
                    if (tDir[1] == ':')
                    {
                        if (!TcpHelper.MappedDrivers.ContainsKey(tDir.Substring(0, 2).ToUpper())) notMapped = true;
                        if (!notMapped) tDir = TcpHelper.Wmi(tDir.Substring(0, 2)) + (tDir.Length > 2 ? tDir.Substring(2) : string.Empty);
                    }
                    log.Log("04.:" + tDir);
                }
                else
                {
                    // taskParam is non-null here, because lAcc can only be non-empty when it came
                    // from taskParam.
                    lAcc = taskParam.lAccName;
                    lDomain = string.Empty;
                    lPswd = taskParam.lPassword;

                    if (!string.IsNullOrEmpty(lAcc) && lAcc.Contains(@"\"))
                    {
                        string[] arr = lAcc.Split('\\');
                        lDomain = arr[0];
                        lAcc = arr[1];
                    }

                    log.Log("Logon local user called for: " + lDomain + "\\" + lAcc);
                    // Interactive logon with the WINNT50 provider is tried first; on failure the
                    // error code is logged and a NEW_CREDENTIALS logon is tried, and only if both
                    // fail is a Win32Exception with the last error thrown.
                    bool returnValue = LogonUser(lAcc, lDomain, lPswd, (int)LogonUserType.LOGON32_LOGON_INTERACTIVE, (int)LogonUserProvider.LOGON32_PROVIDER_WINNT50, out safeTokenHandle);

                    if (!(returnValue))
                    {
                        int ret = Marshal.GetLastWin32Error();
                        log.Log(String.Format("LogonUser failed with error code : {0}", ret));

                        returnValue = LogonUser(lAcc, lDomain, lPswd, (int)LogonUserType.LOGON32_LOGON_NEW_CREDENTIALS, (int)LogonUserProvider.LOGON32_PROVIDER_DEFAULT, out safeTokenHandle);
                        if (!(returnValue))
                        {
                            ret = Marshal.GetLastWin32Error();
                            log.Log(String.Format("LogonUser failed with error code : {0}", ret));
                            throw new Win32Exception(ret);
                        }
                    }

                    // Token, identity and impersonation context are disposed in reverse order, so
                    // impersonation ends as the innermost using block exits.
                    using (safeTokenHandle)
                    {
                        log.Log("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                        log.Log("Value of Windows NT token: " + safeTokenHandle);
                        using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                        {
                            using (WindowsImpersonationContext impersonatedUser = newId.Impersonate())
                            {
                                bool notMapped = false;
                                log.Log("3.:" + tDir);
                                if (tDir[1] == ':')
                                {
                                    if (!TcpHelper.MappedDrivers.ContainsKey(tDir.Substring(0, 2).ToUpper())) notMapped = true;
                                    if (!notMapped) tDir = TcpHelper.Wmi(tDir.Substring(0, 2)) + (tDir.Length > 2 ? tDir.Substring(2) : string.Empty);
                                }
                                log.Log("4.:" + tDir);
                            }
                        }
                    }
                }

                // A remote password selects the impersonated copy; otherwise the copy runs under
                // the current identity. Here the logon order is the reverse of the local
                // account's: NEW_CREDENTIALS first, then interactive.
                if (!string.IsNullOrEmpty(pswd))
                {
                    log.Log("LogonUser called for: " + domain + "\\" + acc);
                    bool returnValue = LogonUser(acc, domain, pswd, (int)LogonUserType.LOGON32_LOGON_NEW_CREDENTIALS, (int)LogonUserProvider.LOGON32_PROVIDER_WINNT50, out safeTokenHandle);

                    if (!(returnValue))
                    {
                        int ret = Marshal.GetLastWin32Error();
                        log.Log(String.Format("LogonUser failed with error code : {0}", ret));

                        returnValue = LogonUser(acc, domain, pswd, (int)LogonUserType.LOGON32_LOGON_INTERACTIVE, (int)LogonUserProvider.LOGON32_PROVIDER_DEFAULT, out safeTokenHandle);
                        if (!(returnValue))
                        {
                            ret = Marshal.GetLastWin32Error();
                            log.Log(String.Format("LogonUser failed with error code : {0}", ret));
                            throw new Win32Exception(ret);
                        }
                    }

                    using (safeTokenHandle)
                    {
                        log.Log("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No"));
                        log.Log("Value of Windows NT token: " + safeTokenHandle);
                        using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                        {
                            using (WindowsImpersonationContext impersonatedUser = newId.Impersonate())
                            {
                                // Errors inside the impersonated copy are logged and not rethrown,
                                // so Copy still reaches log.Stop.
                                try
                                {
                                    log.Log("Start Disk IO. user:" + (string.IsNullOrEmpty(domain) ? string.Empty : domain + '\\') + acc + " from: " + sDir + " to: " + tDir);

                                    bool notMapped = false;
                                    log.Log("1.:" + sDir);
                                    if (sDir[1] == ':')
                                    {
                                        if (!TcpHelper.MappedDrivers.ContainsKey(sDir.Substring(0, 2))) notMapped = true;
                                        if (!notMapped) sDir = TcpHelper.Wmi(sDir.Substring(0, 2)) + (sDir.Length > 2 ? sDir.Substring(2) : string.Empty);
                                    }
                                    log.Log("2.:" + sDir);
                                    // Constructing the job performs the entire copy; JobTargetDir
                                    // is the target path with the host name appended.
                                    oldFileCopyJob ioService = new oldFileCopyJob(sDir, tDir, recursive, log);
                                    Console.WriteLine("Copy " + sDir + " to " + ioService.JobTargetDir + " is done.");
                                }
                                catch (Exception e)
                                {
                                    log.LogErrLines(e.ToString());
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Same drive-letter resolution as above, for both source and target, without
                    // impersonation.
                    log.Log("Start Disk IO. user:" + (string.IsNullOrEmpty(domain) ? string.Empty : domain + '\\') + acc + " from: " + sDir + " to: " + tDir);
                    bool notMapped = false;


                    log.Log("01:" + sDir);
                    if (sDir[1] == ':')
                    {
                        if (!TcpHelper.MappedDrivers.ContainsKey(sDir.Substring(0, 2))) notMapped = true;
                        if (!notMapped) sDir = TcpHelper.Wmi(sDir.Substring(0, 2)) + (sDir.Length > 2 ? sDir.Substring(2) : string.Empty);
                    }
                    log.Log("02:" + sDir);

                    notMapped = false;
                    log.Log("03:" + tDir + " counts of mapped driver:" + TcpHelper.MappedDrivers.Count);
                    if (tDir[1] == ':')
                    {
                        if (!TcpHelper.MappedDrivers.ContainsKey(tDir.Substring(0, 2).ToUpper())) notMapped = true;
                        if (!notMapped) tDir = TcpHelper.Wmi(tDir.Substring(0, 2)) + (tDir.Length > 2 ? tDir.Substring(2) : string.Empty);
                    }
                    log.Log("04:" + tDir);

                    oldFileCopyJob ioService = new oldFileCopyJob(sDir, tDir, recursive, log);
                    Console.WriteLine("Copy " + sDir + " to " + ioService.JobTargetDir + " has been done.");
                }
                log.Stop();
            }
            catch (Exception ex)
            {
                log.Log(string.Format("Exception: {0}", ex));
            }
        }

        static readonly string[] _ignoreList = new[] {
            @":\System Volume Information",
            @":\$RECYCLE.BIN",
            @":\RECYCLER",
            @":\Recycled"
        };
    }

    public class NXSqlHelper
    {
        private static string DbConnStr = ConfigurationManager.ConnectionStrings["DbConn"].ConnectionString;

        public static List<int> GetBatchNos(int JobId)
        {
            return null;
        }

        public static bool CheckApproved(int BatchNo)
        {
            object o = null;
            return o != null && o.ToString() == "1";
        }

        public static bool UpdateDb(int BatchNo)
        {
            return true;
        }
    }

    /// <summary>
    /// One mirror run, done entirely inside the constructor. Files are mirrored under
    /// target\host\&lt;label&gt;\..., and earlier versions are kept in sibling folders
    /// &lt;label&gt;_hist00000, &lt;label&gt;_hist00001 and so on, where _hist00000 holds the most
    /// recent changes and higher numbers hold older ones.
    /// </summary>
    public class oldFileCopyJob
    {
        public string JobTargetDir { get { return this.jobTargetDir; } }
        /// <summary>
        /// Static, so history shifts from all jobs in the process are serialized.
        /// </summary>
        private static readonly object _singletonLock = new object();
        private static readonly object _eventHandlerSyncLock = new object();
        private readonly Regex _invalidCharsRegex;
        private readonly string[] DirHistory;

        /// <summary>
        /// Upper bound for the slot probe in StartFileIO, which checks _hist00000 through
        /// _hist99999.
        /// </summary>
        private const int NumberOfCopies = 100000;
        public static string baseLogPath = AppDomain.CurrentDomain.BaseDirectory;
        private LogSingleton _log;
        private string jobTargetDir;
        private static readonly string[] _ignoreList = new[] {
            @":\System Volume Information",
            @":\$RECYCLE.BIN",
            @":\RECYCLER",
            @":\Recycled"
        };

        private string tgtPath, srcPath;
        private bool recursive;

        /// <summary>
        /// Set by GetFileName from the source's root, e.g. Fixed_C for C:\ on a fixed drive; it
        /// names the mirror folder and, with a _histNNNNN suffix, every history folder. It must be
        /// set before StartFileIO builds history paths.
        /// </summary>
        private string _pathHeader;

        public static bool IsLoggingIo = false;
        /// <summary>
        /// Matches by substring, so a root-level system folder such as C:\$RECYCLE.BIN and
        /// everything below it is skipped; the colon in each entry means only drive-rooted paths
        /// can match.
        /// </summary>
        public static bool IsIgnored(string path)
        {
            return _ignoreList.Any(x => path.Contains(x));
        }

        private string ipInfo = string.Empty;
        /// <summary>
        /// Runs the whole backup synchronously; any failure is logged and rethrown to the caller.
        /// </summary>
        public oldFileCopyJob(string sourcePath, string targetPath, bool recur, LogSingleton log)
        {
            this._log = log;
            this.tgtPath = targetPath;
            this.srcPath = sourcePath;
            this.recursive = recur;

            try
            {
                _invalidCharsRegex = new Regex("[\\W-[\\.]]", RegexOptions.Compiled);
                this.DirHistory = new string[NumberOfCopies];
                for (int cnt = 0; cnt < this.DirHistory.Length; cnt++)
                {
                    this.DirHistory[cnt] = string.Format("hist_{0}", cnt.ToString().PadLeft(5, '0'));
                }

                // Each host gets its own folder under the target path.
                this.jobTargetDir = Path.Combine(targetPath, Dns.GetHostName());

                bool firstJob = false;

                // The result is discarded; the call is made for its side effect of setting
                // _pathHeader from the source's root, which StartFileIO needs before probing
                // history folders.
                string relPath = GetFileName(sourcePath);
                // A mirror folder that did not exist marks the first run: StartFileIO skips the
                // slot probe and nothing is shifted into history.
                if (!Directory.Exists(this.jobTargetDir))
                {
                    Directory.CreateDirectory(this.jobTargetDir);
                    firstJob = true;
                }

                this.StartFileIO(firstJob);
            }
            catch (Exception e)
            {
                this._log.LogErrLines("Failed to create FileIOHandleService\r\n" + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Turns an absolute path into one relative to the job folder by replacing its root with a
        /// label. Example: C:\data\a.txt has root C:\, the regex strips the colon and backslash to
        /// C, the drive type prefix makes Fixed_C, and the result is Fixed_C\data\a.txt. A path no
        /// longer than its root is returned unchanged and leaves _pathHeader as it was.
        /// </summary>
        private string GetFileName(string filePath)
        {
            string drv = Path.GetPathRoot(filePath);
            if (filePath != null && filePath.Length > drv.Length)
            {
                filePath = filePath.Remove(0, drv.Length);// Absolute path will confuse Path.Combine:
                log(string.Format("path root: {0}", drv));
                string driveTypeStr = "";
                try
                {
                    // If DriveInfo rejects the root, the label is built without the type prefix.
                    driveTypeStr = new DriveInfo(drv).DriveType.ToString() + "_";
                }
                catch
                { }
                //考慮到未來用到 MULTIPLE_AUTOMATION_DRIVE_TYPE 的時候，與有同名磁碟機原件的情形，用 DriveType 做為區別
                _pathHeader = driveTypeStr + _invalidCharsRegex.Replace(drv, "");
                filePath = Path.Combine(_pathHeader, filePath);
                log(string.Format("File name: {0}", filePath));
            }
            return filePath;
        }

        /// <summary>
        /// Used for a mirror file whose source is gone: history is shifted, the current mirror copy
        /// is archived into _hist00000 with a .delete suffix, and then it is removed from the
        /// mirror. IO errors are logged and the run goes on.
        /// </summary>
        private void DeleteFile(string srcFile, int loopCnt)
        {
            logLines(string.Format(@"delete file 
name: '{0}'
filetime: '{1}'
{1}", srcFile, File.GetLastWriteTimeUtc(srcFile)));
            try
            {
                ShiftBackupFiles(srcFile, ".delete", loopCnt);
                File.Delete(srcFile);
            }
            catch (IOException e)
            {
                logError(string.Format("Backup failure: delete file '{0}'", srcFile) + e);
            }
        }
        //backup dir sequence:
        //hist000000 the first(b4) revision of this copy job
        //hist000000 -> hist000001 the second(after) revision of this copy job
        private void ShiftBackupFiles(string file, string ext, int loopCnt)
        {
            //只有file會shift
            //file的path，只取去掉原生目錄部份
            string backupFileOwner = file.Substring((this.JobTargetDir + "\\" + _pathHeader + "\\").Length);

            // file must lie under JobTargetDir\<_pathHeader>\; backupFileOwner is its path below
            // that folder. The lock makes the shift and the folder setup a single step across all
            // jobs in the process.
            lock (_singletonLock)
            {
                //找出 backupdir
                string histTargetPath = string.Empty;
                // A loopCnt of -1 (first run) leaves histTargetPath empty, so shifting and history
                // folder setup are skipped and only the archive copy at the end is attempted.
                if (loopCnt > -1)
                    histTargetPath = this.JobTargetDir + "\\" + _pathHeader + "_hist" + loopCnt.ToString().PadLeft(5, '0');

                if (loopCnt == NumberOfCopies)
                {
                    Directory.Delete(histTargetPath);
                    log("delete directory: " + histTargetPath);
                }

                log("Next historical directory should be: " + histTargetPath);
                if (!string.IsNullOrEmpty(histTargetPath))
                {
                    // When the free slot at loopCnt does not exist yet, this file's folder is
                    // moved up one slot in every history folder, from the top down so nothing is
                    // overwritten. Example: loopCnt 2 moves _hist00001\<dir> to _hist00002\<dir>,
                    // then _hist00000\<dir> to _hist00001\<dir>. The move creates the slot, so
                    // later files in the same run find it existing and are not shifted again.
                    if (!Directory.Exists(histTargetPath))
                    {
                        for (int i = loopCnt; i > 0; i--)
                        {
                            log("try to turn counter: " + i + " to phsysical directory name.");

                            string currentFileStoreDir = (i > 0 ?
                                this.JobTargetDir + "\\" + _pathHeader + "_hist" + (i - 1).ToString().PadLeft(5, '0') + "\\" :
                                this.JobTargetDir + "\\" + _pathHeader + "\\") + backupFileOwner;
                            string newFileStoreDir = this.JobTargetDir + "\\" + _pathHeader + "_hist" + (i).ToString().PadLeft(5, '0') + "\\" + backupFileOwner;

                            string currentFileStorePath = Directory.GetParent(currentFileStoreDir).FullName;
                            string newFileStorePath = Directory.GetParent(newFileStoreDir).FullName;
                            // If the file's folder is missing from the older slot, both paths
                            // climb in step to the nearest existing ancestor, and that whole
                            // folder is moved.
                            while (!Directory.Exists(currentFileStorePath))
                            {
                                currentFileStorePath = Directory.GetParent(currentFileStorePath).FullName;
                                newFileStorePath = Directory.GetParent(newFileStorePath).FullName;
                            }

                            string histFileOwnerParent = Directory.GetParent(newFileStorePath).FullName;
                            if (!Directory.Exists(histFileOwnerParent))
                            {
                                log("create directoy: " + histFileOwnerParent);
                                Directory.CreateDirectory(histFileOwnerParent);
                            }

                            // An existing destination is logged and deleted before the move;
                            // Directory.Delete without recursion succeeds only on an empty folder.
                            if (Directory.Exists(newFileStorePath))
                            {
                                logError("異動目的路徑已存在：" + newFileStorePath + "，還原路徑會發生錯誤，建議將該所有備份歷史區完整刪除，重新建立備份歷史區.");
                                Directory.Delete(newFileStorePath);
                            }
                            else
                                log("rename directoy: " + currentFileStorePath + " to " + newFileStorePath);
                            Directory.Move(currentFileStorePath, newFileStorePath);
                        }
                    }
                    else
                    {
                    }
                    // _hist00000 always receives the folder for this file, ready for the archived
                    // copy below.
                    Directory.CreateDirectory(Path.GetDirectoryName(this.JobTargetDir + "\\" + _pathHeader + "_hist00000\\" + backupFileOwner));
                }
            }
            string tgtFile = this.JobTargetDir + "\\" + _pathHeader + "\\" + backupFileOwner;

            // The mirror's current copy is archived under _hist00000 with the given suffix, e.g.
            // a.txt.update, keeping its old write time so the history shows when that version was
            // written.
            if (File.Exists(tgtFile))
            {
                string newFileName = this.JobTargetDir + "\\" + _pathHeader + "_hist00000\\" + backupFileOwner + ext;
                DateTime preTime = File.GetLastWriteTimeUtc(tgtFile);
                File.Copy(tgtFile, newFileName);
                File.SetLastWriteTimeUtc(newFileName, preTime);//lastWriteTimeUtc time update because copied file time is now!!!
                log(ext + " file: " + tgtFile + ".update to " + newFileName);
            }
        }
        /// <summary>
        /// Copies one source file over its mirror copy when the mirror copy is missing or older.
        /// After the first run, a replaced mirror copy is archived as .update, and a file new to
        /// the mirror is also copied into _hist00000 with an .add suffix. IO errors are logged
        /// here; other exceptions reach BackupDirectory.
        /// </summary>
        private void BackupFile(string srcFile, string destFile, bool firstRound, int loopCnt)
        {
            // A source that vanished after being listed is skipped without logging.
            if (!File.Exists(srcFile)) return;
            var newfile = destFile;

            logLines(string.Format(@"Check file 
from '{0}'
to '{1}'
{2}
{3}",
                srcFile, destFile, File.GetLastWriteTimeUtc(srcFile), File.GetLastWriteTimeUtc(newfile)));

            if (NeedNoBackup(srcFile, destFile)) return;

            try
            {
                string destPath = Path.GetDirectoryName(destFile);

                Directory.CreateDirectory(destPath);
                log("New Destination Path： " + destPath);

                if (!firstRound)
                {
                    ShiftBackupFiles(destFile, ".update", loopCnt);
                    if (!File.Exists(newfile))
                    {
                        log("After shiftBackupfile, it's a new file: " + newfile);
                        string backupFileOwner = newfile.Substring((this.JobTargetDir + "\\" + _pathHeader + "\\").Length);
                        string newFileName = this.JobTargetDir + "\\" + _pathHeader + "_hist00000\\" + backupFileOwner;
                        Directory.CreateDirectory(Directory.GetParent(newFileName).FullName);
                        File.Copy(srcFile, newFileName + ".add", true);
                        log("After shiftBackupfile, add find a new file " + srcFile + " to backup-area " + newFileName + ".add");
                    }
                }

                File.Copy(srcFile, newfile, true);
                // Clears attributes such as read-only on the mirror copy, so a later run can
                // overwrite, archive or delete it.
                File.SetAttributes(newfile, FileAttributes.Normal);
            }
            catch (IOException e)
            {
                logError(string.Format("Backup failure: file copy from '{0}' to '{1}'\r\n", srcFile, newfile) + e);
            }
        }

        /// <summary>
        /// True only when the mirror copy exists and its UTC write time is not older than the
        /// source's; equal times count as already backed up.
        /// </summary>
        private bool NeedNoBackup(string srcfile, string destfile)
        {
            if (!File.Exists(destfile)) return false;
            else
            {
                if (File.GetLastWriteTimeUtc(srcfile) <= File.GetLastWriteTimeUtc(destfile)) return true;

                return false;
            }

        }

        /// <summary>
        /// Each logger puts ipInfo, which starts empty, and then the calling member's name,
        /// supplied through CallerMemberName, in front of the message.
        /// </summary>
        public virtual void log(string msg, [CallerMemberName]string callerName = null)
        {
            _log.Log(this.ipInfo + callerName + " " + msg);
        }

        public virtual void logLines(string msg, [CallerMemberName]string callerName = null)
        {
            _log.LogLines(this.ipInfo + callerName + "\r\n" + msg);
        }

        public virtual void logError(string msg, [CallerMemberName]string callerName = null)
        {
            _log.LogErrLines(this.ipInfo + callerName + "\r\n" + msg);
        }

        public virtual void logError(Exception e, [CallerMemberName]string callerName = null)
        {
            _log.LogErrLines(this.ipInfo + callerName + "\r\n" + e);
        }

        public virtual void logWarning(string msg, [CallerMemberName]string callerName = null)
        {
            _log.LogWarningLines(this.ipInfo + callerName + "\r\n" + msg);
        }

        /// <summary>
        /// loopCnt ends as the index of the first history slot that is missing or holds no file
        /// anywhere below it; that slot is where ShiftBackupFiles shifts into. Example: _hist00000
        /// and _hist00001 contain files and _hist00002 does not exist, so loopCnt is 2. If every
        /// slot up to _hist99999 holds files, loopCnt ends at 100000. A first run keeps -1.
        /// </summary>
        public void StartFileIO(bool firstJob)
        {
            string action = "Initial backup started";
            log(action);

            try
            {
                //檢查歷史目錄(有沒有檔案)
                int loopCnt = -1;
                string backupHistDir = string.Empty;
                if (!firstJob)
                {
                    loopCnt = 0;
                    while (loopCnt < NumberOfCopies)
                    {
                        backupHistDir = this.JobTargetDir + "\\" + _pathHeader + "_hist" + loopCnt.ToString().PadLeft(5, '0');
                        log("Serching directory: " + backupHistDir);

                        if (Directory.Exists(backupHistDir))
                        {
                            if (!hasFile(backupHistDir))
                            {
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                        loopCnt = loopCnt + 1;
                    }
                }

                BackupDirectory(srcPath, this.recursive, firstJob, loopCnt);

                action = "Initial backup finished";
                log(action);
            }
            catch (Exception e)
            {
                action = "Initial backup failed";
                logError(action + "\r\n" + e);
                // Logged here and rethrown, so the constructor logs it again and rethrows to Copy.
                throw;
            }
        }
        /// <summary>
        /// Depth-first search that stops at the first file found at any depth; a tree of empty
        /// folders counts as having no file.
        /// </summary>
        private bool hasFile(string tgtDirName)
        {
            bool ret = false;
            string[] files = Directory.GetFiles(tgtDirName);
            if (files != null && files.Count() > 0)
            {
                log("There are files in " + tgtDirName);
                ret = true;
            }
            if (!ret)
            {
                string[] subs = Directory.GetDirectories(tgtDirName);
                foreach (string subdir in subs)
                {
                    if (hasFile(subdir))
                    {
                        ret = true;
                        break;
                    }

                }
            }

            if (ret)
                log("There are files " + tgtDirName);
            else
                log("No file in here " + tgtDirName);

            return ret;
        }
        /// <summary>
        /// Mirrors one folder: copies its files, then archives and removes mirror files whose
        /// source is gone, then recurses into subfolders when recursive is set. A path naming a
        /// file is backed up alone, with no delete sweep or recursion. A listing error is logged
        /// with event code 4032 or 4034 and ends the work for that folder; per-file errors use 4033
        /// and the loop continues.
        /// </summary>
        private void BackupDirectory(string directory, bool recursive, bool firstRound, int loopCnt)
        {
            if (IsIgnored(directory))
                return;

            bool singleFile = false;

            string[] files;
            try
            {
                if (File.Exists(directory))
                {
                    files = new string[] { directory };
                    singleFile = true;
                }
                else
                    files = Directory.GetFiles(directory);
            }
            catch (UnauthorizedAccessException e)
            {
                string action = string.Format("Initial backup failed for folder {0}", directory);
                logError(action + "\r\n" + e);
                Ite2EventLog.WriteError(e.ToString(), 4032);
                return;
            }

            string destFile = string.Empty;

            foreach (string sourceFile in files)
            {
                // The mirror path is the job folder plus the labelled relative path, e.g.
                // target\host\Fixed_C\data\a.txt.
                destFile = Path.Combine(this.jobTargetDir, GetFileName(sourceFile));
                try
                {
                    BackupFile(sourceFile, destFile, firstRound, loopCnt);
                }
                catch (Exception e)
                {
                    logError(string.Format("Failure: <initial backup> from '{0}' to '{1}'\r\n", sourceFile, destFile) + e);
                    Ite2EventLog.WriteError(e.ToString(), 4033);
                }
            }

            if (singleFile)
                return;

            // a folder whose files are all gone still has its backup folder: the one a file in it would be copied to
            if (destFile == string.Empty) destFile = Path.Combine(this.jobTargetDir, GetFileName(Path.Combine(directory, "-")));
            // Every file in the mirror folder whose name has no counterpart among the listed
            // source files goes through DeleteFile, which archives it before removing it. Only
            // files are compared, not subfolders.
            if (Directory.Exists(Path.GetDirectoryName(destFile)))
            {
                string[] destFiles;
                try
                {
                    destFiles = Directory.GetFiles(Path.GetDirectoryName(destFile));
                }
                catch (UnauthorizedAccessException e)
                {
                    string action = string.Format("Initial backup(delete) failed for folder {0}", directory);
                    logError(action + "\r\n" + e);
                    Ite2EventLog.WriteError(e.ToString(), 4032);
                    return;
                }

                foreach (string destname in destFiles)
                {
                    string sourcename = Path.Combine(directory, Path.GetFileName(destname));

                    // The lookup compares full paths built from directory by exact string
                    // equality.
                    if (!files.Contains(sourcename))
                    {
                        try
                        {
                            DeleteFile(destname, loopCnt);
                        }
                        catch (Exception e)
                        {
                            logError(string.Format("Failure: <initial backup(delete)> from '{0}' to '{1}'\r\n", destname, destFile) + e);
                            Ite2EventLog.WriteError(e.ToString(), 4033);
                        }
                    }
                }
            }

            // Subfolders receive the same firstRound and loopCnt, so the whole tree files its
            // changes into the same history slot.
            if (recursive)
            {
                string[] directories;

                try
                {
                    directories = Directory.GetDirectories(directory);
                }
                catch (UnauthorizedAccessException e)
                {
                    string action = string.Format("Initial backup failed for subfolders of {0}", directory);
                    logError(action + "\r\n" + e);
                    Ite2EventLog.WriteError(e.ToString(), 4034);
                    return;
                }

                foreach (string directoryName in directories)
                {
                    BackupDirectory(directoryName, recursive, firstRound, loopCnt);
                }
            }
        }
    }
}
