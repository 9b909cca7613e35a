// Stand-in for systemd's D-Bus API (org.freedesktop.systemd1), for machines where systemd is not PID 1.
// It serves the Manager, Unit and Service members that DxEnterprise's unit control calls, on the bus named by
// DBUS_SYSTEM_BUS_ADDRESS. Units are the *.service files of the directory given as the first argument; a unit's
// ExecStart (a command and its arguments, split at spaces) runs as a child process, so active/inactive/failed, Result
// and the exit status are real; Type=oneshot units are activating until the command exits.
using System.Diagnostics;
using System.Text;
using Tmds.DBus;

[DBusInterface("org.freedesktop.systemd1.Manager")]
public interface IManager : IDBusObject
{
    Task<ObjectPath> StartUnitAsync(string name, string mode);
    Task<ObjectPath> StopUnitAsync(string name, string mode);
    Task ResetFailedUnitAsync(string name);
    Task<(string, string)[]> ListUnitFilesAsync();
    Task<(bool, (string, string, string)[])> EnableUnitFilesAsync(string[] files, bool runtime, bool force);
    Task<(string, string, string)[]> DisableUnitFilesAsync(string[] files, bool runtime);
}

[DBusInterface("org.freedesktop.systemd1.Unit")]
public interface IUnit : IDBusObject
{
    Task<object> GetAsync(string prop);
}

[DBusInterface("org.freedesktop.systemd1.Service")]
public interface IService : IDBusObject
{
    Task<object> GetAsync(string prop);
}

public class Unit : IUnit, IService
{
    public string Name, File;
    public string ActiveState = "inactive", SubState = "dead", Result = "success", UnitFileState = "disabled";
    public Process Process;
    public int ExitCode, ExitStatus;
    public ObjectPath ObjectPath { get; set; }

    string ExecStart => System.IO.File.ReadAllLines(File).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("ExecStart="))?.Substring(10) ?? "";
    bool OneShot => System.IO.File.ReadAllLines(File).Select(l => l.Trim()).Contains("Type=oneshot");
    string User => System.IO.File.ReadAllLines(File).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("User="))?.Substring(5) ?? "";

    public void Start()
    {
        lock (this)
        {
            if (ActiveState == "active" || ActiveState == "activating") return;
            string[] argv = ExecStart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var psi = new ProcessStartInfo(argv[0]);
            foreach (var a in argv.Skip(1)) psi.ArgumentList.Add(a);
            Process = Process.Start(psi);
            Process.EnableRaisingEvents = true;
            Process.Exited += (s, e) => Exited((Process)s);
            // a oneshot unit is activating until its command exits
            if (OneShot) { ActiveState = "activating"; SubState = "start"; }
            else { ActiveState = "active"; SubState = "running"; }
            Result = "success";
        }
    }

    void Exited(Process p)
    {
        lock (this)
        {
            if (p != Process) return;
            ExitCode = 1; // CLD_EXITED
            ExitStatus = p.ExitCode;
            bool stopped = SubState == "stop";
            ActiveState = stopped || p.ExitCode == 0 ? "inactive" : "failed";
            SubState = ActiveState == "failed" ? "failed" : "dead";
            Result = ActiveState == "failed" ? "exit-code" : "success";
            Process = null;
        }
    }

    public void Stop()
    {
        Process p;
        lock (this)
        {
            p = Process;
            if (p == null) return;
            ActiveState = "deactivating"; SubState = "stop";
        }
        p.Kill();
    }

    public Task<object> GetAsync(string prop)
    {
        lock (this)
        {
            string[] argv = ExecStart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            object value = prop switch
            {
                "LoadState" => "loaded",
                "ActiveState" => ActiveState,
                "SubState" => SubState,
                "UnitFileState" => UnitFileState,
                "Result" => Result,
                "StatusText" => "",
                "User" => User,
                "Environment" => new string[0],
                "ExecStart" => new[] { (argv.FirstOrDefault() ?? "", argv, false, 0UL, 0UL, 0UL, 0UL, (uint)(Process?.Id ?? 0), ExitCode, ExitStatus) },
                _ => throw new DBusException("org.freedesktop.DBus.Error.UnknownProperty", prop)
            };
            return Task.FromResult(value);
        }
    }
}

public class Manager : IManager
{
    public ObjectPath ObjectPath => new ObjectPath("/org/freedesktop/systemd1");
    readonly string dir;
    readonly Connection connection;
    readonly Dictionary<string, Unit> units = new();

    public Manager(string dir, Connection connection) { this.dir = dir; this.connection = connection; }

    // sd_bus_path_encode
    public static string Escape(string name)
    {
        var sb = new StringBuilder();
        foreach (byte c in Encoding.UTF8.GetBytes(name))
            if (char.IsAsciiLetter((char)c) || char.IsAsciiDigit((char)c) && sb.Length > 0) sb.Append((char)c);
            else sb.Append('_').Append(c.ToString("x2"));
        return sb.ToString();
    }

    public async Task<Unit> Load(string name)
    {
        lock (units) if (units.TryGetValue(name, out var known)) return known;
        string file = Path.Combine(dir, name);
        if (!File.Exists(file)) throw new DBusException("org.freedesktop.systemd1.NoSuchUnit", "Unit " + name + " not found.");
        var unit = new Unit { Name = name, File = file, ObjectPath = new ObjectPath("/org/freedesktop/systemd1/unit/" + Escape(name)) };
        lock (units) units[name] = unit;
        await connection.RegisterObjectAsync(unit);
        return unit;
    }

    public async Task<ObjectPath> StartUnitAsync(string name, string mode) { (await Load(name)).Start(); return new ObjectPath("/org/freedesktop/systemd1/job/1"); }
    public async Task<ObjectPath> StopUnitAsync(string name, string mode) { (await Load(name)).Stop(); return new ObjectPath("/org/freedesktop/systemd1/job/2"); }
    public async Task ResetFailedUnitAsync(string name) { var u = await Load(name); lock (u) if (u.ActiveState == "failed") { u.ActiveState = "inactive"; u.SubState = "dead"; u.Result = "success"; } }

    public Task<(string, string)[]> ListUnitFilesAsync()
    {
        var files = Directory.GetFiles(dir, "*.service").Select(f =>
        {
            lock (units) return (f, units.TryGetValue(Path.GetFileName(f), out var u) ? u.UnitFileState : "disabled");
        });
        return Task.FromResult(files.ToArray());
    }

    async Task<(string, string, string)[]> SetFileState(string[] files, string state)
    {
        var changes = new List<(string, string, string)>();
        foreach (var name in files)
        {
            var u = await Load(name);
            if (u.UnitFileState != state) changes.Add((state == "enabled" ? "symlink" : "unlink", u.File, ""));
            u.UnitFileState = state;
        }
        return changes.ToArray();
    }

    public async Task<(bool, (string, string, string)[])> EnableUnitFilesAsync(string[] files, bool runtime, bool force) => (false, await SetFileState(files, "enabled"));
    public Task<(string, string, string)[]> DisableUnitFilesAsync(string[] files, bool runtime) => SetFileState(files, "disabled");
}

public static class Program
{
    public static async Task Main(string[] args)
    {
        var connection = new Connection(Address.System);
        await connection.ConnectAsync();
        var manager = new Manager(args[0], connection);
        await connection.RegisterObjectAsync(manager);
        foreach (var f in Directory.GetFiles(args[0], "*.service"))
            await manager.Load(Path.GetFileName(f)); // unit objects exist for every unit file, as in systemd
        await connection.RegisterServiceAsync("org.freedesktop.systemd1");
        Console.WriteLine("ready");
        await Task.Delay(-1);
    }
}
