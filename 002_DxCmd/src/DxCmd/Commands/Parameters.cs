using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Completions;
using System.CommandLine.Parsing;
using ObtaLio;

namespace DxCmd.Commands;

internal class DxArgument<T> : Argument<T>, IParameter
{
    public ParameterType Kind { get; }
    public List<CompletionItem> ValidationItems { get; set; } = new List<CompletionItem>();
    public List<Func<CompletionContext, IEnumerable<CompletionItem>>> ValidationDelegates { get; set; } = new List<Func<CompletionContext, IEnumerable<CompletionItem>>>();
    public bool HideDefaultInMarkdown { get; set; }

    public DxArgument(ParameterType kind, string? description = null, string? descriptionContext = null, bool useGenericName = false, string? nameOverride = null, bool useAlias = true)
        : base(kind.GetArgumentName(useGenericName, nameOverride), description)
    {
        Kind = kind;
        HelpName = this.Name;
        if (description == null) SetDescription(context: descriptionContext);
    }

    public DxArgument(ParameterType kind, Func<ArgumentResult, T> parse, bool isDefault = false, string? description = null, string? descriptionContext = null, bool useGenericName = false, string? nameOverride = null, bool useAlias = true)
        : base(kind.GetArgumentName(useGenericName, nameOverride), parse, isDefault, description)
    {
        Kind = kind;
        HelpName = this.Name;
        if (description == null) SetDescription(context: descriptionContext);
    }

    public DxArgument(ParameterType kind, Func<T> getDefaultValue, string? description = null, string? descriptionContext = null, bool useGenericName = false, string? nameOverride = null, bool useAlias = true)
        : base(kind.GetArgumentName(useGenericName, nameOverride), getDefaultValue, description)
    {
        Kind = kind;
        HelpName = this.Name;
        if (description == null) SetDescription(context: descriptionContext);
    }

    public void EnableDxCompletions(bool objectMustExist = false, bool isCaseSensitive = false, Dictionary<string, object>? filters = null)
    {
        AddCompletions(CompletionParser.GetDxCompletions(Kind, filters));
        if (objectMustExist) AddGenericValidator(isCaseSensitive);
    }

    public void EnableDxCompletions(bool objectMustExist = false, params (ParameterType kind, Dictionary<string, object>? filters)[] args)
    {
        foreach (var (parameter, filters) in args)
            AddCompletions(CompletionParser.GetDxCompletions(parameter, filters));
        if (objectMustExist) AddGenericValidator();
    }

    public new void AddValidator(Action<ArgumentResult> validate)
    {
        if (Context.Config.EnableValidators)
        {
            base.AddValidator(validate);
        }
    }

    public new void AddCompletions(params string[] values)
    {
        if (Context.Config.EnableValidators)
        {
            ValidationItems.AddRange(values.Select(c => new CompletionItem(c)));
        }
        if (Context.Config.EnableCompletions)
        {
            base.AddCompletions(values);
        }
    }

    public new void AddCompletions(Func<CompletionContext, IEnumerable<string>> complete)
    {
        if (Context.Config.EnableCompletions)
        {
            base.AddCompletions(complete);
        }
    }

    public void AddCompletions(Func<CompletionContext, IEnumerable<CompletionItem>> complete)
    {
        if (Context.Config.EnableValidators)
        {
            ValidationDelegates.Add(complete);
        }
        if (Context.Config.EnableCompletions)
        {
            base.AddCompletions(complete);
        }
    }

    public void AddGenericValidator(bool isCaseSenstive = false) => AddValidator(result => Shared.Validate(result, isCaseSenstive));

    public void SetDescription(string? description = null, string? context = null)
    {
        this.Description = Shared.SetDescription(Kind, this.Name, this.Arity.MaximumNumberOfValues, description, context);
    }
}


public class DxCommand : Subcommand
{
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
        "count"
    };

    public string[] DxComCommand { get; }

    public DxCommand(string name, string description, string[]? dxComCommand = null, string? alias = null, bool setHandler = false, MessageFormat[]? formats = null) : base(name, description)
    {
        DxComCommand = dxComCommand ?? Array.Empty<string>();
        if (!string.IsNullOrEmpty(alias))
        {
            AddAlias(alias);
        }

        var verb = name.Split('-')[0];
        if (!_validVerbs.Contains(verb))
        {
            throw new ArgumentException("'" + verb + "' is not a valid command verb.");
        }

        if (setHandler)
        {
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
    public DxCommand(string name, string description, string dxComCommand, string? alias = null, bool setHandler = false, MessageFormat[]? formats = null)
        : this(name, description, new[] { dxComCommand }, alias, setHandler, formats) { }

    public void AddRange(params IParameter[] symbols)
    {
        foreach (var s in symbols)
        {
            if (s is Option o) this.Add(o);
            if (s is Argument a) this.Add(a);
        }
    }

    private string Get(int index = 0) => DxComCommand[index];


    public void AddCredentialOptValidator(DxOption<string> kerberos, (DxOption<string> username, DxOption<string> password) tup)
    {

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

    public Task<int> Run(params string[] args) => Connection.OutputMessage(Get(), args);
    public Task<int> Run(List<string> args) => Connection.OutputMessage(Get(), args.ToArray());
    public Task<int> Run(int commandIndex, params string[] args) => Connection.OutputMessage(Get(commandIndex), args);
    public Task<int> Run(int commandIndex, List<string> args) => Connection.OutputMessage(Get(commandIndex), args.ToArray());
    public Task<int> Run(MessageFormat format, params string[] args) => Connection.OutputMessage(format, Get(), args);
    public Task<int> Run(MessageFormat format, int commandIndex, params string[] args) => Connection.OutputMessage(format, Get(commandIndex), args);
    public Task<int> Run(ConnectionConfig config, params string[] args) => Connection.OutputMessage(config, Get(), args);
    public Task<int> Run(ConnectionConfig config, int commandIndex, params string[] args) => Connection.OutputMessage(config, Get(commandIndex), args);

    public Task<DxComMessage> Invoke(params string[] args) => Connection.InvokeMessage(Get(), args);
    public Task<DxComMessage> Invoke(int commandIndex, params string[] args) => Connection.InvokeMessage(Get(commandIndex), args);
    public Task<DxComMessage> Invoke(List<string> args) => Connection.InvokeMessage(Get(), args.ToArray());
}

public class DxOption<T> : Option<T>, IParameter
{
    public ParameterType Kind { get; }
    public bool HideDefaultInMarkdown { get; set; }

    public DxOption(MessageFormat[] formats) : this(ParameterType.Output, "Output the results in a specific format.")
    {
        SetDefaultValue((T)Convert.ChangeType(formats[0], typeof(MessageFormat)));
        ArgumentHelpName = string.Join("|", formats);
    }
    public List<CompletionItem> ValidationItems { get; set; } = new List<CompletionItem>();
    public List<Func<CompletionContext, IEnumerable<CompletionItem>>> ValidationDelegates { get; set; } = new List<Func<CompletionContext, IEnumerable<CompletionItem>>>();

    public DxOption(ParameterType kind, string? description = null, string? descriptionContext = null, bool useGenericName = false, string? nameOverride = null, bool useAlias = true)
    : base(kind.GetOptionAliases(useGenericName, useAlias, nameOverride), description)
    {
        Kind = kind;
        this.ArgumentHelpName = Name;
        if (description == null) SetDescription(context: descriptionContext);
    }

    public DxOption(ParameterType kind, Func<ArgumentResult, T> parse, bool isDefault = false, string? description = null, string? descriptionContext = null, bool useGenericName = false, string? nameOverride = null, bool useAlias = true)
        : base(kind.GetOptionAliases(useGenericName, useAlias, nameOverride), parse, isDefault, description)
    {
        Kind = kind;
        this.ArgumentHelpName = Name;
        if (description == null) SetDescription(context: descriptionContext);
    }

    public DxOption(ParameterType kind, Func<T> getDefaultValue, string? description = null, string? descriptionContext = null, bool useGenericName = false, string? nameOverride = null, bool useAlias = true)
        : base(kind.GetOptionAliases(useGenericName, useAlias, nameOverride), getDefaultValue, description)
    {
        Kind = kind;
        this.ArgumentHelpName = Name;
        if (description == null) SetDescription(context: descriptionContext);
    }

    public void EnableDxCompletions(bool objectMustExist = false, bool isCaseSensitive = false, Dictionary<string, object>? filters = null)
    {
        AddCompletions(CompletionParser.GetDxCompletions(Kind, filters));
        if (objectMustExist) AddGenericValidator(isCaseSensitive);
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

    public new void AddValidator(Action<OptionResult> validate)
    {
        if (Context.Config.EnableValidators)
        {
            base.AddValidator(validate);
        }
    }

    public void AddGenericValidator(bool isCaseSenstive = false) => AddValidator(result => Shared.Validate(result, isCaseSenstive));

    public new void AddCompletions(params string[] values)
    {
        if (Context.Config.EnableValidators)
        {
            ValidationItems.AddRange(values.Select(c => new CompletionItem(c)));
        }
        if (Context.Config.EnableCompletions)
        {
            base.AddCompletions(values);
        }
    }

    public new void AddCompletions(Func<CompletionContext, IEnumerable<string>> complete)
    {
        if (Context.Config.EnableCompletions)
        {
            base.AddCompletions(complete);
        }
    }

    public new void AddCompletions(Func<CompletionContext, IEnumerable<CompletionItem>> complete)
    {
        if (Context.Config.EnableValidators)
        {
            ValidationDelegates.Add(complete);
        }
        if (Context.Config.EnableCompletions)
        {
            base.AddCompletions(complete);
        }
    }

    public void AllowZeroArity()
    {
        int x = this.Arity.MaximumNumberOfValues;
        this.Arity = x > 1 ? ArgumentArity.ZeroOrMore : ArgumentArity.ZeroOrOne;
        Description += $" To clear the {Kind.ToHelpString()}{(x > 1 ? "s" : "")}, supply this option with no value.";
    }
}
