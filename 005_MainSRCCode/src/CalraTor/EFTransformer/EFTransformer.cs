/*
 * Looks up push delivery-report URLs by source address from an XML providers file named by the
 * TeleProviders app setting, caching the entries in a static list. The list getter resolves the
 * path on first use. After that, it rereads the file only when AbstractFmsController.NeedReset(ref
 * bipJobTime) returns true and either the file's last write time has changed or this is the first
 * check. GetPushDr queries the list under the same static lock used during reloads. GetTPFromEF
 * returns fixed values regardless of its arguments.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Configuration;
using System.IO;

namespace CalraTor
{
    public class EFTransformer : AbstractEFTransformer
    {
        public EFTransformer(AbstractProtocol protocol) : base(protocol)
        {
        }

       private static List<BipRespUrl> bipUrlList = new List<BipRespUrl>(1000);
        /// <summary>
        /// Overwritten on first access with the file's write time minus two hours.
        /// </summary>
        private static DateTime bipJobTime = DateTime.Now.AddHours(-2);
        private static DateTime respUrlFileTime = new DateTime();
        private static string respUrlFileName = string.Empty;
        private static bool firstChkBip = false;
        private static readonly object locker = new object();

        private static IList<BipRespUrl> BipUrlList
        {
            get
            {
                // Runs once, while the path is still empty; firstChkBip forces a load even though
                // the recorded time matches the file.
                if (string.IsNullOrEmpty(respUrlFileName))
                {
                    respUrlFileName = ConfigurationManager.AppSettings["TeleProviders"];
                    FileInfo fileInfo = new FileInfo(respUrlFileName);
                    respUrlFileTime = fileInfo.LastWriteTime;
                    bipJobTime = respUrlFileTime.AddHours(-2);
                    firstChkBip = true;
                }
                
                if(AbstractFmsController.NeedReset(ref bipJobTime))
                {
                    lock (locker)
                    {            
                        FileInfo fileInfo = new FileInfo(respUrlFileName);
                        // Reload when the write time differs from the one recorded after the last
                        // successful load, or on the first check.
                        if (fileInfo.LastWriteTime != respUrlFileTime || firstChkBip)
                        {
                            // Cleared before the try, so a failed first load is not repeated
                            // unless the file's write time later changes.
                            firstChkBip = false;
                            try
                            {
                                String urlfile = File.ReadAllText(respUrlFileName);
                                XmlDocument urlconfig = new XmlDocument();
                                // With no resolver, external entities and DTDs referenced by the
                                // file are not fetched.
                                urlconfig.XmlResolver = null;
                                urlconfig.LoadXml(urlfile);
                                // The list is emptied before parsing, so an exception midway
                                // leaves it partial or empty until a later successful reload.
                                bipUrlList.Clear();

                                // Assumes the first node is the XML declaration and the root
                                // element follows it; only TProvider children with TPName "BIP"
                                // are read.
                                XmlNode urlRoot = urlconfig.FirstChild.NextSibling;
                                XmlNodeList tpNodes = urlRoot.SelectNodes("./TProvider[@TPName=\"BIP\"]");
                                foreach (XmlNode beginNode in tpNodes)
                                {
                                    foreach (XmlNode settingNode in beginNode.SelectNodes("Setting"))
                                    {
                                        // One entry per Setting element; a missing PushDr or
                                        // SrcAddress attribute makes Value throw, which the catch
                                        // below logs, abandoning the rest of the reload.
                                        bipUrlList.Add(new BipRespUrl() { RespUrl = settingNode.Attributes["PushDr"].Value, SrcAddress = settingNode.Attributes["SrcAddress"].Value });
                                    }
                                }

                                // The new time is recorded only after every node was read, so a
                                // failed reload is retried when NeedReset next allows.
                                respUrlFileTime = fileInfo.LastWriteTime;
                            }
                            catch(Exception ex){ Ite2EventLog.WriteError("EFTransformer " + respUrlFileName + "\r\n" + ex, 4701); }
                        }
                    }
                }
                else
                {
                    // Taking and releasing the lock waits for a reload running on another thread
                    // to finish before the list is returned.
                    lock (locker)
                    {
                    }
                }
                return bipUrlList;
            }
        }

        public static string GetPushDr(string srcAddr)
        {
            string urlret = string.Empty;
            try
            {
                BipRespUrl found;
                // The getter also locks on locker, which is fine because Monitor locks are
                // reentrant; FirstOrDefault picks the first exact, case-sensitive match, or null
                // if none.
                lock (locker) found = BipUrlList.Where(p => p.SrcAddress == srcAddr).FirstOrDefault();
                if (found != null)
                    urlret = found.RespUrl;
            }
            catch (Exception ex)
            {
                // Any failure, including a config or file error inside the getter, results in an
                // empty string.
                Ite2EventLog.WriteError("GetBipRespUrl.cs\r\n" + ex, 4701);
            }
            return urlret;
        }

        static public int testTP = 0;
        
        public static Dictionary<string, string> GetTPFromEF(AbstractStateObject sto, string dstAddress, string srcAddr, int queryCnt)
        {
            // None of the parameters are used; every call gets a new dictionary with the same six
            // entries.
            return new Dictionary<string, string>() { { "TpName", "Simulation" }, { "Account", "User" }, { "AParty", "0900000000" }, { "DrUrl", "CalneRex" }, { "SrcAddress", "1F, No.1, Example Rd." }, { "IsForwarding", "N" } };
        }
    }

    /// <summary>
    /// The pair of attributes read from one Setting element.
    /// </summary>
    class BipRespUrl
    {
        public string SrcAddress;
        public string RespUrl;
    }
}
