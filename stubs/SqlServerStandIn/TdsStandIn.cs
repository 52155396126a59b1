// A plain SQL Server stand-in: SQL Server cannot be had here and no registry serves one.
// It listens on 127.0.0.1, speaks enough TDS 7.4 for SqlClient to log in (no encryption), and acknowledges
// each SQL batch or parameterized call (sp_executesql) with one affected row. It keeps no tables and answers
// no queries; it writes what it received, the command text and the parameter values, one line a command.
//   mono SqlServerStandIn.exe [port] [log file]      (default port 1433, log to the console)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsStandIn
    {
        private readonly TcpListener listener;
        private readonly TextWriter log;

        public TdsStandIn(int port, TextWriter log)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.log = log;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        if (type == 0x12) Send(stream, PreloginResponse());
                        else if (type == 0x10) Send(stream, LoginResponse());
                        else if (type == 0x01) { Write("BATCH " + Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message))); Send(stream, Done(0xFD, 0x0010, 0xC3, 1)); }
                        else if (type == 0x03) { Write(ReadRpc(message)); Send(stream, Concat(Done(0xFF, 0x0011, 0xC3, 1), new byte[] { 0x79, 0, 0, 0, 0 }, Done(0xFE, 0x0000, 0xE0, 0))); }
                        else if (type == 0x06) Send(stream, Done(0xFD, 0x0020, 0, 0));
                        else Send(stream, Done(0xFD, 0x0000, 0, 0));
                    }
                }
                catch (IOException) { }
                catch (Exception ex) { Write("ERROR " + ex.Message); }
            }
        }

        private void Write(string line)
        {
            lock (log)
            {
                log.WriteLine(line);
                log.Flush();
            }
        }

        /// <summary>One whole message: the payloads of its packets up to the end-of-message one.</summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] payload = ReadExactly(stream, length - 8);
                if (payload == null) return null;
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        /// <summary>Sends a tabular-result message in one packet.</summary>
        private static void Send(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            byte[] packet = new byte[length];
            packet[0] = 0x04;
            packet[1] = 0x01;
            packet[2] = (byte)(length >> 8);
            packet[3] = (byte)length;
            packet[6] = 1;
            payload.CopyTo(packet, 8);
            stream.Write(packet, 0, length);
            stream.Flush();
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (byte[] p in parts) all.Write(p, 0, p.Length);
            return all.ToArray();
        }

        /// <summary>PRELOGIN answer: version, encryption not supported, no instance, no MARS.</summary>
        private static byte[] PreloginResponse()
        {
            // The second option always says encryption is not supported, so a client that demands
            // encryption cannot connect to this stub. SQL Server can encrypt.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var head = new MemoryStream();
            var data = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                head.WriteByte((byte)i);
                head.WriteByte((byte)((offset + data.Length) >> 8));
                head.WriteByte((byte)(offset + data.Length));
                head.WriteByte(0);
                head.WriteByte((byte)options[i].Length);
                data.Write(options[i], 0, options[i].Length);
            }
            head.WriteByte(0xFF);
            return Concat(head.ToArray(), data.ToArray());
        }

        private static byte[] LoginResponse()
        {
            var ack = new MemoryStream();
            ack.WriteByte(1);
            ack.Write(new byte[] { 0x74, 0, 0, 0x04 }, 0, 4);
            byte[] name = BVarChar("SqlServerStandIn");
            ack.Write(name, 0, name.Length);
            ack.Write(new byte[] { 15, 0, 0x07, 0xD0 }, 0, 4);
            byte[] collation = Token(0xE3, new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            return Concat(EnvChange(1, "master", "master"), collation, EnvChange(4, "4096", "4096"), Token(0xAD, ack.ToArray()), Done(0xFD, 0, 0, 0));
        }

        private static byte[] EnvChange(byte type, string newValue, string oldValue)
        {
            return Token(0xE3, Concat(new[] { type }, BVarChar(newValue), BVarChar(oldValue)));
        }

        private static byte[] Token(byte token, byte[] body)
        {
            return Concat(new[] { token, (byte)body.Length, (byte)(body.Length >> 8) }, body);
        }

        private static byte[] BVarChar(string s)
        {
            return Concat(new[] { (byte)s.Length }, Encoding.Unicode.GetBytes(s));
        }

        private static byte[] Done(byte token, int status, int curCmd, long rowCount)
        {
            return Concat(new[] { token, (byte)status, (byte)(status >> 8), (byte)curCmd, (byte)(curCmd >> 8) }, BitConverter.GetBytes(rowCount));
        }

        private static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        /// <summary>"RPC sp_executesql: command text | @name=value, ..."</summary>
        private static string ReadRpc(byte[] m)
        {
            int at = SkipHeaders(m);
            string proc;
            int nameLength = BitConverter.ToUInt16(m, at);
            at += 2;
            if (nameLength == 0xFFFF)
            {
                int id = BitConverter.ToUInt16(m, at);
                at += 2;
                proc = id == 10 ? "sp_executesql" : "proc#" + id;
            }
            else
            {
                proc = Encoding.Unicode.GetString(m, at, nameLength * 2);
                at += nameLength * 2;
            }
            at += 2;
            var values = new List<string>();
            string text = null;
            for (int index = 0; at < m.Length && m[at] != 0xFF && m[at] != 0xFE; index++)
            {
                int n = m[at++];
                string name = Encoding.Unicode.GetString(m, at, n * 2);
                at += n * 2 + 1;
                object value = ReadValue(m, ref at);
                if (proc == "sp_executesql" && index == 0) text = (string)value;
                else if (proc != "sp_executesql" || index > 1)
                    values.Add(name + "=" + (value == null ? "NULL" : value is byte[] ? "0x" + BitConverter.ToString((byte[])value).Replace("-", "") : value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff") : value.ToString()));
            }
            return "RPC " + proc + ": " + text + " | " + string.Join(", ", values);
        }

        /// <summary>Reads TYPE_INFO and the value of one parameter.</summary>
        private static object ReadValue(byte[] m, ref int at)
        {
            byte type = m[at++];
            switch (type)
            {
                case 0x26: case 0x6F: case 0x2B: case 0x29:
                    {
                        at++;
                        int len = m[at++];
                        if (len == 0) return null;
                        byte[] data = new byte[len];
                        Array.Copy(m, at, data, 0, len);
                        at += len;
                        if (type == 0x26) return len == 2 ? BitConverter.ToInt16(data, 0) : (object)BitConverter.ToInt32(data, 0);
                        if (type == 0x6F && len == 8)
                            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0);
                        return data;
                    }
                case 0xE7: case 0xA5:
                    {
                        int max = BitConverter.ToUInt16(m, at);
                        at += 2;
                        if (type == 0xE7) at += 5;
                        byte[] data = max == 0xFFFF ? ReadPlp(m, ref at) : ReadShort(m, ref at);
                        if (data == null || type == 0xA5) return data;
                        return Encoding.Unicode.GetString(data);
                    }
                default:
                    // Types outside this list end the connection in this stub, with the error
                    // logged by Serve. SQL Server accepts them.
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        private static byte[] ReadShort(byte[] m, ref int at)
        {
            int len = BitConverter.ToUInt16(m, at);
            at += 2;
            if (len == 0xFFFF) return null;
            byte[] data = new byte[len];
            Array.Copy(m, at, data, 0, len);
            at += len;
            return data;
        }

        private static byte[] ReadPlp(byte[] m, ref int at)
        {
            ulong total = BitConverter.ToUInt64(m, at);
            at += 8;
            if (total == ulong.MaxValue) return null;
            var data = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(m, at)) != 0)
            {
                at += 4;
                data.Write(m, at, chunk);
                at += chunk;
            }
            at += 4;
            return data.ToArray();
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            TextWriter log = args.Length > 1 ? (TextWriter)new StreamWriter(args[1], true) : Console.Out;
            new TdsStandIn(port, log).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
