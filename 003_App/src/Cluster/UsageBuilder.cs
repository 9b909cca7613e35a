/*
 * Collects help text grouped under named sections and renders it as a console usage message.
 * Callers add entries with AddEntry, optionally set the XML or JSON flags, then call BuildUsage;
 * sections print in the order they were first added and entries in insertion order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using App.Persistence;

namespace Cluster
{
    class UsageBuilder
    {
        public class UsageEntry
        {
            public string Option;
            public string[] Lines;

            public UsageEntry()
            {
            }
        }

        public List<Tuple<string, List<UsageEntry>>> Sections;
        public bool ShowXmlOption;
        public bool ShowJsonOption;

        public UsageBuilder()
        {
            Sections = new List<Tuple<string, List<UsageEntry>>>();
            ShowXmlOption = false;
            ShowJsonOption = false;
        }

        public void AddEntry(string Section, string Command, string Text)
        {
            // Sections is searched linearly, so a repeated section name appends to the existing
            // list and keeps that section's original position.
            List<UsageEntry> TextSection = null;
            foreach (var item in Sections)
                if (item.Item1 == Section)
                {
                    TextSection = item.Item2;
                    break;
                }
            if (TextSection == null)
            {
                TextSection = new List<UsageEntry>();
                Sections.Add(new Tuple<string, List<UsageEntry>>(Section, TextSection));
            }

            UsageEntry ct = new UsageEntry();
            ct.Option = Command;
            var txt = new List<string>();
            // Text is split on newline and each line trimmed of spaces, tabs and carriage returns,
            // so CRLF input still gives clean lines.
            foreach (var V in Text.Split('\n'))
                txt.Add(V.Trim(new char[] { ' ', '\t', '\r' }));
            ct.Lines = txt.ToArray();
            TextSection.Add(ct);
        }

        public string BuildUsage(ISet<string> omitSections = null)
        {
            StringBuilder sb = new StringBuilder();

            // The program name shown is the entry assembly's file name without its directory.
            sb.AppendFormat("Usage: {0} [command] [options]\n", Path.GetFileName(Assembly.GetEntryAssembly().Location));

            if (ShowXmlOption)
                sb.AppendFormat("\nOr to view result as formatted XML\n\nUsage: {0} [command] [options] | {0} format-xml\n", Path.GetFileName(Assembly.GetEntryAssembly().Location));
            if (ShowJsonOption)
                sb.AppendFormat("\nOr to view result as formatted JSON\n\nUsage: {0} [command] [options] | {0} format-json\n", Path.GetFileName(Assembly.GetEntryAssembly().Location));

            foreach (var section in Sections)
            {
                if (omitSections != null && omitSections.Contains(section.Item1))
                    continue;

                sb.AppendFormat("\n{0}:\n", section.Item1);
                foreach (var help in section.Item2)
                {
                    // The option is left-aligned in a 15-character column after three spaces;
                    // continuation lines get 19 spaces so they sit under the first text line, e.g.
                    // option "-v" prints as three spaces, "-v" padded to 15, a space, then the
                    // text.
                    string cTxt = help.Lines.Length != 0 ? help.Lines[0] : "";
                    sb.AppendFormat("   {0,-15} {1}\n", help.Option, cTxt);
                    for (int i = 1; i < help.Lines.Length; i++)
                        sb.AppendFormat("                   {0}\n", help.Lines[i]);
                }
            }

            return sb.ToString();
        }
    }
}
