/*
 * Unit tests for CalraTor, each of which stands on its own. They cover the schedule model through
 * JSON and XML, logging, string encryption, file and process helpers, and the StorageFolder and
 * StorageFile wrappers. They also check TCP listening and SMSC logon against loopback sockets,
 * byte-level PDU codecs built on cstring, and a few smaller helpers. Some tests change statics
 * that stay set for the rest of the run, such as TeleProvider.SmscList and Ite2SmartTexts.Texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using CalraTor;
using Newtonsoft.Json;
using Xunit;

namespace NasBackup.Tests
{
    public class CalraTorTests
    {
        /// <summary>
        /// Delegates to NXCopyTests so both classes create fresh folders the same way.
        /// </summary>
        static string NewDir() { return NXCopyTests.NewDir(); }

        [Fact]
        public void ScheduleModelRoundTripsAsJsonAndXml()
        {
            var data = new SchxData();
            data.TaskItem.TaskName = "daily";
            data.TaskItem.ScheduleMode = ScheduleMode.Week;
            data.TaskItem.StrRunAt = "10:30";
            data.TaskItem.StartDate = new DateTime(2026, 1, 2);
            data.TaskItem.TargetList.Add(new TargetItem { Id = Guid.NewGuid(), From = "/src", To = "/nas", Recursive = true });

            string json = JsonConvert.SerializeObject(data);
            // ScheduleMode is written as a number; Week is 2.
            Assert.Contains("\"ScheduleMode\":2", json);
            var back = JsonConvert.DeserializeObject<SchxData>(json);
            Assert.Equal(data.TaskItem.Id, back.TaskItem.Id);
            Assert.Equal("10:30", back.TaskItem.StrRunAt);
            Assert.Equal("/nas", back.TaskItem.TargetList.Single().To);

            string xml = WelnolioXmlSerialize.SerializeToString(data);
            // Drops whatever comes before the first <ScheduleTask, such as an XML declaration,
            // before deserializing from memory.
            var fromXml = WelnolioXmlSerialize.DeserializeUseMemory<SchxData>(xml.Substring(xml.IndexOf("<ScheduleTask")));
            Assert.Equal(ScheduleMode.Week, fromXml.TaskItem.ScheduleMode);
            Assert.Equal(data.TaskItem.StartDate, fromXml.TaskItem.StartDate);

            var trigger = new TriggerTask();
            trigger.TaskItem.Id = data.TaskItem.Id;
            string file = Path.Combine(NewDir(), "t.xml");
            WelnolioXmlSerialize.SerializeToXml(file, trigger);
            Assert.Equal(trigger.TaskItem.Id, WelnolioXmlSerialize.DeserializeFromXml<TriggerTask>(file).TaskItem.Id);

            var force = new ArcLib.Model2.SchxForce();
            force.TaskItem.Add(new ArcLib.Model2.TaskItem { TaskName = "f" });
            Assert.Equal("f", JsonConvert.DeserializeObject<ArcLib.Model2.SchxForce>(JsonConvert.SerializeObject(force)).TaskItem.Single().TaskName);

            // Both TargetItem types must show the user name in ToString but leave out Password and
            // LocalPwd.
            string shown = new TargetItem { UserName = "u", Password = "nas-secret", LocalPwd = "pc-secret" }.ToString()
                + new ArcLib.Model2.TargetItem { Password = "nas-secret", LocalPwd = "pc-secret" }.ToString();
            Assert.Contains("UserName:u", shown);
            Assert.DoesNotContain("secret", shown);
        }

        [Fact]
        public void LogLinesReachTheirFileUnderTheWindowsStyleFolder()
        {
            Utility.Log.AddInfo("hello {0}", 42);
            Utility.LogRecord.AddError(new InvalidOperationException("boom"), "record {0}", 1);
            string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "Schx");
            // Exactly one file is expected in Log/Schx under the base directory.
            string text = File.ReadAllText(Directory.GetFiles(logDir).Single());
            Assert.Contains("[INFO] hello 42", text);
            Assert.Contains("boom", File.ReadAllText(Utility.LogRecord.FileName));
            // InitLog with the backslash-style path returns the same Utility.Log, so that path
            // maps onto the folder read above.
            Assert.Same(Utility.Log, LogSingleton.InitLog(AppDomain.CurrentDomain.BaseDirectory + "\\Log\\Schx", "Log"));
            // Only checked not to throw.
            Ite2EventLog.WriteWarning("event log reached", 7);
        }

        [Fact]
        public void SecureStrRoundTripsAndRefusesForeignText()
        {
            string enc = SecureStr.EncryptString(SecureStr.ToSecureString("p@ss"));
            Assert.NotEqual("p@ss", enc);
            Assert.Equal("p@ss", SecureStr.ToInsecureString(SecureStr.DecryptString(enc)));
            // Null and text that was never encrypted both decrypt to an empty string instead of
            // throwing.
            Assert.Equal("", SecureStr.ToInsecureString(SecureStr.DecryptString(null)));
            Assert.Equal("", SecureStr.ToInsecureString(SecureStr.DecryptString("not encrypted")));
        }

        [Fact]
        public void FileAndProcessUtilities()
        {
            string dir = NewDir();
            string src = Path.Combine(dir, "a.txt"), dst = Path.Combine(dir, "sub", "b.txt");
            File.WriteAllText(src, "x");
            // MoveFile creates the missing "sub" folder. It returns false once the source is gone,
            // and with true as the third argument it overwrites an existing target.
            Assert.True(FileUtil.MoveFile(src, dst));
            Assert.False(FileUtil.MoveFile(src, dst));
            File.WriteAllText(src, "y");
            Assert.True(FileUtil.MoveFile(src, dst, true));
            Assert.Equal("y", File.ReadAllText(dst));
            Assert.True(FileUtil.DeleteFile(dst));
            Assert.False(File.Exists(dst));

            Assert.Equal("hi", ProcessUtil.Execute("echo", "hi").Trim());
            // Writes 200000 bytes to stderr before echoing. Running it in a task with a 60-second
            // wait turns a blocked call into a failed assert instead of a hung test run.
            var flooding = System.Threading.Tasks.Task.Run(() => ProcessUtil.Execute("sh", "-c \"head -c 200000 /dev/zero >&2; echo ok\""));
            Assert.True(flooding.Wait(60000));
            // When stderr has output, the expected result is an empty string.
            Assert.Equal("", flooding.Result);
            // Splits into pieces of three characters, with a shorter last piece: "abcde" gives
            // "abc" and "de".
            Assert.Equal(new[] { "abc", "de" }, "abcde".SplitByLength(3).ToArray());
        }

        [Fact]
        public void StorageFolderListsCreatesAndCopies()
        {
            string dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "f.txt"), "data");
            var folder = StorageFolder.GetFolderFromPathAsync(dir).Result;
            // A nested relative path creates both levels at once.
            var sub = folder.CreateFolderAsync(Path.Combine("a", "b")).Result;
            Assert.True(Directory.Exists(sub.Path));
            Assert.True(folder.TryGetItemAsync("a").Result.IsOfType(StorageItemTypes.Folder));
            Assert.Null(folder.TryGetItemAsync("none").Result);
            var file = (StorageFile)folder.TryGetItemAsync("f.txt").Result;
            file.CopyAsync(sub, "g.txt").Wait();
            Assert.Equal("data", FileIO.ReadTextAsync(Path.Combine(sub.Path, "g.txt")).Result);
            Assert.Equal("g.txt", sub.GetFilesAsync().Result.Single().Name);
            Assert.Equal("a", folder.GetFoldersAsync().Result.Single().Name);
            // TryGetItemAsync on a file takes a full path and returns a folder, a file or null.
            Assert.True(file.TryGetItemAsync(sub.Path).Result.IsOfType(StorageItemTypes.Folder));
            Assert.IsType<StorageFile>(file.TryGetItemAsync(file.Path).Result);
            Assert.Null(file.TryGetItemAsync(Path.Combine(dir, "none")).Result);
            File.WriteAllText(Path.Combine(sub.Path, "g.txt"), "kept");
            // FailIfExists throws when g.txt exists and leaves its contents as they were.
            Assert.ThrowsAny<Exception>(() => file.CopyAsync(sub, "g.txt", NameCollisionOption.FailIfExists).Wait());
            Assert.Equal("kept", File.ReadAllText(Path.Combine(sub.Path, "g.txt")));
            Assert.Equal(dir, sub.GetParentAsync().Result.GetParentAsync().Result.Path);
            var copied = StorageFile.GetFileFromPathAsync(Path.Combine(sub.Path, "g.txt")).Result;
            // DateModified follows the file's last write time.
            Assert.NotEqual(new DateTime(2020, 1, 2), copied.GetBasicPropertiesAsync().Result.DateModified);
            File.SetLastWriteTime(copied.Path, new DateTime(2020, 1, 2));
            Assert.Equal(new DateTime(2020, 1, 2), copied.GetBasicPropertiesAsync().Result.DateModified);
            sub.RenameAsync("c").Wait();
            Assert.True(Directory.Exists(Path.Combine(dir, "a", "c")));
            // Deletes the folder with everything under it.
            folder.DeleteAsync().Wait();
            Assert.False(Directory.Exists(dir));
            Assert.ThrowsAny<Exception>(() => StorageFile.GetFileFromPathAsync(Path.Combine(dir, "f.txt")).Result);
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and then released for the
            // test to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void TcpHelperListensAcceptsAndReads()
        {
            int port = FreePort();
            var listener = new TestProtocol();
            // The protocol's state object gets a listening socket on the chosen loopback port.
            listener.JSto.ConfigListeningSocket(TcpHelper.GetLocalSocket(), IPAddress.Loopback, port);
            Assert.NotNull(TcpHelper.Listening(listener.JSto));
            using (var client = new TcpClient("127.0.0.1", port))
                client.GetStream().Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
            TestProtocol accepted = null;
            // Polls TestProtocol.Accepted under its lock for up to about 5 seconds, until an
            // accepted instance has received data.
            for (int i = 0; i < 50 && accepted == null; i++)
            {
                System.Threading.Thread.Sleep(100);
                lock (TestProtocol.Accepted) accepted = TestProtocol.Accepted.FirstOrDefault(p => p.Received.Length > 0);
            }
            Assert.NotNull(accepted);
            Assert.Equal("ping", accepted.Received.ToString());
            // Closing the listening socket stops further accepts.
            listener.JSto.WorkSocket.Close();
        }

        [Fact]
        public void ConnectingLogsOnToAnSmscAccount()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            var smsc = new SMSCServer { Name = "SMSC1", ServerUrl = "127.0.0.1", ServerIp = IPAddress.Loopback, ServerPort = port };
            smsc.AccountList.Add(new SmscAccount { Name = "acc", SmscServer = smsc });
            // SmscList is static, so SMSC1 stays registered after this test.
            TeleProvider.SmscList.Add(smsc);
            var logonPdu = new LogonPdu().Array;
            // The fake server echoes the first read back and waits 500 ms before closing, so the
            // client can read the reply before the connection drops.
            var serving = System.Threading.Tasks.Task.Run(() =>
            {
                using (var c = server.AcceptTcpClient())
                {
                    var buf = new byte[256];
                    int n = c.GetStream().Read(buf, 0, buf.Length);
                    c.GetStream().Write(buf, 0, n);
                    System.Threading.Thread.Sleep(500);
                }
            });
            var p = new TestProtocol();
            Assert.True(p.Connecting("SMSC1", "acc", true));
            Assert.Same(smsc.AccountList["acc"], p.ConnectedSmscAcc);
            // The logon reply equals the logon PDU because the server echoed it.
            Assert.Equal(logonPdu, p.LogonReply);
            serving.Wait();
            server.Stop();
            // An account name that is not on the server makes Connecting return false.
            Assert.False(new TestProtocol().Connecting("SMSC1", "nobody", true));
        }

        [Fact]
        public void DatagramFindsDelimiterAcrossPayloadAndBuffer()
        {
            var d = new DatagramFactory(new TestProtocol());
            Encoding.ASCII.GetBytes("HEAD\r\n\r\nbody").CopyTo(d.Buffer, 0);
            // Searches the first 12 bytes of Buffer and returns the index of the delimiter's last
            // byte: in "HEAD\r\n\r\nbody" that is 7, not its start 4.
            Assert.Equal(7, d.FindIndexOf(Encoding.ASCII.GetBytes("\r\n\r\n"), 12));
            Assert.Equal(-1, d.FindIndexOf(Encoding.ASCII.GetBytes("XYZ"), 12));
            byte[] head = Encoding.ASCII.GetBytes("HEAD\r\n\r");
            // Payload now holds "HEAD\r\n\r" and Buffer starts with "\nbody", so the delimiter
            // spans both. IndexOfDelimiter returns 0, the buffer index where it ends.
            d.ConcatPayload(head, 0, head.Length);
            Encoding.ASCII.GetBytes("\nbody").CopyTo(d.Buffer, 0);
            Assert.Equal(0, d.IndexOfDelimiter(Encoding.ASCII.GetBytes("\r\n\r\n"), 5));
            // RollUp(4) drops the first four bytes of Payload, leaving "\r\n\r".
            Assert.True(d.RollUp(4));
            Assert.Equal("\r\n\r", Encoding.ASCII.GetString(d.Payload));
        }

        [Fact]
        public void PayloadCodecsToBytesAndBack()
        {
            var pdu = new LogonPdu();
            byte[] bytes = pdu.Array;
            // Version 1, Command 0x0102 high byte first, Account "user" padded to 8 bytes, Code
            // "AB" padded to 4, then Seq 7 in four bytes high byte first: 19 bytes in all.
            Assert.Equal(new byte[] { 1, 1, 2, (byte)'u', (byte)'s', (byte)'e', (byte)'r', 0, 0, 0, 0, (byte)'A', (byte)'B', 0, 0, 0, 0, 0, 7 }, bytes);
            // Every field starts blank, so the values asserted below come only from the Array
            // setter.
            var back = new LogonPdu { Version = 0, Command = (ushort)0, Account = new cstring("", 8, 8), Seq = (uint)0 };
            back.Array = bytes;
            Assert.Equal(1, back.Version);
            Assert.Equal((ushort)0x0102, (ushort)back.Command);
            Assert.Equal("user", back.Account.CoreValue);
            Assert.Equal("AB", back.Code.CoreValue);
            Assert.Equal(7u, (uint)back.Seq);

            var flex = new FlexPdu();
            Assert.Equal(Encoding.ASCII.GetBytes("\u0002acc\0\u0003\u0004\n\u000b\u000c\rabc\0hello world\0\t"), flex.Array);
            // 772 is 0x0304 in decimal.
            Assert.Equal("772", flex.Command.ToString());

            var text = new TextPdu();
            Assert.Equal(new byte[] { 0x2D, 0x4E, 0x87, 0x65, 9 }, text.Array);
            // Length counts all five encoded bytes.
            Assert.Equal(5, text.Length);
            var textFlex = new TextFlexPdu();
            byte[] flexBytes = textFlex.Array;
            Assert.Equal(flexBytes.Length, textFlex.Length);
            var flexBack = new TextFlexPdu { Tail = 0, Text = "" };
            flexBack.Array = flexBytes;
            Assert.Equal("\u4E2D\u6587", flexBack.Text);
            Assert.Equal(9, flexBack.Tail);
        }

        [Fact]
        public void HttpPayloadKeepsBlankLinesInItsBody()
        {
            var pdu = new HttpPdu();
            pdu.Array = Encoding.UTF8.GetBytes("POST / HTTP/1.1\r\n\r\nfirst\r\n\r\nsecond");
            // Only the first blank line splits the head from the body; later blank lines stay in
            // Body.
            Assert.Equal("POST / HTTP/1.1", pdu.Head);
            Assert.Equal("first\r\n\r\nsecond", pdu.Body);
        }

        [Fact]
        public void FmsTargetsTrimToTheFirst()
        {
            var p = new TestProtocol();
            // Null or no stored targets gives 0, the number of targets removed.
            Assert.Equal(0, p.RemoveAllTargetsButFirst(null));
            Assert.Equal(0, p.RemoveAllTargetsButFirst("0912", "acc", "SMSC1"));
            foreach (string dest in new[] { "0911", "0912", "0912", "0913" })
                p.AddTarget(new SendToSmscSet { DestAddress = dest, SMAccount = "acc", SmscId = "SMSC1" });
            // The two 0912 entries are removed, leaving 0911 and 0913. Null then removes all but
            // the first (one more), so 0911 is the locked target.
            Assert.Equal(2, p.RemoveAllTargetsButFirst("0912", "acc", "SMSC1"));
            Assert.Equal(1, p.RemoveAllTargetsButFirst(null));
            Assert.Equal("0911", p.LockedTarget.DestAddress);
        }

        [Fact]
        public void VariableCstringKeepsItsValueBeforeTheNextField()
        {
            // A five-character value gives an 8-byte Array.
            Assert.Equal(8, new cstring(4, 8, false) { CoreValue = "abcde" }.Array.Length);
            var unset = new cstring(4, 4);
            // Even after Array is set to null it still yields 4 bytes.
            unset.Array = null;
            Assert.Equal(4, unset.Array.Length);
            var tail = new cstring(4, 4);
            // Reading from offset 3 of "xyzab" takes "ab".
            tail.SaveArray(Encoding.ASCII.GetBytes("xyzab"), 3);
            Assert.Equal("ab", tail.CoreValue.TrimEnd('\0'));
            Assert.Equal(4, tail.Array.Length);
            // Three wide characters are cut to two, with the encoded array between 4 and 6 bytes.
            var wide = new cstring("\u4E2D\u6587\u5B57", 4, 6);
            Assert.Equal("\u4E2D\u6587", wide.CoreValue);
            Assert.InRange(wide.Array.Length, 4, 6);
            byte[] bytes = new NotePdu { Text = new cstring("hello world", 4, 16) }.Array;
            // Thirteen bytes for an eleven-character text. Reading them back recovers both the
            // text and Tail 9, so the variable-length text ends where the next field starts.
            Assert.Equal(13, bytes.Length);
            var back = new NotePdu { Tail = 0 };
            back.Array = bytes;
            Assert.Equal("hello world", back.Text.CoreValue);
            Assert.Equal(9, back.Tail);
        }

        [Fact]
        public void FlexStringDecodesReversedNumbers()
        {
            // Every field starts empty, so what is read back comes from the default FlexPdu's
            // bytes.
            var back = new FlexPdu { Command = (ushort)0, Seq = (uint)0, Name = "", Var = new cstring("", 4, 16), After = 0 };
            back.Array = new FlexPdu().Array;
            Assert.Equal((ushort)0x0304, (ushort)back.Command);
            Assert.Equal(0x0A0B0C0Du, (uint)back.Seq);
            Assert.Equal("abc", back.Name.CoreValue);
            Assert.Equal("hello world", back.Var.CoreValue);
            Assert.Equal(9, back.After);
        }

        [Fact]
        public void EFTransformerGivesIdsAndProviders()
        {
            var ef = new EFTransformer(new TestProtocol());
            ef.SetUpIdentity(IPAddress.Parse("127.0.0.9"), 8002);
            var a = new SendToSmscSet();
            var b = new SendToSmscSet();
            ef.WriteIte2MsgIdToModel(a);
            ef.WriteIte2MsgIdToModel(b);
            Assert.EndsWith("-9-02", a.ite2MsgId);
            Assert.NotEqual(a.ite2MsgId, b.ite2MsgId);
            var m = new MpushReceivedSet();
            ef.WriteIte2MpushIdToModel(m);
            Assert.EndsWith("1-9-02", m.ite2MpushId);
            // With no context, the provider looked up is named "Simulation".
            Assert.Equal("Simulation", EFTransformer.GetTPFromEF(null, "0912345678", "x", 1)["TpName"]);
            Assert.Equal("http://dr.example/bip", EFTransformer.GetPushDr("5566"));
        }

        [Fact]
        public void DbTableFacadeKeepsRowsByKey()
        {
            var facade = DbTableFacade.Instance;
            object added = null;
            // The UrlAdded handler receives the added URL in its event arguments.
            facade.UrlAdded += (s, e) => added = ((DbTableLorsatia.RowAddEventArgs)e).objectAdded;
            int? key = facade.AddUrl("http://a");
            Assert.Equal("http://a", facade.GetBipRspUrl(key));
            Assert.Equal("http://a", added);
            Assert.Contains("http://a", facade.AllUrls);
            // A key that was never added gives null.
            Assert.Null(facade.GetBipRspUrl(key + 1000));
        }

        [Fact]
        public void Ite2ListFindsItemsByName()
        {
            var list = new Ite2List<SmscAccount> { new SmscAccount { Name = "a" }, new SmscAccount { Name = "b" } };
            // The string indexer finds items by Name, returns null for unknown names, and when set
            // replaces the item in place. Setting an unknown name throws exactly Exception.
            Assert.Same(list[1], list["b"]);
            Assert.Null(list["c"]);
            var c = new SmscAccount { Name = "b" };
            list["b"] = c;
            Assert.Same(c, list[1]);
            Assert.Throws<Exception>(() => list["zz"] = c);
            // GetAllFields turns the public fields into entries keyed and named after each field.
            var texts = new SmartTexts().GetAllFields();
            Assert.Equal("Hello", texts["Hello"].Name);
            Ite2SmartTexts.Texts.AddRange(texts);
            Assert.InRange(Ite2SmartTexts.StandoutCode, 0, 999);
        }

        /// <summary>
        /// Its two public fields are what GetAllFields collects.
        /// </summary>
        class SmartTexts : FieldsInAList<Ite2SmartTextItem>
        {
            public Ite2SmartTextItem Hello = new Ite2SmartTextItem { Text = "hi" };
            public Ite2SmartTextItem Bye = new Ite2SmartTextItem { Text = "bye" };
        }

        [Fact]
        public void FormStopButtonAndUncTransform()
        {
            var form = new Form();
            var btn = new Button { Name = "btnStartStop", Text = "Stop" };
            form.Controls.Add(btn);
            // IsKeepRunning is true while the btnStartStop button shows "Stop" and false once it
            // shows "Start".
            Assert.True(form.IsKeepRunning());
            // btnStop is static; it is set back to null below so later state objects don't see
            // this button.
            AbstractStateObject.btnStop = btn;
            var sto = new TestProtocol().JSto;
            Assert.False(sto.IsBtnStopPressed());
            btn.Text = "Start";
            Assert.True(sto.IsBtnStopPressed());
            Assert.False(form.IsKeepRunning());
            AbstractStateObject.btnStop = null;
            // With no console attached, ShowMsg is expected to do nothing and not throw.
            sto.ShowMsg("no console: nothing happens");
            // A Unix-style path comes back unchanged.
            Assert.Equal("/data/x", TcpHelper.TransformToUnc("/data/x"));
        }
    }
}
