using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FreeSwitchSocket
{
    /// <summary>
    /// Reads the event socket's messages: "Name: value" header lines up to a blank line, then
    /// Content-Length bytes of body. Event values stay URL-encoded, as the switch sends them.
    /// </summary>
    public static class FreeSwitchSocketParser
    {
        /// <summary>
        /// The 'expires' of a sofia::register event is seconds from now.
        /// </summary>
        public static DateTime GetExpireTimeUtc(string expires)
        {
            return DateTime.UtcNow.AddSeconds(long.Parse(expires));
        }

        /// <summary>
        /// Returns null when the connection closes before a whole header block.
        /// </summary>
        internal static Dictionary<string, string> ReadHeaders(Stream stream)
        {
            var headers = new Dictionary<string, string>();
            string line;
            while ((line = ReadLine(stream)) != null)
            {
                if (line.Length > 0)
                {
                    AddHeader(headers, line);
                }
                else if (headers.Count > 0)
                {
                    return headers;
                }
            }
            return null;
        }

        internal static string ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            string length;
            if (!headers.TryGetValue("Content-Length", out length))
            {
                return string.Empty;
            }
            byte[] body = new byte[int.Parse(length)];
            int read = 0;
            while (read < body.Length)
            {
                int count = stream.Read(body, read, body.Length - read);
                if (count <= 0)
                {
                    throw new EndOfStreamException("FreeSWITCH event socket closed inside a message body");
                }
                read += count;
            }
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>
        /// The headers of a text/event-plain body; the event's own body after the blank line is left out.
        /// </summary>
        internal static Dictionary<string, string> ParseEvent(string body)
        {
            var eventParams = new Dictionary<string, string>();
            foreach (string line in body.Split('\n'))
            {
                if (line.Length == 0)
                {
                    break;
                }
                AddHeader(eventParams, line);
            }
            return eventParams;
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return null;
                }
                bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private static void AddHeader(Dictionary<string, string> headers, string line)
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
            }
        }
    }
}
