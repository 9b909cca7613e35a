/*
 * Defines the contact address book commands add, list, remove and update, all marked DxEnterprise.
 * Add and update share one shape: a required contact name and a required email list whose parse
 * step runs Shared.RemoveCommas, after which the handler joins the list back into one
 * comma-separated string as Run's second argument. Remove takes a single contact built by
 * Shared.CreateArgTuple, and list only declares its output formats.
 */
using ObtaLio;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Parsing;

namespace DxCmd.Commands.Cluster;

[SubcommandOf(typeof(ClusterSubcommand))]
class ContactSubcommand : Subcommand
{
    internal ContactSubcommand() :
        base("contact", "Manage the contact address book.")
    {
        AddRange(Add, List, Remove, Update);
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Add()
    {
        var cmd = new DxCommand("add", "Add a contact to the contact address book.", new[] { "add-contact" });
        var user = new DxOption<string>(ParameterType.Contact) { IsRequired = true };

        var email = new DxOption<List<string>>(ParameterType.Email, ar => Shared.RemoveCommas(ar),
            description: "One or more email addresses of the user.")
        { IsRequired = true };

        cmd.Add(user);
        cmd.Add(email);

        // string.Join rebuilds a single value, so email tokens one and two reach Run as "one,two"
        // after the contact name.
        cmd.SetHandler((string user, List<string> email) =>
            cmd.Run(user, string.Join(",", email.ToArray())), user, email);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand List()
    {
        return new DxCommand("list", "List all contacts in the address book.",
            new[] { "get-contacts" }, isUserDependent: true, formats: Utils.GetAllFormats());
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Remove()
    {
        // CreateArgTuple returns the command and its contact value together; the value must still
        // be added to the command before the handler can bind it.
        var (cmd, contact) = Shared.CreateArgTuple(
            "remove", "Remove a contact from the contact address book.", new[] { "remove-contact" },
            ParameterType.Contact, isUserDependent: true);

        cmd.Add(contact);

        cmd.SetHandler((string contact) => cmd.Run(contact), contact);
        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static DxCommand Update()
    {
        var cmd = new DxCommand("update", "Update a contact in the address book.", new[] { "update-contact" });

        var user = new DxOption<string>(
            ParameterType.Contact) { IsRequired = true };
        // Unlike add, update enables completions on the contact option.
        user.EnableDxCompletions();

        var email = new DxOption<List<string>>(ParameterType.Email, ar => Shared.RemoveCommas(ar),
            description: "One or more email addresses of the user.")
        { IsRequired = true };

        cmd.Add(user);
        cmd.Add(email);

        cmd.SetHandler((string user, List<string> email) =>
            cmd.Run(user, string.Join(",", email.ToArray())), user, email);

        return cmd;
    }
}
