/*
 * A protocol for the tests built on CalraTor's abstract protocol. It keeps every byte it reads as
 * ASCII text and accepts every request, packet and logon with a non-null reply. Each instance owns
 * its own state object, datagram factory and transformer, all bound to itself. ProtocolFactory
 * makes a fresh instance for each accepted connection and adds it to a shared static list. The
 * classes after it are payload layouts built from CalraTor field types, and the Logon datagram is
 * built from LogonPdu.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CalraTor;

namespace NasBackup.Tests
{
    /// <summary>A plain protocol over CalraTor's TCP helpers: it keeps what it reads.</summary>
    public class TestProtocol : AbstractProtocol
    {
        /// <summary>
        /// Shared by every instance and locked while adding, so readers should lock it too.
        /// </summary>
        public static readonly List<TestProtocol> Accepted = new List<TestProtocol>();
        public readonly StringBuilder Received = new StringBuilder();
        /// <summary>
        /// A manual reset event stays set after the first read until a test resets it.
        /// </summary>
        public readonly ManualResetEvent GotData = new ManualResetEvent(false);
        public byte[] LogonReply;
        private readonly AbstractStateObject sto;
        private readonly AbstractDatagram datagram;
        private readonly AbstractEFTransformer ef;

        public TestProtocol() : base("TEST")
        {
            sto = new TestSto(this);
            datagram = new DatagramFactory(this);
            ef = new EFTransformer(this);
        }

        public override AbstractProtocol ProtocolFactory()
        {
            var p = new TestProtocol();
            lock (Accepted) Accepted.Add(p);
            return p;
        }

        public override bool ReceiveResult(int bRead)
        {
            base.ReceiveResult(bRead);
            // Only the bRead bytes at the start of the datagram buffer are kept. Encoding.ASCII
            // turns any byte above 127 into a question mark.
            if (bRead > 0) Received.Append(Encoding.ASCII.GetString(JDatagram.Buffer, 0, bRead));
            // Signals on every call, including one that reads zero bytes.
            GotData.Set();
            return true;
        }

        public override AbstractStateObject JSto { get { return sto; } }
        public override AbstractDatagram JDatagram { get { return datagram; } }
        public override AbstractEFTransformer JEFTransformer { get { return ef; } }
        public override bool PacketCompleted() { return true; }
        public override bool EnsureBuffer() { return true; }
        public override bool RequestFromClient(AbstractProtocol originator) { return true; }
        public override bool ResponseToClient(AbstractProtocol originator, SendToSmscSet sc) { return true; }
        /// <summary>
        /// A new LogonPdu is built on each access.
        /// </summary>
        public override AbstractPayloadMorphology BuildLogonDatagram { get { return new LogonPdu(); } }
        /// <summary>
        /// Keeps the reply for tests to inspect. Logon succeeds only when a reply arrived.
        /// </summary>
        public override bool Logon(byte[] receivedData) { LogonReply = receivedData; return receivedData != null; }
    }

    public class TestSto : AbstractStateObject
    {
        public TestSto(AbstractProtocol p) : base(p) { }
    }

    public class LogonPdu : AbstractPayloadAsObject
    {
        public byte Version = 1;
        public ushortReverse Command = (ushort)0x0102;
        public cstring Account = new cstring("user", 8, 8);
        public xstring Code = new xstring("AB", 4, 4);
        public uint32Reverse Seq = (uint)7;
    }

    public class FlexPdu : AbstractFlexString
    {
        public byte Version = 2;
        public cstring Account = new cstring("acc", 4, 4);
        public ushortReverse Command = (ushort)0x0304;
        public uint32Reverse Seq = (uint)0x0A0B0C0D;
        public cstring Name = "abc";
        public cstring Var = new cstring("hello world", 4, 16);
        public byte After = 9;
    }

    public class NotePdu : AbstractPayloadAsObject
    {
        public cstring Text = new cstring("", 4, 16);
        public byte Tail = 9;
    }

    public class TextPdu : AbstractPayloadAsObject
    {
        public byte[] Blob;
        /// <summary>
        /// Holds non-ASCII text, so encoding paths beyond single bytes are exercised.
        /// </summary>
        public string Text = "\u4E2D\u6587";
        public byte Tail = 9;
    }

    public class TextFlexPdu : AbstractFlexString
    {
        public byte Tail = 9;
        public string Text = "\u4E2D\u6587";
        public byte[] Blob;
    }

    public class HttpPdu : AbstractPayloadAsPrimeType
    {
        public string Head;
        public string Body;
        public HttpPdu() : base(false) { }
        /// <summary>
        /// Gives the fields in the order Head, then Body.
        /// </summary>
        public override string[] NameListInOrder { get { return new[] { "Head", "Body" }; } }
    }
}
