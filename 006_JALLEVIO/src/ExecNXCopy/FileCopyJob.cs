using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading.Tasks;
using CalraTor;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using static CalraTor.Utility;

namespace ExecNXCopy
{
    /// <summary>
    /// Holds per-job state (source path, target folders, round flags), so one instance serves one
    /// job at a time; the static search and rebuild helpers create their own instances for each
    /// target item.
    /// </summary>
    public class FileCopyJob
    {
        #region Windows_Native
        /// <summary>
        /// Overload that returns the token wrapped in SafeTokenHandle; FileCopyJobStarts uses it so
        /// the handle is released when its using blocks close.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LogonUser", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, out SafeTokenHandle phToken);

        /// <summary>
        /// Overload that returns a raw IntPtr token, which the caller must release with
        /// CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LogonUser", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        /// <summary>
        /// impersonationLevel takes one of the ImpersonationLevel values below; the Win32 call
        /// returns nonzero on success.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "DuplicateToken", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);

        /// <summary>
        /// Ends impersonation on the calling thread and returns it to the process identity.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RevertToSelf", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool RevertToSelf();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The numeric values match the Windows SECURITY_IMPERSONATION_LEVEL enumeration, so they
        /// can be passed straight to DuplicateToken.
        /// </summary>
        public enum ImpersonationLevel : int
        {
            SecurityAnonymous = 0,
            SecurityIdentification = 1,
            SecurityImpersonation = 2,
            SecurityDelegation = 3,
        }

        #endregion //Windows_Native

        #region DataMember
        /// <summary>
        /// Matches every non-word character except the dot; used to turn a path root such as "E:\"
        /// into "E" for the DRV_ folder name.
        /// </summary>
        private readonly Regex _invalidCharsRegex;
        /// <summary>
        /// Cache for ComputerName; it is filled from Dns.GetHostName on first read and names the
        /// host folder under the target root.
        /// </summary>
        string hostName = string.Empty;
        /// <summary>
        /// Task name from the schedule; it names the job folder under the host folder.
        /// </summary>
        string jobName = string.Empty;
        public bool backUpOk = true;
        /// <summary>
        /// When non-empty, AssertSrcFolder treats the paths it gets as lying inside a hist_ folder
        /// and skips that longer prefix.
        /// </summary>
        public string historyPathName = string.Empty;
        /// <summary>
        /// Static, so ShiftBackupFiles serializes history rotation across every instance in the
        /// process, not only this one.
        /// </summary>
        private static readonly object _singletonLock = new object();
        private static readonly object _eventHandlerSyncLock = new object();
        /// <summary>
        /// Upper bound on the number of history folders; its digit count (6) also sets the zero
        /// padding of the hist_ names.
        /// </summary>
        private const int NumberOfCopies = 100000;
        /// <summary>
        /// Target root as given by the schedule, or its UNC form; the host, job and driver folders
        /// are built beneath it.
        /// </summary>
        string tgtPath;
        /// <summary>
        /// Source file or folder being backed up; SrcFullPath exposes it to the restore code.
        /// </summary>
        string srcPath;

        /// <summary>
        /// Don't know this director is file or folder, to be built while executing.
        /// Initial value is false.
        /// If it's file, set isFile to true;
        /// 
        /// </summary>
        bool isFile = false;
        /// <summary>
        /// When true, backupDirectory descends into sub-folders after handling the files and
        /// deletions of each folder.
        /// </summary>
        public bool recursive;

        /// <summary>
        /// Cached target folders Root, Root\Host, Root\Host\Job and Root\Host\Job\DRV_x. Null means
        /// not yet resolved; ResetConfigTagetFolderOnNas clears them so the next target item
        /// resolves them again.
        /// </summary>
        StorageFolder tgtFolderRoot;
        StorageFolder tgtFolderRootHost;
        StorageFolder tgtFolderRootHostJob;
        StorageFolder tgtFolderRootHostJobDriver;
        /// <summary>
        /// Root of the source path, e.g. "E:\"; paths taken relative to the driver folder are
        /// appended to it to find the source file again.
        /// </summary>
        public string srcDriverRoot;

        IStorageItem srcJobFolder;
        /// <summary>
        /// True until ShiftBackupFiles has rotated the hist_ folders for the current job;
        /// FileCopyAction sets it back to true before a later round so the rotation happens once
        /// per run.
        /// </summary>
        private bool noNewShiftTableBuilt=true;
        /// <summary>
        /// As a C# literal this is two backslashes, the prefix of a UNC path, which getParentName
        /// splits on.
        /// </summary>
        const string HostNameDelimiterStr = "\\\\";
        static readonly char DirectoryDelimiterStr = Path.DirectorySeparatorChar;
        /// <summary>
        /// History folders are named with this prefix plus the zero-padded index from
        /// getHistoryRootName, e.g. hist_000000 for the newest.
        /// </summary>
        public const string historyPrefix = "hist_";

        public FileCopyJob()
        {
            // Uses .NET character-class subtraction: \W minus the dot.
            _invalidCharsRegex = new Regex("[\\W-[\\.]]");
        }

        /// <summary>
        /// These read-only views of the cached folders stay null until ConfigTagetFolderOnNas has
        /// run on this instance.
        /// </summary>
        public StorageFolder TargetRootFolder
        {
            get { return tgtFolderRoot; }
        }

        public StorageFolder TargetRootHostFolder
        {
            get { return tgtFolderRootHost; }
        }

        public StorageFolder TargetRootHostJobFolder
        {
            get { return tgtFolderRootHostJob; }
        }

        public StorageFolder TargetRootHostJobDriverFolder
        {
            get { return tgtFolderRootHostJobDriver; }
        }
        #endregion DataMember

        #region ConfigTargetFolderOnNAS
        /// <summary>
        /// Fills each missing target folder in order and creates it on the target when absent. The
        /// order matters, because the driver folder is created inside the job folder resolved just
        /// before it. Only null fields are filled, so a second call on the same instance keeps the
        /// folders of the earlier target unless ResetConfigTagetFolderOnNas ran first.
        /// </summary>
        private async Task ConfigTagetFolderOnNas()
        {
            try
            {
                // Reading ComputerName here also fills the hostName field, which this local
                // shadows.
                string hostName = ComputerName;
                if (tgtFolderRoot == null)
                {
                    this.tgtFolderRoot = await TargetFolderRoot(tgtPath);
                }

                if (tgtFolderRootHost == null)
                {
                    this.tgtFolderRootHost = await TargetFolderRootHost(tgtPath);
                }

                /// Backup destination directory
                ///         Root/Host/JobName/DRV_x/...
                if (tgtFolderRootHostJob == null)
                {
                    this.tgtFolderRootHostJob = await TargetFolderRootHostJob(tgtPath, jobName);
                }

                /// Backup destination driver directory
                ///         Root/Host/JobName/DRV_x/...
                if (tgtFolderRootHostJobDriver == null)
                {
                    // The driver folder name comes from the source root, so sources on different
                    // drives land in different DRV_ folders of the same job.
                    this.tgtFolderRootHostJobDriver = await TargetFolderRootHostJobDriver(srcPath, tgtFolderRootHostJob, tgtPath);
                }
            }

            catch (Exception)
            {
                // Exceptions reach the caller unchanged; FileCopyAction logs them for each target
                // item.
                throw;
            }
        }

        /// <summary>
        /// After backup job was done, reset tgtFolderRootHostJobDriver (target driver directory)
        /// such that it will uptodate when next job (other directory has the same driver) start.
        ///  
        /// </summary>
        private void ResetConfigTagetFolderOnNas()
        {
            // All four levels are cleared, so the next ConfigTagetFolderOnNas call resolves every
            // level from the current tgtPath, srcPath and jobName.
            tgtFolderRoot = null;
            tgtFolderRootHost = null;
            tgtFolderRootHostJob = null;
            tgtFolderRootHostJobDriver = null;
        }

        /// <summary>
        /// Pads the index to historySize digits, so getHistoryRootName(3) gives "000003" and
        /// getHistoryRootName(100000) gives "100000".
        /// </summary>
        public static string getHistoryRootName(int i)
        {
            return i.ToString().PadLeft(historySize, '0');
        }

        private static int historySize
        {
            // "100000".Length is 6, the padding width used by every hist_ name.
            get { return NumberOfCopies.ToString().Length; }
        }
        #endregion ConfigTargetFolderOnNAS
        #region RuquestComputername
        public string ComputerName
        {
            get
            {
                // Dns.GetHostName is called only once per instance; later reads return the cached
                // name.
                if (string.IsNullOrEmpty(hostName)) hostName = Dns.GetHostName();
                return hostName;
            }
        }
        #endregion RuquestComputername

        #region DestDirectory
        public async Task<StorageFolder> TargetFolderRoot(string tgtName)
        {
            // Opens an existing folder; the target root itself is never created here, so a missing
            // root throws.
            return await StorageFolder.GetFolderFromPathAsync(tgtName);
        }
        #endregion DestDirectory

        #region OneLevelHigher(Destination Directory)
        /// <summary>
        /// Backup file goal should satisfy this path:
        /// [TargetRoot]"\\" [ComputerName]"\" [JobName]
        /// after this stage,
        /// following "\DRV_X" will appear in target_driver definition. 
        /// </summary>
        /// <param name="tgtName"></param>
        /// <returns></returns>
        public async Task<StorageFolder> TargetFolderRootHost(string tgtName)
        {
            // Resolves the root again on every call instead of using tgtFolderRoot, so this also
            // works on a fresh instance such as the ones the static search methods create.
            StorageFolder fld = await TargetFolderRoot(tgtName);
            IStorageItem existing = await fld.TryGetItemAsync(ComputerName);
            // If an item with the host name exists but is a file, the as cast gives null.
            if (existing != null) return existing as StorageFolder;

            return await fld.CreateFolderAsync(ComputerName);
        }

        public async Task<StorageFolder> TargetFolderRootHostJob(string rootHostName, string jobname)
        {
            // Chains through TargetFolderRootHost, so one call creates both the host folder and
            // the job folder when they are missing.
            StorageFolder fld = await TargetFolderRootHost(rootHostName);
            IStorageItem existing = await fld.TryGetItemAsync(jobname);
            if (existing != null) return existing as StorageFolder;

            return await fld.CreateFolderAsync(jobname);
        }

        public async Task<StorageFolder> TargetFolderRootHostJobDriver(string srcname, StorageFolder rootHostPathJob, string tgtName)
        {
            // Example: srcname "E:\Users\a" gives pathRoot "E:\"; the regex strips ':' and '\' and
            // DRV_E is looked up or created in rootHostPathJob. A UNC root such as "\\srv\share"
            // gives DRV_srvshare.
            string pathRoot = Path.GetPathRoot(srcname);//"E:\\"
            string pFilePath = srcname.Remove(0, pathRoot.Length);//Remove the "E:\" , then start with "Users\xxx....." before the driver name.
            string pathRootType = "DRV_";//Root Type Disk is E-Driver
            string targetDriverName = pathRootType + _invalidCharsRegex.Replace(pathRoot, "");
            IStorageItem existing = await rootHostPathJob.TryGetItemAsync(targetDriverName);//"DRV_E"
            if (existing != null) return existing as StorageFolder;

            return await rootHostPathJob.CreateFolderAsync(targetDriverName);//"DRV_E"
        }

        #endregion OneLevelHigher(Destination Directory)

        #region BackupDirectory
        /// <summary>
        /// Copies one source file into the driver folder at the folder of destFile, and is skipped
        /// when NeedNoBackup finds a copy at least as new. In later rounds the previous copy is
        /// first copied into hist_000000 as .update by ShiftBackupFiles, and a file with neither an
        /// .update nor a .delete marker there gets an .add copy, which restore later uses to remove
        /// the file.
        /// </summary>
        private async Task BackupFile(StorageFile srcStore, string destFile, bool firstRound, int loopCnt)
        {
            if (await NeedNoBackup(srcStore, destFile)) return;

            try
            {
                if (!firstRound)
                {
                    // Must run before the overwrite below, because it copies the existing
                    // driver-folder copy into hist_000000 as the .update version.
                    await ShiftBackupFiles(destFile, ".update", loopCnt);
                    //Move previous versions files/folders to history folders

                    //new file/folder
                    string destFileParent = Path.GetDirectoryName(destFile).Substring(tgtFolderRootHostJobDriver.Path.Length+1);
                    // Example: with driver folder J\DRV_E and destFile J\DRV_E\Users\a\x.txt, the
                    // line above gives "Users\a" and this gives hist_000000\DRV_E\Users\a,
                    // relative to the job folder J.
                    destFileParent = Path.Combine(historyPrefix + getHistoryRootName(0), tgtFolderRootHostJobDriver.Name, destFileParent);
                    IStorageItem destStore = await tgtFolderRootHostJob.TryGetItemAsync(destFileParent);
                    
                    if (destStore == null)
                    {
                        destStore = await tgtFolderRootHostJob.CreateFolderAsync(destFileParent);
                    }

                    IStorageItem updateFile = await ((StorageFolder)destStore).TryGetItemAsync(srcStore.Name + ".update");
                    IStorageItem deleteFile = await ((StorageFolder)destStore).TryGetItemAsync(srcStore.Name + ".delete");
                    // An .update marker exists only when ShiftBackupFiles found an earlier copy in
                    // the driver folder, so with neither marker the file counts as new and an .add
                    // copy is kept as the marker restore acts on.
                    if (updateFile == null && deleteFile == null)
                    {
                        await srcStore.CopyAsync((StorageFolder)destStore, srcStore.Name + ".add");
                    }
                }

                // The destination sub-folder is created under the driver folder before the copy,
                // using a path relative to it because CreateFolderAsync is called on the driver
                // folder.
                string destDir = System.IO.Path.GetDirectoryName(destFile);

                string destDirNoRoot = destDir.Substring(tgtFolderRootHostJobDriver.Path.Length+1);
                IStorageItem existing = await tgtFolderRootHostJobDriver.TryGetItemAsync(destDirNoRoot);
                if (existing == null)
                {
                    await tgtFolderRootHostJobDriver.CreateFolderAsync(destDirNoRoot);
                }

                StorageFolder tgtFolder = await StorageFolder.GetFolderFromPathAsync(destDir);
                await srcStore.CopyAsync(tgtFolder, srcStore.Name);
            }
            catch (IOException err)
            {
                Log2.LogErrLines(string.Format("BackupFile {0} failed: {1}", srcStore.Path, err));
            }
        }

        private async Task<bool> NeedNoBackup(StorageFile srcfile, string destfile)
        {
            // The source path minus its root is looked up in the driver folder, e.g.
            // "E:\Users\a\x.txt" is checked at DRV_E\Users\a\x.txt; a missing copy means the file
            // must be backed up.
            IStorageItem tgt = await tgtFolderRootHostJobDriver.TryGetItemAsync(getSrcFolderNoRoot(srcfile.Path));
            if (tgt == null) return false;

            var targetProps = await ((StorageFile)tgt).GetBasicPropertiesAsync();
            var sourceProps = await srcfile.GetBasicPropertiesAsync();

            // Only a strictly older target copy triggers a backup; equal modification times count
            // as up to date.
            if (targetProps.DateModified < sourceProps.DateModified) return false;

            return true;
        }

        /// <summary>
        /// Copies a target-side file back to path v and creates the folder of v when needed. When
        /// RemoveEndStr is set, a ".delete" or ".update" suffix, seven characters each, is cut, so
        /// "x.txt.update" is restored as "x.txt"; other names keep their full name.
        /// </summary>
        internal async Task<bool> Copyto(StorageFile fi, string v,bool RemoveEndStr)
        {
            StorageFolder srcFolder = await AssertSrcFolderFromFile(v);

            int len = 0;
            if (RemoveEndStr)
            {
                if (fi.Name.EndsWith(".delete") || fi.Name.EndsWith(".update")) len = 7;
            }
            var fileName = fi.Name.Substring(0, fi.Name.Length - len);
            await fi.CopyAsync(srcFolder, fileName);
            return true;
        }

        /// <summary>
        /// Returns the folder part of hostFile and creates it under SrcFullPath when it cannot be
        /// opened. Example: "E:\data\sub\x.txt" gives hostDir "E:\data\sub", and with SrcFullPath
        /// "E:\data" the missing folder "sub" is created there. A bare name such as "x.txt" gives
        /// ii = -1, and the method returns null.
        /// </summary>
        public async Task<StorageFolder> AssertSrcFolderFromFile(string hostFile)
        {
            string[] nodes = hostFile.Split(DirectoryDelimiterStr);
            string newFileName = nodes[nodes.Length - 1];
            int ii = hostFile.Length - newFileName.Length - 1;
            if (ii < 1) return null;
            string hostDir = hostFile.Substring(0, ii);
            StorageFolder hostFolder;
            try
            {
                hostFolder = await StorageFolder.GetFolderFromPathAsync(hostDir);
            }
            catch (Exception)
            {
                StorageFolder baseFolder = await StorageFolder.GetFolderFromPathAsync(SrcFullPath);
                // This relies on hostDir beginning with SrcFullPath, since only the part after it
                // is created.
                hostFolder = await baseFolder.CreateFolderAsync(hostDir.Substring(SrcFullPath.Length).TrimStart(DirectoryDelimiterStr));
            }
            return hostFolder;
        }

        /// <summary>
        /// Maps a target folder under the driver folder, or under a hist_ folder when
        /// historyPathName is set, back to the matching folder below srcDriverRoot, and creates
        /// that folder if it is missing. Returns null when the folder can neither be opened nor
        /// created.
        /// </summary>
        public async Task<StorageFolder> AssertSrcFolder(string hostDir)
        {
            string subPathOnHost = string.Empty;
            string pathOnHost = string.Empty;
            StorageFolder hostFolder;
            try
            {
                // Example with driver folder J\DRV_E: the sum is len(J)+6+1+5+6 = len(J)+18, and
                // skipping one more character lands just past J\hist_000000\DRV_E\, leaving only
                // the part below the driver name. This alignment holds while the driver folder
                // name is five characters long.
                var historyPathLength =
                    tgtFolderRootHostJobDriver.Path.Length + 1 + historyPrefix.Length+NumberOfCopies.ToString().Length;
                if (!string.IsNullOrEmpty(historyPathName))
                    subPathOnHost = hostDir.Substring(historyPathLength+1);
                else
                    subPathOnHost = hostDir.Substring(
                         tgtFolderRootHostJobDriver.Path.Length+1);

                // Example: srcDriverRoot "E:\" and sub-path "Users\a" give pathOnHost
                // "E:\Users\a".
                pathOnHost = srcDriverRoot + subPathOnHost;

                hostFolder=await StorageFolder.GetFolderFromPathAsync(pathOnHost);
            }
            catch (Exception)
            {
                try
                {
                    // The fallback creates the folder relative to the parent of SrcFullPath; e.g.
                    // SrcFullPath "E:\data\proj" splits into three parts, the base becomes
                    // "E:\data", and the rest of pathOnHost is created below it.
                    string[] pathParts = this.SrcFullPath.Split(DirectoryDelimiterStr);
                    string tmpFullPath = string.Empty;
                    string pathDeli = string.Empty;
                    if (pathParts.Length > 2)
                    {
                        for (int i = 0; i < pathParts.Length - 1; i++)
                        {
                            tmpFullPath = tmpFullPath + pathDeli + pathParts[i];
                            pathDeli = DirectoryDelimiterStr.ToString();
                        }
                        StorageFolder baseFolder = await StorageFolder.GetFolderFromPathAsync(tmpFullPath);
                        string subPath = pathOnHost.Substring(tmpFullPath.Length + 1);
                        hostFolder = await baseFolder.CreateFolderAsync(subPath);
                    }
                    else
                    {
                        // With only a drive and one folder, e.g. "E:\data", the base is the drive
                        // root "E:\" and everything after it is created.
                        tmpFullPath = pathParts[0] + DirectoryDelimiterStr;
                        StorageFolder baseFolder = await StorageFolder.GetFolderFromPathAsync(tmpFullPath);
                        string subPath = pathOnHost.Substring(tmpFullPath.Length);
                        hostFolder = await baseFolder.CreateFolderAsync(subPath);
                    }
                }
                catch (Exception)
                {

                    // When the fallback also fails, callers receive null instead of an exception.
                    hostFolder = null;
                }
            }
            return hostFolder;
        }

        /// <summary>
        /// Used when a driver-folder copy has no source any more. ShiftBackupFiles first copies it
        /// into hist_000000 as name.delete, and only then is the copy in the driver folder removed,
        /// because the history copy needs the file to still be there. IOExceptions are swallowed so
        /// the rest of the folder pass continues.
        /// </summary>
        private async Task DeleteFile(StorageFile srcFile, int loopCnt)
        {
            try
            {
                await ShiftBackupFiles(srcFile.Path, ".delete", loopCnt);
                await srcFile.DeleteAsync();
            }
            catch (IOException err)
            {
            }
        }


        /// <summary>
        /// Removes the source file named by an .add marker. The last four characters (".add") are
        /// cut from the marker name and the rest is joined to srcDriverRoot and srcNoRoot, e.g.
        /// "E:\" + "Users\a" + "\" + "new.txt".
        /// </summary>
        internal async Task Delete(StorageFile fi, string srcNoRoot)
        {
            int len = fi.Name.Length;
            string s = srcDriverRoot + srcNoRoot + DirectoryDelimiterStr;
            StorageFile file = await StorageFile.GetFileFromPathAsync(s + fi.Name.Substring(0, len - 4));
            await file.DeleteAsync();
        }

        /// <summary>
        /// Deletes the folder at a full path; IOExceptions are ignored and other exceptions reach
        /// the caller.
        /// </summary>
        private async Task DeleteFolder(string folderName)
        {
            try
            {
                StorageFolder tmpf= await StorageFolder.GetFolderFromPathAsync(folderName);
                await tmpf.DeleteAsync();
            }
            catch (IOException err)
            {
            }
        }

        /// <summary>
        /// jobName could be defined in schx.
        /// If it's set by the schx, merge the src folders into one.
        /// If it's set by the acc option, by program, just copy all source folders
        /// into backup destination.
        /// </summary>
        /// <param name="firstJob"></param>
        /// <returns></returns>
        public async Task DoingFileCopyJob(bool firstJob)
        {
            try
            {
                // -1 marks a first round; ShiftBackupFiles then builds no hist_ name and skips the
                // rotation.
                int loopCnt = -1; 

                if (!firstJob)
                {
                    loopCnt = 0;
                    // Counts the hist_ folders present in an unbroken run from hist_000000,
                    // stopping at the first missing index; with hist_000000 and hist_000001
                    // present, loopCnt ends at 2, the next free slot.
                    while (loopCnt < NumberOfCopies)
                    {
                        string tgtDirName = historyPrefix + getHistoryRootName(loopCnt);
                        var existing = await tgtFolderRootHostJob.TryGetItemAsync(tgtDirName);
                        if (existing == null)
                        {
                            break;
                        }

                        loopCnt++;
                    }
                }

                await backupDirectory(srcPath, recursive,firstJob, loopCnt);
            }
            catch (Exception err)
            {
                throw;
            }
        }

        /// <summary>
        /// jobName could be defined in schx.
        /// If it's set by the schx, merge the src folders into one.
        /// If it's set by the acc option, by program, just copy all source folders
        /// into backup destination.
        /// </summary>
        /// <param name="firstJob"></param>
        /// <param name="loopCnt"></param>
        /// <returns></returns>
        public async Task DoingFileCopyJob(bool firstJob,int loopCnt)
        {
            try
            {
                // Uses the loopCnt supplied by the caller instead of counting hist_ folders again.
                await backupDirectory(srcPath, recursive,firstJob,loopCnt);
            }
            catch(Exception err) {
                throw;
            }
        }

        /// <summary>
        /// Returns true when tgtDirName or any folder below it holds at least one file; the search
        /// stops at the first sub-folder that does, and an empty tree gives false.
        /// </summary>
        private async Task<bool> hasFile(string tgtDirName)
        {
            bool result = false;
            StorageFolder tmp = await StorageFolder.GetFolderFromPathAsync(tgtDirName);
            IReadOnlyList<StorageFile> files = await tmp.GetFilesAsync();
            if (files != null && files.Count() > 0)
            {
                result = true;
            }
            if (!result)
            {
                IReadOnlyList<StorageFolder> subFolders = await tmp.GetFoldersAsync();
                foreach (StorageFolder path in subFolders)
                {
                    bool doesit = await hasFile(path.Path);
                    if(doesit)
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }
        #endregion BackupDirectory

        #region EnumerateDirectories
        /// <summary>
        /// Backs up one source folder, or the single source file when isFile is set, in three
        /// passes: copy changed files, remove driver-folder copies whose source is gone, then
        /// recurse into sub-folders when recursive is set. Paths that contain an ignore-list entry
        /// are skipped together with their whole subtree.
        /// </summary>
        private async Task backupDirectory(string directoryStr, bool recursive, bool firstRound, int loopCnt)
        {
            if (IsIgnored(directoryStr))
                return;

            StorageFolder directory = null;
            try
            {
                // Copy every file in the directory to the target directory
                if (isFile)
                {
                    /// Get file on source path
                    string noRootName = getSrcFolderNoRoot(directoryStr);
                    // The file and directory is the same name.
                    var file = await StorageFile.GetFileFromPathAsync(directoryStr);
                    // For a file source the destination keeps the full rootless path, e.g.
                    // "E:\a\x.txt" becomes DRV_E\a\x.txt.
                    await BackupFile(file, Path.Combine(tgtFolderRootHostJobDriver.Path, noRootName),
                                        firstRound, loopCnt);
                }
                else
                {
                    var fff = await StorageFolder.GetFolderFromPathAsync(directoryStr);
                    directory = fff;
                    var files = await directory.GetFilesAsync();
                    // Only a null listing takes this branch; an empty list goes to the loop below
                    // and copies nothing.
                    if (files == null)
                    {
                        var subDirectories = await directory.GetFoldersAsync();
                        if (subDirectories != null)
                        {
                            string noRootName = getSrcFolderNoRoot(directoryStr);
                            string dest = Path.Combine(tgtFolderRootHostJobDriver.Path, noRootName);
                            await tgtFolderRootHostJobDriver.CreateFolderAsync(dest);
                        }
                    }
                    else
                    {
                        foreach (StorageFile file in files)
                        {
                            string noRootName = getSrcFolderNoRoot(file.Path);
                            string dest = Path.Combine(tgtFolderRootHostJobDriver.Path, noRootName);
                            try
                            {
                                // A failing file is skipped so the remaining files in the folder
                                // are still backed up.
                                await BackupFile(file, dest, firstRound, loopCnt);
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                string message = string.Format("Initial backup failed for folder {0}", directory);
                // Access denial on the folder ends this call before the deletion pass and before
                // recursion into its sub-folders.
                return;
            }

            // For a file source the file's own path is used; otherwise directory is non-null here,
            // because the folder branch assigned it before any listing that could fail.
            string noRootName2 = getSrcFolderNoRoot(isFile ? directoryStr : directory.Path);
            IReadOnlyList<StorageFile> destFiles = null;
            try
            {
                // If nothing exists at that path, destFolder is null, and the exception from the
                // next lines is caught by the bare catch, which leaves destFiles null and skips
                // the deletion pass.
                IStorageItem destFolder = await tgtFolderRootHostJobDriver.TryGetItemAsync(noRootName2);

                string dest = Path.Combine(tgtFolderRootHostJobDriver.Path, noRootName2);
                if (destFolder.IsOfType(StorageItemTypes.Folder))
                {
                    /// Retrieve all of files and directories in directory,
                        destFiles = await ((StorageFolder)destFolder).GetFilesAsync();
                }
                else
                {
                    /// Retrive all of files in parent directory.
                    string parentPath = getParentName(((StorageFile)destFolder).Path);
                    // For a file source the listing comes from the parent folder, and the loop
                    // below keeps only the entry whose relative name matches.
                    StorageFolder parentFolder = await StorageFolder.GetFolderFromPathAsync(parentPath);
                    destFiles = await parentFolder.GetFilesAsync();
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                string message = string.Format("Initial backup(delete) failed for folder {0}", directory);

            }
            catch
            {

            }

            /// destFiles point to directory(nas) sparingly collect all direcorties and files under 
            /// backup directory 
            /// Check if there is a souce file not found on HIS
            /// Here we need to check file created time in backup [NAS/BackupDST/.../JobFolder/.../FolderName/....txt]
            ///                         and                      [HIS/user_specified_src_drv/.../FolderName/....txt]
            ///  
            if (destFiles != null)
            {
                foreach (StorageFile file in destFiles)
                {
                    // The path relative to the driver folder, e.g. J\DRV_E\Users\a\x.txt gives
                    // "Users\a\x.txt", is appended to srcDriverRoot to find the source.
                    string orgName = file.Path.Substring(tgtFolderRootHostJobDriver.Path.Length+1);
                    if (isFile)
                    {
                        if (orgName != noRootName2)
                        {
                            continue;
                        }
                    }

                    orgName = srcDriverRoot + orgName;
                    try
                    {
                            // Used only for its exception: a missing source file throws, which
                            // sends the target copy to DeleteFile.
                            await StorageFile.GetFileFromPathAsync(orgName);
                    }
                    catch
                    {
                        try
                        {
                            await DeleteFile(file, loopCnt);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }

            // A single-file job has no sub-folders to visit.
            if (isFile) return;
            if (recursive)
            {   /// Without backup sub-directory, but now check the folder was outdated by compare file write time.
                /// 
                IReadOnlyList<StorageFolder> directories;
                try
                {
                        directories = await directory.GetFoldersAsync();
                }
                catch (UnauthorizedAccessException uae)
                {
                    string message = string.Format("Initial backup failed for subfolders of {0}", directory);
                    return;
                }

                foreach (StorageFolder dir in directories)
                {
                    // Each sub-folder runs the same three passes with the same round and loopCnt;
                    // the history rotation already happened once for the job and is not repeated.
                    await backupDirectory(dir.Path, recursive, firstRound, loopCnt);
                }
            }
        }
        #endregion EnumerateDirectories

        #region GetSrcFolderNoRoot from eg : abstract("E:\Users\user_a\AppData\Local","E:\")="Users\user_a\AppData\Local"
        public string getSrcFolderNoRoot(string directoryStr)
        {
            // Strips the path root and a leading separator: "E:\Users\a" loses "E:\" and gives
            // "Users\a", "E:Users" (root "E:") gives "Users", and "\\srv\share\dir" has root
            // "\\srv\share", so the leftover leading "\" is also removed, giving "dir". A relative
            // path has an empty root and comes back unchanged.
            string pathRoot = Path.GetPathRoot(directoryStr);
            int len = 0;
            if (!string.IsNullOrEmpty(pathRoot)) len = pathRoot.Length;
            string path=directoryStr.Substring(len);
            if(path.Length > 0 && path[0]==DirectoryDelimiterStr)
            {
                len++;
                path = path.Substring(1);
            }
            return path;
        }

        #endregion GetSrcFolderNoRoot

        #region JobStart
        /// <summary>
        /// Check NAS folder Directory.
        /// If NAS Folder doesn't have DRV_C or DRV_X,
        /// start back file copy job. all the sub-folder and files will
        /// be copied to the NAS.
        /// 
        /// If NAS Folder has DRV_C or DRV_X and xxx.txt
        /// start back file copy job, check every sub-folder and
        /// files currently exists or not on the NAS.
        /// if not exist, copy them to the NAS.
        /// </summary>
        /// <param name="schx"></param>
        /// <returns></returns>


        public async Task FileCopyJobStarts(SchxData schx)
        {
            // Credentials and paths come from the first target item only; the other items are
            // handled inside FileCopyAction under whatever identity is in effect at that point.
            Log2.Log("--. TaskName.: " + schx.TaskItem.TaskName);
            string accDomain = string.Empty;
            string accName = schx.TaskItem.TargetList[0].UserName;
            string accPassword = schx.TaskItem.TargetList[0].Password;
            string sDir = schx.TaskItem.TargetList[0].From;
            string tDir = schx.TaskItem.TargetList[0].To;
            
            /// local driver account(user) and password info for destination print.
            /// 
            string laccName = schx.TaskItem.TargetList[0].LocalAcc;
            string laccDomain = string.Empty;
            string laccPassword = schx.TaskItem.TargetList[0].LocalPwd;
            
            recursive = false;

            DirectoryInfo localdir=new DirectoryInfo(tDir);
            Log2.Log("00. : Src: "+sDir+" to "+tDir+" Exist? "+localdir.Exists.ToString());
            Log2.Log("00.0 :" + schx.TaskItem.TargetList[0].UncTo + " exist? " + Directory.Exists(schx.TaskItem.TargetList[0].UncTo).ToString());

            // With no remote password, or a target already reachable as a local directory, the
            // copy runs under the current identity and no logon happens.
            if (string.IsNullOrEmpty(accPassword)|| localdir.Exists)
            {
                //copy without password
                await FileCopyAction(schx, tDir);
                return;
            }

            SafeTokenHandle safeTokenHandle;
            // Without a local password the target drive letter is only resolved: a letter listed
            // in TcpHelper.MappedDrivers is replaced by what TcpHelper.Wmi returns for it, and the
            // rest of the path is kept.
            if (string.IsNullOrEmpty(schx.TaskItem.TargetList[0].LocalPwd))
            {
                bool isLocal = false;
                Log2.Log("01. : " + tDir + " exist? " + Directory.Exists(tDir).ToString());
                Log2.Log("01.1 : " + schx.TaskItem.TargetList[0].UncTo + " exist? " + Directory.Exists(schx.TaskItem.TargetList[0].UncTo).ToString());

                // Assumes tDir has at least two characters; a path like "Z:\backup" is checked by
                // its "Z:" prefix, upper-cased for the lookup.
                if (tDir[1] == ':')
                {
                    Dictionary<string, string> drvs = TcpHelper.MappedDrivers;
                    foreach (KeyValuePair<string, string> kmap in drvs)
                    {
                        Log2.Log("01. " + kmap.Key + ":" + kmap.Value);
                    }

                    if (!drvs.ContainsKey(tDir.Substring(0, 2).ToUpper()))
                        isLocal = true;
                    if (!isLocal)
                        tDir = TcpHelper.Wmi(tDir.Substring(0, 2)) + (tDir.Length > 2 ? tDir.Substring(2) : string.Empty);
                }

                Log2.Log("02. :" + tDir + " exist? " + Directory.Exists(tDir).ToString());
            }
            else
            {
                laccName = schx.TaskItem.TargetList[0].LocalAcc;
                laccDomain = string.Empty;
                laccPassword = schx.TaskItem.TargetList[0].LocalPwd;

                /// if this is domain account, LogonUser UserName need provide Domain name
                if (!string.IsNullOrEmpty(laccName))
                {
                    if (laccName.Contains("\\"))
                    {
                        string[] domainAndName = laccName.Split('\\');
                        laccDomain = domainAndName[0];
                        laccName = domainAndName[1];
                    }
                }
                IntPtr safeTokenHandlePtr = IntPtr.Zero;

                // The stored password is encrypted; SecureStr turns it back into a plain string
                // for LogonUser.
                var securePassword = SecureStr.DecryptString(laccPassword);
                string password = SecureStr.ToInsecureString(securePassword);
                Log2.Log("03. Logon local user called for: " + laccDomain + "\\" + laccName + " || " + "....");
                // An interactive logon is tried first; on failure a NEW_CREDENTIALS logon with the
                // WINNT50 provider is tried, and a second failure throws Win32Exception with the
                // last error code.
                bool returnValue = LogonUser(laccName, laccDomain, password,
                                  (int)LogonUserType.LOGON32_LOGON_INTERACTIVE, (int)LogonUserProvider.LOGON32_PROVIDER_DEFAULT,
                                  out safeTokenHandle);
                
                if (!returnValue)
                {
                    int ret = Marshal.GetLastWin32Error();
                    Log2.Log(string.Format("04. LogonUser failed with error code : {0}", ret));
                    password = SecureStr.ToInsecureString(SecureStr.DecryptString(laccPassword));
                    returnValue =
                       LogonUser(laccName, laccDomain, password,
                                  (int)LogonUserType.LOGON32_LOGON_NEW_CREDENTIALS,
                                  (int)LogonUserProvider.LOGON32_PROVIDER_WINNT50, out safeTokenHandle);
                    if (!returnValue)
                    {
                        int errorCode = Marshal.GetLastWin32Error();
                        Log2.Log(string.Format("05. LogonUser failed with error code : {0}", errorCode));
                        throw new Win32Exception(errorCode);

                    }
                }
                // The token handle, identity and impersonation context are disposed in reverse
                // order, so this impersonation ends when these blocks close, before the remote
                // logon below.
                using (safeTokenHandle)
                {
                    IntPtr accessToken = IntPtr.Zero;
                    using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                    {

                        using (WindowsImpersonationContext wic = newId.Impersonate())
                        {
                            DirectoryInfo df0 = new DirectoryInfo(tDir);
                            Log2.Log("06. :" + tDir + " exist? " + df0.Exists.ToString());

                            Dictionary<string, string> drvs = TcpHelper.MappedDrivers;
                            foreach (KeyValuePair<string, string> kmap in drvs)
                            {
                                Log2.Log("06. " + kmap.Key + ":" + kmap.Value);
                            }
                            bool isLocal = false;

                            // Same drive-letter resolution as above, done while impersonating the
                            // local account; tDir keeps the resolved form for the steps that
                            // follow.
                            if (tDir[1] == ':')
                            {
                                if (!drvs.ContainsKey(tDir.Substring(0, 2).ToUpper()))
                                    isLocal = true;
                                if (!isLocal)
                                    tDir = TcpHelper.Wmi(tDir.Substring(0, 2)) + (tDir.Length > 2 ? tDir.Substring(2) : string.Empty);
                            }
                            Log2.Log("07. : backup " + sDir + " to " + tDir + " exist? " + Directory.Exists(tDir).ToString());

                        }
                    }
                }
            }

            // At this point accPassword is always non-empty, since the empty case returned
            // earlier.
            if (!string.IsNullOrEmpty(accPassword))
            {
                string[] aDomain = accName.Split('\\');
                if (aDomain.Length > 1)
                {
                    accDomain = aDomain[0];
                    accName = aDomain[1];

                }
                else accDomain = string.Empty;

                var securePassword = SecureStr.DecryptString(accPassword);
                string password = SecureStr.ToInsecureString(securePassword);
                Log2.Log("LogonUser called for: " + accDomain + "\\" + accName + " || " + "......");
                // The order is reversed from the local logon: NEW_CREDENTIALS first, whose
                // credentials apply to outgoing network access, then an interactive logon as
                // fallback; a second failure throws.
                bool returnValue = LogonUser(accName, accDomain, password,
                    (int)LogonUserType.LOGON32_LOGON_NEW_CREDENTIALS, (int)LogonUserProvider.LOGON32_PROVIDER_WINNT50, out safeTokenHandle);

                if (!returnValue)
                {
                    int ret = Marshal.GetLastWin32Error();
                    Log2.Log(string.Format("08. LogonUser failed with error code : {0}", ret));
                    password = SecureStr.ToInsecureString(SecureStr.DecryptString(accPassword));
                    returnValue =
                       LogonUser(accName, accDomain, password,
                                  (int)LogonUserType.LOGON32_LOGON_INTERACTIVE,
                                  (int)LogonUserProvider.LOGON32_PROVIDER_DEFAULT, out safeTokenHandle);
                    if (!returnValue)
                    {
                        int errorCode = Marshal.GetLastWin32Error();
                        Log2.Log(string.Format("09. LogonUser failed with error code : {0}", errorCode));
                        throw new Win32Exception(errorCode);

                    }
                }
                using (safeTokenHandle)
                {
                    Log2.Log("Did LogonUser Succeed? " + (returnValue ? "Yes" : "No") + " " + tDir + " exist? " + Directory.Exists(tDir).ToString());
                    IntPtr accessToken = IntPtr.Zero;

                    using (WindowsIdentity newId = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()))
                    {

                        // The whole backup, FileCopyAction included, runs inside this
                        // impersonation, so access to the target uses the remote account.
                        using (WindowsImpersonationContext wic = newId.Impersonate())
                        {
                            try
                            {
                                Dictionary<string, string> drvs = TcpHelper.MappedDrivers;
                                foreach (KeyValuePair<string, string> kmap in drvs)
                                {
                                    Log2.Log("10. " + kmap.Key + ":" + kmap.Value);
                                }
                                string unctDir = schx.TaskItem.TargetList[0].UncTo;
                                Log2.Log("10. "+tDir + " exist? " + Directory.Exists(tDir).ToString());
                                Log2.Log("10. " + unctDir + " exist? " + Directory.Exists(unctDir).ToString());
                                bool isLocal = false;
                                if (tDir[1] == ':')
                                {
                                    if (!drvs.ContainsKey(tDir.Substring(0, 2).ToUpper()))
                                        isLocal = true;
                                    if (!isLocal)
                                        tDir = TcpHelper.Wmi(tDir.Substring(0, 2)) + (tDir.Length > 2 ? tDir.Substring(2) : string.Empty);
                                }

                                Log2.Log("10. :" + sDir + " to " + tDir);

                                // The source drive letter is resolved in the same way, for the log
                                // line that follows.
                                if (sDir[1] == ':')
                                {
                                    if (!TcpHelper.MappedDrivers.ContainsKey(sDir.Substring(0, 2)))
                                        isLocal = true;
                                    if (!isLocal)
                                        sDir = TcpHelper.Wmi(sDir.Substring(0, 2)) + (sDir.Length > 2 ? sDir.Substring(2) : string.Empty);
                                }

                                Log2.Log("11. :" + sDir);
                                await FileCopyAction(schx, tDir);
                            }
                            catch (Exception err)
                            {
                                // Failures under impersonation are logged rather than rethrown, so
                                // the caller sees the job as finished.
                                Utility.Log.LogErrLines(err.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs every target item of the job against one target root. Whether this is a first
        /// backup is decided once, before the loop, from whether Host\Job exists under the root, so
        /// if it was missing every item of this run is a first round. In a later round the hist_
        /// count and the reset of noNewShiftTableBuilt happen only for the first item, so history
        /// rotates once per run. Errors for one item are logged, and the next item still runs.
        /// </summary>
        private async Task FileCopyAction(SchxData schx, string tDir)
        {

            /// Backup procedure, all below actions are copying data files and directory.

            TaskItem aitem = schx.TaskItem;
            // A non-empty UncTo on the first item replaces tDir for every item.
            if (!string.IsNullOrEmpty(aitem.TargetList[0].UncTo)) tDir = aitem.TargetList[0].UncTo;
            /// target folder defined in schx.TaskItem.TargetList[0].To
            /// 

            string tmpTgtPath = tDir;
            StorageFolder tmpFlder = await StorageFolder.GetFolderFromPathAsync(tmpTgtPath);

            // Example: From "E:\data", target "X:\bk", task T on host H give "X:\bk\H\T\DRV_E";
            // removing the root and separator gives "H\T\DRV_E", and dropping the last six
            // characters ("\DRV_E") leaves "H\T", the job folder checked next.
            string stdTarget = getStdTargetName(aitem.TargetList[0].From, tmpTgtPath, schx.TaskItem.TaskName);
            stdTarget = stdTarget.Substring(tmpFlder.Path.Length + 1);
            stdTarget = stdTarget.Substring(0, stdTarget.Length - 6);

            
            IStorageItem bckRoot = await tmpFlder.TryGetItemAsync(stdTarget);
            //firstjob was set as backup in the folder, if firstjob, do zero position increment
            bool firstJobOfAll = true;
            int loopCnt = -1;

            List<string> srcPathList = new List<string>(20);
            /// In schx target list appearor more times with diff source.
            foreach (TargetItem item in aitem.TargetList)
            {
                ///Set target and source path for FileCopyJob.DoingFileCopyJob().
                string sDir = item.From;
                /// Only job from or to was set, formal param of root directories
                /// will be replaced by job paramer
                if (!string.IsNullOrEmpty(item.UncFrom)) sDir = item.UncFrom;

                try
                {
                    // Each item overwrites the shared path fields that ConfigTagetFolderOnNas and
                    // backupDirectory read.
                    tgtPath = tDir;
                    srcPath = sDir;
                    // "E:\Users\user_a\AppData\Local\Microsoft"
                    srcDriverRoot = Path.GetPathRoot(srcPath);
                    Log2.Log("Src: " + sDir+ " Target: "+ tDir + " DriverRoot: "+ srcDriverRoot);
                    // recursive is taken from each item, so items of the same job can differ in
                    // depth.
                    recursive = item.Recursive;
                    jobName = schx.TaskItem.TaskName;

                    if (!srcPathList.Contains(srcDriverRoot))
                    {
                        srcPathList.Add(srcDriverRoot);
                    }

                    // Clearing and then resolving the cached folders for each item gives items
                    // with different source drives their own DRV_ folder.
                    ResetConfigTagetFolderOnNas();
                    await ConfigTagetFolderOnNas();

                    bool srcIsFile = await ThisIsAFile(srcPath);
                    IStorageItem src;
                    if (srcIsFile)
                    {
                        // isFile is read by backupDirectory and must be set before the job starts.
                        isFile = true;
                        src = await StorageFile.GetFileFromPathAsync(srcPath);
                    }
                    else
                    {
                        isFile = false;
                        src = await StorageFolder.GetFolderFromPathAsync(srcPath);
                    }

                    srcJobFolder = src;
                    if (bckRoot == null)
                    { //first time to backup
                        await DoingFileCopyJob(true);
                    }
                    else
                    {
                        if (firstJobOfAll)
                        {
                            srcPathList.Add(srcDriverRoot);
                            firstJobOfAll = false;
                            /// 
                            this.noNewShiftTableBuilt = true;
                            /// Check all previous backup content
                            /// if content is different with current version files, set update flag on destination
                            /// otherwise set, add flag
                            /// 
                            loopCnt = 0;
                            // Same count as in DoingFileCopyJob; the resulting loopCnt is reused
                            // for every later item of this run.
                            while (loopCnt < NumberOfCopies)
                            {
                                string tgtDirName = historyPrefix + getHistoryRootName(loopCnt);
                                IStorageItem als = await tgtFolderRootHostJob.TryGetItemAsync(tgtDirName);
                                if (als == null)
                                {
                                    break;
                                }

                                loopCnt++;
                            }
                        }
                        /// schx file define the task can have multiple copy task
                        /// Eg : copy dir1 to dir2
                        /// copy dir1 to dir3
                        ///  
                        
                        await DoingFileCopyJob(false,loopCnt);
                    }
                }
                catch (Exception err)
                {
                    Log2.LogErrLines(string.Format("Exception: {0}", err));
                }
            }
        }

        /// <summary>
        /// Any failure to open the path as a folder counts as a file, so a path that does not exist
        /// at all also returns true and then fails when it is opened as a file.
        /// </summary>
        private async Task<bool> ThisIsAFile(string srcPath)
        {
            try
            {
                StorageFolder fi = await StorageFolder.GetFolderFromPathAsync(srcPath);
                StorageFolder fldTsk = fi;
                return false;
            }
            catch (Exception)
            {

                return true;
            }
        }
        #endregion JobStart

        /// <summary>
        /// Variant for direct paths: the first round is chosen when the job folder lacks DRV_ plus
        /// the source's drive letter, e.g. DRV_E for "E:\data". Folders cached by an earlier call
        /// on this instance are kept, since ConfigTagetFolderOnNas fills only null fields, and
        /// jobName is whatever the instance already holds.
        /// </summary>
        public async Task FileCopyJobStarts(string sourcePath, string targetPath,bool recur,int x)
        {
            tgtPath = targetPath;
            srcPath = sourcePath;
            srcDriverRoot = Path.GetPathRoot(srcPath);
            recursive = recur;
            try
            {
                await ConfigTagetFolderOnNas();
                bool srcIsFile = await ThisIsAFile(srcPath);
                IStorageItem src;
                if (srcIsFile)
                {
                    isFile = true;
                    src = await StorageFile.GetFileFromPathAsync(srcPath);
                }
                else
                {
                    src = await StorageFolder.GetFolderFromPathAsync(srcPath);
                }
                srcJobFolder = src;
                // "DRV_E" has no path root, so getSrcFolderNoRoot returns it unchanged.
                IStorageItem bckRoot = await tgtFolderRootHostJob.TryGetItemAsync(getSrcFolderNoRoot(@"DRV_" + srcDriverRoot[0].ToString()));

                if (bckRoot == null)
                { //first time to backup
                    await DoingFileCopyJob(true);
                }
                else
                {
                    await DoingFileCopyJob(false);
                }
            }
            catch (Exception err)
            {
                throw;
            }
        }

        #region Exception
        /// <summary>
        /// Each entry begins with ":\", so it matches only directly below a drive letter, e.g.
        /// "E:\$RECYCLE.BIN\...", and the match is case-sensitive.
        /// </summary>
        static readonly string[] _ignoreList = new[] { @":\System Volume Information", @":\$RECYCLE.BIN" , @":\RECYCLER", @":\Recycled"};

        public static bool IsIgnored(string path)
        {
            return _ignoreList.Any(x => path.Contains(x));
        }
        #endregion Exception

        #region RestoreNasFiles
        /// <summary>
        /// Restores the source from one target folder, which may be the driver folder or a hist_
        /// copy; deleteEndStr selects marker mode as described for restoreThisFolder. The method
        /// always returns null, so callers observe only completion or an exception.
        /// </summary>
        public async Task<StorageFolder> RestoreFromNas(string tgtPathStr,bool deleteEndStr)
        {
            try
            {
                StorageFolder pathOnNas = await StorageFolder.GetFolderFromPathAsync(tgtPathStr);
                if (pathOnNas == null) return null;
                await restoreOnePath(pathOnNas, deleteEndStr);
            }
            catch (Exception)
            {
                throw;
            }

            return null;
        }

        private async Task restoreOnePath(StorageFolder folder,bool delEndStr)
        {
            // Example: driver folder J\DRV_E gives driverStr "DRV_E" and srcDriver "E:\".
            string driverStr = tgtFolderRootHostJobDriver.Path.Substring(tgtFolderRootHostJob.Path.Length + 1);
            string srcDriver = driverStr.Substring(4) + ":\\";
            
            await restoreThisFolder(folder, srcDriver, tgtFolderRootHostJobDriver.Path.Length+1,delEndStr);
        }

        /// <summary>
        /// Copies each file of tgtFolder back into the matching source folder found or created by
        /// AssertSrcFolder, then recurses. With r set, markers are replayed: .update restores the
        /// older copy under its plain name, .add deletes the source file added after the snapshot,
        /// and other files such as .delete are copied back without their seven-character suffix.
        /// With r clear, every file is copied as named and source files missing from the target
        /// folder are deleted, so the source mirrors it.
        /// </summary>
        private async Task restoreThisFolder(StorageFolder tgtFolder, string srcDriver, int basicLen, bool r)
        {
            // Sets srcDriverRoot from SrcFullPath, e.g. "E:\data" gives "E:\", since a job built
            // by RebuildBackupProject does not set it.
            srcDriverRoot = this.SrcFullPath.Split(DirectoryDelimiterStr)[0] + DirectoryDelimiterStr;
            string thisRoot = tgtFolder.Path;

            StorageFolder srcFolder =await AssertSrcFolder(thisRoot);

            IReadOnlyList<StorageFile> files = await tgtFolder.GetFilesAsync();
            foreach (StorageFile fi in files)
            {
                string srcDir;
                
                srcDir = Path.Combine(srcFolder.Path, fi.Name);


                // & on two bools evaluates both sides but gives the same result as &&.
                if(fi.Name.EndsWith(".update")&r)
                { // read file and update the sorce
                    await Copyto(fi, srcDir, r);
                }
                else if (fi.Name.EndsWith(".add")&r)
                { // its added file or folder , so if folder just rm
                    // Example: srcDir "E:\Users\a\new.txt.add" drops "E:\" and the file name, so
                    // Delete gets "Users\a" and removes "E:\Users\a\new.txt".
                    if (srcDir.Length > 2 && srcDir.Substring(1, 2) == @":\")
                        srcDir = srcDir.Substring(3);
                    await Delete(fi, srcDir.Substring(0, srcDir.Length - fi.Name.Length - 1));

                }
                else
                {
                    await Copyto(fi, srcDir, r);
                }
            }
            
            if (!r)
            {
                IReadOnlyList<StorageFile> killfiles = await srcFolder.GetFilesAsync();
                foreach (StorageFile fi in killfiles)
                {
                    // Names within one folder are unique, so SingleOrDefault finds at most one
                    // match; a source file with no counterpart in the target folder is deleted.
                    if (files.SingleOrDefault(p => p.Name == fi.Name) == null)
                    {
                        await fi.DeleteAsync();
                    }
                }
            }

            IReadOnlyList<StorageFolder> childentFolders = await tgtFolder.GetFoldersAsync();
            
            foreach (StorageFolder fld in childentFolders)
            {
                // Makes sure the matching source folder exists before recursing; the recursive
                // call resolves it again itself.
                StorageFolder hostFolder=await AssertSrcFolder(fld.Path);
                await restoreThisFolder(fld, srcDriver, basicLen, r);
            }
        }

        public static async Task<SchxData> findSchxData(string fullpath)
        {
            // Reads the whole file as JSON and deserializes it into SchxData with Newtonsoft.Json;
            // a missing file or malformed JSON throws to the caller.
            StorageFile fi = await StorageFile.GetFileFromPathAsync(fullpath);
            string jsonString = File.ReadAllText(fi.Path);
            SchxData data = JsonConvert.DeserializeObject<SchxData>(jsonString);
            return data;

        }

        public async Task<string> ReadTextFile(string jfile)
        {
            StorageFile fi = await StorageFile.GetFileFromPathAsync(jfile);
            // Opens the file first so a missing path fails before any read is attempted.
            string text = await  FileIO.ReadTextAsync(fi.Path);
            return text;
        }

        /// <summary>
        /// For each target item a fresh FileCopyJob resolves the job and driver folders, creating
        /// them when missing. Only the first item's record gets a history list, and the method
        /// returns that first record, or null when the job has no target items.
        /// </summary>
        public static async Task<SchxRecord> searchHistory(SchxData schx)
        {
            bool firstRound = true;
            var tgtRecord = new List<SchxRecord>(1000);
            foreach (var srcitem in schx.TaskItem.TargetList)
            {
                string tgtPath = srcitem.To;
                string srcPath = srcitem.From;
                FileCopyJob fc = new FileCopyJob();
                fc.jobName = schx.TaskItem.TaskName;

                    var sc = await fc.TargetFolderRootHostJob(tgtPath, fc.jobName);

                    fc.tgtFolderRootHostJobDriver = await fc.TargetFolderRootHostJobDriver(srcPath, sc, tgtPath);

                SchxRecord record = new SchxRecord(schx.TaskItem.Id);
                tgtRecord.Add(record);
                if(firstRound)
                {
                    record.RecordList = await GetHistoryFolders(fc.tgtFolderRootHostJobDriver, srcitem.Id, firstRound);
                    firstRound = false;
                }
                
            }
            if (tgtRecord.Count > 0) return tgtRecord[0];
                
            return null;
        }

        /// <summary>
        /// Entry 0 describes the driver folder itself. When first is set, hist_000000, hist_000001
        /// and so on in the driver folder's parent are added with SeqId i+1 until the first index
        /// that cannot be opened, so a gap hides any later folders. Any other failure is swallowed
        /// and returns the entries collected so far.
        /// </summary>
        private static async Task<List<BackupJobInfo>> GetHistoryFolders(StorageFolder prvTgtFolderRootHostJobDriver, Guid gid,bool first)
        {
            var result = new List<BackupJobInfo>(1000);
            result.Add(new BackupJobInfo(gid)
            { CreateAt = prvTgtFolderRootHostJobDriver.DateCreated.DateTime,
                DestPath = prvTgtFolderRootHostJobDriver.Path,
                SeqId=0 });
            if (!first) return result;
            try
            {
                var parent = await prvTgtFolderRootHostJobDriver.GetParentAsync();
                for (int i = 0; i < NumberOfCopies; i++)
                {
                    string histPath = Path.Combine(parent.Path, historyPrefix + getHistoryRootName(i));
                    try
                    {
                        var fld = await StorageFolder.GetFolderFromPathAsync(histPath);
                        result.Add(new BackupJobInfo(gid)
                        {
                            CreateAt = fld.DateCreated.DateTime,
                            DestPath = fld.Path,
                            SeqId=i+1
                        });
                    }
                    catch (Exception err)
                    {

                        
                        break;
                    }

                }
            }
            catch (Exception err)
            {

            }

            return result;
        }

        /// <summary>
        /// Builds one record per target item of every job; only the first item of each job carries
        /// the hist_ list. An item whose folders cannot be resolved is skipped without a record,
        /// but it still counts as that job's first item.
        /// </summary>
        public static async Task<List<SchxRecord>> searchAllHistory(List<SchxData> schxs)
        {
            var tgtRecord = new List<SchxRecord>(1000);
            foreach (var schx in schxs)
            {
                bool firstRound = true;
                foreach (var srcitem in schx.TaskItem.TargetList)
                {
                    string tgtPath = srcitem.To;
                    string srcPath = srcitem.From;
                    FileCopyJob fc = new FileCopyJob();
                    fc.jobName = schx.TaskItem.TaskName;

                    try
                    {
                        var sc = await fc.TargetFolderRootHostJob(tgtPath, fc.jobName);
                        fc.tgtFolderRootHostJobDriver = await fc.TargetFolderRootHostJobDriver(srcPath, sc, tgtPath);

                        SchxRecord record = new SchxRecord(schx.TaskItem.Id);
                        tgtRecord.Add(record);
                        record.RecordList = await GetHistoryFolders(fc.tgtFolderRootHostJobDriver, srcitem.Id,firstRound);
                    }
                    catch (Exception err)
                    {
                    }

                    if (firstRound) firstRound = false;
                }

            }
            return tgtRecord;
        }

        public string SrcFullPath {
            get { return srcPath; }
        }

        public string RestoreFromRootHostJobDriverFolder { get; set; }

        /// <summary>
        /// Returns a job set up for the target item with this id, with all four target folders
        /// resolved and created when missing, ready for a restore; null when no item matches.
        /// </summary>
        public static async Task<FileCopyJob> RebuildBackupProject(SchxData schx,Guid id)
        {
            foreach (var item in schx.TaskItem.TargetList)
            {
                if (item.Id != id) continue;
                /// predefined as old backup project, reuse the project path which is already exist.
                /// 
                FileCopyJob fc = new FileCopyJob();
                fc.srcPath = item.From;
                fc.tgtPath = item.To;
                fc.recursive = item.Recursive;
                fc.jobName = schx.TaskItem.TaskName;
                await fc.ConfigTagetFolderOnNas();
                return fc;
            }

            return null;
        }
        #endregion RestoreNasFiles

        #region Responsibility
        /// <summary>
        /// Returns the path up to and including the last separator, e.g. "E:\a\b.txt" gives
        /// "E:\a\". A UNC path is split on its leading "\\" only to count segments, and the
        /// returned prefix keeps that prefix: "\\srv\share\x" gives "\\srv\share\". A path with a
        /// single segment gives an empty string.
        /// </summary>
        public static string getParentName(string pj)
        {
            string ret = pj;
            string[] hostNames = pj.Split(new string[] { HostNameDelimiterStr }, StringSplitOptions.None);
            if (hostNames.Length > 1) pj = hostNames[1];
            string[] Folders = pj.Split(DirectoryDelimiterStr);
            if (Folders.Length == 1)
            {
                return string.Empty;
            }
            else
            {
                string lastFolder = Folders[Folders.Length - 1];
                ret = ret.Substring(0, ret.Length - lastFolder.Length);
                return ret;
            }

        }

        /// <summary>
        /// Format of target folder                      : src, tgt, prj
        ///       argc==3   : [SourceFullPath],[destinationRootDir],[ProjectName]
        /// 
        /// eg : apath=> go to the XP dir named by "eagle_one". copy the files to the folder "appdata/xxx"
        ///          ascend one level appdata => << eagle_one << apath;
        ///          ascend one level backupdir => << eagle_one\appdata << backupdir
        ///            copy file from eaglone to => << eagle_one\appdata\xxx\... 
        ///            if copy file source is from file ,xxx will be the src path otherwise xxx will not be source path.
        /// the program will find DRV_c/XXX 
        /// this function will return "tgt\&lt;HostName&gt;\prj\DRV_&lt;src[0]&gt;"
        /// </summary>
        /// <param name="src"></param>
        /// <param name="tgt"></param>
        /// <param name="prj"></param>
        /// <returns></returns>
        public static string getStdTargetName(string src, string tgt, string prj)
        {
            string aheader = string.Empty;

            // Uses Dns.GetHostName directly and only the first character of src, so "E:\data"
            // gives tgt\host\prj\DRV_E.
            aheader = Path.Combine(tgt, Dns.GetHostName(), prj, "DRV_" + src[0].ToString());
            return aheader;

        }

        #endregion Responsibility
        /// <summary>
        /// Copies the driver-folder version of file into hist_000000 with suffix ext (.update or
        /// .delete). The first call of a job also rotates history while holding the static lock:
        /// hist_000000 through hist_(n-1) move one index up, highest first so no name is
        /// overwritten, and a fresh hist_000000 is created. The tasks are waited on synchronously
        /// because await is not allowed inside a lock.
        /// </summary>
        private async Task ShiftBackupFiles(string file, string ext, int loopCnt)
        {
            
            /// This is shift function used to shift desire set of files.
            /// If this function run once and no need to shift other set of files, or run always if need to shift other set of files.
            /// Also we need to
            /// set a static parameter in this function used to ensure backing up related set of files.
            /// 
            var src = file.Substring(tgtFolderRootHostJobDriver.Path.Length + 1);
            // The line above makes src the path of file relative to the driver folder; driverName,
            // e.g. DRV_E, is repeated inside each hist_ folder.
            var driverName = this.tgtFolderRootHostJobDriver.Name;
            
            lock (_singletonLock)
            {
                if (this.noNewShiftTableBuilt)
                {
                    this.noNewShiftTableBuilt = false;
                    string histDecadeName = string.Empty;
                    // When loopCnt reaches NumberOfCopies it is clamped there, and the folder
                    // named for that index is deleted before the rotation.
                    if (loopCnt >= NumberOfCopies) loopCnt = NumberOfCopies;//overlap first backup
                    // loopCnt -1, a first round, leaves the name empty, so no rotation takes
                    // place.
                    if (loopCnt > -1) histDecadeName = historyPrefix + getHistoryRootName(loopCnt);
                    if (loopCnt == NumberOfCopies)
                    {
                        var getFolder = StorageFolder.GetFolderFromPathAsync(Path.Combine(tgtFolderRootHostJob.Path,
                            histDecadeName));
                        getFolder.Wait();
                        StorageFolder histFolder = getFolder.Result;
                        var deleteTask = histFolder.DeleteAsync();
                        deleteTask.Wait();
                    }
                    if (!string.IsNullOrEmpty(histDecadeName))
                    {
                        var getShiftDir = tgtFolderRootHostJob.TryGetItemAsync(histDecadeName);
                        getShiftDir.Wait();
                        IStorageItem shiftDir = getShiftDir.Result;
                        if (shiftDir == null)
                        {
                            // Example with loopCnt 2: hist_000001 becomes hist_000002, then
                            // hist_000000 becomes hist_000001; going downward keeps each target
                            // name free. Inside the loop i is at least 1, so the history branch of
                            // each conditional is the one taken.
                            for (int i = loopCnt; i > 0; i--)
                            {
                                string old = (i > 0 ? Path.Combine(tgtFolderRootHostJob.Path, historyPrefix + getHistoryRootName(i - 1), driverName) :
                                    tgtFolderRootHostJobDriver.Path) + DirectoryDelimiterStr + src;

                                // sdir is cut to the job path plus "\hist_" and six digits, i.e.
                                // the folder hist_(i-1) itself, while tdir below is the bare name
                                // hist_i taken from the new path.
                                string sdir = Path.GetDirectoryName(old).Substring(0,
                                    tgtFolderRootHostJob.Path.Length + (i > 0 ? historySize + historyPrefix.Length : this.tgtFolderRootHostJobDriver.Name.Length) + 1);
                                string dest = Path.Combine(tgtFolderRootHostJob.Path, historyPrefix + getHistoryRootName(i),
                                                driverName, src);
                                string tdir = Path.GetDirectoryName(dest)
                                    .Substring(tgtFolderRootHostJob.Path.Length + 1,
                                        historyPrefix.Length + historySize);

                                var getOldFolder = StorageFolder.GetFolderFromPathAsync(sdir);
                                getOldFolder.Wait();
                                StorageFolder oldFld = getOldFolder.Result;
                                var renameTask = oldFld.RenameAsync(Path.Combine(tgtFolderRootHostJob.Path, tdir));
                                renameTask.Wait();
                            }

                            // Recreates hist_000000 with the folder chain of the current file,
                            // e.g. hist_000000\DRV_E\Users\a.
                            string newName = Path.Combine(historyPrefix + getHistoryRootName(0), tgtFolderRootHostJobDriver.Name, Path.GetDirectoryName(src));
                            var createTask = tgtFolderRootHostJob.CreateFolderAsync(newName);
                            createTask.Wait();
                        }                       
                    }

                }
            }
            // The driver-folder file is copied into hist_000000\DRV_x\<its folder> as name.delete,
            // and that folder is created when needed; the trailing separator that getParentName
            // leaves is trimmed first.
            if (ext == ".delete")
            {
                StorageFile orgSFile = await StorageFile.GetFileFromPathAsync(file);
                string orgFileName = orgSFile.Path.Substring(tgtFolderRootHostJobDriver.Path.Length+1);
                string hist0Name = historyPrefix + getHistoryRootName(0);

                string deleteFolderName = getParentName(orgFileName);
                deleteFolderName = deleteFolderName.Substring(0, deleteFolderName.Length - 1);
                string deleteFilePathName = Path.Combine(driverName, deleteFolderName);
                IStorageItem getItem = await tgtFolderRootHostJob.TryGetItemAsync(Path.Combine(hist0Name, deleteFilePathName));
                StorageFolder deleteFromFolder;
                if (getItem == null)
                {
                    deleteFromFolder = await tgtFolderRootHostJob.CreateFolderAsync(Path.Combine(hist0Name, deleteFilePathName));
                }
                else deleteFromFolder = getItem as StorageFolder;
                if (orgSFile != null)
                {
                    await orgSFile.CopyAsync(deleteFromFolder, orgSFile.Name + ext);
                }
            }
            else
            {
                /// .update file
                /// delete file ; update file.
                /// ShiftBackupFiles copy file to history.
                /// copy the file which is deleted or updated to ..._0 directory.
                /// 
                string fileParent = getParentName(file);
                // Trims the trailing separator getParentName leaves, e.g. "J\DRV_E\Users\a\"
                // becomes "J\DRV_E\Users\a", which gives orgFolderName "Users\a" on the next line.
                fileParent = fileParent.Substring(0, fileParent.Length - 1);
                string orgFolderName = fileParent.Substring(tgtFolderRootHostJobDriver.Path.Length+1);
                string hist0Name = Path.Combine(historyPrefix + getHistoryRootName(0), driverName, orgFolderName);

                IStorageItem hist0Folder = await tgtFolderRootHostJob.TryGetItemAsync(hist0Name);
                if (hist0Folder == null)
                {
                    hist0Folder = await tgtFolderRootHostJob.CreateFolderAsync(hist0Name);
                }

                string orgFileName = file.Substring(fileParent.Length + 1);
                // The old copy is looked up by its path relative to the driver folder; with no
                // earlier copy nothing is stored, which is why BackupFile then finds no .update
                // marker and writes .add.
                IStorageItem oldItem = await tgtFolderRootHostJobDriver.TryGetItemAsync(file.Substring(tgtFolderRootHostJobDriver.Path.Length + 1));
                if (oldItem != null)
                {
                    string dest = Path.Combine(tgtFolderRootHostJob.Path, hist0Name);
                    StorageFile oldFile = (StorageFile)oldItem;
                    // Example: J\DRV_E\Users\a\x.txt is copied to
                    // J\hist_000000\DRV_E\Users\a\x.txt.update.
                    await oldFile.CopyAsync((StorageFolder)hist0Folder, orgFileName + ext);
                }
            }
        }
    }
}
