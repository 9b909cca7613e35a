namespace DxCmd;

/// <summary>The products this CLI manages; one flag per product.</summary>
[Flags]
public enum Product
{
    DxEnterprise = 1,
    DxOdyssey = 2,
    DxPlus = 4,
    All = DxEnterprise | DxOdyssey | DxPlus
}

/// <summary>The products a command factory method builds its command for.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class ProductsAttribute : Attribute
{
    public Product AppliesTo { get; }

    public ProductsAttribute(Product appliesTo) => AppliesTo = appliesTo;
}

/// <summary>The command a subcommand class is added to.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class SubcommandOfAttribute : Attribute
{
    public Type Parent { get; }

    public SubcommandOfAttribute(Type parent) => Parent = parent;
}
