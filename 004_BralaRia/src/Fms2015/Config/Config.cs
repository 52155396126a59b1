/*
 * Exposes a configuration section named FMS2015 as a process-wide singleton that is created
 * lazily. On first access, Instance sets the working directory, starts the static log and opens
 * the configuration file belonging to this assembly. It then uses the stored section, or adds a
 * fresh section and saves the file if reading fails. The singleton keeps the Configuration object
 * so Save can write changes back. Ite2XmlSetting stores only an encrypted password and converts it
 * through SecureStr on every get and set.
 */
using System;
using System.Configuration;
using System.Security;
using System.IO;
using CalraTor;

namespace Fms2015.Config
{
    public class Config : ConfigurationSection
    {
        /// <summary>
        /// Guards the first creation of the singleton, and _log and _instance are assigned only
        /// inside this lock.
        /// </summary>
        private static readonly object _lock = new object();
        private static LogSingleton _log;
        private const string EXENAME = "FMS2015";
        private static Config _instance = null;
        private Configuration _configuration;

        public static Config Instance
        {
            get
            {
                // The outer check skips locking once the instance exists, and the inner one stops
                // a thread that waited on the lock from building a second section.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            string assemblyLocation =
                                typeof(Config).Assembly.Location;

                            // The working directory changes before the log starts, so a relative
                            // log base path such as the default "log" resolves under FmsWorkPath
                            // or the base directory.
                            Directory.SetCurrentDirectory(ConfigurationManager.AppSettings["FmsWorkPath"] ?? AppDomain.CurrentDomain.BaseDirectory);
                            string logpath = ConfigurationManager.AppSettings["LogFileName"] ?? "FmsService";
                            // With no settings the log path is log\FmsService, and an empty
                            // LogFileName also falls back to FmsService.
                            _log = LogSingleton.InitLog(
                                    (ConfigurationManager.AppSettings["LogFileBasePath"] ?? "log") + "\\" + (string.IsNullOrEmpty(logpath) ? "FmsService" : logpath), "Instance");
                            _log.Log("Assembly.Location: " + assemblyLocation + ", AppDomain.CurrentDomain.BaseDirectory: " + Directory.GetCurrentDirectory());
                            Ite2EventLog.WriteWarning("Assembly.Location: " + assemblyLocation + ", AppDomain.CurrentDomain.BaseDirectory: " + Directory.GetCurrentDirectory());
                            var config = ConfigurationManager.OpenExeConfiguration(assemblyLocation);
                            try
                            {
                                var section = (Config)config.Sections[EXENAME];
                                // A missing section comes back as null, so this assignment throws
                                // and control falls to the catch, which creates the section.
                                section._configuration = config;
                                _instance = section;

                                Ite2EventLog.WriteWarning("cofiguration done!");

                            }
                            catch
                            {
                                var section = new Config();
                                config.Sections.Add(EXENAME, section);
                               
                                // Full mode writes every property, so the new section appears in
                                // the file with its default values.
                                config.Save(ConfigurationSaveMode.Full);
                                section._configuration = config;
                                _instance = section;
                                Ite2EventLog.WriteWarning("configuartion created");
                            }
                        }
                    }
                }
                return _instance;
                
            }
        }

        public Config()
        {
        }

        public void Save()
        {
            // Writes the Configuration that Instance opened, and failures are logged and then
            // rethrown to the caller.
            try
            {
                _configuration.Save(ConfigurationSaveMode.Full);
            }
            catch (Exception e)
            {
                _log.LogErrLines("failed saving configuration\r\n" + e);
                throw;
            }
        }

        [ConfigurationPropertyAttribute("ite2xmlsetting")]
        public Ite2XmlSetting Ite2XmlSetting
        {
            get { return ((Ite2XmlSetting)(base["ite2xmlsetting"])); }
            set { base["ite2xmlsetting"] = value; }
        }

        [ConfigurationPropertyAttribute("stratus")]
        public int Stratus
        {
            get { return ((int)base["stratus"]); }
            set { base["stratus"] = value; }
        }
    }
    public class Ite2XmlSetting : ConfigurationElement
    {
        public Ite2XmlSetting()
        {
        }

        public Ite2XmlSetting(string path)
        {
            this.Path = path;
        }



        [ConfigurationPropertyAttribute("path", IsRequired = true)]
        public string Path
        {
            get { return ((string)(base["path"])); }
            set { base["path"] = value; }
        }
        [ConfigurationPropertyAttribute("username", IsRequired = false)]
        public string UserName
        {
            get { return ((string)(base["username"])); }
            set { base["username"] = value; }
        }
        [ConfigurationPropertyAttribute("password", IsRequired = false)]
        private string EncryptedPassword
        {
            get
            {
                return ((string)(base["password"]));
            }
            set
            {
                base["password"] = value;
            }
        }

        public SecureString Password
        {
            get
            {
                // Decryption runs on every read, and only the encrypted text is kept under the
                // "password" attribute.
                return SecureStr.DecryptString(EncryptedPassword);
            }
            set
            {
                EncryptedPassword = SecureStr.EncryptString(value);
            }
        }
    }
}
