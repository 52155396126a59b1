/*
 * Builds the start page and restyles the main window's page border with the "StartPgContent"
 * resource; setup failures are logged and shown in a message box, not thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PridaTix
{
    /// <summary>
    /// 起始畫面
    /// </summary>
    public partial class StartPage : Page
    {
        public StartPage()
        {
            try
            {
                InitializeComponent();
                
                // Casting fails, and is caught below, unless the main window is a MainWindow.
                Border border = ((MainWindow)Application.Current.MainWindow).PgBorder;
                border.Style = (Style)Application.Current.Resources["StartPgContent"];
            }
            catch (Exception ex)
            {
                AppUtil.Log.LogErrLines("StartPage Exception:" + ex.ToString() + "\r\nSource:" + ex.Source + "\r\nStackTrace:" + ex.StackTrace);
                MessageBox.Show("啟動程式時發生錯誤，請重新安裝或關閉後重啟程式!", "訊息");
            }
        }
    }
}
