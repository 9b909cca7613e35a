using System.Diagnostics;
using App.Documents;
using App.Persistence;
using Xunit;

namespace Tests.DxCluster;

// Unit control against the systemd stand-in (stubs/Systemd1) on a private dbus-daemon, reached through
// DBUS_SYSTEM_BUS_ADDRESS.
public class SystemdServiceUnitTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("systemd1").FullName;
    readonly List<Process> _started = new();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS", null);
        foreach (var p in _started)
            if (!p.HasExited) { p.Kill(true); p.WaitForExit(); }
        Directory.Delete(_dir, true);
    }

    Process Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        _started.Add(p);
        return p;
    }

    [Fact]
    public void UnitStartsStopsEnablesAndReportsTheExitStatusOfAFailedStart()
    {
        string units = Directory.CreateDirectory(Path.Combine(_dir, "units")).FullName;
        File.WriteAllText(Path.Combine(units, "demo.service"), "[Service]\nExecStart=/bin/sleep 30\n");
        string script = Path.Combine(_dir, "fail.sh");
        File.WriteAllText(script, "#!/bin/sh\nexit 3\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(units, "bad.service"), $"[Service]\nType=oneshot\nExecStart={script}\n");

        string conf = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Systemd1/bus.conf");
        var bus = Start("dbus-daemon", "--config-file=" + conf, "--address=unix:path=" + Path.Combine(_dir, "bus"), "--nofork", "--print-address");
        string address = bus.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS", address);
        var stub = Start("dotnet", Path.Combine(AppContext.BaseDirectory, "systemd1-stub.dll"), units);
        Assert.Equal("ready", stub.StandardOutput.ReadLine());

        var demo = new SystemdServiceUnit("demo");
        Assert.Equal(SystemdServiceUnit.UnitState.Inactive, demo.State);
        demo.StartWithTimeout(10000);
        Assert.Equal(SystemdServiceUnit.UnitState.Active, demo.State);
        Assert.Equal("/bin/sleep", demo.GetExecPath());
        Assert.Equal(new[] { "30" }, demo.GetExecArguments());
        Assert.True(demo.IsDisabled);
        demo.IsDisabled = false;
        Assert.True(demo.IsEnabledAtBoot);
        demo.StopWithTimeout(10000);
        Assert.Equal(SystemdServiceUnit.UnitState.Inactive, demo.State);

        var bad = new SystemdServiceUnit("bad.service");
        var ex = Assert.Throws<ServiceStartFailureException>(() => bad.StartWithTimeout(10000));
        Assert.Equal(3, ex.Status);
        Assert.Contains("exit-code", ex.Message);

        // dxvhost names a vhost's service upper case: its unit file is found without regard to case
        Assert.Equal("demo", new SystemdServiceUnit("DEMO").Name);
    }
}
