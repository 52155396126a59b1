using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Configuration;
using System.Windows.Forms;
using System.IO;
using System.Runtime.CompilerServices;

namespace CalraTor
{
	/// <summary>
	/// This is the base object for a stateful item.
	/// </summary>
	public abstract class AbstractStateObject : IStateObject {
		#region STATICs
		//
		// STATICs
		//
		public static readonly int DefaultBufferSize = 2048;
		public static bool TestLoopback = false;

		/// <summary>
		/// DoLogon is a flag, and it will be accessed by all concrete protocols.
		/// false, if the logon function should be disabled. i.e. ignore the logon packet 
		///		from client.
		/// true, will do logging when connecting next terminal from client, it is the default.
		/// </summary>
		public static bool DoLogon = true;

		/// <summary>
		/// CheckTP decide whether CalraTor will do limit count, true is the default.
		/// </summary>
		public static bool CheckTP = true;

		/// <summary>
		/// true indicats that will do tery-verbose log messages.
		/// </summary>
		public static bool VerboseLog = false;

		public static bool UseStdError = false;

		/// <summary>
		/// QueryChtDr decides whether to query DB obtaining CHT delivery-report dialing-number.
		/// </summary>
		public static bool QueryChtDr = false;

		/// <summary>
		/// EnableBypass is a general switch of this by-pass function, true is default.
		/// </summary>
		public static bool EnableBypass = false;

		/// <summary>
		/// The port listening to the outgoing connecting from HTTPS-protocol.
		/// </summary>
		public static int HttpsPort = 0;

		public static int BypassListenPort = 0;
		public static string BypassTarget = string.Empty;
		public static IPAddress PhyIp;
		public static int PhyPort;

		public static bool StopService = false;

		/// <summary>
		/// Testing by debugder to trace specified items.
		/// </summary>
		public static string DebugSignal = string.Empty;
		#endregion STATICs

		/// <summary>
		/// jProtocol is assigned in the ctors.
		/// </summary>
		private AbstractProtocol jProtocol;
		private IPAddress lIp;
		private IPAddress rIp;
		private int lPort;
		private int rPort;

		public LogSingleton logger;

		private bool usingPool = false;

		private static int connectionId = 0;

		/// <summary>
		/// IsLoggingIo means there is a outgoing view-I/O waiting happening.
		/// </summary>
		public static bool IsLoggingIo = false;

		#region Connection Control
		public readonly object DbLocker = new object();

		public bool ForceToDisconnect = false;

		private ManualResetEvent connectDone = new ManualResetEvent(false);
		private ManualResetEvent acceptDone = new ManualResetEvent(false);	//Listen is asynchronous.
		private ManualResetEvent receiveDone  = new ManualResetEvent(false);
		/// <summary>
		/// sendDone starts signaled so the first send does not wait; the other events start
		/// unsignaled.
		/// </summary>
		private ManualResetEvent sendDone     = new ManualResetEvent(true);
		#endregion Connection Control

		#region Tcpipping
		protected internal Socket wSckt = null;
		public ScktPoolItem PoolItem = null;
		public string UID = string.Empty;
		public string PW = string.Empty;
		public string MR = string.Empty;
		public string OTRM = string.Empty;
		public string EXI = string.Empty;
		public string DA = string.Empty;

		public string tcpDirection = " - ";
		#endregion Tcpipping

		#region Text-ware
		public static int ListenPortMpush = 8081;
		public static int ListenPortTwm = 8005;
		public static IPAddress ListenIpMpush;
		public static Button btnStop;
		public static TextBox tBoxConsole;

		public delegate void ShowOnConsole(string msg);
		#endregion Text-ware

		#region CTORs
		public AbstractStateObject(AbstractProtocol ptrl, bool pUsePool=false)
		{
			// Both constructors change the process-wide current directory before the logger is
			// created, because LogSingleton turns relative folders such as "log\\BackupLogMsg"
			// into full paths against it. If FmsWorkPath is missing, the application base
			// directory is used.
			Directory.SetCurrentDirectory(ConfigurationManager.AppSettings["FmsWorkPath"] ?? AppDomain.CurrentDomain.BaseDirectory);
			this.jProtocol = ptrl;
			logger = LogSingleton.InitLog("log\\BackupLogMsg", ".ctor");
			usingPool = pUsePool;
		}

		public AbstractStateObject(AbstractProtocol ptrl, string logfileName, bool pUsePool=false) {
			Directory.SetCurrentDirectory(ConfigurationManager.AppSettings["FmsWorkPath"] ?? AppDomain.CurrentDomain.BaseDirectory);
			this.jProtocol = ptrl;
			logger = LogSingleton.InitLog(logfileName, ".ctor");
			usingPool = pUsePool;
		}
		#endregion CTORs

		public bool UsingPool {
			get { return usingPool; }
		}

		/// <summary>
		/// A missing key falls back to the default shown. Flags are true only for "true" in any
		/// letter case; any other text gives false. HttpsPort and BypassListenPort throw
		/// FormatException on non-numeric text, which leaves the later settings unread.
		/// </summary>
		public static void ReadConfiguration() {
			string obj = ConfigurationManager.AppSettings["VerboseLog"] ?? "false";
			VerboseLog = obj.ToLower() == "true";

			obj = ConfigurationManager.AppSettings["TestLoopback"] ?? "false";
			TestLoopback = obj.ToLower() == "true";

			obj = ConfigurationManager.AppSettings["DoLogon"] ?? "true";
			DoLogon = obj.ToLower() == "true";

			obj = ConfigurationManager.AppSettings["UseStdError"] ?? "true";
			UseStdError = obj.ToLower() == "true";

			obj = ConfigurationManager.AppSettings["DebugSignal"] ?? string.Empty;
			// Stored in lower case, so anything compared with DebugSignal must be lower case too.
			DebugSignal = obj.ToLower();

			obj = ConfigurationManager.AppSettings["QueryChtDr"] ?? "false";
			QueryChtDr = obj.ToLower() == "true";

			obj = ConfigurationManager.AppSettings["EnableBypass"] ?? "false";
			EnableBypass = obj.ToLower() == "true";

			obj = ConfigurationManager.AppSettings["HttpsPort"] ?? "0";
			HttpsPort = Convert.ToInt32(obj);

			obj = ConfigurationManager.AppSettings["BypassTarget"] ?? string.Empty;
			BypassTarget = obj;

			obj = ConfigurationManager.AppSettings["BypassListenPort"] ?? "0";
			BypassListenPort = Convert.ToInt32(obj);

			obj = ConfigurationManager.AppSettings["ChtHeartBeating"] ?? "false";
			ChtHeartBeating = obj.ToLower() == "true";
		}

		public static bool ChtHeartBeating = false;

		#region Properties
		public AbstractProtocol JProtocol {
			get { return jProtocol; }
		}

		public ManualResetEvent ConnectDone {
			get { return connectDone; }
		}

		public ManualResetEvent ReceiveDone {
			get { return receiveDone; }
		}

		public ManualResetEvent SendDone {
			get { return sendDone; }
		}

		public ManualResetEvent AcceptDone {
			get { return acceptDone; }
		}

		public int RemotePort {
			get { return rPort; }
		}

		public int LocalPort {
			get { return lPort; }
		}

		public IPAddress RemoteIp {
			get { return rIp; }
		}

		public IPAddress LocalIp {
			get { return lIp; }
		}

		public int SocketError {
			get;
			set;
		}
		#endregion Properties

		#region Interface Method
		public Socket WorkSocket {
			get {return this.wSckt;}
		}

		/// <summary>
		/// Hands a pooled socket back as idle; without a pool item this does nothing.
		/// </summary>
		public void ReleasePoolItem() {
			if (PoolItem != null)
				PoolItem.SetIdle();
		}

		/// <summary>
		/// "-n/a" means N/A.
		/// </summary>
		public string ipInfo {
			get {
				string ri = "n/a";
				if (RemoteIp != null)
					ri = RemoteIp.ToString();

				return ri + ":" + RemotePort.ToString() + tcpDirection
					+ LocalPort.ToString() + parentIpInfo;
			}
		}

		/// <summary>
		/// 'parentIpInfo' is used to display the parent socket information.
		/// </summary>
		public string parentIpInfo {
			get {
				string result = string.Empty;
				if (JProtocol != null && JProtocol.ParentProtocol != null) {
					AbstractStateObject pSto = JProtocol.ParentProtocol.JSto;

					if (pSto != null) {
						string pri = "n/a";
						if (pSto.RemoteIp != null)
							pri = pSto.RemoteIp.ToString();

						// The parent block lists local before remote, the reverse of ipInfo, so
						// the arrow is flipped to keep pointing the same way.
						string rs = reverseTStr(pSto.tcpDirection);
						result = " { " + pSto.LocalPort.ToString() + rs + pri + ":"
							+ pSto.RemotePort.ToString() + " } ";
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Show IP:Port by src -> dst, with the connection id.
		/// Remove 127 -> : ntopcli ntop', it is not informatic !
		/// </summary>
		/// <remarks>First and last char is '-'</remarks>
		public string ipInfoExt {
			get {
				string pipInfoExt = string.Empty;
				if (JProtocol != null && JProtocol.ParentProtocol != null) {
					AbstractStateObject pSto = JProtocol.ParentProtocol.JSto;
					if (pSto != null) {
						string rs = reverseTStr(pSto.tcpDirection);
						pipInfoExt = " { " + pSto.LocalIp + ":" + pSto.LocalPort
							+ "(L)" + rs + pSto.RemotePort + "(R)  } ";
					}
				}
				// Local is listed first here, so this connection's own arrow is flipped as well. A
				// null address prints as empty text.
				return "{" + connectionId + "} " + LocalIp + ":" + LocalPort
					+ reverseTStr(tcpDirection) + RemoteIp + ":" + RemotePort
					+ pipInfoExt;
			}
		}

		/// <summary>
		/// Only the exact strings " &lt;- " and " -&gt; " are swapped; " - " and anything else come
		/// back unchanged.
		/// </summary>
		private string reverseTStr(string tstr) {
			if (tstr == " <- ")
				tstr = " -> ";
			else if (tstr == " -> ")
				tstr = " <- ";

			return tstr;
		}

		/// <summary>
		/// Reconfigure all attributes, it will be triggered after
		/// BeginReceive().
		/// </summary>
		public void ConfigIp() {
			// WorkSocket must be set and connected with IP endpoints; otherwise these casts or
			// property reads throw.
			IPEndPoint remoteEp = (IPEndPoint)WorkSocket.RemoteEndPoint;
			rIp = remoteEp.Address;
			rPort = remoteEp.Port;

			IPEndPoint localEp = (IPEndPoint)WorkSocket.LocalEndPoint;
			lIp = localEp.Address;
			lPort = localEp.Port;
		}

		/// <summary>
		/// Reset the socket and the relative attributes
		/// without original remote info.
		/// It is not useful as before !
		/// </summary>
		/// <param name="newSckt"></param>
		/// <param name="pIp">The new remove ip address.</param>
		/// <param name="pPort">The new remove port number.</param>
		public Socket ResetSocket(Socket newSckt, IPAddress pIp, int pPort) {
			// The old socket is disposed, so no one may keep using it. lIp is kept but lPort
			// becomes 0 until ConfigIp runs again.
			if (this.WorkSocket != null)
				this.WorkSocket.Dispose();

			wSckt = newSckt;

			lPort = 0;
			rIp = pIp;
			rPort = pPort;

			return this.WorkSocket;
		}

		/// <summary>
		/// Reset the socket and the remote information attributes.
		/// </summary>
		/// <param name="newSckt">The new socket</param>
		public Socket ResetSocket(Socket newSckt) {
			// A pooled object refuses and returns null without touching its current socket.
			if (this.UsingPool) {
				logError("Listen-Socket can not use in socket pools.", "ResetSocket");
				return null;
			}

			// Dispose failures are only logged, so the new socket is still installed.
			try {
				if (this.WorkSocket != null)
					this.WorkSocket.Dispose();

			} catch (ObjectDisposedException e) {
				logWarning(
					"Connect to " + this.ipInfoExt + " is failed for object had been disposed.\r\n"
					+ e.Message);
				
			} catch (Exception e) {
				logError(e);
			}

			wSckt = newSckt;
			// newSckt must already be connected, because ConfigIp reads both endpoints.
			ConfigIp();

			return this.WorkSocket;
		}

		public Socket ConfigListeningSocket(Socket newSckt, IPAddress pIp, int pPort) {
			if (this.UsingPool) {
				logError("Listen-Socket can not use in socket pools.", "ConfigListeningSocket");
				return null;
			}

			if (WorkSocket != null)
				WorkSocket.Dispose();

			// The local endpoint comes from the arguments. rPort is 0 and rIp keeps its old value,
			// so ipInfo shows remote port 0.
			lIp = pIp;
			lPort = pPort;
			rPort = 0;

			wSckt = newSckt;
			return this.WorkSocket;
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		public virtual void log(string msg, [CallerMemberName] string callerName=null) {
			// callerName is filled in at compile time with the calling member's name.
			this.logger.Log(this.ipInfo + " " + callerName + " " + msg);
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		public virtual void logLines(string msg, [CallerMemberName] string callerName=null) {
			this.logger.LogLines(this.ipInfo + " " + callerName + "\r\n" + msg);
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		public virtual void logError(string msg, [CallerMemberName] string callerName=null) {
			this.logger.LogErrLines(this.ipInfo + " " + callerName + "\r\n" + msg);
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		public virtual void logError(Exception e, [CallerMemberName] string callerName=null) {
			this.logger.LogErrLines(this.ipInfo + " " + callerName + "\r\n" + e);
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		public virtual void logWarning(string msg, [CallerMemberName] string callerName=null) {
			this.logger.LogWarningLines(this.ipInfo + " " + callerName + "\r\n" + msg);
		}

		/// <summary>
		/// Without a button the StopService flag decides; with one, any caption other than "Stop"
		/// counts as pressed.
		/// </summary>
		public bool IsBtnStopPressed() {
			if (btnStop == null)
				return StopService;
			
			return btnStop.Text != "Stop";
		}

		public void ShowMsg(string msg) {
			if (tBoxConsole == null)
				return;

			// BeginInvoke queues the append on the UI thread and returns at once. The text box
			// handle must already exist, or it throws.
			tBoxConsole.BeginInvoke(new ShowOnConsole(tBoxConsole.AppendText), msg);
		}
		#endregion Interface Method
	}
}
