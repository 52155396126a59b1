using System;
using System.Text;
using CalraTor;

namespace BralaRia
{
    /// <summary>Where an HTTP exchange stands (AbstractHttp.HttpState).</summary>
    public enum EnumHttpState
    {
        hsWaiting,
        hsFirstReadedDone,
        hsSecondReadedDone,
        hsReceivedTypeP0,
        hsChunkedDataCompleted,
        hsChunkedDataSended,
        hsPacketCompleted
    }

    /// <summary>
    /// The HTTP side of AbstractProtocol: it gathers what each read brings into JDatagram's payload,
    /// reads the head and then the body by Content-Length (or its chunks), and calls PacketCompleted
    /// when the request is whole; then it reads on.
    /// </summary>
    public abstract class AbstractHttp : AbstractProtocol
    {
        private static readonly byte[] headEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
        private int reads = 0;

        public AbstractHttp(string tpid) : base(tpid) { }

        public AbstractHttp(string tpid, AbstractProtocol parent) : base(tpid, parent) { }

        /// <summary>true when the other side is a server (a response is read), false for a client's request.</summary>
        public abstract bool FromServer { get; }

        public abstract bool HttpSendResult();

        public abstract bool HttpPacketCompleted();

        public abstract bool HttpChunkedDataCompleted();

        public EnumHttpState HttpState { get; set; }

        public override bool PacketCompleted()
        {
            return HttpPacketCompleted();
        }

        public override bool SendResult(int bSend)
        {
            base.SendResult(bSend);
            return HttpSendResult();
        }

        public override bool ReceiveResult(int bRead)
        {
            base.ReceiveResult(bRead);
            if (bRead < 0)
            {
                PacketCompleted();
                return false;
            }

            reads++;
            JDatagram.ConcatPayload(JDatagram.Buffer, 0, bRead);
            EnumHttpState state = RequestState(JDatagram.Payload);
            if (state != EnumHttpState.hsWaiting)
            {
                HttpState = state;
                PacketCompleted();
                JDatagram.RollUp(JDatagram.Payload == null ? 0 : JDatagram.Payload.Length);
                reads = 0;
                HttpState = EnumHttpState.hsWaiting;
            }
            return AsyncRead() != null;
        }

        /// <summary>The state a request reaches with these bytes: hsWaiting while it is not whole.</summary>
        private EnumHttpState RequestState(byte[] data)
        {
            int head = IndexOf(data, headEnd, 0);
            if (head < 0) return EnumHttpState.hsWaiting;
            int bodyStart = head + headEnd.Length;
            string headers = Encoding.ASCII.GetString(data, 0, head).ToLower();

            if (headers.Contains("transfer-encoding: chunked"))
                return IndexOf(data, Encoding.ASCII.GetBytes("0\r\n\r\n"), bodyStart) < 0 ? EnumHttpState.hsWaiting : EnumHttpState.hsChunkedDataCompleted;

            int at = headers.IndexOf("content-length:");
            if (at < 0) return EnumHttpState.hsReceivedTypeP0;
            int eol = headers.IndexOf("\r\n", at);
            int length = int.Parse(headers.Substring(at + 15, (eol < 0 ? headers.Length : eol) - at - 15).Trim());
            if (data.Length - bodyStart < length) return EnumHttpState.hsWaiting;
            return reads == 1 ? EnumHttpState.hsFirstReadedDone : EnumHttpState.hsSecondReadedDone;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
