using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using Tmds.DBus;
using Storage2;

namespace Storage
{
    /// <summary>
    ///Represents the FILE reader for mounted partitions and their backing devices.
    ///Provides change notifications for monitoring as well as methods for querying the data.
    ///</summary>
    internal  class MountInfoReader : IDisposable
    {
        /// <summary>
        /// Refresh passes change as 1 for an added entry, 2 for a changed one and 5 for a removed
        /// one.
        /// </summary>
        public delegate void MountChangedHandler(MountEntry entry, int change);
        /// path to mount info file
        const string MountInfoPath = "/proc/self/mountinfo";

        /// <summary>
        /// Guards entries and the shared stream position; Refresh and GetEntriesByDevice both take
        /// it.
        /// </summary>
        object syncRoot;
        FileStream mountInfoStream;
        Dictionary<int, MountEntry> entries;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private MountChangedHandler changed;

        /// <summary>
        /// Delegates are immutable, so a new combined delegate is built and swapped in.
        /// CompareExchange retries when another thread replaced the field in between, so no
        /// concurrent subscription is lost.
        /// </summary>
        public void SubscribeChanged(MountChangedHandler value)
        {
            MountChangedHandler current, combined;
            do
            {
                current = changed;
                combined = (MountChangedHandler)Delegate.Combine(current, value);
            }
            while (Interlocked.CompareExchange(ref changed, combined, current) != current);
        }

        /// <summary>
        /// Same retry loop as SubscribeChanged. Removing a handler that was never added leaves the
        /// list unchanged.
        /// </summary>
        public void UnsubscribeChanged(MountChangedHandler value)
        {
            MountChangedHandler current, combined;
            do
            {
                current = changed;
                combined = (MountChangedHandler)Delegate.Remove(current, value);
            }
            while (Interlocked.CompareExchange(ref changed, combined, current) != current);
        }

        ///<summary>
        ///Retrieves the file descriptor of the opened self mount info file
        ///</summary>
        public IntPtr Handle() { return mountInfoStream.SafeFileHandle.DangerousGetHandle(); }

        /// <summary>
        /// Creates a new instance of the <see cref="MountInfoReader"/> class.
        /// Opens the mount info file and parses the first set of data.
        /// </summary>
        public MountInfoReader()
        {
            syncRoot = new object();

            // Opens and holds the file handle to avoid reopening it too often
            mountInfoStream = new FileStream(MountInfoPath, FileMode.Open, FileAccess.Read);

            entries = new Dictionary<int, MountEntry>();
            // No handler can be subscribed yet, so the initial entries fill the cache without
            // raising any notification.
            Refresh();
        }

        /// <summary>
        /// Releases the file descriptor.
        /// </summary>
        ~MountInfoReader() { ReleaseResources(false); }

        public void Dispose()
        {
            ReleaseResources(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases resources used by <see cref="MountInfoReader"/>
        /// </summary>
        protected virtual void ReleaseResources(bool disposing)
        {
            // Clearing the field before disposing makes a repeated call a no-op. After this,
            // Handle and Refresh cannot be used, since both rely on the stream.
            FileStream stream = mountInfoStream;
            mountInfoStream = null;
            stream?.Dispose();
        }

        /// <summary>
        /// Re-reads the mount file and compares its contents against the previously stored data.
        /// <para>If any changes are detected they are reported individually.</para>
        ///<para>Partitions that have been removed since the last read are reported as removed, after any additions and changes are reported.</para>
        ///</summary>
        public void Refresh()
        {
            List<Tuple<MountEntry, int>> list = new List<Tuple<MountEntry, int>>();
            // Every known ID starts as a removal candidate, and IDs found again in the file are
            // struck off. Whatever remains is reported removed.
            HashSet<int> set = new HashSet<int>();

            foreach (int id in entries.Keys) set.Add(id);

            lock (syncRoot)
            {
                // The held handle is rewound instead of reopened; procfs serves the current mount
                // table when it is read again from the start.
                mountInfoStream.Seek(0, SeekOrigin.Begin);

                // leaveOpen is true, so disposing the reader does not close the held stream.
                using (StreamReader reader = new StreamReader(mountInfoStream, Encoding.ASCII, false, 1024, true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // skip mounts which cannot be parsed correctly
                        MountEntry info;
                        // A line that fails to parse is neither added nor struck off. A known
                        // mount whose line becomes unparsable is therefore reported removed.
                        try { info = new MountEntry(line); }
                        catch { continue; }

                        if (!entries.TryGetValue(info.Id, out MountEntry existing))
                        {
                            entries.Add(info.Id, info);
                            list.Add(new Tuple<MountEntry, int>(info, 1));
                        }
                        else
                        {
                            set.Remove(info.Id);

                            if (!existing.IsSameMount(info))
                            {
                                // Replaces the stored entry, so later comparisons use the latest
                                // line.
                                entries.Remove(info.Id);
                                entries.Add(info.Id, info);

                                list.Add(new Tuple<MountEntry, int>(info, 2));
                            }
                        }
                    }
                }

                // Runs only after the whole file is read, which is why removals come after
                // additions and changes.
                foreach (int key in set)
                {
                    if (entries.TryGetValue(key, out var info))
                    {
                        entries.Remove(key);
                        list.Add(new Tuple<MountEntry, int>(info, 5));
                    }
                }
            }

            // Handlers run after the lock is released: first in file order, then the removals.
            if (changed != null)
            {
                foreach (var pair in list)
                    changed(pair.Item1, pair.Item2);
            }
        }

        /// <summary>
        /// Returns the cached details about all mounted partitions backed by <paramref name="block"/>.
        /// </summary>
        /// <param name="block">the backing block device to query mounted partitions for.</param>
        /// <returns>An array of all given mounted partitions, that are backed by <paramref name="block"/>.</returns>
        public MountEntry[] GetEntriesByDevice(DeviceNumber block)
        {
            var list = new List<MountEntry>();
            lock (syncRoot)
            {
                foreach (var info in entries.Values)
                {
                    if (info.Device == block)
                        list.Add(info);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Queries the kernel for details about given all mounted partitions backed by <paramref name="block"/>.
        /// <para>
        /// Note: this method reads /proc/self/mountinfo on disk, so it is completely uncached.
        /// <para>
        /// For faster queries it is recommended using <see cref="GetEntriesByDevice"/> on a long lived <see cref="MountInfoReader"/> instance
        /// which caches information.
        /// </para>
        /// </para>
        /// </summary>
        /// <param name="block">the backing block device to query mounted partitions for.</param>
        /// <returns>An array of all given mounted partitions, that are backed by <paramref name="block"/>.</returns>
        public static MountEntry[] ReadEntriesByDevice(DeviceNumber block)
        {
            var list = new List<MountEntry>();

            // Opens a fresh reader on every call and touches no instance cache.
            using (StreamReader reader = new StreamReader(MountInfoPath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // skip mounts which cannot be parsed correctly
                    MountEntry info;
                    try { info = new MountEntry(line); }
                    catch { continue; }

                    if (info.Device == block)
                        list.Add(info);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Contains information about a partition mounted on this system.
        /// </summary>
        public class MountEntry
        {
            /// <summary>
            /// Unique ID of the mount (may be reused after umount)
            /// </summary>
            public int Id;

            /// <summary>
            /// Parent ID
            /// </summary>
            public int ParentId;

            /// <summary>
            /// The backing block device.
            /// </summary>
            public DeviceNumber Device;

            /// <summary>
            /// Root of the mount within the file system.
            /// </summary>
            public string Root;

            /// <summary>
            /// Mount point (target) relative to the process's root.
            /// </summary>
            public string MountPoint;

            /// <summary>
            /// Per-mount options.
            /// </summary>
            public string MountOptions;

            /// <summary>
            /// Optional fields.
            /// </summary>
            public Dictionary<string, string> OptionalFields;

            /// <summary>
            /// File system type.
            /// </summary>
            public string FsType;

            /// <summary>
            /// Mount source.
            /// </summary>
            public string Source;

            /// <summary>
            /// File system-specific information.
            /// </summary>
            public string SuperOptions;

            /// <summary>
            /// Creates a new instance of <see cref="MountEntry"/>.
            /// </summary>
            /// <param name="info">the mount info string.</param>
            public MountEntry(string info)
            {
                OptionalFields = new Dictionary<string, string>();
                // Splitting on single spaces works because the kernel writes spaces inside paths
                // as octal escapes such as \040. Those escapes stay unchanged in Root and
                // MountPoint.
                string[] columns = info.Split(' ');

                Id = int.Parse(columns[0]);
                ParentId = int.Parse(columns[1]);
                Device = DeviceNumber.Parse(columns[2]);
                Root = columns[3];
                MountPoint = columns[4];
                MountOptions = columns[5];

                // Optional fields begin at column 6 and end at the "-" separator. Example: "22 1
                // 8:1 / / rw shared:1 - ext4 /dev/sda1 rw" yields OptionalFields {shared: 1},
                // FsType ext4, Source /dev/sda1 and SuperOptions rw. A line with no "-" runs past
                // the array and throws IndexOutOfRangeException, which both readers catch and
                // skip.
                int currentColumn = 6;
                while (columns[currentColumn] != "-")
                {
                    string col = columns[currentColumn];

                    string key, value = string.Empty;
                    int index = col.IndexOf(':');

                    // A tag without a colon, such as unbindable, is stored with an empty value.
                    if (index < 0)
                        key = col;
                    else
                    {
                        key = col.Substring(0, index);
                        value = col.Substring(index + 1);
                    }

                    // For duplicate keys the first value wins.
                    if (!OptionalFields.ContainsKey(key))
                        OptionalFields.Add(key, value);

                    currentColumn++;
                }

                // currentColumn now points at "-", so the three fields follow it.
                FsType = columns[currentColumn + 1];
                Source = columns[currentColumn + 2];
                SuperOptions = columns[currentColumn + 3];
            }

            /// <summary>
            ///Compares the optional fields of two instances of <see cref="MountEntry"/>.
            ///</summary>
            ///<returns><see langword="true"/> if the optional fields are the same; otherwise false.</returns>
            bool OptionalFieldsEqual(MountEntry mountInfo)
            {
                // Equal counts, plus every key found with the same value, means both dictionaries
                // hold the same pairs.
                if (OptionalFields.Count != mountInfo.OptionalFields.Count)
                    return false;

                foreach (var pair in OptionalFields)
                    if (!mountInfo.OptionalFields.TryGetValue(pair.Key, out string value) || value != pair.Value)
                        return false;

                return true;
            }

            /// <summary>
            /// Compares the properties with the properties of <paramref name="mountInfo"/>, ignoring any changing properties.
            /// </summary>
            /// <returns><see langword="true"/> if the properties are the same; otherwise false.</returns>
            public bool IsSameMount(MountEntry mountInfo)
            {
                // Root, MountPoint, ParentId, FsType and Source are not compared, so Refresh does
                // not report a change made only in those.
                return Id == mountInfo.Id && Device == mountInfo.Device && MountOptions == mountInfo.MountOptions && SuperOptions == mountInfo.SuperOptions && OptionalFieldsEqual(mountInfo);
            }
        }
    }
}
