/*
 * Contract for a socket host that drives a TransportLoop: reporting state, running it and closing
 * it.
 */
using System.Net.Sockets;

namespace NatTraversal
{
    public interface IEndpointHost
    {
        bool IsRunning();
        Socket GetSocket();
        TransportLoop GetTransport();
        void SetTransport(TransportLoop transport);
        void Run();
        bool IsReady();
        void Close();
    }
}
