/*
 * Holds one static ServiceController, set by Init, and sends custom commands to that Windows
 * service: Check asks it to check its worker and Delete asks it to delete it. Init must run first,
 * because Check and Delete use the shared field. When SchxClient.IsInvokeEXE is true no command is
 * sent, yet both still report success. Errors are logged and turned into a false result, never
 * rethrown.
 */
using System;
using System.ServiceProcess;
using CalraTor;

namespace BackupClnt
{
    public class SrvControllerUtil
    {
        private static ServiceController _controller;
        public static ServiceController SrvController
        {
            get { 
                return _controller; 
            }
        }

        /// <summary>
        /// The returned instance holds no state; a second call replaces the shared controller for
        /// every caller.
        /// </summary>
        public static SrvControllerUtil Init(string serviceName) 
        {
            SrvControllerUtil srvControllerUtil = new SrvControllerUtil();
            try 
            {
                _controller = new ServiceController(serviceName);
            }
            catch (Exception ex)
            {
                // After a failure the field keeps its earlier value, which is null if Init never
                // succeeded.
                SchxClient.Log.AddError(ex, "SrvControllerUtil Init Exception");
            }
            return srvControllerUtil;
        }
        

        public static bool Check()
        {
            bool isSuccess = false;
            try
            {
                if (! SchxClient.IsInvokeEXE)
                    _controller.ExecuteCommand((int)SrvCustomCommandBase.ServiceCommand.CheckWorker);
                    
                isSuccess = true;
            }
            catch (InvalidOperationException ive)
            {
                // Although the message calls this a possible simulation, the method still returns
                // false.
                SchxClient.Log.AddError("SrvControllerUtil Check Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}"
                    + "... will go on as this could be a simulation.", ive.ToString(), ive.Source, ive.StackTrace);
            }
            catch (Exception ex)
            {
                // A null controller ends up here, so Check returns false.
                SchxClient.Log.AddError(ex, "SrvControllerUtil Check Exception");
            }
            return isSuccess;
        }

        public static bool Delete()
        {
            bool isSuccess = false;
            try
            {
                if (!SchxClient.IsInvokeEXE)
                    _controller.ExecuteCommand((int)SrvCustomCommandBase.ServiceCommand.DeleteWorker);
                isSuccess = true;
            }
            catch (InvalidOperationException ive)
            {
                SchxClient.Log.AddError("SrvControllerUtil Delete Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}"
                    + ", this might be a simulation", ive.ToString(), ive.Source, ive.StackTrace);
            }
            catch (Exception ex)
            {
                SchxClient.Log.AddError(ex, "SrvControllerUtil Delete Exception");
            }
            return isSuccess;
        }
    }
}
