/*
 * Base for transformers that stamp generated identifiers onto message data. Three static counters
 * are shared by all instances: a long-SMS reference code and two sequence ids. The sequence ids
 * are 12-digit zero-padded and suffixed with the last address byte and the last two port digits,
 * both set by SetUpIdentity. Each write takes the instance lock and then that counter's static
 * lock, so values stay unique across instances in the process.
 */
using System;
using System.Net;


namespace CalraTor
{
    public abstract class AbstractEFTransformer : IEFTransformer
    {
        public static bool SqlConnectionEstablished { get { return sqlConnected; } }

        public object Locker = new object();

        protected static Random TRZ;

        /// <summary>
        /// These suffixes are used until SetUpIdentity is called.
        /// </summary>
        private string ipId = "-999";
        private string portId = "-99";

        private AbstractProtocol jProtocol;
        public virtual AbstractProtocol JProtocol { get { return jProtocol; } }
        /// <summary>
        /// TRZ.Next(maxV) gives 0 to maxV-1, so the result runs from 1 to maxV, e.g. maxV 6 yields
        /// "1" to "6".
        /// </summary>
        public static string randomizer(int maxV) { return (TRZ.Next(maxV) + 1).ToString(); }

        private static bool sqlConnected = false;
        public static bool ConnectionEstablished = false;

        // Add ip/port to the end of incremental id
        private static int ite2MpushId = 0;
        private static int ite2MsgId = 0;
        /// <summary>
        /// The counter starts at 71, and as a ushort it wraps past 65535 in an unchecked context.
        /// </summary>
        private static ushort longSmsSeq = 71;

        //2014/1/16 將其改為static object，確保記錄全域唯一值
        private static object lockerIte2MpushId = new object();
        private static object lockerIte2MsgId = new object();
        private static object lockerLongSmsSeq = new object();
        private object outterLock = new object();

        public AbstractEFTransformer(AbstractProtocol prtl)
            : base()
        {
            jProtocol = prtl;
        }

        public virtual void SetUpIdentity(IPAddress ip, int port)
        {
            portId = port.ToString();
            // Only the last two digits are kept, e.g. port 8080 becomes "80" and then "-80"; port
            // 5 stays "5" and becomes "-5".
            if (portId.Length > 2)
                portId = portId.Substring(portId.Length - 2, 2);
            portId = "-" + portId;
            if (ip != null)
                ipId = "-" + ip.GetAddressBytes()[3].ToString();
        }

        public virtual void WriteLongSmsSeqToModel(SendToSmscSet data)
        {
            // outterLock is per instance; the static lock inside increaseLongSmsSeq is what orders
            // callers across instances.
            lock (outterLock)
            {
                increaseLongSmsSeq(data);
            }
        }
        public virtual void WriteIte2MpushIdToModel(MpushReceivedSet data)
        {
            lock (outterLock)
            {
                increaseIte2MpushId(data, ipId, portId, 1);
            }
        }
        public virtual void WriteIte2MsgIdToModel(SendToSmscSet data)
        {
            lock (outterLock)
            {
                increaseIte2MsgId(data, ipId, portId);
            }
        }

        private static void increaseLongSmsSeq(SendToSmscSet data)
        {
            string _idstr = string.Empty;
            lock (lockerLongSmsSeq)
            {
                // The current value is handed out before incrementing, so the first message gets
                // 71.
                data.LongSmsRefCode = longSmsSeq;
                longSmsSeq++;
            }
        }

        private static void increaseIte2MpushId(MpushReceivedSet data, string ipId, string portId, int seq = 1)
        {            
            string _idstr = string.Empty;
            lock (lockerIte2MpushId)
            {
                _idstr = ite2MpushId.ToString().PadLeft(12, '0');
                ite2MpushId++;
                // Example: counter 5, seq 1, suffixes "-12" and "-80" give "0000000000051-12-80";
                // PadLeft never truncates, so values past 12 digits grow longer.
                data.ite2MpushId = _idstr + seq + ipId + portId;
            }
        }

        private static void increaseIte2MsgId(SendToSmscSet data, string ipId, string portId)
        {
            string _idstr = string.Empty;
            lock (lockerIte2MsgId)
            {
                _idstr = ite2MsgId.ToString().PadLeft(12, '0');
                ite2MsgId++;
                // Same layout without the seq digit, e.g. "000000000005-12-80".
                data.ite2MsgId = _idstr + ipId + portId;
            }
        }
    }
}
