using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObtaLio;
using Xunit;

namespace Tests.DxCom;

public class DxComSocketEndpointTests
{
    // A connected pair of DxCom TCP endpoints on 127.0.0.1, driven by one event loop thread.
    internal static (DxComSocketEndpoint server, DxComSocketEndpoint client, Socket raw) Pair(bool rawClient = false, byte[] key = null, X509Certificate2 serverCert = null)
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(1);
        var csock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        csock.Connect(listener.LocalEndPoint);
        var server = new DxComSocketEndpoint(listener.Accept(), key == null && serverCert == null ? null : new DxComCipherConfig(serverCert, key: key));
        var client = rawClient ? null : new DxComSocketEndpoint(csock, key == null ? null : new DxComCipherConfig(key: key));
        var evh = new DxComEventHandler();
        evh.AddEndpoint(server);
        if (client != null) evh.AddEndpoint(client);
        new Thread(evh.ProcessEvents) { IsBackground = true }.Start();
        return (server, client, csock);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // legacy AES message encryption (type 4 frames)
    public void CommandGoesOverTcpAndTheServerComputesTheResponse(bool encrypted)
    {
        var (server, client, _) = Pair(key: encrypted ? new byte[16] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 } : null);
        server.CommandReceived += cmd =>
            cmd.Complete(cmd.msg.IsEncrypted ? 7 : 0, cmd.msg.Action + ":" + cmd.msg.Params.Select(int.Parse).Sum());
        var ctx = new DxComCommandContext(new DxComMessage("add", DxComMessageType.Command) { Params = { "2", "40" } });
        client.SubmitCommand(ctx);
        ctx.Wait(5000);
        Assert.Equal(encrypted, ctx.final_response.IsEncrypted);
        Assert.Equal(encrypted ? 7 : 0, ctx.final_response.Status);
        Assert.True(ctx.final_response.IsFinal);
        Assert.Equal(new[] { "add:42" }, ctx.final_response.Params);
        server.Stop(); client.Stop();
    }

    [Fact]
    public void PendingCommandCompletesWithoutResponseWhenTheConnectionIsLost()
    {
        var (server, client, _) = Pair();
        var received = new ManualResetEventSlim();
        server.CommandReceived += cmd => received.Set(); // never answered
        var ctx = new DxComCommandContext(new DxComMessage("get-vhosts", DxComMessageType.Command));
        client.SubmitCommand(ctx);
        Assert.True(received.Wait(5000));
        server.Stop();
        ctx.Wait(5000);
        Assert.True(ctx.Completed);
        Assert.Null(ctx.final_response);
        Assert.False(client.IsActive);
    }

    [Fact]
    public void MalformedFrameIsRefusedAndTheConnectionDropped()
    {
        var (server, _, raw) = Pair(rawClient: true);
        var lost = new ManualResetEventSlim();
        server.ConnectionLost += ep => lost.Set();
        // Command frame: xid 1, action "x", no params, then one stray byte the payload doesn't account for.
        byte[] payload = { 1, 1, (byte)'x', 0, 0xff };
        raw.Send(new byte[] { (byte)payload.Length, 0, 0, 0, (byte)DxComMessageType.Command, 0 }.Concat(payload).ToArray());
        Assert.True(lost.Wait(5000));
        raw.ReceiveTimeout = 5000;
        Assert.Equal(0, raw.Receive(new byte[16]));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // client pinned to another key: refused
    public void TlsCommandCrossesWhenTheServerKeyMatchesThePin(bool rightPin)
    {
        var cert = DxComSecurityContext.CreateSelfSignedCertificate("ObtaLio", "node1", RSA.Create(2048));
        var other = DxComSecurityContext.CreateSelfSignedCertificate("ObtaLio", "node2", RSA.Create(2048));
        byte[] pin = DxComSecurityContext.GetPublicKeyHash(rightPin ? cert : other);
        var (server, client, _) = Pair(serverCert: cert);
        server.CommandReceived += cmd => cmd.Complete(0, "pong:" + cmd.msg.Params[0]);
        client.ValidateCertificate = (ep, c, chain) => DxComSecurityContext.GetPublicKeyHash(c).SequenceEqual(pin);
        server.PrepareStartTlsServer();
        server.StartTlsServer();
        if (!rightPin) {
            Assert.Throws<DxComSecurityException>(() => client.StartTlsClient(5000));
            Assert.False(client.IsTlsEnabled);
            return;
        }
        client.StartTlsClient(5000);
        var ctx = new DxComCommandContext(new DxComMessage("ping", DxComMessageType.Command) { Params = { "x" } });
        client.SubmitCommand(ctx);
        ctx.Wait(5000);
        Assert.Equal(new[] { "pong:x" }, ctx.final_response.Params);
        Assert.Equal(cert.Thumbprint, client.RemoteCertificate.Thumbprint);
        server.Stop(); client.Stop();
    }

    [Fact]
    public void AnEndpointThatRefusesTheVersionProbeIsLegacy()
    {
        var (server, client, _) = Pair();
        client.SubmitVersionProbe().Wait(5000);
        Assert.True(client.IsLegacy);
        server.Stop(); client.Stop();
    }

    [Fact]
    public void CommandGoesOverTcpEncryptedWithA256BitKey() // the 32-byte client secret a node writes
    {
        var (server, client, _) = Pair(key: Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        server.CommandReceived += cmd => cmd.Complete(0, cmd.msg.Action + ":" + cmd.msg.Params[0]);
        var ctx = new DxComCommandContext(new DxComMessage("ping", DxComMessageType.Command) { Params = { "x" } });
        client.SubmitCommand(ctx);
        ctx.Wait(5000);
        Assert.True(ctx.final_response.IsEncrypted);
        Assert.Equal(new[] { "ping:x" }, ctx.final_response.Params);
        server.Stop(); client.Stop();
    }
}
