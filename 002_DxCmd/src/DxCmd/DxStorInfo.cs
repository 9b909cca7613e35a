using System.Xml;

namespace ObtaLio;

/// <summary>The cluster's disk groups, read from the get-cluster-disks document (disks/disk@id,label,group).</summary>
public class DxStorInfo
{
    public class DiskRecord
    {
        public string DiskId;
        public string Label;
    }

    public class DiskGroupRecord
    {
        public string Name;
        public List<DiskRecord> Disks = new();
    }

    readonly Dictionary<string, DiskGroupRecord> _groups = new(StringComparer.OrdinalIgnoreCase);

    public static DxStorInfo Load(XmlDocument doc)
    {
        var info = new DxStorInfo();
        foreach (XmlElement disk in doc.SelectNodes("/*/disks/disk"))
        {
            var group = disk.GetAttribute("group");
            if (string.IsNullOrEmpty(group))
                continue;
            if (!info._groups.TryGetValue(group, out var record))
                info._groups[group] = record = new DiskGroupRecord { Name = group };
            record.Disks.Add(new DiskRecord { DiskId = disk.GetAttribute("id"), Label = disk.GetAttribute("label") });
        }
        return info;
    }

    public bool TryGetDiskGroup(string name, out DiskGroupRecord group) => _groups.TryGetValue(name, out group);
}
