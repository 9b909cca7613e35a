using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ObtaLio;

namespace DxCmd;

/// <summary>One connection configuration: the node this CLI talks to and what it learnt at login.</summary>
public class DxCmdConfig
{
    public string Target { get; set; } = "localhost";
    public int DxlPort { get; set; } = 7979;
    public string Cookie { get; set; }
    public List<string> Pubkeys { get; set; }
    [JsonProperty("Product")]
    public Product ProductName { get; set; } = Product.DxEnterprise;
    public bool IsDefault { get; set; }

    public DxCmdConfig() : this(true) { }

    public DxCmdConfig(bool isDefault) => IsDefault = isDefault;

    /// <summary>The product named by a get-producttype response.</summary>
    public static Product ParseProduct(DxComMessage msg) => ParseProduct(msg.Params[0]);

    public static Product ParseProduct(string value)
    {
        if (Enum.TryParse(value?.Trim(), true, out Product product) && Enum.IsDefined(product))
            return product;
        throw new ArgumentException($"'{value}' is not a product. Must be one of: {string.Join(", ", Enum.GetNames<Product>())}");
    }

    public override bool Equals(object obj) =>
        obj is DxCmdConfig c && string.Equals(Target, c.Target, StringComparison.OrdinalIgnoreCase) && DxlPort == c.DxlPort;

    public override int GetHashCode() => HashCode.Combine(Target?.ToLowerInvariant(), DxlPort);
}

/// <summary>The CLI configuration file: global switches, the active connection and the saved ones.</summary>
public class DxCmdConfigFile
{
    /// <summary>The file this configuration was loaded from and is written to.</summary>
    public static string FilePath { get; set; } = Commands.SpecialFolders.CliConfigFile;

    public bool EnableCompletions { get; set; }
    public bool EnableValidators { get; set; }
    public DxCmdConfig Active { get; set; }
    public List<DxCmdConfig> Saved { get; set; }

    public DxCmdConfigFile() { }

    public DxCmdConfigFile(bool withDefaults, bool enableCompletions, bool enableValidators)
    {
        EnableCompletions = enableCompletions;
        EnableValidators = enableValidators;
        if (withDefaults)
            Active = new DxCmdConfig();
    }

    /// <summary>Loads the configuration at <paramref name="path"/>, or the defaults if there is no file.</summary>
    public static DxCmdConfigFile Load(string path)
    {
        FilePath = path;
        if (!File.Exists(path))
            return new DxCmdConfigFile(true, false, false);
        var config = JsonConvert.DeserializeObject<DxCmdConfigFile>(File.ReadAllText(path), new EnumToStringConverter())
                     ?? new DxCmdConfigFile(true, false, false);
        config.Active ??= new DxCmdConfig();
        return config;
    }

    public static DxCmdConfig FindConfigByTarget(string target, int port)
    {
        var wanted = new DxCmdConfig(false) { Target = target, DxlPort = port };
        if (wanted.Equals(Context.Config.Active))
            return Context.Config.Active;
        return Context.Config.Saved?.FirstOrDefault(wanted.Equals);
    }

    public static async Task<int> WriteConfig()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            await File.WriteAllTextAsync(FilePath, JsonConvert.SerializeObject(Context.Config, Formatting.Indented, new EnumToStringConverter()));
            return 0;
        }
        catch (Exception e)
        {
            Utils.WriteError(e, $"Unable to write the CLI configuration to '{FilePath}'.");
            return 1;
        }
    }
}

/// <summary>Writes enums by name in the CLI configuration.</summary>
public class EnumToStringConverter : StringEnumConverter
{
}
