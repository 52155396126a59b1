using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CalraTor
{
	/// <summary>
	/// AbstractProtocol provides base functionalities for concrete protocol
	///	classes according to derived classes, mainly, it gathers network results,
	///	i.e. the number of bytes had been sending and receiving.
	///	And, implement utility functions to derived classes.
	/// </summary>
	public abstract class AbstractProtocol : AbstractFmsTarget, IProtocol
	{
		#region Ctors
		public AbstractProtocol(string srvName) {
			this.serverName = srvName;
		}

		/// <summary>
		/// Registers this instance in the parent's children list, so parent must not be null.
		/// </summary>
		public AbstractProtocol(string srvName, AbstractProtocol parent) {
			this.serverName = srvName;
			this.parentProtocol = parent;
			parent.ChildrenProtocol.Add(this);
		}
		#endregion Ctors

		#region Fields
		private int bytesRead;
		private int bytesSend;
		private bool isByteZeroReceived;
		private string serverName = string.Empty;

		/// <summary>
		/// ActiveSendToSmscSet is assigned to handling of SmscHandler while
		/// the protocol ptrl call into SendMsgToSmsc().
		/// </summary>
		protected SendToSmscSet	ActiveSendToSmscSet = null;

		protected AbstractProtocol parentProtocol = null;
		protected List<AbstractProtocol> childrenProtocol = new List<AbstractProtocol>(100);

		public string LogonFailedReason = string.Empty;

		private SmscAccount smscAcc = null;

		/// <summary>
		/// 1 means there are pending response-SM will be send to smsc. Signal target to not
		/// close the tcp pipe.
		/// </summary>
		protected int waitingResponse = 0;
		#endregion Fields

		public abstract AbstractProtocol ProtocolFactory();

		public abstract AbstractStateObject JSto {
			get;
		}

		public abstract AbstractDatagram JDatagram {
			get;
		}
		
		public abstract AbstractEFTransformer JEFTransformer {
			get;
		}

		/// <summary>
		/// Indicator that packet had be completed.
		/// </summary>
		/// <returns>true if completed, otherwise, return false</returns>
		public abstract bool PacketCompleted();

		/// <summary>
		/// To ensure the received buffer is enough to build datagram. If not, asynchronous
		/// socket receive is required.
		/// </summary>
		/// <returns>If buffer size is too small, return false to indicate the caller should
		/// start another receiving event.</returns>
		public abstract bool EnsureBuffer();

		#region Client-Protocol Asynchronous event handler.
		/// <summary>
		/// Request is incoming from a client, the process is designed as asynchronous event.
		/// That means the invokation does not block current thread and will return immediately.
		/// The originator is one of the channels to current protocol, 
		/// so, it can be a IStateObject or IProtocol.
		/// </summary>
		/// <param name="originator"></param>
		/// <returns>If the requesting operation can not be done successfully, return false</returns>
		public abstract bool RequestFromClient(AbstractProtocol originator);

		public abstract bool ResponseToClient(AbstractProtocol originator, SendToSmscSet sc);
		#endregion Client-Protocol Asynchronous event handler.

		#region Logon
		public abstract AbstractPayloadMorphology BuildLogonDatagram {
			get;
		}

		public abstract bool Logon(byte[] receivedData);
		#endregion Logon

		#region Utilities
		public virtual string ServerName {
			get { return serverName; }
		}

		public int BytesRead {
			get { return bytesRead; }
			protected set { bytesRead = value; }
		}

		/// <summary>
		/// The count is stored before ReceiveDone is set, so a thread woken by the event reads the
		/// new value.
		/// </summary>
		public virtual bool ReceiveResult(int bRead) {
			this.bytesRead = bRead;
			return JSto.ReceiveDone.Set();
		}

		public int BytesSend {
			get { return bytesSend; }
			protected set { bytesSend = value; }
		}

		/// <summary>
		/// Same order as ReceiveResult: the count is stored first, then SendDone is set.
		/// </summary>
		public virtual bool SendResult(int bSend) {
			this.bytesSend = bSend;
			return JSto.SendDone.Set();
		}

		public bool IsByteZeroReceived {
			get { return isByteZeroReceived; }
		}

		/// <summary>
		/// disposeCode is not used here. This class only ever sets the flag to true, so the base
		/// version always returns true.
		/// </summary>
		public virtual bool ReceiveNone(int disposeCode) {
			this.isByteZeroReceived = true;
			return IsByteZeroReceived;
		}

		public virtual AbstractProtocol ParentProtocol {
			get { return parentProtocol; }
		}

		/// <summary>
		/// Unlike the two-argument constructor, this does not add the protocol to the new parent's
		/// children list.
		/// </summary>
		public virtual void SetParentProtocol(AbstractProtocol ptrl) {
			parentProtocol = ptrl;
		}

		public IList<AbstractProtocol> ChildrenProtocol {
			get { return childrenProtocol; }
		}

		public virtual IAsyncResult AsyncRead() {
			return TcpHelper.AsyncRead(JSto, false);
		}
		
		/// <summary>
		/// Start an asynchronous SEND process with a buffer.
		/// </summary>
		/// <param name="buffer">buffer with proper length(has been set by caller)</param>
		/// <returns>the result of asynchronous send process</returns>
		public virtual IAsyncResult AsyncSend(byte[] buffer)
		{
			return TcpHelper.AsyncSend(JSto, buffer);
		}

		public virtual bool Connecting(string SmscId, string accName, bool physicalLogon) {
			// The account is stored before connecting, so ConnectedSmscAcc reports it even when
			// JkyConnecting fails.
			smscAcc = TeleProvider.SmscList[SmscId].AccountList[accName];
			if (AbstractStateObject.VerboseLog)
				JSto.log("Smsc id:" +SmscId + " accName:" + accName, "Connecting");
			return TcpHelper.JkyConnecting(this, physicalLogon);
		}

		public virtual SmscAccount ConnectedSmscAcc {
			get { return smscAcc; }
		}

		/// <summary>
		/// Atomic operation over waitingResponse global volatile variable.
		/// </summary>
		/// <param name="r">Can be 1 or -1</param>
		/// <returns></returns>
		public int waitingResponseAdd(int r) {
			// Returns the value after the add: 0 plus 1 yields 1, and a later -1 brings it back to
			// 0.
			return System.Threading.Interlocked.Add(ref this.waitingResponse, r);
		}

		/// <summary>
		/// The base protocol reports no delimiter by returning null; derived classes may override
		/// this.
		/// </summary>
		public virtual byte[] Delimiter {
			get {
				return null;
			}
		}
		#endregion Utilities
	}
}
