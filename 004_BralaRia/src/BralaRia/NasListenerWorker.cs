/*
 * Handles HTTP requests that carry an XML SMS submission in a form field and answers them with a
 * chunked XML result. GetProtocolWorker gives each HttpNasListener one reused worker and fresh
 * request and response packets. CreateEFWithDatagram parses the request, logs it and records an
 * MpushReceivedSet on the protocol; BuildTargetSendToSmsc later copies its time and mpush id into
 * the outgoing SendToSmscSet, and ResponseToClient sends the reply with a new message id.
 * TcpSendResult signals the state object's SendDone event once sending finishes.
 */
using CalraTor;
using System;
using System.Text;
using System.Xml;

namespace BralaRia
{
    public class NasListenerWorker : IIte2Worker
    {
        public static int NasListenerService = 8002;
        public static string NasListenerIp = "192.168.0.68";

        public static IIte2Worker GetProtocolWorker(AbstractProtocol obj)
        {
            IIte2Worker worker;
            HttpNasListener listener = (HttpNasListener)obj;
            if (listener.worker != null) worker = listener.worker;
            else
            {
                worker = new NasListenerWorker();
                listener.worker = worker;
            }

            // New packets are set on every call so each request is parsed into its own objects,
            // even though the worker is reused.
            obj.JDatagram.ReceivedDatagram = new RequestPacket();
            obj.JDatagram.SendingDatagram = new ResponsePacket();
            return worker;
        }

        public object TagObject
        {
            get;
            set;
        }

        public Encoding Language
        {
            get
            {
                return Encoding.UTF8;
            }

            set
            {
            }
        }

        public int FindContentLength(AbstractProtocol prtl)
        {
            return 0;
        }

        public bool TcpPacketPrematured(AbstractProtocol obj)
        {
            throw new NotImplementedException();
        }

        public bool TcpSendResult(AbstractProtocol prtl)
        {            
            prtl.JSto.SendDone.Set();
            return true;
        }

        public AbstractPayloadMorphology CreateEFWithDatagram(AbstractProtocol jptl, byte[] datagram)
        {
            RequestPacket pkt = (RequestPacket)jptl.JDatagram.ReceivedDatagram;
            pkt.Array = datagram;

            bool isLog = AbstractStateObject.VerboseLog;

            string body = pkt.Body.Trim();
            // Splits on the first '=' only, so any '=' inside the XML stays in the second part;
            // e.g. 'req=<?xml version="1.0"?>...' gives 'req' and the whole XML. A body without
            // '=' yields one element and pair[1] throws.
            string[] pair = body.Split(new string[] { "=" }, 2, StringSplitOptions.RemoveEmptyEntries);
            string xmlText = pair[1];
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, LoadXml fetches no external DTDs or entities.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlText);
            // Takes the node after the first child, which is the request element only when the
            // document starts with an XML declaration.
            XmlNode smsReqNode = xmlDoc.FirstChild.NextSibling;                        
            string smsBody = smsReqNode.SelectSingleNode("SmsBody").InnerText;            
            // SmsBody is URL-decoded, then Base64-decoded, then read as UTF-8; e.g. 'SGk%3D'
            // becomes 'SGk=', then bytes 48 69, then 'Hi'.
            smsBody = Encoding.UTF8.GetString(Convert.FromBase64String(System.Net.WebUtility.UrlDecode(smsBody)));
            
            XmlNode servedPktIdNode = smsReqNode.SelectSingleNode("ServedPktId");            
            if (servedPktIdNode != null)
            {
                jptl.JSto.log(isLog ? pkt.ToString() : "pkt size: " + pkt.ToString().Length + " ServerdPktId: " + servedPktIdNode.InnerText, "CreateEFWithDatagram");
            }
            else
            {
                jptl.JSto.log(isLog ? pkt.ToString() : "pkt size: " + pkt.ToString().Length, "CreateEFWithDatagram");
            }

            jptl.MpushReceivedData = new MpushReceivedSet()
            {
                AcceptAt = DateTime.Now,
                CommandCode = 0,
                destCount = 1,
                msgCount = 1,
                Encoding = "LORSATIA",
            };

            // BuildTargetSendToSmsc reads AcceptAt and ite2MpushId from this object, so it relies
            // on this step for the current request.
            jptl.JEFTransformer.WriteIte2MpushIdToModel(jptl.MpushReceivedData);

            return pkt;
        }

        public AbstractPayloadMorphology UpdateEFWithDatagram(AbstractProtocol obj, byte[] datagram)
        {
            throw new NotImplementedException();
        }

        public bool EnsureBuffer(AbstractProtocol me)
        {
            return true;
        }

        public bool ResponseToClient(AbstractProtocol me, AbstractProtocol originator, SendToSmscSet sc2) // send response
        {
            SendToSmscSet sc = new SendToSmscSet();
            // This set exists only to receive ite2MsgId for the MessageId element.
            me.JEFTransformer.WriteIte2MsgIdToModel(sc);

            string resString = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<SubmitRes>" + 
                "<ResultCode>00000</ResultCode>" + 
                "<ResultText>Request successfully processed.</ResultText>" + 
                "<MessageId>" + sc.ite2MsgId + "</MessageId>" + 
                "</SubmitRes>";

            // The chunk size must count UTF-8 bytes, not characters.
            int sizeInBytes = Encoding.UTF8.GetByteCount(resString);

            var res = "HTTP/1.1 200 OK\r\n" +
                "Content-Type: text/html;charset=ISO-8859-1\r\n" +
                "Transfer-Encoding: chunked\r\n" +
                "Date: " + DateTime.Now.ToString("R") + "\r\n" +
                "Server: Ite2Nas Server\r\n" +
                "\r\n" +
                ToChunkLength(sizeInBytes) + "\r\n" +
                resString + "\r\n" +
                "0\r\n" +
                "\r\n";

            bool isLog = AbstractStateObject.VerboseLog;
            me.JSto.logLines(isLog ? res : "Chunked Length: " + res.Length, "ResponseToClient");
            byte[] sendData = Encoding.UTF8.GetBytes(res);
            return me.AsyncSend(sendData) != null;
        }

        /// <summary>
        /// Builds lowercase hex by taking v mod 16 as the next digit from the right; e.g. 200 gives
        /// 8, then 12 gives c, so "c8". Zero or a negative value returns an empty string.
        /// </summary>
        private string ToChunkLength(int v)
        {
            string ret = string.Empty;
            while(v>0)
            {
                ret = "0123456789abcdef".Substring(v % 16, 1) + ret;
                v /= 16;
            }
            return ret;
        }

        public bool RequestFromClient(AbstractProtocol me, AbstractProtocol originator)
        {
            me.JSto.logError("Not implemented.", "RequestFromClient");
            throw new NotImplementedException();
        }

        public SendToSmscSet BuildTargetSendToSmsc(AbstractProtocol me, int sendCnt, int drCtrlFlag)
        {            
            SendToSmscSet sc = GsmBuildData.BuildSendToSmscData(me, null);
            
            // With sendCnt 1 the countdown is 10; each further send lowers it by one.
            sc.LifeCountdown = 11 - sendCnt;
            sc.DRCtrlFlag = (short)drCtrlFlag;
            sc.DRStatus = "Request successfully processed.";

            sc.DestAddress = "000";    
            me.MpushReceivedData.AutoForwarding = false;

            sc.Ite2AcceptedTime = me.MpushReceivedData.AcceptAt;
            sc.ite2MpushId = me.MpushReceivedData.ite2MpushId;
            sc.LongSmsRefCode = 0;
            sc.MsgCount = 1;
            sc.MsgSeq = 1;
            sc.SenderUrl = me.JSto.RemoteIp + ":" + me.JSto.RemotePort;
            
            return sc;
        }
    }
}
