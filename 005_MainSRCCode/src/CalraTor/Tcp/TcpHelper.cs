/*
 * Static helpers run asynchronous socket I/O for protocol objects, where each AbstractStateObject
 * carries a socket, its AbstractProtocol and the ConnectDone, SendDone and ReceiveDone events that
 * pair the Begin and End calls. Listening binds and starts BeginAccept, and AcceptCallback re-arms
 * the accept and gives each new connection a protocol from ProtocolFactory that starts reading.
 * ReceiveCallback and SendCallback pass byte counts, or -1 on failure, to the protocol's
 * ReceiveResult, ReceiveNone and SendResult, and recycle the socket when receiving fails.
 * JkyConnecting picks the primary or backup server, waits for the connect in one-second steps and
 * then JkyLogon runs a blocking logon exchange before async reading begins. SMPP time conversion,
 * a cached WMI map from mapped drive letters to UNC paths and a start/stop button check complete
 * the helpers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Management;
using System.Windows.Forms;


namespace CalraTor
{
  public class TcpHelper    {
    public static object GardientLock = new object();
    /// <summary>
    /// Public and static, so one dictionary is shared by every thread in the process; Dictionary is
    /// not synchronized by itself, and GardientLock is the object exposed for locking around it.
    /// </summary>
    public static IDictionary<string, AbstractProtocol> Gardients = new Dictionary<string, AbstractProtocol>();

    /// <summary>
    /// Starts fifteen minutes in the past and is set to now when the drive map is built; it is only
    /// written to the event log.
    /// </summary>
    private static DateTime oldTime = DateTime.Now.AddMinutes(-15);
    /// <summary>
    /// Stays null until the first MappedDrivers read builds it, and that build is guarded by
    /// locker.
    /// </summary>
    static Dictionary<string, string> mappedDrivers = null;
    static object locker = new object();


    #region Utility @Tokenimpersonation

    private static SafeTokenHandle safeTokenHndl;

    /// <summary>
    /// Called with no argument, CallerMemberName supplies the caller's member name, so a call
    /// inside AsyncRead returns "AsyncRead".
    /// </summary>
    public static string GetCallerName([CallerMemberName] string memberName = null) { return memberName; }


    #endregion

    #region Basic Utility

    /// <summary>
    /// sdt format: yyMMddhhmmsstt100
    /// </summary>
    /// <param name="dt"></param>
    /// <param name="timeZone"></param>
    /// <returns></returns>
    public static DateTime ToSmppDateTime(string dt, int timeZone = 0) {
      // The two-digit year is always read as 20yy, so "99" gives 2099 rather than 1999.
      int yy = 2000 + Convert.ToInt32(dt.Substring(0, 2));
      int mm = Convert.ToInt32(dt.Substring(2, 2));
      int dd = Convert.ToInt32(dt.Substring(4, 2));
      int hh = Convert.ToInt32(dt.Substring(6, 2));
      int mt = Convert.ToInt32(dt.Substring(8, 2));
      int ss = 0;
      // Seconds are read only when the string has at least 12 characters; a 10- or 11-character
      // string gives seconds 0.
      if (dt.Length > 11) ss = Convert.ToInt32(dt.Substring(10, 2));
      DateTime dateTime = new DateTime(yy, mm, dd, hh, mt, ss);
      // The offset is a whole number of hours added to the parsed value, so -2 moves it two hours
      // back.
      if (timeZone != 0) dateTime = dateTime.AddHours(timeZone);
      return dateTime;
    }

    public static string DateTimeToSmpp(DateTime dt) {
      // Writes 12 digits with a 24-hour clock, which ToSmppDateTime reads back to the same second.
      return dt.ToString("yyMMddHHmmss");
    }

    #endregion
    #region TCP Lowlevel( socket, pool, stateobject etc.)

    static JkyTcpPool jScktPool = new JkyTcpPool();
    private static LogSingleton log2 = null; public static LogSingleton LogSTO {
      get {
        // Created on first access with files under LOG\STO in the application base directory, then
        // reused.
        if (log2 == null) log2 = LogSingleton.InitLog(AppDomain.CurrentDomain.BaseDirectory + @"\LOG\STO", "LogSTO");
        return log2;
      }
    }


    public static void AcceptCallback(IAsyncResult ar)
    {
      // The state object is the listener's own, passed by Listening and by the re-arm below.
      AbstractStateObject listenerSto = ar.AsyncState as AbstractStateObject;

      {
        Socket listenerSocket = listenerSto.WorkSocket;
        Socket newSocket = null;
        try
        {
          // On failure newSocket stays null but execution still goes on, so the accept is re-armed
          // after an error.
          newSocket = listenerSocket.EndAccept(ar);
        }
        catch (Exception ex)
        {
          listenerSto.logError("EndAccept is failed and new Acception is initiated.\r\n" + ex, "AcceptCallback");
        }
        try
        {
          // Re-arming before handling this connection keeps the listener accepting even if setting
          // up this socket throws.
          listenerSocket.BeginAccept(AcceptCallback, listenerSto);
          // When stop is pressed the listening socket is disposed and the just-accepted socket is
          // not handed to any protocol.
          if (listenerSto.IsBtnStopPressed()) { listenerSto.WorkSocket.Dispose(); return; }
          if (newSocket == null) return;

          // Each connection gets a fresh protocol from the listener protocol's factory, and its
          // state object takes over the accepted socket.
          AbstractStateObject newSto = listenerSto.JProtocol.ProtocolFactory().JSto;
          newSto.ResetSocket(newSocket);

          // A null result means no receive was posted, so this connection sees no further traffic.
          if (newSto.JProtocol.AsyncRead() == null)
            listenerSto.logWarning("AsyncRead is failed. This socket takes no more further operations.", "AcceptCallback");
        }
        catch(Exception ex)
        {
          listenerSto.logWarning("Listener handler has a malfunction.\r\n"+ ex, "AcceptCallback");
        }
      }
    }

    public static IAsyncResult AsyncRead(AbstractStateObject sto, bool cutOnZero = false)
    {
      if (sto == null)
      {
        // With no state object there is no per-connection logger, so the warning goes to the
        // Windows event log under id 4401.
        EventLog.WriteEntry(Ite2EventLog.Source, GetCallerName() + " can not read data for stateobject is null.", EventLogEntryType.Warning, 4401);
        return null;
      }

      try
      {
        // Reset marks a receive as pending before it is posted.
        sto.ReceiveDone.Reset();
        // Data always lands at offset 0 of the protocol datagram's Buffer, up to DefaultBufferSize
        // bytes, so each receive overwrites the previous one; ReceiveCallback finishes it.
        return sto.WorkSocket.BeginReceive(sto.JProtocol.JDatagram.Buffer, 0, AbstractStateObject.DefaultBufferSize, 0, ReceiveCallback, sto);
      }
      catch
      {
        // Any failure, including a null WorkSocket, returns null; the log tells a connected, lost
        // or missing socket apart.
        if (sto.WorkSocket != null)
          sto.logError("------------------------\r\nWorkSocket(Recv):" + (sto.WorkSocket.Connected ? " connected" : " lost") + "\r\n------------------------", "AsyncRead");
        else sto.logError("------------------------\r\nWorkSocket(Recv): is null.\r\n------------------------", "AsyncRead");
        return null;
      }
    }

    /// <summary>
    /// This overload sends nothing: it waits until no send is in flight, then shuts down, closes
    /// and disposes the socket, returning true only after that.
    /// </summary>
    public static bool AsyncSend(AbstractStateObject sto, int noteCode)
    {
      if (sto == null)
      {
        EventLog.WriteEntry(Ite2EventLog.Source, GetCallerName() + " can not shutdown for sto is null.", EventLogEntryType.Warning, 4801);
        return false;
      }

      int waitingSteps = 0;
      // Polls SendDone once a second; with the check below it gives up on the 21st timeout, about
      // 21 seconds.
      while (!sto.SendDone.WaitOne(1000, false))
      {
        waitingSteps++;

        // SendDone is set before leaving so other threads waiting on it are not held up.
        if (!sto.WorkSocket.Connected) { sto.SendDone.Set(); sto.logError("Connection is lost alrady.", "AsyncSend"); return false; }

        if (sto.IsBtnStopPressed() || waitingSteps > 20)
        {
          sto.SendDone.Set();
          sto.logError("Quits.", "AsyncSend");
          return false;
        }

        sto.logWarning("Traffic jammed even though in shutdown?", "AsyncSend");
      }

      sto.SendDone.Reset();
      // Shutdown of the send side before Close lets the peer see the end of the stream.
      sto.WorkSocket.Shutdown(SocketShutdown.Send);
      sto.WorkSocket.Close();
      sto.WorkSocket.Dispose();
      return true;
    }

    public static IAsyncResult AsyncSend(AbstractStateObject sto, byte[] buffer)
    {
      if (sto == null)
      {
        EventLog.WriteEntry(Ite2EventLog.Source, GetCallerName() + " can not send data for stateobject is null.", EventLogEntryType.Warning, 4801);
        return null;
      }

      int waitingSteps = 0;
      // SendDone is the gate that lets only one send be in flight per state object; this loop
      // waits for it like the overload above.
      while (!sto.SendDone.WaitOne(1000, false))
      {
        waitingSteps++;

        if (!sto.WorkSocket.Connected)
        { sto.SendDone.Set(); sto.logError("Connection is lost.", "AsyncSend"); return null; }

        if (sto.IsBtnStopPressed() || waitingSteps > 20) { sto.SendDone.Set(); sto.logError("Snding path is blocked.", "AsyncSend"); return null; }

        sto.logWarning("Traffic jammed?", "AsyncSend");
      }

      // Reset claims the gate for this send; the failure paths here and StopSending set it again.
      sto.SendDone.Reset();
      try
      {
        // Sends the whole buffer from offset 0; a null buffer or socket throws and is handled
        // below.
        return sto.WorkSocket.BeginSend(buffer, 0, buffer.Length, 0, SendCallback, sto);
      }
      catch
      {
        // Releasing the gate on failure keeps the next sender from waiting out the full timeout.
        sto.SendDone.Set();
        if (sto.WorkSocket != null)
          sto.logError("------------------------\r\nWorkSocket(Send):" + (sto.WorkSocket.Connected ? " connected" : " lost") + "\r\n------------------------", "AsyncSend");
        else sto.logError("------------------------\r\nWorkSocket(Send): is null.\r\n------------------------", "AsyncSend");
        return null;
      }
    }

    public static void ConnectCallback(IAsyncResult ar)
    {
      // The state object is the JSto that JkyConnecting passed to BeginConnect.
      AbstractStateObject sto = (AbstractStateObject)ar.AsyncState;

      try
      {
        Socket s = sto.WorkSocket;
        sto.ConfigIp();
        s.EndConnect(ar);
        // ConnectDone is set on every path so JkyConnecting's wait loop ends; that method judges
        // success by WorkSocket.Connected.
        sto.ConnectDone.Set();


        if (AbstractStateObject.VerboseLog) sto.log("Async connect call back is successful.", "ConnectCallback");

      }
      catch (ObjectDisposedException ex)
      {
        // The socket is already disposed in this case, such as by JkyConnecting's timeout, so it
        // is only logged.
        sto.ConnectDone.Set();
        sto.logWarning("Connect to " + sto.ipInfoExt + " is failed for object had been disposed.\r\n" + ex.Message, "ConnectCallback");
      }
      catch (Exception ex)
      {
        sto.ConnectDone.Set();
        // Any other failure disposes the socket, which leaves it unconnected for JkyConnecting's
        // check.
        sto.WorkSocket.Dispose();
        sto.logError(ex, "ConnectCallback");
      }
    }

    public static IPAddress GetIpV4Address() {
      IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostName());
      // Resolves this machine's own host name, then picks an address with the overload below.
      return GetIpV4Address(ipEntry.HostName);
    }

    /// <summary>
    /// Get Ip v4 address.
    /// </summary>
    /// <param name="hostName"></param>
    /// <returns></returns>
    public static IPAddress GetIpV4Address(string hostName) {
      IPAddress[] addresses = Dns.GetHostAddresses(hostName);
      IPAddress ip = null;
      byte[] lastIp = new byte[] { 255, 255, 255, 255 };
      foreach (IPAddress addr in addresses ) {
        byte[] theIp = addr.GetAddressBytes();
        // IPv6 addresses and addresses whose first byte is 169 are skipped.
        if (addr.AddressFamily != AddressFamily.InterNetworkV6 && theIp[0] != 169) {
          int ii = 0;
          foreach (byte ipByte in theIp) {
            byte lastIpByte = lastIp[ii++];
            if (ipByte > lastIpByte) break; 
            if (ipByte < lastIpByte) {
              ip = addr;
              theIp.CopyTo(lastIp, 0);
            }
          }
        }
      }
      return ip;
    }
    public static Socket GetLocalSocket() {
      // A new IPv4 TCP stream socket, neither bound nor connected.
      return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    }

    /// <summary>
    /// Builds the same unconnected socket as the parameterless overload; the target is given later
    /// to BeginConnect in JkyConnecting.
    /// </summary>
    public static Socket GetLocalSocket(IPAddress targetIp, int targetPort) {
        return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    }
    /// <summary>
    /// With physicalLogon false this is a test mode that prepares the socket but neither connects
    /// nor logs on, and returns true.
    /// </summary>
    public static bool JkyConnecting(AbstractProtocol protocol, bool physicalLogon)
    {
      SmscAccount smscAccount = protocol.ConnectedSmscAcc;
      if (smscAccount == null)
      {
        protocol.JSto.logError("Can not find a valid account.", GetCallerName());
        return false;
      }
      AbstractStateObject JSto = protocol.JSto;
      JSto.tcpDirection = " <- ";

      // Reset before BeginConnect so the wait below ends only on this attempt's callback.
      JSto.ConnectDone.Reset();

      string url = smscAccount.SmscServer.ServerUrl;
      IPAddress ip = smscAccount.SmscServer.ServerIp;
      int port = smscAccount.SmscServer.ServerPort;

      // The backup server is used only until UseBackupEndAt; after that UseBackup is cleared on
      // the shared server object, so this and later connections go to the primary.
      if (smscAccount.SmscServer.UseBackup)
      {
        if (DateTime.Now > smscAccount.SmscServer.UseBackupEndAt)
        {
          smscAccount.SmscServer.UseBackup = false;
        }
        else
        {
          url = smscAccount.SmscServer.BackupUrl;
          ip = smscAccount.SmscServer.BackupIp;
          port = smscAccount.SmscServer.BackupPort;
        }
      }
      if (AbstractStateObject.VerboseLog) JSto.logLines("Prepare to connect " +
        smscAccount.SmscServer.Name + " (" + (smscAccount.SmscServer.UseBackup ? "backup ip" : "std. ip") 
        + ") using accout "+smscAccount.Name+"\r\n" + url + " " + ip + ":" + port, "JkyConnecting");
      Socket socket = GetLocalSocket(ip, port);
      // The state object takes over the new socket and its target before any connect starts.
      JSto.ResetSocket(socket, ip, port);

      bool tryAsNormalIfBkfailed = !smscAccount.SmscServer.UseBackup;
      int pendingSeconds = 0;
      string connectInfo = ip+":"+port +" use account of "+smscAccount.Name+" ";
      // The host name is added to the log text only when it differs from the IP address text.
      if (url != ip.ToString()) connectInfo += "(" + url + ") ";

      if (physicalLogon)
      {
        if (socket.Connected) {
          if (JSto.UsingPool) {
            JSto.log("This is a pool item: " + JSto.PoolItem.Owner.Name +
              "[" + JSto.PoolItem.Id + "] can be reused.", "JkyConnecting");
            return true;
          }
          JSto.logError("There is no way to created a socket which connected to someone else already.", "JkyConnecting");
        }
        else {
          try
          {
            socket.BeginConnect(ip, port, ConnectCallback, JSto);
            // Waits for ConnectCallback in one-second steps, logging a warning after each step.
            while (!JSto.ConnectDone.WaitOne(1000, false))
            {
              pendingSeconds++;

              //btn stoped or 10 tries have been done(quits loop)
              if (JSto.IsBtnStopPressed() || pendingSeconds > 10)
              {
                JSto.WorkSocket.Dispose();
                if (JSto.IsBtnStopPressed())
                {
                  JSto.JProtocol.JDatagram.Dispose();
                  JSto.JProtocol.ChildrenProtocol.Dispose();
                  JSto.JProtocol.ParentProtocol.Dispose();
                  JSto.JProtocol.Dispose();
                }
                return false;
              }

              JSto.logWarning("Connect to " + connectInfo + " is failed. Elapsed Time: " + pendingSeconds, "JkyConnecting");

              if (pendingSeconds > 10)
              {
                pendingSeconds = 0;
                if (tryAsNormalIfBkfailed)
                {
                }
                else break;
              }
            } 
          }
          catch (ObjectDisposedException ex)
          {
            JSto.logError("Connect to " + connectInfo + " is failed for object had been disposed.\r\n" + ex, "JkyConnecting");
          }
          catch (Exception ex) { JSto.logError("Connection Failure.\r\n" + ex, "JkyConnecting"); }
        }

        // ConnectCallback sets ConnectDone even on failure, so success is decided here by whether
        // the socket is connected.
        if (JSto.WorkSocket.Connected) {
          if (!JkyLogon(protocol))
          {
            // A failed logon closes the socket so the connection does not stay open
            // unauthenticated.
            JSto.WorkSocket.Close();
            JSto.logWarning("Logon to " + connectInfo + " is failed.", "JkyConnecting");
            
            return false;
          }
          if (AbstractStateObject.VerboseLog) JSto.log("Logon...Done!!", "JkyConnecting");
        }
        else {
          JSto.logError("can not Logon to " + connectInfo + " for connection is failed.", "JkyConnecting");
          return false;
        }
      }
      else
      {

        if (AbstractStateObject.VerboseLog) JSto.log("Logon to " + connectInfo + "is successful in test mode.", "JkyConnecting");
      }
      return true;
    }
    
    /// <summary>
    /// Logon to an instance of a Smscean service.
    /// </summary>
    /// <param name="protocol"></param>
    /// <returns></returns>
    public static bool JkyLogon(AbstractProtocol protocol) {
      // When DoLogon is false no logon exchange happens and no read is started, yet the result is
      // true.
      if (AbstractStateObject.DoLogon) {
        byte[] rcvbuffer = null;
        if (protocol.BuildLogonDatagram != null) {
          // A blocking Send of the logon datagram and one blocking Receive; only the first reply
          // chunk is kept, copied into an array of exactly the bytes read, and a 0-byte read
          // leaves it null.
          int ii = protocol.JSto.WorkSocket.Send(protocol.BuildLogonDatagram.Array);
          byte[] buff = new byte[AbstractStateObject.DefaultBufferSize];
          ii = protocol.JSto.WorkSocket.Receive(buff);
          if (ii > 0) {
            rcvbuffer = new byte[ii];
            for (int i = 0; i < ii; i++) rcvbuffer[i] = buff[i];
          }
        }
        if (AbstractStateObject.VerboseLog) protocol.JSto.log("Prepare to logon.", "JkyLogon");
        // The protocol judges the reply, which may be null; on success reading switches to the
        // async path, and failure to post that read also fails the logon.
        if (protocol.Logon(rcvbuffer)) {
          if (AsyncRead(protocol.JSto) == null) return false;
        } else return false;
      }
      return true;
    }

    public static IAsyncResult Listening(AbstractStateObject sto) {
      try{
      // With no positive LocalPort nothing is bound and null is returned.
      if (sto.LocalPort > 0) {
        //Bind
        IPEndPoint serverEp = new IPEndPoint(sto.LocalIp, sto.LocalPort);
        sto.WorkSocket.Bind(serverEp);

        string msg = "******\r\n\r\nLorsatia." + (sto.JProtocol == null ? "PowerFMS" : sto.JProtocol.ServerName) + " listening\r\n\r\n******";

        sto.logLines(msg,"Listening");
        Ite2EventLog.WriteMsg(msg);

        // Backlog of 20000 pending connections; BeginAccept starts the chain that AcceptCallback
        // keeps going.
        sto.WorkSocket.Listen(20000);
        return sto.WorkSocket.BeginAccept(AcceptCallback, sto);
      }
      }catch(Exception ex){
        // Bind or listen errors, such as a port in use, are logged and null is returned.
        sto.logError(ex,"Listening");
      }
      return null;
    }




    public static void ReceiveCallback(IAsyncResult ar)
    {
      AbstractStateObject sto = (AbstractStateObject)ar.AsyncState;

      if (sto == null)//out of box
      {
        Ite2EventLog.WriteError(GetCallerName()+" can not finish the data-receive task for StateObject is null.", 4201);
        return;
      }

      Socket socket = sto.WorkSocket;
      sto.tcpDirection = " -> ";
      int bytesRead = -1;

      try
      {
        // Cleared before EndReceive so the protocol sees 0 unless this receive fails.
        sto.SocketError = 0;
        bytesRead = socket.EndReceive(ar);
        
        if (AbstractStateObject.VerboseLog||true) sto.log("BytesRead: " + bytesRead + " bytes.", "ReceiveCallback");

        // A 0-byte read means the peer closed the connection; the socket is recycled before the
        // protocol is told. ReceiveCallback itself never posts another receive.
        if (bytesRead == 0) {
          RecycleSocket(socket, sto);
          sto.JProtocol.ReceiveNone(bytesRead);
        }
        else sto.JProtocol.ReceiveResult(bytesRead);
      }
      catch (SocketException se) {
        // The error code is kept on the state object; connection resets are logged only in verbose
        // mode, and -1 tells the protocol the receive failed.
        sto.SocketError = se.ErrorCode;
        if (AbstractStateObject.VerboseLog || se.ErrorCode != (int)SocketError.ConnectionReset) sto.logError("SocketErrorCode: " + se.ErrorCode + "\r\n" + se, "ReceiveCallback");
        RecycleSocket(socket, sto);
        try { sto.JProtocol.ReceiveResult(-1); }
        catch (Exception ex) {
          // A failing ReceiveResult(-1) is reported both to the event log under 4202 and to the
          // state object's log.
          Ite2EventLog.WriteError(GetCallerName() + " calling "+sto.JProtocol.ServerName+".ReceiveResult(-1) is failed.",4202);
          sto.logError(sto.JProtocol.ServerName+ex, "ReceiveCallback");
           
        }
      }
      catch (Exception ex) {
          // A disposed socket is only logged, not recycled again; other errors are logged and the
          // socket recycled.
          if (ex.GetType().Name == "ObjectDisposedException")
          {
            if (sto == null) Ite2EventLog.WriteError("ReceiveCallbackError\r\n" + ex, 4210);
            else sto.logError("Remote machine disconnects or \r\n" + ex, "ReceiveCallback");
          }
          else
          {
            {
              if (sto == null) Ite2EventLog.WriteError("ReceiveCallbackError\r\n" + ex, 4220);
              else sto.logError("!!!\r\n" + ex, "ReceiveCallback");
            }
            RecycleSocket(socket, sto);
          }
      }
    }

    private static void RecycleSocket(Socket socket, AbstractStateObject sto)
    {
      try
      {
        if (socket != null) {
          // Shutdown is attempted only on a still-connected socket; Close and Dispose follow in
          // both cases.
          if (socket.Connected) {
            if (AbstractStateObject.VerboseLog) {
              if (sto == null) Ite2EventLog.WriteError("ReceiveCallbackError.RecycleSocket : connection will shutdown.", 4230);//need to find out which service side have been fired so,for now no email by this error 
              else sto.log(sto.JProtocol.ServerName + " connection will shutdown.", "RecycleSocket");
            }
            socket.Shutdown(SocketShutdown.Both);
          }
          else {
            if (AbstractStateObject.VerboseLog) {
              if (sto == null) Ite2EventLog.WriteError("ReceiveCallbackError.RecycleSocket : connection has closed already..", 4240);//need to find out which service side have been fired so,for now no email by this error 
              else sto.log(sto.JProtocol.ServerName + " connection has closed already.", "RecycleSocket");
            }
          }
          socket.Close();
          socket.Dispose();
        }
      }catch(Exception ex)
      {
        // Any failure while closing is written to the event log under 4250 and to the state
        // object's log.
        Ite2EventLog.WriteError("ReceiveCallbackError.RecycleSocket : Tcp Crashed.", 4250);
        sto.logError(sto.JProtocol.ServerName + ex, "RecycleSocket");
      } 
    }

    public static bool DatagramParser(AbstractStateObject sto)
    {
      bool jobdone=false;
      return jobdone;
    }



    public static void SendCallback(IAsyncResult ar)
    {
      AbstractStateObject sto = (AbstractStateObject)ar.AsyncState;

      if (sto == null)
      {
        EventLog.WriteEntry(Ite2EventLog.Source, GetCallerName() +
   " can not finish the job for stateobject is null.", EventLogEntryType.Warning, 4801);
        return;
      }

      Socket socket = sto.WorkSocket;
      sto.tcpDirection = " <- ";
      int bytes = -1;

      try
      {
        // The sent byte count goes to the protocol's SendResult; failures go through StopSending
        // tagged "--103--" for socket errors and "--104--" otherwise.
        bytes = socket.EndSend(ar);
        if (AbstractStateObject.VerboseLog||true) 
          sto.log("BytesSend: "+ bytes+" bytes.","SendCallback");
        
        sto.JProtocol.SendResult(bytes);
        
      }
      catch (SocketException ex)
      {
        StopSending(sto, "--103-- ");
        sto.ShowMsg("\r\n" + ex + "\r\n");
        sto.logError(ex, "SendCallback");
      }
      catch (Exception ex)
      {
        StopSending(sto, "--104-- ");
        sto.ShowMsg("\r\n" + ex + "\r\n");
        sto.logError(ex, "SendCallback");
      }
    }

    private static void StopSending(AbstractStateObject sto, string logStr)
    {
        try
        {
        // Setting SendDone first lets callers waiting in AsyncSend proceed even if the lines below
        // throw; -1 tells the protocol the send failed.
        sto.SendDone.Set();
        sto.JProtocol.SendResult(-1);
        // Only when stop is pressed is the socket shut down, closed and disposed; otherwise it
        // stays open after a failed send.
        if (sto.IsBtnStopPressed()) //no reply if canceled ,then close socket.
        {
          if (sto.WorkSocket != null && sto.WorkSocket.Connected)
          {
            if (AbstractStateObject.IsLoggingIo || AbstractStateObject.VerboseLog) sto.logError(logStr, "StopSending");
            sto.WorkSocket.Shutdown(SocketShutdown.Send);
            sto.WorkSocket.Close();
            sto.WorkSocket.Dispose();
          }
        }
      }
      catch (Exception ex)
      {
        sto.ShowMsg("\r\n" + ex + "\r\n");
        sto.logError(ex, "StopSending");
      }
    }
    #endregion
  
    #region Driver Mapping
    public static Dictionary<string, string> MappedDrivers {//from msdn .net demos
    
      get {
        lock(locker) {
          // Built once under locker and kept; if WMI throws, the field stays null because it is
          // assigned only after the loop, so the next read tries again.
          if (mappedDrivers == null) {//do not destroy it ,but reset  oldestTime.
            Ite2EventLog.WriteMsg("Old timer : "+ oldTime.ToString ());
            oldTime = DateTime.Now;
            ConnectionOptions conn = new ConnectionOptions();

            // Packet-level authentication with impersonation, so the query sees drives mapped for
            // the impersonated identity.
            conn.Authentication =  AuthenticationLevel.Packet;
            conn.Impersonation =  ImpersonationLevel.Impersonate;
            conn.EnablePrivileges = true;
            var drivers = new Dictionary<string, string>(20); //no return before this mean mapping impersonnated
            Ite2EventLog.WriteMsg("Dic.... created.");
            ManagementScope scope = new ManagementScope("\\root\\cimv2", conn);
            scope.Connect();
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_MappedLogicalDisk");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            
            foreach (ManagementObject queryObj in searcher.Get())
            {
              // Entries without a ProviderName are skipped; DeviceID such as "Z:" maps to the
              // share's UNC path.
              if (queryObj["ProviderName"] == null) continue;
              string drvName = queryObj["DeviceID"].ToString();
              string unc = queryObj["ProviderName"].ToString();
              drivers.Add(drvName, unc);
              Ite2EventLog.WriteMsg("Drive: " + drvName + " => " + unc);
            }
            mappedDrivers = drivers;

            Ite2EventLog.WriteMsg("*********************************************************************");
          }
        }

        // Later reads return the cached map without querying WMI again.
        return mappedDrivers; //prevent wmi stuck each other(access very frequently)

      }
    }


    public static string Wmi(string driveName) {
      driveName = driveName.ToUpper();
      // Reads the field, not the property, so it needs MappedDrivers to have been built, which
      // TransformToUnc does before calling it; an unmapped letter comes back uppercased.
      foreach (string key in mappedDrivers.Keys) {
        if (key == driveName) { driveName = mappedDrivers[key]; break; }
      }
      return driveName;
    }



    public static string TransformToUnc(string path) {
      // The first two characters are taken as the drive key: "z:\data\a.txt" with Z: mapped to
      // \\server\share becomes "\\server\share\data\a.txt", while unmapped paths return unchanged.
      string driver = path.Substring(0, 2).ToUpper();
      bool notMapped = false;
      if (!MappedDrivers.ContainsKey(driver)) notMapped = true;
      if (!notMapped) path = Wmi(driver) + (path.Length > 2 ? path.Substring(2) : string.Empty);
      return path;
    }

    #endregion

    public TcpHelper() { 
    }
  }

  public static class FormExtension {
    /// <summary>
    /// Cached from the first form searched and then reused for every form.
    /// </summary>
    private static Button Btn;
    public static bool IsKeepRunning(this Form form) {
      if (Btn == null) {
        // Searches the whole control tree for a control named "btnStartStop" and keeps the first
        // match.
        Control[] findControl = form.Controls.Find("btnStartStop", true);
        if (findControl.Count() > 0) {
          Btn = findControl[0] as Button;
        }
      }
      // Running means the button's text is exactly "Stop".
      if (Btn.Text == "Stop") return true;
      return false;
    }
  }
}
