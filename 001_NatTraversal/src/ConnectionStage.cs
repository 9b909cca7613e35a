/*
 * Numbered stages of a connection's lifecycle, from idle through closed.
 */
namespace NatTraversal
{
    public enum ConnectionStage
    {
        Idle = 1,
        Resolving = 2,
        Binding = 3,
        Querying = 4,
        Mapped = 5,
        Closing = 6,
        Closed = 7,
    }
}
