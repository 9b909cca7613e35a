/*
 * Binds the libudev functions used to look up devices, read their attributes and properties, walk
 * udev lists, enumerate devices by subsystem or parent, and watch for device events. Contexts,
 * devices, enumerators and monitors are opaque IntPtr handles. A context from CreateContext is
 * needed to create the others, and each handle is given back through its matching Release method.
 * The getters that return native strings are private and are exposed through wrappers that copy
 * the text with Marshal.PtrToStringAnsi, which yields null when libudev returns a null pointer.
 */
using System;
using System.Runtime.InteropServices;
using Storage2;

namespace Storage
{
    /// <summary>
    /// Holds only static bindings and helpers and keeps no state, so the lifetime of every handle
    /// rests with the caller.
    /// </summary>
    internal class UdevNative
    {
        /// <summary>
        /// Every DllImport in this class loads this library, so changing the value moves all
        /// bindings at once.
        /// </summary>
        private const string LibUdev = "libudev.so.1";

        #region get_device
        /// <summary>
        /// create udev util context
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_new", SetLastError = true)]
        public static extern IntPtr CreateContext();

        /// <summary>
        /// release resource referenced by udev context
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_unref")]
        public static extern void ReleaseContext(IntPtr udev);

        /// <summary>
        /// get device object according to syspath
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_new_from_syspath", SetLastError = true)]
        public static extern IntPtr CreateDeviceFromSyspath(IntPtr udev, string syspath);

        /// <summary>
        /// get device object according to devnum
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_new_from_devnum", SetLastError = true)]
        public static extern IntPtr CreateDeviceFromDevnum(IntPtr udev, char type, ulong devnum);

        /// <summary>
        /// 释放设备对象
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_unref")]
        public static extern void ReleaseDevice(IntPtr device);

        /// <summary>
        /// get parent dev object
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_get_parent", SetLastError = true)]
        public static extern IntPtr GetParentDevice(IntPtr device);

        /// <summary>
        /// Passes the raw value of the DeviceNumber as the devnum argument. No CharSet is given, so
        /// type is marshaled as one ANSI byte.
        /// </summary>
        public static IntPtr CreateDeviceFromDeviceNumber(IntPtr udev, char type, DeviceNumber number) => CreateDeviceFromDevnum(udev, type, number.Value);

        /// <summary>
        /// get udev context of a device object
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_get_udev")]
        public static extern IntPtr GetDeviceContext(IntPtr device);

        /// <summary>
        /// The getters from here on return pointers into memory owned by the device, so nothing is
        /// freed here. The text stays valid only while the device handle is still referenced.
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_get_syspath")]
        private static extern IntPtr GetSyspath(IntPtr device);

        [DllImport(LibUdev, EntryPoint = "udev_device_get_subsystem")]
        private static extern IntPtr GetSubsystem(IntPtr device);

        [DllImport(LibUdev, EntryPoint = "udev_device_get_devtype")]
        private static extern IntPtr GetDevType(IntPtr device);

        [DllImport(LibUdev, EntryPoint = "udev_device_get_driver")]
        private static extern IntPtr GetDriver(IntPtr device);

        [DllImport(LibUdev, EntryPoint = "udev_device_get_action")]
        private static extern IntPtr GetAction(IntPtr device);

        [DllImport(LibUdev, EntryPoint = "udev_device_get_devnode", SetLastError = true)]
        private static extern IntPtr GetDevnode(IntPtr device);

        /// <summary>
        /// The attribute name is marshaled as an ANSI string; a missing attribute gives a null
        /// pointer.
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_get_sysattr_value", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetSysattrValue(IntPtr device, string name);

        [DllImport(LibUdev, EntryPoint = "udev_device_get_property_value", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetPropertyValue(IntPtr device, string name);

        /// <summary>
        /// Each wrapper copies the native string into a managed one at once, so the result stays
        /// usable after ReleaseDevice. A null pointer becomes null, not an empty string.
        /// </summary>
        public static string SyspathOf(IntPtr device) { return Marshal.PtrToStringAnsi(GetSyspath(device)); }
        public static string SubsystemOf(IntPtr device) { return Marshal.PtrToStringAnsi(GetSubsystem(device)); }
        public static string DevTypeOf(IntPtr device) { return Marshal.PtrToStringAnsi(GetDevType(device)); }
        public static string DriverOf(IntPtr device) { return Marshal.PtrToStringAnsi(GetDriver(device)); }
        public static string ActionOf(IntPtr device) { return Marshal.PtrToStringAnsi(GetAction(device)); }
        public static string DevnodeOf(IntPtr device) { return Marshal.PtrToStringAnsi(GetDevnode(device)); }
        /// <summary>
        /// Both lookups go by exact name and return null when the device has no entry of that name.
        /// </summary>
        public static string ReadSysattr(IntPtr device, string name) { return Marshal.PtrToStringAnsi(GetSysattrValue(device, name)); }
        public static string ReadProperty(IntPtr device, string name) { return Marshal.PtrToStringAnsi(GetPropertyValue(device, name)); }

        /// <summary>
        /// 获取设备属性列表
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_get_properties_list_entry")]
        public static extern IntPtr GetPropertiesListEntry(IntPtr device);
        /// <summary>
        /// 获取设备标签
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_get_tags_list_entry")]
        public static extern IntPtr GetTagsListEntry(IntPtr device);
        /// <summary>
        /// 获取当前设备的所有标签列表
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_get_current_tags_list_entry")]
        public static extern IntPtr GetCurrentTagsListEntry(IntPtr device);
        /// <summary>
        /// 获取当前设备属性列表
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_device_get_sysattr_list_entry")]
        public static extern IntPtr GetSysattrListEntry(IntPtr device);

        #endregion

        /// <summary>
        /// 获取下一个条目
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_list_entry_get_next")]
        public static extern IntPtr GetNextListEntry(IntPtr entry);
        /// <summary>
        /// 获取条目名称
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_list_entry_get_name")]
        private static extern IntPtr GetListEntryName(IntPtr entry);
        /// <summary>
        /// 获取条目值
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_list_entry_get_value")]
        private static extern IntPtr GetListEntryValue(IntPtr entry);

        /// <summary>
        /// List entries form a chain. Start from one of the ListEntry getters, read each name and
        /// value here, and step with GetNextListEntry until it returns IntPtr.Zero.
        /// </summary>
        public static string ListEntryNameOf(IntPtr entry) { return Marshal.PtrToStringAnsi(GetListEntryName(entry)); }
        public static string ListEntryValueOf(IntPtr entry) { return Marshal.PtrToStringAnsi(GetListEntryValue(entry)); }

        #region udev_enumerate 设备枚举操作
        /// <summary>
        /// An enumerator needs a context. Add matches, call ScanDevices, and read the results with
        /// GetEnumerateListEntry before calling ReleaseEnumerator.
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_new")]
        public static extern IntPtr CreateEnumerator(IntPtr udev); //创建枚举器

        [DllImport(LibUdev, EntryPoint = "udev_enumerate_unref")]
        public static extern void ReleaseEnumerator(IntPtr enumerator); //销毁枚举器

        /// <summary>
        /// 添加子系统相关的设备
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_add_match_subsystem", CharSet = CharSet.Ansi)]
        public static extern int AddSubsystemMatch(IntPtr enumerator, string subsystem);

        /// <summary>
        /// 获取parent的子设备
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_add_match_parent")]
        public static extern int AddParentMatch(IntPtr enumerator, IntPtr parent);

        /// <summary>
        /// Returns 0 on success and a negative value on failure; the subsystem and parent matches
        /// must be added before this call.
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_scan_devices")]
        public static extern int ScanDevices(IntPtr enumerator); //扫描设备, 匹配过滤符合条件的设备

        /// <summary>
        /// Returns the first matching entry, or IntPtr.Zero when nothing matched. Each entry name
        /// is a device syspath that can be passed to CreateDeviceFromSyspath.
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_enumerate_get_list_entry")]
        public static extern IntPtr GetEnumerateListEntry(IntPtr enumerator); //返回扫描匹配的设备列表
        #endregion

        #region monitor 设备插拔监控
        /// <summary>
        /// name selects the netlink event source, such as "udev" or "kernel". Add filters with
        /// AddMonitorFilter and UpdateMonitorFilters, then call EnableReceiving. After that, wait
        /// on GetMonitorFd and take each event with ReceiveDevice, releasing every device it
        /// returns.
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_monitor_new_from_netlink", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr CreateMonitor(IntPtr udev, string name); //绑定从内核监听到的消息来源

        /// <summary>
        /// Releases the monitor reference; devices already received hold their own references and
        /// still need ReleaseDevice.
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_monitor_unref")]
        public static extern void ReleaseMonitor(IntPtr monitor);
        /// <summary>
        /// 开启监听
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_monitor_enable_receiving")]
        public static extern int EnableReceiving(IntPtr monitor);
        /// <summary>
        /// 接收监听到的设备
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_monitor_receive_device")]
        public static extern IntPtr ReceiveDevice(IntPtr monitor);

        /// <summary>
        /// 添加设备监听类型
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_monitor_filter_add_match_subsystem_devtype", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern int AddMonitorFilter(IntPtr monitor, string subsystem, string devtype);
        /// <summary>
        /// 删除设备过滤监听
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_monitor_filter_remove", SetLastError = true)]
        public static extern int RemoveMonitorFilters(IntPtr monitor);
        /// <summary>
        /// 更新设置的过滤规则
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_monitor_filter_update", SetLastError = true)]
        public static extern int UpdateMonitorFilters(IntPtr monitor);

        /// <summary>
        /// 获取监控文件描述词
        /// </summary>
        [DllImport(LibUdev, EntryPoint = "udev_monitor_get_fd")]
        public static extern int GetMonitorFd(IntPtr monitor);

        #endregion
    }
}
