// Stand-in for the NAT matchmaking agent (natagent.example, UDP 7982), an outside server that is not part of this
// source. A DTLS listener on ObtaLio's DxComDtlsEndpoint with a self-signed certificate; each peer's status
// messages go to its Peer association: "na-report" is answered with "na-status" carrying the address and port the
// report came from, "disconnect" ends the peer's session.
// Start: NatAgent [address [port]]   (default 127.0.0.1 7982; port 0 takes a free one; the bound endpoint is printed)
using System.Net;
using System.Security.Cryptography;
using ObtaLio;

namespace NatAgent;

class Peer : DxComDtlsAssociation
{
    public Peer(DxComDtlsEndpoint ep, IPEndPoint remote, int channel) : base(ep, remote, channel) { }

    protected override void StatusHandler(DxComMessage msg, bool from_server_assoc)
    {
        switch (msg.Action)
        {
            case "na-report":
                // [0] the report's generation, [1] the sender's endpoint as seen here, [2] agent name (up to 16 chars), [3] flags
                var status = new DxComMessage("na-status", DxComMessageType.Status) { CorrelationId = Agent.Id };
                status.Params.AddRange([msg.Params.Count > 0 ? msg.Params[0] : "0", RemoteAddress.ToString(), Agent.Name, "0"]);
                Submit(status, false);
                break;
            case "disconnect":
                Invalidate();
                break;
        }
    }
}

static class Agent
{
    public const string Name = "natagent-stub";
    public static readonly Guid Id = Guid.NewGuid();

    static void Main(string[] args)
    {
        var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
        int port = args.Length > 1 ? int.Parse(args[1]) : 7982;
        var cert = DxComSecurityContext.CreateSelfSignedCertificate("NatAgent", Name, RSA.Create(2048));
        var ep = DxComDtlsEndpoint.CreateListener(address, port, cipher: new DxComCipherConfig(cert), require_client_auth: false);
        ep.CreateAssociation = (e, remote, channel) => new Peer(e, remote, channel);
        Console.WriteLine("NatAgent listening on {0}", ep.LocalEndPoint);
        ep.SyncReceiveLoop();
    }
}
