/*
 * Plain data holder for one device's name, holders, read-only flag, byte sizes and offsets, flags,
 * partition count and depth.
 */
namespace Storage {
    public class DeviceInfo {
        public string Name;
        public string[] Holders;
        public bool IsReadOnly;
        public ulong SizeBytes;
        public ulong StartOffset;
        public ulong FreeBytes;
        public ulong UsedBytes;
        public uint Flags;
        public int PartitionCount;
        public int Depth;
    }
}
