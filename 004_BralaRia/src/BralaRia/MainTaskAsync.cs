/*
 * Creates one controller per process that sets the working directory and log, then opens HTTP
 * listeners on demand. Allocate returns an already registered listener whose ServerName matches
 * the requested name, or builds a new HttpNasListener, binds its state object's socket, starts a
 * task running TwmDrListening and registers it. TwmDrListening runs TcpHelper.Listening and, when
 * that returns null, disposes the socket and stops the logger.
 */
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
        public delegate void ShowOnConsole(string msg);
        public static CancellationTokenSource stateCancelObj = new CancellationTokenSource();
        private static Ite2List<AbstractProtocol> DRServerList = new Ite2List<AbstractProtocol>();
        private static MainTaskAsync tpController = null;

        private MainTaskAsync(AbstractStateObject sto)
        {
            // Relative paths, including the default log folder, resolve against FmsWorkPath, or
            // against the application base directory when that setting is missing.
            Directory.SetCurrentDirectory(ConfigurationManager.AppSettings["FmsWorkPath"] ?? AppDomain.CurrentDomain.BaseDirectory);
            log = LogSingleton.InitLog((ConfigurationManager.AppSettings["LogFileBasePath"] ?? "log") + "\\DRServer", ".ctor");
        }

        public static MainTaskAsync Init(AbstractStateObject sto)
        {
            // The first call builds the controller; each later call returns that same instance.
            if (tpController == null) tpController = new MainTaskAsync(sto);
            return tpController;
        }

        public AbstractProtocol Allocate(IPAddress listenIp, int listenPort, string smscName)
        {
            SMSCServer svr = TeleProvider.SmscList[smscName];
            if(DRServerList.Count(p=>p.ServerName == smscName) > 0) return DRServerList.First(p=>p.ServerName == smscName);
            else
            {
                var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // ListenIpMpush is static, so this sets it for every state object, not just this
                // listener.
                AbstractStateObject.ListenIpMpush = listenIp;
                AbstractProtocol dr = new HttpNasListener() { workerFactory = NasListenerWorker.GetProtocolWorker };

                AbstractStateObject drSto = dr.JSto;
                drSto.ConfigListeningSocket(listener, listenIp, listenPort);
                // The task receives drSto as its state argument and is started before the listener
                // is added to DRServerList.
                var drJob = new Task<bool>(TwmDrListening, drSto);
                drJob.Start();
                
                DRServerList.Add(dr);
                drSto.log(drSto.ipInfoExt, "Allocate");
                return dr;
            }
        }

        public static bool TwmDrListening(object stoObj)
        {
            AbstractStateObject sto = (AbstractStateObject)stoObj;
            if (TcpHelper.Listening(sto) == null)
            {
                sto.log("Listening is failed.", "TwmDrListening");
                if (sto.WorkSocket != null) sto.WorkSocket.Dispose();
                sto.logger.Stop(false);
                return false;
            }

            return true;
        }
    }
}
