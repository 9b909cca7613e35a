/*
 * Builds the "authenticator" command group (alias "auth"), whose child commands read, search or
 * remove cluster authenticators. The constructor passes factory methods to AddRange. The four
 * lookup commands all come from CreateGetCommand, which sets the command name, description and
 * lookup option from the action and the type. Each child sends its parsed values to its own
 * DxCommand's Run.
 */
using System.CommandLine;


namespace DxCmd.Commands.Rbac;

internal class AuthenticatorSubcommand : Subcommand
{
    internal AuthenticatorSubcommand() :
        base("authenticator",
            $"Manage {Context.Keyword.Cluster} authenticators.", aliases: ["auth"])
    {
        AddRange(
            Get,
            GetGroup,
            GetGroups,
            GetUser,
            GetUsers,
            Remove,
            LdapSubcommand
        );
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Get() =>
        new("get", "Get details for the configured authenticator.", "get-authenticators", null, true,
            Utils.GetAllFormats());

    [Products(Product.DxEnterprise)]
    static DxCommand GetGroup() => CreateGetCommand("get", "group");

    [Products(Product.DxEnterprise)]
    static DxCommand GetGroups() => CreateGetCommand("search", "group");

    [Products(Product.DxEnterprise)]
    static DxCommand GetUser() => CreateGetCommand("get", "user");

    [Products(Product.DxEnterprise)]
    static DxCommand GetUsers() => CreateGetCommand("search", "user");

    [Products(Product.DxEnterprise)]
    static DxCommand Remove()
    {
        var cmd = new DxCommand("remove", "Remove an authenticator.", "remove-authenticator");

        // The name is a hidden argument that defaults to "admin". Users never have to type it, yet
        // Run always receives an authenticator name.
        var name = new DxArgument<string>(ParameterType.Authenticator) { IsHidden = true };
        name.SetDefaultValue("admin");
        cmd.Add(name);

        cmd.SetHandler(name => cmd.Run(name), name);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static Subcommand LdapSubcommand() => new LdapSubcommand();

    static DxCommand CreateGetCommand(string action, string type)
    {
        // The action is matched exactly. Any action other than "search" produces a single-item
        // lookup.
        bool isSearch = action.Equals("search");
        string desc = isSearch ? $"Search for {type}s matching a pattern." : $"Get details for a {type}.";
        // For example, ("search", "group") gives the command "get-groups" with third argument
        // "get-authenticator-groups", while ("get", "user") gives "get-user" and
        // "get-authenticator-user".
        var cmd = new DxCommand(
            $"get-{type}{(isSearch ? "s" : "")}",
            desc,
            $"get-authenticator-{type}{(isSearch ? "s" : "")}");

        var name = new DxOption<string>(ParameterType.Authenticator, null, null, true) { IsHidden = true };
        name.SetDefaultValue("admin");
        // A search takes a Pattern option. Otherwise the type picks the option: "user" gives
        // Username, and any other type gives Group.
        var user = new DxOption<string>(isSearch ? ParameterType.Pattern : type == "user" ? ParameterType.Username : ParameterType.Group,
            isSearch ? "The pattern to search for." : $"The exact name of the {type} to lookup.");
        var format = new DxOption<MessageFormat>(Utils.GetAllFormats());

        cmd.AddRange(name, user, format);

        // Run receives format first, then name and user, which differs from the order the options
        // were added.
        cmd.SetHandler((name, user, format) => cmd.Run(format, name, user), name, user, format);

        return cmd;
    }
}
