/*
 * Attribute holding a product name, optional release date and key text, with restriction and
 * enterprise flags derived only from the name.
 */
using System;

namespace Cluster
{

internal sealed class LicenseAttribute : Attribute
{
    public string Product;
    public DateTime ReleaseDate;
    public string Description;
    public bool IsRestricted;
    public bool IsLegacy;
    public bool IsEnterprise;

    public LicenseAttribute(string name, int year, int month, int day, string key)
    {
        Product = name;
        ReleaseDate = DateTime.MinValue;
        Description = key;
        // A year of zero or less leaves ReleaseDate at DateTime.MinValue instead of building a
        // date.
        if (year > 0)
            ReleaseDate = new DateTime(year, month, day);
        IsRestricted = (name != "DxOdyssey" && name != "DxPlus");
        IsLegacy = false;

        IsEnterprise =  name == "DxEnterprise";
    }
}

}
