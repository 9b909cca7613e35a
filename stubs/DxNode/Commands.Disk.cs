// Part of the DxEnterprise management node stand-in (see Program.cs): dxcli's disk and disk volume groups, over the
// block devices that inventory.xml lists for each node (a disk shared by several nodes is listed under each). Managing
// a disk, its label, volumes, formatting, mount points and which node owns it are recorded there; no device is written.
using System.Globalization;
using System.Xml;
using static DxNode.NodeState;

namespace DxNode;

static partial class Commands
{
    static readonly bool _disk = Add(new()
    {
        ["get-disks"] = GetDisks,
        ["get-cluster-disks"] = ClusterDisks,
        ["get-disk-detail"] = (s, p) => Disk(s, Arg(p, 0), false)[0].OuterXml,
        ["get-diskinfo"] = DiskInfo,
        ["add-disk"] = AddDisk,
        ["remove-disk"] = RemoveDisk,
        ["update-disk"] = (s, p) => ForDisk(s, Arg(p, 0), d => d.SetAttribute("label", Label(Arg(p, 1))), $"The label of disk '{Arg(p, 0)}' is {Arg(p, 1)}."),
        ["clean-disk"] = CleanDisk,
        ["rescan-disk"] = RescanDisk,
        ["start-disk"] = (s, p) => OwnDisk(s, Arg(p, 0), Arg(p, 1)),
        ["stop-disk"] = (s, p) => OwnDisk(s, Arg(p, 0), null),
        ["get-reservation"] = (s, p) => { var d = Disk(s, Arg(p, 0))[0]; return $"<reservation disk=\"{d.GetAttribute("id")}\" holder=\"{d.GetAttribute("owner")}\" />"; },
        ["clear-reservation"] = (s, p) => { OwnDisk(s, Arg(p, 0), null); return $"The reservation of disk '{Arg(p, 0)}' is cleared."; },
        // volumes: an ID or a label
        ["create-volume"] = CreateVolume,
        ["delete-volume"] = DeleteVolume,
        ["extend-volume"] = (s, p) => Resize(s, Arg(p, 0), Arg(p, 1).Split(',').Last(), Arg(p, 1).Split(',')[0]),
        ["shrink-volume"] = (s, p) => Resize(s, Arg(p, 0), "-" + Arg(p, 1), null),
        ["format-volume"] = FormatVolume,
        ["get-volume-detail"] = (s, p) => Volume(s, Arg(p, 0))[0].OuterXml,
        ["set-volume-label"] = (s, p) => ForVolume(s, Arg(p, 0), v => v.SetAttribute("label", Label(Arg(p, 1))), $"The label of volume '{Arg(p, 0)}' is {Arg(p, 1)}."),
        ["set-mountpoint"] = SetMountpoint,
        ["start-volume"] = (s, p) => StartVolume(s, Arg(p, 0), Arg(p, 1), true),
        ["stop-volume"] = (s, p) => StartVolume(s, Arg(p, 0), Arg(p, 1), false),
        ["get-unused-driveletters"] = (s, p) => string.Join(" ", "DEFGHIJKLMNOPQRSTUVWXYZ".Select(c => c + ":")
            .Except(s.State.Inventory.SelectNodes("//volume/@mountpoint").OfType<XmlAttribute>().Select(a => a.Value.ToUpperInvariant()))),
    });

    static IEnumerable<XmlElement> AllDisks(Session s) => s.State.Inventory.SelectNodes("/nodes/node/disk").OfType<XmlElement>();

    static IEnumerable<XmlElement> ManagedDisks(Session s) => AllDisks(s).Where(d => d.GetAttribute("managed") == "1");

    // Every node's copy of a disk, by ID or (managed disks) label.
    static List<XmlElement> Disk(Session s, string idOrLabel, bool managed = true)
    {
        var copies = AllDisks(s).Where(d => d.GetAttribute("id") == idOrLabel || d.GetAttribute("managed") == "1" && d.GetAttribute("label") == idOrLabel).ToList();
        if (copies.Count == 0)
            throw Fail($"No disk '{idOrLabel}'.");
        if (managed && copies[0].GetAttribute("managed") != "1")
            throw Fail($"Disk '{idOrLabel}' is not managed.");
        return copies;
    }

    static string ForDisk(Session s, string disk, Action<XmlElement> change, string done)
    {
        Disk(s, disk).ForEach(change);
        return done;
    }

    static string Label(string label) => string.IsNullOrWhiteSpace(label) || label.Length > 16 ? throw Fail($"'{label}' is not a label of 1 to 16 characters.") : label;

    // NODE,NODE… or every node: the disks and volumes each sees.
    static string GetDisks(Session s, List<string> p)
    {
        var names = Arg(p, 0).ToUpperInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var name in names)
            s.State.Node(name);
        var doc = (XmlDocument)s.State.Inventory.CloneNode(true);
        foreach (var node in doc.SelectNodes("/nodes/node").OfType<XmlElement>().ToList())
            if (names.Length > 0 && !names.Contains(node.GetAttribute("name")))
                node.ParentNode.RemoveChild(node);
            else
                foreach (var inst in node.SelectNodes("instance").OfType<XmlNode>().ToList())
                    node.RemoveChild(inst);
        return doc.DocumentElement.OuterXml;
    }

    // The cluster's managed disks, as DxStorInfo reads them: disks/disk@id,label,group (and the node that owns it).
    static string ClusterDisks(Session s, List<string> p) => Write(w =>
    {
        w.WriteStartElement("stor");
        w.WriteStartElement("disks");
        foreach (var d in ManagedDisks(s).DistinctBy(d => d.GetAttribute("id")))
        {
            w.WriteStartElement("disk");
            foreach (var a in new[] { "id", "label", "group", "owner", "size" })
                if (d.HasAttribute(a))
                    w.WriteAttributeString(a, d.GetAttribute(a));
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteEndElement();
    });

    // DISK [NODE]: what NODE (this node) knows of a managed disk, in the fields of DxDiskTool's device description.
    static string DiskInfo(Session s, List<string> p)
    {
        var node = s.State.Node(Arg(p, 1)).GetAttribute("name");
        var disk = Disk(s, Arg(p, 0)).FirstOrDefault(d => ((XmlElement)d.ParentNode).GetAttribute("name") == node)
            ?? throw Fail($"{node} does not see disk '{Arg(p, 0)}'.");
        return Write(w =>
        {
            w.WriteStartElement("disk");
            w.WriteElementString("DevicePath", "/dev/" + disk.GetAttribute("id"));
            w.WriteElementString("DeviceNumber", disk.GetAttribute("id"));
            w.WriteStartElement("reservation");
            w.WriteElementString("Owner", disk.HasAttribute("owner") ? disk.GetAttribute("owner") : "NONE");
            w.WriteEndElement();
            w.WriteEndElement();
        });
    }

    static string AddDisk(Session s, List<string> p)
    {
        var copies = Disk(s, Arg(p, 0), false);
        if (copies[0].GetAttribute("managed") == "1")
            throw Fail($"Disk '{Arg(p, 0)}' is managed already.");
        var label = Arg(p, 1) == "" ? null : Label(Arg(p, 1));
        if (label != null && ManagedDisks(s).Any(d => d.GetAttribute("label") == label))
            throw Fail($"A managed disk is labelled '{label}' already.");
        foreach (var d in copies)
        {
            d.SetAttribute("managed", "1");
            if (label != null)
                d.SetAttribute("label", label);
        }
        return $"Disk '{Arg(p, 0)}' is managed.";
    }

    static string RemoveDisk(Session s, List<string> p)
    {
        var copies = Disk(s, Arg(p, 0));
        if (copies[0].HasAttribute("group"))
            throw Fail($"Disk '{Arg(p, 0)}' is in the disk group of {copies[0].GetAttribute("group")}; remove it from there first.");
        foreach (var d in copies)
        {
            d.SetAttribute("managed", "0");
            d.RemoveAttribute("label");
            d.RemoveAttribute("owner");
        }
        return $"Disk '{Arg(p, 0)}' is no longer managed.";
    }

    // Volumes of a disk, in each node's list.
    static List<XmlElement> VolumesOf(XmlElement disk) =>
        disk.SelectNodes("parts/part/@volid").OfType<XmlAttribute>()
            .SelectMany(id => disk.ParentNode.SelectNodes("volume").OfType<XmlElement>().Where(v => v.GetAttribute("id") == id.Value)).ToList();

    static string CleanDisk(Session s, List<string> p)
    {
        foreach (var d in Disk(s, Arg(p, 0)))
        {
            VolumesOf(d).ForEach(v => v.ParentNode.RemoveChild(v));
            if (d.SelectSingleNode("parts") is XmlNode parts)
                d.RemoveChild(parts);
        }
        return $"Disk '{Arg(p, 0)}' is cleared.";
    }

    // A disk of this machine is measured again.
    static string RescanDisk(Session s, List<string> p)
    {
        var copies = Disk(s, Arg(p, 0));
        var size = Path.Combine("/sys/block", copies[0].GetAttribute("id"), "size");
        if (File.Exists(size))
            copies.ForEach(d => d.SetAttribute("size", (long.Parse(File.ReadAllText(size).Trim()) * 512).ToString()));
        return $"Disk '{Arg(p, 0)}' is rescanned: {copies[0].GetAttribute("size")} bytes.";
    }

    static string OwnDisk(Session s, string disk, string node)
    {
        var copies = Disk(s, disk);
        if (node != null && !copies.Any(d => ((XmlElement)d.ParentNode).GetAttribute("name").Equals(node, StringComparison.OrdinalIgnoreCase)))
            throw Fail($"{node.ToUpperInvariant()} does not see disk '{disk}'.");
        copies.ForEach(d => { if (node == null) d.RemoveAttribute("owner"); else d.SetAttribute("owner", node.ToUpperInvariant()); });
        return node == null ? $"Disk '{disk}' is stopped." : $"Disk '{disk}' is started on {node.ToUpperInvariant()}.";
    }

    static long Bytes(string size) =>
        long.TryParse(size.TrimStart('-'), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : throw Fail($"'{size}' is not a size in bytes.");

    static long Free(XmlElement disk) => long.Parse(disk.GetAttribute("size")) - VolumesOf(disk).Sum(v => long.Parse(v.GetAttribute("size")));

    // DISK,SIZE: a new volume of SIZE bytes; answers its ID.
    static string CreateVolume(Session s, List<string> p)
    {
        var (disk, size) = (Arg(p, 0).Split(',')[0], Bytes(Arg(p, 0).Split(',').Last()));
        var copies = Disk(s, disk);
        if (Free(copies[0]) < size)
            throw Fail($"Disk '{disk}' has {Free(copies[0])} bytes free, less than {size}.");
        var id = Guid.NewGuid().ToString();
        foreach (var d in copies)
        {
            var parts = d.SelectSingleNode("parts") ?? d.AppendChild(s.State.Inventory.CreateElement("parts"));
            parts.AppendChild(Element(s.State.Inventory, "part", ("volid", id)));
            d.ParentNode.AppendChild(Element(s.State.Inventory, "volume", ("id", id), ("type", "partition"), ("managed", "1"), ("status", "Offline"), ("size", size.ToString())));
        }
        return id;
    }

    // Every node's copy of a volume, by ID or label, with the disk it is on.
    static List<XmlElement> Volume(Session s, string idOrLabel)
    {
        var copies = s.State.Inventory.SelectNodes("/nodes/node/volume").OfType<XmlElement>()
            .Where(v => v.GetAttribute("id") == idOrLabel || v.GetAttribute("label") == idOrLabel).ToList();
        return copies.Count > 0 ? copies : throw Fail($"No volume '{idOrLabel}'.");
    }

    static string ForVolume(Session s, string volume, Action<XmlElement> change, string done)
    {
        Volume(s, volume).ForEach(change);
        return done;
    }

    static XmlElement PartOf(XmlElement volume) =>
        volume.ParentNode.SelectNodes("disk/parts/part").OfType<XmlElement>().First(part => part.GetAttribute("volid") == volume.GetAttribute("id"));

    static string DeleteVolume(Session s, List<string> p)
    {
        foreach (var v in Volume(s, Arg(p, 0)))
        {
            var part = PartOf(v);
            part.ParentNode.RemoveChild(part);
            v.ParentNode.RemoveChild(v);
        }
        return $"Volume '{Arg(p, 0)}' is deleted.";
    }

    // VOLUME ±SIZE [DISK]: grow by SIZE from the free space of its disk (which must be DISK), or shrink.
    static string Resize(Session s, string volume, string size, string disk)
    {
        var copies = Volume(s, volume);
        var on = (XmlElement)PartOf(copies[0]).ParentNode.ParentNode;
        if (disk != null && Disk(s, disk)[0].GetAttribute("id") != on.GetAttribute("id"))
            throw Fail($"Volume '{volume}' is not on disk '{disk}'.");
        long by = Bytes(size) * (size.StartsWith('-') ? -1 : 1), now = long.Parse(copies[0].GetAttribute("size"));
        if (by > Free(on) || now + by <= 0)
            throw Fail($"Volume '{volume}' cannot {(by > 0 ? "grow" : "shrink")} by {Math.Abs(by)} bytes.");
        copies.ForEach(v => v.SetAttribute("size", (now + by).ToString()));
        return $"Volume '{volume}' is {now + by} bytes.";
    }

    // VOLUME FILESYSTEM LABEL BLOCKSIZE QUICK COMPRESSION OPTIONS
    static string FormatVolume(Session s, List<string> p)
    {
        var fs = new[] { "FAT", "FAT32", "exFAT", "EXT3", "EXT4", "NTFS", "UDF", "ReFS", "XFS" }.FirstOrDefault(f => f.Equals(Arg(p, 1), StringComparison.OrdinalIgnoreCase))
            ?? throw Fail($"'{Arg(p, 1)}' is not a file system.");
        if (!int.TryParse(Arg(p, 3), out var block) || block < 512 || block > 65536 || (block & (block - 1)) != 0)
            throw Fail($"'{Arg(p, 3)}' is not a block size.");
        var label = Arg(p, 2) == "" ? null : Label(Arg(p, 2));
        foreach (var v in Volume(s, Arg(p, 0)))
        {
            v.SetAttribute("fstype", fs);
            v.SetAttribute("blocksize", block.ToString());
            v.SetAttribute("available", v.GetAttribute("size"));
            if (label != null)
                v.SetAttribute("label", label);
        }
        return $"Volume '{Arg(p, 0)}' is formatted {fs} with {block}-byte blocks.";
    }

    static string SetMountpoint(Session s, List<string> p)
    {
        var mount = Arg(p, 1); // the web admin sends its paths joined by '|', a drive as its root (E:\)
        foreach (var m in mount.Split('|', StringSplitOptions.RemoveEmptyEntries)) // none: the volume is not mounted
            if (!m.StartsWith('/') && !((m.Length == 2 || m.Length == 3 && m[2] == '\\') && char.IsLetter(m[0]) && m[1] == ':'))
                throw Fail($"'{m}' is not an absolute path or a drive letter.");
        return ForVolume(s, Arg(p, 0), v => v.SetAttribute("mountpoint", mount), $"Volume '{Arg(p, 0)}' is mounted at {mount}.");
    }

    static string StartVolume(Session s, string volume, string node, bool start)
    {
        var copy = Volume(s, volume).FirstOrDefault(v => ((XmlElement)v.ParentNode).GetAttribute("name").Equals(node, StringComparison.OrdinalIgnoreCase))
            ?? throw Fail($"{node.ToUpperInvariant()} does not see volume '{volume}'.");
        if (start && copy.GetAttribute("fstype") == "")
            throw Fail($"Volume '{volume}' is not formatted.");
        copy.SetAttribute("status", start ? "Online" : "Offline");
        return $"Volume '{volume}' is {(start ? "started" : "stopped")} on {node.ToUpperInvariant()}.";
    }
}
