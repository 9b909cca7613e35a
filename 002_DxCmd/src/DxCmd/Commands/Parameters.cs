/*
 * Wraps System.CommandLine arguments, options and commands with behaviour driven by a
 * ParameterType kind and by switches in Context.Config. DxArgument and DxOption derive their names
 * and generated help text from their kind. They register completions only when EnableCompletions
 * is on and validators only when EnableValidators is on. When validators are on, they also keep
 * completion values in ValidationItems and ValidationDelegates. DxCommand requires its name to
 * start with a known verb and can wire a default handler. Its Run and Invoke overloads forward the
 * DxComCommand strings it holds to Connection.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Completions;
using System.CommandLine.Parsing;
using ObtaLio;

namespace DxCmd.Commands;

/// <summary>
/// Positional argument named from its ParameterType; being an IParameter lets DxCommand.AddRange
/// add it next to options.
/// </summary>
internal class DxArgument<T> : Argument<T>, IParameter
{
    public ParameterType Kind { get; }
    /// <summary>
    /// Static completion values are collected here only when validators are enabled, whether or not
    /// completions are shown.
    /// </summary>
    public List<CompletionItem> ValidationItems { get; set; } = new List<CompletionItem>();
    public List<Func<CompletionContext, IEnumerable<CompletionItem>>> ValidationDelegates { get; set; } = new List<Func<CompletionContext, IEnumerable<CompletionItem>>>();
    public bool HideDefaultInMarkdown { get; set; }

    /// <summary>
    /// The name comes from the kind, in generic form or overridden, and HelpName copies it; with no
    /// description, one is generated from kind, name, maximum arity and descriptionContext.
    /// </summary>
    public DxArgument(ParameterType kind, string? description = null, string? descriptionContext = null, bool useGenericName = false, string? nameOverride = null, bool useAlias = true)
        : base(kind.GetArgumentName(useGenericName, nameOverride), description)
    {
        Kind = kind;
        HelpName = this.Name;
        if (description == null) SetDescription(context: descriptionContext);
    }

    /// <summary>
    /// The custom parse function replaces default conversion; with isDefault true it also runs when
    /// no token is given, supplying the default value.
    /// </summary>
    public DxArgument(ParameterType kind, Func<ArgumentResult, T> parse, bool isDefault = false, string? description = null, string? descriptionContext = null, bool useGenericName = false, string? nameOverride = null, bool useAlias = true)
        : base(kind.GetArgumentName(useGenericName, nameOverride), new ParseArgument<T>(parse), isDefault, description)
    {
        Kind = kind;
        HelpName = this.Name;
        if (description == null) SetDescription(context: descriptionContext);
    }

    // cluster, cache and resetParser: named by callers of a later generation of this API; nothing here reads them.
    public DxArgument<T> EnableDxCompletions(bool objectMustExist = false, bool isCaseSensitive = false, Dictionary<string, object>? filters = null,
        bool cluster = false, bool cache = true, Dictionary<string, object>? filter = null, bool resetParser = false)
    {
        // Asks CompletionParser for the kind's completion source, using filters or, when that is
        // null, filter; objectMustExist adds a Shared.Validate check on the parsed value.
        AddCompletions(CompletionParser.GetDxCompletions(Kind, filters ?? filter));
        if (objectMustExist) AddGenericValidator(isCaseSensitive);
        return this;
    }

    /// <summary>
    /// Merges completions from several kinds, each with its own filters, into one argument; the
    /// existence check is added once and is case-insensitive.
    /// </summary>
    public void EnableDxCompletions(bool objectMustExist = false, params (ParameterType kind, Dictionary<string, object>? filters)[] args)
    {
        foreach (var (parameter, filters) in args)
            AddCompletions(CompletionParser.GetDxCompletions(parameter, filters));
        if (objectMustExist) AddGenericValidator();
    }

    /// <summary>
    /// Hides the base AddValidator, so with validators disabled the check is dropped silently;
    /// calls made through a base-typed reference skip this gate.
    /// </summary>
    public new void AddValidator(Action<ArgumentResult> validate)
    {
        if (Context.Config.EnableValidators)
        {
            base.AddValidator(new ValidateSymbolResult<ArgumentResult>(validate));
        }
    }

    /// <summary>
    /// Each switch acts on its own: validators store the values for checking, and completions offer
    /// them on the command line.
    /// </summary>
    public new DxArgument<T> AddCompletions(params string[] values)
    {
        if (Context.Config.EnableValidators)
        {
            ValidationItems.AddRange(values.Select(c => new CompletionItem(c)));
        }
        if (Context.Config.EnableCompletions)
        {
            ArgumentExtensions.AddCompletions(this, values);
        }
        return this;
    }

    /// <summary>
    /// String delegates only feed completions and are not stored in ValidationDelegates, so a
    /// generic validator cannot see their values.
    /// </summary>
    public new DxArgument<T> AddCompletions(Func<CompletionContext, IEnumerable<string>> complete)
    {
        if (Context.Config.EnableCompletions)
        {
            ArgumentExtensions.AddCompletions(this, complete);
        }
        return this;
    }

    /// <summary>
    /// CompletionItem delegates are kept for validation and wrapped in a CompletionDelegate for
    /// completion.
    /// </summary>
    public DxArgument<T> AddCompletions(Func<CompletionContext, IEnumerable<CompletionItem>> complete)
    {
        if (Context.Config.EnableValidators)
        {
            ValidationDelegates.Add(complete);
        }
        if (Context.Config.EnableCompletions)
        {
            ArgumentExtensions.AddCompletions(this, new CompletionDelegate(complete));
        }
        return this;
    }

    public void AddGenericValidator(bool isCaseSenstive = false) => AddValidator(result => Shared.Validate(result, isCaseSenstive));

    public void SetDescription(string? description = null, string? context = null)
    {
        // Recomputed from the current arity, so call it again after changing Arity, or the plural
        // form may be wrong.
        this.Description = Shared.SetDescription(Kind, this.Name, this.Arity.MaximumNumberOfValues, description, context);
    }
}


/// <summary>
/// Subcommand that carries the DxCom command strings sent by its Run and Invoke overloads.
/// </summary>
public class DxCommand : Subcommand
{
    /// <summary>
    /// Allowed leading verbs; lookup uses the default comparer, so it is case-sensitive.
    /// </summary>
    private readonly HashSet<string?> _validVerbs = new HashSet<string>()
    {
        "add",
        "update",
        "remove",
        "create",
        "delete",
        "set",
        "clear",
        "import",
        "export",
        "get",
        "list",
        "test",
        "extend",
        "shrink",
        "format",
        "start",
        "stop",
        "freeze",
        "unfreeze",
        "enable",
        "disable",
        "join",
        "resync",
        "reload",
        "rescan",
        "rehost",
        "relocate",
        "activate",
        "deactivate",
        "copy",
        "attach",
        "detach",
        "promote",
        "demote",
        "login",
        "logout",
        "encrypt",
        "template",
        "invoke",
        "find",
        "count",
        "boost",
        "revert"
    };

    /// <summary>
    /// Index 0 is the default for Run and Invoke; it is empty when neither dxComCommand nor aliases
    /// is given, and any Run or Invoke call then throws IndexOutOfRangeException.
    /// </summary>
    public string[] DxComCommand { get; }

    // The named parameters after formats are those of a later generation of this API: aliases is the DxCom list, desc the
    // description, and internalCommand, isUserDependent, isDefault and useDefaultsWhenServerDown each ask for the default handler.
    public DxCommand(string name, string description = null, string[]? dxComCommand = null, string? alias = null, bool setHandler = false, MessageFormat[]? formats = null,
        string[]? aliases = null, string? desc = null, bool internalCommand = false, bool isUserDependent = false, bool isDefault = false,
        bool useDefaultsWhenServerDown = false, bool hidden = false) : base(name, description ?? desc)
    {
        // An explicit dxComCommand wins over aliases.
        DxComCommand = dxComCommand ?? aliases ?? Array.Empty<string>();
        IsHidden = hidden;
        // Any of these flags forces the default handler, e.g. isDefault true with setHandler false
        // still wires Run.
        setHandler |= internalCommand || isUserDependent || isDefault || useDefaultsWhenServerDown;
        if (!string.IsNullOrEmpty(alias))
        {
            AddAlias(alias);
        }

        // The verb is the text before the first hyphen: "get-vhost" passes, while "vhost-get"
        // throws ArgumentException during construction.
        var verb = name.Split('-')[0];
        if (!_validVerbs.Contains(verb))
        {
            throw new ArgumentException("'" + verb + "' is not a valid command verb.");
        }

        if (setHandler)
        {
            // Without formats, the handler sends DxComCommand[0] with no arguments; with formats,
            // an output option defaulting to formats[0] is added and its value is passed to Run.
            if (formats is null)
            {
                this.SetHandler(() => Run());
            }
            else
            {
                var formatOpt = new DxOption<MessageFormat>(formats);
                this.Add(formatOpt);
                this.SetHandler((f) => Run(f), formatOpt);
            }
        }
    }
    /// <summary>
    /// Wraps the single command string in a one-element array.
    /// </summary>
    public DxCommand(string name, string description, string dxComCommand, string? alias = null, bool setHandler = false, MessageFormat[]? formats = null, bool hidden = false, bool isDefault = false)
        : this(name, description, new[] { dxComCommand }, alias, setHandler, formats, hidden: hidden, isDefault: isDefault) { }

    public void AddRange(params IParameter[] symbols)
    {
        foreach (var s in symbols)
        {
            // Dispatches on runtime type; an IParameter that is neither an Option nor an Argument
            // is skipped.
            if (s is Option o) this.Add(o);
            if (s is Argument a) this.Add(a);
        }
    }

    private string Get(int index = 0) => DxComCommand[index];


    public void AddCredentialOptValidator(DxOption<string> kerberos, (DxOption<string> username, DxOption<string> password) tup)
    {

        // Requires kerberos or username, and forbids kerberos together with username or password:
        // "--password x" alone fails the first rule, kerberos plus password fails the second, and
        // username alone passes.
        AddValidator(result =>
        {
            var ker = result.FindResultFor(kerberos);
            var user = result.FindResultFor(tup.username);
            var password = result.FindResultFor(tup.password);

            if (ker is null && user is null)
            {
                result.ErrorMessage = $"Must provide one of option '{kerberos.Name}' or option '{tup.username.Name}'.";
                return;
            }

            if (ker is not null)
            {
                if (user is not null || password is not null)
                {
                    result.ErrorMessage = $"Option '{kerberos.Name}' is mutually exclusive with options '{tup.username.Name}' and '{tup.password.Name}'.";
                    return;
                }
            }
        });
    }

    /// <summary>
    /// Chooses the command string by index (0 by default) and forwards the arguments, with an
    /// optional format or config, to Connection.OutputMessage, returning its Task&lt;int&gt;.
    /// </summary>
    public Task<int> Run(params string[] args) => Connection.OutputMessage(Get(), args);
    public Task<int> Run(List<string> args) => Connection.OutputMessage(Get(), args.ToArray());
    public Task<int> Run(int commandIndex, params string[] args) => Connection.OutputMessage(Get(commandIndex), args);
    public Task<int> Run(int commandIndex, List<string> args) => Connection.OutputMessage(Get(commandIndex), args.ToArray());
    public Task<int> Run(MessageFormat format, params string[] args) => Connection.OutputMessage(format, Get(), args);
    public Task<int> Run(MessageFormat format, int commandIndex, params string[] args) => Connection.OutputMessage(format, Get(commandIndex), args);
    public Task<int> Run(ConnectionConfig config, params string[] args) => Connection.OutputMessage(config, Get(), args);
    public Task<int> Run(ConnectionConfig config, int commandIndex, params string[] args) => Connection.OutputMessage(config, Get(commandIndex), args);

    /// <summary>
    /// Same index selection, but returns the DxComMessage from Connection.InvokeMessage.
    /// </summary>
    public Task<DxComMessage> Invoke(params string[] args) => Connection.InvokeMessage(Get(), args);
    public Task<DxComMessage> Invoke(int commandIndex, params string[] args) => Connection.InvokeMessage(Get(commandIndex), args);
    public Task<DxComMessage> Invoke(List<string> args) => Connection.InvokeMessage(Get(), args.ToArray());
}

/// <summary>
/// Option counterpart of DxArgument, with the same kind-based naming and Context.Config gating.
/// </summary>
public class DxOption<T> : Option<T>, IParameter
{
    public ParameterType Kind { get; }
    public bool HideDefaultInMarkdown { get; set; }

    /// <summary>
    /// Builds the output-format option: the default is formats[0] and the help name lists the
    /// formats, e.g. "A|B"; an empty array throws IndexOutOfRangeException.
    /// </summary>
    public DxOption(MessageFormat[] formats) : this(ParameterType.Output, "Output the results in a specific format.")
    {
        // The unboxing cast succeeds only when T is MessageFormat or object.
        SetDefaultValue((T)Convert.ChangeType(formats[0], typeof(MessageFormat)));
        ArgumentHelpName = string.Join("|", formats);
    }
    public List<CompletionItem> ValidationItems { get; set; } = new List<CompletionItem>();
    public List<Func<CompletionContext, IEnumerable<CompletionItem>>> ValidationDelegates { get; set; } = new List<Func<CompletionContext, IEnumerable<CompletionItem>>>();

    // The named parameters after useAlias are those of a later generation of this API: desc and helpText are the description,
    // refOpt the description context, alias, namedOpt and dxLongName the name override, aliases one more alias.
    // isSticky, dxAlwaysAddOption and useDefaultsWhenServerDown: nothing in this source reads them.
    public DxOption(ParameterType name, string? description = null, string? descriptionContext = null, bool useGenericName = false, string? nameOverride = null, bool useAlias = true,
        string? desc = null, string? refOpt = null, string? alias = null, string? namedOpt = null, string? dxLongName = null, string? aliases = null,
        bool isRequired = false, bool allowMultipleArgumentsPerToken = false, bool isSticky = false, bool dxAlwaysAddOption = false, bool useDefaultsWhenServerDown = false)
    : base(name.GetOptionAliases(useGenericName, useAlias, nameOverride ?? alias ?? namedOpt ?? dxLongName), description ?? desc)
    {
        // The name override is the first non-null of nameOverride, alias, namedOpt and dxLongName,
        // and the description is description or desc; text is generated only when both are null.
        Kind = name;
        this.ArgumentHelpName = Name;
        if (description == null && desc == null) SetDescription(context: descriptionContext ?? refOpt);
        if (aliases != null) AddAlias(aliases);
        IsRequired = isRequired;
        AllowMultipleArgumentsPerToken = allowMultipleArgumentsPerToken;
    }

    // multi: whether one token may carry several values.
    public DxOption(ParameterType name, Func<ArgumentResult, T> parse, bool isDefault = false, string? description = null, string? descriptionContext = null, bool useGenericName = false, string? nameOverride = null, bool useAlias = true,
        string? desc = null, string? helpText = null, string? namedOpt = null, bool multi = false, bool allowMultipleArgumentsPerToken = false, bool useDefaultsWhenServerDown = false)
        : base(name.GetOptionAliases(useGenericName, useAlias, nameOverride ?? namedOpt), new ParseArgument<T>(parse), isDefault, description ?? desc ?? helpText)
    {
        // Description is read after the base constructor, so any of description, desc or helpText
        // prevents generation; multi and allowMultipleArgumentsPerToken are combined with OR.
        Kind = name;
        this.ArgumentHelpName = Name;
        if (Description == null) SetDescription(context: descriptionContext);
        AllowMultipleArgumentsPerToken = allowMultipleArgumentsPerToken || multi;
    }

    /// <summary>
    /// Hides the base method only to return this for chaining.
    /// </summary>
    public new DxOption<T> SetDefaultValue(object value)
    {
        base.SetDefaultValue(value);
        return this;
    }

    // cluster, cache and resetParser: named by callers of a later generation of this API; nothing here reads them.
    public DxOption<T> EnableDxCompletions(bool objectMustExist = false, bool isCaseSensitive = false, Dictionary<string, object>? filters = null,
        bool cluster = false, bool cache = true, Dictionary<string, object>? filter = null, bool resetParser = false)
    {
        // Same lookup as the argument version: filters first, then filter, then an optional
        // existence check.
        AddCompletions(CompletionParser.GetDxCompletions(Kind, filters ?? filter));
        if (objectMustExist) AddGenericValidator(isCaseSensitive);
        return this;
    }

    public void EnableDxCompletions(bool objectMustExist = false, params (ParameterType kind, Dictionary<string, object>? filters)[] args)
    {
        foreach (var (parameter, filters) in args)
            AddCompletions(CompletionParser.GetDxCompletions(parameter, filters));
        if (objectMustExist) AddGenericValidator();
    }

    public void SetDescription(string? description = null, string? context = null)
    {
        this.Description = Shared.SetDescription(Kind, this.Name, this.Arity.MaximumNumberOfValues, description, context);
    }

    /// <summary>
    /// Gated like the argument version: with validators disabled, the validator is discarded.
    /// </summary>
    public new void AddValidator(Action<OptionResult> validate)
    {
        if (Context.Config.EnableValidators)
        {
            base.AddValidator(new ValidateSymbolResult<OptionResult>(validate));
        }
    }

    /// <summary>
    /// Unlike the argument version, returns this so calls can be chained.
    /// </summary>
    public DxOption<T> AddGenericValidator(bool isCaseSenstive = false)
    {
        AddValidator(result => Shared.Validate(result, isCaseSenstive));
        return this;
    }

    /// <summary>
    /// Static values are stored for validation and offered as completions, each under its own
    /// switch.
    /// </summary>
    public new DxOption<T> AddCompletions(params string[] values)
    {
        if (Context.Config.EnableValidators)
        {
            ValidationItems.AddRange(values.Select(c => new CompletionItem(c)));
        }
        if (Context.Config.EnableCompletions)
        {
            OptionExtensions.AddCompletions(this, values);
        }
        return this;
    }

    /// <summary>
    /// String delegates reach completions only, so validation cannot use them.
    /// </summary>
    public new DxOption<T> AddCompletions(Func<CompletionContext, IEnumerable<string>> complete)
    {
        if (Context.Config.EnableCompletions)
        {
            OptionExtensions.AddCompletions(this, complete);
        }
        return this;
    }

    /// <summary>
    /// Stored for validation when enabled and wrapped for completion when enabled.
    /// </summary>
    public DxOption<T> AddCompletions(Func<CompletionContext, IEnumerable<CompletionItem>> complete)
    {
        if (Context.Config.EnableValidators)
        {
            ValidationDelegates.Add(complete);
        }
        if (Context.Config.EnableCompletions)
        {
            OptionExtensions.AddCompletions(this, new CompletionDelegate(complete));
        }
        return this;
    }

    /// <summary>
    /// Lets the option appear with no value and appends a clearing hint; call it after the
    /// description is final, because a later SetDescription overwrites the hint.
    /// </summary>
    public void AllowZeroArity()
    {
        int x = this.Arity.MaximumNumberOfValues;
        // A multi-valued option becomes ZeroOrMore and a single-valued one ZeroOrOne, and the hint
        // uses the plural, e.g. "To clear the Xs", only when the maximum is above one.
        this.Arity = x > 1 ? ArgumentArity.ZeroOrMore : ArgumentArity.ZeroOrOne;
        Description += $" To clear the {Kind.ToHelpString()}{(x > 1 ? "s" : "")}, supply this option with no value.";
    }
}
