/*
 * Stores edition details as an attribute and builds console usage text. Calls to
 * UsageHelp.AddEntry group help entries into named sections, kept in the order each name first
 * appears. Render then writes a usage line, optional format-xml and format-json pipe hints, and
 * each section's entries in aligned columns. It skips any section named in the excluded set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Storage
{
    sealed class EditionAttribute : Attribute
    {
        public string Edition;
        public DateTime ReleaseDate;
        public string Notes;
        public bool IsPaid;
        public bool IsDeprecated;
        public bool IsEnterprise;

        /// <summary>
        /// A year of zero or less leaves ReleaseDate at DateTime.MinValue and ignores month and
        /// day; otherwise the DateTime constructor validates the three values.
        /// </summary>
        public EditionAttribute(string edition, int year, int month, int day, string notes)
        {
            this.Edition = edition;
            this.ReleaseDate = DateTime.MinValue;
            this.Notes = notes;
            if (year > 0)
                this.ReleaseDate = new DateTime(year, month, day);
            // Every edition counts as paid except these two exact names; the comparison is
            // case-sensitive.
            this.IsPaid = edition != "DxOdyssey" && edition != "DxPlus";
            this.IsDeprecated = false;
            this.IsEnterprise = edition == "DxEnterprise";
        }
    }

    class UsageHelp
    {
        public List<Tuple<string, List<HelpEntry>>> Sections;
        public bool ShowXmlFormat;
        public bool ShowJsonFormat;

        public UsageHelp()
        {
            this.Sections = new List<Tuple<string, List<HelpEntry>>>();
            this.ShowXmlFormat = false;
            this.ShowJsonFormat = false;
        }

        /// <summary>
        /// A linear search matches the section by exact name, and a new name appends a section at
        /// the end. The description is split on newlines and each line is trimmed of spaces, tabs
        /// and carriage returns, so "a\r\n b" becomes ["a", "b"].
        /// </summary>
        public void AddEntry(string section, string option, string description)
        {
            List<HelpEntry> entries = null;
            foreach (Tuple<string, List<HelpEntry>> item in this.Sections)
                if (item.Item1 == section)
                {
                    entries = item.Item2;
                    break;
                }

            if (entries == null)
            {
                entries = new List<HelpEntry>();
                this.Sections.Add(new Tuple<string, List<HelpEntry>>(section, entries));
            }

            HelpEntry entry = new HelpEntry();
            entry.Option = option;
            List<string> lines = new List<string>();
            foreach (string line in description.Split('\n'))
                lines.Add(line.Trim(' ', '\t', '\r'));
            entry.Lines = lines.ToArray();

            entries.Add(entry);
        }

        public string Render(ISet<string> excluded = null)
        {
            StringBuilder sb = new StringBuilder();
            string exeName = Path.GetFileName(typeof(UsageHelp).GetTypeInfo().Assembly.Location);
            sb.AppendFormat("Usage: {0} [command] [options]\n", exeName);
            if (this.ShowXmlFormat)
                sb.AppendFormat("\nOr to view result as formatted XML\n\nUsage: {0} [command] [options] | {0} format-xml\n", exeName);
            if (this.ShowJsonFormat)
                sb.AppendFormat("\nOr to view result as formatted JSON\n\nUsage: {0} [command] [options] | {0} format-json\n", exeName);
            foreach (Tuple<string, List<HelpEntry>> section in this.Sections)
            {
                if (excluded != null && excluded.Contains(section.Item1))
                    continue;

                sb.AppendFormat("\n{0}:\n", section.Item1);
                foreach (HelpEntry entry in section.Item2)
                {
                    // Splitting even an empty description yields one element, so this guard only
                    // matters when Lines is assigned an empty array directly.
                    string first = entry.Lines.Length > 0 ? entry.Lines[0] : "";
                    // The option is padded to 15 characters after a three-space indent.
                    // Continuation lines use 19 spaces, so they line up under the first
                    // description line, though an option longer than 15 characters shifts that
                    // first line right.
                    sb.AppendFormat("   {0,-15} {1}\n", entry.Option, first);
                    for (int i = 1; i < entry.Lines.Length; i++)
                        sb.AppendFormat("                   {0}\n", entry.Lines[i]);
                }
            }

            return sb.ToString();
        }

        public class HelpEntry
        {
            public string Option;
            public string[] Lines;
        }
    }
}
