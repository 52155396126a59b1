using System;
using System.Configuration;
using System.Net;
using CalraTor;

namespace BralaRia
{
    /// <summary>
    /// The NAS listener: Start reads the settings and listens, through MainTaskAsync, on the address and port
    /// that NasListenerWorker names (set from NasListenerIp and NasListenerService in the config file).
    /// </summary>
    public class Fms2015Server : IDisposable
    {
        /// <summary>
        /// Guards both the lazy creation in Instance and the reset in Dispose, so a read after
        /// Dispose builds a fresh server.
        /// </summary>
        private static readonly object _lock = new object();
        private static Fms2015Server _instance = null;
        private AbstractProtocol listener;

        public static Fms2015Server Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new Fms2015Server();
                    return _instance;
                }
            }
        }

        private Fms2015Server() { }

        public void Start()
        {
            AbstractStateObject.ReadConfiguration();
            AbstractStateObject.StopService = false;
            // Missing keys keep the defaults in NasListenerWorker. A non-numeric port makes
            // Convert.ToInt32 throw, and an unparsable address makes IPAddress.Parse throw, before
            // anything listens.
            NasListenerWorker.NasListenerIp = ConfigurationManager.AppSettings["NasListenerIp"] ?? NasListenerWorker.NasListenerIp;
            NasListenerWorker.NasListenerService = Convert.ToInt32(ConfigurationManager.AppSettings["NasListenerService"] ?? NasListenerWorker.NasListenerService.ToString());
            listener = MainTaskAsync.Init(null).Allocate(IPAddress.Parse(NasListenerWorker.NasListenerIp), NasListenerWorker.NasListenerService, AbstractHttpListener.MYTPID);
        }

        public void Dispose()
        {
            // Start sets StopService back to false, so a disposed server can be started again
            // through Instance.
            AbstractStateObject.StopService = true;
            if (listener != null && listener.JSto.WorkSocket != null) listener.JSto.WorkSocket.Close();
            listener = null;
            lock (_lock) _instance = null;
        }
    }
}
