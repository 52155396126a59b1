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

       private static List<BipRespUrl> bipUrlIlst = new List<BipRespUrl>(1000);
        private static DateTime bipJobTime = DateTime.Now.AddHours(-2);
        private static DateTime respUrlFileTime = new DateTime();
        private static string respUrlFileName = string.Empty;
        private static bool firstChkBip = false;
        private static readonly object locker = new object();

        private static IList<BipRespUrl> BipUrlILst
        {
            get
            {
                if (string.IsNullOrEmpty(respUrlFileName))
                {
                    respUrlFileName = ConfigurationManager.AppSettings["TeleProviders"];
                    FileInfo fife = new FileInfo(respUrlFileName);
                    respUrlFileTime = fife.LastWriteTime;
                    bipJobTime = respUrlFileTime.AddHours(-2);
                    firstChkBip = true;
                }
                
                if(AbstractFmsController.NeedReset(ref bipJobTime))
                {
                    lock (locker)
                    {            
                        FileInfo fife = new FileInfo(respUrlFileName);
                        if (fife.LastWriteTime != respUrlFileTime || firstChkBip)
                        {
                            firstChkBip = false;
                            try
                            {
                                String urlfile = File.ReadAllText(respUrlFileName);
                                XmlDocument urlconfig = new XmlDocument();
                                urlconfig.XmlResolver = null;
                                urlconfig.LoadXml(urlfile);
                                bipUrlIlst.Clear();

                                XmlNode urlRoot = urlconfig.FirstChild.NextSibling;
                                XmlNodeList telepFlowNL = urlRoot.SelectNodes("./TProvider[@TPName=\"BIP\"]");
                                foreach (XmlNode beginNode in telepFlowNL)
                                {
                                    foreach (XmlNode settingNode in beginNode.SelectNodes("Setting"))
                                    {
                                        bipUrlIlst.Add(new BipRespUrl() { RespUrl = settingNode.Attributes["PushDr"].Value, SrcAddress = settingNode.Attributes["SrcAddress"].Value });
                                    }
                                }

                                respUrlFileTime = fife.LastWriteTime;
                            }
                            catch(Exception ex){}
                        }
                    }
                }
                else
                {
                    lock (locker)
                    {
                    }
                }
                return bipUrlIlst;
            }
        }

        public static string GetPushDr(string srcAddr)
        {
            string urlret = string.Empty;
            try
            {
                object objret = BipUrlILst.Where(p => p.SrcAddress == srcAddr).FirstOrDefault();
                if (objret != null)
                    urlret = ((BipRespUrl)objret).RespUrl;
            }
            catch (Exception ex)
            {
                Ite2EventLog.WriteError("GetBipRespUrl.cs\r\n" + ex, 4701);
            }
            return urlret;
        }

        static public int testTP = 0;
        
        public static Dictionary<string, string> GetTPFromEF(AbstractStateObject sto, string dst_adr, string srcAddr, int queryCnt)
        {
            return new Dictionary<string, string>() { { "TpName", "Simulation" }, { "Account", "User" }, { "AParty", "0900000000" }, { "DrUrl", "CalneRex" }, { "SrcAddress", "1F, No.1, Example Rd." }, { "IsForwarding", "N" } };
        }
    }

    class BipRespUrl
    {
        public string SrcAddress;
        public string RespUrl;
    }
}
