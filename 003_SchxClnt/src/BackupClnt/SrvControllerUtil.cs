using System;

namespace BackupClnt
{
    public class SrvControllerUtil
    {
        private static System.ServiceProcess.ServiceController _controller;
        public static System.ServiceProcess.ServiceController SrvController
        {
            get { 
                return _controller; 
            }
        }

        public static SrvControllerUtil Init(string serviceName) 
        {
            SrvControllerUtil srvControllerUtil = new SrvControllerUtil();
            try 
            {
                _controller = new System.ServiceProcess.ServiceController(serviceName);
            }
            catch (Exception ex)
            {
                SchxClient.Log.AddError(ex, "SrvControllerUtil Init Exception");
            }
            return srvControllerUtil;
        }
        

        public static bool Check()
        {
            bool functionReturnValue = false;
            try
            {
                if (! SchxClient.IsInvokeEXE)
                    _controller.ExecuteCommand(128);
                    
                functionReturnValue = true;
            }
            catch (System.InvalidOperationException ive)
            {
                SchxClient.Log.AddError("SrvControllerUtil Check Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}"
                    + "... will go on as this could be a simulation.", ive.ToString(), ive.Source, ive.StackTrace);
            }
            catch (Exception ex)
            {
                SchxClient.Log.AddError(ex, "SrvControllerUtil Check Exception");
            }
            return functionReturnValue;
        }

        public static bool Delete()
        {
            bool functionReturnValue = false;
            try
            {
                if (!SchxClient.IsInvokeEXE)
                    _controller.ExecuteCommand(129);
                functionReturnValue = true;
            }
            catch (System.InvalidOperationException ive)
            {
                SchxClient.Log.AddError("SrvControllerUtil Delete Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}"
                    + ", this might be a simulation", ive.ToString(), ive.Source, ive.StackTrace);
            }
            catch (Exception ex)
            {
                SchxClient.Log.AddError(ex, "SrvControllerUtil Delete Exception");
            }
            return functionReturnValue;
        }
    }
}
