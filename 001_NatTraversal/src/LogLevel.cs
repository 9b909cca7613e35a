/*
 * Logging severities; lower values are more severe, from Error up to Trace.
 */
namespace NatTraversal
{
    public enum LogLevel
    {
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Trace = 5,
    }
}
