/*
 * Wraps one storage device named by a path. A prefix on the path picks one of three modes: SCSI
 * (the default), plain block, or multipath. Two native descriptors are opened lazily and kept in
 * fields. The block descriptor serves byte reads and writes through ReadAt and WriteAt. The
 * generic descriptor carries SCSI commands through ExecuteCommand and SendSgIo. Partition tables
 * are parsed from and written back to raw sectors, trying GPT at LBA 1 first and MBR second.
 * Device identity comes from sysfs attributes or INQUIRY commands. Persistent reservations go
 * through PERSISTENT RESERVE IN/OUT commands, or through the mpathpersist tool for multipath
 * devices. Dispose or the finalizer closes both descriptors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Storage2;

namespace Storage
{
	public partial class BlockDevice : IDisposable
	{
		/// <summary>
		/// Path with its mode prefix removed; BuildDevicePath, sysfs reads, name lookups and
		/// ParseDeviceAddress all start from it.
		/// </summary>
		private string devicePath;
		/// <summary>
		/// Both descriptors hold InvalidHandle while closed; only EnsureGenericHandle and
		/// EnsureBlockHandle open them, and ReleaseHandles closes them.
		/// </summary>
		private int genericFd;
		private int blockFd;
		/// <summary>
		/// Records the mode each open descriptor was opened with, so a write on a read-only
		/// descriptor can close and reopen it read-write.
		/// </summary>
		private bool blockWritable;
		private bool genericWritable;
		/// <summary>
		/// Set only by the constructor and never both true; a "block:" path leaves both false.
		/// </summary>
		private bool isScsiDevice;
		private bool isMultipath;
		/// <summary>
		/// Filled lazily by GetDmName; it stays null while reading the name fails, so each later
		/// call tries again.
		/// </summary>
		private string dmName;

		public const ulong UnitReservationId = 1;

		private const ulong GptSignature = 0x4546492050415254;
		private const int InquiryOpcode = 18;

		/// <summary>
		/// Reservation type codes passed as the type argument of ReserveKey, ReleaseKey and
		/// PreemptKey; PersistentReserveOut keeps only their low four bits in CDB byte 2.
		/// </summary>
		public const byte WriteExclusiveType = 0x01;
		public const byte ExclusiveAccessType = 0x03;
		public const byte WriteExclusiveRegistrantsType = 0x05;
		public const byte ExclusiveAccessRegistrantsType = 0x06;

		private const int SgIoRequest = 8837;

		private const int InvalidHandle = -1;
		/// <summary>
		/// Values stored in SgIoHeader.DxferDirection: ToDevice for reservation parameter lists,
		/// FromDevice for Inquiry and PersistentReserveIn.
		/// </summary>
		private const int SgDxferToDevice = -2;
		private const int SgDxferFromDevice = -3;
		private const int SgDxferToFromDevice = -4;

		private const int PersistentReserveInOpcode = 0x5E;
		private const int PersistentReserveOutOpcode = 0x5F;

		/// <summary>
		/// ReadRegisteredKeys and ReadReservation pass these same values, 0 and 1, as literals.
		/// </summary>
		private const int ReadKeysAction = 0;
		private const int ReadReservationAction = 1;

		/// <summary>
		/// PersistentReserveOut masks these to five bits in CDB byte 1; RunMpathPersist maps six of
		/// them to command-line options and throws for PreemptAbortAction.
		/// </summary>
		private const int RegisterAction = 0;
		private const int ReserveAction = 1;
		private const int ReleaseAction = 2;
		private const int ClearAction = 3;
		private const int PreemptAction = 4;
		private const int PreemptAbortAction = 5;
		private const int RegisterIgnoreExistingAction = 6;

		public string GetDevicePath()
		{
			return devicePath;
		}

		public string GetDeviceName()
		{
			// Returns null when devicePath contains no '/', because GetLastPathComponent does.
			return GetLastPathComponent(devicePath);
		}

		public SafeFileHandle GetEmptyFileHandle()
		{
			// The handle does not own its zero pointer, so disposing it never closes anything.
			return new SafeFileHandle(IntPtr.Zero, false);
		}

		public BlockDevice(string devicePath)
		{
			// For example, "dmmp:X" becomes "X" with isMultipath set, and "block:X" becomes "X"
			// with neither flag set. Any other path is kept whole and treated as SCSI.
			if (devicePath.StartsWith("block:")) {
				devicePath = devicePath.Substring(6);
			} else if (devicePath.StartsWith("dmmp:")) {
				devicePath = devicePath.Substring(5);
				isMultipath = true;
			} else {
				isScsiDevice = true;
			}
			this.devicePath = devicePath;
			// Nothing is opened here; the first operation that needs a descriptor opens it.
			this.genericFd = InvalidHandle;
			this.blockFd = InvalidHandle;
		}

		~BlockDevice()
		{
			ReleaseHandles(false);
		}

		public void Dispose()
		{
			ReleaseHandles(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void ReleaseHandles(bool disposing)
		{
			// Each descriptor is reset to InvalidHandle after closing, so a second call, such as
			// the finalizer running after Dispose, closes nothing twice.
			if (this.genericFd != InvalidHandle) {
				LibcNative.CloseFile(this.genericFd);
				this.genericFd = InvalidHandle;
			}

			if (this.blockFd != InvalidHandle) {
				// A writable block descriptor is synced through CloseHandle before it is closed,
				// so buffered writes reach the device first.
				if (blockWritable) CloseHandle();
				LibcNative.CloseFile(this.blockFd);
				this.blockFd = InvalidHandle;
			}
		}

		private int OpenDevice(string suffix = "", bool readWrite = false)
		{
			string path = BuildDevicePath(suffix);
			// Opens with flag value 2 when readWrite is set, otherwise 0. A failure throws, so
			// callers never store InvalidHandle from here.
			int fd = LibcNative.OpenFile(path, readWrite ? 2 : 0);
			if (fd == InvalidHandle) throw new NativeException();
			return fd;
		}

		private void EnsureGenericHandle(bool readWrite = true)
		{
			// For a non-SCSI device the generic descriptor is devicePath itself and is always
			// opened read-only, whatever the caller asked for.
			if (!isScsiDevice) readWrite = false;

			// Reopens only to upgrade from read-only to read-write; an already writable descriptor
			// is kept even when read-only is requested.
			if (readWrite && !genericWritable && genericFd != InvalidHandle) {
				LibcNative.CloseFile(genericFd);
				genericFd = InvalidHandle;
			}

			if (genericFd == InvalidHandle) {
				var suffix = isScsiDevice ? "/generic" : "";
				genericFd = OpenDevice(suffix, readWrite);
				genericWritable = readWrite;
			}
		}

		private void EnsureBlockHandle(bool readWrite)
		{
			// Uses the same upgrade rule as EnsureGenericHandle, so reads after a write keep using
			// the writable descriptor.
			if (readWrite && !blockWritable && blockFd != InvalidHandle) {
				LibcNative.CloseFile(blockFd);
				blockFd = InvalidHandle;
			}

			if (blockFd == InvalidHandle) {
				var suffix = "";
				if (isScsiDevice) {
					// For SCSI the block node is found under devicePath/block; with no such
					// subdirectory it throws NativeException(15) and nothing is opened.
					string blockName = FindBlockSubdirectory();
					if (string.IsNullOrEmpty(blockName)) throw new NativeException(15);
					suffix = "/block/" + blockName;
				}
				blockFd = OpenDevice(suffix, readWrite);
				blockWritable = readWrite;
			}
		}

		public void SetBlockExclusiveFlag(bool exclusive)
		{
			// Does nothing when no block descriptor is open, so it must follow an operation that
			// opened one.
			if (blockFd != InvalidHandle) {
				int flags = LibcNative.FileControl(blockFd, 3, 0);
				int direct = RuntimeInformation.ProcessArchitecture is Architecture.Arm64 or Architecture.Arm ? 0x10000 : 0x4000;
				// Clears or sets only the bit held in direct and writes the flags back only when
				// they change. Example on a non-Arm process: flags 0x0002 with exclusive set
				// becomes 0x4002 and is written; with exclusive cleared it stays 0x0002 and no
				// write happens.
				int newFlags = flags & ~direct | (exclusive ? direct : 0);
				if (newFlags != flags) LibcNative.FileControl(blockFd, 4, newFlags);
			}
		}

		public string FindBlockSubdirectory()
		{
			// Non-SCSI devices use the last component of their own path as the block name.
			if (!isScsiDevice) return GetLastPathComponent(devicePath);

			if (System.IO.Directory.Exists(devicePath + "/block")) {
				// Returns the first subdirectory the enumeration yields, or null when the
				// directory is missing or empty.
				foreach (string directory in System.IO.Directory.EnumerateDirectories(devicePath + "/block")) return GetLastPathComponent(directory);
			}
			return null;
		}

		private byte[] ReadSysfsAttribute(string name)
		{
			int fd = InvalidHandle;
			GCHandle handle = default(GCHandle);
			try {
				fd = LibcNative.OpenFile(devicePath + "/" + name, 0);
				if (fd == InvalidHandle) throw new NativeException();

				byte[] buffer = new byte[4096];
				handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
				// Reads at most 4096 bytes in one read call; content beyond that is not read.
				int bytesRead = LibcNative.ReadFile(fd, handle.AddrOfPinnedObject(), new IntPtr(buffer.Length));
				if (bytesRead < 0) throw new NativeException();

				// A short read is trimmed to the bytes actually returned; for example, 37 bytes
				// give a 37-byte array, and 0 bytes give an empty array rather than null.
				if (bytesRead < 4096) {
					byte[] trimmed = new byte[bytesRead];
					Array.Copy(buffer, trimmed, bytesRead);
					buffer = trimmed;
				}

				return buffer;
			} catch (Exception) {
				// Ignore, VPD pages are optional and not essential
			} finally {
				if (fd != InvalidHandle) LibcNative.CloseFile(fd);
				if (handle.IsAllocated) handle.Free();
			}
			return null;
		}

		public class DeviceCapacity
		{
			public int SectorSize;
			public ulong SizeInBytes;
		}

		public DeviceCapacity GetCapacity()
		{
			DeviceCapacity capacity = new DeviceCapacity();
			// Read-only access suffices; a descriptor already open for writing is reused.
			EnsureBlockHandle(false);

			nint value = IntPtr.Zero;

			// The same value variable receives both ioctl results. Size comes back in bytes and
			// sector size in bytes per sector.
			LibcNative.IoControlHandle(blockFd, LibcNative.BlockSizeRequest, ref value);
			capacity.SizeInBytes = (ulong)value.ToInt64();
			LibcNative.IoControlHandle(blockFd, LibcNative.BlockSectorOffset, ref value);
			capacity.SectorSize = (int)value.ToInt64();

			return capacity;
		}

		private static int ComparePartitions(PartitionExtent x, PartitionExtent y)
		{
			// Orders partitions by StartOffset only; equal offsets compare equal.
			return x.StartOffset.CompareTo(y.StartOffset);
		}

		private MbrTable ReadMbrTable(int sectorSize)
		{
			// Always reads the first 512 bytes from offset 0, while start and length are still
			// scaled by sectorSize.
			byte[] sector = new byte[512];
			ReadBytes(0, sector);

			int signature = ReadUInt16Le(sector, 510);
			// Bytes 0x55 and 0xAA at offsets 510 and 511 read little-endian as 0xAA55; any other
			// value means there is no MBR and null is returned.
			if (signature != 0xAA55) return null;

			MbrTable table = new MbrTable();
			table.DiskSignature = ReadUInt32Le(sector, 440);
			table.Partitions = new List<MbrPartition>();

			for (int i = 0; i < 4; i++) {
				// Entry i starts at 446 + 16*i, for example 478 for i = 2. The type is at +4, the
				// start sector at +8, the sector count at +12, and the boot flag is bit 7 of byte
				// +0.
				int entry = 446 + (16 * i);
				byte type = sector[entry + 4];
				// Type 0 marks an empty slot, so Index keeps the slot number 0–3 and gaps can
				// appear.
				if (type != 0) {
					MbrPartition partition = new MbrPartition();
					partition.Index = i;
					partition.PartitionType = type;
					// The widening happens before the multiply, so start 2048 with sectorSize 512
					// gives 1048576 without overflow.
					partition.StartOffset = (ulong)ReadUInt32Le(sector, entry + 8) * (uint)sectorSize;
					partition.Length = (ulong)ReadUInt32Le(sector, entry + 12) * (uint)sectorSize;
					partition.IsBootable = (sector[entry] & 0x80) != 0;
					table.Partitions.Add(partition);
				}
			}

			return table;
		}

		private static void WriteChs(uint lba, LibcNative.IoctlHeader geometry, byte[] buffer, int offset)
		{
			// Kind times Priority gives sectors per cylinder. Example with Kind 255 and Priority
			// 63: 16065. For lba 2048 that gives cylinder 0, head 2048/63 = 32, sector 2048%63+1 =
			// 33.
			uint sectorsPerCylinder = (uint)geometry.Kind * (uint)geometry.Priority;
			uint cylinder = lba / sectorsPerCylinder;
			// Cylinders above 1023 do not fit the three-byte form and are clamped, so large disks
			// store 1023 here.
			if (cylinder > 1023) cylinder = 1023;
			lba %= sectorsPerCylinder;

			uint head = lba / geometry.Priority;
			uint sector = (lba % geometry.Priority) + 1;

			buffer[offset] = (byte)(head & 0xFF);
			// Cylinder bits 8–9 go into the top two bits of the sector byte. For cylinder 1023
			// (0x3FF), (1023>>2)&0xC0 = 0xC0, and the third byte is 0xFF.
			buffer[offset+1] = (byte)((sector & 0x3F) | ((cylinder >> 2) & 0xC0));
			buffer[offset+2] = (byte)(cylinder & 0xFF);
		}

		private void WriteMbrTable(MbrTable table, int sectorSize, LibcNative.IoctlHeader geometry)
		{
			byte[] sector = new byte[512];
			// Reads the existing sector first so boot code and the disk bytes outside the table
			// and signature survive the rewrite.
			ReadBytes(0, sector);
			WriteUInt32Le(sector, 440, table.DiskSignature);

			bool[] used = new bool[4];
			foreach (var partition in table.Partitions) {
				// The check runs while only the in-memory copy has changed, so an invalid index
				// leaves the disk untouched.
				if (partition.Index < 0 || partition.Index >= 4) {
					throw new ArgumentException("Invalid partition number");
				}

				int entry = 446 + (16 * partition.Index);
				// Offsets are divided with truncation; for example, 1048576 bytes at 512 per
				// sector gives sector 2048.
				uint startSector = (uint)(partition.StartOffset / (uint)sectorSize);
				uint sectorCount = (uint)(partition.Length / (uint)sectorSize);

				sector[entry] = (byte)(partition.IsBootable ? 0x80 : 0x00);
				WriteChs(startSector, geometry, sector, entry+1);
				sector[entry+4] = partition.PartitionType;
				// The end CHS address is that of the partition's last sector, start + count - 1.
				WriteChs(startSector + sectorCount - 1, geometry, sector, entry+5);
				WriteUInt32Le(sector, entry+8, startSector);
				WriteUInt32Le(sector, entry+12, sectorCount);

				// A later partition with the same Index overwrites an earlier one's slot.
				used[partition.Index] = true;
			}

			// clear any partition entries that weren't set
			for (int i = 0; i < used.Length; i++) {
				if (!used[i]) {
					int entry = 446 + (16 * i);
					// Only the boot flag, type, start and count are cleared; the CHS bytes of
					// unused slots keep their old contents.
					sector[entry] = 0x00;
					sector[entry+4] = 0x00;
					WriteUInt32Le(sector, entry+8, 0);
					WriteUInt32Le(sector, entry+12, 0);
				}
			}

			// Writing 0x55AA big-endian puts 0x55 at 510 and 0xAA at 511, which ReadMbrTable's
			// little-endian read sees as 0xAA55.
			WriteUInt16Be(sector, 510, 0x55AA);
			WriteBytes(0, sector);
		}

		public class PartitionTable
		{
			/// <summary>
			/// GetPartitionTable fills at most one of these; SetPartitionTable uses GptTable when
			/// both are set.
			/// </summary>
			public GptTable GptTable;
			public MbrTable MbrTable;
		}

		private GptPartition ParseGptEntry(byte[] buffer, int offset, int sectorSize)
		{
			byte[] guidBytes = new byte[16];
			Array.Copy(buffer, offset, guidBytes, 0, 16);
			Guid typeGuid = new Guid(guidBytes);
			// An empty type GUID marks an unused slot; null tells ReadGptTable to skip it while
			// still counting the slot.
			if (typeGuid.Equals(Guid.Empty)) return null;

			GptPartition partition = new GptPartition();
			partition.TypeGuid = typeGuid;
			Array.Copy(buffer, offset + 16, guidBytes, 0, 16);
			partition.PartitionGuid = new Guid(guidBytes);
			ulong firstLba = ReadUInt64Le(buffer, offset + 32);
			partition.StartOffset = firstLba * (uint)sectorSize;
			// The stored last LBA is inclusive. Example: first 2048, last 4095, 512-byte sectors
			// gives (1 + 4095 - 2048) * 512 = 1048576 bytes.
			partition.Length = (1 + ReadUInt64Le(buffer, offset + 40) - firstLba) * (uint)sectorSize;
			partition.Attributes = ReadUInt64Le(buffer, offset + 48);
			// 72 bytes hold 36 UTF-16 code units; trailing zero characters stay in the returned
			// string.
			partition.Name = Encoding.Unicode.GetString(buffer, offset + 56, 72);
			return partition;
		}

		private GptTable ReadGptTable(int sectorSize, ulong lba)
		{
			byte[] headerSector = new byte[sectorSize];
			ReadBytes((uint)sectorSize * lba, headerSector);

			GptHeader header = GptHeader.ParseHeader(headerSector);
			// Besides the checks in ParseHeader, the header must name the LBA it was read from.
			if (header == null || header.CurrentLba != lba) return null;

			byte[] entries = new byte[(int)header.EntrySectors * sectorSize];
			ReadBytes((uint)sectorSize * header.EntriesStartLba, entries);
			// The CRC covers every byte of the whole entry sectors that were read.
			if (header.EntriesCrc != Utils.Crc32(entries, 0, entries.Length)) return null;

			GptTable table = new GptTable();
			// Byte values for the table. Example: FirstUsableLba 34, LastUsableLba 1000, 512-byte
			// sectors gives offset 17408 and length 967 * 512 = 495104.
			table.FirstUsableOffset = header.FirstUsableLba * (uint)sectorSize;
			table.UsableLength = (header.LastUsableLba - header.FirstUsableLba + 1) * (uint)sectorSize;
			table.EntriesEndOffset = (header.EntriesStartLba + header.EntrySectors) * (uint)sectorSize;
			byte[] guidBytes = new byte[16];
			Array.Copy(headerSector, 56, guidBytes, 0, 16);
			table.DiskGuid = new Guid(guidBytes);
			table.Partitions = new List<GptPartition>();

			uint sectorOffset = 0;
			int entryIndex = 0;
			for (int i = 0; i < (int)header.EntrySectors; i++) {
				int count = (int)header.EntriesPerSector;
				// The last sector may hold fewer live entries. Example: 130 entries with 4 per
				// sector gives 33 sectors, and the 33rd reads only 2.
				if (entryIndex + count > (int)header.EntryCount) count = (int)(header.EntryCount - entryIndex);

				int entryOffset = 0;
				for (int j = 0; j < count; j++) {
					GptPartition partition = ParseGptEntry(entries, (int)(sectorOffset + entryOffset), sectorSize);
					entryOffset += (int)header.EntrySize;

					if (partition != null) {
						// Index is the zero-based slot number across the whole array, so empty
						// slots leave gaps in the numbering.
						partition.Index = entryIndex + j;
						table.Partitions.Add(partition);
					}
				}

				sectorOffset += (uint)sectorSize;
				entryIndex += count;
			}

			return table;
		}

		private void WriteGptEntry(byte[] buffer, int offset, GptPartition partition, int sectorSize)
		{
			Array.Copy(partition.TypeGuid.ToByteArray(), 0, buffer, offset, 16);
			Array.Copy(partition.PartitionGuid.ToByteArray(), 0, buffer, offset+16, 16);

			ulong firstLba = partition.StartOffset / (uint)sectorSize;
			// Rounds the length up to whole sectors before finding the inclusive last LBA.
			// Example: start 1048576, length 1048577, 512-byte sectors gives first 2048 and last
			// 2048 + 2049 - 1 = 4096.
			ulong lastLba = (firstLba + (partition.Length + ((uint)sectorSize - 1)) / (uint)sectorSize) - 1;

			WriteUInt64Le(firstLba, buffer, offset+32);
			WriteUInt64Le(lastLba, buffer, offset+40);
			WriteUInt64Le(partition.Attributes, buffer, offset+48);

			byte[] nameBytes;
			if (!string.IsNullOrEmpty(partition.Name)) {
				nameBytes = Encoding.Unicode.GetBytes(partition.Name);
			} else {
				nameBytes = new byte[0];
			}

			int nameLength = nameBytes.Length;
			// Names longer than 72 bytes are cut to 36 UTF-16 code units; shorter names are
			// zero-padded to the full field.
			if (nameLength > 72) nameLength = 72;

			Array.Copy(nameBytes, 0, buffer, offset + 56, nameLength);
			if (nameLength < 72) Array.Clear(buffer, offset + 56 + nameLength, 72 - nameLength);
		}

		private void WriteGptTable(GptTable table, ulong lba, int sectorSize)
		{
			int pageSize = Environment.SystemPageSize;
			GCHandle headerHandle = default(GCHandle);
			GCHandle backupHandle = default(GCHandle);
			GCHandle entriesHandle = default(GCHandle);

			try {
				// Each buffer gets a full spare page so a page-aligned window of the needed size
				// fits inside it. Example: page 4096 and an address ending in 0x100 give
				// misalignment 256 and offset 3840. All device transfers use these aligned
				// windows.
				byte[] headerBuffer = new byte[sectorSize + pageSize];
				headerHandle = GCHandle.Alloc(headerBuffer, GCHandleType.Pinned);
				long address = headerHandle.AddrOfPinnedObject().ToInt64();
				int misalignment = (int)(address % pageSize);
				int headerOffset = misalignment > 0 ? pageSize - misalignment : 0;
				ReadAt((uint)sectorSize * lba, sectorSize, IntPtr.Add(headerHandle.AddrOfPinnedObject(), headerOffset));

				// ParseHeaderAt zeroes the stored CRC bytes in headerBuffer; WriteHeader later
				// refills them.
				GptHeader header = GptHeader.ParseHeaderAt(headerBuffer, headerOffset, sectorSize);
				if (header == null || header.CurrentLba != lba) {
					throw new Exception("Mismatch in primary GPT header, not rewriting");
				}

				// A backup is handled only when the header points at some other nonzero LBA.
				bool hasBackup = header.BackupLba != 0 && header.BackupLba != lba;
				byte[] backupBuffer = null;
				int backupOffset = 0;
				GptHeader backup = null;
				if (hasBackup) {
					backupBuffer = new byte[sectorSize + pageSize];
					backupHandle = GCHandle.Alloc(backupBuffer, GCHandleType.Pinned);
					address = backupHandle.AddrOfPinnedObject().ToInt64();
					misalignment = (int)(address % pageSize);
					backupOffset = misalignment > 0 ? pageSize - misalignment : 0;
					ReadAt((uint)sectorSize * header.BackupLba, sectorSize, IntPtr.Add(backupHandle.AddrOfPinnedObject(), backupOffset));

					backup = GptHeader.ParseHeaderAt(backupBuffer, backupOffset, sectorSize);
					// The backup must point back at the primary and agree on usable range, entry
					// count and entries CRC; any mismatch throws before anything is written.
					if (backup == null ||
						backup.CurrentLba != header.BackupLba || backup.BackupLba != lba ||
						backup.FirstUsableLba != header.FirstUsableLba || backup.LastUsableLba != header.LastUsableLba ||
						backup.EntryCount != header.EntryCount || backup.EntriesCrc != header.EntriesCrc) {
						throw new Exception("Mismatch in backup GPT header, not rewriting");
					}
				}

				int entriesLength = (int)header.EntrySectors * sectorSize;

				byte[] entriesBuffer = new byte[entriesLength + pageSize];
				entriesHandle = GCHandle.Alloc(entriesBuffer, GCHandleType.Pinned);
				address = entriesHandle.AddrOfPinnedObject().ToInt64();
				misalignment = (int)(address % pageSize);
				int entriesOffset = misalignment > 0 ? pageSize - misalignment : 0;
				ReadAt((uint)sectorSize * header.EntriesStartLba, entriesLength, IntPtr.Add(entriesHandle.AddrOfPinnedObject(), entriesOffset));

				// Every check, including this one, finishes before the first write, so a failed
				// check leaves both tables untouched.
				if (header.EntriesCrc != Utils.Crc32(entriesBuffer, entriesOffset, entriesLength)) {
					throw new Exception("Mismatch in existing partition table CRC, not rewriting");
				}

				bool[] written = new bool[header.EntryCount];
				foreach (var partition in table.Partitions) {
					// Every index is checked while only memory has changed; one bad index aborts
					// the whole rewrite.
					if (partition.Index < 0 || partition.Index >= (int)header.EntryCount) {
						throw new Exception(string.Format("Partition #{0} exceeds the size of the GPT, not rewriting", partition.Index));
					}

					// Example: Index 5 with 4 entries per sector and 128-byte entries lands in
					// sector 1, slot 1, at byte 1*sectorSize + 128 of the window.
					int sector = partition.Index / (int)header.EntriesPerSector;
					int slot = partition.Index % (int)header.EntriesPerSector;
					WriteGptEntry(entriesBuffer, entriesOffset + (sector * sectorSize) + (slot * (int)header.EntrySize), partition, sectorSize);

					written[partition.Index] = true;
				}

				// Each slot not named by a partition is zeroed, so partitions left out of
				// table.Partitions are removed from disk.
				for (int i = 0; i < written.Length; i++) {
					if (!written[i]) {
						int sector = i / (int)header.EntriesPerSector;
						int slot = i % (int)header.EntriesPerSector;
						Array.Clear(entriesBuffer, entriesOffset + (sector * sectorSize) + (slot * (int)header.EntrySize), (int)header.EntrySize);
					}
				}

				// Order of writes: the primary entries first, then the CRC computed over the bytes
				// just written, then the primary header, then the backup copies.
				WriteAt(header.EntriesStartLba * (uint)sectorSize, entriesLength, IntPtr.Add(entriesHandle.AddrOfPinnedObject(), entriesOffset));
				header.EntriesCrc = Utils.Crc32(entriesBuffer, entriesOffset, entriesLength);

				// Only the entry array and EntriesCrc change; every other header field is written
				// back as it was read from disk.
				header.WriteHeader(headerBuffer, headerOffset);

				WriteAt(lba * (uint)sectorSize, sectorSize, IntPtr.Add(headerHandle.AddrOfPinnedObject(), headerOffset));

				if (hasBackup) {
					// The backup receives the same entry bytes at its own EntriesStartLba, then
					// its header with the shared CRC.
					WriteAt(backup.EntriesStartLba * (uint)sectorSize, entriesLength, IntPtr.Add(entriesHandle.AddrOfPinnedObject(), entriesOffset));
					backup.EntriesCrc = header.EntriesCrc;

					backup.WriteHeader(backupBuffer, backupOffset);
					WriteAt(backup.CurrentLba * (uint)sectorSize, sectorSize, IntPtr.Add(backupHandle.AddrOfPinnedObject(), backupOffset));
				}
			} finally {
				// The finally block unpins every buffer that was pinned, whether the rewrite
				// finished or threw part-way.
				if (entriesHandle.IsAllocated) entriesHandle.Free();
				if (backupHandle.IsAllocated) backupHandle.Free();
				if (headerHandle.IsAllocated) headerHandle.Free();
			}
		}

		public PartitionTable GetPartitionTable()
		{
			PartitionTable table = new PartitionTable();
			DeviceCapacity capacity = GetCapacity();
			// GetCapacity also opens the block descriptor that the table reads use.
			table.GptTable = ReadGptTable(capacity.SectorSize, 1);
			if (table.GptTable != null) return table;

			// MBR is tried only when no valid GPT is found; both tables can come back null.
			table.MbrTable = ReadMbrTable(capacity.SectorSize);
			return table;
		}

		public void SetPartitionTable(PartitionTable table)
		{
			DeviceCapacity capacity = GetCapacity();
			if (table.GptTable != null) {
				WriteGptTable(table.GptTable, 1, capacity.SectorSize);
				// Syncs the block descriptor after the rewrite; the descriptor stays open.
				CloseHandle();
			} else if (table.MbrTable != null) {
				LibcNative.IoctlHeader geometry;
				try {
					// GetGeometry uses blockFd, which GetCapacity above has already opened.
					geometry = GetGeometry();
				} catch {
					// If the partition table is empty USB drives, reading the
					// geometry fails but we can make a good guess at the geometry
					geometry = new LibcNative.IoctlHeader();
					// Fallback geometry: Kind 255 and Priority 63, the values WriteChs multiplies
					// into 16065 sectors per cylinder.
					geometry.Reserved = 1024;
					geometry.Kind = 255;
					geometry.Priority = 63;
				}
				WriteMbrTable(table.MbrTable, capacity.SectorSize, geometry);
				CloseHandle();
			} else {
				// A table with neither GPT nor MBR set is rejected before anything is written.
				throw new NotSupportedException();
			}
		}

		public void RereadPartitions()
		{
			EnsureBlockHandle(false);
			// Flushes buffers before asking for a rescan, so the kernel rereads the table from the
			// device rather than from its cache.
			LibcNative.IoControl(blockFd, LibcNative.BlockFlushBuffers, IntPtr.Zero);
			LibcNative.IoControl(blockFd, LibcNative.BlockRescanPartitions, IntPtr.Zero);
		}

		public void FlushAndRereadPartitions()
		{
			// Multipath devices go through RereadMultipathPartitions instead of the block ioctls.
			if (isMultipath) {
				RereadMultipathPartitions();
				return;
			}

			EnsureBlockHandle(false);
			LibcNative.IoControl(blockFd, LibcNative.BlockFlushBuffers, IntPtr.Zero);
			LibcNative.IoControl(blockFd, LibcNative.BlockRescanPartitions, IntPtr.Zero);
		}

		public void ReadAt(ulong offset, int length, nint buffer)
		{
			EnsureBlockHandle(false);
			int bytesRead = LibcNative.ReadAt(blockFd, buffer, new IntPtr(length), new IntPtr((long)offset));
			// A short read throws NativeException(5); the caller's buffer may already be partly
			// filled.
			if (bytesRead < length) throw new NativeException(5);
		}

		private void ReadBytes(ulong offset, byte[] buffer)
		{
			// The buffer stays pinned only for the duration of ReadAt and is always unpinned, even
			// when ReadAt throws.
			GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			try {
				ReadAt(offset, buffer.Length, handle.AddrOfPinnedObject());
			} finally {
				handle.Free();
			}
		}

		public void WriteAt(ulong offset, int length, nint buffer)
		{
			// Writes always get a writable descriptor, reopening a read-only one first.
			EnsureBlockHandle(true);
			int bytesWritten = LibcNative.WriteAt(blockFd, buffer, new IntPtr(length), new IntPtr((long)offset));
			if (bytesWritten < length) throw new NativeException(5);
		}

		private void WriteBytes(ulong offset, byte[] buffer, int start, int length)
		{
			// Rejects ranges that run past the buffer before pinning; start also shifts the device
			// offset by the same amount.
			if (start + length > buffer.Length) throw new IndexOutOfRangeException();
			GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			try {
				WriteAt(offset + (uint)start, length, handle.AddrOfPinnedObject());
			} finally {
				handle.Free();
			}
		}

		private void WriteBytes(ulong offset, byte[] buffer)
		{
			WriteBytes(offset, buffer, 0, buffer.Length);
		}

		public static Tuple<ulong, ulong> GetDeviceExtent(string path)
		{
			LibcNative.StatFsBuffer stats = new LibcNative.StatFsBuffer();
			if (LibcNative.GetFsStats(path, stats) < 0) {
				throw new NativeException();
			}
			// Sizes come from statfs on the path. Example: 1000 total blocks of 4096 bytes gives
			// 4096000.
			return new Tuple<ulong, ulong>(
				(stats.TotalBlocks.ToUInt64() * stats.BlockSize.ToUInt32()),
				(stats.FreeBlocks.ToUInt64() * stats.BlockSize.ToUInt32()));
		}

		public void CloseHandle()
		{
			// Only syncs the block descriptor when one is open; it stays open until ReleaseHandles
			// closes it.
			if (blockFd != InvalidHandle) LibcNative.SyncFile(blockFd);
		}

		private int Inquiry(int page, byte[] buffer)
		{
			var header = new SgIoHeader();
			header.DxferDirection = SgDxferFromDevice;

			ushort length = (ushort)buffer.Length;
			// Six-byte INQUIRY command. Bit 0 of byte 1 is set only for a nonzero page. Bytes 3–4
			// hold the buffer length big-endian, e.g. 252 gives 0x00, 0xFC.
			byte[] cdb = new byte[] {
				InquiryOpcode, (byte)(page != 0 ? 1 : 0), (byte)page, (byte)(length >> 8 & 0xFF), (byte)(length & 0xFF), 0 };

			// Uses genericFd, which callers open through EnsureGenericHandle before calling this.
			ExecuteCommand(genericFd, header, cdb, buffer);

			// Returns DxferLength as it stands after the command; SendSgIo set it to buffer.Length
			// beforehand.
			return (int)header.DxferLength;
		}

		public enum IdentifierType
		{
			VendorSpecific = 0,
			T10VendorId = 1,
			Eui64 = 2,
			Naa = 3,
			RelativeTargetPort = 4,
			TargetPortGroup = 5,
			LogicalUnitGroup = 6,
			Md5LogicalUnit = 7,
			ScsiNameString = 8,
		}

		public enum IdentifierAssociation
		{
			LogicalUnit = 0,
			TargetPort = 1,
			Target = 2,
		}

		public enum CodeSet
		{
			Reserved = 0,
			Binary = 1,
			Ascii = 2,
			Utf8 = 3,
		}

		public class DeviceDescriptor
		{
			public IdentifierDescriptor[] Identifiers;
			public InquiryData Inquiry;
		}

		public class IdentifierDescriptor
		{
			public CodeSet CodeSet;
			public IdentifierType IdentifierType;
			public IdentifierAssociation Association;
			public byte[] IdentifierBytes;
		}

		public DeviceDescriptor GetDeviceDescriptor()
		{
			var descriptor = new DeviceDescriptor();
			descriptor.Inquiry = GetInquiryData();

			var identifiers = new List<IdentifierDescriptor>();

			byte[] page = null;

			if (isScsiDevice)
			{
				// SCSI devices read the identification page from sysfs; other devices send INQUIRY
				// for page 0x83 on the generic descriptor.
				page = ReadSysfsAttribute("vpd_pg83");
			}
			else
			{
				EnsureGenericHandle(false);

				int bufferSize = 252;
				while (true) {
					page = null;

					byte[] buffer = new byte[bufferSize];
					try {
						Inquiry(0x83, buffer);
						page = buffer;
					} catch (Exception ex) when (ex is ScsiException || ex is NativeException) {
						// A failed command leaves page null, so the identifier list comes back
						// empty.
						break;
					}

					int pageLength = (page[2] << 8) | page[3];
					// Retries with a larger buffer when the device reports more data than fitted.
					// Example: page length 300 in a 252-byte buffer retries with 304 bytes, and
					// the next reply fits.
					if (pageLength + 4 > page.Length) {
						bufferSize = pageLength + 4;
						continue;
					} else {
						break;
					}
				}
			}

			if (page != null && page.Length >= 4) {
				int pageLength = (page[2] << 8) | page[3];
				int offset = 4;
				int end = pageLength + offset;
				// Clamped to the bytes actually held, so a sysfs page shorter than its declared
				// length is parsed only as far as it goes.
				if (end > page.Length) end = page.Length;

				while (true) {
					if (offset + 4 > end) {
						break;
					}

					var identifier = new IdentifierDescriptor();
					// Each descriptor has a four-byte header: code set in the low nibble of byte
					// 0, type in the low nibble of byte 1, association in bits 4–5 of byte 1, and
					// length in byte 3.
					identifier.CodeSet = (CodeSet)(page[offset] & 0xF);
					identifier.IdentifierType = (IdentifierType)(page[offset + 1] & 0xF);
					identifier.Association = (IdentifierAssociation)((page[offset + 1] >> 4) & 0x3);
					int length = page[offset+3];
					// A descriptor whose body runs past the end stops parsing; descriptors already
					// read are kept. Example: end 16 with a body of 8 at offset 4 ends at 16, and
					// the next header would not fit.
					if (offset + 4 + length > end) {
						break;
					}

					identifier.IdentifierBytes = new byte[length];
					Array.Copy(page, offset + 4, identifier.IdentifierBytes, 0, length);
					identifiers.Add(identifier);

					offset += 4 + length;
				}
			}

			descriptor.Identifiers = identifiers.ToArray();
			return descriptor;
		}

		public class DeviceAddress
		{
			public byte HbaId;
			public byte Channel;
			public byte Target;
			public byte Lun;
		}

		public string GetDisplayName()
		{
			// Multipath devices show their device-mapper name when it can be read; otherwise, and
			// for all other devices, the block name.
			if (isMultipath) {
				var name = GetDmName();
				if (name != null) return name;
			}
			return FindBlockSubdirectory();
		}

		public string TryGetBlockPath()
		{
			string suffix = "";
			try {
				if (isScsiDevice) {
					string blockName = FindBlockSubdirectory();
					// A SCSI device without a block subdirectory falls back to the path built from
					// an empty suffix.
					if (!string.IsNullOrEmpty(blockName)) suffix = "/block/" + blockName;
				}

				return BuildDevicePath(suffix);
			} catch {
				// ignore
			}

			return null;
		}

		private static string GetLastPathComponent(string path)
		{
			int index = path.LastIndexOf('/');
			// Returns the text after the last '/', or null when there is none: "a/b" gives "b",
			// "b" gives null.
			if (index >= 0) return path.Substring(index + 1);
			return null;
		}

		public DeviceAddress ParseDeviceAddress()
		{
			string name = GetLastPathComponent(this.devicePath);
			if (!string.IsNullOrEmpty(name)) {
				byte hbaId, channel, target, lun;
				string[] parts = name.Split(':');
				// Needs at least four colon-separated parts, each parsing as 0–255; extra parts
				// are ignored. Example: "2:0:1:3" gives HbaId 2, Channel 0, Target 1, Lun 3.
				if (parts.Length >= 4 && byte.TryParse(parts[0], out hbaId) && byte.TryParse(parts[1], out channel) && byte.TryParse(parts[2], out target) && byte.TryParse(parts[3], out lun)) {
					return new DeviceAddress { HbaId = hbaId, Channel = channel, Target = target, Lun = lun };
				}
			}
			// Any name that does not match throws NativeException(19).
			throw new NativeException(19);
		}

		public class InquiryData
		{
			public string VendorId;
			public string ProductId;
			public string Revision;
			public string SerialNumber;
		}

		public InquiryData GetInquiryData()
		{
			InquiryData inquiry = new InquiryData();

			byte[] data = null;

			if (isScsiDevice)
			{
				// SCSI devices read the standard inquiry data from sysfs; other devices send
				// INQUIRY page 0 with a 128-byte buffer.
				data = ReadSysfsAttribute("inquiry");
			}
			else
			{
				EnsureGenericHandle(false);

				byte[] buffer = new byte[128];
				try {
					Inquiry(0x00, buffer);
					data = buffer;
				} catch (Exception ex) when (ex is ScsiException || ex is NativeException) {
					// ignore
				}
			}

			if (data != null) {
				// Fixed fields: vendor in bytes 8–15, product in bytes 16–31, revision in bytes
				// 32–35, each trimmed. When the data could not be read, the fields stay null.
				inquiry.VendorId = Encoding.UTF8.GetString(data, 8, 8).Trim();
				inquiry.ProductId = Encoding.UTF8.GetString(data, 16, 16).Trim();
				inquiry.Revision = Encoding.UTF8.GetString(data, 32, 4).Trim();
			}

			if (isScsiDevice)
			{
				data = ReadSysfsAttribute("vpd_pg80");
			}
			else
			{
				data = null;

				EnsureGenericHandle(false);
				byte[] buffer = new byte[128];
				try {
					Inquiry(0x80, buffer);
					data = buffer;
				} catch (Exception ex) when (ex is ScsiException || ex is NativeException) {
					// ignore
				}
			}

			if (data != null) {
				// The serial page stores its length in byte 3 and the text from byte 4; for
				// example, length 10 decodes bytes 4–13.
				inquiry.SerialNumber = Encoding.UTF8.GetString(data, 4, data[3]).Trim();
			}

			return inquiry;
		}

		private int GetSectorSizeOf(nint device)
		{
			int fd = InvalidHandle;
			try {
				// Maps the device handle to a node path, opens that node read-only and asks it for
				// the sector size.
				string node = UdevNative.DevnodeOf(device);

				if (!string.IsNullOrEmpty(node)) {
					fd = LibcNative.OpenFile(node, 0);
					if (fd >= 0) {
						nint sectorSize = IntPtr.Zero;
						LibcNative.IoControlHandle(fd, LibcNative.BlockSectorOffset, ref sectorSize);
						return sectorSize.ToInt32();
					}
				}
			} finally {
				// The temporary descriptor is closed whether the query returned or threw.
				if (fd >= 0) LibcNative.CloseFile(fd);
			}

			// 512 is returned when no node is found or opening it fails.
			return 512;
		}

		private LibcNative.IoctlHeader GetGeometry()
		{
			LibcNative.IoctlHeader geometry = new LibcNative.IoctlHeader();
			GCHandle handle = GCHandle.Alloc(geometry, GCHandleType.Pinned);
			try {
				// Uses blockFd without opening it, so a prior call must have opened the block
				// descriptor. A nonzero ioctl result throws.
				if (LibcNative.IoControl(blockFd, LibcNative.BlockControlCode, handle.AddrOfPinnedObject()) != 0) throw new NativeException();
				return geometry;
			} finally {
				handle.Free();
			}
		}

		public void MountFilesystem(string mountPoint)
		{
			var output = new OutputCollector();

			string mountPath = "/bin/mount";
			// Falls back to /usr/bin/mount whenever /bin/mount is missing, without checking that
			// the fallback exists.
			if (!System.IO.File.Exists(mountPath)) mountPath = "/usr/bin/mount";

			var arguments = new List<string>();
			arguments.Add(BuildDevicePath(""));
			arguments.Add(mountPoint);

			output.OutputLines = new List<string>();
			// The same handler collects standard output and standard error, so the error message
			// joins lines from both streams.
			var handler = new OutputHandler(output.AppendOutput);
			int exitCode = Utils.RunProcess(mountPath, Utils.JoinArguments(arguments), -1, handler, handler, null, null);
			if (exitCode != 0) {
				throw new Exception(
					string.Format("Failed to mount filesystem: {0}", string.Join(" ", output.OutputLines)));
			}
		}

		public static string[] GetPartitionNames(string device)
		{
			var number = GetDeviceNumber(device);

			List<string> names = new List<string>();
			// Collects the mount point of every mount entry whose device number matches; the
			// result is empty when nothing is mounted.
			foreach (var entry in MountInfoReader.ReadEntriesByDevice(number)) {
				names.Add(entry.MountPoint);
			}
			return names.ToArray();
		}

		public static string GetFirstPartitionName(string device)
		{
			var number = GetDeviceNumber(device);

			foreach (var entry in MountInfoReader.ReadEntriesByDevice(number)) {
				// Returns the filesystem type of the first matching mount entry, or null when
				// there is none.
				string fsType = entry.FsType;
				return fsType;
			}
			return null;
		}

		public class ReservationHolder
		{
			public string HolderName;
			public ulong RegisteredKey;
			public ulong ScopeValue;
		}

		public class HolderSet
		{
			public ReservationHolder[] Holders;
			public Guid ResourceId;
			public bool IsLocked;
		}

		private void PersistentReserveIn(int action, byte[] buffer)
		{
			var header = new SgIoHeader();
			header.DxferDirection = SgDxferFromDevice;

			ushort length = (ushort)buffer.Length;
			// Ten-byte PERSISTENT RESERVE IN command: the action in the low five bits of byte 1
			// and the allocation length big-endian in bytes 7–8. Example: 4096 gives 0x10, 0x00.
			byte[] cdb = new byte[] {
				PersistentReserveInOpcode, (byte)(action & 0x1f), 0, 0, 0, 0, 0,
				(byte)(length >> 8 & 0xFF), (byte)(length & 0xFF), 0
			};

			// genericFd must already be open; the public readers call EnsureGenericHandle(false)
			// first.
			ExecuteCommand(genericFd, header, cdb, buffer);
		}

		private static string ReadDmName(string path)
		{
			string name = System.IO.File.ReadAllText(path + "/dm/name");
			// Strips only newlines, carriage returns and spaces from both ends of the name file's
			// content.
			return name.Trim(new char[]{'\n', '\r', ' '});
		}

		public class ReservationState
		{
			public uint Generation;
			public ulong[] RegisteredKeys;
			public ulong ReservationKey;
			public byte ReservationType;
			public byte ReservationScope;
		}

		/// <summary>
		/// Sequential layout with this exact field order and these types is what IoControlBuffer
		/// receives, so fields must not be reordered, retyped or added.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class SgIoHeader
		{
			/// <summary>
			/// Each new header starts with InterfaceId 83 and all other fields zero.
			/// </summary>
			public int InterfaceId = 83;
			public int DxferDirection;
			public byte CdbLength;
			public byte SenseLength;
			public ushort IovCount;
			public uint DxferLength;
			public nint DataPointer;
			public nint CdbPointer;
			public nint SensePointer;
			public uint Timeout;
			public int Flags;
			public int PackId;
			public nint Info;
			public byte Status;
			public byte MaskedStatus;
			public byte MessageStatus;
			public byte HostStatus;
			public ushort DriverStatus;
			public ushort ResidualCount;
			public int Duration;
			public uint ResidualLength;
			public uint SequenceValue;
		}

		private string GetDmName()
		{
			if (dmName == null) {
				try {
					// An exception while reading leaves dmName null, so the next call tries again.
					dmName = ReadDmName(devicePath);
				} catch {
				}
			}
			return dmName;
		}

		private void RunMpathPersist(int action, ulong key, ulong serviceKey, int type, bool persist)
		{
			var errors = new ErrorCollector();
			errors.ErrorText = new StringBuilder();

			var handler = new OutputHandler(errors.AppendErrorLine);

			string option;
			string description;

			switch (action) {
				case RegisterAction:
					option = "-G";
					description = "REGISTER";
					break;
				case RegisterIgnoreExistingAction:
					option = "-I";
					description = "REGISTER AND IGNORE EXISTING";
					break;
				case ReleaseAction:
					option = "-L";
					description = "REPLACE";
					break;
				case PreemptAction:
					option = "-P";
					description = "PREEMPT";
					break;
				case ClearAction:
					option = "-C";
					description = "CLEAR";
					break;
				case ReserveAction:
					option = "-R";
					description = "RESERVE";
					break;
				default:
					throw new ArgumentException("ricmd");
			}

			string path = BuildDevicePath("");
			// Key and service key appear only when nonzero, in uppercase hex. Example:
			// RegisterAction, type 0, key 0, service key 0x1234 gives "-G -o -T 0 -S 1234 <path>".
			string arguments = string.Format("{0} -o -T {1}{2}{3} {4}",
						 option, type, key != 0 ? (string.Format(" -K {0:X}", key)) : "",
						 serviceKey != 0 ? (string.Format(" -S {0:X}", serviceKey)) : "", path);
			int exitCode = Utils.RunProcess("/sbin/mpathpersist", arguments, 15000, handler, handler, null, null);
			if (exitCode != 0) {
				// A nonzero exit is raised as a ScsiException carrying the collected
				// standard-error text.
				throw new ScsiException(string.Format("Error executing mpathpersist for {0}: {1}", description, errors.ErrorText.ToString()),
							24, 0, 0, 0);
			}
		}

		private void PersistentReserveOut(int action, ulong key, ulong serviceKey, int type, bool persist)
		{
			// Multipath devices are handled by the external tool; no command is sent on a
			// descriptor.
			if (isMultipath) {
				RunMpathPersist(action, key, serviceKey, type, persist);
				return;
			}

			var header = new SgIoHeader();
			header.DxferDirection = SgDxferToDevice;

			// Reservation parameter list of 24 bytes: reservation key big-endian at 0, service
			// action key at 8, and bit 0 of byte 20 set when persist is requested.
			ushort length = 24;
			byte[] cdb = new byte[]
			{
				PersistentReserveOutOpcode, (byte)(action & 0x1f), (byte)(0 | (type & 0xF)), 0, 0, 0, 0,
				(byte)(length >> 8 & 0xFF), (byte)(length & 0xFF), 0
			};

			byte[] parameters = new byte[24];
			WriteUInt64Be(key, parameters, 0);
			WriteUInt64Be(serviceKey, parameters, 8);

			if (persist) parameters[20] = 0x01;

			// Opens the generic descriptor writable before sending; for non-SCSI devices
			// EnsureGenericHandle keeps it read-only.
			EnsureGenericHandle(true);
			ExecuteCommand(genericFd, header, cdb, parameters);
		}

		private sealed class OutputCollector
		{
			public List<string> OutputLines;

			internal void AppendOutput(string line)
			{
				OutputLines.Add(line);
			}
		}

		private sealed class ErrorCollector
		{
			public StringBuilder ErrorText;

			internal void AppendErrorLine(string line)
			{
				ErrorText.AppendLine(line);
			}
		}

		private static ushort ReadUInt16Le(byte[] buffer, int offset)
		{
			// Little-endian 16-bit read: bytes 0x55, 0xAA give 0xAA55.
			ushort value = (ushort)((buffer[offset+1] << 8) | (buffer[offset+0]));
			return value;
		}

		private static void WriteUInt16Be(byte[] buffer, int offset, ushort value)
		{
			buffer[offset]   = (byte)(value >> 8);
			buffer[offset+1] = (byte)(value);
		}

		private static uint ReadUInt32Le(byte[] buffer, int offset)
		{
			// Little-endian 32-bit read; the shifts run on int before the cast, and the cast keeps
			// all 32 bits.
			uint value = (uint)((buffer[offset+3] << 24) | (buffer[offset+2] << 16) | (buffer[offset+1] << 8) | (buffer[offset+0]));
			return value;
		}

		private static void WriteUInt32Le(byte[] buffer, int offset, uint value)
		{
			buffer[offset]   = (byte)(value);
			buffer[offset+1] = (byte)(value >> 8);
			buffer[offset+2] = (byte)(value >> 16);
			buffer[offset+3] = (byte)(value >> 24);
		}

		private static uint ReadUInt32Be(byte[] buffer, int offset)
		{
			// Big-endian counterpart, used for reservation generation and length fields.
			uint value = (uint)((buffer[offset+0] << 24) | (buffer[offset+1] << 16) | (buffer[offset+2] << 8) | (buffer[offset+3]));
			return value;
		}

		private static void WriteUInt32Be(byte[] buffer, int offset, uint value)
		{
			buffer[offset]   = (byte)(value >> 24);
			buffer[offset+1] = (byte)(value >> 16);
			buffer[offset+2] = (byte)(value >> 8);
			buffer[offset+3] = (byte)(value);
		}

		private static ulong ReadUInt64Le(byte[] buffer, int offset)
		{
			// Each byte is widened to ulong before shifting, so the high bytes do not overflow the
			// way int shifts would.
			ulong value = ((ulong)buffer[offset+7] << 56) | ((ulong)buffer[offset+6] << 48) | ((ulong)buffer[offset+5] << 40) | ((ulong)buffer[offset+4] << 32) | ((ulong)buffer[offset+3] << 24) | ((ulong)buffer[offset+2] << 16) | ((ulong)buffer[offset+1] << 8) | ((ulong)buffer[offset+0]);
			return value;
		}

		private static ulong ReadUInt64Be(byte[] buffer, int offset)
		{
			ulong value = ((ulong)buffer[offset+0] << 56) | ((ulong)buffer[offset+1] << 48) | ((ulong)buffer[offset+2] << 40) | ((ulong)buffer[offset+3] << 32) | ((ulong)buffer[offset+4] << 24) | ((ulong)buffer[offset+5] << 16) | ((ulong)buffer[offset+6] << 8) | ((ulong)buffer[offset+7]);
			return value;
		}

		private static void WriteUInt64Le(ulong value, byte[] buffer, int offset)
		{
			buffer[offset]   = (byte)(value);
			buffer[offset+1] = (byte)(value >> 8);
			buffer[offset+2] = (byte)(value >> 16);
			buffer[offset+3] = (byte)(value >> 24);
			buffer[offset+4] = (byte)(value >> 32);
			buffer[offset+5] = (byte)(value >> 40);
			buffer[offset+6] = (byte)(value >> 48);
			buffer[offset+7] = (byte)(value >> 56);
		}

		private static void WriteUInt64Be(ulong value, byte[] buffer, int offset)
		{
			buffer[offset]   = (byte)(value >> 56);
			buffer[offset+1] = (byte)(value >> 48);
			buffer[offset+2] = (byte)(value >> 40);
			buffer[offset+3] = (byte)(value >> 32);
			buffer[offset+4] = (byte)(value >> 24);
			buffer[offset+5] = (byte)(value >> 16);
			buffer[offset+6] = (byte)(value >> 8);
			buffer[offset+7] = (byte)(value);
		}

		private ulong[] ReadRegisteredKeys(out uint generation)
		{
			byte[] buffer = new byte[4096];
			PersistentReserveIn(0, buffer);
			generation = ReadUInt32Be(buffer, 0);
			int length = (int)ReadUInt32Be(buffer, 4);
			// The reply holds the generation in bytes 0–3, the key-list byte length in bytes 4–7,
			// then 8-byte keys. Example: length 16 gives two keys read at offsets 8 and 16.
			ulong[] keys = new ulong[length/8];
			int offset = 8;
			for (int i = 0; i < keys.Length; i++) {
				keys[i] = ReadUInt64Be(buffer, offset);
				offset += 8;
			}
			return keys;
		}

		public ReservationState ReadConsistentReservation()
		{
			EnsureGenericHandle(false);
			int attempts = 0;
			for (;;) {
				ReservationState state = ReadReservation();
				uint keysGeneration;
				// The keys and the reservation are read by separate commands; equal generations
				// show no change happened between the two reads.
				state.RegisteredKeys = ReadRegisteredKeys(out keysGeneration);
				if (keysGeneration == state.Generation) {
					return state;
				} else if (attempts++ > 10) {
					throw new Exception(string.Format(
						"Unable to read consistent reservation state from {0}, reserve_gen={1}, keys_gen={2}",
						devicePath, state.Generation, keysGeneration));
				}
				System.Threading.Thread.Sleep(500);
			}
		}

		public ulong[] ReadKeys()
		{
			EnsureGenericHandle(false);
			uint generation;
			return ReadRegisteredKeys(out generation);
		}

		public ReservationState ReadReservation()
		{
			EnsureGenericHandle(false);
			ReservationState state = new ReservationState();
			byte[] buffer = new byte[256];
			PersistentReserveIn(1, buffer);

			state.Generation = ReadUInt32Be(buffer, 0);
			int length = (int)ReadUInt32Be(buffer, 4);

			// Fewer than 16 bytes means no reservation is held, and key, type and scope stay zero.
			// Otherwise the key is at byte 8, and byte 21 holds the type in its low nibble and the
			// scope in its high nibble.
			if (length >= 16) {
				state.ReservationKey = ReadUInt64Be(buffer, 8);
				state.ReservationType = (byte)((buffer[21]) & 0xF);
				state.ReservationScope = (byte)((buffer[21] >> 4) & 0xF);
			}

			return state;
		}

		public void RegisterKey(ulong key, bool unregistered = false, bool persist = false)
		{
			if (unregistered) {
				// With unregistered set, a plain register is sent with reservation key 0 and the
				// new key as the service key. Otherwise register-and-ignore-existing is sent with
				// the key in both places.
				PersistentReserveOut(RegisterAction, 0, key, 0, persist);
			} else {
				PersistentReserveOut(RegisterIgnoreExistingAction, key, key, 0, persist);
			}
		}

		public void ChangeKey(ulong oldKey, ulong newKey)
		{
			// Replaces a registration by sending the old key as the reservation key and the new
			// key as the service key.
			PersistentReserveOut(RegisterAction, oldKey, newKey, 0, false);
		}

		public void UnregisterKey(ulong key)
		{
			// A zero service key unregisters; with key 0, register-and-ignore-existing is used
			// instead of a plain register.
			PersistentReserveOut((key == 0 ? RegisterIgnoreExistingAction : RegisterAction), key, 0, 0, false);
		}

		public void ReserveKey(ulong key, int type)
		{
			PersistentReserveOut(ReserveAction, key, 0, type, false);
		}

		public void ReleaseKey(ulong key, int type)
		{
			PersistentReserveOut(ReleaseAction, key, 0, type, false);
		}

		public void PreemptKey(ulong key, ulong victimKey, int type)
		{
			PersistentReserveOut(PreemptAction, key, victimKey, type, false);
		}

		public void ClearKeys(ulong key)
		{
			PersistentReserveOut(ClearAction, key, 0, 0, false);
		}

		private static int SendSgIo(int fd, SgIoHeader header, byte[] cdb, byte[] data, byte[] sense)
		{
			GCHandle cdbHandle = default(GCHandle);
			GCHandle dataHandle = default(GCHandle);
			GCHandle senseHandle = default(GCHandle);

			try {
				// Pins each non-empty array and stores its address in the header; null or empty
				// arrays leave that pointer field as it was.
				if (cdb != null && cdb.Length > 0) {
					cdbHandle = GCHandle.Alloc(cdb, GCHandleType.Pinned);
					header.CdbPointer = cdbHandle.AddrOfPinnedObject();
					// The CDB and sense lengths are single bytes, so larger arrays are reported as
					// 255.
					header.CdbLength = (byte)(cdb.Length > 0xFF ? 0xFF : cdb.Length);
				}

				if (data != null && data.Length > 0) {
					dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
					header.DataPointer = dataHandle.AddrOfPinnedObject();
					header.DxferLength = (uint)data.Length;
				}

				if (sense != null && sense.Length > 0) {
					senseHandle = GCHandle.Alloc(sense, GCHandleType.Pinned);
					header.SensePointer = senseHandle.AddrOfPinnedObject();
					header.SenseLength = (byte)(sense.Length > 0xFF ? 0xFF : sense.Length);
				}

				// The pinned addresses stay valid only until the finally block unpins them after
				// this call returns.
				return LibcNative.IoControlBuffer(fd, SgIoRequest, header);
			} finally {
				if (cdbHandle.IsAllocated) cdbHandle.Free();
				if (dataHandle.IsAllocated) dataHandle.Free();
				if (senseHandle.IsAllocated) senseHandle.Free();
			}
		}

		private static void ExecuteCommand(int fd, SgIoHeader header, byte[] cdb, byte[] data)
		{
			// A 64-byte sense buffer is reused across retries; each SendSgIo call stores the
			// pointers in the same header again.
			byte[] sense = new byte[0x40];
			int retries = 3;

			for (;;) {
				int result = SendSgIo(fd, header, cdb, data, sense);
				if (result < 0) throw new NativeException();

				if (header.Status == 0) {
					return;
				}

				// Sense bytes are decoded only when Status is 2 and HostStatus exceeds 14. Any
				// other nonzero status throws with zero sense fields.
				if (header.Status == 2 && header.HostStatus > 14) {
					byte senseKey = (byte)(sense[2] & 0xF);
					byte additionalCode = sense[12];
					byte additionalQualifier = sense[13];

					// Sense key 6 with additional code 0x29 or 0x2A is retried after 10 ms. The
					// predecrement from 3 allows two retries, so at most three sends happen before
					// the exception.
					if (senseKey == 6 && (additionalCode == 0x29 || additionalCode == 0x2A) && --retries > 0) {
						System.Threading.Thread.Sleep(10);
						continue;
					}

					throw new ScsiException(header.Status, senseKey, additionalCode, additionalQualifier);
				} else {
					throw new ScsiException(header.Status, 0, 0, 0);
				}
			}
		}

		public class PartitionExtent
		{
			public ulong StartOffset;
			public ulong Length;
			public int Index;
		}

		public class MbrPartition : PartitionExtent
		{
			public byte PartitionType;
			public bool IsBootable;
			public bool IsExtended;
			public int Sequence;
		}

		public class MbrTable
		{
			public uint DiskSignature;
			public List<MbrPartition> Partitions;

			public void RemovePartition(MbrPartition partition)
			{
				// Removes the partition and closes its gap in the numbering. Example: indices 0,
				// 1, 2 with 1 removed leave 0, 1. WriteMbrTable uses Index as the slot, so later
				// entries move down a slot.
				if (Partitions.Remove(partition)) {
					foreach (var other in Partitions) {
						if (other.Index > partition.Index) other.Index--;
					}
				}
			}

			public void SortPartitions()
			{
				// List.Sort is not stable, so partitions with equal StartOffset may swap places.
				Partitions.Sort(ComparePartitions);
			}
		}

		public class GptTable
		{
			public Guid DiskGuid;
			public ulong FirstUsableOffset;
			public ulong UsableLength;
			public ulong EntriesEndOffset;
			public int LayoutFlags;
			public List<GptPartition> Partitions;

			public void InsertPartition(GptPartition partition)
			{
				int position = -1;
				for (int i = 0; i < Partitions.Count; i++) {
					var existing = Partitions[i];
					// The insert position is the first partition starting after the new one; with
					// none found, the new partition is appended.
					if (existing.StartOffset > partition.StartOffset) {
						position = i;
						break;
					}
				}

				if (position == -1) {
					// An appended partition gets the largest existing index plus one, or 1 in an
					// empty table.
					partition.Index = Partitions.Count > 0 ? Partitions.Max(p => p.Index) + 1 : 1;
					Partitions.Add(partition);
				} else {
					if (position == 0) {
						partition.Index = 1;
					} else {
						// Takes the index of the partition it goes in front of, minus one when
						// there is a gap. Example: indices 1, 2, 5 with insertion before 5 gives
						// 4, which is free.
						partition.Index = Partitions[position].Index;
						if (Partitions[position-1].Index != partition.Index - 1)
							partition.Index--;
					}

					bool taken = false;
					foreach (var existing in Partitions) {
						if (existing.Index == partition.Index) {
							taken = true;
							break;
						}
					}

					// On a clash, every index from the new one upward is raised by one. Example:
					// 1, 2, 3 with insertion before 2 takes 2 and renumbers the others to 3, 4.
					if (taken) {
						foreach (var existing in Partitions) {
							if (existing.Index >= partition.Index) existing.Index++;
						}
					}

					Partitions.Insert(position, partition);
				}
			}

			public void RemovePartition(GptPartition partition)
			{
				// Removal decrements every higher index, exactly as in MbrTable.RemovePartition.
				if (Partitions.Remove(partition)) {
					foreach (var other in Partitions) {
						if (other.Index > partition.Index) other.Index--;
					}
				}
			}

			public void SortPartitions()
			{
				Partitions.Sort(ComparePartitions);
			}
		}

		public class GptPartition : PartitionExtent
		{
			public Guid TypeGuid;
			public Guid PartitionGuid;
			public ulong Attributes;
			public string Name;
		}

		private class GptHeader
		{
			public ulong Signature;
			public uint Revision;
			public uint HeaderSize;
			public uint HeaderCrc;
			public ulong CurrentLba;
			public ulong BackupLba;
			public ulong FirstUsableLba;
			public ulong LastUsableLba;
			public Guid DiskGuid;
			public ulong EntriesStartLba;
			public uint EntryCount;
			public uint EntrySize;
			public uint EntriesCrc;
			/// <summary>
			/// EntriesPerSector and EntrySectors are computed by ParseHeaderAt and never written to
			/// disk.
			/// </summary>
			public uint EntriesPerSector;
			public uint EntrySectors;

			public static GptHeader ParseHeaderAt(byte[] buffer, int offset, int sectorSize)
			{
				var header = new GptHeader();

				header.Signature = ReadUInt64Be(buffer, offset);
				header.Revision = ReadUInt32Le(buffer, offset+8);
				header.HeaderSize = ReadUInt32Le(buffer, offset+12);
				header.HeaderCrc = ReadUInt32Le(buffer, offset+16);
				header.CurrentLba = ReadUInt64Le(buffer, offset+24);
				header.BackupLba = ReadUInt64Le(buffer, offset+32);
				header.FirstUsableLba = ReadUInt64Le(buffer, offset+40);
				header.LastUsableLba = ReadUInt64Le(buffer, offset+48);
				byte[] guidBytes = new byte[16];
				Array.Copy(buffer, offset + 56, guidBytes, 0, 16);
				header.DiskGuid = new Guid(guidBytes);
				header.EntriesStartLba = ReadUInt64Le(buffer, offset+72);
				header.EntryCount = ReadUInt32Le(buffer, offset+80);
				header.EntrySize = ReadUInt32Le(buffer, offset+84);
				// All fields are read before the stored CRC bytes below are zeroed; the zeroing
				// changes the caller's buffer.
				header.EntriesCrc = ReadUInt32Le(buffer, offset+88);

				// Zero these out (CRC of the header)
				buffer[offset + 16] = 0x00;
				buffer[offset + 17] = 0x00;
				buffer[offset + 18] = 0x00;
				buffer[offset + 19] = 0x00;

				if (header.Signature != GptSignature ||
					header.HeaderSize > sectorSize ||
					header.EntrySize < 128 ||
					header.EntrySize > sectorSize ||
					header.HeaderCrc != Utils.Crc32(buffer, offset, (int)header.HeaderSize)) {
					// Invalid header
					return null;
				}

				// The EntrySize checks keep this at 1 or more, so the division below cannot be by
				// zero. Example: 512 / 128 = 4.
				header.EntriesPerSector = (uint)sectorSize / header.EntrySize;
				// The entry count is divided rounding up. Example: 128 entries at 4 per sector
				// gives 32 sectors, and 130 gives 33.
				ulong entrySectors = ((ulong)header.EntryCount + header.EntriesPerSector - 1) / header.EntriesPerSector;
				// Rejects entry arrays too large for the int-sized byte buffers that ReadGptTable
				// and WriteGptTable allocate.
				if (entrySectors * (ulong)sectorSize > int.MaxValue) {
					// Invalid header
					return null;
				}
				header.EntrySectors = (uint)entrySectors;

				return header;
			}

			public static GptHeader ParseHeader(byte[] buffer)
			{
				// The whole buffer is treated as one sector, so its length must equal the device
				// sector size.
				return ParseHeaderAt(buffer, 0, buffer.Length);
			}

			public void WriteHeader(byte[] buffer, int offset)
			{
				WriteUInt64Be(Signature, buffer, offset);
				WriteUInt32Le(buffer, offset+8, Revision);
				WriteUInt32Le(buffer, offset+12, HeaderSize);
				// The CRC field is zero while the header CRC is computed over HeaderSize bytes,
				// matching how ParseHeaderAt checks it.
				WriteUInt32Le(buffer, offset+16, 0);
				WriteUInt64Le(CurrentLba, buffer, offset+24);
				WriteUInt64Le(BackupLba, buffer, offset+32);
				WriteUInt64Le(FirstUsableLba, buffer, offset+40);
				WriteUInt64Le(LastUsableLba, buffer, offset+48);
				Array.Copy(DiskGuid.ToByteArray(), 0, buffer, offset+56, 16);
				WriteUInt64Le(EntriesStartLba, buffer, offset+72);
				WriteUInt32Le(buffer, offset+80, EntryCount);
				WriteUInt32Le(buffer, offset+84, EntrySize);
				WriteUInt32Le(buffer, offset+88, EntriesCrc);
				HeaderCrc = Utils.Crc32(buffer, offset, (int)HeaderSize);
				WriteUInt32Le(buffer, offset+16, HeaderCrc);
			}
		}
	}
}
