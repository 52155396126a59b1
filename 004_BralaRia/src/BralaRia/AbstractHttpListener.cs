/*
 * Handles an HTTP exchange on one connection and passes the work to an IIte2Worker. Requests go
 * out through RequestFromClient and replies come back through ResponseToClient, while pendingJobs,
 * guarded by locker, counts the requests still waiting. When a packet or chunk finishes,
 * HttpPacketCompleted or HttpChunkedDataCompleted gives the received payload to
 * CreateEFWithDatagram or UpdateEFWithDatagram, chosen by FromServer. On failure,
 * HttpPacketCompleted instead writes an error code and status into the active SendToSmscSet, then
 * sends that set back. GsmBuildData adds static helpers that check a destination number and build
 * the SendToSmscSet reply, either from account data or with N/A values.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using CalraTor;

namespace BralaRia
{
    public abstract class AbstractHttpListener : AbstractHttp
    {
        /// <summary>
        /// Must be assigned before any request, response or payload call reaches it, because none
        /// of the constructors here set it.
        /// </summary>
        public IIte2Worker worker;
        public const string MYTPID = "NAS";

        /// <summary>
        /// Every constructor calls this to build the state object, datagram factory and
        /// transformer, each bound to this listener; usePool is passed only to MpushSto.
        /// </summary>
        protected virtual void basicSetup(bool usePool = false)
        {
            jSto = new MpushSto(this, usePool);
            jDatagram = new DatagramFactory(this);
            jEFTransformer = new EFTransformer(this);
        }
        protected AbstractStateObject jSto;
        protected AbstractDatagram jDatagram;
        protected AbstractEFTransformer jEFTransformer;

        public abstract AbstractPayloadMorphology CreateEFWithDatagram(byte[] datagram);
        public abstract AbstractPayloadMorphology UpdateEFWithDatagram(byte[] datagram);
        /// <summary>
        /// Counts requests handed to the worker and not yet answered. RequestFromClient raises it;
        /// ResponseToClient lowers it, and so does HttpPacketCompleted on the server side. Every
        /// change happens under locker, and each decrement is guarded so the count stays at zero or
        /// above.
        /// </summary>
        protected int pendingJobs = 0;
        /// <summary>
        /// Counts chunks passed on since the last completed packet; HttpPacketCompleted resets it
        /// to zero and HttpChunkedDataCompleted adds one per chunk.
        /// </summary>
        protected int handledChunk = 0;

        #region constructor
        public AbstractHttpListener()
            : base(MYTPID)
        {
            basicSetup();
        }

        public AbstractHttpListener(AbstractProtocol parent)
            : base(MYTPID, parent)
        {
            basicSetup();
        }

        public AbstractHttpListener(AbstractProtocol parent, bool usePool)
            : base(MYTPID, parent)
        {
            basicSetup(usePool);
        }
        #endregion constructor

        /// <summary>
        /// There is no logon handshake: any received data is accepted, and BuildLogonDatagram
        /// supplies nothing to send.
        /// </summary>
        public override bool Logon(byte[] receivedData)
        {
            return true;
        }

        public override AbstractPayloadMorphology BuildLogonDatagram
        {
            get { return null; }
        }

        public override bool RequestFromClient(AbstractProtocol originator)
        {
            lock (locker)
            {
                pendingJobs++;
            }

            return worker.RequestFromClient(this, originator);
        }

        public override bool ResponseToClient(AbstractProtocol originator, SendToSmscSet sc)
        {
            lock (locker)
            {
                // The guard keeps the count from going below zero when responses outnumber counted
                // requests.
                if (pendingJobs > 0) pendingJobs--;
            }

            return worker.ResponseToClient(this, originator, sc);
        }

        /// <summary>
        /// When no more data arrives but requests are still pending, this forces the
        /// packet-completed state and runs PacketCompleted so that an answer still goes back. It
        /// returns false in every case.
        /// </summary>
        public override bool ReceiveNone(int disposeCode)
        {
            base.ReceiveNone(disposeCode);
            bool needToWork = false;
            lock (locker)
            {
                if (pendingJobs > 0)
                    needToWork = true;
            }
            if (needToWork)
            {
                if (AbstractStateObject.VerboseLog)
                    JSto.logWarning("!!Pending work canceled!!");
                HttpState = EnumHttpState.hsPacketCompleted;
                this.PacketCompleted();
            }
            return false;
        }

        public override bool HttpSendResult()
        {
            // Signals SendDone on the state object, releasing whatever waits for the send to
            // finish, and returns the result of Set.
            return JSto.SendDone.Set();
        }

        public override AbstractStateObject JSto
        {
            get { return jSto; }
        }
        public override AbstractDatagram JDatagram
        {
            get { return jDatagram; }
        }

        public override AbstractEFTransformer JEFTransformer
        {
            get { return jEFTransformer; }
        }

        /// <summary>
        /// Ends one HTTP packet. A socket error of 0 or ConnectionReset counts as a normal end, and
        /// in the read-done states the payload goes to the transformer. Other states, except
        /// hsChunkedDataSended, write an error into ActiveSendToSmscSet, and so do real socket
        /// errors. Without an ActiveSendToSmscSet there is nothing to answer with, so the method
        /// returns false, or rethrows if an exception was caught.
        /// </summary>
        public override bool HttpPacketCompleted()
        {
            bool status;
            try
            {
                lock (locker)
                {
                    // Only the server side lowers its count here; the client side is lowered when
                    // its own ResponseToClient runs at the end.
                    if (FromServer && pendingJobs > 0) pendingJobs--;
                }
                if (JSto.SocketError == 0 || JSto.SocketError == (int)SocketError.ConnectionReset)
                {
                    if (HttpState == EnumHttpState.hsFirstReadedDone ||
                        HttpState == EnumHttpState.hsSecondReadedDone ||
                        HttpState == EnumHttpState.hsChunkedDataCompleted ||
                        HttpState == EnumHttpState.hsReceivedTypeP0)
                    {
                        // A finished read with no payload returns true at once, so no reply is
                        // sent for it.
                        if (JDatagram.Payload == null) return true;
                        handledChunk = 0;
                        if (FromServer)
                        {
                            UpdateEFWithDatagram(JDatagram.Payload);
                        }
                        else
                            CreateEFWithDatagram(JDatagram.Payload);
                    }
                    else if (HttpState != EnumHttpState.hsChunkedDataSended)
                    {
                        // hsPacketCompleted is rewritten as hsChunkedDataCompleted before the
                        // error is reported. hsChunkedDataSended never enters this branch and goes
                        // straight to the reply.
                        if (HttpState == EnumHttpState.hsPacketCompleted)
                            HttpState = EnumHttpState.hsChunkedDataCompleted;

                        if (ActiveSendToSmscSet==null)
                        {
                            if (pendingJobs > 0)
                                JSto.logError("Can't send response to client.!!!!!!!");
                            return false;
                        }
                        // Zero bytes read means the peer closed the connection; otherwise the
                        // socket error number goes into the status text.
                        if (BytesRead == 0)
                        {
                            String socketErrStr = "Client exits!!!!!";
                            if (FromServer)
                                socketErrStr = "Server exits!!!!!";
                            JSto.logError(socketErrStr);
                            ActiveSendToSmscSet.SmscCode = 20053;
                            ActiveSendToSmscSet.DRStatus = socketErrStr;
                        }
                        else
                        {
                            ActiveSendToSmscSet.SmscCode = 20053;
                            ActiveSendToSmscSet.DRStatus = "Socket Error: " + JSto.SocketError;
                            JSto.logError(ActiveSendToSmscSet.DRStatus);
                        }
                    }
                }
                else
                {
                    if (ActiveSendToSmscSet != null)
                    {
                        // For a real socket error, the code stored is 20053 when nothing was read,
                        // otherwise the socket error itself, and the status names which side
                        // failed.
                        if (BytesRead == 0)
                        {
                            ActiveSendToSmscSet.SmscCode = 20053;
                            ActiveSendToSmscSet.DRStatus = "No more data.";
                        }
                            
                        else
                        {
                            ActiveSendToSmscSet.SmscCode = JSto.SocketError;
                            if (FromServer)
                                ActiveSendToSmscSet.DRStatus = "Can't get data from NAS.";
                            else
                                ActiveSendToSmscSet.DRStatus = "Can't get data from Client.";
                        }
                    }
                    JSto.logError("SocketError: " + JSto.SocketError +
                                  "\r\nHttpStatus: " + HttpState);
                    if (ActiveSendToSmscSet == null)
                        return false;
                }
            }
            catch (Exception ex)
            {
                JSto.logError(ex);
                // Without a set to carry the error, the exception is rethrown; with one, the error
                // is recorded and the reply below is still sent.
                if (ActiveSendToSmscSet == null) throw;
                ActiveSendToSmscSet.SmscCode = 20053;
                ActiveSendToSmscSet.DRStatus = "Can not get next process.";
            }
            // The client side answers through its own ResponseToClient, which also lowers
            // pendingJobs; the server side hands the set to its parent protocol.
            status = true;

            //send receipt to server or client.
            if (FromServer)
                status = this.ParentProtocol.ResponseToClient(this, ActiveSendToSmscSet);
            else
                status = ResponseToClient(this, ActiveSendToSmscSet);

            if (!status) JSto.logError("worker.ResponseToClient failed.");
            return status;
        }

        /// <summary>
        /// Handles one chunk of a chunked body the way a completed packet is handled, but sends no
        /// reply and counts the chunk in handledChunk.
        /// </summary>
        public override bool HttpChunkedDataCompleted()
        {
            if (FromServer)
                UpdateEFWithDatagram(JDatagram.Payload);
            else
                CreateEFWithDatagram(JDatagram.Payload);
            handledChunk++;
            return true;
        }
    }

    /// <summary>
    /// A concrete AbstractStateObject with no members of its own, created by basicSetup.
    /// </summary>
    public class MpushSto : AbstractStateObject
    {
        public MpushSto(AbstractProtocol ptrl, bool usePool)
            : base(ptrl, usePool)
        {
        }
    }

    public static class GsmBuildData
    {
        /// <summary>
        /// Returns true only when the number starts with 09, + or 8869 and every character after
        /// that prefix is a digit; the string is not changed. Example: 0912345678 gives true,
        /// 0912-345 gives false, and 0812345678 fails on its prefix. A bare + gives true because
        /// its loop has nothing to check. A null address throws.
        /// </summary>
        public static bool CellNoNormalize(String dstAddress)
        {
            bool valid = true;

            if (dstAddress.StartsWith("09"))
            {
                for (int i = 2; i < dstAddress.Length; i++)
                {
                    if (dstAddress[i] > '9' || dstAddress[i] < '0')
                    {
                        valid = false;
                        break;
                    }
                }
            }
            else if (dstAddress.StartsWith("+"))
            {
                for (int i = 1; i < dstAddress.Length; i++)
                {
                    if (dstAddress[i] > '9' || dstAddress[i] < '0')
                    {
                        valid = false;
                        break;
                    }
                }
            }
            else if (dstAddress.StartsWith("8869"))
            {
                for (int i = 4; i < dstAddress.Length; i++)
                {
                    if (dstAddress[i] > '9' || dstAddress[i] < '0')
                    {
                        valid = false;
                        break;
                    }
                }
            }
            else
                valid = false;
            return valid;
        }

        /// <summary>
        /// Both paths set the message id through the transformer, SendOutTime to now, DrCode to 0
        /// and LifeCountdown to 10. A null dictionary makes every text field N/A. Otherwise the
        /// fields come from the keys AParty, SrcAddress, DrUrl, Account and TpName, and a missing
        /// key throws KeyNotFoundException.
        /// </summary>
        public static SendToSmscSet BuildSendToSmscData(AbstractProtocol jProtocol,
                                                         Dictionary<string, string> accDic)
        {
            SendToSmscSet driverReply = new SendToSmscSet();
            if (accDic == null)
            {
                jProtocol.JEFTransformer.WriteIte2MsgIdToModel(driverReply);
                driverReply.AParty = "N/A";
                driverReply.SrcAddress = "N/A";
                driverReply.DrUrl = "N/A";
                driverReply.ServerTag = "N/A";
                driverReply.SendOutTime = DateTime.Now;
                driverReply.SMAccount = "N/A";
                driverReply.SmscId = "N/A";
                driverReply.DrCode = 0;
                driverReply.LifeCountdown = 10;
            }
            else
            {
                jProtocol.JEFTransformer.WriteIte2MsgIdToModel(driverReply);
                driverReply.AParty = accDic["AParty"];
                driverReply.SrcAddress = accDic["SrcAddress"];
                driverReply.DrUrl = accDic["DrUrl"];
                // When AParty is Failed, as it is from AccDicForCellNoError, the SmscList lookup
                // by TpName is skipped and ServerTag is left unset.
                if (driverReply.AParty != "Failed")
                    driverReply.ServerTag = TeleProvider.SmscList[accDic["TpName"]].ServerUrl;
                driverReply.SendOutTime = DateTime.Now;
                driverReply.SMAccount = accDic["Account"];
                driverReply.SmscId = accDic["TpName"];
                driverReply.DrCode = 0;
                driverReply.LifeCountdown = 10;
            }
            return driverReply;
        }

        /// <summary>
        /// Fills every key BuildSendToSmscData reads with Failed, so a rejected number still yields
        /// a complete reply; BuildSendToSmscData does not read IsForwarding.
        /// </summary>
        public static Dictionary<String, String> AccDicForCellNoError()
        {
            Dictionary<String, String> accDic = new Dictionary<string, string>() 
                    {   { "AParty", "Failed" },
                        { "SrcAddress","Failed" },
                        { "DrUrl","Failed" },
                        { "Account","Failed" },
                        { "TpName","Failed" },
                        {"IsForwarding","N/A"}
                    };
            return accDic;
        }
    }
}
