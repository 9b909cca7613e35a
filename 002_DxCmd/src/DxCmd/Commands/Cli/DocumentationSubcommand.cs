/*
 * Generates documentation from the command tree rooted at Builder.RootCmd. create-markdown walks
 * that tree and writes one index.md per branch command into a matching folder hierarchy. Each page
 * has a table of child commands and, for each leaf, a section with syntax, argument and option
 * tables, and examples taken from an optional JSON template. create-json prints such a template: a
 * CommandExample tree that mirrors the commands with placeholder examples. It can copy examples
 * over from an older template by matching command contexts. CommandExample and Example are the
 * JSON shape shared by both paths.
 */
using Newtonsoft.Json;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Builder;

namespace DxCmd.Commands.Cli
{
    class DocumentationSubcommand : Subcommand
    {
        internal DocumentationSubcommand() : base("documentation", "Create documentation of the CLI commands.")
        {
            // Registers the two factories in order: create-markdown, then create-json.
            AddRange(CreateMarkdown, CreateJson);
        }

        #region CreateMarkdown
        /// <summary>
        /// Outputs CLI commands in a Docusaurus-friendly markdown format.
        /// </summary>
        [Products(Product.All)]
        private static DxCommand CreateMarkdown()
        {
            var mdCmdName = "create-markdown";
            var mdCmd = new DxCommand(mdCmdName,
                $"Output all the CLI commands available for {Context.Keyword.Product} in Docusaurus-formatted Markdown. NOTE: Use a release build for release documentation.");

            // Output folder option built by a shared helper, which is passed the text
            // DxCmdMarkdown. The handler uses the folder's full path as the root under which the
            // page folders are created.
            var folder = Shared.NewFolderOutputOption("DxCmdMarkdown");
            var jsonTemplateOption = new DxOption<string>(
                ParameterType.Template,
                "The location of a template file to use for adding command examples to the Markdown.");
            mdCmd.Add(jsonTemplateOption);
            mdCmd.Add(folder);

            // The handler's parameters follow the order of the symbols after the lambda (folder,
            // then template), not the order in which the options were added.
            mdCmd.SetHandler((DirectoryInfo folder, string json) =>
            {
                CommandExample? fileContents = null;
                // Without a template, fileContents stays null and WriteLeaf writes no example
                // blocks. A template path that does not exist makes File.ReadAllText throw inside
                // the handler.
                if (!string.IsNullOrEmpty(json))
                {
                    var filetext = File.ReadAllText(json);
                    fileContents = JsonConvert.DeserializeObject<CommandExample>(filetext);
                }
                WriteDocumentation(folder.FullName, fileContents);
            }, folder, jsonTemplateOption);

            return mdCmd;
        }
        #endregion CreateMarkdown

        #region CreateJson
        /// <summary>
        /// Outputs CLI commands as JSON.
        /// </summary>
        [Products(Product.All)]
        private static DxCommand CreateJson()
        {
            var jsonCmd = new DxCommand("create-json", "Output a JSON file that can be used to supply command examples.");
            var mergeOption = new DxOption<string>(
                ParameterType.Merge,
                "Merge the contents of an older JSON template into the newer version.");
            jsonCmd.Add(mergeOption);

            jsonCmd.SetHandler(merge =>
            {
                // The template is built from the whole command tree, not just this command's
                // branch.
                var newJsonFile = new CommandExample(Builder.RootCmd);

                if (!string.IsNullOrEmpty(merge))
                {
                    var filetext = File.ReadAllText(merge);
                    var oldFile = JsonConvert.DeserializeObject<CommandExample>(filetext);
                    // If the old file deserializes to null, for example a file holding just null,
                    // the handler returns without printing anything.
                    if (oldFile == null) return;
                    MergeTrees(oldFile, newJsonFile);
                    // The merged tree is printed to standard output; no file is written.
                    Console.WriteLine(JsonConvert.SerializeObject(newJsonFile, Formatting.Indented));
                    return;
                }

                Console.WriteLine(JsonConvert.SerializeObject(newJsonFile, Formatting.Indented));
            }, mergeOption);

            return jsonCmd;
        }

        /// <summary>
        /// Walks the new tree depth-first. For each node it searches the whole old tree for a node
        /// with the same CommandContext and copies that node's Examples list over, so hand-written
        /// examples survive regeneration. Nodes without a match keep their generated placeholders,
        /// and a match whose Examples is null clears them.
        /// </summary>
        static void MergeTrees(CommandExample oldExamples, CommandExample newExamples)
        {
            var oldMatch = FindCommandExample(newExamples.CommandContext, oldExamples);
            if (oldMatch != null)
            {
                newExamples.Examples = oldMatch.Examples;
            }
            if (newExamples.Subcommands == null) return;
            foreach(var nested in newExamples.Subcommands)
            {
                MergeTrees(oldExamples, nested);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first node whose CommandContext exactly equals the
        /// trimmed context, with case counting. Only the searched-for context is trimmed, not the
        /// tree's contexts. Because every lookup starts at the root, a full merge costs roughly the
        /// number of new nodes times the number of old nodes.
        /// </summary>
        static CommandExample? FindCommandExample(string context, CommandExample? examples)
        {
            context = context.Trim();
            if(examples.CommandContext == context)
            {
                return examples;
            }
            if (examples.Subcommands == null) return null;
            foreach(var subcommand in examples.Subcommands)
            {
                var match = FindCommandExample(context, subcommand);
                if (match != null)
                {
                    return match;
                }
            }
            return null;
        }
        #endregion

        #region Helpers

        static void WriteDocumentation(string rootDirectory, CommandExample? fileContents)
        {
            // Lines end with LF on every platform. br ends a Markdown block with a blank line.
            var nl = "\n";
            var br = nl + nl;

            #region Writing

            void WriteBranch(System.CommandLine.Command command, string directory)
            {
                // Each branch gets a folder named after its lower-cased command name, nested
                // inside its parent's folder. For example, a config branch directly under the root
                // command ends up at rootDirectory/<root name>/config/index.md.
                directory = directory + Path.DirectorySeparatorChar + command.Name.ToLower();
                var filename = directory + Path.DirectorySeparatorChar + "index.md";
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // StreamWriter overwrites any existing index.md.
                using (StreamWriter writer = new StreamWriter(filename))
                {
                    var context = command is Subcommand sc ? sc.CommandContext : command.Name;
                    if (command is RootCommand)
                    {
                        writer.Write("---" + nl + "title: DxCMD CLI Guide" + nl + "---" + br);
                        writer.Write("# DxCMD CLI Guide" + br);
                        writer.Write("DxCMD is a modern cross-platform command line interface for " + Context.Keyword.Product + "." + br);
                    }
                    else
                    {
                        writer.Write("---" + nl + "title: " + command.Name.ToLower() + nl + "---" + br);
                        writer.Write("# " + context + br);
                        writer.Write(FormatDescription(command.Description) + br);
                    }

                    writer.Write("## Commands" + br);
                    writer.Write("|Name|Aliases|Description|" + nl);
                    writer.Write("|---|---|---|" + nl);
                    // Every visible child is cast to Subcommand, so any other Command type here
                    // throws InvalidCastException. Children without a handler link to their own
                    // folder. Children with a handler link to an anchor on this page, with spaces
                    // turned into hyphens, so config set-value becomes #config-set-value.
                    foreach (Subcommand subcommand in command.Subcommands.Where(s => !s.IsHidden).Cast<Subcommand>())
                    {
                        writer.Write($"|[{subcommand.CommandContext}]" +
                            $"({(subcommand.Handler == null ? subcommand.Name.ToLower() + "/" : "#" + subcommand.CommandContext.Replace(" ", "-"))})" +
                            $"|{(subcommand.Aliases.Any(m => m != subcommand.Name) ? string.Join(", ", subcommand.Aliases.Where(q => q != subcommand.Name)) : "None")}" +
                            $"|{FormatDescription(subcommand.Description)}" +
                            $"|{nl}");
                        // Only children whose exact type is DxCommand become leaf sections on this
                        // page. Every other type is treated as a branch, and the recursion writes
                        // its page while this file is still open.
                        if (subcommand.GetType() != typeof(DxCommand))
                        {
                            WriteBranch(subcommand, directory);
                        }
                    }
                    writer.Write(nl);
                    // Leaf sections follow the table, in the same order as the children.
                    var commands = command.Subcommands.Where(s => s.GetType() == typeof(DxCommand) && !s.IsHidden).Cast<Subcommand>();
                    foreach (var leaf in commands)
                    {
                        WriteLeaf(leaf, writer);
                    }

                    // The directives section is written only on the root page.
                    if (command is RootCommand)
                    {
                        #region directives
                        writer.Write("## Directives" + br);
                        writer.Write("In addition to the commands in the CLI guide, DxCMD also supports directives. Directives unlock additional CLI functionality." + br);
                        writer.Write("|Directive|Description|" + nl);
                        writer.Write("|---|---|" + nl);

                        writer.Write("|\\[debug\\]|Runs commands with additional debug information for the CLI, such as operation duration, exit codes, and command parameters." + nl);
                        writer.Write("|\\[dxcli\\]|Returns the underlying DxCLI command(s) used by - or associated with - a DxCMD command.|"+nl);
                        writer.Write("|\\[parse\\]|Displays how the CLI will tokenize (parse) any given command-line input, including parsing errors.|" + br);
                        writer.Write("|\\[non-interactive\\]|Suppress most help output from DxCMD.|" + br);

                        writer.Write("**Examples**" + br);
                        writer.Write("```text title=\"Debug Directive\"" + nl +
                                        "dxcmd [debug] node get -f xml" + nl +
                                        "```" + br);
                        writer.Write("```text title=\"DxCLI Directive\"" + nl +
                                        "dxcmd [dxcli] disk add" + nl +
                                        "```" + br);
                        writer.Write("```text title=\"Parse Directive\"" + nl +
                                        "dxcmd [parse] vhost add -n vhost1 -m member1,member2 -a 192.168.0.100 --autofailback" + nl +
                                        " --some-invalid-option"+nl+
                                        "```" + br);
                        #endregion directives
                    }
                    writer.Close();
                }
            }

            // Writes one leaf section into the parent's page: a heading, the description, a syntax
            // line, tables of visible arguments and options, and then any matching template
            // examples.
            void WriteLeaf(Subcommand command, StreamWriter sw)
            {
                sw.Write("### " + command.CommandContext + br);
                sw.Write(FormatDescription(command.Description) + br);
                sw.Write("**Syntax**" + br);
                if (command.Options.Count == 0 && command.Arguments.Count == 0)
                {
                    sw.Write("This command takes no arguments or options." + br);
                }
                else
                {
                    // Syntax example: two visible arguments, the second accepting several values,
                    // plus options give `ctx <a> <b>... [options]`. [options] is added whenever
                    // any option exists, even a hidden one.
                    sw.Write("`" + command.CommandContext);
                    foreach (var argument in command.Arguments.Where(t => !t.IsHidden))
                    {
                        sw.Write($" <{argument.Name}>" + (argument.Arity.MaximumNumberOfValues > 1 ? "..." : ""));
                    }
                    if (command.Options.Count > 0)
                    {
                        sw.Write($" [options]");
                    }
                    sw.Write($"`" + br);

                    if (command.Arguments.Any(x => !x.IsHidden))
                    {
                        sw.Write($"**Arguments**{br}" +
                            $"|Name|Description|Type|" + nl +
                            $"|---|---|---|" + nl);
                        foreach (var argument in command.Arguments.Where(y => !y.IsHidden))
                        {
                            // Pipes in argument names are escaped so they do not split the table
                            // cell.
                            sw.Write("|" + argument.Name.Replace("|", "\\|") + "|" + FormatDescription(argument.Description));
                            // The default value is appended to the description cell, except for
                            // file system and DateTime types.
                            if (argument.HasDefaultValue && !argument.ValueType.IsSubclassOf(typeof(FileSystemInfo)) && argument.ValueType != typeof(DateTime))
                            {
                                WriteDefaultValue(sw, argument.GetDefaultValue());
                            }
                            sw.Write($"|{ParseValueType(argument.ValueType)}" +
                                $"|{nl}");
                        }
                    }

                    if (command.Options.Any(o => !o.IsHidden))
                    {
                        sw.Write($"**Options**{br}" +
                            $"|Name|Description|Type|Required|" + nl +
                            $"|---|---|---|---|" + nl);

                        foreach (var option in command.Options.Where(o => !o.IsHidden))
                        {
                            var allAliases = "";
                            foreach (var alias in option.Aliases)
                            {
                                allAliases = allAliases + alias + ", ";
                            }
                            // Aliases are collected with a trailing separator that Trim removes.
                            // For example, --active-only and -a become "--active-only, -a".
                            sw.Write("|" + allAliases.Trim(new[] { ',', ' ' }) + "|" + FormatDescription(option.Description));
                            if (CanWriteDefault(option))
                            {
                                WriteDefaultValue(sw, ((IValueDescriptor)option).GetDefaultValue());
                            }
                            sw.Write($"|{ParseValueType(option.ValueType)}" +
                                $"|{option.IsRequired}" +
                                $"|{nl}");
                        }
                    }
                }
                sw.Write(nl);

                // Examples are looked up by this leaf's CommandContext across the whole template
                // tree.
                if (fileContents != null)
                {
                    var ex = FindCommandExample(command.CommandContext, fileContents);
                    if (ex != null && ex.Examples != null)
                    {
                        // The heading is singular for zero or one example and plural from two up.
                        sw.Write("**Example" + (ex.Examples.Count < 2 ? "" : "s") + "**" + br);
                        foreach (var sample in ex.Examples)
                        {
                            // A title attribute is added only when the example's Title is
                            // non-empty.
                            sw.Write($"```text {(string.IsNullOrEmpty(sample.Title) ? "" : ("title=\"" + sample.Title + "\""))}" +
                                $"{nl}{sample.Value}{nl}```{br}");
                        }
                    }
                }
            }

            #endregion Writing

            // Starts at the root command; every other page is reached by recursion from here.
            WriteBranch(Builder.RootCmd, rootDirectory);
        }

        /// <summary>
        /// Uses the same exclusions as argument defaults, plus an opt-out through
        /// IParameter.HideDefaultInMarkdown. The checks stop at the first one that applies.
        /// </summary>
        static bool CanWriteDefault(System.CommandLine.Option opt)
        {
            if ((opt is IParameter p) && p.HideDefaultInMarkdown)
            {
                return false;
            }
            if (!((IValueDescriptor)opt).HasDefaultValue)
            {
                return false;
            }
            if (opt.ValueType.IsSubclassOf(typeof(FileSystemInfo)))
            {
                return false;
            }
            if (opt.ValueType == typeof(DateTime))
            {
                return false;
            }
            return true;
        }

        static void WriteDefaultValue(StreamWriter sw, object? o)
        {
            var prefix = " [default: ";
            // For a list default only the first element is shown, so a default of [a, b] is
            // written as [default: a]. An empty list makes the index access throw.
            if (o is System.Collections.IList ary)
            {
                sw.Write(FormatDescription(prefix + ary[0] + "]"));
            }
            else
            {
                sw.Write(FormatDescription(prefix + o + "]"));
            }
        }

        /// <summary>
        /// Backslash-escapes characters that Markdown treats specially, so Path &lt;dir&gt; becomes
        /// Path \&lt;dir\&gt;. A null description is returned as null.
        /// </summary>
        static string? FormatDescription(string? desc)
        {
            var special = new[] { "*", "`", "_", "#", "{", "}", "<", ">" };
            if (desc == null) return null;
            foreach (var s in special)
            {
                if (desc.Contains(s))
                {
                    desc = desc.Replace(s, "\\" + s);
                }
            }
            return desc;
        }

        static string ParseValueType(Type valueType)
        {
            // Enums are checked first because GetTypeCode reports an enum's underlying integer
            // type, which would otherwise label it Int.
            if (valueType.IsEnum)
            {
                return "String";
            }
            var type = Type.GetTypeCode(valueType);
            switch (type)
            {
                case TypeCode.Boolean:
                    return "Bool";

                // Every numeric code listed here, including Single, Double and Decimal, is
                // labelled Int. Codes not listed, such as Byte or Char, fall through to String.
                case TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 or
                TypeCode.UInt16 or TypeCode.UInt32 or TypeCode.UInt64 or TypeCode.Single or TypeCode.Double or TypeCode.Decimal:
                    return "Int";

                default:
                    return "String";
            }
        }

        #endregion
    }

    /// <summary>
    /// JSON shape of one template node. The parameterless constructor is used for deserializing,
    /// and the other constructor builds the tree from a command.
    /// </summary>
    public class CommandExample
    {
        public string? CommandName { get; set; }
        public string? CommandContext { get; set; }
        public List<Example>? Examples { get; set; }
        public List<CommandExample>? Subcommands { get; set; }

        public CommandExample() { }

        public CommandExample(System.CommandLine.Command command)
        {
            CommandName = command.Name;

            if (command is RootCommand)
            {
                CommandContext = command.Name;
            }
            else if (command is Subcommand sc)
            {
                CommandContext = sc.CommandContext;
            }
            else
            {
                // A non-root command that is not a Subcommand stops template generation with this
                // exception.
                throw new Exception("Command '" + command.Name + "' is not a subcommand");
            }

            // The list is created when any child exists, hidden ones included. Hidden children are
            // then skipped, so the list can end up empty rather than null.
            if (command.Subcommands.Any())
            {
                Subcommands = new List<CommandExample>();
                foreach (var subcommand in command.Subcommands.Where(c => !c.IsHidden))
                {
                    Subcommands.Add(new CommandExample(subcommand));
                }
            }

            // The is check also matches types derived from DxCommand, unlike the exact-type leaf
            // check in WriteBranch. PolicySubcommand instances get no placeholder.
            if (command is DxCommand && command is not Policy.PolicySubcommand)
            {
                if (command.Options.Any() || command.Arguments.Any())
                {
                    // The placeholder repeats the context with a generic suffix, for example
                    // config delete <arguments and/or options>.
                    Examples = new List<Example>
                    {
                        new(null, CommandContext + " <arguments and/or options>")
                    };
                }
                else
                {
                    Examples = new List<Example>
                    {
                        new(null, CommandContext)
                    };
                }
            }
        }
    }

    /// <summary>
    /// One example block: Title becomes the code block's title attribute and Value becomes its
    /// body.
    /// </summary>
    public class Example
    {
        public string? Title { get; set; }
        public string? Value { get; set; }

        public Example(string? title = null, string? value = null)
        {
            Title = title;
            Value = value;
        }
    }
}
