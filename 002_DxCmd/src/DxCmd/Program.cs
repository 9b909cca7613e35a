using System.CommandLine.Parsing;
using DxCmd.Commands;

namespace DxCmd;

public static class Program
{
    /// <summary>Loads the CLI configuration, picks the product's words, builds the command tree and runs it.</summary>
    public static async Task<int> Main(string[] args)
    {
        var at = Array.IndexOf(args, "--cli-config");
        Context.Config = DxCmdConfigFile.Load(at >= 0 && at + 1 < args.Length ? args[at + 1] : SpecialFolders.CliConfigFile);
        Context.Keyword = VhostKeyword.For(Context.Config.Active.ProductName);
        if (Context.Config.EnableCompletions || Context.Config.EnableValidators)
            _ = CompletionParser.GenerateCompletions(Context.Keyword.Product);
        var parser = Builder.BuildCli();
        return await parser.InvokeAsync(args);
    }
}
