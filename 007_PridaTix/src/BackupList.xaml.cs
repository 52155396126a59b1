using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PridaTix {
  public partial class BackupList : Page {
    public BackupList() {
      try {
        InitializeComponent();
      } catch (Exception ex) {
        CalraTor.Ite2EventLog.WriteError(ex.ToString(), 4000);
        AppUtil.Log.LogErrLines(ex.ToString());
      }
    }

    private async void btnRunNow_Click(object sender, RoutedEventArgs e) {
      try {
        MessageBoxResult resMsg = MessageBox.Show("是否立即執行備份?", "訊息", System.Windows.MessageBoxButton.YesNo);
        if (resMsg == System.Windows.MessageBoxResult.Yes) {
          CalraTor.TaskItem taskItem = (sender as System.Windows.FrameworkElement).DataContext as CalraTor.TaskItem;
          bool IsRunCopy = false;
          string cfgPath = System.IO.Path.Combine(CalraTor.SchxConfig.SchdDir, taskItem.Id + ".json");
          await NXCopy.ParseParams.doParseParams(new string[] { cfgPath });
          IsRunCopy = true;
          if (IsRunCopy) {
            SchxUtil.Log.LogLines(string.Format("Execute {0} task success! Id:{1}", AppUtil.NXCopyProc.ExecFname, taskItem.Id));
            MessageBox.Show("立即備份已完成!", "訊息");
          } else {
            SchxUtil.Log.LogErrLines(string.Format("Execute {0} task Err! Id:{1}", AppUtil.NXCopyProc.ExecFname, taskItem.Id));
            MessageBox.Show("立即備份失敗，請重新操作!", "訊息");
          }
        }
      } catch (Exception ex) {
        AppUtil.Log.LogErrLines(string.Format("btnRunNow_Click Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
        MessageBox.Show("備份任務時發生錯誤，請重新操作!", "訊息");
      }
    }

    private void btnUpdJob_Click(object sender, RoutedEventArgs e) {
      try {
        CalraTor.TaskItem i = (sender as System.Windows.FrameworkElement).DataContext as CalraTor.TaskItem;
        Application.Current.Properties["Id"] = i.Id;
        System.Windows.Controls.Frame frame = ((MainWindow)(Application.Current.MainWindow)).FramePG;
        frame.NavigationService.Navigate(new Uri("Pages/BackupSet.xaml", UriKind.Relative), i);
      } catch (Exception ex) {
        AppUtil.Log.LogErrLines(string.Format("btnUpdJob_Click Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
        MessageBox.Show("備份任務資料時發生錯誤，請重新操作!", "訊息");
      }
    }

    private void btnDelJob_Click(object sender, RoutedEventArgs e) {
      try {
        MessageBoxResult resMsg = MessageBox.Show("確認刪除任務？", "訊息", System.Windows.MessageBoxButton.YesNo);
        if (resMsg == System.Windows.MessageBoxResult.Yes) {
          CalraTor.TaskItem i = (sender as System.Windows.FrameworkElement).DataContext as CalraTor.TaskItem;
          bool isRemoveTask = JobLists.SchxClnt.Remove(i.Id);
          if (isRemoveTask) {
            SchxUtil.Log.Log(string.Format("Delete task success! Id:{0}", i.Id));
            System.Windows.Data.ObjectDataProvider p_ObjectDataProvider = this.FindResource("dsBackupList") as System.Windows.Data.ObjectDataProvider;
            p_ObjectDataProvider.Refresh();
            MessageBox.Show("刪除備份任務成功!", "訊息");
          } else {
            SchxUtil.Log.Log(string.Format("Delete task Err! Id:{0}", i.Id));
            MessageBox.Show("刪除備份任務失敗!", "訊息");
          }
        }
      } catch (Exception ex) {
        AppUtil.Log.LogErrLines(string.Format("btnRunNow_Click Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
        MessageBox.Show("備份任務時發生錯誤，請重新操作!", "訊息");
      }
    }

    private async void btnRestore_Click(object sender, RoutedEventArgs e) {
      try {
        MessageBoxResult resMsg = MessageBox.Show("是否執行還原?", "訊息", MessageBoxButton.YesNo);
        if (resMsg == System.Windows.MessageBoxResult.Yes) {
          CalraTor.TaskItem taskItem = (sender as FrameworkElement).DataContext as CalraTor.TaskItem;
          Guid id = taskItem.Id;
          try {
            CalraTor.SchxData data = JobLists.SchxClnt.ListTask(id);
            bool ok = true;
            if (data != null) {
              int r = data.TaskItem.TargetList.Count;
              int seqId = 0;
              int bottomId = seqId + 1;
              for (int firstOne = 0; firstOne < r; ++firstOne) {
                Guid kinId = data.TaskItem.TargetList[firstOne].Id;
                ExecNXCopy.FileCopyJob retFc = await ExecNXCopy.FileCopyJob.RebuildBackupProject(data, kinId);
                ExecNXCopy.FileCopyJob fc0 = retFc;
                if (fc0 != null) {
                  // restore one backup project path on the nas.
                  bool deleEnd = false;
                  await restoreFrom(fc0, fc0.TargetRootHostJobDriverFolder.Path, deleEnd);
                }
                if ((!fc0.backUpOk))
                  ok = false;
              } // for
            } // data != null
            if (!ok) throw new Exception("Restore failed.");

            SchxUtil.Log.LogLines(string.Format("Execute {0} task success! Id:{1}", AppUtil.NXCopyProc.ExecFname, taskItem.Id));
            MessageBox.Show("還原已完成!", "訊息");
          } catch (Exception) {
            SchxUtil.Log.LogErrLines(string.Format("Execute {0} task Err! Id:{1}", AppUtil.NXCopyProc.ExecFname, taskItem.Id));
            MessageBox.Show("還原失敗，請重新操作!", "訊息");
          }
        } // resMsg == System.Windows.MessageBoxResult.Yes
      } catch (Exception ex) {
        AppUtil.Log.LogErrLines(string.Format("btnRestore_Click Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
        MessageBox.Show("還原時發生錯誤，請重新操作!", "訊息");
      }
    }

    private async Task restoreFrom(ExecNXCopy.FileCopyJob fc, string tgtPathStr, bool deleEnd) {
      string srcNoRoot = fc.getSrcFolderNoRoot(fc.SrcFullPath);
      if (deleEnd) {
        string diskDriver = "DRV_" + fc.SrcFullPath.Substring(0, 1);
        await RestoreAll(fc, srcNoRoot, (tgtPathStr + "\\" + diskDriver), deleEnd);
      } else {
        await RestoreAll(fc, srcNoRoot, tgtPathStr, deleEnd);
      }
    }

    private async Task RestoreAll(ExecNXCopy.FileCopyJob fc, string srcNoRoot, string tgtPathStr, bool deleEnd) {
      try {
        await fc.RestoreFromNas((tgtPathStr + "\\" + srcNoRoot), deleEnd);
      } catch (Exception) {
        fc.backUpOk = false;
      }
    } // RestoreAll
  }
}
