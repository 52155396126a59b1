/*
 * Drives a WPF page for creating, editing or immediately running a backup task from chosen source
 * folders or files, a destination, a schedule and two sets of credentials. The constructor
 * prefills credentials from a saved JSON file and, when Application.Current.Properties holds an
 * "Id" entry, loads that existing task into the controls through FillData. The schedule combo box
 * and the schedule tab control both call KeepSchModeSet, which keeps the shared mode field
 * current, and mode then steers validation, saving and the save button's text. On save,
 * ValidFormData and ValidSchModeData run first, then SchxXmlTask builds a SchxData with one
 * TargetItem per source and creates, updates or runs it, or an edited immediate task is re-run by
 * Id. After a successful save the credentials are stored and the page navigates to the backup
 * list.
 */
using BackupClnt;
using CalraTor;
using Newtonsoft.Json;
using PridaTix.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace PridaTix
{
    /// <summary>
    /// BackupSet.xaml 的互動邏輯
    /// </summary>
    public partial class BackupSet : Page
    {
        /// <summary>
        /// Identifier of the task being edited; it is only assigned when the page opens for editing
        /// and otherwise keeps the Guid.Empty default.
        /// </summary>
        Guid Id;
        public static bool simulation = false;
        /// <summary>
        /// True when editing an existing task; it selects Update over Create, the "Modify"/"Add"
        /// log text and the failure message, and together with mode it decides whether saving
        /// re-runs the stored task.
        /// </summary>
        private bool IsModified = false;
        /// <summary>
        /// Current schedule mode, derived from cbSchMode and tabSchMode by KeepSchModeSet; it holds
        /// the enum default until the first selection change.
        /// </summary>
        private ScheduleMode mode;
        /// <summary>
        /// Wraps Week.GetData() items with selection flags for lstWeek; GetCheckedWeek reads the
        /// ids of checked items and FillData checks them from a stored task.
        /// </summary>
        private SelectionList<Week> pvWeeklist;

        #region 頁面相關事件   
        public BackupSet()
        {
            try
            {
                InitializeComponent();
                // Attached after InitializeComponent, so the SelectedIndex assignments FillData
                // makes later do raise it and update mode, the schedule panel and the button text.
                cbSchMode.SelectionChanged += cbSchMode_SelectionChanged;

                // Runs before FillData so that, when editing, the task's own stored credentials
                // overwrite the last-used ones read from the file.
                ShowPrevLoginSet();
                // The week list has to exist before FillData, because FillData marks the task's
                // stored days in pvWeeklist.
                pvWeeklist = new SelectionList<Week>(Week.GetData());
                lstWeek.ItemsSource = pvWeeklist;
                
                // The "Id" property is the hand-off from another page; removing it once read means
                // a later visit to create a new task does not reopen this one.
                if (Application.Current.Properties["Id"] != null)
                {
                    //編輯計畫請求
                    IsModified = true;
                    Id = Guid.Parse(Application.Current.Properties["Id"].ToString());
                    Application.Current.Properties.Remove("Id");
                    FillData();
                }
                else
                {
                    // Defaults for a new task: a fourteen-digit timestamp name in yyyyMMddHHmmss
                    // form, an interval of 1, start and end dates of today and a run time of now.
                    txtTaskName.Text = DateTime.Now.ToString("yyyyMMddHHmmss");
                    txtInterval.Text = "1";
                    dpStartDate.SelectedDate = DateTime.Now;
                    dpEndDate.SelectedDate = DateTime.Now;
                    dpBackupAt.Value = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged, so the page still shows with whatever controls
                // were set before the exception.
                AppUtil.Log.LogErrLines($"BackupSet Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Finds the task with Id in JobLists.SchxClnt.TaskList and copies its fields onto the
        /// controls; if none is found it shows a message and leaves the controls unchanged.
        /// </summary>
        private void FillData()
        {
            try
            {
                TaskItem taskItem = (from o in JobLists.SchxClnt.TaskList where o.TaskItem.Id == Id select o.TaskItem).FirstOrDefault();
                if (taskItem == null)
                {
                    MessageBox.Show("無法載入任務!", "訊息");
                    return;
                }
                // Task names are stored HTML-encoded (SchxXmlTask encodes them), so they are
                // decoded for display.
                txtTaskName.Text = HttpUtility.HtmlDecode(taskItem.TaskName);
                // The mode box is locked while editing, so an existing task cannot switch between
                // immediate and scheduled.
                cbSchMode.IsEnabled = false;
                // For an immediate task every field that defines what is copied and with which
                // credentials is locked, because saving then re-runs the stored task by Id instead
                // of rebuilding it.
                if (taskItem.ScheduleMode == ScheduleMode.Now)
                {
                    cbSchMode.SelectedIndex = 0;
                    txtTaskName.IsEnabled = false;
                    btnAddSrcDir.IsEnabled = false;
                    btnAddSrcFile.IsEnabled = false;
                    btnDelSrcDir.IsEnabled = false;
                    lsbSrcDirs.IsEnabled = false;
                    txtToDir.IsEnabled = false;
                    btnToDir.IsEnabled = false;
                    chkRecursive.IsEnabled = false;
                    txtLocalAcc.IsEnabled = false;
                    txtLocalPwd.IsEnabled = false;
                    txtDestAcc.IsEnabled = false;
                    txtDestPwd.IsEnabled = false;
                    btnSaveJob.Content = "立即執行";
                }
                else
                {
                    cbSchMode.SelectedIndex = 1;
                    dpStartDate.SelectedDate = taskItem.StartDate;
                    dpEndDate.SelectedDate = taskItem.EndDate;
                    dpBackupAt.Value = taskItem.RunAt;
                    // Tab 2 is the day tab in KeepSchModeSet's mapping; it stays selected for
                    // scheduled modes other than Month and Week.
                    tabSchMode.SelectedIndex = 2;
                    switch (taskItem.ScheduleMode)
                    {
                        case ScheduleMode.Month:
                            tabSchMode.SelectedIndex = 0;
                            // The month parameter is a run of two-digit day numbers (SchxXmlTask
                            // pads each one), so splitting every two characters recovers them:
                            // "011503" becomes "01,15,03".
                            List<string> monthdays = taskItem.SchParam.SplitByLength(2).ToList();
                            txtMonthParam.Text = string.Join(",", monthdays);
                            break;
                        case ScheduleMode.Week:
                            tabSchMode.SelectedIndex = 1;
                            // The week parameter holds one digit per week day id, as
                            // GetCheckedWeek joins them; "135" yields 1, 3 and 5 and the matching
                            // list items are checked.
                            List<int> days = taskItem.SchParam.ToCharArray().Select(p => int.Parse(p.ToString())).ToList();
                            foreach (SelectionItem<Week> wk in pvWeeklist)
                            {
                                if (days.Contains(wk.Element.Id))
                                    (pvWeeklist.FirstOrDefault(o => o.Element.Id == wk.Element.Id)).IsSelected = true;
                            }
                            break;
                    }
                }

                txtInterval.Text = taskItem.SchInterval.ToString();
                // Sources come from every target's From, while destination, recursion flag and
                // credentials are read from the first target, since SchxXmlTask writes the same
                // values into each target.
                lsbSrcDirs.ItemsSource = taskItem.TargetList.Select(o => o.From);
                txtToDir.Text = taskItem.TargetList.FirstOrDefault().To;
                chkRecursive.IsChecked = taskItem.TargetList.FirstOrDefault().Recursive;

                txtLocalAcc.Text = taskItem.TargetList.FirstOrDefault().LocalAcc;
                // Passwords are stored encrypted through SecureStr; they are decrypted and turned
                // back into a plain string for the PasswordBox.
                txtLocalPwd.Password = SecureStr.ToInsecureString(SecureStr.DecryptString(taskItem.TargetList.FirstOrDefault().LocalPwd));
                txtDestAcc.Text = taskItem.TargetList.FirstOrDefault().UserName;
                txtDestPwd.Password = SecureStr.ToInsecureString(SecureStr.DecryptString(taskItem.TargetList.FirstOrDefault().Password));
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"FillData Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                // Any exception while filling, including one from decrypting a password, leaves
                // the controls partly filled and shows the same load-failure message.
                MessageBox.Show("無法載入任務!", "訊息");
            }
        }

        /// <summary>
        /// Prefills both account names and passwords from the JSON at AppUtil.backupAccessInfoFile
        /// when that file exists; a missing file leaves the fields empty and a read or parse
        /// failure is only logged.
        /// </summary>
        private void ShowPrevLoginSet()
        {
            try
            {
                if (File.Exists(AppUtil.backupAccessInfoFile))
                {
                    string fileR = File.ReadAllText(AppUtil.backupAccessInfoFile);
                    BackupAccessInfo jInfo = JsonConvert.DeserializeObject<BackupAccessInfo>(fileR);
                    if (jInfo != null)
                    {
                        txtLocalAcc.Text = jInfo.LocalAccount;
                        txtLocalPwd.Password = SecureStr.ToInsecureString(SecureStr.DecryptString(jInfo.LocalPassword));
                        txtDestAcc.Text = jInfo.DestAccount;
                        txtDestPwd.Password = SecureStr.ToInsecureString(SecureStr.DecryptString(jInfo.DestPassword));
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"ShowPrevLoginSet Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
            }
        }

        private void cbSchMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // mode is recomputed first because the panel visibility and button text below both
                // read it.
                KeepSchModeSet();
                // The schedule panel is hidden for immediate runs, which use no dates or schedule
                // parameters.
                PnlSchMode.Visibility = (mode == ScheduleMode.Now) ? Visibility.Collapsed : Visibility.Visible;
                btnSaveJob.Content = mode == ScheduleMode.Now ? "立即執行" : "設定完成";
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"cbSchMode_SelectionChanged Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
            }
        }

        private void tbSchMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A tab change only recomputes mode; the visible controls stay as they are.
            KeepSchModeSet();
        }

        /// <summary>
        /// Combo index 0 means run now; otherwise the tab index maps 0 to Month, 1 to Week and 2 to
        /// Day, and any other tab index leaves mode as it was.
        /// </summary>
        private void KeepSchModeSet()
        {
            try
            {
                if (cbSchMode.SelectedIndex == 0)
                {
                    mode = ScheduleMode.Now;
                }
                else
                {
                    switch (tabSchMode.SelectedIndex)
                    {
                        case 0:
                            mode = ScheduleMode.Month;
                            break;
                        case 1:
                            mode = ScheduleMode.Week;
                            break;
                        case 2:
                            mode = ScheduleMode.Day;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"KeepSchModeSet Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Joins the selected week day ids with no separator, so ids 1, 3 and 5 give "135";
        /// FillData reads it back one character per id, so the round trip holds for single-digit
        /// ids.
        /// </summary>
        private string GetCheckedWeek()
        {
            string checkedDays = "";
            try
            {
                IEnumerable<int> selectedIds = pvWeeklist.GetSelection(elt => elt.Element.Id);
                checkedDays = string.Join("", selectedIds);
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"GetCheckedWeek Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
            }
            // An empty result, whether from no selection or an error, is what ValidSchModeData
            // treats as no day chosen.
            return checkedDays;
        }

        private void btnSaveJob_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is validated or saved unless the user confirms the save-and-leave
                // prompt.
                MessageBoxResult mr = MessageBox.Show("儲存後離開？", "訊息", MessageBoxButton.YesNo);
                if (mr == MessageBoxResult.Yes)
                {
                    string cmsg = ValidFormData();
                    if (!string.IsNullOrEmpty(cmsg))
                    {
                        MessageBox.Show(cmsg, "訊息");
                        return;
                    }
                    string rmsg = ValidSchModeData();
                    // Schedule errors only block saving when the task is scheduled; for an
                    // immediate run ValidSchModeData's message is ignored.
                    if (!string.IsNullOrEmpty(rmsg) && cbSchMode.SelectedIndex == 1)
                    {
                        MessageBox.Show(rmsg, "訊息");
                        return;
                    }

                    //立即執行模式，可編輯原設定並執行或同設定後直接執行
                    bool bSaveSucc = (!IsModified || IsModified && mode != ScheduleMode.Now) ? SchxXmlTask() : JobLists.SchxClnt.RunExecNow(Id);
                    if (bSaveSucc)
                    {
                        // Credentials are kept only after the task was saved or run, so the next
                        // new task starts with the last ones used.
                        BackupAccessInfo bInfo = new BackupAccessInfo
                        {
                            LocalAccount = txtLocalAcc.Text,
                            LocalPassword = SecureStr.EncryptString(SecureStr.ToSecureString(txtLocalPwd.Password)),
                            DestAccount = txtDestAcc.Text,
                            DestPassword = SecureStr.EncryptString(SecureStr.ToSecureString(txtDestPwd.Password))
                        };
                        bool bRet = AppUtil.SaveBackupAccessInfo(bInfo);

                        // The credential save result picks the message; the page moves to the list
                        // either way, since the task itself already succeeded.
                        if (bRet) MessageBox.Show($"{(mode == ScheduleMode.Now ? "備份任務已儲存並完成備份!" : "備份任務已儲存!")}請至任務列表查看!");
                        else MessageBox.Show("任務儲存失敗!");
                        // Navigation goes through the FramePG frame of the main window, which
                        // hosts this page.
                        Frame frame = ((MainWindow)Application.Current.MainWindow).FramePG;
                        frame.NavigationService.Navigate(new Uri("/Pages/BackupList.xaml", UriKind.Relative));
                    }
                    else MessageBox.Show((IsModified ? "儲存備份失敗" : "新增備份失敗") + "，請重新操作!", "訊息");
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"btnSaveJob_Click Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
            }
        }

        // 去除路徑尾部重複的反斜線。
        private string PathFormat(string path)
        {
            string trimmedPath = "";
            // Each call trims one character while the string ends in two backslashes, so a path
            // ending in three backslashes drops to two and then to one, where the recursion stops.
            if (path.LastIndexOf("\\\\") == (path.Length - 2))
            {
                trimmedPath = path.Substring(0, path.Length - 1);
                return PathFormat(trimmedPath);
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        /// Builds a SchxData from the form with a fresh SchxClient over AppUtil.NXCopyProc, then
        /// runs it once for Now or fills in the schedule and calls Create or Update; returns true
        /// only on success, and on an exception shows a message and returns false.
        /// </summary>
        private bool SchxXmlTask()
        {
            bool bRet = false;
            try
            {
                AppUtil.Log.LogLines($"{(IsModified ? "Modify" : "Add")} task Init!");

                SchxClient client = new SchxClient(AppUtil.NXCopyProc);
                SchxData schxData = new SchxData();
                // Reusing Id lets Update find the edited task; a new task keeps whatever Id
                // SchxData assigns.
                if (IsModified) schxData.TaskItem.Id = Id;
                // The name is HTML-encoded here, matching the encoded comparison in ValidFormData
                // and the decoding in FillData.
                schxData.TaskItem.TaskName = HttpUtility.HtmlEncode(txtTaskName.Text.Trim());

                // 上游路徑、下游路徑：一律轉換成UNC格式。
                string strTo = txtToDir.Text.Trim();
                List<TargetItem> targetList = new List<TargetItem>();
                // One TargetItem per listed source, each with a new Guid; destination, recursion
                // flag and credentials are the same for all, and GetUnc supplies the UNC forms of
                // both paths.
                foreach (object srcItem in this.lsbSrcDirs.Items)
                {
                    string source = srcItem.ToString();
                    // Local account and password become null when blank (the password is tested
                    // after trimming), while the destination account and encrypted password are
                    // always stored.
                    TargetItem targetItem = new TargetItem()
                    {
                        Id = Guid.NewGuid(),
                        From = source,
                        UncFrom = GetUnc(source),
                        To = strTo,
                        UncTo = GetUnc(strTo),
                        Recursive = chkRecursive.IsChecked.Value,
                        LocalAcc = !string.IsNullOrEmpty(txtLocalAcc.Text) ? txtLocalAcc.Text : null,
                        LocalPwd = !string.IsNullOrEmpty(txtLocalPwd.Password.Trim()) ? SecureStr.EncryptString(SecureStr.ToSecureString(txtLocalPwd.Password)) : null,
                        UserName = txtDestAcc.Text,
                        Password = SecureStr.EncryptString(SecureStr.ToSecureString(txtDestPwd.Password))
                    };
                    targetList.Add(targetItem);
                }
                schxData.TaskItem.TargetList = targetList;
                schxData.TaskItem.ScheduleMode = mode;
                // An immediate run is handed to RunExecNow with no dates, interval or schedule
                // parameter set.
                if (mode == ScheduleMode.Now)
                {
                    bRet = client.RunExecNow(schxData);
                    if (bRet) AppUtil.Log.LogLines($"Add task success! Id:{schxData.TaskItem.Id}");
                    else AppUtil.Log.LogErrLines($"Add task Err! Id:{schxData.TaskItem.Id}");
                }
                else
                {
                    schxData.TaskItem.StartDate = dpStartDate.SelectedDate.Value;
                    // The end date is moved to 23:59:59 of the chosen day so runs on the last day
                    // still fall inside the range.
                    schxData.TaskItem.EndDate = dpEndDate.SelectedDate.Value.Date.Add(TimeSpan.Parse("23:59:59"));
                    schxData.TaskItem.RunAt = dpBackupAt.Value;
                    // This parse relies on ValidSchModeData having accepted the interval; a
                    // failure here lands in the catch and returns false.
                    schxData.TaskItem.SchInterval = int.Parse(txtInterval.Text.Trim());
                    string param = string.Empty;
                    if (mode == ScheduleMode.Month)
                    {
                        // Entries are trimmed and zero-padded to two digits, so "1, 15,3" becomes
                        // "01", "15", "03" and is stored as "011503".
                        List<string> monthdays = txtMonthParam.Text.Trim().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(o => o.Trim().PadLeft(2, '0')).ToList();
                        param = string.Join("", monthdays);
                    }
                    else if (mode == ScheduleMode.Week) param = GetCheckedWeek();
                    schxData.TaskItem.SchParam = param;

                    // A non-empty id from Create or Update means success; an edited task missing
                    // from the client's TaskList is not updated, leaving tid empty and logging an
                    // error.
                    string tid = string.Empty;
                    if (IsModified)
                    {
                        var item = client.TaskList.SingleOrDefault(o => o.TaskItem.Id == schxData.TaskItem.Id);
                        if (item != null) tid = client.Update(schxData);
                    }
                    else tid = client.Create(schxData);

                    if (!string.IsNullOrEmpty(tid))
                    {
                        bRet = true;
                        AppUtil.Log.LogLines($"{(IsModified ? "Modify" : "Add")} task success! Id:{schxData.TaskItem.Id}");
                    }
                    else AppUtil.Log.LogErrLines($"{(IsModified ? "Modify" : "Add")} task Err! Id:{schxData.TaskItem.Id}");
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"SchxXmlTask Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                MessageBox.Show("設定更新備份失敗，請重新操作!", "訊息");
            }
            return bRet;
        }

        // 上游路徑、下游路徑：已對應的網路磁碟機路徑轉換成UNC格式。
        private string GetUnc(string tDir)
        {
            // Only paths whose second character is ':' are converted; all others come back
            // unchanged.
            bool notMapped = false;
            Utility.Log2.Log("UI::BeforeMapped :" + tDir);
            if (tDir[1] == ':')
            {
                Dictionary<string, string> mappedDrivers = TcpHelper.MappedDrivers;
                // The drive part, such as "Z:", is upper-cased before the lookup in
                // TcpHelper.MappedDrivers.
                if (!mappedDrivers.ContainsKey(tDir.Substring(0, 2).ToUpper())) notMapped = true;
                // A mapped drive letter is replaced by the TcpHelper.Wmi result and the rest of
                // the path is appended, so "Z:\data" keeps "\data" after the replacement.
                if (!notMapped) tDir = TcpHelper.Wmi(tDir.Substring(0, 2)) + (tDir.Length > 2 ? tDir.Substring(2) : string.Empty);
            }
            Utility.Log2.Log("UI::AfterMapped. :" + tDir);
            return tDir;
        }

        /// <summary>
        /// Adds one folder chosen in a dialog; it rejects an exact repeat, a folder that contains
        /// an existing source, or one that lies inside an existing source folder.
        /// </summary>
        private void btnAddSrcDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog folderPicker = new System.Windows.Forms.FolderBrowserDialog();
                // The dialog result is not read; a cancelled dialog leaves SelectedPath empty,
                // which the next check skips.
                folderPicker.ShowDialog();
                List<string> srcList = new List<string>();
                // 已經存在相同路徑的不可再加入。
                if (folderPicker.SelectedPath != "")
                {
                    // This exact-match test is case-sensitive; the nesting tests below compare
                    // upper-cased paths.
                    if (lsbSrcDirs.Items.IndexOf(folderPicker.SelectedPath) == -1)
                    {
                        foreach (object name in lsbSrcDirs.Items)
                        {
                            srcList.Add(name.ToString());
                        }
                        bool bExist = false;
                        foreach (string path in srcList)
                        {
                            // File.GetAttributes throws for a listed path that no longer exists,
                            // which ends in the catch and its error message.
                            FileAttributes attr = File.GetAttributes(path);
                            // Only existing folder entries are tested for nesting; file entries
                            // are skipped.
                            if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                            {
                                // 新選取的路徑包含現有來源路徑
                                string[] subDirs = Directory.GetDirectories(folderPicker.SelectedPath, "*", SearchOption.AllDirectories);
                                if (subDirs != null && subDirs.Count(o => o.ToUpper() == path.ToUpper()) > 0) bExist = true;
                                // 新選取的路徑為現有來源路徑之子目錄
                                string[] innerDirs = Directory.GetDirectories(path, "*", SearchOption.AllDirectories);
                                if (innerDirs != null && innerDirs.Count(o => o.ToUpper() == folderPicker.SelectedPath.ToUpper()) > 0) bExist = true;
                            }
                        }
                        if (bExist)
                        {
                            MessageBox.Show("選擇的來源路徑已包含目前來源資料!", "訊息");
                            return;
                        }
                        srcList.Add(folderPicker.SelectedPath);
                        // The list is replaced through ItemsSource because the ListBox is bound
                        // that way, and WPF does not allow changing Items while ItemsSource is
                        // set.
                        lsbSrcDirs.ItemsSource = srcList;
                    }
                    else
                    {
                        MessageBox.Show("來源路徑已存在!", "訊息");
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"btnAddSrcDir_Click Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                MessageBox.Show("加入來源路徑時發生錯誤，請重新操作!", "訊息");
            }
        }

        /// <summary>
        /// Adds files chosen in a multi-select dialog, skipping any already covered by a listed
        /// folder or file and naming the skipped ones in one message.
        /// </summary>
        private void btnAddSrcFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog();
                fileDialog.Multiselect = true;
                fileDialog.InitialDirectory = "c:\\";
                fileDialog.Title = "選擇來源檔案";
                List<string> fileR = new List<string>();
                List<string> arrList = new List<string>();
                if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    foreach (object name in lsbSrcDirs.Items)
                    {
                        arrList.Add(name.ToString());
                    }
                    // Accepted files are appended to arrList as they are checked, so later files
                    // in the same selection are also tested against earlier ones.
                    foreach (string fpath in fileDialog.FileNames)
                    {
                        bool ifExist = false;
                        foreach (string path in arrList)
                        {
                            FileAttributes attr = File.GetAttributes(path);
                            if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                            {
                                // For a folder entry, the file is covered if it appears anywhere
                                // beneath that folder, compared case-insensitively.
                                string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
                                if (files.Length > 0)
                                {
                                    if (files.Count(o => o.ToUpper() == fpath.ToUpper()) > 0)
                                    {
                                        fileR.Add(fpath);
                                        ifExist = true;
                                    }
                                }
                            }
                            else
                            {
                                // For a file entry the test scans every entry by prefix, so
                                // picking an already listed file again matches itself and is
                                // skipped.
                                if (arrList.Count(o => fpath.ToUpper().StartsWith(o.ToUpper())) > 0)
                                {
                                    fileR.Add(fpath);
                                    ifExist = true;
                                }
                            }
                        }
                        if (!ifExist)
                            arrList.Add(fpath);
                    }
                    lsbSrcDirs.ItemsSource = arrList;
                    if (fileR.Count > 0)
                        MessageBox.Show(string.Join(", ", fileR) + " 已包含目前來源資料!", "訊息");
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"btnAddSrcFile_Click Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                MessageBox.Show("加入來源檔案時發生錯誤，請重新操作!", "訊息");
            }
        }

        private void btnDelSrcDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lsbSrcDirs.SelectedItem != null)
                {
                    MessageBoxResult mr = MessageBox.Show("是否刪除此來源目錄?", "訊息", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (mr == MessageBoxResult.Yes)
                    {
                        List<string> arrList = new List<string>();
                        foreach (object name in lsbSrcDirs.Items)
                        {
                            arrList.Add(name.ToString());
                        }
                        // Removes the first entry equal to the selected text, then rebinds the
                        // list.
                        arrList.Remove(lsbSrcDirs.SelectedItem.ToString());
                        lsbSrcDirs.ItemsSource = arrList;
                    }
                }
                else
                {
                    MessageBox.Show("請先選擇來源路徑再進行刪除!", "訊息");
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"btnDelSrcDir_Click Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                MessageBox.Show("刪除來源路徑時發生錯誤，請重新操作!", "訊息");
            }
        }

        /// <summary>
        /// Adds paths dropped onto the list, skipping exact repeats and any path nested with an
        /// existing entry in either direction.
        /// </summary>
        private void lsbSrcDirs_Drop(object sender, DragEventArgs e)
        {
            try
            {
                List<string> arrList = new List<string>();
                foreach (object name in lsbSrcDirs.Items)
                {
                    arrList.Add(name.ToString());
                }
                // The drop data is read as a FileDrop string array; other drop data ends in the
                // catch, which only shows a message and logs nothing.
                string[] datas = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (datas.Length > 0)
                {
                    List<string> fileR = new List<string>();
                    foreach (string path in datas)
                    {
                        // 已經存在相同路徑，或與現有來源路徑互相包含的不可再加入。
                        if (arrList.Any(o => path.ToUpper() == o.ToUpper() || path.ToUpper().StartsWith(o.TrimEnd('\\').ToUpper() + @"\") || o.ToUpper().StartsWith(path.TrimEnd('\\').ToUpper() + @"\")))
                            fileR.Add(path);
                        else
                            arrList.Add(path);
                    }
                    lsbSrcDirs.ItemsSource = arrList;
                    if (fileR.Count > 0)
                        MessageBox.Show(string.Join(", ", fileR) + " 已包含目前來源資料!", "訊息");
                }
            }
            catch (Exception)
            {
                MessageBox.Show("拖曳來源路徑時發生錯誤，請重新操作!", "訊息");
            }
        }

        private void btnToDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog folderPicker = new System.Windows.Forms.FolderBrowserDialog();
                folderPicker.ShowDialog();
                // The destination changes only when a folder was picked, so cancelling keeps the
                // previous value.
                if (!string.IsNullOrEmpty(folderPicker.SelectedPath))
                    txtToDir.Text = folderPicker.SelectedPath;
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"btnToDir_Click Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                MessageBox.Show("設定目的路徑時發生錯誤，請重新操作!", "訊息");
            }
        }
        #endregion

        #region 資料驗證
        /// <summary>
        /// Returns the first form error message, or an empty string when the form passes.
        /// </summary>
        private string ValidFormData()
        {
            string rmsg = string.Empty;
            try
            {
                // An edited immediate task skips every check, since its fields are locked and it
                // is re-run as stored.
                if (IsModified && mode == ScheduleMode.Now) return rmsg;

                string taskName = txtTaskName.Text.Trim();
                if (string.IsNullOrEmpty(taskName)) return "請選輸入備份任務名稱!";

                SchxClient client = new SchxClient(AppUtil.NXCopyProc);
                // Compares the encoded name against every task from ListAll, excluding the task
                // being edited, so renaming a task to its own name is allowed.
                if (client.ListAll().Count(o => (!IsModified || IsModified && o.Id != Id) && o.TaskName == HttpUtility.HtmlEncode(taskName)) > 0)
                    return "已存在相同的備份任務名稱，請重新輸入!";

                // A backup time is only required for scheduled tasks.
                if (!dpBackupAt.Value.HasValue && cbSchMode.SelectedIndex == 1) rmsg = "請輸入備份時間!";
                else if (lsbSrcDirs.Items.Count < 1) rmsg = "請選擇至少一個來源資料夾!";
                else if (string.IsNullOrEmpty(txtToDir.Text.Trim())) rmsg = "請選擇備份路徑!";
                else if (txtToDir.Text.Length > 3 && Regex.IsMatch(txtToDir.Text, "([/]|[:]|[*]|[?]|[\"]|[<]|[>]|[|])$")) rmsg = @"目的位置不可包含 \ / : * ? "" < > |";
                else
                {
                    foreach (object name in lsbSrcDirs.Items)
                    {
                        // A destination equal to a source, ignoring case, is rejected.
                        if (txtToDir.Text.Trim() == name.ToString() || txtToDir.Text.Trim().ToUpper() == name.ToString().ToUpper())
                            return "備份路徑不可與來源路徑相同!";

                        // When the destination lies under a source, the source tree is searched
                        // for a folder with the destination's last name; with source "D:\src" and
                        // destination "D:\src\out", any folder named "out" anywhere under "D:\src"
                        // causes rejection.
                        if (txtToDir.Text.Trim().ToUpper().StartsWith(name.ToString().TrimEnd('\\').ToUpper() + @"\"))
                        {
                            string dirName = txtToDir.Text.Trim().Substring(txtToDir.Text.Trim().LastIndexOf(@"\") + 1);
                            string[] innerDir = Directory.GetDirectories(name.ToString(), dirName, SearchOption.AllDirectories);
                            if (innerDir.Count() > 0) return "備份路徑不可為來源路徑下之子目錄!";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"btnToDir_Click Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                // Any exception, such as an unreadable source folder, turns into a general error
                // message that blocks saving.
                rmsg = "設定備份資料時發生錯誤，請關閉程式重新操作!";
            }
            return rmsg;
        }

        /// <summary>
        /// Checks dates, interval and the parameter for the current mode; the caller only honours
        /// the result when the task is scheduled.
        /// </summary>
        private string ValidSchModeData()
        {
            string rmsg = string.Empty;
            try
            {
                // Both dates must be set and the start may not fall after the end.
                if (dpStartDate.SelectedDate == null || dpEndDate.SelectedDate == null)
                    rmsg = "請輸入日期!";
                else if (dpStartDate.SelectedDate > dpEndDate.SelectedDate)
                    rmsg = "開始日期不可大於結束日期!";

                int interval;
                // A non-numeric interval returns at once, before any mode-specific check.
                if (!int.TryParse(txtInterval.Text, out interval)) return "請輸入有效區間!";

                switch (mode)
                {
                    case ScheduleMode.Month:
                        if (string.IsNullOrEmpty(txtMonthParam.Text)) rmsg = "每月日期不可為空!";
                        else if (txtMonthParam.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(o => { int day; return !int.TryParse(o.Trim(), out day) || day < 1 || day > 31; }))
                            rmsg = "每月日期須為1至31，以逗號分隔!";
                        break;

                    case ScheduleMode.Week:
                        // Weekly tasks need at least one checked day; daily tasks need nothing
                        // beyond the dates and interval.
                        if (string.IsNullOrEmpty(GetCheckedWeek())) rmsg = "請至少勾選一天!";
                        break;

                    case ScheduleMode.Day:
                        break;
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"ValidSchModeData Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                rmsg = "設定備份資料時發生錯誤，請關閉程式重新操作!";
            }
            return rmsg;
        }

        #endregion
    }
}
