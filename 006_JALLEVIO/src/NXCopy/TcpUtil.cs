/*
 * Looks for hosts on the machine's own IPv4 /24 subnets that answer a fixed HTTP login page.
 * FindNas probes all 254 host numbers of each subnet through asynchronous delegate calls to
 * SeekNas. Each completion runs testNasResult, which counts it in doneCount and adds a positive
 * address to nasList under locker. FindNas polls doneCount until every probe for the subnet has
 * reported or its wait runs out, then returns what was collected. GetIpV4Address separately picks
 * the lowest usable local IPv4 address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace NXCopy
{
    public static class TcpUtil
    {
        /// <summary>
        /// Completed probes for the subnet being scanned; reset to zero before each subnet and
        /// incremented from callback threads.
        /// </summary>
        static int doneCount = 0;
        /// <summary>
        /// Addresses that answered; written from callback threads, so every access goes through
        /// locker.
        /// </summary>
        static List<IPAddress> nasList = new List<IPAddress>(100);
        private static object locker = new object();
        /// <summary>
        /// Created once on first use and reused for every BeginInvoke and EndInvoke pair.
        /// </summary>
        private static Func<IPAddress, bool> SeekNasFunctor;

        public static IPAddress[] FindNas()
        {
            // Results from a previous call are dropped before scanning.
            lock (locker) nasList.Clear();

            IPAddress[] ipAddrs = Dns.GetHostAddresses(Dns.GetHostName());
            List<IPAddress> subipList = new List<IPAddress>(256);

            foreach (IPAddress ip in ipAddrs)
            {

                var ipBytes = ip.GetAddressBytes();

                lock (locker)
                {
                    if (SeekNasFunctor == null)
                        SeekNasFunctor = new Func<IPAddress, bool>(SeekNas);
                }

                //If it's not local ip
                if (ip.AddressFamily != AddressFamily.InterNetworkV6 && ipBytes[0] != 169)
                {
                    IPAddress subnetip = new IPAddress(new byte[] { 
                            ipBytes[0], ipBytes[1], ipBytes[2], 0 });
                    if (subipList.Contains(subnetip))
                    {
                        continue;
                    }
                    subipList.Add(subnetip);

                    // Reset per subnet so the wait below counts only this subnet's 254 probes.
                    Interlocked.Exchange(ref doneCount, 0);
                    // Hosts 1 to 254 skip the network (0) and broadcast (255) addresses of the
                    // /24.
                    for (int host = 1; host < 255; host++)
                    {
                        IPAddress candidate = new IPAddress(new byte[] { 
                                ipBytes[0], ipBytes[1], ipBytes[2], (byte)host });

                        // Each probe runs on a thread-pool thread; the candidate is passed as
                        // state so the callback knows which address it tested.
                        SeekNasFunctor.BeginInvoke(candidate, 
                            new AsyncCallback( testNasResult ), candidate );
  
                    }
                    Console.WriteLine("*********255**********");

                    // 900 steps of 200 ms cap the wait at 180 seconds per subnet; the loop ends
                    // sooner once all 254 callbacks have counted themselves.
                    int waitSteps = 900;
                    while (doneCount < 254
                        && waitSteps-- > 0)
                    {
                        Thread.Sleep(200);
                    }
                 

                }//.end of not local
            }

            lock (locker)
                if (nasList.Count > 0)
                    return nasList.ToArray();

            // Returns null rather than an empty array when nothing answered.
            return null;
        }

        private static void testNasResult(IAsyncResult ar)
        {
            var candidate = (IPAddress)ar.AsyncState;
            // Counted before EndInvoke, so a probe counts as done whether it matched, failed or
            // threw.
            Interlocked.Increment(ref doneCount);
            try
            {
                // EndInvoke returns SeekNas's result or rethrows its exception, which the empty
                // catch discards.
                bool isNas = SeekNasFunctor.EndInvoke(ar);
                if (isNas)
                {
                    lock (locker)
                    {
                        nasList.Add(candidate);
                    }
                }
          
            }
            catch
            {
            }
        }//.end of testResult

        /// <summary>
        /// Requests the login page over plain HTTP on port 80; a non-empty response body counts as
        /// a match. Connection errors, timeouts and HTTP error statuses raise WebException from
        /// OpenRead, which is caught, so the result is false.
        /// </summary>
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




        /// <summary>
        /// Resolves this machine's host name and delegates to the overload below.
        /// </summary>
        private static IPAddress GetIpV4Address()
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            return GetIpV4Address(hostEntry.HostName);
        }

        /// <summary>
        /// Returns the numerically lowest IPv4 address whose first byte is not 169, or null if
        /// there is none.
        /// </summary>
        private static IPAddress GetIpV4Address(string hostName)
        {
            IPAddress[] ipaddrs = Dns.GetHostAddresses(hostName);
            IPAddress retAddr = null;
            Byte[] lowestIp = new Byte[] { 255, 255, 255, 255 };

            foreach (IPAddress ip in ipaddrs)
            {
                var ipBytes = ip.GetAddressBytes();
                if (ip.AddressFamily != AddressFamily.InterNetworkV6
                    && ipBytes[0] != 169)
                {
                    int i = 0;
                    foreach (Byte b in ipBytes)
                    {
                        Byte lowestByte = lowestIp[i++];
                        if (b > lowestByte)
                            break;
                        else if (b < lowestByte)
                        {
                            retAddr = ip;
                            ipBytes.CopyTo(lowestIp, 0);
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
