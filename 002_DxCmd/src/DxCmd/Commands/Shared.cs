/*
 * Builds commands for a command-line tool on top of System.CommandLine, and holds the parsing and
 * validation helpers those commands use. The command factories share one pattern: create a
 * DxCommand, create DxOption or DxArgument symbols and mark them required or give them
 * completions, add them to the command, then bind a handler that passes the parsed values to
 * DxCommand.Run. SetDescription builds default help text from a ParameterType, an arity and a
 * context. The parsing helpers split comma-separated tokens, parse enums and check values against
 * completion items. They report failures by setting the result's ErrorMessage rather than
 * throwing. The only outside state read is Context.Keyword.Product, which GetSubcommands and
 * several help strings depend on.
 */
using System.Collections.Concurrent;
using System.CommandLine;
using System.CommandLine.Completions;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Reflection;

namespace DxCmd.Commands;

internal static class Shared
{
    /// <summary>
    /// Returns a confirmation prompt when a user tries to execute a dangerous action.
    /// </summary>
    /// <param name="message">The message to display to the user.</param>
    /// <returns>True if the user agrees to the action, false otherwise.</returns>
    /// <exception cref="InteractiveException">If the user agrees to the prompt but the terminal is not interactive.</exception>
    internal static bool Prompt(string message = null)
    {
        // With the default null message, += treats null as empty, so the output is just a newline
        // followed by the question.
        message += Environment.NewLine + "Are you sure you want to continue? (Y/N):";
        Console.WriteLine(message);
        // The check looks at output redirection, not input. It runs after the question is printed
        // and before any answer is read, so a run with redirected output prints the prompt and
        // then throws instead of waiting.
        if (Console.IsOutputRedirected)
        {
            throw new InteractiveException();
        }

        var key = Console.ReadLine();

        // Accepts "y" or "yes" in any case. ReadLine returns null at end of input, which counts as
        // a refusal, and so do an empty line and any other text.
        if (key != null && key.ToUpper().Equals("Y") || key != null && key.ToUpper().Equals("YES"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Creates a tuple containing credential and username/password options.
    /// </summary>
    /// <param name="descriptionContext">The options' description.</param>
    /// <param name="loginKind">The username option's name and help.</param>
    /// <param name="passKind">The password option's name and help.</param>
    /// <param name="optPrefix">The prefix for each option.</param>
    internal static (DxOption<string> cred, DxOption<string> login, DxOption<string> pw) CreateCredentialOpts(string descriptionContext = null,
        ParameterType loginKind = ParameterType.Login, ParameterType passKind = ParameterType.Password,
        string optPrefix = null, bool useAliases = true, (string kind, ParameterType type)? dnOps = null, bool required = false)
    {
        // Without a prefix, the option names are left null and dnOps, when given, replaces the
        // login name and type pair. With a prefix, each name is the prefix joined to the help
        // string of Credential, the login kind or the password kind, and dnOps is not consulted.
        return optPrefix == null
            ? CreateCredentialOpts(descriptionContext ?? "", null,
                dnOps ?? (null, loginKind), 
                (null, passKind), useAliases) 
            : CreateCredentialOpts(descriptionContext ?? "", optPrefix + ParameterType.Credential.ToHelpString(),
                (optPrefix + loginKind.ToHelpString(), loginKind), (optPrefix + passKind.ToHelpString(), passKind),
                useAliases);
    }

    /// <summary>
    /// Returns three options that share useAliases. The credential option turns its value into a
    /// "cred:" reference, the password option passes its token through Utils.EncryptPassword, and
    /// the login option keeps its raw value.
    /// </summary>
    internal static (DxOption<string> cred, DxOption<string> login, DxOption<string> pw) CreateCredentialOpts(string descriptionContext, string credName,
        (string kind, ParameterType type) login,
        (string kind, ParameterType type) pass, bool useAliases = true)
    {

        var cred = new DxOption<string>(ParameterType.Credential,
            ar => string.IsNullOrEmpty(ar.Tokens[0].Value) ? "" : $"cred:{ar.Tokens[0].Value}", false, null, null, false,
            credName, useAliases)
        { Description = "The name of a stored credential to use for authentication instead of a username and password." };

        var loginOpt = new DxOption<string>(login.type, null, 
            descriptionContext, false, login.kind,
            useAliases);

        // Handlers bound to this option receive the output of Utils.EncryptPassword(ar, true), not
        // the typed text.
        var pwOpt = new DxOption<string>(pass.type, ar =>
                Utils.EncryptPassword(ar, true), false,
            null, descriptionContext, false, pass.kind, useAliases);

        // Enforces mutual exclusion. FindResultFor is non-null only for options that appear on the
        // command line, so the error is set when the login or the password is given together with
        // the credential. The message names each option by its first alias.
        cred.AddValidator(result =>
        {
            var login = result.FindResultFor(loginOpt);
            var pw = result.FindResultFor(pwOpt);

            if (login != null || pw != null)
                result.ErrorMessage =
                    $"Cannot supply '{loginOpt.Aliases.First()}' and/or '{pwOpt.Aliases.First()}' with the credential option.";
        });

        return (cred, loginOpt, pwOpt);
    }

    /// <summary>
    /// Builds a "rehost" command that moves the named object from a source vhost to a target vhost.
    /// </summary>
    internal static DxCommand CreateRehostCommand(ParameterType obj)
    {

        ParameterType tunnelObject = ParameterType.Vhost;
        var args = new
        {
            name = obj.ToString().ToLower(),
            tunnel = tunnelObject.ToHelpString()
        };

        var cmd = new DxCommand("rehost", 
            $"Move {args.name.PrefixArticle()} from one {tunnelObject.ToHelpString()} to another {tunnelObject.ToHelpString()}.",
            new[] { $"cluster-rehost-{args.name}" });

        // The fourth argument is the flag that CreateNameOption passes as useGenericName. It is
        // set here for the moved object's option.
        var name = new DxOption<string>(obj, null, null, true, null, true);
        name.EnableDxCompletions(true, false, null);
        name.IsRequired = true;

        // The source and target options share one ParameterType, so each gets its own explicit
        // name: "--source-" or "--target-" followed by the lowercased help string.
        var source = new DxOption<string>(tunnelObject, 
            $"The name of the source {tunnelObject.ToHelpString()}.", null, false, $"--source-{tunnelObject.ToHelpString().ToLower()}", false);
        source.EnableDxCompletions(true, false, null);
        source.IsRequired = true;

        var target = new DxOption<string>(tunnelObject,
            $"The name of the target {tunnelObject.ToHelpString()}.", null, false, $"--target-{tunnelObject.ToHelpString().ToLower()}", false);
        target.EnableDxCompletions(true, false, null);
        target.IsRequired = true;

        cmd.AddRange(name, source, target);
            
        // SetHandler binds the lambda parameters by the position of the symbols listed after it,
        // not by name. The values are joined with a backslash: name "sql1", source "vh1" and
        // target "vh2" give Run("vh1\sql1", "vh2\sql1").
        cmd.SetHandler((string name, string source, string target) =>
                cmd.Run($"{source}\\{name}", $"{target}\\{name}"),
            name, source, target);

        return cmd;
    }

    internal static DxCommand CreateSetDescriptionCommand(ParameterType kind)
    {
        string appObj;
        // Availability groups use the name "ags". Every other kind uses its lowercased enum name,
        // so Instance yields the alias "set-instance-description".
        if (kind == ParameterType.AvailabilityGroup)
        {
            appObj = "ags";
        }
        else
        {
            appObj = kind.ToString().ToLower();
        }

        var cmd = new DxCommand("set-description",
            $"Set the description for a {kind.ToHelpString()}.",
            new[] { "set-description", $"set-{appObj}-description" });

        var name = new DxOption<string>(kind, null, null, true, null, true);
        name.EnableDxCompletions(true, false, null);
        name.IsRequired = true;
        var vhost = new DxOption<string>(ParameterType.Vhost, null, null, false, null, true);
        vhost.EnableDxCompletions(true, false, null);
        vhost.IsRequired = true;
        var desc = new DxOption<string>(ParameterType.Description, null,
            kind.ToHelpString(), false, null, true);
        desc.IsRequired = true;
        desc.AllowZeroArity();
            
        cmd.AddRange(name, vhost, desc);

        // The vhost goes to Run first, and the object name is converted with kind.ToAppIdentity
        // before it is passed on.
        cmd.SetHandler((string name, string vhost, string desc) => 
                cmd.Run(vhost, kind.ToAppIdentity(name), desc),
            name, vhost, desc);

        return cmd;
    }

    internal static DxCommand CreateSetScriptCommand(ParameterType obj)
    {
        // CreateScriptCommand returns symbols that are not yet on the command. This method decides
        // which of them to add and whether the vhost is required.
        var (cmd, nameOpt, vhostOpt, typeOpt, policyObject) = CreateScriptCommand("set", obj);

        // When the object is itself a vhost, its name already identifies the vhost, so the vhost
        // option is neither added nor required.
        if (obj != ParameterType.Vhost)
        {
            vhostOpt.IsRequired = true;
            cmd.Add(nameOpt);
            cmd.Add(vhostOpt);
        }
        else
        {
            cmd.Add(nameOpt);
        }

        var pathOpt = new DxOption<string>(ParameterType.Path,
            "The path to the script file. For embedded scripts, this can be " +
            "a relative or absolute path on the local machine to a script file. Otherwise, the path should be an " +
            $"absolute path on shared storage accessible to all {ParameterType.Vhost.ToHelpString()} members, or an absolute " +
            $"path to a script that exists in the same location on each {ParameterType.Vhost.ToHelpString()} member.",
            null, false, null, true);
        pathOpt.IsRequired = true;

        var embeddedOpt = new DxOption<bool>(ParameterType.Embedded,
            "Specify whether or not the script is an embedded script. " +
            $"Embedded scripts are stored in the {Context.Keyword.Product} {Context.Keyword.Cluster} " +
            "configuration and do not require shared storage or identical directories.",
            null, false, null, true);

        cmd.AddRange(typeOpt, pathOpt, embeddedOpt);

        // The parameter order must match the symbol list at the end: name, type, path, embedded,
        // vhost. For a Vhost object the vhost option is bound but not added to the command, and
        // its value is replaced at the end.
        cmd.SetHandler((string name, string type, string path, bool embedded, string vhost) =>
        {
            var args = new List<string> { name, type };
            // Embedded scripts are read from the local disk, and the command sends their text and
            // their extension without the dot (for example "pre.ps1" gives "ps1", and a file with
            // no extension gives ""). Non-embedded scripts send only the path, unchanged.
            if (embedded)
            {
                var file = new FileInfo(path);
                if (!file.Exists)
                {
                    Utils.WriteError("File does not exist at the given path.");
                    // A missing local file ends the command with exit code 1 before Run is called.
                    return Task.FromResult(1);
                }

                args.Add(File.ReadAllText(file.FullName));
                args.Add(file.Extension.Trim('.'));
            }
            else
            {
                args.Add(path);
            }

            // The final order is name, type, then either the script text and extension or the
            // path, then the policy object and the vhost. That is 6 values for embedded scripts
            // and 5 otherwise, with the vhost slot set to "" for Vhost objects. The embedded flag
            // goes to Run separately as 1 or 0.
            args.Add(policyObject);
            args.Add(obj == ParameterType.Vhost ? "" : vhost);
            return cmd.Run(embedded ? 1 : 0, args.ToArray());
        }, nameOpt, typeOpt, pathOpt, embeddedOpt, vhostOpt);

        return cmd;
    }

    internal static DxCommand CreateClearScriptCommand(ParameterType obj)
    {
        var (cmd, nameOpt, vhostOpt, typeOpt, policyObject) = CreateScriptCommand("clear", obj);

        if (obj != ParameterType.Vhost)
        {
            vhostOpt.IsRequired = true;
            cmd.Add(nameOpt);
            cmd.Add(vhostOpt);
        }
        else
        {
            cmd.Add(nameOpt);
        }

        cmd.Add(typeOpt);

        // The handler order name, vhost, type follows the symbol list, not the order in which the
        // options were added.
        cmd.SetHandler((string name, string vhost, string type) =>
        {
            var isVhost = obj == ParameterType.Vhost;
            // Unlike set-script, a Vhost object sends no empty vhost placeholder, so the array has
            // 3 values for a vhost and 4 otherwise.
            var args = new List<string> { name, type, policyObject };
            if (!isVhost)
            {
                args.Add(vhost);
            }

            return cmd.Run(args.ToArray());
        }, nameOpt, vhostOpt, typeOpt);

        return cmd;
    }

    /// <summary>
    /// Calls only the factories whose method carries a ProductsAttribute that includes the current
    /// product. A delegate whose method has no attribute is skipped and never invoked.
    /// </summary>
    internal static List<Subcommand> GetSubcommands(params Func<Subcommand>[] funcList)
    {
        var bag = new ConcurrentBag<Subcommand>();

        // Factories run concurrently, so each must tolerate being called in parallel with the
        // others. ConcurrentBag collects their results from several threads.
        Parallel.ForEach(funcList, func =>
        {
            var products = func.Method.GetCustomAttribute<ProductsAttribute>();
            // HasFlag matches when the current product's bits are all set in AppliesTo, so one
            // attribute can list several products.
            if (products != null && products.AppliesTo.HasFlag(Context.Keyword.Product))
            {
                bag.Add(func());
            }
        });

        var subcommands = bag.ToList();
        // The bag has no defined order, so the list is sorted by name to give a stable result
        // across runs.
        subcommands.Sort((a, b) => a.Name.CompareTo(b.Name));
        return subcommands;
    }

    internal static DxCommand CreateArgCommand(string name, string description, string[] dxComCommand, ParameterType obj1, bool enableCompletions = true, string argName = null)
    {
        var (cmd, argument) = CreateArgTuple(name, description, dxComCommand, obj1, enableCompletions, argName);
        cmd.Add(argument);

        // The single positional argument is passed straight to Run.
        cmd.SetHandler((string arg) => cmd.Run(arg), argument);

        return cmd;
    }

    internal static DxCommand CreateOptCommand(string name, string description, string[] dxComCommand, ParameterType obj1, bool enableCompletions = true)
    {
        var (cmd, opt) = CreateOptTuple(name, description, dxComCommand, obj1, enableCompletions);
        cmd.Add(opt);

        cmd.SetHandler((string o) => cmd.Run(o), opt);

        return cmd;
    }

    internal static DxCommand CreateOptCommand(string name, string description, string[] dxComCommand, ParameterType obj1, ParameterType obj2, bool enableCompletions = true, bool switchFirstOpt = false)
    {
        var (cmd, opt1, opt2) = CreateOptTuple(name, description, dxComCommand, obj1, obj2, enableCompletions);
        cmd.Add(opt1);
        cmd.Add(opt2);

        // switchFirstOpt keeps the declared option order for help and parsing but swaps the first
        // two values given to Run. For example, values "x" and "y" become Run("y", "x").
        if (switchFirstOpt)
        {
            cmd.SetHandler((string o1, string o2) => cmd.Run(o2, o1), opt1, opt2);
        }
        else
        {
            cmd.SetHandler((string o1, string o2) => cmd.Run(o1, o2), opt1, opt2);
        }

        return cmd;
    }

    internal static DxCommand CreateOptCommand(string name, string description, string[] dxComCommand, ParameterType obj1, ParameterType obj2, ParameterType obj3, bool enableCompletions = true, bool switchFirstOpt = false)
    {
        var (cmd, opt1, opt2, opt3) = CreateOptTuple(name, description, dxComCommand, obj1, obj2, obj3, enableCompletions);
        cmd.Add(opt1);
        cmd.Add(opt2);
        cmd.Add(opt3);

        // Only the first two values are swapped, and the third stays in place: Run(o2, o1, o3).
        if (switchFirstOpt)
        {
            cmd.SetHandler((string o1, string o2, string o3) => cmd.Run(o2, o1, o3), opt1, opt2, opt3);
        }
        else
        {
            cmd.SetHandler((string o1, string o2, string o3) => cmd.Run(o1, o2, o3), opt1, opt2, opt3);
        }

        return cmd;
    }

    // envVar: the environment variable that gives the argument's default; isRequired, isUserDependent: nothing reads them.
    internal static (DxCommand cmd, DxArgument<string> arg) CreateArgTuple(string name, string description, string[] dxComCommand, ParameterType obj1, bool enableCompletions = true, string argName = null,
        bool isRequired = true, string envVar = null, bool isUserDependent = false)
    {
        var cmd = new DxCommand(name, description, dxComCommand);
        var arg = new DxArgument<string>(obj1, argName, null, false, null, true);
        // The factory runs when the argument is left off the command line. It returns null if the
        // variable is unset.
        if (envVar != null) arg.SetDefaultValueFactory(() => Environment.GetEnvironmentVariable(envVar));
        if (enableCompletions)
        {
            arg.EnableDxCompletions(true, false, null);
        }

        return (cmd, arg);
    }

    /// <summary>
    /// The overloads build on one another. Only the first option is created with the generic-name
    /// flag, and later options are appended with it off. Every option from CreateNameOption is
    /// required.
    /// </summary>
    internal static (DxCommand cmd, DxOption<string> opt1) CreateOptTuple(string name, string description, string[] dxComCommand, ParameterType obj1, bool enableCompletions = true)
    {
        var cmd = new DxCommand(name, description, dxComCommand);
        var opt1 = CreateNameOption(obj1, true, enableCompletions);
        return (cmd, opt1);
    }

    internal static (DxCommand cmd, DxOption<string> opt1, DxOption<string> opt2) CreateOptTuple(string name, string description, string[] dxComCommand, ParameterType obj1, ParameterType obj2, bool enableCompletions = true, bool useDdlCompletion = false)
    {
        var (cmd, opt1) = CreateOptTuple(name, description, dxComCommand, obj1, enableCompletions);
        var opt2 = CreateNameOption(obj2, false, enableCompletions);
        return (cmd, opt1, opt2);
    }

    internal static (DxCommand cmd, DxOption<string> opt1, DxOption<string> opt2, DxOption<string> opt3) CreateOptTuple(string name, string description, string[] dxComCommand, ParameterType obj1, ParameterType obj2, ParameterType obj3, bool enableCompletions = true)
    {
        var (cmd, opt1, opt2) = CreateOptTuple(name, description, dxComCommand, obj1, obj2, enableCompletions);
        var opt3 = CreateNameOption(obj3, false, enableCompletions);
        return (cmd, opt1, opt2, opt3);
    }

    private static DxOption<string> CreateNameOption(ParameterType obj, bool useGenericName = false, bool enableCompletions = true)
    {
        var opt = new DxOption<string>(obj, null, null, useGenericName, null, true);
        opt.IsRequired = true;
        if (enableCompletions)
        {
            opt.EnableDxCompletions(true, false, null);
        }

        return opt;
    }

    /// <summary>
    /// Returns an explicit description unchanged. Otherwise it builds the default text for the
    /// kind, where arity above 1 turns on plural wording and context fills in the object being
    /// described. Kinds with no default throw NotImplementedException, and kinds that map to an
    /// empty string end in ArgumentException, so those kinds need an explicit description.
    /// </summary>
    internal static string SetDescription(ParameterType kind, string name, int arity, string description = null, string context = null)
    {
        // Used by the defaults that embed the context. A null context throws
        // NullReferenceException that names the symbol.
        string CheckContext(string desc)
        {
            if (context != null)
            {
                return desc;
            }

            throw new NullReferenceException($"Symbol '{name}' requires a description context for its default description.");
        }

        // With arity 1 or less, words stay singular. Otherwise "es" is added after s, sh, ch, x or
        // z ("address" gives "addresses"), and "s" is added in every other case ("name" gives
        // "names", "ID" gives "IDs").
        string Pluralize(string word)
        {
            if (arity <= 1)
            {
                return word;
            }

            foreach (var suffix in new[] { "s", "sh", "ch", "x", "z" })
            {
                if (word.EndsWith(suffix))
                {
                    return word + "es";
                }
            }

            return word + "s";
        }

        if (description != null)
        {
            return description;
        }

        // Built before the switch even when another case is chosen. For example, arity 2 and
        // context "source" give "The names of the source " followed by the pluralized help string.
        var nameDescription = $"The {Pluralize("name")} of the {(context == null ? "" : context + " ")}{Pluralize(kind.ToHelpString())}.";

        description = kind switch
        {
            ParameterType.Accept or ParameterType.Action or ParameterType.All or ParameterType.Azure
                or ParameterType.Deny or ParameterType.Disable or ParameterType.Email or ParameterType.Embedded
                or ParameterType.Enable or ParameterType.Merge or ParameterType.Monitor or ParameterType.Offline
                or ParameterType.Otpk or ParameterType.Parent or ParameterType.Path or ParameterType.Privilege
                or ParameterType.Severity or ParameterType.Size or ParameterType.Threshold or ParameterType.Use
                => string.Empty,
            ParameterType.AddressFilter or ParameterType.Application or ParameterType.Authenticator
                or ParameterType.AvailabilityGroup or ParameterType.Command or ParameterType.Contact
                or ParameterType.Coordinator or ParameterType.Counter or ParameterType.Database
                or ParameterType.Docker or ParameterType.FileShare or ParameterType.GlobalSetting
                or ParameterType.Group or ParameterType.Instance or ParameterType.Member or ParameterType.Node
                or ParameterType.Server or ParameterType.Tunnel or ParameterType.RemoteClient
                or ParameterType.RemoteClientGroup or ParameterType.Service or ParameterType.Vhost
                => nameDescription,
            ParameterType.Autofailback => "Enable autofailback to a higher priority member.",
            ParameterType.Bypass => "Bypass the confirmation prompt.",
            ParameterType.Credential => "The name of a stored credential to use for authentication.",
            ParameterType.Destination => $"The tunnel destination {Context.Keyword.Node} name or tunnel alias.",
            ParameterType.Disk or ParameterType.Policy or ParameterType.Volume
                => $"The {Pluralize("ID")} of the {Pluralize(kind.ToHelpString())}.",
            ParameterType.DiskLabel => $"The {Pluralize("ID")} or {Pluralize("label")} of the {Pluralize("disk")}.",
            ParameterType.VolumeLabel => $"The {Pluralize("label")} of the {Pluralize("volume")}.",
            ParameterType.Description => CheckContext("A description for the " + context + "."),
            ParameterType.FileSystem => "The type of file system.",
            ParameterType.Force => "Force this command to run. WARNING: May result in data loss or corruption.",
            ParameterType.Output => CheckContext("The output format to use for the " + context + "."),
            ParameterType.Image => CheckContext("The image to use for the " + context + "."),
            ParameterType.Interactive => "Run this command interactively.",
            ParameterType.IpAddress or ParameterType.IP => $"The IP address{(arity > 1 ? "es" : "")} of the {context}.",
            ParameterType.Kerberos => "The content of the Kerberos ticket cache, in base64.",
            ParameterType.Key => "The key name in the key-value pair.",
            ParameterType.License => $"The {Context.Keyword.Product} license key.",
            ParameterType.Login => CheckContext("The login for the " + context + "."),
            ParameterType.MaxUsers => CheckContext("The maximum quanity of users for the " + context + "."),
            ParameterType.MaxSessions => "The maximum quantity of active sessions.",
            ParameterType.New => CheckContext("Create a new " + context + "."),
            ParameterType.Mode => CheckContext("The mode of operation for the " + context + "."),
            ParameterType.Options => CheckContext("Optional configuration values for the " + context + "."),
            ParameterType.Origin => $"The origin {Context.Keyword.Node} name or tunnel alias.",
            ParameterType.File => "The path to the file to read from.",
            ParameterType.Passkey or ParameterType.SecretKey => CheckContext("The passkey for the " + context + "."),
            ParameterType.Password => CheckContext("The password for the " + context + "."),
            ParameterType.Port => $"The {Pluralize("port")} for the {Pluralize(CheckContext(context ?? ""))}.",
            ParameterType.Priority => CheckContext("The priority for the " + context + "."),
            ParameterType.Protocol => CheckContext("The " + context + " protocol."),
            ParameterType.Smtp => "The name or IP address of the server. If using TLS protocol, provide the server name that is on the certificate.",
            ParameterType.Target => CheckContext("The target " + context + " for this command."),
            ParameterType.Template => CheckContext("A template for the " + context),
            ParameterType.Type => CheckContext("The type of " + context + "."),
            ParameterType.Username => CheckContext("The username for the " + context + "."),
            ParameterType.Value => CheckContext("The value for the " + context + "."),
            ParameterType.Verbosity => "Enable verbose output",
            _ => throw new NotImplementedException($"The string '{kind}' has no default symbol description.")
        };

        // The kinds in the first case are the ones that lead here, because every other case either
        // yields text or throws.
        if (string.IsNullOrEmpty(description))
        {
            throw new ArgumentException("Symbol description cannot be null or empty.");
        }

        return description;
    }

    [Products(Product.DxEnterprise)]
    private static (DxCommand cmd, DxOption<string> kind, DxOption<string> vhost, DxOption<string> loc, string policyObject) CreateScriptCommand(string action, ParameterType obj)
    {
        // The four trigger events feed the help text, the completions and the validator of the
        // type option.
        string[] globalObjects = { "PreStart", "PostStart", "PreStop", "PostStop" };

        // "set" gives "for" in the description and two aliases, while any other action gives
        // "from" and the single alias "remove-script".
        var cmd = new DxCommand($"{action}-script", $"{action.Capitalize()} a PreStart, PostStart, PreStop, or PostStop script {(action == "set" ? "for" : "from")} {obj.ToHelpString().PrefixArticle()}.",
            action == "set" ? new[] { "set-script", "set-script-embedded" } : new []{"remove-script"});

        var name = new DxOption<string>(obj, null, null, true, null, true);
        name.EnableDxCompletions(true, false, null);
        name.IsRequired = true;

        // The vhost option is left optional here, and the set and clear builders mark it required
        // when they add it.
        var vhost = new DxOption<string>(ParameterType.Vhost, null, null, false, null, true);
        vhost.EnableDxCompletions(true, false, null);
        var type = new DxOption<string>(ParameterType.Type, $"The event that triggers the script. Acceptable values: {string.Join(", ", globalObjects)}", null, false, null, true);
        type.AddCompletions(globalObjects);
        type.AddGenericValidator(false);
        type.IsRequired = true;

        // Instance and Vhost use their own enum name as the policy object, and every other kind is
        // mapped through ToPolicyObjectType.
        var policyObject = obj == ParameterType.Instance || obj == ParameterType.Vhost
            ? obj.ToString()
            : obj.ToPolicyObjectType().ToString();

        return (cmd, name, vhost, type, policyObject);
    }

    internal static DxOption<DirectoryInfo> NewFolderOutputOption(string defaultName)
    {
        // The folder is resolved at parse time. A non-empty first token is used as given, and
        // otherwise the path is the current directory plus defaultName; for example, working in
        // /home/u with defaultName "logs" gives /home/u/logs.
        return new DxOption<DirectoryInfo>(ParameterType.Folder, result =>
        {
            var path = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;
            return CheckFirstToken(result.Tokens) ?new DirectoryInfo(result.Tokens[0].Value) : new DirectoryInfo(path + defaultName);
        }, true,
            "The path of the folder to create. If no folder is provided, the command will create the folder in the current working directory.");
    }

    public static List<string> RemoveCommas(string items)
    {
        // A null input gives an empty list. Pieces are not trimmed, so "a, b" yields "a" and " b",
        // and "" yields one empty item.
        return items?.Split(',').ToList() ?? new List<string>();
    }

    /// <summary>
    /// Splits every token and flattens the pieces, so tokens "a,b" and "c" give a, b, c. Null
    /// tokens give an empty list.
    /// </summary>
    internal static List<string> RemoveCommas(IReadOnlyList<Token> tokens)
    {
        var items = new List<string>();
        if (tokens != null)
        {
            foreach (var token in tokens)
            {
                foreach (var item in token.Value.Split(','))
                {
                    items.Add(item);
                }
            }
        }
        return items;
    }

    internal static List<string> RemoveCommas(OptionResult result)
    {
        return RemoveCommas(result.Tokens);
    }
    internal static List<string> RemoveCommas(ArgumentResult result)
    {
        return RemoveCommas(result.Tokens);
    }

    /// <summary>
    /// Looks only at the first token. It returns false when there is no token or when the first
    /// token is empty.
    /// </summary>
    internal static bool CheckFirstToken(IReadOnlyList<Token> tokens)
    {
        if (tokens.Count == 0)
        {
            return false;
        }
        if (string.IsNullOrEmpty(tokens[0].Value))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads Tokens[0] without a count check. Parsing ignores case and also accepts numeric
    /// strings. On failure it writes the error with each valid name on its own indented line, and
    /// still returns default(T).
    /// </summary>
    internal static T ParseEnums<T>(ArgumentResult result) where T : struct, Enum
    {
        var value = result.Tokens[0].Value;

        if (!Enum.TryParse(value, true, out T res))
        {
            result.ErrorMessage = $"Could not parse '{value}' as expected type '{typeof(T).Name}'. Must be one of:";
            foreach (var item in Enum.GetNames(typeof(T)))
            {
                result.ErrorMessage += $"{Environment.NewLine}{Utils.Indent(8)}'{item}'";
            }
        }

        return res;
    }

    /// <summary>
    /// Stops at the first value that fails to parse and returns what parsed before it. For example,
    /// "Read,Bogus,Write" reports 'Bogus' and returns only Read.
    /// </summary>
    internal static List<T> RemoveEnumCommas<T>(ArgumentResult result, params ParameterType[] errorKinds) where T : struct, Enum
    {
        var items = RemoveCommas(result);
        List<T> parsedItems = new List<T>();

        foreach (var item in items)
        {
            if (!Enum.TryParse(item, true, out T parsedItem))
            {
                result.ErrorMessage = $"Could not parse '{item}' as expected type '{typeof(T).Name}'. Must be one of:";
                // When errorKinds is given, it replaces the enum's names in the list of accepted
                // values.
                if (errorKinds.Length > 0)
                {
                    foreach (var el in errorKinds)
                    {
                        result.ErrorMessage += $"{Environment.NewLine}{Utils.Indent(8)}'{el}'";
                    }
                }
                else
                {
                    foreach (var el in Enum.GetNames(typeof(T)))
                    {
                        result.ErrorMessage += $"{Environment.NewLine}{Utils.Indent(8)}'{el}'";
                    }
                }

                return parsedItems;
            }

            parsedItems.Add(parsedItem);

        }

        return parsedItems;
    }

    /// <summary>
    /// Both public overloads cast to SymbolResult so they can share the private dispatcher below.
    /// </summary>
    public static void Validate(OptionResult result, bool isCaseSensitive = false)
    {
        Validate((SymbolResult)result, isCaseSensitive);
    }
    public static void Validate(ArgumentResult result, bool isCaseSensitive = false)
    {
        Validate((SymbolResult)result, isCaseSensitive);
    }
    /// <summary>
    /// Takes the allowed values from the symbol's IParameter ValidationItems and from each
    /// ValidationDelegate called with null, and takes the limit from the arity's maximum. A symbol
    /// that does not implement IParameter is left unvalidated.
    /// </summary>
    private static void Validate(SymbolResult result, bool isCaseSensitive)
    {
        string type;
        int arity;
        List<CompletionItem> completionItems = new List<CompletionItem>();

        if (result is OptionResult opResult)
        {
            type = "option";
            arity = opResult.Option.Arity.MaximumNumberOfValues;
            if (opResult.Option is IParameter p)
            {
                completionItems.AddRange(p.ValidationItems);
                foreach (var d in p.ValidationDelegates)
                {
                    completionItems.AddRange(d(null));
                }
            }
            else
            {
                return;
            }
        }
        else if (result is ArgumentResult argResult)
        {
            type = "argument";
            arity = argResult.Argument.Arity.MaximumNumberOfValues;
            if (argResult.Argument is IParameter p)
            {
                completionItems.AddRange(p.ValidationItems);
                foreach (var d in p.ValidationDelegates)
                {
                    completionItems.AddRange(d(null));
                }
            }
            else
            {
                return;
            }
        }
        else
        {
            throw new ArgumentException("Validation can only accept ArgumentResult or OptionResult.");
        }
        // The tokens are split on commas first, so each comma-separated value is checked on its
        // own.
        Validate(result, arity, isCaseSensitive, type, RemoveCommas(result.Tokens), completionItems);
    }
    /// <summary>
    /// A symbol that allows one value rejects more than one value outright. Otherwise each value
    /// must equal some item's ToString, compared ordinally and ignoring case unless isCaseSensitive
    /// is set.
    /// </summary>
    public static void Validate(SymbolResult result, int maxArity, bool isCaseSensitive, string type, List<string> values, List<CompletionItem> completionItems)
    {
        var val = new List<string>();
        var comparisonType = isCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        if (values.Count > 1 && maxArity < 2)
        {
            result.ErrorMessage = $"{type} '{result.Symbol.Name}' expects a single argument but {values.Count} were provided.";
            return;
        }

        foreach (var value in values)
        {
            foreach (var item in completionItems)
            {
                if (value.Equals(item.ToString(), comparisonType))
                {
                    val.Add(value);
                    break;
                }
            }
        }

        // The counts differ only when some value matched no item. A repeated valid value counts
        // each time it appears, and Except lists each unknown value once, however often it was
        // given.
        if (val.Count != values.Count)
        {
            // For example, a single-value option named "type" given "foo" gets "Argument 'foo' not
            // recognized for option 'type'. Must be one of:", followed by the item list from
            // AddError.
            result.ErrorMessage = $"Argument{(maxArity < 2 ? "" : "(s)")}";
            foreach (var fail in values.Except(val))
            {
                result.ErrorMessage += $" '{fail}'";
            }
            result.ErrorMessage += $" not recognized for {type} '{result.Symbol.Name}'.";

            if (isCaseSensitive)
            {
                result.ErrorMessage += " Argument is case-sensitive.";
            }

            result.ErrorMessage +=
                $" Must be {(maxArity < 2 ? "one" : "any")} of:";

            AddError(result, completionItems);
        }
    }
    

    /// <summary>
    /// Appends each allowed item on its own line, indented 8. Items with documentation show the
    /// documentation, padded to a column, before the item.
    /// </summary>
    private static void AddError(SymbolResult result, IEnumerable<CompletionItem> completions)
    {
        void Print(CompletionItem item)
        {
            if (string.IsNullOrEmpty(item.Documentation))
            {
                result.ErrorMessage += $"{Environment.NewLine}{Utils.Indent(8)}'{item}'";
                return;
            }

            var pad = 56;

            var docs = $"{Environment.NewLine}{Utils.Indent(8)}'{item.Documentation}'";
            // The padding of 56 also counts the newline and the indent. Documentation longer than
            // that is not cut, so the item follows it directly.
            docs = docs.PadRight(pad);
            docs += $"'{item}'";

            result.ErrorMessage += docs;
        }

        foreach (var item in completions)
        {
            if (string.IsNullOrEmpty(item.Detail))
            {
                Print(item);
                continue;
            }

            // An item with a Detail is printed unless the parsed details hold a "hidden" entry
            // that is true. An item with no Detail is always printed.
            if (!CompletionParser.ParseCompletionsDetails(item.Detail).TryGetValue("hidden", out var hid) || (bool) hid == false)
            {
                Print(item);
            }
        }
    }
}
