// Part of the DxEnterprise management node stand-in (see Program.cs): the commands that the web admin (WebAdmin.cs)
// sends and dxcli does not, applied to the same XML state as the rest of the command table.

namespace DxNode;

static partial class Commands
{
    static readonly bool _webAdmin = Add(new()
    {
        ["get-features"] = (s, p) => string.Join(",", KnownSettings.Where(g => string.IsNullOrEmpty(g.Products) || g.Products.Split(',').Contains(Product))
            .SelectMany(g => (g.FeaturesRequired ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).Distinct()),
    });
}
