using App.Persistence;
using ObtaLio;
using Xunit;

namespace Tests.DxCluster;

// A node's registration with a NAT agent (PeerGroupMember, as ClusterMonitorService.Nat joins it), driven by the
// agent's answers: the agent names the group, the member registers, and an answer that ends the registration leaves
// the member idle.
public class PeerGroupMemberTests
{
    static readonly Guid GroupId = Guid.NewGuid();

    readonly object _key = new();
    readonly List<DxComMessage> _sent = new();
    readonly List<PeerGroupMember.GroupStatus> _status = new();

    PeerGroupMember Member(int index)
    {
        var member = new PeerGroupMember(_key, index, 0);
        member.OutgoingMessage = _sent.Add;
        member.StatusChanged = (m, status) => _status.Add(status);
        member.SetLocalBlob(new byte[16]);
        member.GroupName = "NODEA";
        return member;
    }

    static DxComMessage Answer(string action, Guid correlationId, params string[] parameters)
    {
        var message = new DxComMessage(action, DxComMessageType.Status) { CorrelationId = correlationId };
        message.Params.AddRange(parameters);
        return message;
    }

    string LastGeneration => _sent.Last().Params[0];

    // The agent's answer to the report puts the member in the group; it registers and is then told it is registered.
    PeerGroupMember Registered()
    {
        var member = Member(0);
        member.Refresh();
        Assert.True(member.HandleMessage(Answer("na-status", GroupId, LastGeneration, "127.0.0.1:7000", "agent", "0")));
        Assert.Equal("na-register", _sent.Last().Action);
        Assert.True(member.HandleMessage(Answer("na-status", Guid.Empty, LastGeneration, "127.0.0.1:7000", "agent", "", "1")));
        Assert.True(member.IsRegistered);
        return member;
    }

    [Fact]
    public void StatusWithNoGenerationsLeavesTheGroupIdle()
    {
        var member = Registered();
        Assert.True(member.HandleMessage(Answer("na-status", Guid.Empty, LastGeneration, "127.0.0.1:7000", "agent", "")));
        Assert.False(member.IsRegistered);
        Assert.Equal(PeerGroupMember.GroupStatus.Idle, _status.Last());
    }

    [Fact]
    public void PeersSayingNotRegisteredLeaveTheGroupIdle()
    {
        var member = Registered();
        Assert.True(member.HandleMessage(Answer("na-peers", Guid.Empty, LastGeneration, "0", "1", "0", "0")));
        Assert.False(member.IsRegistered);
        Assert.Equal(PeerGroupMember.GroupStatus.Idle, _status.Last());
    }

    // Two members in one group: the one the agent last answered goes, and the name is cleared; the other unregisters.
    [Fact]
    public void NameClearedAfterTheLeaderLeftUnregistersThroughAnotherMember()
    {
        var first = Member(0);
        var second = Member(1);
        foreach (var member in new[] { first, second })
        {
            member.Refresh();
            Assert.True(member.HandleMessage(Answer("na-status", GroupId, LastGeneration, "127.0.0.1:7000", "agent", "0")));
        }
        second.Dispose();
        first.GroupName = null;
        Assert.Equal("na-unregister", _sent.Last().Action);
    }
}
