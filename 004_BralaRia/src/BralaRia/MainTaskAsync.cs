using System;
using System.IO;
using System.Net;
using System.Configuration;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CalraTor;

namespace BralaRia
{
    public class MainTaskAsync
    {
        public static LogSingleton log;
        public delegate void ShowOnCosole(string msg);
        public static CancellationTokenSource stateCancelObj = new CancellationTokenSource();
        private static Ite2List<AbstractProtocol> DRServerList = new Ite2List<AbstractProtocol>();
        private static MainTaskAsync tpController = null;

        private MainTaskAsync(AbstractStateObject sto)
        {
            Directory.SetCurrentDirectory(ConfigurationManager.AppSettings["FmsWorkPath"] ?? AppDomain.CurrentDomain.BaseDirectory);
            log = LogSingleton.InitLog((ConfigurationManager.AppSettings["LogFileBasePath"] ?? "log") + "\\DRServer", ".ctor");
        }

        public static MainTaskAsync Init(AbstractStateObject sto)
        {
            if (tpController == null) tpController = new MainTaskAsync(sto);
            return tpController;
        }

        public AbstractProtocol Allocate(IPAddress listenIp, int lport, string smscName)
        {
            SMSCServer svr = TeleProvider.SmscList[smscName];
            if(DRServerList.Count(p=>p.ServerName == smscName) > 0) return DRServerList.First(p=>p.ServerName == smscName);
            else
            {
                var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                AbstractStateObject.ListenIpMpush = listenIp;
                AbstractProtocol dr;
                dr = new HttpNasListener() { workerFactory = NasListenerWorker.GetProtocolWorker };

                AbstractStateObject dr_sto = dr.JSto;
                dr_sto.ConfigListeningSocket(listener, listenIp, lport);
                var dr_job = new Task<bool>(TwmDrListening, dr_sto);
                dr_job.Start();
                
                DRServerList.Add(dr);
                dr_sto.log(dr_sto.ipInfoExt, "Allocate");
                return dr;
            }
        }

        public static bool TwmDrListening(object stoObj)
        {
            AbstractStateObject ssto = (AbstractStateObject)stoObj;
            if (TcpHelper.Listening(ssto) == null)
            {
                ssto.log("Listening is failed.", "TwmDrListening");
                if (ssto.WorkSocket != null) ssto.WorkSocket.Dispose();
                ssto.logger.Stop(false);
                return false;
            }

            return true;
        }
    }
}
