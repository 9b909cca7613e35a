using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Storage
{
    /// <summary>
    /// The ObtaLio disk tag: one sector holding "DXDSKTAG", a format version, the tag GUID and a CRC-32 of those.
    /// On an MBR disk it sits at sector 13 (the disktag.mbroffset setting's default); on a GPT disk at the sector after
    /// the partition entries (34 on a 128-entry table, before the first usable sector 2048 that sfdisk and fdisk
    /// write). It is only written where no partition starts at or before it.
    /// </summary>
    public class DiskTag
    {
        public Guid TagId;

        private const ulong MbrOffset = 13;
        private const uint Version = 1;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("DXDSKTAG");

        public void Write(BlockDevice device)
        {
            int sectorSize = device.GetCapacity().SectorSize;
            byte[] sector = new byte[sectorSize];
            Magic.CopyTo(sector, 0);
            BitConverter.GetBytes(Version).CopyTo(sector, 8);
            TagId.ToByteArray().CopyTo(sector, 12);
            BitConverter.GetBytes(Utils.Crc32(sector, 0, 28)).CopyTo(sector, 28);
            Access(device, FindSector(device, sectorSize, true), sector, true);
            device.CloseHandle();
        }

        public static DiskTag Read(BlockDevice device)
        {
            int sectorSize = device.GetCapacity().SectorSize;
            long lba = FindSector(device, sectorSize, false);
            if (lba < 0) return null;

            byte[] sector = new byte[sectorSize];
            Access(device, lba, sector, false);
            if (!sector.AsSpan(0, 8).SequenceEqual(Magic) || BitConverter.ToUInt32(sector, 28) != Utils.Crc32(sector, 0, 28))
                return null;

            return new DiskTag { TagId = new Guid(sector.AsSpan(12, 16)) };
        }

        public static void Delete(BlockDevice device)
        {
            if (Read(device) == null) return;

            int sectorSize = device.GetCapacity().SectorSize;
            Access(device, FindSector(device, sectorSize, true), new byte[sectorSize], true);
            device.CloseHandle();
        }

        private static long FindSector(BlockDevice device, int sectorSize, bool required)
        {
            BlockDevice.PartitionTable table = device.GetPartitionTable();
            ulong lba;
            System.Collections.Generic.IEnumerable<BlockDevice.PartitionExtent> partitions;
            if (table.GptTable != null) {
                lba = table.GptTable.EntriesEndOffset / (uint)sectorSize;
                partitions = table.GptTable.Partitions;
            } else if (table.MbrTable != null) {
                lba = MbrOffset;
                partitions = table.MbrTable.Partitions;
            } else {
                if (required) throw new Exception("Disk has no partition table to hold a disk tag");
                return -1;
            }

            foreach (BlockDevice.PartitionExtent partition in partitions) {
                if (partition.StartOffset <= lba * (uint)sectorSize) {
                    if (required) throw new Exception(string.Format("No room for a disk tag: a partition starts at sector {0}", partition.StartOffset / (uint)sectorSize));
                    return -1;
                }
            }
            return (long)lba;
        }

        private static void Access(BlockDevice device, long lba, byte[] sector, bool write)
        {
            GCHandle handle = GCHandle.Alloc(sector, GCHandleType.Pinned);
            try {
                if (write)
                    device.WriteAt((ulong)lba * (uint)sector.Length, sector.Length, handle.AddrOfPinnedObject());
                else
                    device.ReadAt((ulong)lba * (uint)sector.Length, sector.Length, handle.AddrOfPinnedObject());
            } finally {
                handle.Free();
            }
        }
    }
}
