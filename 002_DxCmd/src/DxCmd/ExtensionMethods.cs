/*
 * Extension methods that turn a ParameterType into the text the command line shows and accepts:
 * help wording, option aliases made of a long name plus an optional short name, upper-case
 * argument placeholders, app identity strings and policy object types. GetOptionAliases and
 * GetArgumentName accept a caller-supplied override, but only when it contains part of the base
 * name. Two small string helpers add an indefinite article or capitalise words for messages. The
 * FromRange overloads attach validators to DxOption instances that set an error message when a
 * parsed integer lies outside an inclusive range, and they return the same option so calls can be
 * chained.
 */
using System;
using System.Collections.Generic;
using System.CommandLine.Parsing;
using System.Linq;
using ObtaLio;
using DxCmd.Commands;
using static DxCmd.Commands.SpecialFolders;

namespace DxCmd;

public static class ExtensionMethods
{
  /// <summary>
  /// Picks "an" purely from whether the first letter is a vowel, ignoring case: "instance" gives
  /// "an instance" and "node" gives "a node". An empty noun makes the [0] index throw.
  /// </summary>
  public static string PrefixArticle(this string noun) {
    return noun.ToLower()[0] switch {
      'a' or 'e' or 'i' or 'o' or 'u' => $"an {noun}",
      _ => $"a {noun}"
    };
  }

  /// <summary>
  /// Multi-word types get lowercase words separated by spaces. Node and Vhost take their wording
  /// from Context.Keyword rather than fixed text. Every other type falls back to its lowercase enum
  /// name, so ParameterType.FileShare becomes "fileshare".
  /// </summary>
  public static string ToHelpString(this ParameterType type) {
    return type switch {
      ParameterType.AddressFilter     => "address filter",
      ParameterType.AvailabilityGroup => "availability group",
      ParameterType.DiskLabel         => "disk label",
      ParameterType.Docker            => "Docker",
      ParameterType.GlobalSetting     => "global setting",
      ParameterType.IpAddress         => "IP address",
      ParameterType.Node              => Context.Keyword.Node,
      ParameterType.RemoteClient      => "remote client",
      ParameterType.RemoteClientGroup => "remote client group",
      ParameterType.Vhost             => Context.Keyword.Vhost,
      ParameterType.VolumeLabel       => "volume label",
      _                               => type.ToString().ToLower()
    };
  }

  /// <summary>
  /// Builds the long alias, applies any override, then picks a short alias. The returned array has
  /// one entry or two.
  /// </summary>
  public static string[] GetOptionAliases(this ParameterType type, bool useGenericName = false, bool useAlias = true, string? nameOverride = null) {
    // Spaces in the override become hyphens before the containment check below, so "tunnel port"
    // is compared as "tunnel-port".
    nameOverride = nameOverride?.Replace(" ", "-");

    // useGenericName replaces the type-specific names with --name and -n. Disk, Policy and Volume
    // derive from ToHelpString, giving "--disk-id" and "--policy-id", and DiskLabel gives
    // "--disk-label". None requires nameOverride, and any type without an entry throws
    // NotImplementedException.
    var name = useGenericName
                 ? "--name"
                 : type switch {
                   ParameterType.Accept             => "--accept",
                   ParameterType.Action             => "--action",
                   ParameterType.Active             => "--active",
                   ParameterType.AddressFilter      => "--address-filter",
                   ParameterType.All                => "--all",
                   ParameterType.Application        => "--application",
                   ParameterType.Authenticator      => "--authenticator",
                   ParameterType.Autofailback       => "--autofailback",
                   ParameterType.AvailabilityGroup  => "--availability-group",
                   ParameterType.Azure              => "--azure",
                   ParameterType.Bypass             => "--yes",
                   ParameterType.Contact            => "--contact",
                   ParameterType.Coordinator        => "--coordinator",
                   ParameterType.Counter            => "--counter",
                   ParameterType.Credential         => "--credential",
                   ParameterType.Database           => "--database",
                   ParameterType.Deny               => "--deny",
                   ParameterType.Disk or ParameterType.Policy or ParameterType.Volume => $"--{ToHelpString(type)}-id",
                   ParameterType.DiskLabel or ParameterType.VolumeLabel => $"--{ToHelpString(type).Replace(" ", "-")}",
                   ParameterType.Description        => "--description",
                   ParameterType.Destination        => "--destination",
                   ParameterType.Disable            => "--disable",
                   ParameterType.Docker             => "--docker",
                   ParameterType.Email              => "--email",
                   ParameterType.Embedded           => "--embedded",
                   ParameterType.Enable             => "--enable",
                   ParameterType.Expiry             => "--expiry",
                   ParameterType.File               => "--file",
                   ParameterType.FileShare          => "--fileshare",
                   ParameterType.FileSystem         => "--filesystem",
                   ParameterType.Folder             => "--folder",
                   ParameterType.Force              => "--force",
                   ParameterType.GlobalSetting      => "--setting",
                   ParameterType.Image              => "--image",
                   ParameterType.Instance           => "--instance",
                   ParameterType.Interactive        => "--interactive",
                   ParameterType.IpAddress          => "--ip-address",
                   ParameterType.Kerberos           => "--kerberos",
                   ParameterType.Key                => "--key",
                   ParameterType.License            => "--license",
                   ParameterType.Login              => "--login",
                   ParameterType.MaxSessions        => "--max-sessions",
                   ParameterType.MaxUsers           => "--max-users",
                   ParameterType.Member             => "--member",
                   ParameterType.Merge              => "--merge",
                   ParameterType.Mode               => "--mode",
                   ParameterType.Monitor            => "--monitor",
                   ParameterType.New                => "--new",
                   ParameterType.Node               => $"--{Context.Keyword.Node.ToLower()}",
                   ParameterType.Offline            => "--offline",
                   ParameterType.Options            => "--options",
                   ParameterType.Origin             => "--origin",
                   ParameterType.Otpk               => "--otpk",
                   ParameterType.Output             => "--output",
                   ParameterType.Parent             => "--parent",
                   ParameterType.Path               => "--path",
                   ParameterType.Passkey            => "--passkey",
                   ParameterType.Password           => "--password",
                   ParameterType.Port               => "--port",
                   ParameterType.Priority           => "--priority",
                   ParameterType.Privilege          => "--privilege",
                   ParameterType.Protocol           => "--protocol",
                   ParameterType.Server             => "--server",
                   ParameterType.Severity           => "--severity",
                   ParameterType.Size               => "--size",
                   ParameterType.Smtp               => "--smtp-server",
                   ParameterType.Target             => "--target",
                   ParameterType.Template           => "--template",
                   ParameterType.Threshold          => "--threshold",
                   ParameterType.Tunnel             => "--tunnel",
                   ParameterType.Type               => "--type",
                   ParameterType.RemoteClient       => "--client",
                   ParameterType.RemoteClientGroup  => "--client-group",
                   ParameterType.Service            => "--service",
                   ParameterType.Use or ParameterType.UseNat => "--use",
                   ParameterType.IP                 => "--ip",
                   ParameterType.TunnelPort         => "--tunnel-port",
                   ParameterType.Pattern            => "--pattern",
                   ParameterType.Group              => "--group",
                   ParameterType.None               => nameOverride ?? throw new ArgumentException("An option of kind 'None' needs a name override."),
                   ParameterType.Username           => "--username",
                   ParameterType.Value              => "--value",
                   ParameterType.Verbosity          => "--verbosity",
                   ParameterType.Vhost              => $"--{Context.Keyword.VhostCommand.Replace(" ", "-")}",
                   _                                => throw new NotImplementedException($"The kind '{type.ToString()}' is not an implemented option alias.")
                 };
    // The override must contain the base long name minus its leading "--". For Port, "--port"
    // reduces to "port", so "--tunnel-port" is accepted while "--host" throws ArgumentException.
    // For None the name already is the override, so this check always passes.
    name = nameOverride is not null
             ? nameOverride.Contains(name[2..])
               ? nameOverride
               : throw new ArgumentException($"Overridden option names must contain a string representation of Kind as part of the alias: base: '{name}', override: '{nameOverride}'")
             : name;

    // Some types share a short name: Otpk, Passkey and Password all map to -p, and Disk and Volume
    // both map to -I, so a command combining them would get duplicate aliases. The Vhost letter
    // depends on Context.Keyword.Product, and types without a short name get an empty string.
    var shortName = useGenericName
                      ? "-n"
                      : type switch {
                        ParameterType.AddressFilter      => "-F",
                        ParameterType.Bypass             => "-y",
                        ParameterType.Credential         => "-c",
                        ParameterType.Policy             => "-P",
                        ParameterType.Disk or ParameterType.Volume => "-I",
                        ParameterType.DiskLabel or ParameterType.VolumeLabel => "-L",
                        ParameterType.Docker             => "-d",
                        ParameterType.Email              => "-E",
                        ParameterType.File               => "-f",
                        ParameterType.Instance           => "-s",
                        ParameterType.Interactive        => "-i",
                        ParameterType.IpAddress          => "-a",
                        ParameterType.Login              => "-l",
                        ParameterType.Member             => "-m",
                        ParameterType.Node               => $"-{Context.Keyword.Node.ToUpper()[0]}",
                        ParameterType.Output             => "-o",
                        ParameterType.Otpk or ParameterType.Passkey or ParameterType.Password => "-p",
                        ParameterType.RemoteClient       => "-r",
                        ParameterType.Target             => "-t",
                        ParameterType.Username           => "-u",
                        ParameterType.Verbosity          => "-v",
                        ParameterType.Vhost              => Context.Keyword.Product == Product.DxOdyssey ? "-G" : "-V",
                        _                                => string.Empty
                      };
    // The short alias is added only when useAlias is true and one exists. Login therefore gives
    // ["--login", "-l"], while Accept gives just ["--accept"].
    return useAlias && !string.Empty.Equals(shortName) ? new[] { name, shortName } : new[] { name };
  }

  /// <summary>
  /// Returns an upper-case placeholder name for positional arguments; types without an entry throw
  /// NotImplementedException.
  /// </summary>
  public static string GetArgumentName(this ParameterType type, bool useGenericName = false, string? nameOverride = null) {
    var name = useGenericName
                 ? "NAME"
                 : type switch {
                   ParameterType.AddressFilter      => "ADDRESS_FILTER",
                   ParameterType.Authenticator      => "AUTHENTICATOR",
                   ParameterType.Command            => "COMMAND",
                   ParameterType.Contact            => "CONTACT",
                   ParameterType.Credential         => "CREDENTIAL",
                   ParameterType.Disk or ParameterType.Policy or ParameterType.Volume => "ID",
                   ParameterType.DiskLabel          => "LABEL|ID",
                   ParameterType.GlobalSetting or ParameterType.Key => "KEY",
                   ParameterType.Node               => ToHelpString(ParameterType.Node).ToUpper(),
                   ParameterType.Options            => "OPTIONS",
                   ParameterType.Passkey or ParameterType.SecretKey => "PASSKEY",
                   ParameterType.Password           => "PASSWORD",
                   ParameterType.RemoteClient       => "CLIENT",
                   ParameterType.RemoteClientGroup  => "CLIENT_GROUP",
                   ParameterType.Target             => "TARGET",
                   ParameterType.Tunnel             => "TUNNEL",
                   ParameterType.Value              => "VALUE",
                   ParameterType.Vhost              => ToHelpString(ParameterType.Vhost).ToUpper().Replace(" ", "_"),
                   ParameterType.VolumeLabel        => "LABEL",
                   _                                => throw new NotImplementedException($"The kind '{type.ToString()}' is not an implemented argument name")
                 };
    // The override must contain the base name with its first two characters dropped. For
    // "PASSWORD" it must contain "SSWORD". For a two-letter name such as "ID" the slice is empty,
    // so any override passes.
    name = nameOverride is not null
             ? nameOverride.Contains(name[2..])
               ? nameOverride
               : throw new ArgumentException("Overridden argument names must contain a string representation of Kind as part of the name")
             : name;
    return name;
  }

  /// <summary>
  /// Forms a "PREFIX:NAME" identity with the app name upper-cased: Instance with "sql01" gives
  /// "SQL:SQL01". A null appName leaves only the prefix, such as "SQL:", and unlisted types throw.
  /// </summary>
  public static string ToAppIdentity(this ParameterType type, string? appName = null) {
    return type switch {
      ParameterType.Instance          => $"SQL:{appName?.ToUpper()}",
      ParameterType.Docker            => $"DCK:{appName?.ToUpper()}",
      ParameterType.FileShare         => $"VFS:{appName?.ToUpper()}",
      ParameterType.Service           => $"SVC:{appName?.ToUpper()}",
      ParameterType.AvailabilityGroup => $"AGS:{appName?.ToUpper()}",
      ParameterType.Vhost             => $"VHOST:{appName?.ToUpper()}",
      ParameterType.Node              => $"NODE:{appName?.ToUpper()}",
      _                               => throw new NotImplementedException($"{type} is not an implemented app identity.")
    };
  }

  /// <summary>
  /// Unlisted types map to PolicyObjectType.Invalid rather than throwing. Node maps to
  /// PolicyObjectType.System.
  /// </summary>
  public static PolicyObjectType ToPolicyObjectType(this ParameterType obj) {
    return obj switch {
      ParameterType.Instance          => PolicyObjectType.SqlInstance,
      ParameterType.AvailabilityGroup => PolicyObjectType.Ags,
      ParameterType.Service           => PolicyObjectType.Service,
      ParameterType.FileShare         => PolicyObjectType.FileShare,
      ParameterType.Docker            => PolicyObjectType.Docker,
      ParameterType.Node              => PolicyObjectType.System,
      _                               => PolicyObjectType.Invalid
    };
  }

  /// <summary>
  /// Upper-cases the first letter of each space-separated word and keeps the rest unchanged, so
  /// "availability group" becomes "Availability Group". The empty string is returned as is.
  /// </summary>
  public static string Capitalize(this string str) =>
    str.Length switch
    {
      0 => str,
      1 => str.ToUpper(),
      _ => string.Join(" ", str.Split(' ').Select(s => $"{char.ToUpper(s[0])}{s[1..]}"))
    };

  /// <summary>
  /// Adds a validator enforcing the inclusive range startValue..endValue, which defaults to
  /// 1..65535. The error is reported by setting result.ErrorMessage.
  /// </summary>
  public static DxOption<int?> FromRange(this DxOption<int?> opt, int startValue = 1, int endValue = 65535, bool allowClearing = false) {
    opt.AddValidator(result => {
                       var val = result.GetValueOrDefault<int?>();

                       // Special case: allow empty setting to pass as "0" which means you want to clear the setting
                       if (allowClearing && (val == null || !result.Tokens.Any())) {
                         return;
                       }

                       // Outside the clearing case, null fails too. With the default range, 0 and
                       // 70000 are rejected while 1 and 65535 are accepted.
                       if (val == null || val < startValue || val > endValue) {
                         result.ErrorMessage = $"Value '{val}' for option '{opt.Name}' is not within the acceptable range. Value must be an integer between {startValue}-{endValue}.";
                       }
                     }
                    );
    return opt;
  }

  /// <summary>
  /// Same inclusive check for non-nullable ints. The value read here cannot be null, so there is no
  /// clearing case.
  /// </summary>
  public static DxOption<int> FromRange(this DxOption<int> opt, int startValue = 1, int endValue = 65535) {
    opt.AddValidator(result => {
                       var val = result.GetValueOrDefault<int>();

                       if (val < startValue || val > endValue) {
                         result.ErrorMessage = $"Value '{val}' for option '{opt.Name}' is not within the acceptable range. Value must be an integer between {startValue}-{endValue}.";
                       }
                     }
                    );
    return opt;
  }

  /// <summary>
  /// Checks every element of the list, and a null list passes.
  /// </summary>
  public static DxOption<List<int>> FromRange(this DxOption<List<int>> opt, int startValue = 1, int endValue = 65535) {
    opt.AddValidator(result => {
                       var val = result.GetValueOrDefault<List<int>>();

                       if (val == null) {
                         return;
                       }

                       foreach (var item in val) {
                         // Each out-of-range element overwrites ErrorMessage, so only the last one
                         // is reported: [0, 80, 70000] reports 70000.
                         if (item < startValue || item > endValue) {
                           result.ErrorMessage = $"Invalid value '{item}' for option '{opt.Name}'. Value must be an integer between {startValue}-{endValue}.";
                         }
                       }
                     }
                    );
    return opt;
  }
}
