namespace DxCmd;

/// <summary>The words a product uses for its cluster, nodes and vhosts, in help text and command names.</summary>
public record VhostKeyword
{
    public Product Product { get; init; }
    public string Cluster { get; init; }
    public string Node { get; init; }
    public string Vhost { get; init; }
    public string ClusterCommand { get; init; }
    public string ClusterAlias { get; init; }
    public string VhostCommand { get; init; }
    public string[] VhostAlias { get; init; }

    // DxOdyssey's cluster and vhost words are those of its DxCom commands (gateway-group-add-tunnel-group); its node word
    // stays "node", as the vhost option's short alias -G (ExtensionMethods.GetOptionAliases) must differ from the node's.
    static readonly Dictionary<Product, VhostKeyword> _table = new()
    {
        [Product.DxEnterprise] = new() { Product = Product.DxEnterprise, Cluster = "cluster", Node = "node", Vhost = "Vhost",
            ClusterCommand = "cluster", ClusterAlias = "", VhostCommand = "vhost", VhostAlias = [] },
        [Product.DxOdyssey] = new() { Product = Product.DxOdyssey, Cluster = "gateway group", Node = "node", Vhost = "tunnel group",
            ClusterCommand = "gateway-group", ClusterAlias = "", VhostCommand = "tunnel-group", VhostAlias = [] },
        [Product.DxPlus] = new() { Product = Product.DxPlus, Cluster = "cluster", Node = "node", Vhost = "Vhost",
            ClusterCommand = "cluster", ClusterAlias = "", VhostCommand = "vhost", VhostAlias = [] },
    };

    /// <summary>The words of one product; DxEnterprise's words for a combination of products.</summary>
    public static VhostKeyword For(Product product) =>
        _table.TryGetValue(product, out var keyword) ? keyword : _table[Product.DxEnterprise] with { Product = product };
}

/// <summary>State of this CLI run: the product words, the CLI configuration and the directives given.</summary>
public class Context<T> where T : VhostKeyword
{
    public static T Keyword { get; set; } = (T)VhostKeyword.For(Product.DxEnterprise);
    public static DxCmdConfigFile Config { get; set; } = new(false, false, false);
    public static bool DebugOutput { get; set; }
    public static bool NonInteractive { get; set; }
}

public class Context : Context<VhostKeyword>
{
}
