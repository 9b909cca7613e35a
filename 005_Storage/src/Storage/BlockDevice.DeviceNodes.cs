using System;
using System.IO;

namespace Storage
{
	public partial class BlockDevice
	{
		/// <summary>
		/// Maps this device's sysfs directory plus <paramref name="suffix"/> ("", "/generic", "/block/sdX") to its /dev node.
		/// </summary>
		private string BuildDevicePath(string suffix)
		{
			IntPtr udev = UdevNative.CreateContext();
			if (udev == IntPtr.Zero) throw new NativeException();
			try {
				IntPtr device = UdevNative.CreateDeviceFromSyspath(udev, devicePath + suffix);
				if (device == IntPtr.Zero) throw new NativeException(19);
				try {
					string node = UdevNative.DevnodeOf(device);
					if (string.IsNullOrEmpty(node)) throw new NativeException(19);
					return node;
				} finally {
					UdevNative.ReleaseDevice(device);
				}
			} finally {
				UdevNative.ReleaseContext(udev);
			}
		}

		/// <summary>The device number of a /dev block node (or its name), from sysfs.</summary>
		public static DeviceNumber GetDeviceNumber(string device)
		{
			string name = Path.GetFileName(new FileInfo(device).ResolveLinkTarget(true)?.FullName ?? device);
			return DeviceNumber.Parse(File.ReadAllText("/sys/class/block/" + name + "/dev"));
		}

		/// <summary>Has kpartx update the partition mappings of this multipath map.</summary>
		private void RereadMultipathPartitions()
		{
			var errors = new ErrorCollector();
			errors.ErrorText = new System.Text.StringBuilder();
			var handler = new OutputHandler(errors.AppendErrorLine);

			int exitCode = Utils.RunProcess("/sbin/kpartx", "-u " + BuildDevicePath(""), 15000, handler, handler, null, null);
			if (exitCode != 0) {
				throw new Exception(string.Format("Failed to reread partitions of {0}: {1}", GetDisplayName(), errors.ErrorText.ToString()));
			}
		}
	}
}
