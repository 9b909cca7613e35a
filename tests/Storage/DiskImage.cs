using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Hashing;
using System.Text;
using Xunit;

namespace Tests.Disks;

/// <summary>
/// A small GPT disk image holding a one-disk LDM database (PRIVHEAD, TOCBLOCK, VMDB and volume, component,
/// partition and disk VBLKs), attached as a loop device for the life of the object. <see cref="StandIn"/> is the
/// environment that makes the loop device a SCSI LUN through the SG_IO stand-in (stubs/sgio).
/// </summary>
public sealed class DiskImage : IDisposable
{
    public const int Sector = 512;
    const long DbStart = 2048, DbSize = 2048, VolumeSectors = 8192;
    public readonly Guid DiskGuid = Guid.NewGuid(), DiskId = Guid.NewGuid(), HostId = Guid.NewGuid(), GroupId = Guid.NewGuid(), VolumeId = Guid.NewGuid();
    public readonly string ImagePath = Path.Combine(Path.GetTempPath(), "dxdisk-" + Guid.NewGuid().ToString("N") + ".img");
    public readonly string Device, Name;
    public readonly byte[] Image = new byte[8 << 20];
    public readonly Dictionary<string, string> StandIn;
    static readonly Lazy<string> Preload = new(BuildPreload);

    public DiskImage()
    {
        WriteGpt();
        WriteLdm();
        File.WriteAllBytes(ImagePath, Image);
        Device = Run("losetup", "-f --show " + ImagePath).Output.Trim();
        Name = Path.GetFileName(Device);
        StandIn = new() { ["LD_PRELOAD"] = Preload.Value, ["SGIO_STUB_DEVICE"] = Device, ["SGIO_STUB_STATE"] = ImagePath + ".pr" };
    }

    public void Dispose()
    {
        Run("losetup", "-d " + Device);
        File.Delete(ImagePath);
        File.Delete(ImagePath + ".pr");
    }

    /// <summary>Runs the built DxDiskTool with the SG_IO stand-in on this image's loop device.</summary>
    public (int Code, string Output) DiskTool(string arguments) => DiskTool(arguments, StandIn);

    static string BuildPreload()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/sgio/sgio_preload.c"))) root = Path.GetDirectoryName(root);
        string library = Path.Combine(AppContext.BaseDirectory, "sgio_preload.so");
        var (code, output) = Run("gcc", $"-shared -fPIC -O2 -o {library} {root}/stubs/sgio/sgio_preload.c -ldl");
        Assert.True(code == 0, output);
        return library;
    }

    public static (int Code, string Output) Run(string program, string arguments, IDictionary<string, string> environment = null)
    {
        var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var variable in environment ?? new Dictionary<string, string>()) start.Environment[variable.Key] = variable.Value;
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>Runs the built DxDiskTool.</summary>
    public static (int Code, string Output) DiskTool(string arguments, IDictionary<string, string> environment) =>
        Run(Path.Combine(AppContext.BaseDirectory, "DxDiskTool"), arguments, environment);

    void WriteGpt()
    {
        long last = Image.Length / Sector - 1;
        Span<byte> entry = Image.AsSpan(2 * Sector, 128);
        Guid.Parse("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3").TryWriteBytes(entry);
        Guid.NewGuid().TryWriteBytes(entry[16..]);
        BinaryPrimitives.WriteInt64LittleEndian(entry[32..], DbStart);
        BinaryPrimitives.WriteInt64LittleEndian(entry[40..], DbStart + DbSize - 1);
        Encoding.Unicode.GetBytes("LDM metadata partition").CopyTo(entry[56..]);

        Image.AsSpan(2 * Sector, 128 * 128).CopyTo(Image.AsSpan((int)(last - 32) * Sector));
        WriteGptHeader(1, last, 2);
        WriteGptHeader(last, 1, last - 32);
    }

    void WriteGptHeader(long lba, long backup, long entries)
    {
        long last = Image.Length / Sector - 1;
        Span<byte> header = Image.AsSpan((int)lba * Sector, 92);
        Encoding.ASCII.GetBytes("EFI PART").CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], 0x10000);
        BinaryPrimitives.WriteInt32LittleEndian(header[12..], 92);
        BinaryPrimitives.WriteInt64LittleEndian(header[24..], lba);
        BinaryPrimitives.WriteInt64LittleEndian(header[32..], backup);
        BinaryPrimitives.WriteInt64LittleEndian(header[40..], 34);
        BinaryPrimitives.WriteInt64LittleEndian(header[48..], last - 33);
        DiskGuid.TryWriteBytes(header[56..]);
        BinaryPrimitives.WriteInt64LittleEndian(header[72..], entries);
        BinaryPrimitives.WriteInt32LittleEndian(header[80..], 128);
        BinaryPrimitives.WriteInt32LittleEndian(header[84..], 128);
        BinaryPrimitives.WriteUInt32LittleEndian(header[88..], Crc32.HashToUInt32(Image.AsSpan(2 * Sector, 128 * 128)));
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], Crc32.HashToUInt32(header));
    }

    void WriteLdm()
    {
        Span<byte> privhead = At(DbStart + DbSize - 1);
        Text(privhead, 0, "PRIVHEAD");
        Text(privhead, 48, DiskId.ToString());
        Text(privhead, 112, HostId.ToString());
        Text(privhead, 176, GroupId.ToString());
        Text(privhead, 240, "TestDg0");
        BinaryPrimitives.WriteInt64BigEndian(privhead[299..], DbStart);
        BinaryPrimitives.WriteInt64BigEndian(privhead[307..], DbSize);

        Span<byte> toc = At(DbStart + 2);
        Text(toc, 0, "TOCBLOCK");
        Text(toc, 36, "config");
        BinaryPrimitives.WriteInt64BigEndian(toc[46..], 17);
        Text(toc, 70, "log");
        BinaryPrimitives.WriteInt64BigEndian(toc[80..], 1000);

        Span<byte> vmdb = At(DbStart + 17);
        Text(vmdb, 0, "VMDB");
        BinaryPrimitives.WriteInt32BigEndian(vmdb[8..], 128);
        BinaryPrimitives.WriteInt32BigEndian(vmdb[12..], Sector);
        Text(vmdb, 22, "TestDg0");
        Text(vmdb, 53, GroupId.ToString());
        for (int count = 133; count <= 145; count += 4) BinaryPrimitives.WriteInt32BigEndian(vmdb[count..], 1);

        // VBLK records: type in the low nibble, revision in the high one.
        Vblk(0, 0x51, 0x02, Int(1), Str("Volume1"), Str("Volume1"), [0], Fixed("gen", 14), [3, 0], new byte[4], [0], Int(0),
            new byte[16], Long(VolumeSectors), new byte[5], VolumeId.ToByteArray(true), Str("E:"));
        Vblk(1, 0x32, 0, Int(2), Str("Volume1-01"), Str(""), [2], new byte[4], Int(1), new byte[16], Int(1), [0]);
        Vblk(2, 0x33, 0, Int(3), Str("Disk1-01"), new byte[28], Long(VolumeSectors), Int(2), Int(4));
        Vblk(3, 0x34, 0, Int(4), Str("Disk1"), Str(DiskId.ToString()));
    }

    Span<byte> At(long lba) => Image.AsSpan((int)(lba * Sector), Sector);

    static void Text(Span<byte> sector, int offset, string text) => Encoding.ASCII.GetBytes(text).CopyTo(sector[offset..]);

    void Vblk(int index, byte typeAndRevision, byte flags, params byte[][] fields)
    {
        Span<byte> record = Image.AsSpan((int)((DbStart + 18) * Sector + index * 128), 128);
        Text(record, 0, "VBLK");
        BinaryPrimitives.WriteInt32BigEndian(record[8..], index + 1);
        BinaryPrimitives.WriteInt16BigEndian(record[14..], 1);
        record[18] = flags;
        record[19] = typeAndRevision;
        fields.SelectMany(field => field).ToArray().CopyTo(record[24..]);
    }

    static byte[] Int(int value) { var bytes = new byte[5]; bytes[0] = 4; BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(1), value); return bytes; }
    static byte[] Long(long value) { var bytes = new byte[9]; bytes[0] = 8; BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(1), value); return bytes; }
    static byte[] Str(string text) => [(byte)text.Length, .. Encoding.ASCII.GetBytes(text)];
    static byte[] Fixed(string text, int length) { var bytes = new byte[length]; Encoding.ASCII.GetBytes(text).CopyTo(bytes, 0); return bytes; }
}
