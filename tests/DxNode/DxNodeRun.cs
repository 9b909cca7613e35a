using System.Diagnostics;
using Xunit;

namespace Tests.DxNode;

// Runs dxcli the way a user does against the stand-in management node (stubs/DxNode), started here on a free
// 127.0.0.1 port with a data folder of its own (seeded with the given state files), or on dxcluster's work directory
// with --cluster (at dxcluster's address; args may name the port), and ended by its process id. Dotnet and Run start
// the tests' other programs.
public class DxNodeRun : IDisposable
{
    protected readonly string _dir = Directory.CreateTempSubdirectory("dxnode").FullName;
    readonly Process _node;
    readonly Action<ProcessStartInfo> _env;
    protected readonly string _host, _port;

    protected readonly string Data;
    protected string Config => Path.Combine(_dir, "cli.json");

    protected DxNodeRun(params (string file, string xml)[] state) : this(null, "node1", [], null, state)
    {
    }

    // env sets the environment of the node and of dxcli.
    public DxNodeRun(string data, string name, string[] args, Action<ProcessStartInfo> env = null, params (string file, string xml)[] state)
    {
        _env = env;
        Data = data ?? Path.Combine(_dir, "data");
        Directory.CreateDirectory(Data);
        foreach (var (file, xml) in state)
            File.WriteAllText(Path.Combine(Data, file), xml);
        var psi = Dotnet("DxNode.dll", [.. args, "--port", "0", "--data", Data, "--name", name, "--passkey", "s3cret"]);
        _env?.Invoke(psi);
        _node = Process.Start(psi)!;
        var listening = System.Net.IPEndPoint.Parse(_node.StandardOutput.ReadLine()!.Split(' ')[4].TrimEnd(','));
        (_host, _port) = (listening.Address.ToString(), listening.Port.ToString());
    }

    public void Dispose()
    {
        _node.Kill();
        _node.WaitForExit();
        Directory.Delete(_dir, true);
    }

    // dotnet DLL ARGS, DLL from the tests' output folder, its output read by the caller.
    public static ProcessStartInfo Dotnet(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        return psi;
    }

    // Runs a program to its end, stdin (if any) written to it: its exit code and its output, standard output then error.
    public static (int rc, string output) Run(ProcessStartInfo psi, string stdin = null)
    {
        (psi.RedirectStandardOutput, psi.RedirectStandardError, psi.RedirectStandardInput) = (true, true, stdin != null);
        using var p = Process.Start(psi)!;
        if (stdin != null)
        {
            p.StandardInput.Write(stdin);
            p.StandardInput.Close();
        }
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    public (int rc, string output) Run(params string[] args)
    {
        var psi = Dotnet("dxcli.dll", ["--cli-config", Config, .. args]);
        _env?.Invoke(psi);
        return Run(psi);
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
