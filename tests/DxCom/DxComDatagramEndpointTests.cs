using System.Collections.Concurrent;
using System.Net;
using ObtaLio;
using Xunit;

namespace Tests.DxCom;

public class DxComDatagramEndpointTests
{
    [Fact]
    public void StatusDatagramReachesTheListenerWithItsSender()
    {
        var listener = DxComDatagramEndpoint.CreateUdpListener(IPAddress.Loopback, 0, false);
        var got = new BlockingCollection<(DxComMessage, IPEndPoint)>();
        listener.StatusPacketHandler += (msg, ep, source) => got.Add((msg, source));
        var sender = DxComDatagramEndpoint.CreateUdp(IPAddress.Loopback, listener.LocalEndPoint.Port);
        var evh = new DxComEventHandler();
        evh.AddEndpoint(listener);
        new Thread(evh.ProcessEvents) { IsBackground = true }.Start();

        sender.Submit(new DxComMessage("beacon", DxComMessageType.Status) { Params = { "node1", "up" } });
        Assert.True(got.TryTake(out var r, 5000));
        Assert.Equal("beacon", r.Item1.Action);
        Assert.Equal(new[] { "node1", "up" }, r.Item1.Params);
        Assert.Equal(sender.LocalEndPoint.ToString(), r.Item2.ToString());
        listener.Stop(); sender.Stop();
    }

    [Fact]
    public void StatusDatagramReachesAnIPv6ListenerFromAnother()
    {
        var listener = DxComDatagramEndpoint.CreateUdpListener(IPAddress.IPv6Loopback, 0, false);
        var got = new BlockingCollection<DxComMessage>();
        listener.StatusPacketHandler += (msg, ep, source) => got.Add(msg);
        var sender = DxComDatagramEndpoint.CreateUdpListener(IPAddress.IPv6Loopback, 0, false);
        var evh = new DxComEventHandler();
        evh.AddEndpoint(listener);
        new Thread(evh.ProcessEvents) { IsBackground = true }.Start();

        sender.Submit(new DxComMessage("beacon", DxComMessageType.Status) { Params = { "node1" } }, listener.LocalEndPoint);
        Assert.True(got.TryTake(out var r, 5000));
        Assert.Equal("beacon", r.Action);
        listener.Stop(); sender.Stop();
    }
}
