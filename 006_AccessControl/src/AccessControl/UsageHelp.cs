/*
 * Collects command-line help as named groups of options and renders them into one usage text.
 * AddOption files each option under its tag and creates the group on first use, so groups print in
 * first-seen order and options in insertion order. Each help message is split into trimmed lines.
 * BuildUsage prints a header with the program file name, optional lines for piping output to
 * format-xml or format-json, then every group not in the skip set.
 */
using System.Text;
using System.Reflection;
using App.Caching;

namespace AccessControl
{
    internal class UsageHelp
    {
        public class HelpOption
        {
            public string Name;
            public string[] Lines;
        };

        /// <summary>
        /// A list rather than a dictionary keeps groups in insertion order; AddOption finds a tag
        /// by linear search.
        /// </summary>
        public List<Tuple<string, List<HelpOption>>> Groups;
        public bool ShowXmlFormat;
        public bool ShowJsonFormat;

        public UsageHelp()
        {
            Groups = new List<Tuple<string, List<HelpOption>>>();
            ShowXmlFormat = false;
            ShowJsonFormat = false;
        }

        /// <summary>
        /// Option names are not checked for duplicates; adding the same option twice prints it
        /// twice.
        /// </summary>
        public void AddOption(string aTag, string aOption, string aHelpMessage)
        {
            List<HelpOption>? list = null;
            foreach (var item in Groups)
            {
                if (item.Item1 == aTag)
                {
                    list = item.Item2;
                    break;
                }
            }

            if (list == null)
            {
                list = new List<HelpOption>();
                Groups.Add(new Tuple<string, List<HelpOption>>(aTag, list));
            }

            var optionWithHelpMessage = new HelpOption();
            optionWithHelpMessage.Name = aOption;

            var helpLines = new List<string>();
            // Trimming spaces, tabs and '\r' from each line lets callers pass indented multi-line
            // strings, e.g. "Lists items\n    in order" becomes "Lists items" and "in order".
            foreach (var line in aHelpMessage.Split('\n'))
            {
                helpLines.Add(line.Trim(new char[] { ' ', '\t', '\r' }));
            }
            optionWithHelpMessage.Lines = helpLines.ToArray();
            list.Add(optionWithHelpMessage);
        }

        public string BuildUsage(ISet<string>? aCommandsToSkip = null)
        {
            var sb = new StringBuilder();
            // The program name is the file name of the assembly that contains ServiceHost.
            sb.AppendFormat("Usage: {0} [command] [options]\n", Path.GetFileName(typeof(ServiceHost).GetTypeInfo().Assembly.Location));
            if (ShowXmlFormat)
            {
                sb.AppendFormat("\nOr to view result as formatted XML\n\nUsage: {0} [command] [options] | {0} format-xml\n", Path.GetFileName(typeof(ServiceHost).GetTypeInfo().Assembly.Location));
            }
            if (ShowJsonFormat)
            {
                sb.AppendFormat("\nOr to view result as formatted JSON\n\nUsage: {0} [command] [options] | {0} format-json\n", Path.GetFileName(typeof(ServiceHost).GetTypeInfo().Assembly.Location));
            }
            foreach (var pair in Groups)
            {
                // A group is skipped when its tag is in the set.
                if (aCommandsToSkip != null && aCommandsToSkip.Contains(pair.Item1))
                {
                    continue;
                }
                sb.AppendFormat("\n{0}:\n", pair.Item1);
                foreach (var option in pair.Item2)
                {
                    var firstHelpMessageLine = (option.Lines.Length == 0 ? "" : option.Lines[0]);
                    // {0,-15} left-aligns the name in 15 characters; a longer name pushes its text
                    // right rather than being cut.
                    sb.AppendFormat("   {0,-15} {1}\n", option.Name, firstHelpMessageLine);
                    for (int index = 1; index < option.Lines.Length; index++)
                    {
                        // Nineteen spaces line continuation text up with the first line: a 3-space
                        // indent, a 15-character name column and 1 separating space.
                        sb.AppendFormat("                   {0}\n", option.Lines[index]);
                    }
                }
            }
            return sb.ToString();
        }
    }
}
