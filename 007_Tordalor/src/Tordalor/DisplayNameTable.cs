/*
 * Builds a phone-to-display-name map from a text file once, at construction. Each line is matched
 * against a regex that names groups "phone" and "display". Lines that do not match are skipped
 * without logging. Lines with an empty group, or a phone already seen, are logged and skipped, so
 * the first value wins. Any error from the regex, the file or reading it is logged and rethrown,
 * so construction fails. TryGetDisplayName then looks names up in the finished map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Tordalor {
    using NLog;

    internal class DisplayNameTable {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Dictionary<string, string> _phoneNameDict = new Dictionary<string, string>();

        public DisplayNameTable(string fileName, string regexPattern) {
            try {
                Regex r = new Regex(regexPattern);

                using (StreamReader sr = new StreamReader(fileName)) {
                    String line;
                    // This is a 1-based line number used only in log messages. It counts every
                    // line, matched or not.
                    int i = 0;
                    while ((line = sr.ReadLine()) != null) {
                        i++;
                        Match m = r.Match(line);
                        if (m.Success) {
                            // If the pattern lacks a group with this name, Value is empty, so each
                            // matching line ends in the warning branch.
                            string phone = m.Groups["phone"].Value;
                            string display = m.Groups["display"].Value;
                            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(display)) {
                                log.Warn("Empty phone/display ay line {0}", i);
                            } else {
                                try {
                                    // For example, "100 Alice" followed by "100 Bob" makes the
                                    // second Add throw, and 100 keeps mapping to Alice. Keys
                                    // compare case-sensitively.
                                    _phoneNameDict.Add(phone, display);
                                } catch (Exception) {
                                    log.Warn("Multiple values for phone '{0}', ignoring value '{1}' at line {2}",
                                        phone, display, i);
                                }
                            }
                        }
                    }
                }

                // An empty table only warns; the object is still built.
                if (_phoneNameDict.Count == 0) {
                    log.Warn("No entries loaded from file '{0}'. Wrong pattern?", fileName);
                } else {
                    log.Info("{0} entries successfully loaded from file '{1}'", _phoneNameDict.Count, fileName);
                }
            } catch (Exception e) {
                log.InfoException(string.Format("Error processing display name file '{0}'", fileName), e);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        public bool TryGetDisplayName(string phone, out string displayName) {
            try {
                // On a miss, TryGetValue sets displayName to null. A null phone throws, and that
                // is caught below, returning false with an empty string.
                return _phoneNameDict.TryGetValue(phone, out displayName);
            } catch (Exception e) {
                log.WarnException("Exception in TryGetDisplayName", e);
                displayName = "";
                return false;
            }
        }
    }
}
