using System;
using System.IO;
using CalraTor;
using System.Xml;
using System.Xml.Serialization;
using System.Configuration;

namespace BralaRia.Config
{
    /// <summary>
    /// Process-wide settings built once from the XML file in the current directory. Besides the
    /// typed properties, it keeps the raw document that Save writes back.
    /// </summary>
    public class Ite2XmlConfig : FileIOConfig
    {
        const string NAME = "SolterBackup";
        private static readonly object _lock = new object();
        private static Ite2XmlConfig _instance = null;
        private XmlDocument _configuration;

        private static LogSingleton _slog = null;

        public static Ite2XmlConfig Instance
        {
            get
            {
                // The whole build runs under _lock, so concurrent first accesses create only one
                // instance.
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        Solter._log.LogWarning("create log singleton instance");
                        try
                        {
                            string currentPath = Directory.GetCurrentDirectory();
                            FileStream destXmlFs = File.Open(Path.Combine(currentPath, Solter.XMLCONFIGFILENAME),
                                 FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                            XmlSerializer deserializer = new XmlSerializer(typeof(FileIOConfig));
                            FileIOConfig savedConfig; try { savedConfig = (FileIOConfig)deserializer.Deserialize(destXmlFs); } finally { destXmlFs.Close(); }

                            var config = new Ite2XmlConfig()
                            {
                                UserName = savedConfig.UserName,
                                Password = savedConfig.Password,
                                TargetUnc = savedConfig.TargetUnc,
                                TargetPath = savedConfig.TargetPath,
                                DomainName = savedConfig.DomainName,
                                Period = savedConfig.Period,
                                MegaCheckMode = false,
                                NumberOfCopies = savedConfig.NumberOfCopies,
                                WatchedPaths = new WatchedPath[savedConfig.WatchedPaths.Length]
                            };

                            // Whenever TargetPath is set, the TargetUnc read from the file is
                            // replaced by TcpHelper.TransformToUnc of TargetPath.
                            if (!string.IsNullOrEmpty(config.TargetPath))
                            {
                                config.TargetUnc = TcpHelper.TransformToUnc(config.TargetPath);
                            }

                            // Converts the saved entries in place. CopyTo copies references, so
                            // config holds these same WatchedPath objects.
                            foreach (var watcher in savedConfig.WatchedPaths)
                            {
                                if (!string.IsNullOrEmpty(watcher.PathName)) watcher.PathName = TcpHelper.TransformToUnc(watcher.PathName);
                            }

                            savedConfig.WatchedPaths.CopyTo(config.WatchedPaths, 0);

                            // _configuration is loaded from disk as it stands. Save therefore
                            // writes back the file contents, not the converted or forced values
                            // set above.
                            _instance = config;
                            _instance._configuration = new XmlDocument();
                            destXmlFs = File.Open(Solter.XMLCONFIGFILENAME, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                            _instance._configuration.Load(destXmlFs);
                            destXmlFs.Close();

                        }
                        catch (Exception e)
                        {
                            // A failure while the file exists clears the instance and rethrows, so
                            // the next access tries again. Only a missing file produces defaults.
                            if (File.Exists(Solter.XMLCONFIGFILENAME)) { _instance = null; throw; }
                            // Defaults are one copy, WORKGROUP, a single empty non-recursive
                            // directory entry, and Period "any". A MegaCheckMode setting other
                            // than true or false makes Convert.ToBoolean throw FormatException.
                            _instance = new Ite2XmlConfig();
                            _instance.NumberOfCopies = 1;
                            Ite2EventLog.WriteMsg("Directories was created: " + AppDomain.CurrentDomain.BaseDirectory + Solter.XMLCONFIGFILENAME);
                            _instance.DomainName = "WORKGROUP";
                            _instance.WatchedPaths = new WatchedPath[1];
                            _instance.WatchedPaths[0] = new WatchedPath();
                            _instance.WatchedPaths[0].IsFile = false;
                            _instance.WatchedPaths[0].Recursive = false;
                            _instance.WatchedPaths[0].PathName = String.Empty;
                            _instance.Period = "any";
                            _instance.MegaCheckMode = Convert.ToBoolean( ( ConfigurationManager.AppSettings[ "MegaCheckMode" ] ?? "false" ).ToLower( ) );

                            // The root is named FileIOConfig so that the next start can read the
                            // file with the FileIOConfig serializer.
                            var serializer = new XmlSerializer(_instance.GetType(), new XmlRootAttribute("FileIOConfig"));

                            var destXmlFs = File.Create(Solter.XMLCONFIGFILENAME);
                            Ite2EventLog.WriteMsg("IOStram Created.");
                            serializer.Serialize(destXmlFs, _instance);
                            // Rewinds to reload the bytes just written, so Save has a document in
                            // the defaults case too.
                            destXmlFs.Position = 0;
                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.Load(destXmlFs);
                            _instance._configuration = xmlDoc;

                            destXmlFs.Close();
                        }
                    }
                }
                return _instance;
            }
        }

        private Ite2XmlConfig()
        {
        }

        /// <summary>
        /// Failures are logged and then rethrown to the caller.
        /// </summary>
        public void Save()
        {
            try
            {
                _configuration.Save(Solter.XMLCONFIGFILENAME);
            }
            catch (Exception e)
            {
                Solter._log.LogErrLines("failed saving configuration\r\n" + e);
                throw;
            }
        }
    }
}
