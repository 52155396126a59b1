using BackupClnt;
using CalraTor;
using Newtonsoft.Json;
using PridaTix.Models;
using System;
using System.Collections;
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
        Guid Id;
        public static bool simulation = false;
        private bool IsModified = false;
        private ScheduleMode mode;
        private SelectionList<Week> pvWeeklist;

        #region 頁面相關事件   
        public BackupSet()
        {
            try
            {
                InitializeComponent();
                cbSchMode.SelectionChanged += cbSchMode_SelectionChanged;

                ShowPrevLoginSet();
                pvWeeklist = new SelectionList<Week>(Week.GetData());
                lstWeek.ItemsSource = pvWeeklist;
                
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
                    txtTaskName.Text = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                    txtInterval.Text = "1";
                    dpStartDate.SelectedDate = DateTime.Now;
                    dpEndDate.SelectedDate = DateTime.Now;
                    dpBackupAt.Value = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"BackupSet Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
            }
        }

        private void FillData()
        {
            try
            {
                TaskItem Item = (from o in JobLists.SchxClnt.TaskList where o.TaskItem.Id == Id select o.TaskItem).FirstOrDefault();
                if (Item == null)
                {
                    MessageBox.Show("無法載入任務!", "訊息");
                    return;
                }
                txtTaskName.Text = HttpUtility.HtmlDecode(Item.TaskName);
                cbSchMode.IsEnabled = false;
                if (Item.ScheduleMode == ScheduleMode.Now)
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
                    dpStartDate.SelectedDate = Item.StartDate;
                    dpEndDate.SelectedDate = Item.EndDate;
                    dpBackupAt.Value = Item.RunAt;
                    tabSchMode.SelectedIndex = 2;
                    switch (Item.ScheduleMode)
                    {
                        case ScheduleMode.Month:
                            tabSchMode.SelectedIndex = 0;
                            List<string> monthdays = Item.SchParam.SplitByLength(2).ToList();
                            txtMonthParam.Text = string.Join(",", monthdays);
                            break;
                        case ScheduleMode.Week:
                            tabSchMode.SelectedIndex = 1;
                            List<int> days = Item.SchParam.ToCharArray().Select(p => int.Parse(p.ToString())).ToList();
                            foreach (SelectionItem<Week> wk in pvWeeklist)
                            {
                                if (days.Contains(wk.Element.Id))
                                    (pvWeeklist.FirstOrDefault(o => o.Element.Id == wk.Element.Id)).IsSelected = true;
                            }
                            break;
                    }
                }

                txtInterval.Text = Item.SchInterval.ToString();
                lsbSrcDirs.ItemsSource = Item.TargetList.Select(o => o.From);
                txtToDir.Text = Item.TargetList.FirstOrDefault().To;
                chkRecursive.IsChecked = Item.TargetList.FirstOrDefault().Recursive;

                txtLocalAcc.Text = Item.TargetList.FirstOrDefault().LocalAcc;
                txtLocalPwd.Password = SecureStr.ToInsecureString(SecureStr.DecryptString(Item.TargetList.FirstOrDefault().LocalPwd));
                txtDestAcc.Text = Item.TargetList.FirstOrDefault().UserName;
                txtDestPwd.Password = SecureStr.ToInsecureString(SecureStr.DecryptString(Item.TargetList.FirstOrDefault().Password));
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"FillData Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                MessageBox.Show("無法載入任務!", "訊息");
            }
        }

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
                KeepSchModeSet();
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
            KeepSchModeSet();
        }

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

        private string GetCheckedWeek()
        {
            string j = "";
            try
            {
                IEnumerable<int> l = pvWeeklist.GetSelection(elt => elt.Element.Id);
                j = string.Join("", l);
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"GetCheckedWeek Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
            }
            return j;
        }

        private void btnSaveJob_Click(object sender, RoutedEventArgs e)
        {
            try
            {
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
                    if (!string.IsNullOrEmpty(rmsg) && cbSchMode.SelectedIndex == 1)
                    {
                        MessageBox.Show(rmsg, "訊息");
                        return;
                    }

                    //立即執行模式，可編輯原設定並執行或同設定後直接執行
                    bool bSaveSucc = (!IsModified || IsModified && mode != ScheduleMode.Now) ? SchxXmlTask() : JobLists.SchxClnt.RunExecNow(Id);
                    if (bSaveSucc)
                    {
                        BackupAccessInfo bInfo = new BackupAccessInfo
                        {
                            LocalAccount = txtLocalAcc.Text,
                            LocalPassword = SecureStr.EncryptString(SecureStr.ToSecureString(txtLocalPwd.Password)),
                            DestAccount = txtDestAcc.Text,
                            DestPassword = SecureStr.EncryptString(SecureStr.ToSecureString(txtDestPwd.Password))
                        };
                        bool bRet = AppUtil.SaveBackupAccessInfo(bInfo);

                        if (bRet) MessageBox.Show($"{(mode == ScheduleMode.Now ? "備份任務已儲存並完成備份!" : "備份任務已儲存!")}請至任務列表查看!");
                        else MessageBox.Show("任務儲存失敗!");
                        Frame f = ((MainWindow)Application.Current.MainWindow).FramePG;
                        f.NavigationService.Navigate(new Uri("/Pages/BackupList.xaml", UriKind.Relative));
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
            string psrcPath = "";
            if (path.LastIndexOf("\\\\") == (path.Length - 2))
            {
                psrcPath = path.Substring(0, path.Length - 1);
                return PathFormat(psrcPath);
            }
            else
            {
                return path;
            }
        }

        private bool SchxXmlTask()
        {
            bool bRet = false;
            try
            {
                AppUtil.Log.LogLines($"{(IsModified ? "Modify" : "Add")} task Init!");

                BackupClnt.SchxClient client = new BackupClnt.SchxClient(AppUtil.NXCopyProc);
                SchxData schxData = new SchxData();
                if (IsModified) schxData.TaskItem.Id = Id;
                schxData.TaskItem.TaskName = HttpUtility.HtmlEncode(txtTaskName.Text.Trim());

                // 上游路徑、下游路徑：一律轉換成UNC格式。
                string strTo = txtToDir.Text.Trim();
                List<CalraTor.TargetItem> TargetList = new List<CalraTor.TargetItem>();
                foreach (object lst in this.lsbSrcDirs.Items)
                {
                    string tStr = lst.ToString();
                    TargetItem tItem = new TargetItem()
                    {
                        Id = Guid.NewGuid(),
                        From = tStr,
                        UncFrom = GetUnc(tStr),
                        To = strTo,
                        UncTo = GetUnc(strTo),
                        Recursive = chkRecursive.IsChecked.Value,
                        LocalAcc = !string.IsNullOrEmpty(txtLocalAcc.Text) ? txtLocalAcc.Text : null,
                        LocalPwd = !string.IsNullOrEmpty(txtLocalPwd.Password.Trim()) ? SecureStr.EncryptString(SecureStr.ToSecureString(txtLocalPwd.Password)) : null,
                        UserName = txtDestAcc.Text,
                        Password = SecureStr.EncryptString(SecureStr.ToSecureString(txtDestPwd.Password))
                    };
                    TargetList.Add(tItem);
                }
                schxData.TaskItem.TargetList = TargetList;
                schxData.TaskItem.ScheduleMode = mode;
                if (mode == ScheduleMode.Now)
                {
                    bRet = client.RunExecNow(schxData);
                    if (bRet) AppUtil.Log.LogLines($"Add task success! Id:{schxData.TaskItem.Id}");
                    else AppUtil.Log.LogErrLines($"Add task Err! Id:{schxData.TaskItem.Id}");
                }
                else
                {
                    schxData.TaskItem.StartDate = dpStartDate.SelectedDate.Value;
                    schxData.TaskItem.EndDate = dpEndDate.SelectedDate.Value.Date.Add(TimeSpan.Parse("23:59:59"));
                    schxData.TaskItem.RunAt = dpBackupAt.Value;
                    schxData.TaskItem.SchInterval = int.Parse(txtInterval.Text.Trim());
                    string param = string.Empty;
                    if (mode == ScheduleMode.Month)
                    {
                        List<string> monthdays = txtMonthParam.Text.Trim().Split(',').Select(o => o.PadLeft(2, '0')).ToList();
                        param = string.Join("", monthdays);
                    }
                    else if (mode == ScheduleMode.Week) param = GetCheckedWeek();
                    schxData.TaskItem.SchParam = param;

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
            bool bMap = false;
            CalraTor.Utility.Log2.Log("UI::BeforeMapped :" + tDir);
            if (tDir[1] == ':')
            {
                Dictionary<string, string> strDd = CalraTor.TcpHelper.MappedDrivers;
                if (!strDd.ContainsKey(tDir.Substring(0, 2).ToUpper())) bMap = true;
                if (!bMap) tDir = CalraTor.TcpHelper.Wmi(tDir.Substring(0, 2)) + (tDir.Length > 2 ? tDir.Substring(2) : string.Empty);
            }
            CalraTor.Utility.Log2.Log("UI::AfterMapped. :" + tDir);
            return tDir;
        }

        private void btnAddSrcDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog folderPicker = new System.Windows.Forms.FolderBrowserDialog();
                folderPicker.ShowDialog();
                List<string> arrList1 = new List<string>();
                // 已經存在相同路徑的不可再加入。
                if (folderPicker.SelectedPath != "")
                {
                    if (lsbSrcDirs.Items.IndexOf(folderPicker.SelectedPath) == -1)
                    {
                        foreach (object name in lsbSrcDirs.Items)
                        {
                            arrList1.Add(name.ToString());
                        }
                        bool bExist = false;
                        foreach (string path in arrList1)
                        {
                            System.IO.FileAttributes attr = System.IO.File.GetAttributes(@path);
                            if ((attr & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                            {
                                // 新選取的路徑包含現有來源路徑
                                string[] subDirs = System.IO.Directory.GetDirectories(folderPicker.SelectedPath, "*", System.IO.SearchOption.AllDirectories);
                                if (subDirs != null && subDirs.Count(o => o.ToUpper() == path.ToUpper()) > 0) bExist = true;
                                // 新選取的路徑為現有來源路徑之子目錄
                                string[] innerDirs = System.IO.Directory.GetDirectories(path, "*", System.IO.SearchOption.AllDirectories);
                                if (innerDirs != null && innerDirs.Count(o => o.ToUpper() == folderPicker.SelectedPath.ToUpper()) > 0) bExist = true;
                            }
                        }
                        if (bExist)
                        {
                            MessageBox.Show("選擇的來源路徑已包含目前來源資料!", "訊息");
                            return;
                        }
                        arrList1.Add(folderPicker.SelectedPath);
                        lsbSrcDirs.ItemsSource = ((IEnumerable)arrList1);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("來源路徑已存在!", "訊息");
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"btnAddSrcDir_Click Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                MessageBox.Show("加入來源路徑時發生錯誤，請重新操作!", "訊息");
            }
        }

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
                    foreach (string fpath in fileDialog.FileNames)
                    {
                        bool ifExist = false;
                        foreach (string path in arrList)
                        {
                            System.IO.FileAttributes attr = System.IO.File.GetAttributes(@path);
                            if ((attr & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                            {
                                string[] files = System.IO.Directory.GetFiles(@path, "*", System.IO.SearchOption.AllDirectories);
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
                    lsbSrcDirs.ItemsSource = ((IEnumerable)arrList);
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
                        arrList.Remove(lsbSrcDirs.SelectedItem.ToString());
                        lsbSrcDirs.ItemsSource = ((IEnumerable)arrList);
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("請先選擇來源路徑再進行刪除!", "訊息");
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"btnDelSrcDir_Click Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                MessageBox.Show("刪除來源路徑時發生錯誤，請重新操作!", "訊息");
            }
        }

        private void lsbSrcDirs_Drop(object sender, System.Windows.DragEventArgs e)
        {
            try
            {
                List<string> arrList = new List<string>();
                foreach (object name in lsbSrcDirs.Items)
                {
                    arrList.Add(name.ToString());
                }
                string[] datas = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (datas.Length > 0)
                {
                    foreach (string path in datas)
                    {
                        arrList.Add(path.ToString());
                    }
                    lsbSrcDirs.ItemsSource = ((IEnumerable)arrList);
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
        private string ValidFormData()
        {
            string rmsg = string.Empty;
            try
            {
                if (IsModified && mode == ScheduleMode.Now) return rmsg;

                string taskName = txtTaskName.Text.Trim();
                if (string.IsNullOrEmpty(taskName)) return "請選輸入備份任務名稱!";

                BackupClnt.SchxClient j = new BackupClnt.SchxClient(AppUtil.NXCopyProc);
                if (j.ListAll().Count(o => (!IsModified || IsModified && o.Id != Id) && o.TaskName == taskName) > 0)
                    return "已存在相同的備份任務名稱，請重新輸入!";

                if (!dpBackupAt.Value.HasValue && cbSchMode.SelectedIndex == 1) rmsg = "請輸入備份時間!";
                else if (lsbSrcDirs.Items.Count < 1) rmsg = "請選擇至少一個來源資料夾!";
                else if (string.IsNullOrEmpty(txtToDir.Text.Trim())) rmsg = "請選擇備份路徑!";
                else if (txtToDir.Text.Length > 3 && System.Text.RegularExpressions.Regex.IsMatch(txtToDir.Text, "([/]|[:]|[*]|[?]|[\"]|[<]|[>]|[|])$")) rmsg = @"目的位置不可包含 \ / : * ? "" < > |";
                else
                {
                    foreach (object name in lsbSrcDirs.Items)
                    {
                        if (txtToDir.Text.Trim() == name.ToString() || txtToDir.Text.Trim().ToUpper() == name.ToString().ToUpper())
                            return "備份路徑不可與來源路徑相同!";

                        if (txtToDir.Text.Trim().IndexOf(name.ToString()) != -1)
                        {
                            string dirName = txtToDir.Text.Trim().Substring(txtToDir.Text.Trim().LastIndexOf(@"\") + 1);
                            string[] innerDir = System.IO.Directory.GetDirectories(name.ToString(), dirName, System.IO.SearchOption.AllDirectories);
                            if (innerDir.Count() > 0) return "備份路徑不可為來源路徑下之子目錄!";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines($"btnToDir_Click Exception:{ex.ToString()}\r\nSource:{ex.Source}\r\nStackTrace:{ex.StackTrace}");
                rmsg = "設定備份資料時發生錯誤，請關閉程式重新操作!";
            }
            return rmsg;
        }

        private string ValidSchModeData()
        {
            string rmsg = string.Empty;
            try
            {
                if (dpStartDate.SelectedDate == null || dpEndDate.SelectedDate == null)
                    rmsg = "請輸入日期!";
                else if (dpStartDate.SelectedDate > dpEndDate.SelectedDate)
                    rmsg = "開始日期不可大於結束日期!";

                int interval;
                if (!int.TryParse(txtInterval.Text, out interval)) return "請輸入有效區間!";

                switch (mode)
                {
                    case ScheduleMode.Month:
                        if (string.IsNullOrEmpty(txtMonthParam.Text)) rmsg = "每月日期不可為空!";
                        break;

                    case ScheduleMode.Week:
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
