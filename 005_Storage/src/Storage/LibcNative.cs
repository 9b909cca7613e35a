/*
 * Declares P/Invoke bindings to the C library for opening, reading, writing, syncing and closing
 * descriptors, issuing ioctl and fcntl calls, querying file-system statistics and mounting, along
 * with the numeric arguments those calls take. Each binding maps to one libc symbol. Bindings with
 * SetLastError keep errno for Marshal.GetLastWin32Error after a failing call. The ioctl request
 * numbers are built once, at type initialization, from direction, type, number and size fields,
 * and the two nested classes give the memory layouts that statfs and ioctl fill in.
 */
using System;
using System.Runtime.InteropServices;

namespace Storage
{
    internal class LibcNative
    {
        /// <summary>
        /// The path is marshaled as an ANSI string; the result is the new descriptor, which the
        /// caller later hands to CloseFile.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libc.so.6", EntryPoint = "open", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
        public static extern int OpenFile(string path, int flags);

        /// <summary>
        /// No SetLastError here, so errno from a failed close is not kept for
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("libc.so.6", EntryPoint = "close")]
        public static extern int CloseFile(int fd);

        [DllImport("libc.so.6", EntryPoint = "fcntl", SetLastError = true)]
        public static extern int FileControl(int fd, int command, int argument);

        [DllImport("libc.so.6", EntryPoint = "ioctl", SetLastError = true)]
        public static extern int IoControl(int fd, int request, IntPtr argument);

        /// <summary>
        /// The header class is marshaled in and back out, so values the kernel writes into it are
        /// visible to the caller after the call returns.
        /// </summary>
        [DllImport("libc.so.6", EntryPoint = "ioctl", SetLastError = true)]
        public static extern int IoControlBuffer(int fd, int request, [In, Out]BlockDevice.SgIoHeader header);

        /// <summary>
        /// The kernel writes through a pointer to one IntPtr-sized slot, the same width that
        /// IntPtr.Size encodes into BlockSizeRequest.
        /// </summary>
        [DllImport("libc.so.6", EntryPoint = "ioctl", SetLastError = true)]
        public static extern int IoControlHandle(int fd, int request, ref IntPtr argument);

        /// <summary>
        /// Counts and offsets are passed as IntPtr so they take the native word width.
        /// </summary>
        [DllImport("libc.so.6", EntryPoint = "read", SetLastError = true)]
        public static extern int ReadFile(int fd, IntPtr buffer, IntPtr count);

        [DllImport("libc.so.6", EntryPoint = "pread", SetLastError = true)]
        public static extern int ReadAt(int fd, IntPtr buffer, IntPtr count, IntPtr offset);

        [DllImport("libc.so.6", EntryPoint = "pwrite", SetLastError = true)]
        public static extern int WriteAt(int fd, IntPtr buffer, IntPtr count, IntPtr offset);

        [DllImport("libc.so.6", EntryPoint = "fsync", SetLastError = true)]
        public static extern int SyncFile(int fd);

        /// <summary>
        /// The caller allocates the StatFsBuffer, and [Out] copies the native fields back into it
        /// after the call.
        /// </summary>
        [DllImport("libc.so.6", EntryPoint = "statfs", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int GetFsStats(string path, [Out] StatFsBuffer buf);

        /// <summary>
        /// flags combines the mount constants below with bitwise OR; data may be IntPtr.Zero when
        /// no file-system options are passed.
        /// </summary>
        [DllImport("libc.so.6", EntryPoint = "mount", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int MountFileSystem(string source, string target, string fsType, int flags, IntPtr data);

        private const string LibraryName = "libc.so.6";
        /// <summary>
        /// Packs an ioctl request: the direction goes at bit 30 and up, the argument size at bit
        /// 16, the type at bit 8 and the number in the low byte. For example IoctlNone(18, 104)
        /// gives (18 &lt;&lt; 8) | 104 = 4712.
        /// </summary>
        private static int IoctlCode(int direction, int type, int number, int size) => (direction << 30) | (size << 16) | (type << 8) | number;
        private static int IoctlRead(int type, int number, int size) => IoctlCode(2, type, number, size);
        private static int IoctlNone(int type, int number) => IoctlCode(0, type, number, 0);

        /// <summary>
        /// In a 64-bit process this is (2 &lt;&lt; 30) | (8 &lt;&lt; 16) | (18 &lt;&lt; 8) | 114.
        /// The first shift sets the int sign bit, so the value reads as -2146954638 while its bit
        /// pattern is the one ioctl receives.
        /// </summary>
        public static int BlockSizeRequest = IoctlRead(18, 114, IntPtr.Size);
        public static int BlockSectorOffset = IoctlNone(18, 104);
        public static int BlockRescanPartitions = IoctlNone(18, 95);
        public static int BlockFlushBuffers = IoctlNone(18, 97);

        public static int BlockControlCode = 769;

        public const int CurrentDirectoryFd = -100;

        /// <summary>
        /// AccessModeMask keeps the low two bits, so flags &amp; AccessModeMask yields
        /// ReadOnlyNone, ReadOnlyFlag or ReadWriteAccess.
        /// </summary>
        public const int ReadOnlyNone = 0;
        public const int ReadOnlyFlag = 1;
        public const int ReadWriteAccess = 2;
        public const int RecursiveFlag = 16384;
        public const int AccessModeMask = 3;
        public const int NoDevFlag = 4;

        /// <summary>
        /// Each mount flag is a distinct power of two, so any set can be ORed into the flags
        /// argument of MountFileSystem; ReadOnly, NoDev and Recursive repeat values from the group
        /// above.
        /// </summary>
        public const int ReadOnly = 1;
        public const int NoSuidFlag = 2;
        public const int NoDev = 4;
        public const int NoExecFlag = 8;
        public const int Synchronous = 16;
        public const int RemountFlag = 32;
        public const int MandatoryLock = 64;
        public const int DirSyncFlag = 128;
        public const int NoAccessTime = 1024;
        public const int NoDirAtimeFlag = 2048;
        public const int Bind = 4096;
        public const int MoveFlag = 8192;
        public const int Recursive = 16384;
        public const int SilentFlag = 32768;
        public const int PosixAcl = 65536;
        public const int UnbindableFlag = 131072;
        public const int Private = 262144;
        public const int SlaveFlag = 524288;
        public const int Shared = 1048576;
        public const int RelatimeFlag = 2097152;
        public const int KernelMount = 4194304;
        public const int IVersionFlag = 8388608;
        public const int StrictAtime = 16777216;
        public const int LazyTimeFlag = 33554432;

        /// <summary>
        /// A class with sequential layout is passed by reference and filled in declaration order;
        /// its UIntPtr fields take the native word width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class StatFsBuffer
        {
            public UIntPtr FsType;
            public UIntPtr BlockSize;
            public UIntPtr TotalBlocks;
            public UIntPtr FreeBlocks;
            public UIntPtr AvailableBlocks;
            public UIntPtr TotalFiles;
            public UIntPtr FreeFiles;
            public ulong FsId;
            public UIntPtr MaxNameLength;
            public UIntPtr FragmentSize;
            public UIntPtr Flags;
            /// <summary>
            /// The marshaller copies exactly SizeConst elements inline, so this array adds four
            /// words to the layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public UIntPtr[] Spare;
        }

        /// <summary>
        /// Sequential layout keeps the field order; Kind, Priority and Reserved together take four
        /// bytes ahead of Value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class IoctlHeader
        {
            public byte Kind;
            public byte Priority;
            public ushort Reserved;
            public long Value;
        }
    }
}
