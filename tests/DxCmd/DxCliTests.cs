using ObtaLio;
using Tests.DxNode;
using Xunit;

namespace Tests.DxCmd;

// Runs dxcli the way a user does (its Main), with a CLI config file of its own.
public class DxCliTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("dxcli").FullName;
    string Config => Path.Combine(_dir, "cli.json");

    (int rc, string output) Run(params string[] args)
    {
        var psi = DxNodeRun.Dotnet("dxcli.dll", ["--cli-config", Config, .. args]);
        psi.WorkingDirectory = _dir;
        return DxNodeRun.Run(psi);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void HelpPrintsTheTreeOfTheConfiguredProduct()
    {
        File.WriteAllText(Config, "{\"Active\":{\"Product\":\"DxOdyssey\"}}");
        var (rc, output) = Run("--help");
        Assert.Equal(0, rc);
        Assert.Contains("DxOdyssey ", output);
        Assert.Contains("  tunnel-group ", output);
        (rc, output) = Run("tunnel-group", "--help");
        Assert.Equal(0, rc);
        Assert.Contains("Commands:", output);
    }

    [Fact]
    public void EncryptPrintsACipherTextThatDecrypts()
    {
        var (rc, output) = Run("cli", "encrypt", "s3cret");
        Assert.Equal(0, rc);
        Assert.Equal("s3cret", ObtaLio.Common.Decrypt(output.Trim()));
    }

    [Fact]
    public void FindNamesTheCommandForADxComName()
    {
        var (rc, output) = Run("cli", "find", "add-ags-node");
        Assert.Equal(0, rc);
        Assert.Contains("dxcli vhost availabilitygroup member add", output);
    }

    [Fact]
    public void SetValueIsKeptInTheConfigAndExportedThenDeleteRestoresTheDefault()
    {
        Assert.Equal(0, Run("cli", "config", "set-value", "--key", "Active.DxlPort", "--value", "8000").rc);
        var (rc, output) = Run("cli", "config", "export");
        Assert.Equal(0, rc);
        Assert.Contains("\"DxlPort\": 8000", output);
        Assert.Equal(0, Run("cli", "config", "delete", "localhost").rc);
        Assert.Contains("\"DxlPort\": 7979", File.ReadAllText(Config));
    }

    [Fact]
    public void DocumentationIsWrittenAsMarkdownAndJson()
    {
        Assert.Equal(0, Run("cli", "documentation", "create-markdown", "--folder", Path.Combine(_dir, "md")).rc);
        Assert.Contains("cli config set-value", File.ReadAllText(Path.Combine(_dir, "md", "dxcli", "cli", "config", "index.md")));
        var (rc, output) = Run("cli", "documentation", "create-json");
        Assert.Equal(0, rc);
        Assert.Contains("\"CommandContext\": \"dxcli cli config\"", output);
    }

    [Fact]
    public void AWrongValueForACheckedOptionIsRefused()
    {
        File.WriteAllText(Config, "{\"EnableValidators\":true,\"Active\":{}}");
        var (rc, output) = Run("cli", "config", "set-value", "--key", "Bogus", "--value", "1");
        Assert.NotEqual(0, rc);
        Assert.Contains("Argument 'Bogus' not recognized for option 'key'", output);
        Assert.DoesNotContain("Bogus", File.ReadAllText(Config));
    }
}
