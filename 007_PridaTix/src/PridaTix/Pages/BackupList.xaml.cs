/*
 * Code-behind for a page that lists backup tasks, where each row's buttons act on the
 * CalraTor.TaskItem bound as their DataContext. Run-now awaits parsing of the task's JSON config
 * from the schedule directory, edit navigates to BackupSet with the item, and delete removes the
 * task through JobLists.SchxClnt and then refreshes the bound list. Restore fetches the task's
 * stored data, rebuilds one copy job per target and restores each from its NAS folder. Every
 * handler catches its own exceptions and reports them with a message box, so an error never leaves
 * the page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PridaTix {
  public partial class BackupList : Page {
    /// <summary>
    /// Failures from InitializeComponent are written to the event log under id 4000 and to the app
    /// log instead of being rethrown, so the page object is still constructed.
    /// </summary>
    public BackupList() {
      try {
        InitializeComponent();
      } catch (Exception ex) {
        CalraTor.Ite2EventLog.WriteError(ex.ToString(), 4000);
        AppUtil.Log.LogErrLines(ex.ToString());
      }
    }

    /// <summary>
    /// The config path is SchdDir plus the task Id with ".json", so Id abc gives
    /// "&lt;SchdDir&gt;\abc.json". Success is reported once doParseParams returns without throwing,
    /// and any exception goes to the outer catch.
    /// </summary>
    private async void btnRunNow_Click(object sender, RoutedEventArgs e) {
      try {
        MessageBoxResult resMsg = MessageBox.Show("是否立即執行備份?", "訊息", MessageBoxButton.YesNo);
        if (resMsg == MessageBoxResult.Yes) {
          // If the DataContext is not a TaskItem, taskItem is null and the Id access below throws
          // into the catch.
          CalraTor.TaskItem taskItem = (sender as FrameworkElement).DataContext as CalraTor.TaskItem;
          bool isRunCopy = false;
          string cfgPath = System.IO.Path.Combine(CalraTor.SchxConfig.SchdDir, taskItem.Id + ".json");
          await NXCopy.ParseParams.doParseParams(new string[] { cfgPath });
          isRunCopy = true;
          if (isRunCopy) {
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
        CalraTor.TaskItem taskItem = (sender as FrameworkElement).DataContext as CalraTor.TaskItem;
        // The Id is kept in the application-wide Properties under "Id", and the same TaskItem is
        // also passed as navigation extra data.
        Application.Current.Properties["Id"] = taskItem.Id;
        Frame frame = ((MainWindow)Application.Current.MainWindow).FramePG;
        frame.NavigationService.Navigate(new Uri("Pages/BackupSet.xaml", UriKind.Relative), taskItem);
      } catch (Exception ex) {
        AppUtil.Log.LogErrLines(string.Format("btnUpdJob_Click Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
        MessageBox.Show("備份任務資料時發生錯誤，請重新操作!", "訊息");
      }
    }

    private void btnDelJob_Click(object sender, RoutedEventArgs e) {
      try {
        MessageBoxResult resMsg = MessageBox.Show("確認刪除任務？", "訊息", MessageBoxButton.YesNo);
        if (resMsg == MessageBoxResult.Yes) {
          CalraTor.TaskItem taskItem = (sender as FrameworkElement).DataContext as CalraTor.TaskItem;
          bool isRemoveTask = JobLists.SchxClnt.Remove(taskItem.Id);
          if (isRemoveTask) {
            SchxUtil.Log.Log(string.Format("Delete task success! Id:{0}", taskItem.Id));
            // Refreshing the ObjectDataProvider resource "dsBackupList" re-runs its query, so the
            // deleted task drops out of the bound list.
            ObjectDataProvider dataProvider = this.FindResource("dsBackupList") as ObjectDataProvider;
            dataProvider.Refresh();
            MessageBox.Show("刪除備份任務成功!", "訊息");
          } else {
            SchxUtil.Log.Log(string.Format("Delete task Err! Id:{0}", taskItem.Id));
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
        if (resMsg == MessageBoxResult.Yes) {
          CalraTor.TaskItem taskItem = (sender as FrameworkElement).DataContext as CalraTor.TaskItem;
          Guid id = taskItem.Id;
          try {
            // When ListTask returns null the loop is skipped and ok stays true, so the restore is
            // reported as finished.
            CalraTor.SchxData data = JobLists.SchxClnt.ListTask(id);
            bool ok = true;
            if (data != null) {
              int targetCount = data.TaskItem.TargetList.Count;
              // A failing target clears ok but the loop keeps going, so every target is attempted;
              // two targets with one failure still restore the other.
              for (int i = 0; i < targetCount; ++i) {
                Guid targetId = data.TaskItem.TargetList[i].Id;
                ExecNXCopy.FileCopyJob fc = await ExecNXCopy.FileCopyJob.RebuildBackupProject(data, targetId);
                if (fc != null) {
                  // restore one backup project path on the nas.
                  bool deleteEnd = false;
                  await restoreFrom(fc, fc.TargetRootHostJobDriverFolder.Path, deleteEnd);
                }
                // backUpOk can be set false by RestoreAll's catch, so a restore exception surfaces
                // here as a flag.
                if (fc == null || !fc.backUpOk)
                  ok = false;
              } // for
            } // data != null
            // Throwing here sends all failure paths to the inner catch, which shows one shared
            // failure message without logging the exception details.
            if (!ok) throw new Exception("Restore failed.");

            SchxUtil.Log.LogLines(string.Format("Execute {0} task success! Id:{1}", AppUtil.NXCopyProc.ExecFname, taskItem.Id));
            MessageBox.Show("還原已完成!", "訊息");
          } catch (Exception) {
            SchxUtil.Log.LogErrLines(string.Format("Execute {0} task Err! Id:{1}", AppUtil.NXCopyProc.ExecFname, taskItem.Id));
            MessageBox.Show("還原失敗，請重新操作!", "訊息");
          }
        } // resMsg == MessageBoxResult.Yes
      } catch (Exception ex) {
        AppUtil.Log.LogErrLines(string.Format("btnRestore_Click Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
        MessageBox.Show("還原時發生錯誤，請重新操作!", "訊息");
      }
    }

    /// <summary>
    /// With deleteEnd true, "DRV_" plus the first character of SrcFullPath is appended, so
    /// "D:\Data" under "\\nas\job" gives "\\nas\job\DRV_D". With false, tgtPathStr is used
    /// unchanged.
    /// </summary>
    private async Task restoreFrom(ExecNXCopy.FileCopyJob fc, string tgtPathStr, bool deleteEnd) {
      string srcNoRoot = fc.getSrcFolderNoRoot(fc.SrcFullPath);
      if (deleteEnd) {
        string diskDriver = "DRV_" + fc.SrcFullPath.Substring(0, 1);
        await RestoreAll(fc, srcNoRoot, (tgtPathStr + "\\" + diskDriver), deleteEnd);
      } else {
        await RestoreAll(fc, srcNoRoot, tgtPathStr, deleteEnd);
      }
    }

    /// <summary>
    /// The NAS path is tgtPathStr, a backslash, then srcNoRoot. Exceptions are turned into backUpOk
    /// = false rather than propagated.
    /// </summary>
    private async Task RestoreAll(ExecNXCopy.FileCopyJob fc, string srcNoRoot, string tgtPathStr, bool deleteEnd) {
      try {
        await fc.RestoreFromNas((tgtPathStr + "\\" + srcNoRoot), deleteEnd);
      } catch (Exception) {
        fc.backUpOk = false;
      }
    } // RestoreAll
  }
}
