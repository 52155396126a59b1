using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO.Pipes;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace NXCopy
{
    public static class TcpUtil
    {
        static int dCount = 0;
        static List<IPAddress> nasList = new List<IPAddress>(100);
        private static object locker = new object();
        private static Func<IPAddress, bool> SeekNasFunctor;

        public static IPAddress[] FindNas()
        {
            nasList.Clear();

            IPAddress[] ipAddrs = Dns.GetHostAddresses(Dns.GetHostName());
            IPAddress ipNasAddr = null;
            Byte[] bt = new Byte[] { 255, 255, 255, 255 };
            List<IPAddress> subipList = new List<IPAddress>(256);

            foreach (IPAddress ip in ipAddrs)
            {

                var bs = ip.GetAddressBytes();

                lock (locker)
                {
                    if (SeekNasFunctor == null)
                        SeekNasFunctor = new Func<IPAddress, bool>(SeekNas);
                }

                //If it's not local ip
                if (ip.AddressFamily != AddressFamily.InterNetworkV6 && bs[0] != 169)
                {
                    IPAddress subnetip = new IPAddress(new byte[] { 
                            bs[0], bs[1], bs[2], 0 });
                    if (subipList.Contains(subnetip))
                    {
                        continue;
                    }
                    subipList.Add(subnetip);

                    Interlocked.Exchange(ref dCount, 0);
                    for (int ipa = 1; ipa < 255; ipa++)
                    {
                        IPAddress n = new IPAddress(new byte[] { 
                                bs[0], bs[1], bs[2], (byte)ipa });

                        SeekNasFunctor.BeginInvoke(n, 
                            new AsyncCallback( testNasResult ), n );
  
                    }
                    Console.WriteLine("*********255**********");

                    int tlimit = 900;
                    while (dCount < 254
                        && tlimit-- > 0)
                    {
                        Thread.Sleep(200);
                    }
                 

                }//.end of not local
            }

            if (nasList.Count > 0)
                return nasList.ToArray();

            return null;
        }

        private static void testNasResult(IAsyncResult ipobj)
        {
            var n = (IPAddress)ipobj.AsyncState;
            Interlocked.Increment(ref dCount);
            try
            {
                bool lastedTest = SeekNasFunctor.EndInvoke(ipobj);
                if (lastedTest)
                {
                    lock (locker)
                    {
                        nasList.Add(n);
                    }
                }
          
            }
            catch
            {
            }
        }//.end of testResult

        private static bool SeekNas(IPAddress ip)
        {
            bool ret = false;

            WebClient wc = new WebClient();
            string url = @"http://" + ip.ToString() + "/PowerNAS/Index/Login.php";

                Stream objStream = null;
                try
                {
                    objStream = wc.OpenRead(url);

                    StreamReader objReader = new StreamReader(objStream);
                    string sLine = objReader.ReadToEnd();
                    if (!string.IsNullOrEmpty(sLine))
                    {
                        Console.WriteLine("------------" + ip + @" succeed");
                        ret = true;
                    }

                }
                catch {
                    Console.WriteLine(@"Connect failed: " + ip.ToString());
                }
                if (objStream != null)
                    objStream.Close();
                return ret;

        }




        private static IPAddress GetIpV4Address()
        {
            System.Net.IPHostEntry Host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            return GetIpV4Address(Host.HostName);
        }

        private static IPAddress GetIpV4Address(string hostName)
        {
            IPAddress[] ipaddrs = Dns.GetHostAddresses(hostName);
            IPAddress retAddr = null;
            Byte[] prevBtr = new Byte[] { 255, 255, 255, 255 };

            foreach (IPAddress ip in ipaddrs)
            {
                var bs = ip.GetAddressBytes();
                if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6
                    && bs[0] != 169)
                {
                    int i = 0;
                    foreach (Byte b in bs)
                    {
                        Byte pb = prevBtr[i++];
                        if (b > pb)
                            break;
                        else if (b < pb)
                        {
                            retAddr = ip;
                            bs.CopyTo(prevBtr, 0);
                        }
                        else
                        {
                            continue;
                        }

                    } //.end of foreach Byte

                }
            }

            return retAddr;
        } //.end of GetIpV4Address

    }
}
