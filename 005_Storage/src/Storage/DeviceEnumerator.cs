using System;
using System.Collections.Generic;
using System.IO;

namespace Storage
{
    /// <summary>
    /// Lists the disks of a device source from sysfs, as BlockDevice paths.
    /// Physical: whole, non-removable disks with media; a SCSI disk as its SCSI device
    /// (/sys/bus/scsi/devices/H:C:T:L), any other as "block:/sys/block/NAME".
    /// Virtual: device-mapper multipath maps, as "dmmp:/sys/block/dm-N".
    /// </summary>
    public static class DeviceEnumerator
    {
        private const string BlockClass = "/sys/block";

        public class Entry
        {
            public string DevicePath;
        }

        public static IEnumerable<Entry> Enumerate(DeviceSource source)
        {
            if (source != DeviceSource.Physical && source != DeviceSource.Virtual)
                throw new NotSupportedException("Device source " + source);

            var entries = new List<Entry>();
            foreach (string directory in Directory.EnumerateDirectories(BlockClass)) {
                string name = Path.GetFileName(directory);
                bool mapped = name.StartsWith("dm-");

                if (source == DeviceSource.Virtual) {
                    if (mapped && ReadAttribute(directory, "dm/uuid").StartsWith("mpath-"))
                        entries.Add(new Entry { DevicePath = "dmmp:" + directory });
                } else if (!mapped && !name.StartsWith("md") && ReadAttribute(directory, "size") != "0" && ReadAttribute(directory, "removable") != "1") {
                    if (Directory.Exists(directory + "/device/scsi_device")) {
                        string scsiName = Path.GetFileName(new DirectoryInfo(directory + "/device").ResolveLinkTarget(true).FullName);
                        entries.Add(new Entry { DevicePath = "/sys/bus/scsi/devices/" + scsiName });
                    } else {
                        entries.Add(new Entry { DevicePath = "block:" + directory });
                    }
                }
            }
            return entries;
        }

        private static string ReadAttribute(string directory, string name)
        {
            try {
                return File.ReadAllText(directory + "/" + name).Trim();
            } catch (IOException) {
                return "";
            } catch (UnauthorizedAccessException) {
                return "";
            }
        }
    }
}
