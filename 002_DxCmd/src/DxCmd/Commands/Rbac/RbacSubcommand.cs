/*
 * Builds the top-level "rbac" command group. It holds the command that sets the observer login's
 * password and the nested authenticator group.
 */
using System.CommandLine;


namespace DxCmd.Commands.Rbac;

internal class RbacSubcommand : Subcommand
{
    internal RbacSubcommand()
        : base("rbac",
            $"Manage role-based access control, credentials, and {Context.Keyword.Cluster} authenticators.", aliases: null)
    {
        AddRange(SetObserverPassword, AuthenticatorSubcommand);
    }

    [Products(Product.DxEnterprise)]
    static DxCommand SetObserverPassword()
    {
        var cmd = new DxCommand("set-observer-password",
            "Set the password for the built-in read-only 'observer' login.", "set-observer-password");

        // With ZeroOrOne arity, the password can be left off the command line.
        var observerOpt = new DxArgument<string>(ParameterType.Password, null, "observer") { Arity = ArgumentArity.ZeroOrOne };

        cmd.Add(observerOpt);

        // Whatever value was parsed for the argument, given or omitted, is forwarded to Run.
        cmd.SetHandler(pass => cmd.Run(pass), observerOpt);

        return cmd;
    }

    [Products(Product.DxEnterprise)]
    static Subcommand AuthenticatorSubcommand() => new AuthenticatorSubcommand();
}
