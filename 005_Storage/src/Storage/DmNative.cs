/*
 * Loads libdevmapper when the type is first used, then lists device-mapper devices, reads each
 * device's table and checks its live status against that table. The static constructor attaches
 * one of the candidate library names and calls dm_lib_init before any other member runs. Every
 * query follows the same pattern: create a task of a numeric type, set it up, run it, copy the
 * results into managed strings, then destroy the task in a finally block. GetDeviceTable parses
 * multipath and linear parameter strings into typed tables. VerifyDeviceTable must be given those
 * same targets in the same order, because it writes status fields back into their MultipathTable
 * objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Storage {
    using Storage2;
    
    internal partial class DmNative {
        private const CallingConvention Convention = CallingConvention.StdCall;
        
        /// <summary>
        /// OpenLibrary combines these as 1 | 256 = 257, so dlopen resolves every symbol at load
        /// time instead of on first call, and makes the symbols visible to libraries loaded
        /// afterwards.
        /// </summary>
        private const int RTLD_NOW = 1;
        private const int RTLD_GLOBAL = 256;
        private const string LibDl = "libdl.so.2";

        /// <summary>
        /// Task type codes for dm_task_create. The methods below pass the matching literals
        /// directly: 13 (list), 11 (table) and 10 (status).
        /// </summary>
        private const int DM_DEVICE_CREATE = 0;
        private const int DM_DEVICE_RELOAD = 1;
        private const int DM_DEVICE_REMOVE = 2;
        private const int DM_DEVICE_REMOVE_ALL = 3;
        private const int DM_DEVICE_SUSPEND = 4;
        private const int DM_DEVICE_RESUME = 5;
        private const int DM_DEVICE_INFO = 6;
        private const int DM_DEVICE_DEPS = 7;
        private const int DM_DEVICE_RENAME = 8;
        private const int DM_DEVICE_VERSION = 9;
        private const int DM_DEVICE_STATUS = 10;
        private const int DM_DEVICE_TABLE = 11;
        private const int DM_DEVICE_WAITEVENT = 12;
        private const int DM_DEVICE_LIST = 13;
        private const int DM_DEVICE_CLEAR = 14;
        private const int DM_DEVICE_MKNODES = 15;
        private const int DM_DEVICE_LIST_VERSIONS = 16;
        private const int DM_DEVICE_TARGET_MSG = 17;
        private const int DM_DEVICE_SET_GEOMETRY = 18;
        private const int DM_DEVICE_ARM_POLL = 19;
        private const int DM_DEVICE_GET_TARGET_VERSION = 20;

        private static IntPtr libraryHandle;
        
        #region Unmanaged libdl functions
        [DllImport(LibDl, CharSet = CharSet.Ansi)]
        private static extern IntPtr dlopen(string filename, int flags);

        [DllImport(LibDl, CharSet = CharSet.Ansi)]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport(LibDl)]
        private static extern void dlclose(IntPtr handle);
        
        /// <summary>
        /// AttachLibrary tries these names in order. If none attaches, the static constructor
        /// throws, and every later use of DmNative raises a TypeInitializationException that wraps
        /// that exception.
        /// </summary>
        private static string[] libraries = { "libdevmapper.so.1.02", "libdevmapper.so.1.02.1" };
        #endregion
        
        #region Unmanaged libdevmapper function delegates
        [UnmanagedFunctionPointer(Convention)] public delegate void DmVoidCall();
        [UnmanagedFunctionPointer(Convention)] public delegate int DmIntCall();
        [UnmanagedFunctionPointer(Convention)] public delegate void DmTaskDestroyCall(IntPtr task);
        [UnmanagedFunctionPointer(Convention)] public delegate int DmTaskSetIntCall(IntPtr task, int value);
        [UnmanagedFunctionPointer(Convention)] public delegate int DmTaskSetStringCall(IntPtr task, string value);
        [UnmanagedFunctionPointer(Convention)] public delegate void DmLogInitCall(int level);
        [UnmanagedFunctionPointer(Convention)] public delegate void DmLogWithErrnoCall(DmLogCallback fn);
        [UnmanagedFunctionPointer(Convention)] public delegate int DmLogCallback(int level, string file, int line, int dm_errno_or_class, string message);
        [UnmanagedFunctionPointer(Convention)] public delegate IntPtr DmNoArgPointerCall();
        [UnmanagedFunctionPointer(Convention)] public delegate IntPtr DmTaskGetNamesCall(IntPtr task);
        [UnmanagedFunctionPointer(Convention)] public delegate int DmTaskRunCall(IntPtr task);
        [UnmanagedFunctionPointer(Convention)] public delegate IntPtr DmTaskGetNameCall(IntPtr task);
        /// <summary>
        /// Pass IntPtr.Zero to get the first target, then pass back the returned value to get the
        /// next. The type and params pointers are copied into managed strings right away, while the
        /// task is still alive.
        /// </summary>
        [UnmanagedFunctionPointer(Convention)] public delegate IntPtr DmGetNextTargetCall(IntPtr task, IntPtr next, out ulong start_rv, out ulong size_rv, out IntPtr ttype_rv, out IntPtr params_rv);
        [UnmanagedFunctionPointer(Convention)] public delegate IntPtr DmTaskCreateCall(int type);
        #endregion
        
        #region Unmanaged libdevmapper functions
        /// <summary>
        /// Delegate fields, each tagged with the exported symbol it stands for. DmLibInit runs in
        /// the static constructor, and the task functions drive the query methods below.
        /// </summary>
        [DmFunction(1, "dm_lib_init")] public static DmVoidCall DmLibInit;
        [DmFunction(1, "dm_lib_release")] public static DmVoidCall DmLibRelease;
        [DmFunction(1, "dm_lib_exit")] public static DmVoidCall DmLibExit;
        [DmFunction(1, "dm_log_with_errno_init")] public static DmLogWithErrnoCall DmLogWithErrnoInit;
        [DmFunction(1, "dm_log_init_verbose")] public static DmLogInitCall DmLogInitVerbose;
        [DmFunction(1, "dm_hold_control_dev")] public static DmVoidCall DmHoldControlDev;
        [DmFunction(1, "dm_task_create")] public static DmTaskCreateCall DmTaskCreate;
        [DmFunction(1, "dm_task_destroy")] public static DmTaskDestroyCall DmTaskDestroy;
        [DmFunction(1, "dm_task_run")] public static DmTaskRunCall DmTaskRun;
        [DmFunction(1, "dm_task_no_open_count")] public static DmTaskSetIntCall DmTaskNoOpenCount;
        [DmFunction(1, "dm_task_set_name")] public static DmTaskSetStringCall DmTaskSetName;
        [DmFunction(1, "dm_task_set_uuid")] public static DmTaskSetStringCall DmTaskSetUuid;
        [DmFunction(1, "dm_task_get_name")] public static DmTaskGetNameCall DmTaskGetName;
        [DmFunction(1, "dm_task_get_names")] public static DmTaskGetNamesCall DmTaskGetNames;
        [DmFunction(1, "dm_task_get_uuid")] public static DmTaskGetNameCall DmTaskGetUuid;
        [DmFunction(1, "dm_get_next_target")] public static DmGetNextTargetCall DmGetNextTarget;
        
        /// <summary>
        /// Records, for each delegate field, the exported symbol name, a number and whether the
        /// symbol may be absent.
        /// </summary>
        private class DmFunctionAttribute : Attribute {
            public int Version;
            public string FunctionName;
            public bool Optional;
            
            public DmFunctionAttribute(int version, string functionName, bool optional = false) {
                this.Version = version;
                this.FunctionName = functionName;
                this.Optional = optional;
            }
        }
        #endregion

        #region Custom internal datatypes
        public enum PathHealth {
            Failed,
            Healthy
        }
        
        /// <summary>
        /// A mutable struct kept in arrays. ParseMultipathStatus updates elements through ref
        /// locals, because changes made to a copy would be lost.
        /// </summary>
        public struct MultipathPath {
            public PathHealth Health;
            public int FailCount;
            public DeviceNumber Device;
        }

        /// <summary>
        /// ParseMultipath fills this from the table parameters. RetainedCount, and the group
        /// states, path health and fail counts inside PathGroups, are filled in later by
        /// ParseMultipathStatus.
        /// </summary>
        public class MultipathTable {
            public string Features;
            public string Handler;
            public string DeviceId;
            public int Version;
            public int RetryCount;
            public int RetainedCount;
            public PathGroup[] PathGroups;
        }

        public enum PathState {
            Unknown,
            Disabled,
            Active,
            Enabled
        }

        public struct PathGroup {
            public PathState GroupState;
            public MultipathPath[] Paths;
        }

        public class LinearTable {
            public DeviceNumber Device;
            public ulong Offset;
        }

        /// <summary>
        /// Table holds a MultipathTable when Type is multipath and a LinearTable when it is linear.
        /// It is null for any other type, or when parsing returned null.
        /// </summary>
        public class DmTarget {
            public string Type;
            public string Params;
            public ulong Start;
            public ulong Length;
            public object Table;
        }
        #endregion
        
        #region Lifecycle
        /// <summary>
        /// Attaching must come first: DmLibInit is a delegate field and can only be called once the
        /// library is bound.
        /// </summary>
        static DmNative() {
            AttachLibrary();
            DmNative.DmLibInit();
        }
        #endregion
        
        #region Unmanaged devmapper code

        #region Structures
        [StructLayout(LayoutKind.Sequential)]
        private class DmInfo {
            public int Exists;
            public int Suspended;
            public int LiveTable;
            public int InactiveTable;
            public int OpenCount;
            public uint EventNumber;
            public uint Major;
            public uint Minor;
            public int ReadOnly;
            public int TargetCount;
            public int PendingCount;
            public int Reserved;
        }
        #endregion
        
        #region Functions
        
        /// <summary>
        /// Returns IntPtr.Zero when dlopen cannot load the library.
        /// </summary>
        private static IntPtr OpenLibrary(string path) {
            return dlopen(path, RTLD_NOW | RTLD_GLOBAL);
        }

        /// <summary>
        /// Stops at the first name that Attach accepts; a later name is tried only when an earlier
        /// one fails.
        /// </summary>
        private static void AttachLibrary() {
            foreach (string lib in libraries) {
                if (Attach(lib))
                    return;
            }

            throw new Exception("Failed to attach to devmapper library");
        }

        /// <summary>
        /// Walks the packed name list that the task returns. Each entry holds an 8-byte device
        /// number, then a 4-byte offset to the next entry, then the name. Returns null when the
        /// task gives no list, and an empty array when there are no devices.
        /// </summary>
        private static string[] ReadNames(IntPtr task) {
            IntPtr names = DmNative.DmTaskGetNames(task);
            if (names == IntPtr.Zero)
                return null;

            List<string> result = new List<string>();
            
            // A zero device number in the first entry means the list holds no devices.
            ulong device = (ulong)Marshal.ReadInt64(names, 0);
            if (device != 0) {
                IntPtr current = names;
                while (true) {
                    // The name starts at byte 12, after the 8-byte device number and the 4-byte
                    // next offset.
                    string name = Marshal.PtrToStringAnsi(current + 12);
                    result.Add(name);

                    // The next value is a byte offset from the current entry, not an address. For
                    // example, next = 24 moves current 24 bytes on, and 0 marks the last entry.
                    int next = Marshal.ReadInt32(current, 8);
                    if (next == 0)
                        break;

                    current += next;
                }
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Throws NativeException if the task cannot be created or run. The finally block destroys
        /// the task on both paths, so ReadNames must copy the names out before that happens.
        /// </summary>
        public static string[] GetDeviceNames() {
            IntPtr task = DmNative.DmTaskCreate(13);
            if (task == IntPtr.Zero)
                throw new NativeException();
            try {
                if (DmNative.DmTaskRun(task) == 0)
                    throw new NativeException();

                return ReadNames(task);
            } finally {
                DmNative.DmTaskDestroy(task);
            }
        }

        /// <summary>
        /// Removes one space-separated token from the front of text and returns it. For example, "
        /// 1 queue_if_no_path" returns "1" and leaves "queue_if_no_path", and a further call
        /// returns that word and leaves "". On empty text it returns "".
        /// </summary>
        private static string NextToken(ref string text) {
            string trimmed = text.TrimStart(' ');
            int space = trimmed.IndexOf(' ');
            // After TrimStart the first character cannot be a space, so this branch runs only when
            // no space is left: the whole remainder is the last token.
            if (space <= 0) {
                text = string.Empty;
                return trimmed.TrimEnd(' ');
            }

            text = trimmed.Substring(space).TrimStart(' ');
            return trimmed.Substring(0, space);
        }

        /// <summary>
        /// Joins count tokens with single spaces. If text runs out first, it returns null and the
        /// tokens already consumed are gone. For example, count 2 on "queue_if_no_path" returns
        /// null and leaves text empty.
        /// </summary>
        private static string ReadTokens(int count, ref string text) {
            List<string> tokens = new List<string>();
            for (int index = 0; index < count; index++) {
                string token = DmNative.NextToken(ref text);
                if (String.IsNullOrEmpty(token))
                    return null;
                
                tokens.Add(token);
            }
            
            return String.Join(" ", tokens);
        }
        
        /// <summary>
        /// Reads the table parameters in this order: feature count and features, handler count and
        /// handler words, group count, one more number, then per group a selector, its arguments, a
        /// path count, an argument count per path and the paths. For example, "1 queue_if_no_path 0
        /// 1 1 round-robin 0 ..." sets Features to "queue_if_no_path", leaves Handler null,
        /// allocates one group, sets Version to 1 and DeviceId to "round-robin 0". Any count that
        /// does not parse makes it return null.
        /// </summary>
        private static MultipathTable ParseMultipath(string parameters) {
            MultipathTable table = new MultipathTable();
            string token = DmNative.NextToken(ref parameters);
            if (!int.TryParse(token, out int count))
                return null;

            // A count of zero or less leaves Features null. A count larger than the tokens
            // available also leaves it null, and parsing goes on.
            if (count > 0)
                table.Features = DmNative.ReadTokens(count, ref parameters);

            token = DmNative.NextToken(ref parameters);
            if (!int.TryParse(token, out count))
                return null;
            
            if (count > 0)
                table.Handler = DmNative.ReadTokens(count, ref parameters);

            token = DmNative.NextToken(ref parameters);
            if (!int.TryParse(token, out count))
                return null;

            // The group count sizes the array. A negative value makes this allocation throw
            // OverflowException instead of returning null.
            table.PathGroups = new PathGroup[count];

            token = DmNative.NextToken(ref parameters);
            if (!int.TryParse(token, out count))
                return null;

            // The number that follows the group count is stored in Version.
            table.Version = count;
            int selectorArgCount = 0;
            for (int groupIndex = 0; groupIndex < table.PathGroups.Length; groupIndex++) {
                string selectorName = DmNative.NextToken(ref parameters);
                string selectorArgs = DmNative.NextToken(ref parameters);
                // Only the first group sets DeviceId and selectorArgCount. Every later group skips
                // that same number of selector arguments, and its own argument-count token is read
                // but not parsed.
                if (table.DeviceId == null) {
                    table.DeviceId = $"{selectorName} {selectorArgs}";
                    if (!int.TryParse(selectorArgs, out selectorArgCount))
                        return null;
                }

                for (int argIndex = 0; argIndex < selectorArgCount; argIndex++)
                    token = DmNative.NextToken(ref parameters);
                
                token = DmNative.NextToken(ref parameters);
                if (!int.TryParse(token, out int pathCount))
                    return null;
                
                token = DmNative.NextToken(ref parameters);
                if (!int.TryParse(token, out var pathArgCount))
                    return null;
                
                // Every group gets a Paths array before a table is returned; ParseMultipathStatus
                // indexes into these arrays without a null check.
                table.PathGroups[groupIndex].Paths = new MultipathPath[pathCount];
                
                for (int pathIndex = 0; pathIndex < table.PathGroups[groupIndex].Paths.Length; pathIndex++) {
                    token = DmNative.NextToken(ref parameters);
                    if (!DeviceNumber.TryParse(token, out DeviceNumber device))
                        return null;

                    table.PathGroups[groupIndex].Paths[pathIndex].Device = device;
                    
                    for (int argIndex = 0; argIndex < pathArgCount; argIndex++) {
                        token = DmNative.NextToken(ref parameters);
                        // Only the first argument of each path is parsed, into the shared
                        // RetryCount, so the value left is the last path's. Other path arguments
                        // are consumed unread.
                        if (argIndex == 0 && !int.TryParse(token, out table.RetryCount))
                            return null;
                    }
                }
            }

            return table;
        }
        
        /// <summary>
        /// Returns one DmTarget per target of the named device, in table order. Throws
        /// NativeException when the task cannot be created or run.
        /// </summary>
        public static DmTarget[] GetDeviceTable(string name) {
            IntPtr task = DmNative.DmTaskCreate(11);
            if (task == IntPtr.Zero)
                throw new NativeException();
            try {
                DmNative.DmTaskSetName(task, name);
                DmNative.DmTaskNoOpenCount(task, 1);
                if (DmNative.DmTaskRun(task) == 0)
                    throw new NativeException();

                List<DmTarget> targets = new List<DmTarget>();

                IntPtr next = IntPtr.Zero;
                while (true) {
                    // The call that returns IntPtr.Zero still fills in the last target, so the
                    // target is added before next is tested. Testing next first would drop the
                    // last target.
                    next = DmNative.DmGetNextTarget(task, next, out ulong start, out ulong length, out IntPtr typePtr,
                        out IntPtr paramsPtr);
                    string type = Marshal.PtrToStringAnsi(typePtr);
                    string parameters = Marshal.PtrToStringAnsi(paramsPtr);
                    DmTarget target = new DmTarget();
                    target.Type = type;
                    target.Params = parameters;
                    target.Start = start;
                    target.Length = length;

                    // Any other type keeps only the raw Params string, and its Table stays null.
                    switch (type) {
                        case "multipath":
                            target.Table = DmNative.ParseMultipath(parameters);
                            break;
                        case "linear":
                            target.Table = DmNative.ParseLinear(parameters);
                            break;
                    }

                    targets.Add(target);

                    if (next == IntPtr.Zero)
                        break;
                }

                return targets.ToArray();
            } finally {
                DmNative.DmTaskDestroy(task);
            }
        }

        /// <summary>
        /// Walks the status text with the same token order as the table and writes states into
        /// table in place. Returns false on an unparsable count, or when the status has more groups
        /// or paths than the table. Groups and paths are matched by position only.
        /// </summary>
        private static bool ParseMultipathStatus(MultipathTable table, string status) {
            string token = DmNative.NextToken(ref status);
            if (!int.TryParse(token, out int featureCount))
                return false;

            for (int featureIndex = 0; featureIndex < featureCount; featureIndex++) {
                token = DmNative.NextToken(ref status);
                // Only the second feature token (index 1) is parsed, into RetainedCount; every
                // other feature token is skipped.
                switch (featureIndex) {
                    case 1:
                        if (!int.TryParse(token, out table.RetainedCount))
                            return false;

                        break;
                }
            }

            token = DmNative.NextToken(ref status);
            if (!int.TryParse(token, out int handlerCount))
                return false;

            for (int handlerIndex = 0; handlerIndex < handlerCount; handlerIndex++)
                DmNative.NextToken(ref status);

            token = DmNative.NextToken(ref status);
            if (!int.TryParse(token, out int groupCount))
                return false;

            // A status with no groups leaves the table unchanged and counts as success.
            if (groupCount == 0)
                return true;

            // Fewer groups than the table has is accepted, and the trailing groups keep their
            // earlier values.
            if (groupCount > table.PathGroups.Length)
                return false;

            // The token after the group count is consumed unread.
            DmNative.NextToken(ref status);

            for (int groupIndex = 0; groupIndex < groupCount; groupIndex++) {
                // A ref local, so the state write lands in the array element itself rather than in
                // a copy.
                ref PathGroup group = ref table.PathGroups[groupIndex];

                token = DmNative.NextToken(ref status);
                switch (token) {
                    case "D":
                        group.GroupState = PathState.Disabled;
                        break;
                    case "A":
                        group.GroupState = PathState.Active;
                        break;
                    case "E":
                        group.GroupState = PathState.Enabled;
                        break;
                    default:
                        group.GroupState = PathState.Unknown;
                        break;
                }

                // Skips one token between the group state and the path count.
                DmNative.NextToken(ref status);
                token = DmNative.NextToken(ref status);
                if (!int.TryParse(token, out int pathCount))
                    return false;

                if (pathCount > group.Paths.Length)
                    return false;

                token = DmNative.NextToken(ref status);
                if (!int.TryParse(token, out var pathArgCount))
                    return false;

                for (int pathIndex = 0; pathIndex < pathCount; pathIndex++) {
                    ref MultipathPath path = ref group.Paths[pathIndex];

                    // Skips the path's device token; the path is matched by its index, not by its
                    // device.
                    DmNative.NextToken(ref status);
                    token = DmNative.NextToken(ref status);
                    // Any other token leaves Health unchanged, which for a new table is Failed,
                    // the enum's zero value.
                    switch (token) {
                        case "F":
                            path.Health = PathHealth.Failed;
                            break;
                        case "A":
                            path.Health = PathHealth.Healthy;
                            break;
                    }

                    token = DmNative.NextToken(ref status);
                    if (!int.TryParse(token, out path.FailCount))
                        return false;

                    for (int argIndex = 0; argIndex < pathArgCount; argIndex++)
                        DmNative.NextToken(ref status);
                }
            }

            return true;
        }

        /// <summary>
        /// Runs a status task and matches each returned target, by index, against targets from
        /// GetDeviceTable. It throws InvalidDataException on an extra target, a type mismatch, a
        /// multipath target with no parsed table, or status text that does not parse. Multipath
        /// status is written into the caller's MultipathTable objects.
        /// </summary>
        public static void VerifyDeviceTable(string name, DmTarget[] targets) {
            IntPtr task = DmNative.DmTaskCreate(10);
            if (task == IntPtr.Zero)
                throw new NativeException();
            try {
                DmNative.DmTaskSetName(task, name);
                DmNative.DmTaskNoOpenCount(task, 1);
                if (DmNative.DmTaskRun(task) == 0)
                    throw new NativeException();

                IntPtr next = IntPtr.Zero;
                int index = 0;
                while (true) {
                    next = DmNative.DmGetNextTarget(task, next, out ulong start, out ulong length, out IntPtr typePtr,
                        out IntPtr paramsPtr);
                    string type = Marshal.PtrToStringAnsi(typePtr);
                    string status = Marshal.PtrToStringAnsi(paramsPtr);

                    // Only an excess of status targets is caught here. Entries in targets beyond
                    // those the status reports are left as they are.
                    if (index >= targets.Length || targets[index].Type != type)
                        throw new InvalidDataException();

                    // For targets other than multipath, only the type is checked.
                    switch (type) {
                        case "multipath":
                            MultipathTable table = targets[index].Table as MultipathTable;
                            if (table == null)
                                throw new InvalidDataException();

                            if (!ParseMultipathStatus(table, status))
                                throw new InvalidDataException();

                            break;
                    }

                    index += 1;
                    if (next == IntPtr.Zero)
                        break;
                }
            } finally {
                DmNative.DmTaskDestroy(task);
            }
        }

        /// <summary>
        /// Expects a device token and a numeric offset, for example "&lt;device&gt; 2048" gives
        /// Offset 2048. Split(' ') does not merge repeated spaces, so a doubled space produces an
        /// empty part and the parse fails. Parts after the second are ignored.
        /// </summary>
        private static LinearTable ParseLinear(string parameters) {
            LinearTable table = new LinearTable();
            string[] parts = parameters.Split(' ');
            if (parts.Length < 2 || !DeviceNumber.TryParse(parts[0], out table.Device) || !ulong.TryParse(parts[1], out table.Offset))
                return null;

            return table;
        }
        #endregion

        #endregion
    }
}
