/*
 * Exception type that carries only a message.
 */
namespace AccessControl
{
    public class ToolException : Exception
    {
        public ToolException(string message) : base(message) { }
    }
}
