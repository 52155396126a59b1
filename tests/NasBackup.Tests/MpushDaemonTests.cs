using System;
using System.IO;
using System.Linq;
using System.Threading;
using CalraTor;
using SqlServerStandIn;
using Xunit;

namespace NasBackup.Tests
{
    public class SmsLog
    {
        public int Id { get; set; }
        public string SmscMsgId { get; set; }
        public string DestAddress { get; set; }
        public string Note { get; set; }
        public int? MsgStatus { get; set; }
        public short Retries { get; set; }
        public DateTime AcceptAt { get; set; }
    }

    public class WaitLog
    {
        public int Id { get; set; }
        public TimeSpan Waited { get; set; }
    }

    /// <summary>Runs against the SQL Server stand-in on 127.0.0.1:14330, as the config's MpushDaemonContext names it.</summary>
    public class MpushDaemonTests
    {
        static readonly StringWriter received = new StringWriter();
        readonly MpushDaemonAsyncSql<SmsLog> daemon = new MpushDaemonAsyncSql<SmsLog>();
        readonly AbstractStateObject sto = new TestProtocol().JSto;

        static MpushDaemonTests()
        {
            new TdsStandIn(14330, received).Start();
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, so it waits about ten seconds. On timeout it
        /// returns the whole log, so a failing Assert.Contains shows everything that did arrive.
        /// </summary>
        string Received(string start)
        {
            for (int i = 0; i < 100; i++)
            {
                string line;
                // Returns the first received line containing start, so an earlier matching
                // statement always wins over a later one.
                lock (received) line = received.ToString().Split('\n').FirstOrDefault(l => l.Contains(start));
                if (line != null) return line;
                Thread.Sleep(100);
            }
            return received.ToString();
        }

        [Fact]
        public void WriteInsertsTheObjectsValues()
        {
            // Id is set here but left out of the expected column list. A null SmscMsgId is
            // expected to be sent as Failed, while a null Note goes as NULL.
            daemon.BeginAsyncWriteToDb(sto, new SmsLog { Id = 9, DestAddress = "0912345678", MsgStatus = 1, Retries = 2, AcceptAt = new DateTime(2026, 1, 2, 3, 4, 5) });
            string line = Received("Insert into SmsLog");
            Assert.Contains("Insert into SmsLog (SmscMsgId, DestAddress, Note, MsgStatus, Retries, AcceptAt) values (@SmscMsgId, @DestAddress, @Note, @MsgStatus, @Retries, @AcceptAt)", line);
            Assert.Contains("@SmscMsgId=Failed, @DestAddress=0912345678, @Note=NULL, @MsgStatus=1, @Retries=2, @AcceptAt=2026-01-02 03:04:05.000", line);

            new MpushDaemonAsyncSql<WaitLog>().BeginAsyncWriteToDb(sto, new WaitLog { Waited = TimeSpan.FromSeconds(1) });
            // Only the 0x prefix of the TimeSpan parameter is checked, not its value.
            Assert.Contains("Insert into WaitLog (Waited) values (@Waited) | @Waited=0x", Received("Insert into WaitLog"));
            // LogProperty renders each property as name, type in brackets and value, starting with
            // Id.
            Assert.StartsWith("Id (Int32): 9 SmscMsgId", MpushDaemonAsyncSql<SmsLog>.LogProperty(new[] { new SmsLog { Id = 9 } }.AsQueryable()));
        }

        [Fact]
        public void UnreachableDatabaseFreesItsSlot()
        {
            // Binding to port 0 gets a free port from the OS. Stopping the listener straight away
            // leaves a port on which nothing listens.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int closedPort = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            foreach (var cmd in daemon.SqlCmdPool)
                cmd.Connection.ConnectionString = cmd.Connection.ConnectionString.Replace("14330", closedPort.ToString());
            daemon.BeginAsyncWriteToDb(sto, new SmsLog { DestAddress = "0900000000" });
            Thread.Sleep(500);
            // Passes only if every slot signals done within ten seconds, which means the failed
            // connection must still release its slot.
            Assert.True(daemon.AsyncDbDone.All(done => done.Wait(10000)));
        }

        [Fact]
        public void UpdateSetsFieldsWhereKeysMatch()
        {
            // Field names become the set list and key names become the where clause. Note is
            // listed but null, so it is expected to be sent as NULL.
            daemon.BeginAsyncUpdateToDb(sto, new SmsLog { SmscMsgId = "m-1", MsgStatus = 3 }, new[] { "MsgStatus", "Note" }, new[] { "SmscMsgId" });
            string line = Received("Update SmsLog");
            Assert.Contains("Update SmsLog set MsgStatus=@MsgStatus, Note=@Note where SmscMsgId=@SmscMsgId | @MsgStatus=3, @Note=NULL, @SmscMsgId=m-1", line);
            Assert.True(daemon.AsyncDbDone.All(done => done.Wait(5000)));
        }
    }
}
