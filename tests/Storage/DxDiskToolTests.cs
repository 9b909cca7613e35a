using System.Xml.Linq;
using Xunit;

namespace Tests.Disks;

// DxDiskTool's jobs, run as the built program over loop devices (so as root, as CI is); the SCSI side of the disk
// comes from the SG_IO stand-in in stubs/sgio.
public class DxDiskToolTests
{
    [Fact]
    public void NoArgumentsPrintsUsage()
    {
        var (code, output) = DiskImage.DiskTool("", null);
        Assert.Equal(1, code);
        Assert.StartsWith("Usage: DxDiskTool <Command>", output);
    }

    [Fact]
    public void LdmWritesTheDatabaseAsXml()
    {
        using var disk = new DiskImage();
        string file = disk.ImagePath + ".xml";
        var (code, output) = DiskImage.DiskTool($"ldm -x {disk.Name} {file}", null);
        Assert.True(code == 0, output);

        XElement ldm = XElement.Load(file);
        File.Delete(file);
        Assert.Equal(disk.DiskId.ToString(), (string)ldm.Attribute("SourceDiskId"));
        Assert.Equal(disk.HostId.ToString(), (string)ldm.Attribute("HostId"));
        XElement group = ldm.Element("DiskGroup");
        Assert.Equal("TestDg0", (string)group.Attribute("Name"));
        Assert.Equal("Disk1", (string)group.Element("Disk").Attribute("Name"));
        XElement volume = group.Element("Volume");
        Assert.Equal(disk.VolumeId.ToString(), (string)volume.Attribute("Id"));
        Assert.Equal("E:", (string)volume.Attribute("MountHint"));
        Assert.Equal("Spanned", (string)volume.Element("Component").Attribute("Type"));
        Assert.Equal(disk.DiskId.ToString(), (string)volume.Element("Component").Element("Partition").Attribute("DiskId"));
        Assert.Equal((8192 * 512).ToString(), (string)volume.Element("Component").Element("Partition").Attribute("Length"));
    }

    [Fact]
    public void ShowListsTheLun()
    {
        using var disk = new DiskImage();
        var (code, output) = disk.DiskTool("show");
        Assert.Equal(0, code);
        string line = output.Split('\n').Single(text => text.Trim().StartsWith(disk.Name + " "));
        Assert.EndsWith("8.0M  DXSTUB SGIO LUN", line.TrimEnd());
        Assert.DoesNotContain(Guid.Empty.ToString(), line);
    }

    [Fact]
    public void DumpXmlDescribesIdentityReservationsAndLdm()
    {
        using var disk = new DiskImage();
        XElement dump = Dump(disk);
        Assert.Equal("DXSTUB", (string)dump.Element("descriptor").Element("VendorId"));
        Assert.StartsWith("DXS", (string)dump.Element("descriptor").Element("SerialNumber"));
        Assert.Equal("Naa", (string)dump.Element("page83").Element("Type"));
        Assert.NotEqual(Guid.Empty, Guid.Parse((string)dump.Element("DxStorId")));
        Assert.Equal("NONE", (string)dump.Element("reservation").Element("Type"));
        Assert.Equal("TestDg0", (string)dump.Element("ldm").Element("DiskGroupName"));
    }

    [Fact]
    public void SetTagAndDeleteTag()
    {
        using var disk = new DiskImage();
        // sfdisk's GPT: the usable area and the first partition start at sector 2048; the tag goes at sector 34.
        Sfdisk(disk, "label: gpt\\n,1M");
        Guid tag = Guid.NewGuid();
        Assert.Equal((0, "Disk tag set.\n"), disk.DiskTool($"set-tag {disk.Name} {tag}"));
        Assert.Equal(tag.ToString(), (string)Dump(disk).Element("DxDiskTag"));

        Assert.Equal((0, "Disk tag deleted.\n"), disk.DiskTool($"delete-tag {disk.Name}"));
        Assert.Null(Dump(disk).Element("DxDiskTag"));

        Sfdisk(disk, "label: gpt\\nfirst-lba: 34\\nstart=34,size=100");
        Assert.Equal((2, "Error setting disk tag: No room for a disk tag: a partition starts at sector 34\n"), disk.DiskTool($"set-tag {disk.Name} {tag}"));
    }

    static void Sfdisk(DiskImage disk, string script) =>
        Assert.Equal(0, DiskImage.Run("sh", $"-c \"printf '{script}\\n' | sfdisk -q {disk.Device} 2>/dev/null\"").Code);

    [Fact]
    public void TestReservationPassesEachStep()
    {
        using var disk = new DiskImage();
        var (code, output) = disk.DiskTool($"test-reservation {disk.Name}");
        Assert.Equal(0, code);
        Assert.DoesNotContain("FAIL", output);
        Assert.Equal(12, output.Split('\n').Count(line => line.StartsWith("Test status: PASS")));
    }

    [Fact]
    public void ClearReservationClearsAnotherInitiatorsKey()
    {
        using var disk = new DiskImage();
        // Another node: a process of its own that registers key ABCDEF0123456789 through SG_IO.
        var (code, output) = DiskImage.Run("python3", $"-c \"{RegisterScript}\" {disk.Device} ABCDEF0123456789", disk.StandIn);
        Assert.True(code == 0, output);
        Assert.Equal("ABCDEF0123456789", (string)Dump(disk).Element("reservation").Element("Keys"));

        Assert.Equal((0, "SCSI Reservation Cleared\n"), disk.DiskTool($"clear-reservation {disk.Name}"));
        Assert.Equal("", (string)Dump(disk).Element("reservation").Element("Keys"));
    }

    [Fact]
    public void UnknownDiskGivesExitCode3()
    {
        using var disk = new DiskImage();
        Assert.Equal((3, "Unrecognized device: nosuch\n"), disk.DiskTool("clear-reservation nosuch"));
    }

    [Fact]
    public void RewritingAnUnchangedGptChangesNoByte()
    {
        using var disk = new DiskImage();
        using (var device = new global::Storage.BlockDevice("block:/sys/block/" + disk.Name))
            device.SetPartitionTable(device.GetPartitionTable());
        Assert.True(disk.Image.AsSpan().SequenceEqual(File.ReadAllBytes(disk.ImagePath)));
    }

    static XElement Dump(DiskImage disk)
    {
        var (code, output) = disk.DiskTool("dump -x");
        Assert.True(code == 0, output);
        return XElement.Parse(output).Elements("disk").Single(element => (string)element.Element("DevicePath") == "block:/sys/block/" + disk.Name);
    }

    // PERSISTENT RESERVE OUT, REGISTER (service action key = argv[2]) as an sg_io_hdr on argv[1].
    const string RegisterScript =
        "import ctypes, fcntl, os, struct, sys\n" +
        "fd = os.open(sys.argv[1], os.O_RDONLY)\n" +
        "cdb = ctypes.create_string_buffer(bytes([0x5f, 0, 0, 0, 0, 0, 0, 0, 24, 0]))\n" +
        "par = ctypes.create_string_buffer(struct.pack('>QQ8x', 0, int(sys.argv[2], 16)))\n" +
        "sense = ctypes.create_string_buffer(32)\n" +
        "hdr = bytearray(struct.pack('iiBBHIPPPIIiPBBBBHHiII', 83, -2, 10, 32, 0, 24, ctypes.addressof(par), ctypes.addressof(cdb), ctypes.addressof(sense), 5000, *[0] * 12))\n" +
        "fcntl.ioctl(fd, 0x2285, hdr)\n" +
        "sys.exit(struct.unpack_from('iiBBHIPPPIIiPB', hdr)[-1])\n";
}
