using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tordalor.Tests
{
    /// <summary>
    /// A tiny DNS server on a free loopback UDP port answering SRV queries from Records: a name
    /// mapped to records gets them, a name mapped to null gets SERVFAIL, any other name NXDOMAIN.
    /// </summary>
    sealed class DnsSrvResponder : IDisposable
    {
        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private int _queries;

        /// <summary>Each record: priority, weight, port, target, ttl.</summary>
        public readonly Dictionary<string, object[][]> Records = new Dictionary<string, object[][]>(StringComparer.OrdinalIgnoreCase);

        public int Queries { get { return _queries; } }
        public int Port { get { return ((IPEndPoint)_udp.Client.LocalEndPoint).Port; } }

        public DnsSrvResponder()
        {
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] query = _udp.Receive(ref from);
                    Interlocked.Increment(ref _queries);
                    byte[] answer = Answer(query);
                    _udp.Send(answer, answer.Length, from);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        private byte[] Answer(byte[] query)
        {
            int end = 12;
            var labels = new List<string>();
            for (int length = query[end]; length != 0; length = query[end])
            {
                labels.Add(Encoding.ASCII.GetString(query, end + 1, length));
                end += length + 1;
            }
            end += 5; // root label, type, class
            object[][] records;
            bool known;
            lock (Records)
                known = Records.TryGetValue(string.Join(".", labels), out records);
            records = records ?? new object[0][];
            var reply = new MemoryStream();
            reply.Write(query, 0, 2);
            Write16(reply, 0x8180 | (!known ? 3 : records.Length == 0 ? 2 : 0));
            foreach (int count in new[] { 1, records.Length, 0, 0 })
                Write16(reply, count);
            reply.Write(query, 12, end - 12);
            foreach (object[] record in records)
            {
                string[] target = ((string)record[3]).Split('.');
                foreach (int value in new[] { 0xC00C, 33, 1, 0, (int)record[4], 6 + target.Length + 1 + string.Join("", target).Length, (int)record[0], (int)record[1], (int)record[2] })
                    Write16(reply, value);
                foreach (string label in target)
                {
                    reply.WriteByte((byte)label.Length);
                    reply.Write(Encoding.ASCII.GetBytes(label), 0, label.Length);
                }
                reply.WriteByte(0);
            }
            return reply.ToArray();
        }

        private static void Write16(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        public void Dispose()
        {
            _udp.Close();
        }
    }
}
