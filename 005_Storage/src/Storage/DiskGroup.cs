using System;
using System.Collections.Generic;

namespace Storage
{
    // The LDM (Windows dynamic disk) model that DiskGroupReader builds from a disk's metadata.

    public class DiskGroup
    {
        public Guid Id;
        public string Name;
        public Dictionary<Guid, Disk> Disks = new Dictionary<Guid, Disk>();
        public Dictionary<Guid, Volume> Volumes = new Dictionary<Guid, Volume>();
    }

    public class Disk
    {
        public Guid Id;
        public string Name;
        public List<Partition> Partitions = new List<Partition>();
    }

    public class Volume
    {
        public Guid Id;
        public ulong Size;
        public string Device;
        public List<Component> Components = new List<Component>();
    }

    public class Component
    {
        public VolumeLayout Layout;
        public Volume Volume;
        public ulong Offset;
        public ulong StripeSize;
        public ulong Size;
        public List<Partition> Partitions = new List<Partition>();
    }

    public class Partition
    {
        public ulong Size;
        public ulong Offset;
        public Disk Disk;
        public Component Component;
    }
}
