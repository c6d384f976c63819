/*
 * Reversibly turns arbitrary strings into valid file names. Each character that is invalid in a
 * file name, and each '%', becomes '%' followed by four uppercase hex digits of its code. UnEscape
 * turns every such five-character sequence back into its character.
 */
using System;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace Tordalor.Utils
{
    class PathEscape
    {        
        static private char[] _invalidFileChars = Path.GetInvalidFileNameChars();
        static private Regex _re = new Regex(@"%.{4}", RegexOptions.Compiled);

        /// <summary>
        /// Input with no invalid characters and no '%' is returned unchanged. Otherwise '/' (0x2F)
        /// becomes "%002F" and '%' becomes "%0025", so any literal '%' in the output always starts
        /// an escape.
        /// </summary>
        public static string Escape(string input)
        {
            if(input.IndexOfAny(_invalidFileChars) != -1 || input.IndexOf('%') != -1)
            { 
                // input contains invalid chracters. escape it

                StringBuilder output = new StringBuilder(5 * input.Length);
                // The capacity of five times the input length covers the worst case, where every
                // character expands to five.
                foreach (char c in input)
                {
                    if (_invalidFileChars.Contains(c))
                    {
                        output.AppendFormat("%{0:X4}", (int)c);
                    }
                    else if(c == '%')
                    {
                        output.AppendFormat("%{0:X4}", (int)'%');            
                    }
                    else
                    {
                        output.Append(c);
                    }
                }

                return output.ToString();                
            }

            return input;
            
        }

        /// <summary>
        /// The regex matches '%' plus any four characters. A sequence that is not hex makes
        /// Convert.ToInt16 throw a FormatException, while the output of Escape always parses.
        /// </summary>
        static private string Replacer(Match match)
        {            
            //match.Value is "%[hex]{4}", strip '%' and convert
            return Convert.ToChar(Convert.ToInt16(match.Value.Substring(1), 16)).ToString();
        }

        /// <summary>
        /// The Contains check skips the regex for names that were never escaped.
        /// </summary>
        public static string UnEscape(string input)
        {

            if (input.Contains('%'))
            {                
                return _re.Replace(input, Replacer);                
            }            

            return input;
        }


    }
}
