using System.Diagnostics;
using Tests.DxNode;
using Xunit;

namespace Tests.Nat;

// dxcli cli test-nat run the way a user does, its NAT agent set by DXE_NAT_AGENT.
public class TestNatTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("testnat").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    string TestNat(string agent)
    {
        var psi = DxNodeRun.Dotnet("dxcli.dll", "--cli-config", Path.Combine(_dir, "cli.json"), "cli", "test-nat", "-v");
        psi.Environment["DXE_NAT_AGENT"] = agent;
        return DxNodeRun.Run(psi).output;
    }

    [Fact]
    public void OnLoopbackTheStandInAgentSeesNoNat()
    {
        using var agent = Process.Start(DxNodeRun.Dotnet("NatAgent.dll", "127.0.0.1", "0"))!;
        try
        {
            string endpoint = agent.StandardOutput.ReadLine()!.Split(' ').Last(); // "NatAgent listening on 127.0.0.1:port"
            string output = TestNat(endpoint);
            Assert.Contains("DTLS completed with NAT agent " + endpoint, output);
            Assert.Contains("Result: No NAT detected", output);
        }
        finally
        {
            agent.Kill();
            agent.WaitForExit();
        }
    }

    [Fact]
    public void AnAgentNameThatDoesNotResolveIsReported()
    {
        Assert.Contains("Result: Test failed: Unable to resolve NAT agent using DNS", TestNat("nat-agent.invalid"));
    }

    [Fact]
    public void OnIPv6LoopbackTheStandInAgentSeesNoNat()
    {
        using var agent = Process.Start(DxNodeRun.Dotnet("NatAgent.dll", "::1", "0"))!;
        try
        {
            string endpoint = agent.StandardOutput.ReadLine()!.Split(' ').Last(); // "NatAgent listening on [::1]:port"
            Assert.Contains("Result: No NAT detected", TestNat(endpoint));
        }
        finally
        {
            agent.Kill();
            agent.WaitForExit();
        }
    }
}
