using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Storage
{
    /// <summary>
    /// Reads whole sectors from a block device or an image file into a native buffer that stays valid until the next read.
    /// </summary>
    public unsafe class DiskReader : IDisposable
    {
        private readonly BlockDevice device;
        private readonly FileStream stream;
        private readonly uint sectorSize;
        private IntPtr buffer;
        private ulong bufferSize;

        public DiskReader(BlockDevice device, uint sectorSize)
        {
            this.device = device;
            this.sectorSize = sectorSize;
        }

        public DiskReader(FileStream stream, uint sectorSize)
        {
            this.stream = stream;
            this.sectorSize = sectorSize;
        }

        public uint GetSectorSize()
        {
            return sectorSize;
        }

        public IntPtr ReadSectors(ulong lba, uint count)
        {
            ulong length = (ulong)count * sectorSize;
            if (length > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(count));

            if (length > bufferSize)
            {
                buffer = (IntPtr)NativeMemory.Realloc((void*)buffer, (nuint)length);
                bufferSize = length;
            }

            if (device != null)
            {
                device.ReadAt(lba * sectorSize, (int)length, buffer);
            }
            else
            {
                stream.Seek((long)(lba * sectorSize), SeekOrigin.Begin);
                stream.ReadExactly(new Span<byte>((void*)buffer, (int)length));
            }

            return buffer;
        }

        public void Dispose()
        {
            NativeMemory.Free((void*)buffer);
            buffer = IntPtr.Zero;
            bufferSize = 0;
        }
    }
}
