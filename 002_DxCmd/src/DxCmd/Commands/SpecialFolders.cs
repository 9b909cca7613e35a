namespace DxCmd.Commands;

/// <summary>Where the CLI keeps its files.</summary>
public static class SpecialFolders
{
    /// <summary>The default CLI configuration file, in the user's configuration folder.</summary>
    public static string CliConfigFile { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "dxcli", "dxcli.json");
}
