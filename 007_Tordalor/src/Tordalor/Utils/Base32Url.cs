using System;
using System.Text;

namespace Tordalor.Utils
{
    /// <summary>
    /// Base32 (RFC 4648 alphabet, no padding) of a UTF-8 string: the output holds only letters
    /// and digits, so it can ride in a SIP URI parameter. Decoding ignores case and throws
    /// FormatException on anything that is not such an encoding.
    /// </summary>
    public static class Base32Url
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string ConvertToBase32String(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            var sb = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0;
            int bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Alphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0)
            {
                sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            }
            return sb.ToString();
        }

        public static string ConvertFromBase32String(string base32)
        {
            var data = new byte[base32.Length * 5 / 8];
            int buffer = 0;
            int bits = 0;
            int count = 0;
            foreach (char c in base32)
            {
                int value = Alphabet.IndexOf(char.ToUpperInvariant(c));
                if (value < 0)
                {
                    throw new FormatException(string.Format("Invalid base32 character '{0}'", c));
                }
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    data[count++] = (byte)(buffer >> bits);
                }
            }
            // What is left must be fewer than 5 zero bits, else the length or the last character is wrong.
            if (bits >= 5 || (buffer & ((1 << bits) - 1)) != 0)
            {
                throw new FormatException(string.Format("Invalid base32 string '{0}'", base32));
            }
            return Encoding.UTF8.GetString(data);
        }
    }
}
