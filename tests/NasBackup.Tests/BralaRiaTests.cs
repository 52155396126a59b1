/*
 * Tests the BralaRia listener, its packets and its configuration singletons. The static
 * constructor writes the Solter XML file before any test reads it. Submit requests are built by
 * ResponsePacket inside a separate AppDomain and posted over a raw TCP socket to port 18002.
 * Config singletons are reset by clearing their private static _instance field through reflection,
 * so the next Instance reloads from disk. Tests that delete or truncate a config file write it
 * back before they end.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BralaRia;
using BralaRia.Config;
using CalraTor;
using Xunit;

namespace NasBackup.Tests
{
    public class BralaRiaTests
    {
        /// <summary>
        /// Kept beside the test binaries under the name the Solter class itself defines.
        /// </summary>
        static readonly string solterFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Solter.XMLCONFIGFILENAME);

        static BralaRiaTests()
        {
            // SolterLoadsItsConfigAndCreatesAMissingOne asserts these exact values: the watched
            // path, the target and three copies.
            File.WriteAllText(solterFile, "<?xml version=\"1.0\"?><FileIOConfig><WatchedPaths><Path PathName=\"/data/docs\" IsFile=\"false\" Recursive=\"true\" /></WatchedPaths>"
                + "<TargetPath>/nas/backup</TargetPath><UserName>u</UserName><NumberofCopies>3</NumberofCopies><Period>day</Period></FileIOConfig>");
        }

        /// <summary>
        /// ResponsePacket.Array as a client builds it. It calls System.Web's HttpUtility, which under Mono puts the
        /// web configuration in place of this domain's: it is built in a domain of its own.
        /// </summary>
        static byte[] SubmitRequest(string targetNo)
        {
            // Reusing this domain's setup lets the new domain find the same assemblies and base
            // directory.
            var domain = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack takes a delegate with no arguments, so the input and the result pass
                // through the domain's named data slots.
                domain.SetData("targetNo", targetNo);
                domain.DoCallBack(BuildSubmitRequest);
                return (byte[])domain.GetData("request");
            }
            finally { AppDomain.Unload(domain); }
        }

        static void BuildSubmitRequest()
        {
            // Static fields belong to each AppDomain, so these settings apply only inside the
            // client domain.
            ResponsePacket.WebApiIp = "127.0.0.1";
            ResponsePacket.WebApiPort = 18002;
            AppDomain.CurrentDomain.SetData("request", new ResponsePacket { targetNo = (string)AppDomain.CurrentDomain.GetData("targetNo") }.Array);
        }

        static string Post(byte[] request)
        {
            using (var client = new TcpClient("127.0.0.1", 18002))
            {
                var stream = client.GetStream();
                // Without a timeout a server that stops sending would block Read forever; after 10
                // seconds Read throws instead.
                stream.ReadTimeout = 10000;
                stream.Write(request, 0, request.Length);
                var text = new StringBuilder();
                var buf = new byte[4096];
                int n;
                // Stops at the chunked-encoding terminator "0\r\n\r\n" or when the server closes
                // the connection and Read returns 0. The check comes first, so no read is made
                // after the terminator.
                while (!text.ToString().EndsWith("0\r\n\r\n") && (n = stream.Read(buf, 0, buf.Length)) > 0)
                    text.Append(Encoding.UTF8.GetString(buf, 0, n));
                return text.ToString();
            }
        }

        [Fact]
        public void ListenerAnswersSubmitRequestsWithNewMessageIds()
        {
            Program.Start();
            try
            {
                string first = Post(SubmitRequest("0912345678"));
                Assert.StartsWith("HTTP/1.1 200 OK\r\n", first);
                Assert.Contains("Transfer-Encoding: chunked", first);
                Assert.Contains("<ResultCode>00000</ResultCode>", first);
                // A POST that is not a submit request gets an empty string: the server closes the
                // connection without sending anything.
                Assert.Equal("", Post(Encoding.ASCII.GetBytes("POST / HTTP/1.1\r\nContent-Length: 3\r\n\r\nabc")));
                var allocator = MainTaskAsync.Init(null);
                // The same address, port and MYTPID give back the same allocated object.
                Assert.Same(allocator.Allocate(IPAddress.Loopback, 18002, AbstractHttpListener.MYTPID), allocator.Allocate(IPAddress.Loopback, 18002, AbstractHttpListener.MYTPID));
                string second = Post(SubmitRequest("0912345678"));
                string id = "<MessageId>(.+)</MessageId>";
                // Two identical requests still get different MessageId values.
                Assert.NotEqual(Regex.Match(first, id).Groups[1].Value, Regex.Match(second, id).Groups[1].Value);
            }
            finally { Program.Stop(); }
            // Once stopped, nothing listens on 18002 any more, so connecting throws.
            Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", 18002));
            // The static stop flag is cleared so services can start again later in the run.
            AbstractStateObject.StopService = false;
        }

        [Fact]
        public void SolterLoadsItsConfigAndCreatesAMissingOne()
        {
            var config = Solter.Instance.Config;
            Assert.Equal("/nas/backup", config.TargetPath);
            // TargetUnc comes out equal to TargetPath for this path.
            Assert.Equal("/nas/backup", config.TargetUnc);
            Assert.Equal("/data/docs", config.WatchedPaths[0].PathName);
            Assert.True(config.WatchedPaths[0].Recursive);
            Assert.Equal(3, config.NumberOfCopies);
            File.Delete(solterFile);
            // Save writes the file again after it was deleted.
            config.Save();
            Assert.Contains("<TargetPath>/nas/backup</TargetPath>", File.ReadAllText(solterFile));

            File.Delete(solterFile);
            // Clearing _instance makes the next Instance read the disk again instead of returning
            // the cached object.
            typeof(Ite2XmlConfig).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // With no file, Instance falls back to defaults (WORKGROUP, one copy) and writes them
            // out.
            var created = Ite2XmlConfig.Instance;
            Assert.Equal("WORKGROUP", created.DomainName);
            Assert.Equal(1, created.NumberOfCopies);
            Assert.True(File.Exists(solterFile));
            string written = File.ReadAllText(solterFile);
            typeof(Ite2XmlConfig).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Equal("WORKGROUP", Ite2XmlConfig.Instance.DomainName);
            // A second load of that file leaves it unchanged byte for byte.
            Assert.Equal(written, File.ReadAllText(solterFile));

            File.WriteAllText(solterFile, written.Substring(0, written.Length / 2));
            typeof(Ite2XmlConfig).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // A truncated file makes Instance throw, and the broken file is left as it was rather
            // than overwritten.
            Assert.ThrowsAny<Exception>(() => Ite2XmlConfig.Instance);
            Assert.Equal(written.Substring(0, written.Length / 2), File.ReadAllText(solterFile));
            File.WriteAllText(solterFile, written);
        }

        [Fact]
        public void Fms2015SectionLoadsSavesAndIsCreatedWhenAbsent()
        {
            Fms2015Section();
            Assert.Equal("TeleProviders.xml", System.Configuration.ConfigurationManager.AppSettings["TeleProviders"]);
        }

        static void Fms2015Section()
        {
            var section = Fms2015.Config.Config.Instance;
            Assert.Equal(1, section.Stratus);
            Assert.Equal("SolterBackup.xml", section.Ite2XmlSetting.Path);
            section.Stratus = 2;
            section.Save();
            // The section lives in the config file named after the library's assembly, with
            // ".config" added.
            string configFile = typeof(Fms2015.Config.Config).Assembly.Location + ".config";
            string kept = File.ReadAllText(configFile);
            Assert.Contains("stratus=\"2\"", kept);

            File.Delete(configFile);
            typeof(Fms2015.Config.Config).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            try
            {
                Assert.NotNull(Fms2015.Config.Config.Instance);
                // With the file deleted, Instance creates a new one that contains FMS2015.
                Assert.Contains("FMS2015", File.ReadAllText(configFile));
            }
            finally { File.WriteAllText(configFile, kept.Replace("stratus=\"2\"", "stratus=\"1\"")); }
        }

        [Fact]
        public void PacketsWorkerAndCellNumbers()
        {
            var request = new RequestPacket { Array = SubmitRequest("0911222333") };
            // Setting Array splits the bytes into Head, which ends at the blank line, and Body,
            // which starts with "xml=".
            Assert.StartsWith("POST /mpushapi/smssubmit HTTP/1.1\r\n", request.Head);
            Assert.EndsWith("\r\n\r\n", request.Head);
            Assert.StartsWith("xml=<?xml", request.Body);
            Assert.Contains("<DestAddress>0911222333</DestAddress>", request.Body);
            Assert.Equal(request.Head + request.Body, Encoding.UTF8.GetString(request.Array));

            var listener = new HttpNasListener();
            var worker = (NasListenerWorker)NasListenerWorker.GetProtocolWorker(listener);
            // GetProtocolWorker returns one worker per listener.
            Assert.Same(worker, NasListenerWorker.GetProtocolWorker(listener));
            worker.CreateEFWithDatagram(listener, SubmitRequest("0911222333"));
            var sc = worker.BuildTargetSendToSmsc(listener, 1, 2);
            Assert.Equal(10, sc.LifeCountdown);
            Assert.Equal(2, sc.DRCtrlFlag);
            Assert.Equal("000", sc.DestAddress);
            Assert.Equal(listener.MpushReceivedData.ite2MpushId, sc.ite2MpushId);
            Assert.Equal("N/A", sc.SmscId);
            // The cell-number-error dictionary leads to an AParty of "Failed".
            Assert.Equal("Failed", GsmBuildData.BuildSendToSmscData(listener, GsmBuildData.AccDicForCellNoError()).AParty);

            // Ten-digit numbers starting 09 are accepted, also with a +886 or 886 prefix. Letters,
            // short numbers, a 02 prefix and an empty string are refused.
            Assert.True(GsmBuildData.CellNoNormalize("0912345678"));
            Assert.False(GsmBuildData.CellNoNormalize("09123a5678"));
            Assert.True(GsmBuildData.CellNoNormalize("+886912345678"));
            Assert.False(GsmBuildData.CellNoNormalize("+8869-12"));
            Assert.True(GsmBuildData.CellNoNormalize("886912345678"));
            Assert.False(GsmBuildData.CellNoNormalize("8869x"));
            Assert.False(GsmBuildData.CellNoNormalize("0212345678"));
            Assert.False(GsmBuildData.CellNoNormalize(""));
        }
    }
}
