/*
 * Converts lists of setting descriptions between XML, a readable text listing and objects. ToXml
 * and ToText apply the same filters (internal flag, operating-system scope, machine-name tags)
 * before writing. ToText also groups by category and wraps descriptions with BreakLines.
 * ParseElements reads back only what ToXml writes, so Scopes, Tags and Notes do not survive a
 * round trip.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Storage {
    public sealed class SettingInfo {
        public string Id;
        public string Name;
        public string Type;
        public string DefaultValue;
        public string Category;
        public string Description;
        public string Tags;
        public string Scopes;
        public string Notes;
        public bool IsInternal;

        /// <summary>
        /// Writes a globalsettings root with one setting element per item that passes the filters.
        /// id, name and type are always written, other attributes only when non-empty, and desc
        /// only when includeDescription is set.
        /// </summary>
        public static string ToXml(IEnumerable<SettingInfo> items, bool includeDescription = true, bool skipInternal = true, string allowedMachineNames = null, string operatingSystem = null) {
            StringBuilder res = new StringBuilder();
            HashSet<string> allowedMachineNameSet = null;
            // A null or empty list disables the machine-name filter; names are split on commas
            // without trimming, so "a, b" yields "a" and " b".
            if (!string.IsNullOrEmpty(allowedMachineNames)) allowedMachineNameSet = new HashSet<string>(allowedMachineNames.Split(','));
            using (XmlWriter writer = XmlWriter.Create(res)) {
                writer.WriteStartDocument();
                {
                    writer.WriteStartElement("globalsettings");
                    foreach (var item in items) {
                        if (skipInternal && item.IsInternal) continue;
                        // Items without Scopes pass whatever operatingSystem is. Otherwise one
                        // comma-separated scope must equal it ignoring case, e.g. Scopes
                        // "windows,linux" keeps the item for "Linux".
                        if (!string.IsNullOrEmpty(operatingSystem) && !string.IsNullOrEmpty(item.Scopes)) {
                            bool found = false;
                            foreach (string os in item.Scopes.Split(','))
                                if (os.Equals(operatingSystem, StringComparison.OrdinalIgnoreCase)) {
                                    found = true;
                                    break;
                                }
                            if (!found)
                                continue;
                        }
                        // Every tag must be in the allowed set, compared case-sensitively. With
                        // allowed "a,b", Tags "a" is kept and Tags "a,c" is dropped because "c" is
                        // missing.
                        if (allowedMachineNameSet != null && !string.IsNullOrEmpty(item.Tags)) {
                            bool morenameseenofound = false;
                            foreach (string machinename in item.Tags.Split(','))
                                if (!allowedMachineNameSet.Contains(machinename)) {
                                    morenameseenofound = true;
                                    break;
                                }
                            if (morenameseenofound)
                                continue;
                        }
                        writer.WriteStartElement("setting");
                        writer.WriteAttributeString("id", item.Id);
                        writer.WriteAttributeString("name", item.Name);
                        writer.WriteAttributeString("type", item.Type);
                        if (!string.IsNullOrEmpty(item.DefaultValue))
                            writer.WriteAttributeString("default", item.DefaultValue);
                        if (!string.IsNullOrEmpty(item.Category))
                            writer.WriteAttributeString("category", item.Category);
                        // Only reachable when skipInternal is false, since internal items are
                        // skipped earlier otherwise.
                        if (item.IsInternal)
                            writer.WriteAttributeString("internal", "true");
                        if (includeDescription && !string.IsNullOrEmpty(item.Description))
                            writer.WriteElementString("desc", item.Description);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
            return res.ToString();
        }

        /// <summary>
        /// Greedy word wrap: curline holds the current line with a leading space per word, and a
        /// word stays on it while that length plus the word plus one is below maxlen. With maxlen
        /// 10, "aaa bbb ccc" gives curline length 8 after "bbb", then 8+3+1=12 starts a new line,
        /// returning "aaa bbb\nccc".
        /// </summary>
        private static string BreakLines(string txt = "", int maxlen = 40) {
            if (string.IsNullOrWhiteSpace(txt)) return "";
            // Only one pass is made, so four spaces become two; splitting then yields an empty
            // word, which adds one extra space.
            txt = txt.Replace("  ", " ");
            string[] words = txt.Split(' ');
            StringBuilder lines = new StringBuilder();
            StringBuilder curline = new StringBuilder();
            foreach (string word in words) {
                // A newline inside a word forces a break: the text after each newline starts a
                // fresh line regardless of length.
                string[] pieces = word.Split('\n');
                string piece = pieces[0];
                if (curline.Length + piece.Length + 1 < maxlen) {
                    lines.AppendFormat(" {0}", piece);
                    curline.AppendFormat(" {0}", piece);
                }
                else {
                    curline.Clear();
                    lines.AppendFormat("\n{0}", piece);
                    curline.AppendFormat(" {0}", piece);
                }
                for (int i = 1; i < pieces.Length; i++) {
                    piece = pieces[i];
                    curline.Clear();
                    lines.AppendFormat("\n{0}", piece);
                    curline.AppendFormat(" {0}", piece);
                }
            }

            // TrimStart also removes the leading space of the first word, or the newline added
            // when that first word alone reached maxlen.
            return lines.ToString().TrimStart().TrimEnd();
        }

        /// <summary>
        /// Applies the same filters as ToXml, then groups items by Category in a SortedDictionary,
        /// so categories print in sorted order and items keep input order within each.
        /// </summary>
        public static string ToText(IEnumerable<SettingInfo> items, bool includeDescription = true, bool skipInternal = true, string allowedMachineNames = null, string operatingSystem = null) {
            StringBuilder res = new StringBuilder();
            HashSet<string> allowedMachineNameSet = null;
            if (!string.IsNullOrEmpty(allowedMachineNames)) allowedMachineNameSet = new HashSet<string>(allowedMachineNames.Split(','));
            SortedDictionary<string, List<SettingInfo>> categories = new SortedDictionary<string, List<SettingInfo>>();
            foreach (var item in items) {
                if (skipInternal && item.IsInternal) continue;
                if (!string.IsNullOrEmpty(operatingSystem) && !string.IsNullOrEmpty(item.Scopes)) {
                    bool found = false;
                    foreach (string os in item.Scopes.Split(','))
                        if (os.Equals(operatingSystem, StringComparison.OrdinalIgnoreCase)) {
                            found = true;
                            break;
                        }
                    if (!found)
                        continue;
                }
                if (allowedMachineNameSet != null && !string.IsNullOrEmpty(item.Tags)) {
                    bool morenameseenofound = false;
                    foreach (string machinename in item.Tags.Split(','))
                        if (!allowedMachineNameSet.Contains(machinename)) {
                            morenameseenofound = true;
                            break;
                        }
                    if (morenameseenofound)
                        continue;
                }
                // A null category maps to the empty key, which sorts first and is printed as
                // Uncategorized.
                string category = item.Category ?? "";
                List<SettingInfo> list;
                if (!categories.TryGetValue(category, out list)) {
                    list = new List<SettingInfo>();
                    categories.Add(category, list);
                }
                list.Add(item);
            }

            foreach (var kv in categories) {
                if (!string.IsNullOrEmpty(kv.Key))
                    res.Append($"--- {kv.Key} ---\r\n");
                else
                    res.Append("--- Uncategorized ---\r\n");
                foreach (var item in kv.Value) {
                    res.Append($"{item.Name}{(item.IsInternal ? " (INTERNAL)" : "")}\r\n\tID: {item.Id}\r\n\tType: {item.Type}\r\n");
                    if (!string.IsNullOrEmpty(item.DefaultValue))
                        res.Append($"\tDefault Value: {item.DefaultValue}\r\n");
                    if (includeDescription && !string.IsNullOrEmpty(item.Description)) {
                        // Descriptions wrap at 60 characters, and every wrapped line is prefixed
                        // with a tab so it aligns under the item's fields. All line endings are
                        // CRLF.
                        res.Append($"\r\n\t{BreakLines(item.Description, 60).Replace("\n", "\r\n\t")}\r\n");
                    }
                    res.Append("\r\n");
                }
                res.Append("\r\n");
            }

            return res.ToString();
        }

        /// <summary>
        /// Reads only direct children named setting that carry id, name and type; anything else is
        /// skipped without error. The result is a fully built list, not a lazy sequence.
        /// </summary>
        public static IEnumerable<SettingInfo> ParseElements(XmlElement element) {
            List<SettingInfo> items = new List<SettingInfo>();
            foreach (XmlNode n in element.ChildNodes) {
                XmlElement node = n as XmlElement;
                if (node == null || node.Name != "setting" || !node.HasAttribute("id") || !node.HasAttribute("name")) continue;
                if (!node.HasAttribute("type")) continue;
                var item = new SettingInfo();
                item.Id = node.GetAttribute("id");
                item.Name = node.GetAttribute("name");
                item.Type = node.GetAttribute("type");
                if (node.HasAttribute("default"))
                    item.DefaultValue = node.GetAttribute("default");
                if (node.HasAttribute("category"))
                    item.Category = node.GetAttribute("category");
                // IsInternal becomes true only for the exact lowercase value "true".
                if (node.HasAttribute("internal"))
                    item.IsInternal = node.GetAttribute("internal") == "true";
                // Scopes, Notes and Tags are never read from XML, so items parsed here pass any
                // scope or tag filter in ToXml and ToText.
                item.Scopes = null;
                item.Notes = null;
                item.Tags = null;
                foreach (XmlNode n2 in node.ChildNodes) {
                    var cnode = n2 as XmlElement;
                    // Takes the first desc child whose text is not blank; without one, Description
                    // stays null.
                    if (cnode == null || cnode.Name != "desc" || string.IsNullOrWhiteSpace(cnode.InnerText)) continue;
                    item.Description = cnode.InnerText;
                    break;
                }
                items.Add(item);
            }
            return items;
        }

        public static IEnumerable<SettingInfo> ParseDocument(XmlDocument doc) {
            return ParseElements(doc.DocumentElement);
        }

        /// <summary>
        /// LoadXml throws XmlException when the text is not well-formed XML.
        /// </summary>
        public static IEnumerable<SettingInfo> ParseText(string txt) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(txt);
            return ParseElements(doc.DocumentElement);
        }

    }
}
