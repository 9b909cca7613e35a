using System.Diagnostics;
using Xunit;

namespace Tests.DxNode;

// Runs dxcli the way a user does against the stand-in management node (stubs/DxNode), started here on a free
// 127.0.0.1 port with a data folder of its own (seeded with the given state files), or on dxcluster's work directory
// with --cluster (at dxcluster's address; args may name the port), and ended by its process id.
public class DxNodeRun : IDisposable
{
    protected readonly string _dir = Directory.CreateTempSubdirectory("dxnode").FullName;
    readonly Process _node;
    protected readonly string _host, _port;

    protected readonly string Data;
    protected string Config => Path.Combine(_dir, "cli.json");

    protected DxNodeRun(params (string file, string xml)[] state) : this(null, "node1", [], state)
    {
    }

    public DxNodeRun(string data, string name, string[] args, params (string file, string xml)[] state)
    {
        Data = data ?? Path.Combine(_dir, "data");
        Directory.CreateDirectory(Data);
        foreach (var (file, xml) in state)
            File.WriteAllText(Path.Combine(Data, file), xml);
        _node = Start("DxNode.dll", [.. args, "--port", "0", "--data", Data, "--name", name, "--passkey", "s3cret"]);
        var listening = System.Net.IPEndPoint.Parse(_node.StandardOutput.ReadLine()!.Split(' ')[4].TrimEnd(','));
        (_host, _port) = (listening.Address.ToString(), listening.Port.ToString());
    }

    public void Dispose()
    {
        _node.Kill();
        _node.WaitForExit();
        Directory.Delete(_dir, true);
    }

    static Process Start(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    public (int rc, string output) Run(params string[] args)
    {
        using var p = Start("dxcli.dll", new[] { "--cli-config", Config }.Concat(args).ToArray());
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    public void Ok(string expected, params string[] args)
    {
        var (rc, output) = Run(args);
        Assert.True(rc == 0, output);
        Assert.Contains(expected, output);
    }

    public void Refused(string expected, params string[] args)
    {
        var (rc, output) = Run(args);
        Assert.True(rc != 0, output);
        Assert.Contains(expected, output);
    }

    public void Login(string passkey = "s3cret") => Ok("Login successful", "cli", "login", "-t", _host, "--port", _port, "-p", passkey, "-y");
}
