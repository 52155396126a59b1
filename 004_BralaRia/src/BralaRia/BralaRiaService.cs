using System;
using System.IO;
using System.ServiceProcess;

namespace BralaRia
{
    /// <summary>The NAS listener service: it starts and stops Program.</summary>
    public class BralaRiaService : ServiceBase
    {
        public BralaRiaService()
        {
            ServiceName = "BralaRia";
        }

        protected override void OnStart(string[] args)
        {
            // A Windows service starts with the system directory as its current directory. The
            // config file is opened relative to the current directory, so this must come before
            // Program.Start.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Program.Start();
        }

        protected override void OnStop()
        {
            Program.Stop();
        }

        static void Main()
        {
            ServiceBase.Run(new BralaRiaService());
        }
    }
}
