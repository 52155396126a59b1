using System;
using System.Net;

namespace CalraTor
{
    /// <summary>
    /// One message to send to an SMSC (a target of AbstractFmsTarget), and its delivery result.
    /// </summary>
    public class SendToSmscSet
    {
        public string ite2MsgId { get; set; }
        public string ite2MpushId { get; set; }
        public string DestAddress { get; set; }
        public string AParty { get; set; }
        public string SrcAddress { get; set; }
        public string DrUrl { get; set; }
        public string ServerTag { get; set; }
        public string SMAccount { get; set; }
        public string SmscId { get; set; }
        public string SenderUrl { get; set; }
        public string DRStatus { get; set; }
        public int SmscCode { get; set; }
        public int DrCode { get; set; }
        public short DRCtrlFlag { get; set; }
        /// <summary>
        /// NasListenerWorker.BuildTargetSendToSmsc sets this to 11 - sendCnt.
        /// </summary>
        public int LifeCountdown { get; set; }
        /// <summary>
        /// ushort, so 0 to 65535. BuildTargetSendToSmsc sets 0 for a single-part message.
        /// </summary>
        public ushort LongSmsRefCode { get; set; }
        public int MsgCount { get; set; }
        /// <summary>
        /// Position of this part within MsgCount parts. Both are 1 for a single message.
        /// </summary>
        public int MsgSeq { get; set; }
        public DateTime SendOutTime { get; set; }
        public DateTime Ite2AcceptedTime { get; set; }
    }

    /// <summary>
    /// A request received from a client (mpush).
    /// </summary>
    public class MpushReceivedSet
    {
        public string ite2MpushId { get; set; }
        public DateTime AcceptAt { get; set; }
        public int CommandCode { get; set; }
        public int destCount { get; set; }
        public int msgCount { get; set; }
        public string Encoding { get; set; }
        public bool AutoForwarding { get; set; }
    }

    /// <summary>
    /// The SMSC servers known to this program, looked up by Name.
    /// </summary>
    public static class TeleProvider
    {
        /// <summary>
        /// A single static list shared by the whole process.
        /// </summary>
        public static Ite2List<SMSCServer> SmscList = new Ite2List<SMSCServer>();
    }

    public class SMSCServer
    {
        public string Name { get; set; }
        public string ServerUrl { get; set; }
        public IPAddress ServerIp { get; set; }
        public int ServerPort { get; set; }
        public bool UseBackup { get; set; }
        public DateTime UseBackupEndAt { get; set; }
        public string BackupUrl { get; set; }
        public IPAddress BackupIp { get; set; }
        public int BackupPort { get; set; }
        /// <summary>
        /// One list per server, created with the server.
        /// </summary>
        public Ite2List<SmscAccount> AccountList = new Ite2List<SmscAccount>();
    }

    public class SmscAccount
    {
        public string Name { get; set; }
        public SMSCServer SmscServer { get; set; }
    }

    /// <summary>A pool of sockets that state objects can reuse.</summary>
    public class JkyTcpPool
    {
        public string Name { get; set; }
    }

    public class ScktPoolItem
    {
        public JkyTcpPool Owner { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// False from construction and true once SetIdle runs. Nothing shown here sets it back.
        /// </summary>
        public bool IsIdle { get; private set; }

        public void SetIdle()
        {
            IsIdle = true;
        }
    }
}
