using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObtaLio;
using Xunit;

namespace Tests.DxCom;

public class DxComDtlsEndpointTests
{
    // A peer association that accepts the one key it is pinned to and collects status messages.
    class Peer : DxComDtlsAssociation
    {
        public byte[] Pin;
        public BlockingCollection<string> Got = new();
        public Peer(DxComDtlsEndpoint ep, IPEndPoint remote, int channel) : base(ep, remote, channel) { }
        protected override bool ValidateCertificate(X509Certificate2 cert, X509Chain chain, bool client) =>
            DxComSecurityContext.GetPublicKeyHash(cert).SequenceEqual(Pin);
        protected override void StatusHandler(DxComMessage msg, bool from_server_assoc) =>
            Got.Add(msg.Action + ":" + string.Join(",", msg.Params));
    }

    [Fact]
    public void AssociatedEndpointsExchangeStatusBothWays()
    {
        var ca = DxComSecurityContext.CreateSelfSignedCertificate("ObtaLio", "a", RSA.Create(2048));
        var cb = DxComSecurityContext.CreateSelfSignedCertificate("ObtaLio", "b", RSA.Create(2048));
        var a = DxComDtlsEndpoint.CreateListener(IPAddress.Loopback, 0, cipher: new DxComCipherConfig(ca));
        var b = DxComDtlsEndpoint.CreateListener(IPAddress.Loopback, 0, cipher: new DxComCipherConfig(cb));
        a.CreateAssociation = (ep, r, ch) => new Peer(ep, r, ch) { Pin = DxComSecurityContext.GetPublicKeyHash(cb) };
        b.CreateAssociation = (ep, r, ch) => new Peer(ep, r, ch) { Pin = DxComSecurityContext.GetPublicKeyHash(ca) };
        var evh = new DxComEventHandler();
        evh.AddEndpoint(a);
        evh.AddEndpoint(b);
        new Thread(evh.ProcessEvents) { IsBackground = true }.Start();

        var ab = (Peer)a.GetAssociation(b.LocalEndPoint);
        Assert.True(SpinWait.SpinUntil(() => ab.IsActive, 5000));
        var ba = (Peer)b.GetAssociation(a.LocalEndPoint);
        Assert.True(SpinWait.SpinUntil(() => ba.IsActive, 5000));
        Assert.True(ab.Submit(new DxComMessage("beacon", DxComMessageType.Status) { Params = { "a", "up" } }));
        Assert.True(ba.Submit(new DxComMessage("beacon", DxComMessageType.Status) { Params = { "b", "up" } }));
        Assert.True(ba.Got.TryTake(out var atb, 5000));
        Assert.True(ab.Got.TryTake(out var bta, 5000));
        Assert.Equal("beacon:a,up", atb);
        Assert.Equal("beacon:b,up", bta);
        a.Stop(); b.Stop();
    }
}
