/*
 * Binds one string option into a ByteSize for a command handler, using an empty string when the
 * option has no value.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using ObtaLio;

namespace DxCmd.Commands;

internal class ByteSizeBinder : BinderBase<ByteSize>
{
  private readonly Option<string> _sizeOpt;

  public ByteSizeBinder(Option<string> sizeOpt) => _sizeOpt = sizeOpt;

  protected override ByteSize GetBoundValue(BindingContext bindingContext) => new(bindingContext.ParseResult.GetValue(_sizeOpt) ?? string.Empty);
}
