/*
 * Describes configurable global settings and converts lists of them to XML, from XML, and to a
 * readable text report. GetXml and GetPlain apply the same filters: internal settings can be
 * dropped, the product must appear in a setting's comma-separated Products, and every required
 * feature must be in the available set. ParseXml reads back only what GetXml writes, so product,
 * feature and owner data do not survive a round trip, and parsed settings pass both filters.
 * GetPlain groups settings by category and wraps descriptions through WordWrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
namespace ObtaLio
{
    public sealed class GlobalSettingInfo
    {
        public string ID;
        public string Name;
        public string ValueType;
        public string DefaultValue;
        public string Category;
        public string Description;
        /// <summary>
        /// FeaturesRequired and Products hold comma-separated lists whose entries are compared as
        /// written, without trimming, so "a, b" yields the entry " b".
        /// </summary>
        public string FeaturesRequired;
        public string Products;
        public string ServiceOwner;
        public bool Internal;
        /// <summary>
        /// Returns XML text with a globalsettings root and one setting element per setting that
        /// passes the filters, keeping input order. A null or empty features_available disables the
        /// feature check, and a null or empty product disables the product check.
        /// </summary>
        public static string GetXml(IEnumerable<GlobalSettingInfo> settings, bool show_desc = true, bool skip_internal = true, string features_available = null, string product = null)
        {
            StringBuilder sb = new StringBuilder();
            HashSet<string> avail = null;
            if (!string.IsNullOrEmpty(features_available))
            {
                avail = new HashSet<string>(features_available.Split(','));
            }
            using (XmlWriter w = XmlWriter.Create(sb))
            {
                w.WriteStartDocument();
                w.WriteStartElement("globalsettings");
                foreach (GlobalSettingInfo s in settings)
                {
                    if (skip_internal && s.Internal) continue;
                    // A setting with no Products is kept for every product. Otherwise one entry
                    // must equal product ignoring case; for example, Products
                    // "DxEnterprise,DxOdyssey" with product "dxodyssey" passes.
                    if (!string.IsNullOrEmpty(product) && !string.IsNullOrEmpty(s.Products))
                    {
                        bool found = false;
                        foreach (string p in s.Products.Split(','))
                        {
                            if (p.Equals(product, StringComparison.OrdinalIgnoreCase))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                            continue;
                    }
                    // Feature matching is case-sensitive and every required feature must be
                    // present: FeaturesRequired "A,B" with available "A,C" drops the setting.
                    if (avail != null && !string.IsNullOrEmpty(s.FeaturesRequired))
                    {
                        bool fail = false;
                        foreach (string f in s.FeaturesRequired.Split(','))
                        {
                            if (!avail.Contains(f))
                            {
                                fail = true;
                                break;
                            }
                        }
                        if (fail) continue;
                    }
                    w.WriteStartElement("setting");
                    w.WriteAttributeString("id", s.ID);
                    w.WriteAttributeString("name", s.Name);
                    w.WriteAttributeString("type", s.ValueType);
                    // Optional attributes are omitted when empty, and ParseXml leaves the matching
                    // fields null when they are absent.
                    if (!string.IsNullOrEmpty(s.DefaultValue))
                        w.WriteAttributeString("default", s.DefaultValue);
                    if (!string.IsNullOrEmpty(s.Category))
                        w.WriteAttributeString("category", s.Category);
                    // This only runs when skip_internal is false, since internal settings are
                    // skipped otherwise.
                    if (s.Internal) w.WriteAttributeString("internal", "true");
                    if (show_desc && !string.IsNullOrEmpty(s.Description))
                        w.WriteElementString("desc", s.Description);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            return sb.ToString();
        }
        /// <summary>
        /// Rewraps text into lines joined with '\n' for GetPlain. A word goes on the current line
        /// only while the line length plus the word plus one space stays under max_line. A '\n'
        /// inside a word puts each following piece on a new line, so existing breaks are kept.
        /// Null, empty or all-whitespace input returns "".
        /// </summary>
        private static string WordWrap(string input = "", int max_line = 40)
        {
            if (string.IsNullOrWhiteSpace(input)) return "";
            // This is a single pass, so only pairs of spaces are merged: "a    b" (four spaces)
            // becomes "a  b", and the split then yields an empty word between them.
            input = input.Replace("  ", " ");
            string[] inputWords = input.Split(new[] { ' ' });
            StringBuilder sb = new StringBuilder();
            StringBuilder sb_line = new StringBuilder();
            foreach (string inputWord in inputWords)
            {
                string[] paragraphs = inputWord.Split(new[] { '\n' });
                string word = paragraphs[0];
                // sb_line mirrors the current output line, with a leading space per word. Example
                // with max_line 10: sb_line " hello" (6) plus "world" (5) plus 1 is 12, which is
                // not under 10, so "world" starts a new line.
                if ((sb_line.Length + word.Length + 1) < max_line)
                {
                    sb.AppendFormat(" {0}", word);
                    sb_line.AppendFormat(" {0}", word);
                }
                else
                {
                    sb_line.Clear();
                    sb.AppendFormat("\n{0}", word);
                    sb_line.AppendFormat(" {0}", word);
                }
                // Each piece after a '\n' starts its own line and becomes the new current line, so
                // the next word's fit is measured against that piece.
                for (int i = 1; i < paragraphs.Length; i++)
                {
                    word = paragraphs[i];
                    sb_line.Clear();
                    sb.AppendFormat("\n{0}", word);
                    sb_line.AppendFormat(" {0}", word);
                }
            }
            // Drops the leading space added before the first word, along with any trailing
            // whitespace.
            return sb.ToString().TrimStart().TrimEnd();
        }
        /// <summary>
        /// Uses the same filters and parameters as GetXml, but builds a CRLF text report. Each
        /// category gets one "--- category ---" header, its settings follow in input order, and a
        /// blank line follows each setting and each category.
        /// </summary>
        public static string GetPlain(IEnumerable<GlobalSettingInfo> settings, bool show_desc = true, bool skip_internal = true, string features_available = null, string product=null)
        {
            StringBuilder sb = new StringBuilder();
            HashSet<string> avail = null;
            if (!string.IsNullOrEmpty(features_available))
            {
                avail = new HashSet<string>(features_available.Split(','));
            }
            // Categories are sorted with the default string comparer. A null Category is stored as
            // "", which prints as "Uncategorized" and sorts ahead of every named category.
            SortedDictionary<string, List<GlobalSettingInfo>> cats = new SortedDictionary<string, List<GlobalSettingInfo>>();
            foreach (GlobalSettingInfo s in settings)
            {
                if (skip_internal && s.Internal) continue;

                if (!string.IsNullOrEmpty(product) && !string.IsNullOrEmpty(s.Products))
                {
                    bool found = false;
                    foreach (string p in s.Products.Split(','))
                    {
                        if (p.Equals(product, StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        continue;
                }
                if (avail != null && !string.IsNullOrEmpty(s.FeaturesRequired))
                {
                    bool fail = false;
                    foreach (string f in s.FeaturesRequired.Split(','))
                    {
                        if (!avail.Contains(f))
                        {
                            fail = true;
                            break;
                        }
                    }
                    if (fail) continue;
                }
                List<GlobalSettingInfo> linfo;
                string category = s.Category ?? "";
                if (!cats.TryGetValue(category, out linfo))
                {
                    linfo = new List<GlobalSettingInfo>();
                    cats.Add(category, linfo);
                }
                linfo.Add(s);
            }
            foreach (KeyValuePair<string, List<GlobalSettingInfo>> kv in cats)
            {
                if (!string.IsNullOrEmpty(kv.Key))
                    sb.AppendFormat("--- {0} ---{1}", kv.Key, "\r\n");
                else
                    sb.AppendFormat("--- Uncategorized ---{0}", "\r\n");
                foreach (GlobalSettingInfo info in kv.Value)
                {
                    // Writes Name, then " (INTERNAL)" when flagged, then tab-indented ID and Type
                    // lines, for example "Timeout\r\n\tID: 7\r\n\tType: int\r\n".
                    sb.AppendFormat("{0}{4}{1}\tID: {2}{1}\tType: {3}{1}", info.Name, "\r\n", info.ID, info.ValueType, (info.Internal ? " (INTERNAL)" : ""));
                    if (!string.IsNullOrEmpty(info.DefaultValue))
                        sb.AppendFormat("\tDefault Value: {0}{1}", info.DefaultValue, "\r\n");
                    if (show_desc && !string.IsNullOrEmpty(info.Description))
                        sb.AppendFormat("{1}\t{0}{1}", WordWrap(info.Description, 60).Replace("\n", "\r\n\t"), "\r\n");
                    sb.Append("\r\n");
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Reads only the direct setting children of container. Other nodes, and any setting
        /// missing id, name or type, are skipped without error, so malformed entries never raise
        /// here.
        /// </summary>
        public static IEnumerable<GlobalSettingInfo> ParseXml(XmlElement container)
        {
            List<GlobalSettingInfo> list = new List<GlobalSettingInfo>();
            foreach (XmlNode node in container.ChildNodes)
            {
                XmlElement el = node as XmlElement;
                if (el == null || el.Name != "setting") continue;
                if (!el.HasAttribute("id") || !el.HasAttribute("name") || !el.HasAttribute("type")) continue;
                GlobalSettingInfo info = new GlobalSettingInfo();
                info.ID = el.GetAttribute("id");
                info.Name = el.GetAttribute("name");
                info.ValueType = el.GetAttribute("type");
                if (el.HasAttribute("default")) info.DefaultValue = el.GetAttribute("default");
                if (el.HasAttribute("category")) info.Category = el.GetAttribute("category");
                // Any value other than exactly "true", including "True", leaves Internal false.
                if (el.HasAttribute("internal")) info.Internal = el.GetAttribute("internal") == "true";
                // The XML form carries no products, owner or features, so these stay null and the
                // product and feature filters in GetXml and GetPlain let such settings through.
                info.Products = null;
                info.ServiceOwner = null;
                info.FeaturesRequired = null;
                foreach (XmlNode n in el.ChildNodes)
                {
                    XmlElement e = n as XmlElement;
                    // Takes the first desc child whose text is not whitespace; any later desc
                    // elements are ignored.
                    if(e != null && e.Name == "desc" && !string.IsNullOrWhiteSpace(e.InnerText))
                    {
                        info.Description = e.InnerText;
                        break;
                    }
                }
                list.Add(info);
            }
            return list;
        }
        /// <summary>
        /// Both overloads parse from the document's root element. ParseXml(string) lets
        /// XmlDocument.LoadXml throw on malformed text.
        /// </summary>
        public static IEnumerable<GlobalSettingInfo> Load(XmlDocument doc)
        {
            return ParseXml(doc.DocumentElement);
        }
        public static IEnumerable<GlobalSettingInfo> ParseXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return ParseXml(doc.DocumentElement);
        }
    }
}
