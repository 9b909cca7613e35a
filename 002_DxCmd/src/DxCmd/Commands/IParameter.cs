using System.CommandLine.Completions;

namespace DxCmd.Commands;

/// <summary>What DxOption and DxArgument share: their kind and the values they accept.</summary>
public interface IParameter
{
    ParameterType Kind { get; }
    List<CompletionItem> ValidationItems { get; set; }
    List<Func<CompletionContext, IEnumerable<CompletionItem>>> ValidationDelegates { get; set; }
    bool HideDefaultInMarkdown { get; set; }
}
