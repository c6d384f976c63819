// Stand-in for the FreeSWITCH switch's event socket (mod_event_socket, inbound mode) on a loopback
// port: auth, "event plain ...", "api version", "sendevent ...", "exit". Events come from
// FireEvent (standard input, or a sendevent of any connection) and go to the subscribed
// connections as text/event-plain. Everything a connection sends is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FreeSwitch
{
    public class EventSocketServer
    {
        private class Connection
        {
            public TcpClient Client;
            public bool Authenticated;
            public bool All;
            public HashSet<string> Events = new HashSet<string>();
            public HashSet<string> Subclasses = new HashSet<string>();
        }

        private TcpListener _listener;
        private string _password;
        private List<Connection> _connections = new List<Connection>();

        public EventSocketServer(int port, string password)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            // a restarted switch takes its port back while old connections linger in TIME_WAIT
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _password = password;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and drops every connection, as a switch that goes down.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
            lock (_connections)
            {
                _connections.ForEach(c => c.Client.Close());
                _connections.Clear();
            }
        }

        /// <summary>
        /// Sends the event to each authenticated connection subscribed to its Event-Name (for
        /// CUSTOM, to its Event-Subclass) or to all; header values are URL-encoded on the way.
        /// </summary>
        public void FireEvent(List<KeyValuePair<string, string>> headers, string body)
        {
            string name = headers.Where(h => h.Key == "Event-Name").Select(h => h.Value).FirstOrDefault();
            string subclass = headers.Where(h => h.Key == "Event-Subclass").Select(h => h.Value).FirstOrDefault();
            var sb = new StringBuilder();
            foreach (var header in headers)
            {
                sb.Append(header.Key).Append(": ").Append(Uri.EscapeDataString(header.Value)).Append('\n');
            }
            if (!string.IsNullOrEmpty(body))
            {
                sb.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(body)).Append("\n\n").Append(body);
            }
            else
            {
                sb.Append('\n');
            }
            string plain = sb.ToString();
            string message = "Content-Length: " + Encoding.UTF8.GetByteCount(plain) + "\nContent-Type: text/event-plain\n\n" + plain;
            int sent = 0;
            lock (_connections)
            {
                foreach (Connection c in _connections.Where(c => c.Authenticated &&
                    (c.All || (name == "CUSTOM" ? subclass != null && c.Subclasses.Contains(subclass) : c.Events.Contains(name)))))
                {
                    try
                    {
                        Write(c, message);
                        sent++;
                    }
                    catch (Exception)
                    {
                        // the connection is going away
                    }
                }
            }
            Console.WriteLine("event {0} {1} sent to {2} connection(s)", name, subclass, sent);
        }

        internal static void AddHeader(List<KeyValuePair<string, string>> headers, string line)
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var c = new Connection { Client = _listener.AcceptTcpClient() };
                    lock (_connections)
                    {
                        _connections.Add(c);
                    }
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // listener stopped
            }
        }

        private void Serve(Connection c)
        {
            var id = c.Client.Client.RemoteEndPoint;
            try
            {
                Stream reader = new BufferedStream(c.Client.GetStream());
                Write(c, "Content-Type: auth/request\n\n");
                List<KeyValuePair<string, string>> headers;
                string body;
                string command;
                while ((command = ReadCommand(reader, out headers, out body)) != null)
                {
                    Console.WriteLine("[{0}] {1}{2}{3}", id, command,
                        string.Concat(headers.Select(h => "\n  " + h.Key + ": " + h.Value)), body == null ? "" : "\n" + body);
                    string[] words = command.Split(' ');
                    if (!c.Authenticated)
                    {
                        if (command == "auth " + _password)
                        {
                            c.Authenticated = true;
                            Reply(c, "+OK accepted");
                            continue;
                        }
                        Reply(c, "-ERR invalid");
                        break;
                    }
                    if (words[0] == "exit")
                    {
                        Reply(c, "+OK bye");
                        break;
                    }
                    switch (words[0])
                    {
                        case "event":
                            Subscribe(c, words);
                            Reply(c, "+OK event listener enabled plain");
                            break;
                        case "api":
                            string result = command == "api version"
                                ? "FreeSWITCH event socket stand-in (stubs/FreeSwitch) 1.0\n"
                                : "-ERR " + (words.Length > 1 ? words[1] : "") + " Command not found!\n";
                            Write(c, "Content-Type: api/response\nContent-Length: " + Encoding.UTF8.GetByteCount(result) + "\n\n" + result);
                            break;
                        case "sendevent":
                            headers.Insert(0, new KeyValuePair<string, string>("Event-Name", words.Length > 1 ? words[1] : ""));
                            Reply(c, "+OK " + Guid.NewGuid());
                            FireEvent(headers, body);
                            break;
                        default:
                            Reply(c, "-ERR command not found");
                            break;
                    }
                }
                const string goodbye = "Disconnected, goodbye.\n";
                Write(c, "Content-Type: text/disconnect-notice\nContent-Length: " + goodbye.Length + "\n\n" + goodbye);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[{0}] {1}", id, ex.Message);
            }
            lock (_connections)
            {
                _connections.Remove(c);
            }
            c.Client.Close();
            Console.WriteLine("[{0}] closed", id);
        }

        private static void Subscribe(Connection c, string[] words)
        {
            bool custom = false;
            foreach (string word in words.Skip(1))
            {
                if (custom)
                {
                    c.Subclasses.Add(word);
                }
                else if (word == "CUSTOM")
                {
                    custom = true;
                }
                else if (word.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    c.All = true;
                }
                else if (word != "plain")
                {
                    c.Events.Add(word);
                }
            }
        }

        /// <summary>
        /// A command is its first line, then "Name: value" header lines up to a blank line, then
        /// content-length bytes of body when that header is there. Null once the connection closes.
        /// </summary>
        private static string ReadCommand(Stream reader, out List<KeyValuePair<string, string>> headers, out string body)
        {
            headers = new List<KeyValuePair<string, string>>();
            body = null;
            string command = null;
            string line;
            while ((line = ReadLine(reader)) != null)
            {
                if (line.Length == 0)
                {
                    if (command == null)
                    {
                        continue;
                    }
                    var length = headers.FirstOrDefault(h => h.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase));
                    if (length.Key != null)
                    {
                        headers.Remove(length);
                        byte[] bytes = new byte[int.Parse(length.Value)];
                        for (int read = 0, n; read < bytes.Length; read += n)
                        {
                            if ((n = reader.Read(bytes, read, bytes.Length - read)) <= 0)
                            {
                                return null;
                            }
                        }
                        body = Encoding.UTF8.GetString(bytes);
                    }
                    return command;
                }
                if (command == null)
                {
                    command = line;
                }
                else
                {
                    AddHeader(headers, line);
                }
            }
            return null;
        }

        private static string ReadLine(Stream reader)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = reader.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return null;
                }
                bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private static void Reply(Connection c, string replyText)
        {
            Write(c, "Content-Type: command/reply\nReply-Text: " + replyText + "\n\n");
        }

        private static void Write(Connection c, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (c)
            {
                c.Client.GetStream().Write(bytes, 0, bytes.Length);
            }
        }
    }
}
