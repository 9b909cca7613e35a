/*
 * Edits the reservation_key setting inside the defaults section of the multipath configuration,
 * held as an in-memory array of lines. The constructor reads the file once, and a missing file
 * gives an empty array. GetReservationKey and SetReservationKey scan those lines token by token,
 * and nothing reaches disk until SaveConfig writes every line back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Storage {
    internal class MultipathConfig {
        private const string ConfigPath = "/etc/multipath.conf";
        private static readonly char[] Separators = { ' ', '\t' };
        
        private static HashSet<char> separatorSet = new HashSet<char>(Separators);
        private string[] lines;

        public MultipathConfig() {
            try {
                this.lines = File.ReadAllLines(ConfigPath);
            } catch (FileNotFoundException) {
                this.lines = new string[0];
            }
        }

        public void SaveConfig() {
            File.WriteAllLines(ConfigPath, this.lines);
        }

        /// <summary>
        /// A section opens on a line whose first two tokens are defaults and {, and closes at the
        /// next line starting with }. The first reservation_key inside returns its second token;
        /// otherwise the result is null.
        /// </summary>
        public string GetReservationKey() {
            bool inDefaults = false;
            for (int index = 0; index < lines.Length; index++) {
                string line = this.lines[index];
                string rest = line;
                string key = NextToken(ref rest);
                string value = NextToken(ref rest);
                
                if (key == "defaults" && value == "{") {
                    inDefaults = true;
                } else if (inDefaults && key == "}") {
                    inDefaults = false;
                } else if (inDefaults) {
                    if (key == "reservation_key")
                        return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Same contract as the DmNative tokenizer, but splits at whichever of space or tab comes
        /// first; "\treservation_key abc" returns reservation_key and leaves abc.
        /// </summary>
        private static string NextToken(ref string text) {
            string trimmed = text.TrimStart(MultipathConfig.Separators);
            int split = -1;
            foreach (char separator in MultipathConfig.Separators) {
                int position = trimmed.IndexOf(separator);
                if (position >= 0 && (split < 0 || position < split))
                    split = position;
            }
            
            if (split < 0) {
                text = string.Empty;
                return trimmed.TrimEnd(MultipathConfig.Separators);
            }

            text = trimmed.Substring(split).TrimStart(MultipathConfig.Separators);
            return trimmed.Substring(0, split);
        }

        /// <summary>
        /// Returns the leading run of spaces and tabs, or the whole string when it is all
        /// whitespace.
        /// </summary>
        private static string LeadingWhitespace(string text) {
            for (int index = 0; index < text.Length; index++)
                if (!separatorSet.Contains(text[index]))
                    return text.Substring(0, index);

            return text;
        }

        /// <summary>
        /// Returns false, leaving lines unchanged, when any reservation_key in a defaults section
        /// already equals the new key ignoring case. Otherwise it rewrites the first such line, or
        /// inserts a line before the first closing brace of the first defaults section, or appends
        /// a new section. SaveConfig must be called afterwards to persist the change.
        /// </summary>
        public bool SetReservationKey(string reservationKey) {
            bool inDefaults = false;
            
            int keyLine = -1;
            int defaultsStart = -1;
            int defaultsEnd = -1;
            for (int index = 0; index < this.lines.Length; index++) {
                string line = lines[index];
                string rest = line;
                string key = NextToken(ref rest);
                string value = NextToken(ref rest);
                if (key == "defaults" && value == "{") {
                    if (defaultsStart < 0)
                        defaultsStart = index;

                    inDefaults = true;
                } else if (inDefaults && key == "}") {
                    if (defaultsEnd < 0)
                        defaultsEnd = index;
                    
                    inDefaults = false;
                } else if (inDefaults && key == "reservation_key") {
                    if (keyLine < 0)
                        keyLine = index;
                    
                    if (value.Equals(reservationKey, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }
            
            if (keyLine >= 0) {
                string existing = lines[keyLine];
                int position = existing.IndexOf("reservation_key");
                if (position < 0)
                    position = 0;
                
                // Keeps the original indentation but replaces everything after the key name, so
                // any trailing text on that line is dropped.
                string prefix = existing.Substring(0, position);
                lines[keyLine] = $"{prefix}reservation_key {reservationKey}";
            } else if (defaultsStart >= 0) {
                string indent;
                List<string> updated = new List<string>(lines);
                
                // A non-empty section copies the indent of its last inner line; an empty one
                // doubles the indent of the defaults line, so two spaces become four. Without a
                // closing brace, the new line goes before the file's last line.
                if (defaultsStart + 1 < defaultsEnd) {
                    indent = LeadingWhitespace(updated[defaultsEnd-1]);
                } else {
                    indent = LeadingWhitespace(updated[defaultsStart]);
                    indent += indent;

                    if (defaultsEnd < 0)
                        defaultsEnd = this.lines.Length - 1;
                }
                
                updated.Insert(defaultsEnd, $"{indent}reservation_key {reservationKey}");
                this.lines = updated.ToArray();
            } else {
                List<string> appended = new List<string>(this.lines);
                appended.Add("   defaults {");
                appended.Add($"      reservation_key {reservationKey}");
                appended.Add("   }");
                this.lines = appended.ToArray();
            }
            
            return true;
        }
    }
}
