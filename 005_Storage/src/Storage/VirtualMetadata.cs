/*
 * Reads the on-disk metadata of a dynamic disk group and turns it into DiskGroup, Disk, Volume,
 * Component and Partition objects. ReadFromDisk or OpenFromImage must run first: it finds and
 * parses the private header sector, which sets the sector size, the logical disk region and the
 * group identity. LoadFromDisk or LoadFromStream then calls ReadConfiguration, which walks the
 * TOCBLOCK, the VMDB header and the chain of VBLK records inside that region. VBLK records are
 * joined across spans, decoded by type into private record classes, checked against the VMDB
 * counts, and linked partition to disk, partition to component and component to volume.
 * ExportToFile writes the region plus the header into an image that OpenFromImage can read back,
 * and a small libcap wrapper reports its failures through NativeException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Storage
{
    public class DiskGroupReader
    {
        /// <summary>
        /// Created by ReadPrivateHeader with only an id and name, then filled with disks and
        /// volumes by ReadConfiguration.
        /// </summary>
        public DiskGroup group;
        /// <summary>
        /// Set by ReadConfiguration to the Disk whose GUID matches the disk id from the private
        /// header; null until then.
        /// </summary>
        public Disk containingDisk;
        /// <summary>
        /// Bytes per sector, taken from the device capacity in ReadFromDisk or found by trial in
        /// OpenFromImage; every DiskReader this class opens uses it.
        /// </summary>
        public uint sectorSize;
        /// <summary>
        /// Like the other header values below, config start and size are byte-reversed from the
        /// private header, and they take part in AreSameDiskGroup.
        /// </summary>
        public ulong configStart;
        public ulong configSize;
        /// <summary>
        /// Sector where the metadata region begins; the TOCBLOCK, VMDB and VBLK reads are offsets
        /// from it, and OpenFromImage resets it to 0 because an exported image starts with that
        /// region.
        /// </summary>
        public ulong logicalDiskStart;
        /// <summary>
        /// Length of that region in sectors; it bounds the TOC read, the config offset check and
        /// the VBLK scan, and sets how many sectors ExportToFile copies.
        /// </summary>
        public ulong logicalDiskSize;
        /// <summary>
        /// "GPT" or "MBR" depending on which partition table led to the header; left null for
        /// images.
        /// </summary>
        public string partitionScheme;
        public Guid hostId;
        public DateTime lastModified;
        public ulong altConfigStart;
        public ulong headerVersion;
        /// <summary>
        /// Sector the private header was read from; ExportToFile copies that sector as the image's
        /// last sector.
        /// </summary>
        public ulong privateHeaderOffset;
        /// <summary>
        /// The TOC sequence and entry count are copied from the TOCBLOCK for callers and not used
        /// further by this class.
        /// </summary>
        public uint tocSequence;
        public uint tocEntryCount;
        /// <summary>
        /// Sector offset of the config area relative to logicalDiskStart, taken from the TOCBLOCK
        /// "config" entry; stays 0 until ReadTocBlock succeeds.
        /// </summary>
        public ulong configOffset;

        /// <summary>
        /// VMDB header kept by ReadConfiguration; MatchesOnDisk returns false while it is null.
        /// </summary>
        private VmdbHeader vmdb;
        /// <summary>
        /// Disk GUID from the private header, used to pick containingDisk out of the group's disks.
        /// </summary>
        private Guid diskId;

        /// <summary>
        /// MBR partition type value that ReadFromDisk looks for.
        /// </summary>
        private const byte LdmPartitionType = 66;
        /// <summary>
        /// GPT partition type GUID that ReadFromDisk looks for.
        /// </summary>
        private static Guid LdmMetadataPartitionGuid = Guid.Parse("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3");

        /// <summary>
        /// Marshaled straight from one sector with 1-byte packing, so the order and width of the
        /// fields define the byte layout; numeric fields hold byte-reversed values that
        /// ReadPrivateHeader flips with XReverse64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class PrivateHeader
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] Signature;

            public uint Version;
            public ushort Revision;
            public ushort Flags;
            public ulong Timestamp;
            public ulong AltConfigStart;
            public ulong AltConfigSize;
            public ulong ReservedSize;

            /// <summary>
            /// GUIDs are stored as fixed-width text and parsed with Guid.Parse, which throws on
            /// malformed text.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string DiskIdText;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string DiskGuidText;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string GroupGuidText;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string GroupName;
            public ushort Padding;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public byte[] Reserved;

            public ulong ConfigStart, ConfigSize;
            public ulong LogicalStart, LogicalSize;
            public ulong VolumeStart, VolumeSize;
            public uint Reserved2;
            public uint Reserved3;
            public ulong ResidualStart, ResidualSize;
            public uint Reserved4;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string HostName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string HostAddress;
        }

        /// <summary>
        /// One named entry of the TOCBLOCK; ReadTocBlock matches Name against "config" and takes
        /// Start as the config sector offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TocEntry
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] Name;
            public ushort Flags;
            public ulong Start;
            public ulong Size;
            public ulong Reserved;
        }

        /// <summary>
        /// Only two entries are marshaled, so the config entry must be one of the first two for
        /// ReadTocBlock to find it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class TocBlock
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] Signature;
            public uint SequenceNumber;
            public uint Reserved;
            public uint EntryCount;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Checksum;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public TocEntry[] Entries;
        }

        /// <summary>
        /// Header at the start of the config area. ReadVmdb flips only the VBLK offset, the record
        /// size and the four count fields, so other numbers such as ConfigId stay in stored byte
        /// order and are only compared raw.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class VmdbHeader
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public char[] Signature;

            public uint Sequence;
            public uint VblkRecordSize;
            public uint VblkStartOffset;

            public ushort MajorVersion, MinorVersion, Reserved;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public string DiskGroupName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string DiskGroupGuidText;

            public ulong ConfigId, Reserved2;

            public uint VolumeCount, ComponentCount, PartitionCount, DiskCount;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] Reserved3;

            public uint Unknown1, Unknown2, Unknown3, Unknown4;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public byte[] Reserved4;

            public ulong Reserved5;
        }

        /// <summary>
        /// Opens every fixed-size VBLK block; RecordIndex and RecordCount say which span of a
        /// multi-block record this block holds, and RecordId ties the spans together.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class VblkHeader
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public char[] Signature;

            public uint Sequence, RecordId;
            public ushort RecordIndex, RecordCount;
        }

        /// <summary>
        /// Sits only at the start of a record's first span; Flags selects optional fields in the
        /// record parsers, and TypeAndRevision packs the record type in the low nibble and the
        /// revision in the high nibble.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class VblkRecordHeader
        {
            public ushort Id;
            public byte Flags, TypeAndRevision;
            public uint RecordLength;
        }

        /// <summary>
        /// Join state for one logical record: Data gathers the payload of all spans, and SpansSeen
        /// is checked against SpanCount to reject extra spans.
        /// </summary>
        private class VblkRecord
        {
            public uint RecordId;
            public VblkRecordHeader Header;
            public int SpanCount, SpansSeen;

            public byte[] Data;
        }

        /// <summary>
        /// Parsed volume record; the constructor reads fields strictly in stored order because each
        /// read advances one shared offset.
        /// </summary>
        private class VolumeRecord
        {
            public uint Id;
            public Guid VolumeGuid;
            public string Label, Name;
            public ComponentState VolumeType;
            public string Hint;
            public int Unknown2;
            public uint Unknown1, Unknown3;
            public ulong Unknown4;
            public int Unknown5;
            public ulong Size;
            public ulong Size2;
            public string Comment, AlternateName, Device;
            public List<ComponentRecord> Components;

            public VolumeRecord(byte[] data, byte majorver, byte recflags)
            {
                // Only revision 5 volume records are accepted; majorver is the high nibble of
                // TypeAndRevision.
                if (majorver != 5) throw new Exception("Unsupported VBLK volume revision " + majorver);
                Components = new List<ComponentRecord>();

                int offset = 0;
                Id = readInteger(data, ref offset);
                Label = readString(data, ref offset);
                Name = readString(data, ref offset);
                // A length-prefixed value is skipped without being stored.
                skipInt(data, ref offset);

                // The hint is a fixed 14-byte field with NUL bytes trimmed, not a length-prefixed
                // one.
                Hint = readString(data, ref offset, 14);
                VolumeType = (ComponentState)data[offset++];

                // Only the Active and Standby values of ComponentState are accepted as a volume
                // state; any other byte throws.
                switch (VolumeType)
                {
                    case ComponentState.Active:
                    case ComponentState.Standby:
                        break;

                    default:
                        throw new Exception("Unknown volume type");
                }

                // One byte after the state is skipped.
                offset++;

                // Unknown1 is a fixed 4-byte big-endian number, unlike the length-prefixed numbers
                // read with readInteger.
                Unknown1 = readInt(data, ref offset);

                Unknown2 = data[offset++];
                Unknown3 = readInteger(data, ref offset);
                Unknown4 = readLongInt(data, ref offset);

                // Eight bytes are skipped before the length-prefixed size, and four more after it.
                offset += 8;
                Size = readLongInteger(data, ref offset);

                offset += 4;
                Unknown5 = data[offset++];
                VolumeGuid = readGUID(data, ref offset);

                // Optional fields follow in a fixed order, each present only when its bit is set
                // in the record header's Flags: 0x8 comment, 0x20 alternate name, 0x80 second
                // size, 0x2 device; reading them out of this order would misplace the offset.
                if ((recflags & 0x8) != 0)
                    Comment = readString(data, ref offset);

                if ((recflags & 0x20) != 0)
                    AlternateName = readString(data, ref offset);

                if ((recflags & 0x80) != 0)
                {
                    Size2 = readLongInteger(data, ref offset);

                    // A second size that is present but zero rejects the whole record.
                    if (Size2 == 0)
                        throw new Exception("Unexpected Size2 for volume");
                }

                if ((recflags & 0x2) != 0)
                    Device = readString(data, ref offset);
            }
        }

        /// <summary>
        /// Parsed component record; ReadConfiguration fills Partitions later from the partition
        /// records that name this component.
        /// </summary>
        private class ComponentRecord
        {
            public uint Id;
            public uint VolumeId;
            public string Name, Path;
            public VolumeLayout Kind;
            public uint PartitionCount;
            public ulong Unknown;
            public ulong StripeSize;
            public uint ColumnCount;
            public ulong Size;
            public List<PartitionRecord> Partitions;

            public ComponentRecord(byte[] data, byte majorver, byte recflags)
            {
                // Only revision 3 component records are accepted.
                if (majorver != 3) throw new Exception("Unsupported VBLK component revision " + majorver);
                Partitions = new List<PartitionRecord>();

                int offset = 0;
                Id = readInteger(data, ref offset);
                Name = readString(data, ref offset);
                Path = readString(data, ref offset);

                Kind = (VolumeLayout)data[offset++];
                // Only the Spanned, Striped and Raid layouts are accepted.
                switch (Kind)
                {
                    case VolumeLayout.Spanned:
                    case VolumeLayout.Striped:
                    case VolumeLayout.Raid:
                        break;

                    default:
                        throw new Exception("Unknown component type");
                }

                offset += 4;

                // The partition count the record claims; ReadConfiguration checks it against the
                // partitions actually linked.
                PartitionCount = readInteger(data, ref offset);

                Unknown = readLongInt(data, ref offset);
                offset += 8;

                VolumeId = readInteger(data, ref offset);
                offset++;

                // Stripe size and column count exist only when Flags has bit 0x10; otherwise both
                // stay 0.
                if ((recflags & 0x10) != 0)
                {
                    StripeSize = readLongInteger(data, ref offset);
                    ColumnCount = readInteger(data, ref offset);
                }
            }
        }

        /// <summary>
        /// Parsed partition record that links a disk (DiskId) and a component (ComponentId); Offset
        /// is its place on the disk and ComponentOffset its place inside a spanned component.
        /// </summary>
        private class PartitionRecord
        {
            public uint Id;
            public string Name;
            public ulong Unknown;
            public ulong Offset;
            public ulong ComponentOffset;
            public ulong Size;
            public uint ComponentId;
            public uint DiskId;
            public uint Index;

            public PartitionRecord(byte[] data, byte majorver, byte recflags)
            {
                if (majorver != 3) throw new Exception("Unsupported VBLK partition revision " + majorver);

                int offset = 0;
                Id = readInteger(data, ref offset);
                Name = readString(data, ref offset);

                offset += 4;

                Unknown = readLongInt(data, ref offset);
                // Offset and ComponentOffset are fixed 8-byte big-endian values, while Size uses
                // the length-prefixed form.
                Offset = readLongInt(data, ref offset);
                ComponentOffset = readLongInt(data, ref offset);

                Size = readLongInteger(data, ref offset);
                ComponentId = readInteger(data, ref offset);
                DiskId = readInteger(data, ref offset);

                // Index is present only when Flags has bit 0x8; otherwise it stays 0, which
                // spanned components require.
                if ((recflags & 8) != 0)
                    Index = readInteger(data, ref offset);
            }
        }

        private class DiskRecord
        {
            public uint Id;
            public Guid DiskGuid;
            public string Name;
            public List<PartitionRecord> Partitions;

            public DiskRecord(byte[] data, byte majorver, byte recflags)
            {
                Partitions = new List<PartitionRecord>();

                int offset = 0;

                // Revision 3 stores the disk GUID as length-prefixed text parsed by Guid.Parse,
                // while revision 4 stores 16 raw bytes read by readGUID; any other revision
                // throws.
                switch (majorver)
                {
                    case 3:
                        Id = readInteger(data, ref offset);
                        Name = readString(data, ref offset);

                        string str = readString(data, ref offset);
                        DiskGuid = Guid.Parse(str);
                        break;

                    case 4:
                        Id = readInteger(data, ref offset);
                        Name = readString(data, ref offset);
                        DiskGuid = readGUID(data, ref offset);
                        break;

                    default:
                        throw new Exception("Unsupported VBLK disk revision " + majorver);
                }
            }
        }

        /// <summary>
        /// Finds the private header sector through the partition table and parses it. Returns null
        /// when no metadata partition is present, and throws when one is present but its header
        /// sector lacks the PRIVHEAD signature.
        /// </summary>
        public static DiskGroupReader ReadFromDisk(BlockDevice device, BlockDevice.PartitionTable table = null)
        {
            DiskGroupReader ret = new DiskGroupReader();
            BlockDevice.DeviceCapacity capacity = device.GetCapacity();
            ret.sectorSize = (uint)capacity.SectorSize;

            ulong headerSector = 0;
            ulong start = 0;
            ulong length = 0;

            // The caller may pass a table it has already read; otherwise the table is read from
            // the device.
            if (table == null) table = device.GetPartitionTable();

            // A GPT table is checked first, and an MBR table only when there is no GPT table.
            if (table.GptTable != null)
            {
                foreach (BlockDevice.GptPartition partition in table.GptTable.Partitions)
                {
                    if (partition.TypeGuid.Equals(LdmMetadataPartitionGuid))
                    {
                        // Byte offsets become sectors, and the header is the last sector of the
                        // metadata partition; a partition at byte 17408 and 1048576 bytes long,
                        // with 512-byte sectors, starts at sector 34, spans 2048 sectors and puts
                        // the header at sector 2081.
                        start = partition.StartOffset / ret.sectorSize;
                        length = partition.Length / ret.sectorSize;
                        headerSector = start + length - 1;
                        ret.partitionScheme = "GPT";
                        break;
                    }
                }
            }
            else if (table.MbrTable != null)
            {
                foreach (BlockDevice.MbrPartition partition in table.MbrTable.Partitions)
                {
                    if (partition.PartitionType == LdmPartitionType)
                    {
                        // For MBR the header is read from the fixed sector 6 once a matching
                        // partition type is seen; the loop does not stop, but every match sets the
                        // same values.
                        headerSector = 6;
                        ret.partitionScheme = "MBR";
                    }
                }
            }

            // Sector 0 doubles as "not found", since no matching partition leaves headerSector at
            // 0.
            if (headerSector == 0) return null;

            using (DiskReader reader = new DiskReader(device, ret.sectorSize))
            {
                if (!ret.ReadPrivateHeader(reader, headerSector)) throw new Exception("Invalid LDM metadata");
            }

            return ret;
        }

        /// <summary>
        /// Rebuilds a reader from an image written by ExportToFile, whose last sector is the
        /// private header. The sector size is unknown, so 512, 1024, 2048 and 4096 are tried in
        /// turn, and the first size whose last sector carries PRIVHEAD wins; null means none
        /// matched.
        /// </summary>
        public static DiskGroupReader OpenFromImage(FileStream image)
        {
            DiskGroupReader ret = new DiskGroupReader();

            for (int shift = 9; shift < 13; shift++)
            {
                ret.sectorSize = 1u << shift;
                // For a 1048576-byte image the header sector is 2047 at 512-byte sectors and 255
                // at 4096-byte sectors.
                ulong headerSector = (ulong)(image.Length / ret.sectorSize - 1);

                using (DiskReader reader = new DiskReader(image, ret.sectorSize))
                {
                    if (ret.ReadPrivateHeader(reader, headerSector))
                    {
                        // The image begins with the logical disk region, so its start is 0
                        // whatever the header says.
                        ret.logicalDiskStart = 0;
                        return ret;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Parses one sector as PrivateHeader and fills the header-derived fields and a new
        /// DiskGroup; when the signature is not PRIVHEAD it returns false before changing any
        /// field.
        /// </summary>
        private bool ReadPrivateHeader(DiskReader reader, ulong sector)
        {
            IntPtr buffer = reader.ReadSectors(sector, 1);
            PrivateHeader ph = Marshal.PtrToStructure<PrivateHeader>(buffer);
            if (new string(ph.Signature).Trim('\0') != "PRIVHEAD") return false;

            hostId = Guid.Parse(ph.DiskGuidText);
            configStart = XReverse64(ph.ConfigStart);
            configSize = XReverse64(ph.ConfigSize);
            logicalDiskStart = XReverse64(ph.LogicalStart);
            logicalDiskSize = XReverse64(ph.LogicalSize);
            // The timestamp is read as a Windows file time and converted to local time by
            // DateTime.FromFileTime.
            lastModified = DateTime.FromFileTime((long)XReverse64(ph.Timestamp));
            altConfigStart = XReverse64(ph.AltConfigStart);
            headerVersion = XReverse64((ulong)ph.Version);
            diskId = Guid.Parse(ph.DiskIdText);
            privateHeaderOffset = sector;

            group = new DiskGroup();
            group.Id = Guid.Parse(ph.GroupGuidText);
            group.Name = ph.GroupName;
            return true;
        }

        /// <summary>
        /// Marshals the TOCBLOCK, which starts two sectors into the logical disk region, and stores
        /// the offset from its config entry; returns false on a bad signature, a missing entry, a
        /// zero start or a start beyond the region.
        /// </summary>
        private bool ReadTocBlock(DiskReader reader)
        {
            // The read covers the rest of the region from that sector, though only the start of
            // the buffer is marshaled.
            IntPtr buffer = reader.ReadSectors(logicalDiskStart + 2, (uint)(logicalDiskSize - 2));
            TocBlock toc = Marshal.PtrToStructure<TocBlock>(buffer);
            if (new string(toc.Signature).Trim('\0') != "TOCBLOCK") return false;

            ulong offset = 0;
            foreach (TocEntry entry in toc.Entries)
            {
                string name = new string(entry.Name).Trim('\0');
                if (name == "config")
                {
                    offset = XReverse64(entry.Start);
                    // A config offset past the region's size is rejected.
                    if (offset > logicalDiskSize) return false;
                    break;
                }
            }

            // Zero means no entry named "config" was found among the marshaled entries.
            if (offset == 0) return false;

            tocSequence = toc.SequenceNumber;
            tocEntryCount = toc.EntryCount;
            configOffset = offset;
            return true;
        }

        /// <summary>
        /// Reads the VMDB sector at the config offset and returns it with its counts and VBLK
        /// layout fields byte-reversed, or null when the signature is not VMDB or the bounds check
        /// fails.
        /// </summary>
        private VmdbHeader ReadVmdb(DiskReader reader)
        {
            IntPtr buffer = reader.ReadSectors(logicalDiskStart + configOffset, 1);
            VmdbHeader loc = Marshal.PtrToStructure<VmdbHeader>(buffer);
            if (new string(loc.Signature).Trim('\0') != "VMDB") return null;

            loc.VblkStartOffset = XReverse32(loc.VblkStartOffset);
            loc.VblkRecordSize = XReverse32(loc.VblkRecordSize);
            loc.DiskCount = XReverse32(loc.DiskCount);
            loc.PartitionCount = XReverse32(loc.PartitionCount);
            loc.VolumeCount = XReverse32(loc.VolumeCount);
            loc.ComponentCount = XReverse32(loc.ComponentCount);

            if (loc.VblkStartOffset + loc.VblkStartOffset > logicalDiskSize) return null;
            return loc;
        }

        /// <summary>
        /// Compares two readers by header values only: host id, timestamp, alternate config start,
        /// header version, and config start and size. Two nulls count as equal and one null as
        /// different.
        /// </summary>
        public static bool AreSameDiskGroup(DiskGroupReader x, DiskGroupReader y)
        {
            if (x == null) return y == null;
            if (y == null) return false;

            return x.hostId.Equals(y.hostId)
                && x.lastModified == y.lastModified
                && x.altConfigStart == y.altConfigStart
                && x.headerVersion == y.headerVersion
                && x.configStart == y.configStart
                && x.configSize == y.configSize;
        }

        /// <summary>
        /// Needs ReadConfiguration to have run, because it compares the stored VMDB ConfigId with a
        /// fresh read from the device at the same config offset; any header difference, failed read
        /// or changed ConfigId returns false.
        /// </summary>
        public bool MatchesOnDisk(BlockDevice device, DiskGroupReader other)
        {
            if (vmdb == null) return false;
            if (!AreSameDiskGroup(this, other)) return false;

            using (DiskReader reader = new DiskReader(device, sectorSize))
            {
                VmdbHeader current = ReadVmdb(reader);
                if (current == null || vmdb.ConfigId != current.ConfigId) return false;
            }

            return true;
        }

        public bool IsSameDiskGroup(DiskGroupReader other)
        {
            return AreSameDiskGroup(this, other);
        }

        /// <summary>
        /// Writes the whole logical disk region sector by sector and then appends the private
        /// header sector, the layout OpenFromImage expects, with the header last and the region at
        /// 0.
        /// </summary>
        public void ExportToFile(BlockDevice device, string path)
        {
            using (DiskReader reader = new DiskReader(device, sectorSize))
            using (FileStream output = new FileStream(path, FileMode.Create))
            {
                byte[] sector = new byte[(int)sectorSize];
                // All region sectors come back in one read, and each pass of the loop copies one
                // sector-sized slice at i * sectorSize to the file.
                IntPtr data = reader.ReadSectors(logicalDiskStart, (uint)logicalDiskSize);
                for (ulong i = 0; i < logicalDiskSize; i++)
                {
                    Marshal.Copy(IntPtr.Add(data, (int)(i * sectorSize)), sector, 0, sector.Length);
                    output.Write(sector, 0, sector.Length);
                }

                data = reader.ReadSectors(privateHeaderOffset, 1);
                Marshal.Copy(data, sector, 0, sector.Length);
                output.Write(sector, 0, sector.Length);
            }
        }

        /// <summary>
        /// Needs sectorSize, logicalDiskStart, logicalDiskSize, diskId and group set by
        /// ReadFromDisk first; fills group from the device.
        /// </summary>
        public void LoadFromDisk(BlockDevice device)
        {
            using (DiskReader reader = new DiskReader(device, sectorSize))
            {
                ReadConfiguration(reader);
            }
        }

        /// <summary>
        /// Works like LoadFromDisk but over an image stream, so it follows OpenFromImage.
        /// </summary>
        public void LoadFromStream(FileStream stream)
        {
            using (DiskReader reader = new DiskReader(stream, sectorSize))
            {
                ReadConfiguration(reader);
            }
        }

        /// <summary>
        /// Scans fixed-size VBLK blocks starting firstOffset bytes after sector start, reading 128
        /// KiB chunks, and returns the records with a nonzero type in the order their first spans
        /// appear. Multi-block records are joined by record id. Scanning stops at the first block
        /// without the VBLK signature, or when a whole chunk adds no new record, and a block that
        /// would pass end throws.
        /// </summary>
        private static List<VblkRecord> ReadVblkRecords(DiskReader reader, ulong start, ulong end, uint firstOffset, uint recordSize)
        {
            List<VblkRecord> records = new List<VblkRecord>();
            Dictionary<uint, VblkRecord> spanned = new Dictionary<uint, VblkRecord>();

            // Byte size of the scan window; with 2048 sectors between start and end at 512 bytes,
            // blocks must end at or before byte 1048576.
            ulong limit = (end - start) * reader.GetSectorSize();
            int recordHeaderSize = Marshal.SizeOf<VblkRecordHeader>();
            int blockHeaderSize = Marshal.SizeOf<VblkHeader>();
            // Bytes of record payload per block after the block header.
            int payloadSize = (int)recordSize - blockHeaderSize;
            // found starts at -1 so the first pass always reads a chunk; it is then reset for each
            // chunk and counts the records added from that chunk.
            int found = -1;
            ulong remaining = 0;
            ulong position = firstOffset;
            // 131072 bytes per chunk, which is 256 sectors of 512 bytes or 32 of 4096.
            uint chunkSectors = 131072u / reader.GetSectorSize();
            IntPtr buffer = IntPtr.Zero;

            while (true)
            {
                // Each block must lie fully inside the window before it is read.
                if (position + recordSize > limit) throw new Exception("VBLK record overflow");

                if (buffer == IntPtr.Zero)
                {
                    if (found == 0) break;

                    found = 0;
                    // position is a byte offset from start, so the chunk read begins at the sector
                    // holding it and skips the bytes before position; position 600 with 512-byte
                    // sectors reads from sector start + 1 and skips 88 bytes.
                    buffer = reader.ReadSectors(start + position / reader.GetSectorSize(), chunkSectors);
                    uint skip = (uint)(position % reader.GetSectorSize());
                    remaining = chunkSectors * reader.GetSectorSize();
                    if (skip != 0)
                    {
                        buffer = IntPtr.Add(buffer, (int)skip);
                        remaining -= skip;
                    }
                }

                VblkHeader header = Marshal.PtrToStructure<VblkHeader>(buffer);
                if (new string(header.Signature).Trim('\0') != "VBLK") break;

                IntPtr payload = IntPtr.Add(buffer, blockHeaderSize);
                buffer = IntPtr.Add(buffer, (int)recordSize);
                position += recordSize;
                remaining -= recordSize;
                // When less than a full block remains in the chunk, the buffer is dropped so the
                // next pass reads a new chunk at position.
                if (remaining < recordSize) buffer = IntPtr.Zero;

                // The block header numbers are byte-reversed before use.
                int index = XReverse16(header.RecordIndex);
                int count = XReverse16(header.RecordCount);
                uint id = XReverse32(header.RecordId);

                // A span index above the span count rejects the block.
                if (count > 0 && index > count) throw new Exception("Invalid VBLK");

                VblkRecord record;
                // Records spread over more than one block are tracked in spanned by id; a later
                // span with a different count, or one past the count already seen, throws.
                if (count > 1)
                {
                    if (spanned.TryGetValue(id, out record))
                    {
                        if (record.SpanCount != count || record.SpansSeen == record.SpanCount)
                            throw new Exception("Invalid record span: " + id);
                    }
                    else
                    {
                        record = new VblkRecord();
                        record.SpanCount = count;
                        record.RecordId = id;
                        // The joined data leaves out the record header that opens the first span;
                        // with a 128-byte block and a 16-byte block header, payloadSize is 112,
                        // and a three-span record with an 8-byte record header gets 3 × 112 − 8 =
                        // 328 bytes.
                        record.Data = new byte[count * payloadSize - recordHeaderSize];
                        spanned.Add(record.RecordId, record);
                    }
                }
                else
                {
                    record = new VblkRecord();
                    record.Data = new byte[payloadSize - recordHeaderSize];
                }

                // Span 0 carries the record header; a second span 0 for the same id throws.
                if (index == 0)
                {
                    if (record.Header != null)
                        throw new Exception("Duplicate VBLK first span entry detected for " + id);

                    record.Header = Marshal.PtrToStructure<VblkRecordHeader>(payload);
                    // Records whose type nibble is 0 are neither kept nor counted; a kept record
                    // copies the bytes after its record header to the front of Data.
                    if ((record.Header.TypeAndRevision & 0xF) != 0)
                    {
                        records.Add(record);
                        Marshal.Copy(IntPtr.Add(payload, recordHeaderSize), record.Data, 0, payloadSize - recordHeaderSize);
                        found++;
                    }
                }
                else
                {
                    // Span n lands at n × payloadSize − recordHeaderSize because span 0 gave
                    // payloadSize − recordHeaderSize bytes; with 112 and 8, span 1 starts at 104
                    // and span 2 at 216.
                    Marshal.Copy(payload, record.Data, payloadSize * index - recordHeaderSize, payloadSize);
                }

                // Every span is counted, the first one included, so the span check can catch extra
                // spans.
                record.SpansSeen++;
            }

            return records;
        }

        /// <summary>
        /// Reads the TOCBLOCK, the VMDB and the VBLK records in that order, since each needs the
        /// offsets found before it. It then decodes the records, checks them against the VMDB
        /// counts, links them, and publishes Disk, Volume, Component and Partition objects into
        /// group. Any mismatch throws, and group may be partly filled by then.
        /// </summary>
        private void ReadConfiguration(DiskReader reader)
        {
            if (!ReadTocBlock(reader)) throw new Exception("Unable to read TOCBLOCK");
            if (configOffset == 0) throw new Exception("Unable to find vmdb location in TOCBLOCK");

            VmdbHeader loc = ReadVmdb(reader);
            if (loc == null) throw new Exception("Unable to read VMDB");
            vmdb = loc;

            // The VBLK scan runs from the config area to the end of the logical disk region, with
            // the first block VblkStartOffset bytes in.
            List<VblkRecord> raws = ReadVblkRecords(reader, logicalDiskStart + configOffset, logicalDiskStart + logicalDiskSize, loc.VblkStartOffset, loc.VblkRecordSize);

            Dictionary<uint, VolumeRecord> volumes = new Dictionary<uint, VolumeRecord>();
            Dictionary<uint, ComponentRecord> components = new Dictionary<uint, ComponentRecord>();
            Dictionary<uint, DiskRecord> disks = new Dictionary<uint, DiskRecord>();
            List<PartitionRecord> partitions = new List<PartitionRecord>();

            foreach (VblkRecord raw in raws)
            {
                // The low nibble is the record type and the high nibble is the revision passed to
                // the record constructors.
                byte minorver = (byte)(raw.Header.TypeAndRevision & 0xF);
                byte majorver = (byte)((raw.Header.TypeAndRevision >> 4) & 0xF);

                switch (minorver)
                {
                    case 0:
                        break; // Skip empty records

                    case 1:
                        VolumeRecord vol = new VolumeRecord(raw.Data, majorver, raw.Header.Flags);

                        if (volumes.ContainsKey(vol.Id))
                            throw new Exception(string.Format("Duplicate volume record found with ID {0}", vol.Id));

                        volumes.Add(vol.Id, vol);
                        break;

                    case 2:
                        ComponentRecord comp = new ComponentRecord(raw.Data, majorver, raw.Header.Flags);

                        if (components.ContainsKey(comp.Id))
                            throw new Exception(string.Format("Duplicate component record found with ID {0}", comp.Id));
                        components.Add(comp.Id, comp);
                        break;

                    // Partition records are kept in a list, so duplicate partition ids are not
                    // checked.
                    case 3:
                        PartitionRecord part = new PartitionRecord(raw.Data, majorver, raw.Header.Flags);
                        partitions.Add(part);
                        break;

                    case 4:
                        DiskRecord disk = new DiskRecord(raw.Data, majorver, raw.Header.Flags);

                        if (disks.ContainsKey(disk.Id))
                            throw new Exception(string.Format("Duplicate disk record found with ID {0}", disk.Id));
                        disks.Add(disk.Id, disk);
                        break;

                    // Type 5 records are read but not used.
                    case 5:
                        break;

                    default:
                        throw new Exception("Unrecognized LDM VBLK " + minorver);
                }
            }

            // Each record kind must match its count in the VMDB header exactly.
            if (volumes.Count != loc.VolumeCount)
                throw new Exception(string.Format("Expected to find {0} volume records, found {1}", loc.VolumeCount, volumes.Count));

            if (components.Count != loc.ComponentCount)
                throw new Exception(string.Format("Expected to find {0} component records, found {1}", loc.ComponentCount, components.Count));

            if (partitions.Count != loc.PartitionCount)
                throw new Exception(string.Format("Expected to find {0} partition records, found {1}", loc.PartitionCount, partitions.Count));

            if (disks.Count != loc.DiskCount)
                throw new Exception(string.Format("Expected to find {0} disk records, found {1}", loc.DiskCount, disks.Count));

            // Every partition must name an existing disk and an existing component, and the same
            // partition object goes into both lists.
            foreach (PartitionRecord partition in partitions)
            {
                DiskRecord disk;
                if (!disks.TryGetValue(partition.DiskId, out disk))
                    throw new Exception(string.Format("Partition {0} referenced unknown disk {1}", partition.Name, partition.DiskId));
                disk.Partitions.Add(partition);

                ComponentRecord component;
                if (!components.TryGetValue(partition.ComponentId, out component))
                    throw new Exception(string.Format("Partition {0} referenced unknown component {1}", partition.Name, partition.ComponentId));

                component.Partitions.Add(partition);
            }

            foreach (ComponentRecord component in components.Values)
            {
                VolumeRecord vol;
                if (!volumes.TryGetValue(component.VolumeId, out vol))
                    throw new Exception(string.Format("Component {0} referenced unknown volume {1}", component.Id, component.VolumeId));
                vol.Components.Add(component);

                // The component's claimed partition count must equal the partitions linked to it,
                // and so must its column count when it is set.
                if (component.PartitionCount != component.Partitions.Count)
                    throw new Exception(string.Format("Component {0} expected {1} partitions, found {2}", component.Id, component.PartitionCount, component.Partitions.Count));

                if (component.ColumnCount > 0 && component.ColumnCount != component.Partitions.Count)
                    throw new Exception(string.Format("Component {0} column count {1} doesn't match partition count {2}", component.Id, component.ColumnCount, component.Partitions.Count));

                switch (component.Kind)
                {
                    // In a spanned component, partitions sorted by ComponentOffset must follow one
                    // another without gaps and all have index 0; sizes 100 and 50 need offsets 0
                    // and 100, giving a component size of 150.
                    case VolumeLayout.Spanned:
                        component.Partitions.Sort(DiskGroupReader.partSort);

                        ulong o = 0;
                        foreach (PartitionRecord partition in component.Partitions)
                        {
                            if (partition.Index != 0 || partition.ComponentOffset != o) throw new Exception("Discontiguous partitions in component " + component.Id);
                            o += partition.Size;
                        }

                        component.Size = o;
                        break;

                    // In striped and raid components, partitions sorted by index must have indices
                    // 0, 1, 2 and so on, offset 0, and equal sizes that are multiples of
                    // StripeSize; three columns of 1000 with stripe 100 give 3000. StripeSize
                    // stays 0 unless the record had flag 0x10, and a zero stripe size makes the
                    // modulo throw DivideByZeroException.
                    case VolumeLayout.Striped:
                    case VolumeLayout.Raid:
                        component.Partitions.Sort(DiskGroupReader.colSort);

                        uint k = 0;
                        ulong size = 0;
                        foreach (PartitionRecord partition in component.Partitions)
                        {
                            if (partition.Index != k || partition.ComponentOffset != 0)
                                throw new Exception("Mismatched partition indices in component " + component.Id);

                            if (k == 0) size = partition.Size;

                            if (partition.Size != size || (size % component.StripeSize) != 0)
                                throw new Exception("Mismatched partition sizes in component " + component.Id);

                            k++;
                        }

                        component.Size = size * k;
                        break;
                }
            }

            // Disks are keyed by GUID, and Dictionary.Add throws if two disk records share one.
            foreach (DiskRecord disk in disks.Values)
            {
                Disk ds = new Disk();
                ds.Id = disk.DiskGuid;
                ds.Name = disk.Name;
                group.Disks.Add(ds.Id, ds);
            }

            // The disk this header was read from must be among the group's disks.
            if (!group.Disks.TryGetValue(diskId, out containingDisk))
                throw new Exception("Disk group does not contain record for containing disk");

            foreach (VolumeRecord volume in volumes.Values)
            {
                // Volumes are keyed by GUID, and a repeated GUID makes Add throw.
                Volume vol = new Volume();
                vol.Id = volume.VolumeGuid;
                vol.Size = volume.Size;
                vol.Device = volume.Device;
                group.Volumes.Add(vol.Id, vol);
                foreach (ComponentRecord comp in volume.Components)
                {
                    Component component = new Component();
                    component.Layout = comp.Kind;
                    component.Volume = vol;
                    component.Offset = 0;
                    component.StripeSize = comp.StripeSize;
                    component.Size = comp.Size;
                    foreach (PartitionRecord part in comp.Partitions)
                    {
                        DiskRecord disk;
                        Disk foundDisk;
                        // The partition's disk is looked up by record id and then by GUID, to get
                        // the shared Disk object that also receives the partition.
                        if (!disks.TryGetValue(part.DiskId, out disk) || !group.Disks.TryGetValue(disk.DiskGuid, out foundDisk))
                            throw new Exception("Unable to map partition back to disk");
                        Partition diskPart = new Partition();
                        diskPart.Size = part.Size;
                        diskPart.Offset = part.Offset;
                        diskPart.Disk = foundDisk;
                        diskPart.Component = component;
                        component.Partitions.Add(diskPart);
                        foundDisk.Partitions.Add(diskPart);
                    }
                    vol.Components.Add(component);
                }
            }

            // Each disk's partitions are ordered by their disk offset once all volumes are built.
            foreach (Disk disk in group.Disks.Values) disk.Partitions.Sort(DiskGroupReader.diskPartSort);
        }

        /// <summary>
        /// Orders by column index, for striped and raid components.
        /// </summary>
        private static int colSort(PartitionRecord x, PartitionRecord y)
        {
            return x.Index.CompareTo(y.Index);
        }

        /// <summary>
        /// Orders by offset inside the component, for spanned components.
        /// </summary>
        private static int partSort(PartitionRecord x, PartitionRecord y)
        {
            return x.ComponentOffset.CompareTo(y.ComponentOffset);
        }

        /// <summary>
        /// Orders public partitions by their offset on the disk.
        /// </summary>
        private static int diskPartSort(Partition x, Partition y)
        {
            return x.Offset.CompareTo(y.Offset);
        }

        // Utilities for reversing endianness of values
        private static ulong XReverse64(ulong value)
        {
            // Reverses the byte order; with BitConverter on a little-endian host, this turns a
            // stored big-endian value into its native value.
            return BitConverter.ToUInt64(BitConverter.GetBytes(value).Reverse().ToArray(), 0);
        }

        private static uint XReverse32(uint value)
        {
            return BitConverter.ToUInt32(BitConverter.GetBytes(value).Reverse().ToArray(), 0);
        }

        private static ushort XReverse16(ushort value)
        {
            return BitConverter.ToUInt16(BitConverter.GetBytes(value).Reverse().ToArray(), 0);
        }

        /// <summary>
        /// Reads a length-prefixed big-endian number of up to 4 bytes: the first byte gives n, and
        /// the next n bytes are right-aligned in a 4-byte buffer and then reversed for
        /// BitConverter. Bytes 02 01 00 give 256 and advance offset by 3; a length of 0 gives 0 and
        /// advances offset by 1.
        /// </summary>
        private static uint readInteger(byte[] in_data, ref int offset)
        {
            byte nLength = in_data[offset];
            byte[] data = new byte[4];

            if (nLength > data.Length) throw new Exception("Invalid integer size");

            Array.Copy(in_data, offset + 1, data, data.Length - nLength, nLength);
            offset += 1 + nLength;

            return BitConverter.ToUInt32(data.Reverse().ToArray());
        }

        /// <summary>
        /// Works like readInteger with up to 8 bytes and a 64-bit result; a length over 8 throws.
        /// </summary>
        private static ulong readLongInteger(byte[] in_data, ref int offset)
        {
            byte nLength = in_data[offset];
            byte[] data = new byte[8];

            if (nLength > data.Length) throw new Exception("Invalid integer size");

            Array.Copy(in_data, offset + 1, data, data.Length - nLength, nLength);
            offset += 1 + nLength;

            return BitConverter.ToUInt64(data.Reverse().ToArray());
        }

        /// <summary>
        /// Reads a fixed 4-byte big-endian number with no length prefix.
        /// </summary>
        private static uint readInt(byte[] data, ref int offset)
        {
            byte[] val = new byte[4];

            Array.Copy(data, offset, val, 0, val.Length);
            offset += val.Length;

            return BitConverter.ToUInt32(val.Reverse().ToArray());
        }

        /// <summary>
        /// Reads a fixed 8-byte big-endian number with no length prefix.
        /// </summary>
        private static ulong readLongInt(byte[] data, ref int offset)
        {
            byte[] val = new byte[8];

            Array.Copy(data, offset, val, 0, val.Length);
            offset += val.Length;

            return BitConverter.ToUInt64(val.Reverse().ToArray());
        }

        // Utilities for reading strings
        private static string readString(byte[] data, ref int offset)
        {
            // The first byte gives the byte length of the UTF-8 text that follows, and offset
            // moves past both; a prefix of 5 advances it by 6.
            byte nLength = data[offset];
            int offs = offset + 1;
            offset += nLength + 1;

            return Encoding.UTF8.GetString(data, offs, nLength);
        }

        private static string readString(byte[] data, ref int offset, int sz)
        {
            // Reads exactly sz bytes and trims NUL characters from both ends.
            string ret = Encoding.UTF8.GetString(data, offset, sz).Trim('\0');
            offset += sz;
            return ret;
        }

        /// <summary>
        /// Exchanges two bytes in place; readGUID uses it to reorder GUID bytes.
        /// </summary>
        private static void swap(byte[] list, int p0, int p1)
        {
            byte temp = list[p0];
            list[p0] = list[p1];
            list[p1] = temp;
        }

        // Utilities for reading a GUID
        private static Guid readGUID(byte[] data, ref int offset)
        {
            byte[] guidBits = new byte[16];
            Array.Copy(data, offset, guidBits, 0, 16);
            offset += 16;

            // Guid(byte[]) reads its first three fields little-endian, so reversing bytes 0–3, 4–5
            // and 6–7 makes a GUID stored in big-endian field order come out as written; the last
            // eight bytes are used as they are.
            swap(guidBits, 0, 3);
            swap(guidBits, 1, 2);
            swap(guidBits, 4, 5);
            swap(guidBits, 6, 7);

            return new Guid(guidBits);
        }

        // Reads input trailing size byte and skips them
        private static void skipInt(byte[] data, ref int offset)
        {
            byte dataLength = data[offset];

            // A length byte of 4 advances offset by 5.
            offset += dataLength + 1;
        }
    }

    /// <summary>
    /// Thin bindings to libcap for changing the capabilities of the running process.
    /// </summary>
    public static class Capabilities
    {
        const string LIBCAP = "libcap.so.2";

        [DllImport(LIBCAP, SetLastError = true)]
        public static extern int cap_free(IntPtr ptr);

        [DllImport(LIBCAP, SetLastError = true)]
        public static extern IntPtr cap_get_proc();

        [DllImport(LIBCAP, SetLastError = true)]
        public static extern int cap_set_proc(IntPtr ptr);

        [DllImport(LIBCAP, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr cap_from_text(string text);

        /// <summary>
        /// Parses a capability set from its text form with cap_from_text, applies it to the current
        /// process and frees it; either failure throws a NativeException built from the saved error
        /// code.
        /// </summary>
        public static void SetProcessCapabilities(string name)
        {
            IntPtr cap = cap_from_text(name);

            if (cap == IntPtr.Zero) throw new NativeException();
            if (cap_set_proc(cap) != 0)
            {
                // The exception is built before cap_free so it captures the error from
                // cap_set_proc and not one left by cap_free.
                NativeException ex = new NativeException();
                cap_free(cap);
                throw ex;
            }

            cap_free(cap);
        }
    }

    internal partial class NativeException : Exception
    {
        /// <summary>
        /// Error code the exception was built from.
        /// </summary>
        public int ErrorCode;

        [DllImport("libc.so.6", CharSet = CharSet.Ansi)]
        private static extern IntPtr strerror(int error);

        public NativeException(int errorCode) : base(GetErrorMessage(errorCode))
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Takes the error code saved by the last P/Invoke call marked SetLastError, as the libcap
        /// imports above are.
        /// </summary>
        public NativeException() : this(Marshal.GetLastWin32Error())
        {

        }
    }
}
