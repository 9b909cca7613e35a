/*
 * Turns a raw SMBIOS structure table into typed objects for BIOS (type 0), system (1), baseboard
 * (2), chassis (3), processor (4) and cache (7) structures. Other types are recorded by type and
 * handle only. The constructor pins the byte array and hands a pointer to Parse. Parse walks each
 * structure's formatted area and its trailing string set, and keeps the first structure seen for
 * each handle. Handles that baseboards and processors refer to are queued during the walk and
 * resolved into object references after it, so a reference still resolves when its target appears
 * later in the table. Cache structures are reachable only through those processor links.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace App.Persistence
{
	// http://www.dmtf.org/standards/smbios
	// http://www.dmtf.org/sites/default/files/standards/documents/DSP0134_3.2.0.pdf

	class SmbiosTable
	{
		/// <summary>
		/// Holds the last type 0 structure that was long enough and had an unseen handle; stays
		/// null if there was none. The same rule applies to SystemInfo for type 1.
		/// </summary>
		public SmbiosTable.BiosInformation BiosInfo; // BIOS Structure, type 0
		public SmbiosTable.SystemInformation SystemInfo; // System Structure, type 1
		/// <summary>
		/// Parse creates these lists before walking the table, so they are non-null after
		/// construction even when the table holds no matching structures.
		/// </summary>
		public List<SmbiosTable.ProcessorInformation> Processors; // Processor Structure, type 4
		public List<SmbiosTable.BaseboardInformation> Baseboards; // Baseboard Structure, type 2
		public List<SmbiosTable.ChassisInformation> Chassis; // Chassis Structure, type 3
		
		/// <summary>
		/// A negative length means everything from offset to the end of data. Parse reads through a
		/// raw pointer and does not compare offset and length with the array's bounds, so callers
		/// must keep offset + length within data.
		/// </summary>
		public SmbiosTable(byte[] data, int version = 0, int offset = 0, int length = -1)
		{
			if (length < 0) length = data.Length - offset;

			// Pinning keeps the array from being moved by the garbage collector while Parse reads
			// through a raw address.
			var handle = GCHandle.Alloc(data, GCHandleType.Pinned);

			try
			{
				Parse(IntPtr.Add(handle.AddrOfPinnedObject(), offset), length, version);
			}
			finally
			{
				// Freeing in finally releases the pin even when Parse throws on a malformed table.
				handle.Free();
			}
		}

		/// <summary>
		/// SMBIOS string fields are 1-based indices into the structure's string set, and 0 means no
		/// string. A byte of 2 returns strings[1], and an index past the end returns null instead
		/// of throwing.
		/// </summary>
		private static string GetString(IntPtr structure, int offset, List<string> strings)
		{
			var index = Marshal.ReadByte(structure, offset);
			if (index == 0 || index > strings.Count) return null;
			return strings[index - 1];
		}

		private void Parse(IntPtr pointer, int remaining, int version)
		{
			Processors = new List<ProcessorInformation>();
			Baseboards = new List<BaseboardInformation>();
			Chassis = new List<ChassisInformation>();

			// Keyed by handle. It serves two purposes: it ignores later structures that reuse a
			// handle, and it resolves links once the whole table has been read.
			var structures = new Dictionary<ushort, SmbiosStructure>();
			// Each entry pairs a structure with the raw handles it refers to, to be resolved in
			// the pass after the loop.
			var pendingLinks = new List<Tuple<SmbiosStructure, List<ushort>>>();

			IntPtr start = pointer;

			// At least a 4-byte header must remain. A trailing fragment of four bytes or fewer
			// ends parsing without an error.
			while (remaining > 4)
			{
				var type = Marshal.ReadByte(pointer);
				var length = Marshal.ReadByte(pointer, 1);
				var handle = (ushort)Marshal.ReadInt16(pointer, 2);

				// The length byte covers only the formatted area, header included; the extra 2
				// bytes ensure room for at least the double-null terminator. For example, length
				// 18 with 19 bytes remaining throws.
				if (length < 4 || length + 2 > remaining) throw new Exception(String.Format("Invalid SMBIOS structure header, type {0}, at offset {1}", type, pointer.ToInt64() - start.ToInt64()));

				var header = pointer;

				// Steps past the formatted area to the string set. The header pointer saved above
				// is still used to read fields.
				pointer = IntPtr.Add(pointer, length);
				remaining -= length;

				var strings = new List<string>();

				for (;;)
				{
					if (remaining < 1) throw new Exception(String.Format("Invalid SMBIOS structure, type {0}, offset {1}, improper termination of string array", type, pointer.ToInt64() - start.ToInt64()));

					var text = Marshal.PtrToStringAnsi(pointer);
					// Rejects a string whose terminating null lies past the end of the table.
					if (remaining < text.Length + 1) throw new Exception(String.Format("Invalid SMBIOS structure, type {0}, offset {1}, string extends beyond end of table", type, pointer.ToInt64() - start.ToInt64()));

					remaining -= text.Length + 1;
					pointer = IntPtr.Add(pointer, text.Length + 1);

					// An empty string marks the end of the set. When strings were present, this
					// empty read consumed the second null of the double terminator.
					if (text.Length == 0)
					{
						// A structure with no strings ends in two nulls, and the empty read above
						// consumed only the first of them. The second is skipped here, so the next
						// header starts at the right byte.
						if (strings.Count == 0 && Marshal.ReadByte(pointer) == 0)
						{
							if (remaining < 1) throw new Exception(String.Format("Invalid SMBIOS structure, type {0}, offset {1}, improper termination", type, pointer.ToInt64() - start.ToInt64()));

							remaining--;
							pointer = IntPtr.Add(pointer, 1);
						}

						break;
					}

					strings.Add(text);
				}

				// A repeated handle keeps the first structure. This structure's bytes are already
				// consumed, so the loop continues cleanly at the next header.
				if (structures.ContainsKey(handle)) continue;

				// Each known type checks a minimum length first. A structure that is too short is
				// left out of the typed fields and of structures, so links to it do not resolve.
				switch (type)
				{
					case 0:
						{
							if (length < 18) break;

							var info = new BiosInformation();
							info.Type = type;
							info.Handle = handle;
							info.Vendor = GetString(header, 4, strings);
							info.BiosVersion = GetString(header, 5, strings);
							info.StartingSegment = (ushort)Marshal.ReadInt16(header, 6);
							info.ReleaseDate = GetString(header, 8, strings);
							// The code multiplies the byte at offset 9 by 64 KiB, so a value of 15
							// gives 983040.
							info.RomSizeBytes = 65536 * Marshal.ReadByte(header, 9);
							info.Characteristics = Marshal.ReadInt32(header, 10);
							// The release and embedded controller version bytes at offsets 20–23
							// are read only when length is at least 24; otherwise both stay null.
							if (length >= 24)
							{
								info.ReleaseVersion = new Version(Marshal.ReadByte(header, 20), Marshal.ReadByte(header, 21));
								info.EmbeddedControllerVersion = new Version(Marshal.ReadByte(header, 22), Marshal.ReadByte(header, 23));
							}
							BiosInfo = info;
							structures.Add(info.Handle, info);
						}
						break;

					case 1:
						{
							if (length < 8) break;

							var info = new SystemInformation();
							info.Type = type;
							info.Handle = handle;
							info.Manufacturer = GetString(header, 4, strings);
							info.ProductName = GetString(header, 5, strings);
							info.Version = GetString(header, 6, strings);
							info.SerialNumber = GetString(header, 7, strings);
							info.Uuid = Guid.Empty;
							// The 16-byte UUID at offsets 8–23 and the wake-up byte at 24 require
							// length 25, and the SKU and family indices at 25–26 require 27.
							// Shorter structures keep Guid.Empty.
							if (length >= 25)
							{
								info.Uuid = Marshal.PtrToStructure<Guid>(IntPtr.Add(header, 8)); // 8+16 = 24
								info.WakeUpType = Marshal.ReadByte(header, 24);
								if (length >= 27)
								{
									info.SkuNumber = GetString(header, 25, strings);
									info.Family = GetString(header, 26, strings);
								}
							}
							SystemInfo = info;
							structures.Add(info.Handle, info);
						}
						break;

					case 2:
						{
							if (length < 8) break;

							var info = new BaseboardInformation();
							info.Type = type;
							info.Handle = handle;
							info.ContainedObjects = new List<SmbiosStructure>();
							info.Manufacturer = GetString(header, 4, strings);
							info.Product = GetString(header, 5, strings);
							info.Version = GetString(header, 6, strings);
							info.SerialNumber = GetString(header, 7, strings);
							if (length >= 9) info.AssetTag = GetString(header, 8, strings);
							if (length >= 10) info.BoardType = Marshal.ReadByte(header, 9);
							if (length >= 11) info.LocationInChassis = GetString(header, 10, strings);
							// The chassis handle at offsets 11–12 goes first in handles, and the
							// link pass relies on that: handles[0] is always treated as the
							// chassis.
							if (length >= 13)
							{
								var handles = new List<ushort>();

								var chassisHandle = (ushort)Marshal.ReadInt16(header, 11);
								handles.Add(chassisHandle);

								if (length >= 14) info.ContainedObjectCount = Marshal.ReadByte(header, 13);

								if (length >= 15)
								{
									var count = Marshal.ReadByte(header, 14);

									// Contained-object handles occupy count × 2 bytes starting at
									// offset 15. If they would run past the formatted area, the
									// break leaves this board out of Baseboards and structures.
									// For example, length 17 with count 2 needs 4 bytes but has 2,
									// so the board is dropped.
									if (count * 2 > length - 15)
									{
										break;
									}

									for (var index = 0; index < count; index++)
									{
										var objectHandle = (ushort)Marshal.ReadInt16(header, 15 + 2 * index);
										handles.Add(objectHandle);
									}
								}

								// A board shorter than 13 bytes gets no link entry, so its Chassis
								// stays null and ContainedObjects stays empty.
								pendingLinks.Add(new Tuple<SmbiosStructure, List<ushort>>(info, handles));
							}
							Baseboards.Add(info);
							structures.Add(info.Handle, info);
						}
						break;

					case 3:
						{
							if (length < 9) break;

							var info = new ChassisInformation();
							info.Type = type;
							info.Handle = handle;
							info.ContainedElements = new List<ContainedElement>();
							info.Manufacturer = GetString(header, 4, strings);
							info.ChassisType = Marshal.ReadByte(header, 5);
							info.Version = GetString(header, 6, strings);
							info.SerialNumber = GetString(header, 7, strings);
							info.AssetTag = GetString(header, 8, strings);
							if (length >= 13)
							{
								info.BootupState = Marshal.ReadByte(header, 9);
								info.PowerSupplyState = Marshal.ReadByte(header, 10);
								info.ThermalState = Marshal.ReadByte(header, 11);
								info.SecurityStatus = Marshal.ReadByte(header, 12);
							}
							if (length >= 17) info.OemData = Marshal.ReadInt32(header, 13);
							if (length >= 18) info.Height = Marshal.ReadByte(header, 17);
							if (length >= 19) info.PowerCordCount = Marshal.ReadByte(header, 18);
							// Element records start at offset 21, and the SKU string index follows
							// them. With count 2 and record length 3, skuOffset is 27 and records
							// are read at 21 and 24.
							if (length >= 21)
							{
								var elementCount = Marshal.ReadByte(header, 19);
								var elementLength = Marshal.ReadByte(header, 20);
								var skuOffset = 21 + elementCount * elementLength;

								// A record needs at least 3 bytes for its type, minimum and
								// maximum. A shorter record length with elements present drops the
								// whole chassis, because the break skips adding it.
								if (elementCount > 0 && elementLength < 3)
								{
									break;
								}

								// Elements are read only when the whole array fits. A record
								// length above 3 steps over the extra bytes.
								if (length >= skuOffset)
								{
									for (var position = 21; position < skuOffset; position += elementLength)
									{
										ContainedElement element;
										element = new ContainedElement();
										var elementType = Marshal.ReadByte(header, position);
										// IsType is set only when the top bit is clear. When the
										// bit is set it is stripped, so ElementType always holds
										// the low seven bits.
										if ((elementType & 0x80) != 0) elementType &= 0x7F;
										else element.IsType = true;
										element.ElementType = elementType;
										element.Minimum = Marshal.ReadByte(header, position + 1);
										element.Maximum = Marshal.ReadByte(header, position + 2);
										info.ContainedElements.Add(element);
									}
								}

								// The SKU index sits immediately after the element array, so it
								// needs one byte beyond skuOffset.
								if (length >= skuOffset + 1) info.SkuNumber = GetString(header, skuOffset, strings);
							}
							Chassis.Add(info);
							structures.Add(info.Handle, info);
						}
						break;

					case 4:
						{
							if (length < 26) break;

							var info = new ProcessorInformation();
							info.Type = type;
							info.Handle = handle;
							info.SocketDesignation = GetString(header, 4, strings);
							info.ProcessorType = Marshal.ReadByte(header, 5);
							info.ProcessorFamily = Marshal.ReadByte(header, 6);
							info.Manufacturer = GetString(header, 7, strings);
							info.ProcessorId = Marshal.ReadInt64(header, 8);
							info.Version = GetString(header, 16, strings);
							info.Voltage = Marshal.ReadByte(header, 17);
							info.ExternalClock = (ushort)Marshal.ReadInt16(header, 18);
							info.MaxSpeed = (ushort)Marshal.ReadInt16(header, 20);
							info.CurrentSpeed = (ushort)Marshal.ReadInt16(header, 22);
							var status = Marshal.ReadByte(header, 24);
							// Bit 6 of the status byte marks the socket as populated, and the low
							// three bits give CpuStatus. For example, 0x41 yields populated with
							// status 1.
							info.IsSocketPopulated = (status & 64) != 0;
							info.CpuStatus = (byte)(status & 7);
							info.Attributes = Marshal.ReadByte(header, 25);
							// The three cache handles at offsets 26, 28 and 30 are queued in L1,
							// L2, L3 order, and the link pass indexes them in that order. Adding
							// the list before filling it is safe because the tuple holds the same
							// list.
							if (length >= 32)
							{
								var cacheHandles = new List<ushort>();
								pendingLinks.Add(new Tuple<SmbiosStructure, List<ushort>>(info, cacheHandles));
								cacheHandles.Add((ushort)Marshal.ReadInt16(header, 26));
								cacheHandles.Add((ushort)Marshal.ReadInt16(header, 28));
								cacheHandles.Add((ushort)Marshal.ReadInt16(header, 30));

								if (length >= 33) info.AssetTag = GetString(header, 32, strings);
								if (length >= 34) info.PartNumber = GetString(header, 33, strings);
								if (length >= 35) info.SerialNumber = GetString(header, 34, strings);
								if (length >= 36) info.CoreCount = Marshal.ReadByte(header, 35);
								if (length >= 37) info.CoreEnabled = Marshal.ReadByte(header, 36);
								if (length >= 38) info.ThreadCount = Marshal.ReadByte(header, 37);
								if (length >= 40) info.ProcessorCharacteristics = (ushort)Marshal.ReadInt16(header, 38);
								if (length >= 42) info.ProcessorFamilyId = (ushort)Marshal.ReadInt16(header, 40);
							}
							Processors.Add(info);
							structures.Add(info.Handle, info);
						}
						break;

					case 7:
						{
							if (length < 15) break;

							var info = new CacheInformation();
							info.Type = type;
							info.Handle = handle;
							info.SocketDesignation = GetString(header, 4, strings);
							var size = (ushort)Marshal.ReadInt16(header, 7);
							// Bit 15 selects the granularity, 64 KiB when set and 1 KiB when
							// clear, and the low 15 bits give the count. The result is in bytes:
							// 0x8002 gives 131072 and 0x0100 gives 262144.
							info.InstalledSize = (size & 0x7FFF) * ((size & 0x8000) != 0 ? 65536 : 1024);
							size = (ushort)Marshal.ReadInt16(header, 9);
							info.MaximumSize = (size & 0x7FFF) * ((size & 0x8000) != 0 ? 65536 : 1024);
							info.Configuration = (ushort)Marshal.ReadInt16(header, 11);
							info.SupportedSramTypes = (ushort)Marshal.ReadInt16(header, 13);
							// The type, associativity and ECC bytes at offsets 15–18 are read only
							// when length is at least 19; otherwise they stay 0.
							if (length >= 19)
							{
								info.SystemCacheType = Marshal.ReadByte(header, 15);
								info.Associativity = Marshal.ReadByte(header, 16);
								info.CurrentSramType = Marshal.ReadByte(header, 17);
								info.ErrorCorrectionType = Marshal.ReadByte(header, 18);
							}
							structures.Add(info.Handle, info);
						}
						break;

					default:
						{
							// Structures of unrecognised types are still recorded, so a
							// baseboard's contained-object handles can resolve to them.
							var info = new SmbiosStructure();
							info.Type = type;
							info.Handle = handle;
							structures.Add(info.Handle, info);
						}
						break;
				}
			}

			foreach (var link in pendingLinks)
			{
				var handles = link.Item2;
				SmbiosStructure found;

				if (link.Item1 is BaseboardInformation)
				{
					var board = (BaseboardInformation)(link.Item1);
					// If the first handle does not resolve to a chassis, the board gets neither
					// its Chassis nor any ContainedObjects.
					if (!structures.TryGetValue(handles[0], out found) || !(found is ChassisInformation)) { continue; }
					board.Chassis = (ChassisInformation)found;
					// Contained handles that match no recorded structure are skipped. A match of
					// any type is accepted.
					for (var index = 1; index < handles.Count; index++)
						if (structures.TryGetValue(handles[index], out found))
							board.ContainedObjects.Add(found);
				}
				else if (link.Item1 is ProcessorInformation)
				{
					var processor = (ProcessorInformation)(link.Item1);
					// A handle of 65535 means no cache. A handle that resolves to a structure
					// other than a cache also leaves the slot null.
					if (handles[0] != 65535 && structures.TryGetValue(handles[0], out found) && found is CacheInformation) processor.L1Cache = (CacheInformation)found;
					if (handles[1] != 65535 && structures.TryGetValue(handles[1], out found) && found is CacheInformation) processor.L2Cache = (CacheInformation)found;
					if (handles[2] != 65535 && structures.TryGetValue(handles[2], out found) && found is CacheInformation) processor.L3Cache = (CacheInformation)found;
				}
			}
		}

		/// <summary>
		/// Base type for every recorded structure. It is instantiated directly for types the parser
		/// does not decode.
		/// </summary>
		public class SmbiosStructure
		{
			public byte Type;
			public ushort Handle;
		}

		// BIOS Information - http://www.dmtf.org/sites/default/files/standards/documents/DSP0134_3.1.0.pdf chapter 7.1
		public class BiosInformation : SmbiosStructure
		{
			public string Vendor;
			public string BiosVersion;
			public ushort StartingSegment;
			public string ReleaseDate;
			public int RomSizeBytes;
			public int Characteristics;
			public Version ReleaseVersion;
			public Version EmbeddedControllerVersion;
		}

		// System Information
		public class SystemInformation : SmbiosStructure
		{
			public string Manufacturer;
			public string ProductName;
			public string Version;
			public string SerialNumber;
			public Guid Uuid;
			public byte WakeUpType;
			public string SkuNumber;
			public string Family;
		}

		// Baseboard (or Module) Information
		public class BaseboardInformation : SmbiosStructure
		{
			public string Manufacturer;
			public string Product;
			public string Version;
			public string SerialNumber;
			public string AssetTag;
			public byte BoardType;
			public string LocationInChassis;
			/// <summary>
			/// Null unless the chassis handle resolved to a parsed chassis structure.
			/// </summary>
			public ChassisInformation Chassis; // Chassis Handle
			/// <summary>
			/// The raw byte from offset 13. It is independent of ContainedObjects, which holds only
			/// the handles that resolved.
			/// </summary>
			public byte ContainedObjectCount;
			public List<SmbiosStructure> ContainedObjects;
		}

		public class ChassisInformation : SmbiosStructure
		{
			public string Manufacturer;
			public byte ChassisType;
			public string Version;
			public string SerialNumber;
			public string AssetTag;
			public byte BootupState;
			public byte PowerSupplyState;
			public byte ThermalState;
			public byte SecurityStatus;
			public int OemData;
			public byte Height;
			public byte PowerCordCount;
			public string SkuNumber;
			public List<ContainedElement> ContainedElements;
		}
		/// <summary>
		/// One record from a chassis's contained-element array. Minimum and Maximum are the raw
		/// bytes that follow the type byte.
		/// </summary>
		public struct ContainedElement
		{
			public bool IsType;
			public int ElementType;
			public int Minimum;
			public int Maximum;
		}

		// Processor Information
		public class ProcessorInformation : SmbiosStructure
		{
			public string SocketDesignation;
			public byte ProcessorType;
			public byte ProcessorFamily;
			public string Manufacturer;
			public long ProcessorId;
			public string Version;
			public byte Voltage;
			public ushort ExternalClock;
			public ushort MaxSpeed;
			public ushort CurrentSpeed;
			public bool IsSocketPopulated;
			public byte CpuStatus;
			public byte Attributes;
			/// <summary>
			/// Null when the handle was 65535, did not resolve, or the processor structure was
			/// shorter than 32 bytes.
			/// </summary>
			public CacheInformation L1Cache;
			public CacheInformation L2Cache;
			public CacheInformation L3Cache;
			public string AssetTag;
			public string PartNumber;
			public string SerialNumber;
			public byte CoreCount;
			public byte CoreEnabled;
			public byte ThreadCount;
			public ushort ProcessorCharacteristics;
			public ushort ProcessorFamilyId;
		}

		// Cache Information
		public class CacheInformation : SmbiosStructure
		{
			public string SocketDesignation;
			/// <summary>
			/// In bytes, decoded from the granularity bit and count described in Parse.
			/// </summary>
			public int InstalledSize;
			public int MaximumSize;
			public ushort Configuration;
			public ushort SupportedSramTypes;
			public byte SystemCacheType;
			public byte Associativity;
			public byte CurrentSramType;
			public byte ErrorCorrectionType;
		}
		
	}
}
