using System.Collections.Concurrent;
using AlertSync;
using ObtaLio;
using Tests.DxCom;
using Xunit;

namespace Tests.AlertSync;

public class AlertManagerTests
{
    [Fact]
    public void AlertFromPeerOverDxComIsTrackedAndLoweredWhenThePeerIsLost()
    {
        var (server, client, _) = DxComSocketEndpointTests.Pair();
        var manager = new AlertManager();
        var changes = new BlockingCollection<AlertMessage>();
        manager.AddAlertChanged((current, previous) => changes.Add(current));
        manager.RegisterPeer(server, "node2");

        client.Submit(new AlertMessage("DISK", "node2", "offline", 4, "disk gone"));
        Assert.True(changes.TryTake(out var raised, 5000));
        Assert.Equal(("DISK", 4, "disk gone"), (raised.Name, raised.Severity, raised.Detail));
        Assert.Single(manager.GetAlerts());

        client.Stop(); // the server side loses its peer
        Assert.True(changes.TryTake(out var lowered, 5000));
        Assert.Equal(("DISK", 0, "Source lost"), (lowered.Name, lowered.Severity, lowered.Detail));
    }
}
