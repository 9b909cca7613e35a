using Bunit;
using DxWebAdmin.Shared;
using Xunit;

namespace Tests.WebAdmin;

[Collection("WebAdmin")]
public class ShellTests
{
    [Fact]
    public async Task DisconnectedShellRendersWithOnlyTheConnectEntry()
    {
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;

        var layout = ctx.Render<MainLayout>();

        var nav = layout.Find("#cb-navbar");
        Assert.Equal(new[] { "Connect" }, nav.QuerySelectorAll("a").Select(a => a.TextContent.Trim()).ToArray());
        Assert.NotNull(layout.Find("input[placeholder=Search]"));
        await ctx.DisposeComponentsAsync(); // as NodeTests: the layout's handlers on App's statics go with the test
    }
}
