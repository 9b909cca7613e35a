/*
 * Builds an AgConfig, an InstanceConfig and a TunnelEndpoint from parsed command-line options for
 * System.CommandLine handlers. Each binder receives its Option objects at construction and reads
 * them back from the same ParseResult when the handler runs, so the options passed in must be the
 * ones registered on that command. Both the AgConfig and InstanceConfig binders wrap the login,
 * password and credential strings together in a CredConfig. The binders differ in how they treat
 * absent values: some substitute empty strings, some throw, and one keeps null.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using ObtaLio;

namespace DxCmd.Commands;

internal class AgConfigBinder : BinderBase<AgConfig>
{
  /// <summary>
  /// Though typed nullable, this option is passed to GetValue with the null-forgiving operator, so
  /// the binder relies on a non-null option being supplied; the same holds for _memberOption and
  /// _tunPortOption.
  /// </summary>
  private readonly Option<string>? _credOption;
  private readonly Option<string>  _instanceOption;
  private readonly Option<string>  _loginOption;
  private readonly Option<int>     _mirrorPortOption;
  private readonly Option<string>  _modeOption;
  private readonly Option<string>  _passwordOption;
  private readonly Option<string>? _memberOption;
  private readonly Option<int>?    _tunPortOption;

  internal AgConfigBinder(Option<string>? memberOption,
                          Option<string>  instanceOption,
                          Option<string>  loginOption,
                          Option<string>  passwordOption,
                          Option<string>? credOption,
                          Option<int>     mirrorPortOption,
                          Option<string>  modeOption,
                          Option<int>?    tunPortOption) {
    _memberOption     = memberOption;
    _instanceOption   = instanceOption;
    _loginOption      = loginOption;
    _passwordOption   = passwordOption;
    _credOption       = credOption;
    _mirrorPortOption = mirrorPortOption;
    _modeOption       = modeOption;
    _tunPortOption    = tunPortOption;
  }

  /// <summary>
  /// Missing member, instance and mode strings become empty strings. Login, password and credential
  /// go into CredConfig exactly as read, so they may be null, and the final true flag is passed
  /// unchanged.
  /// </summary>
  protected override AgConfig GetBoundValue(BindingContext bindingContext) {
    var credStr = bindingContext.ParseResult.GetValue(_credOption!);
    var login   = bindingContext.ParseResult.GetValue(_loginOption);
    var pass    = bindingContext.ParseResult.GetValue(_passwordOption);
    return new AgConfig(bindingContext.ParseResult.GetValue(_memberOption!) ?? string.Empty,
                        bindingContext.ParseResult.GetValue(_instanceOption) ?? string.Empty,
                        new CredConfig(login, pass, credStr, true),
                        bindingContext.ParseResult.GetValue(_mirrorPortOption),
                        bindingContext.ParseResult.GetValue(_modeOption) ?? string.Empty,
                        bindingContext.ParseResult.FindResultFor(_tunPortOption!)?.GetValueOrDefault<int>()
                       );
  }
}

internal class InstanceConfigBinder : BinderBase<InstanceConfig>
{
  private readonly Option<string>?  _credOpt;
  private readonly Option<string>   _dataOpt;
  private readonly Option<string>   _logOpt;
  private readonly Option<string>   _loginOpt;
  private readonly Option<string>   _nameOpt;
  private readonly Option<bool>     _newInstanceOpt;
  private readonly Option<string>   _passwordOpt;
  private readonly Option<int>      _portOpt;
  private readonly Option<string>?  _vhostOpt;

  internal InstanceConfigBinder(Option<string> nameOpt,
                                Option<string> vhostOpt,
                                Option<string> dataOpt,
                                Option<string> logOpt,
                                Option<string> loginOpt,
                                Option<string> passwordOpt,
                                Option<string> credOpt,
                                Option<int>    portOpt,
                                Option<bool>   newInstanceOpt) {
    _nameOpt        = nameOpt;
    _vhostOpt       = vhostOpt;
    _dataOpt        = dataOpt;
    _logOpt         = logOpt;
    _loginOpt       = loginOpt;
    _passwordOpt    = passwordOpt;
    _credOpt        = credOpt;
    _portOpt        = portOpt;
    _newInstanceOpt = newInstanceOpt;
  }

  /// <summary>
  /// Unlike AgConfigBinder, this binder does not default missing values: an absent name, vhost,
  /// data or log value throws NullReferenceException. Those options must therefore be given on the
  /// command line or have defaults.
  /// </summary>
  protected override InstanceConfig GetBoundValue(BindingContext bindingContext) {
    var login   = bindingContext.ParseResult.GetValue(_loginOpt);
    var pass    = bindingContext.ParseResult.GetValue(_passwordOpt);
    var credStr = bindingContext.ParseResult.GetValue(_credOpt!);
    return new InstanceConfig(bindingContext.ParseResult.GetValue(_nameOpt) ?? throw new NullReferenceException(),
                              bindingContext.ParseResult.GetValue(_vhostOpt!) ?? throw new NullReferenceException(),
                              bindingContext.ParseResult.GetValue(_dataOpt) ?? throw new NullReferenceException(),
                              bindingContext.ParseResult.GetValue(_logOpt) ?? throw new NullReferenceException(),
                              new CredConfig(login, pass, credStr, true),
                              bindingContext.ParseResult.GetValue(_portOpt),
                              bindingContext.ParseResult.GetValue(_newInstanceOpt)
                             );
  }
}

internal class TunnelEndpointBinder : BinderBase<TunnelEndpoint>
{
  private readonly Option<string> _addressOption;
  private readonly Option<string> _memberOption;
  private readonly Option<int>    _portOption;

  internal TunnelEndpointBinder(Option<string> memberOption, Option<string> addressOption, Option<int> portOption) {
    _memberOption=memberOption;
    _addressOption=addressOption;
    _portOption=portOption;
  }

  /// <summary>
  /// Missing member and address become empty strings. The port comes from GetValue, so it falls
  /// back to the option's default, or 0 when no value or default applies.
  /// </summary>
  protected override TunnelEndpoint GetBoundValue(BindingContext bindingContext) => new(bindingContext.ParseResult.GetValue(_memberOption) ?? string.Empty,
                                                                                       bindingContext.ParseResult.GetValue(_addressOption) ?? string.Empty,
                                                                                       bindingContext.ParseResult.GetValue(_portOption)
                                                                                      );
}
