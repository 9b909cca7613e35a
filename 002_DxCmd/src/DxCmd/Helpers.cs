using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;

namespace DxCmd;

/// <summary>Short forms of the System.CommandLine calls the commands make.</summary>
public static class Helpers
{
    public static T GetValue<T>(this ParseResult result, Option<T> option) => result.GetValueForOption(option);
    public static T GetValue<T>(this ParseResult result, Argument<T> argument) => result.GetValueForArgument(argument);
    public static T GetValue<T>(this SymbolResult result, Option<T> option) => result.GetValueForOption(option);
    public static T GetValue<T>(this SymbolResult result, Argument<T> argument) => result.GetValueForArgument(argument);

    /// <summary>The message of an exception and of each exception inside it.</summary>
    public static string FullMessage(this Exception ex) => ex switch
    {
        AggregateException agg => string.Join(Environment.NewLine, agg.Flatten().InnerExceptions.Select(FullMessage)),
        { InnerException: not null } => ex.Message + Environment.NewLine + ex.InnerException.FullMessage(),
        _ => ex.Message
    };

    // Handlers whose result is the exit code.
    public static void SetHandler(this Command cmd, Func<Task<int>> handle) => Handler.SetHandler(cmd, (Func<Task>)handle);
    public static void SetHandler(this Command cmd, Func<InvocationContext, Task<int>> handle) => Handler.SetHandler(cmd, (Func<InvocationContext, Task>)handle);
    public static void SetHandler<T1>(this Command cmd, Func<T1, Task<int>> handle, IValueDescriptor<T1> s1) => Handler.SetHandler(cmd, (Func<T1, Task>)handle, s1);
    public static void SetHandler<T1, T2>(this Command cmd, Func<T1, T2, Task<int>> handle, IValueDescriptor<T1> s1, IValueDescriptor<T2> s2) =>
        Handler.SetHandler(cmd, (Func<T1, T2, Task>)handle, s1, s2);
    public static void SetHandler<T1, T2, T3>(this Command cmd, Func<T1, T2, T3, Task<int>> handle, IValueDescriptor<T1> s1, IValueDescriptor<T2> s2, IValueDescriptor<T3> s3) =>
        Handler.SetHandler(cmd, (Func<T1, T2, T3, Task>)handle, s1, s2, s3);
    public static void SetHandler<T1, T2, T3, T4>(this Command cmd, Func<T1, T2, T3, T4, Task<int>> handle, IValueDescriptor<T1> s1, IValueDescriptor<T2> s2, IValueDescriptor<T3> s3, IValueDescriptor<T4> s4) =>
        Handler.SetHandler(cmd, (Func<T1, T2, T3, T4, Task>)handle, s1, s2, s3, s4);
    public static void SetHandler<T1, T2, T3, T4, T5>(this Command cmd, Func<T1, T2, T3, T4, T5, Task<int>> handle, IValueDescriptor<T1> s1, IValueDescriptor<T2> s2, IValueDescriptor<T3> s3, IValueDescriptor<T4> s4, IValueDescriptor<T5> s5) =>
        Handler.SetHandler(cmd, (Func<T1, T2, T3, T4, T5, Task>)handle, s1, s2, s3, s4, s5);
    public static void SetHandler<T1, T2, T3, T4, T5, T6>(this Command cmd, Func<T1, T2, T3, T4, T5, T6, Task<int>> handle, IValueDescriptor<T1> s1, IValueDescriptor<T2> s2, IValueDescriptor<T3> s3, IValueDescriptor<T4> s4, IValueDescriptor<T5> s5, IValueDescriptor<T6> s6) =>
        Handler.SetHandler(cmd, (Func<T1, T2, T3, T4, T5, T6, Task>)handle, s1, s2, s3, s4, s5, s6);
    public static void SetHandler<T1, T2, T3, T4, T5, T6, T7>(this Command cmd, Func<T1, T2, T3, T4, T5, T6, T7, Task<int>> handle, IValueDescriptor<T1> s1, IValueDescriptor<T2> s2, IValueDescriptor<T3> s3, IValueDescriptor<T4> s4, IValueDescriptor<T5> s5, IValueDescriptor<T6> s6, IValueDescriptor<T7> s7) =>
        Handler.SetHandler(cmd, (Func<T1, T2, T3, T4, T5, T6, T7, Task>)handle, s1, s2, s3, s4, s5, s6, s7);
}
