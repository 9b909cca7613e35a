using Xunit;
using System.Xml.Linq;

namespace Tests.Storage;

// These tests attach loop devices, so they need root (as CI has).
public class DxDiskToolTests
{
    [Fact]
    public void NoArgumentsPrintsUsage()
    {
        var (code, output) = DiskImage.DiskTool("");
        Assert.Equal(1, code);
        Assert.StartsWith("Usage: DxDiskTool <Command>", output);
    }

    [Fact]
    public void LdmWritesTheDatabaseAsXml()
    {
        using var disk = new DiskImage();
        string file = disk.ImagePath + ".xml";
        var (code, output) = DiskImage.DiskTool($"ldm -x {disk.Name} {file}");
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
}
