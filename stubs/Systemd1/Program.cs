// Stand-in for systemd's D-Bus API (org.freedesktop.systemd1), for machines where systemd is not PID 1.
// It serves the Manager, Unit and Service members that DxEnterprise's unit control calls, on the bus named by
// DBUS_SYSTEM_BUS_ADDRESS. Units are the *.service files of the directory given as the first argument; a unit's
// ExecStart (a command and its arguments, split at spaces) runs as a child process, so active/inactive/failed, Result
// and the exit status are real; Type=oneshot units are activating until the command exits. As systemd does, it answers
// the path of any unit: one without a file has LoadState "not-found" (Tmds.DBus.Protocol, whose handler takes child
// paths).
using System.Diagnostics;
using System.Text;
using Tmds.DBus.Protocol;

public class Unit
{
    public string Name, File;
    public string ActiveState = "inactive", SubState = "dead", Result = "success", UnitFileState = "disabled";
    public Process Process;
    public int ExitCode, ExitStatus;

    IEnumerable<string> Lines => File == null ? [] : System.IO.File.ReadAllLines(File).Select(l => l.Trim());
    string ExecStart => Lines.FirstOrDefault(l => l.StartsWith("ExecStart="))?.Substring(10) ?? "";
    bool OneShot => Lines.Contains("Type=oneshot");
    string User => Lines.FirstOrDefault(l => l.StartsWith("User="))?.Substring(5) ?? "";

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

    public object Get(string prop)
    {
        lock (this)
        {
            string[] argv = ExecStart.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            object value = prop switch
            {
                "LoadState" => File == null ? "not-found" : "loaded",
                "ActiveState" => ActiveState,
                "SubState" => SubState,
                "UnitFileState" => UnitFileState,
                "Result" => Result,
                "StatusText" => "",
                "User" => User,
                "Environment" => new string[0],
                "ExecStart" => new[] { (argv.FirstOrDefault() ?? "", argv, false, 0UL, 0UL, 0UL, 0UL, (uint)(Process?.Id ?? 0), ExitCode, ExitStatus) },
                _ => null
            };
            return value;
        }
    }
}

public class Manager : IPathMethodHandler
{
    public string Path => "/org/freedesktop/systemd1";
    public bool HandlesChildPaths => true; // the units' paths, /org/freedesktop/systemd1/unit/NAME
    readonly string dir;
    readonly Dictionary<string, Unit> units = new();

    public Manager(string dir) { this.dir = dir; }

    // sd_bus_path_decode
    public static string Unescape(string path)
    {
        var bytes = new List<byte>();
        for (int i = 0; i < path.Length; i++)
            if (path[i] == '_' && i + 2 < path.Length) { bytes.Add(Convert.ToByte(path.Substring(i + 1, 2), 16)); i += 2; }
            else bytes.Add((byte)path[i]);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    // A unit without a file is not kept: its LoadState is "not-found", and the Manager's methods refuse it.
    public Unit Load(string name)
    {
        lock (units) if (units.TryGetValue(name, out var known)) return known;
        string file = System.IO.Path.Combine(dir, name);
        if (!File.Exists(file)) return new Unit { Name = name };
        var unit = new Unit { Name = name, File = file };
        lock (units) units[name] = unit;
        return unit;
    }

    Unit Find(string name) => Load(name) is { File: not null } unit ? unit : throw new KeyNotFoundException("Unit " + name + " not found.");

    public string StartUnit(string name, string mode) { Find(name).Start(); return "/org/freedesktop/systemd1/job/1"; }
    public string StopUnit(string name, string mode) { Find(name).Stop(); return "/org/freedesktop/systemd1/job/2"; }
    public void ResetFailedUnit(string name) { var u = Find(name); lock (u) if (u.ActiveState == "failed") { u.ActiveState = "inactive"; u.SubState = "dead"; u.Result = "success"; } }

    public (string, string)[] ListUnitFiles()
    {
        var files = Directory.GetFiles(dir, "*.service").Select(f =>
        {
            lock (units) return (f, units.TryGetValue(System.IO.Path.GetFileName(f), out var u) ? u.UnitFileState : "disabled");
        });
        return files.ToArray();
    }

    (string, string, string)[] SetFileState(string[] files, string state)
    {
        var changes = new List<(string, string, string)>();
        foreach (var name in files)
        {
            var u = Find(name);
            if (u.UnitFileState != state) changes.Add((state == "enabled" ? "symlink" : "unlink", u.File, ""));
            u.UnitFileState = state;
        }
        return changes.ToArray();
    }

    // The Manager's methods on its path; org.freedesktop.DBus.Properties.Get of the Unit and Service interfaces on a unit's.
    public ValueTask HandleMethodAsync(MethodContext context)
    {
        Message request = context.Request;
        Reader reader = request.GetBodyReader();
        bool manager = request.PathAsString == Path;
        string signature = (manager, request.MemberAsString) switch
        {
            (true, "StartUnit" or "StopUnit") => "o", (true, "ResetFailedUnit") => "", (true, "ListUnitFiles") => "a(ss)",
            (true, "EnableUnitFiles") => "ba(sss)", (true, "DisableUnitFiles") => "a(sss)", (false, "Get") => "v", _ => null
        };
        if (signature == null || !manager && !request.PathAsString.StartsWith(Path + "/unit/"))
        {
            context.ReplyUnknownMethodError();
            return default;
        }
        MessageWriter w = context.CreateReplyWriter(signature);
        try
        {
            switch (request.MemberAsString)
            {
                case "StartUnit": w.WriteObjectPath(StartUnit(reader.ReadString(), reader.ReadString())); break;
                case "StopUnit": w.WriteObjectPath(StopUnit(reader.ReadString(), reader.ReadString())); break;
                case "ResetFailedUnit": ResetFailedUnit(reader.ReadString()); break;
                case "ListUnitFiles":
                    ArrayStart files = w.WriteArrayStart(DBusType.Struct);
                    foreach (var (file, state) in ListUnitFiles()) { w.WriteStructureStart(); w.WriteString(file); w.WriteString(state); }
                    w.WriteArrayEnd(files);
                    break;
                case "EnableUnitFiles" or "DisableUnitFiles":
                    bool enable = request.MemberAsString == "EnableUnitFiles";
                    if (enable) w.WriteBool(false); // carries no install info
                    ArrayStart changes = w.WriteArrayStart(DBusType.Struct);
                    foreach (var (type, file, destination) in SetFileState(reader.ReadArrayOfString(), enable ? "enabled" : "disabled"))
                    { w.WriteStructureStart(); w.WriteString(type); w.WriteString(file); w.WriteString(destination); }
                    w.WriteArrayEnd(changes);
                    break;
                default:
                    reader.ReadString(); // the interface
                    string prop = reader.ReadString();
                    object value = Load(Unescape(request.PathAsString.Substring(Path.Length + 6))).Get(prop);
                    if (value == null)
                    {
                        context.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", prop);
                        return default;
                    }
                    WriteVariant(ref w, value);
                    break;
            }
            context.Reply(w.CreateMessage());
        }
        catch (KeyNotFoundException e)
        {
            context.ReplyError("org.freedesktop.systemd1.NoSuchUnit", e.Message);
        }
        finally
        {
            w.Dispose();
        }
        return default;
    }

    static void WriteVariant(ref MessageWriter w, object value)
    {
        switch (value)
        {
            case string s: w.WriteVariantString(s); break;
            case string[] a: w.WriteSignature("as"); w.WriteArray(a); break;
            case (string, string[], bool, ulong, ulong, ulong, ulong, uint, int, int)[] exec:
                w.WriteSignature("a(sasbttttuii)");
                ArrayStart start = w.WriteArrayStart(DBusType.Struct);
                foreach (var e in exec)
                {
                    w.WriteStructureStart();
                    w.WriteString(e.Item1); w.WriteArray(e.Item2); w.WriteBool(e.Item3);
                    foreach (ulong t in new[] { e.Item4, e.Item5, e.Item6, e.Item7 }) w.WriteUInt64(t);
                    w.WriteUInt32(e.Item8); w.WriteInt32(e.Item9); w.WriteInt32(e.Item10);
                }
                w.WriteArrayEnd(start);
                break;
        }
    }
}

public static class Program
{
    public static async Task Main(string[] args)
    {
        var connection = new DBusConnection(DBusAddress.System);
        await connection.ConnectAsync();
        connection.AddMethodHandler(new Manager(args[0]));
        await connection.RequestNameAsync("org.freedesktop.systemd1");
        Console.WriteLine("ready");
        await Task.Delay(-1);
    }
}
