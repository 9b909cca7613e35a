using System;
using System.Linq;
using System.Text;
using Storage;

namespace DiskTool
{
    /// <summary>
    /// Command-line front end. Exit codes: 0 success, 1 usage error or unknown command, 2 an
    /// exception escaped the command, 3 the named disk was not found, 4 the disk has no LDM
    /// metadata.
    /// </summary>
    internal static class Program
    {
        [System.STAThread]
        private static int Main(string[] args)
        {
            {
                if (args.Length != 0)
                {
                    // Commands are matched case-insensitively. A command that matches no case
                    // falls out of the switch to the usage message and exit code 1.
                    switch (args[0].ToLower())
                    {
                        case "list":
                        // The usage text spells this "show"; "list" is an accepted alias.
                        case "show":
                            try
                            {
                                DiskCollection disks = new DiskCollection();

                                disks.Refresh();
                                Console.WriteLine("    Disk                                 DiskId   Capacity  Product");

                                foreach (DiskInfo disk in disks.GetDisks())
                                {
                                    // Stays 0 when the device cannot be opened or queried, so such
                                    // a disk is still listed, shown as "0B".
                                    ulong capacity = 0;

                                    {
                                        // A capacity failure is swallowed so that one unreadable
                                        // disk does not abort the whole listing.
                                        try
                                        {
                                            using (BlockDevice device = new BlockDevice(disk.DevicePath))
                                            {
                                                capacity = device.GetCapacity().SizeInBytes;
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    // Joins vendor and product with one space and leaves out
                                    // whichever is null or empty. If both are missing, the column
                                    // is empty.
                                    string product = "";
                                    if (!string.IsNullOrEmpty(disk.Vendor))
                                        product = disk.Vendor;
                                    if (!string.IsNullOrEmpty(disk.Product))
                                    {
                                        if (!string.IsNullOrEmpty(product))
                                            product = product + " " + disk.Product;
                                        else
                                            product = disk.Product;
                                    }

                                    // Column widths match the header line: 8 for the name, 36 for
                                    // a GUID's standard text form, 10 for the size.
                                    Console.WriteLine("{0,8}   {1,36} {2,10}  {3}", disk.DeviceName, disk.DiskId, FormatSize(capacity), product);
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error listing disks: {0}", ex.Message);

                                return 2;
                            }

                            return 0;
                        case "dump":
                            try
                            {
                                bool xml = false;

                                // Options come first. The loop stops at the first argument not
                                // starting with '-', which is taken as the output file name.
                                int index = 1;

                                while (index < args.Length)
                                {
                                    if (args[index][0] != '-')
                                    {
                                        break;
                                    }

                                    string option = args[index].ToLower();

                                    index++;

                                    // When -x and -t both appear, the last one wins. Any other
                                    // option prints usage and exits with 1.
                                    switch (option)
                                    {
                                        case "-x":
                                            xml = true;
                                            break;
                                        case "-t":
                                            xml = false;
                                            break;
                                        default:
                                            PrintUsage();

                                            return 1;
                                    }
                                }

                                DiskCollection disks = new DiskCollection();

                                disks.Refresh();

                                string fileName = null;

                                // Only the first argument after the options is used; anything
                                // after it is ignored. Without a name, or with an empty one, the
                                // output goes to the console.
                                if (index < args.Length)
                                    fileName = args[index];

                                if (xml)
                                {
                                    if (!string.IsNullOrEmpty(fileName))
                                        disks.SaveXml(fileName);
                                    else
                                        disks.WriteXml(Console.Out);
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(fileName))
                                        disks.WriteTextFile(fileName);
                                    else
                                        disks.WriteText(Console.Out);
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error dumping disk info: {0}", ex.Message);

                                return 2;
                            }

                            return 0;
                        case "ldm":
                            try
                            {
                                if (args.Length >= 3)
                                {
                                    // XML is the default; -b selects the binary export.
                                    bool xml = true;

                                    int index = 1;

                                    while (index < args.Length)
                                    {
                                        if (args[index][0] != '-')
                                        {
                                            break;
                                        }

                                        string option = args[index].ToLower();

                                        index++;

                                        switch (option)
                                        {
                                            case "-x":
                                                xml = true;
                                                break;
                                            case "-b":
                                                xml = false;
                                                break;
                                            default:
                                                PrintUsage();
                                                return 1;
                                        }
                                    }

                                    // After the options, both <disk> and <filename> must remain.
                                    if (args.Length >= index + 2)
                                    {
                                        DiskCollection disks = new DiskCollection();

                                        disks.Refresh();

                                        // The disk may be named by device name, computed disk ID
                                        // or disk tag GUID.
                                        DiskInfo disk = disks.FindDisk(args[index], true);

                                        if (disk != null)
                                        {
                                            using (BlockDevice device = new BlockDevice(disk.DevicePath))
                                            {
                                                // A null reader means no LDM metadata was found on
                                                // the device; that case exits with 4.
                                                DiskGroupReader reader = DiskGroupReader.ReadFromDisk(device, null);

                                                if (reader != null)
                                                {
                                                    if (!xml)
                                                        reader.ExportToFile(device, args[index + 1]);

                                                    else
                                                    {
                                                        // WriteLdm reads reader.group, so the metadata is
                                                        // loaded before any XML is written. The binary
                                                        // branch exports without this call.
                                                        reader.LoadFromDisk(device);

                                                        System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();

                                                        settings.Indent = true;

                                                        // Creates or overwrites the output file.
                                                        using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(args[index + 1], settings))
                                                        {
                                                            writer.WriteStartDocument();

                                                            DiskCollection.WriteLdm(reader, writer);

                                                            writer.WriteEndDocument();
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    Console.WriteLine("Device contains no LDM metadata");

                                                    return 4;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Console.WriteLine("Unrecognized device: {0}", args[index]);

                                            return 3;
                                        }
                                    }
                                    else
                                    {
                                        PrintUsage();

                                        return 1;
                                    }
                                }
                                else
                                {
                                    PrintUsage();

                                    return 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error saving LDM metadata: {0}", ex.Message);

                                return 2;
                            }

                            return 0;
                        case "clear-reservation":
                            try
                            {
                                if (args.Length >= 2)
                                {
                                    DiskCollection disks = new DiskCollection();

                                    disks.Refresh();

                                    DiskInfo disk = disks.FindDisk(args[1], true);

                                    if (disk != null)
                                    {
                                        using (BlockDevice device = new BlockDevice(disk.DevicePath))
                                        {
                                            try
                                            {
                                                // Registers this tool's fixed key before clearing.
                                                // If the first form of the call throws, the retry
                                                // passes false as the second argument. A failure in
                                                // the retry propagates and exits with 2.
                                                device.RegisterKey(1311768466852950544L, true, false);
                                            }
                                            catch
                                            {
                                                device.RegisterKey(1311768466852950544L, false, false);
                                            }

                                            // Issued under the same key value that was just
                                            // registered, so it depends on the registration above
                                            // having succeeded.
                                            device.ClearKeys(1311768466852950544L);
                                        }

                                        Console.WriteLine("SCSI Reservation Cleared");
                                    }
                                    else
                                    {
                                        Console.WriteLine("Unrecognized device: {0}", args[1]);

                                        return 3;
                                    }
                                }
                                else
                                {
                                    PrintUsage();

                                    return 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error clearing SCSI reservation: {0}", ex.Message);

                                return 2;
                            }

                            return 0;
                        case "clear-all":
                            try
                            {
                                DiskCollection disks = new DiskCollection();

                                disks.Refresh();

                                // Each disk has its own try, so a failure on one disk is printed
                                // and the loop moves on. The command exits 0 even if every disk
                                // failed; only a failure to enumerate returns 2.
                                foreach (DiskInfo disk in disks.GetDisks())
                                {
                                    try
                                    {
                                        using (BlockDevice device = new BlockDevice(disk.DevicePath))
                                        {
                                            try
                                            {
                                                device.RegisterKey(1311768466852950544L, true, false);
                                            }
                                            catch
                                            {
                                                device.RegisterKey(1311768466852950544L, false, false);
                                            }
                                            device.ClearKeys(1311768466852950544L);
                                        }

                                        Console.WriteLine("SCSI Reservation Cleared on disk {0}", disk.DeviceName);
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("Error clearing SCSI reservation on disk {0}: {1}", disk.DeviceName, ex.Message);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error clearing SCSI reservation: {0}", ex.Message);

                                return 2;
                            }

                            return 0;
                        case "test-reservation":
                            try
                            {
                                if (args.Length >= 2)
                                {
                                    DiskCollection disks = new DiskCollection();

                                    disks.Refresh();

                                    DiskInfo disk = disks.FindDisk(args[1], true);

                                    if (disk != null)
                                    {
                                        // The test outcome is reported only through the result
                                        // listener. The exit code stays 0 whether the test passes
                                        // or fails, as long as nothing throws.
                                        ReservationTester tester = new ReservationTester();

                                        tester.AddProgressListener((string message) =>
                                         {
                                             Console.WriteLine("{0}", message);
                                         });
                                        tester.AddResultListener((bool passed, string message) =>
                                         {
                                             Console.WriteLine("Test status: {0}, {1}", passed ? "PASS" : "FAIL", message);
                                         });

                                        using (BlockDevice device = new BlockDevice(disk.DevicePath))
                                        {
                                            tester.RunReservationTest(device);
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Unrecognized device: {0}", args[1]);

                                        return 3;
                                    }
                                }
                                else
                                {
                                    PrintUsage();

                                    return 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error testing SCSI reservation: {0}", ex.Message);

                                return 2;
                            }

                            return 0;
                        case "set-tag":
                            try
                            {
                                // A missing or unparsable tag GUID is a usage error (exit 1),
                                // raised before any disk is touched.
                                if (args.Length >= 3 && Guid.TryParse(args[2], out Guid tagId))
                                {
                                    DiskCollection disks = new DiskCollection();

                                    disks.Refresh();

                                    // Tag matching is off here, so a GUID argument selects a disk
                                    // only by its computed disk ID, otherwise by device name.
                                    DiskInfo disk = disks.FindDisk(args[1], false);

                                    if (disk != null)
                                    {
                                        using (BlockDevice device = new BlockDevice(disk.DevicePath))
                                        {
                                            DiskTag tag = new DiskTag();

                                            tag.TagId = tagId;

                                            tag.Write(device);
                                        }

                                        Console.WriteLine("Disk tag set.");
                                    }
                                    else
                                    {
                                        Console.WriteLine("Unrecognized device: {0}", args[1]);

                                        return 3;
                                    }
                                }
                                else
                                {
                                    PrintUsage();

                                    return 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error setting disk tag: {0}", ex.Message);

                                return 2;
                            }

                            return 0;
                        case "delete-tag":
                            try
                            {
                                if (args.Length >= 2)
                                {
                                    DiskCollection disks = new DiskCollection();

                                    disks.Refresh();

                                    // Same lookup rules as set-tag: disk ID or device name, never
                                    // the existing tag.
                                    DiskInfo disk = disks.FindDisk(args[1], false);

                                    if (disk != null)
                                    {
                                        using (BlockDevice device = new BlockDevice(disk.DevicePath))
                                        {
                                            DiskTag.Delete(device);
                                        }

                                        Console.WriteLine("Disk tag deleted.");
                                    }
                                    else
                                    {
                                        Console.WriteLine("Unrecognized device: {0}", args[1]);

                                        return 3;
                                    }
                                }
                                else
                                {
                                    PrintUsage();

                                    return 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Error deleting disk tag: {0}", ex.Message);

                                return 2;
                            }

                            return 0;
                    }

                    PrintUsage();

                    return 1;
                }

                PrintUsage();

                return 1;
            }
        }

        /// <summary>
        /// Formats a byte count in 1024 steps with one letter per unit. A value below 10 of the
        /// next unit gets one decimal place. Examples: 512 gives "512B", 1536 gives "1.5K", 1048576
        /// gives "1.0M", and 20000 gives "19K" because the division truncates.
        /// </summary>
        private static string FormatSize(ulong size)
        {
            string[] units = new string[] { "B", "K", "M", "G", "T", "P", "E" };

            int unit = 0;

            while (true)
            {
                // The unit check stops at "E", and ulong.MaxValue reaches it as "15E", so
                // units[unit + 1] below never reads past the end.
                if (size < 1024 || unit == units.Length - 1)
                {
                    return string.Format("{0}{1}", size, units[unit]);
                }

                if (size < 10240)
                {
                    // The decimal separator follows the current culture.
                    return string.Format("{0:F1}{1}", size / 1024.0, units[unit + 1]);
                }

                unit++;

                // Integer division drops the remainder, so larger values are truncated, not
                // rounded.
                size /= 1024;
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: DxDiskTool <Command> [<Parameters>]");
            Console.WriteLine("Commands:");
            Console.WriteLine("    show");
            Console.WriteLine("            Display brief list of available disks");
            Console.WriteLine("    dump [-x][-t] [<filename>]");
            Console.WriteLine("            Dump information on all available disks, optionally to <filename>");
            Console.WriteLine("    ldm [-x][-b] <disk> <filename>");
            Console.WriteLine("            Dump LDM metadata for <disk> to <filename>");
            Console.WriteLine("            -x     Dump metadata in XML format [Default]");
            Console.WriteLine("            -b     Dump metadata in binary format");
            Console.WriteLine("    clear-reservation <disk>");
            Console.WriteLine("            Clear SCSI reservation on <disk>");
            Console.WriteLine("    clear-all");
            Console.WriteLine("            Clear SCSI reservation on all available disks");
            Console.WriteLine("    test-reservation <disk>");
            Console.WriteLine("            Run SCSI reservation tests on <disk>");
            Console.WriteLine("    set-tag <disk> <tagid>");
            Console.WriteLine("            Set the ObtaLio disk tag on <disk> to <tagid>");
            Console.WriteLine("    delete-tag <disk>");
            Console.WriteLine("            Delete the ObtaLio disk tag on <disk>");
        }
    }
}

namespace DiskTool
{
    /// <summary>
    /// Plain record filled by DiskCollection.Refresh. DiskId and DiskTagId stay Guid.Empty when
    /// they could not be read.
    /// </summary>
    public class DiskInfo
    {
        public string DeviceName = null;
        public string DevicePath = null;
        public string Vendor = null;
        public string Product = null;
        public Guid DiskId = new Guid();
        public Guid DiskTagId = new Guid();
    }

    /// <summary>
    /// Snapshot of the disks visible at the last Refresh. It is empty until Refresh is called.
    /// </summary>
    public class DiskCollection
    {
        private System.Collections.Generic.List<DiskInfo> disks;

        /// <summary>
        /// Returns the live list, not a copy. Refresh assigns a new list rather than changing this
        /// one.
        /// </summary>
        public System.Collections.Generic.List<DiskInfo> GetDisks()
        {
            return this.disks;
        }

        public DiskCollection()
        {
            this.disks = new System.Collections.Generic.List<DiskInfo>();
        }

        private static int CompareDisks(DiskInfo first, DiskInfo second)
        {
            return first.DeviceName.CompareTo(second.DeviceName);
        }

        /// <summary>
        /// Rebuilds the list from physical devices, then virtual ones. A path seen in both is kept
        /// once, where it was first seen, before sorting.
        /// </summary>
        public void Refresh()
        {
            System.Collections.Generic.List<string> paths = new System.Collections.Generic.List<string>();

            System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>();

            System.Collections.Generic.List<DiskInfo> found = new System.Collections.Generic.List<DiskInfo>();

            foreach (DeviceEnumerator.Entry entry in DeviceEnumerator.Enumerate(DeviceSource.Physical))
                if (seen.Add(entry.DevicePath))
                    paths.Add(entry.DevicePath);

            foreach (DeviceEnumerator.Entry entry in DeviceEnumerator.Enumerate(DeviceSource.Virtual))
                if (seen.Add(entry.DevicePath))
                    paths.Add(entry.DevicePath);

            foreach (string path in paths)
            {
                // A device that cannot be opened or cannot answer the inquiry is left out of the
                // list without a message.
                try
                {
                    using (BlockDevice device = new BlockDevice(path))
                    {
                        BlockDevice.InquiryData inquiry = device.GetInquiryData();

                        DiskInfo info = new DiskInfo();
                        info.DevicePath = path;
                        info.DeviceName = device.GetDisplayName();
                        info.Vendor = inquiry.VendorId;
                        info.Product = inquiry.ProductId;

                        // Disk ID and tag are optional. A failure leaves Guid.Empty, but the disk
                        // is still listed.
                        try
                        {
                            BlockDevice.DeviceDescriptor descriptor = device.GetDeviceDescriptor();
                            info.DiskId = ComputeDiskId(descriptor);
                        }
                        catch
                        {
                        }

                        try
                        {
                            DiskTag tag = DiskTag.Read(device);

                            if (tag != null)
                                info.DiskTagId = tag.TagId;
                        }
                        catch
                        {
                        }

                        found.Add(info);
                    }
                }
                catch (Exception)
                {
                }
            }

            // Sorted by device name using the default culture-aware string comparison.
            found.Sort(CompareDisks);

            // Assigned only after the full scan, so an exception from enumeration leaves the
            // previous list in place.
            this.disks = found;
        }

        /// <summary>
        /// Lookup order: computed disk ID, then disk tag when matchTag is true, then exact,
        /// case-sensitive device name. The first match in sorted order wins. A GUID that matches no
        /// ID or tag still falls through to the name comparison.
        /// </summary>
        public DiskInfo FindDisk(string name, bool matchTag = true)
        {
            if (Guid.TryParse(name, out Guid id))
            {
                foreach (DiskInfo disk in this.GetDisks())
                {
                    if (disk.DiskId.Equals(id))
                    {
                        return disk;
                    }
                }

                if (matchTag)
                {
                    foreach (DiskInfo disk in this.GetDisks())
                    {
                        if (disk.DiskTagId.Equals(id))
                        {
                            return disk;
                        }
                    }
                }
            }

            foreach (DiskInfo disk in this.GetDisks())
            {
                if (disk.DeviceName.Equals(name))
                {
                    return disk;
                }
            }

            return null;
        }

        /// <summary>
        /// The callbacks render sections as indented text, three spaces per nesting level.
        /// </summary>
        public string DescribeDisk(DiskInfo disk, bool includeLdm = false)
        {
            StringBuilder text = new StringBuilder();

            string indent = "";

            DescribeDevice(disk.DevicePath, includeLdm, (string name, string title) =>
            {
                text.Append(indent + title + ":\r\n");

                indent += "   ";
            }, () =>
            {
                // Each endSection must follow a matching beginSection. An unmatched call would
                // make Substring throw on a shorter indent.
                indent = indent.Substring(0, indent.Length - 3);
            }, (string name, string value) =>
            {
                // A null value prints as nothing after the colon; the XML writer omits such fields
                // instead.
                text.Append(string.Format("{0}{1}: {2}\r\n", indent, name, value));
            }, (string line) =>
            {
                text.Append(indent + line + "\r\n");
            });

            return text.ToString();
        }

        /// <summary>
        /// Each disk's device is opened again here to describe it. The details are not taken from
        /// the Refresh snapshot.
        /// </summary>
        public void WriteText(System.IO.TextWriter writer)
        {
            foreach (DiskInfo disk in this.disks)
            {
                writer.WriteLine("Disk {0}:", disk.DeviceName);

                writer.Write(this.DescribeDisk(disk, true));
            }
        }

        public void WriteTextFile(string path)
        {
            // Overwrites any existing file rather than appending.
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(path, false))
            {
                this.WriteText(writer);
            }
        }

        public string ToXmlString()
        {
            StringBuilder text = new StringBuilder();

            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(text, new System.Xml.XmlWriterSettings
            {
                Indent = true
            }))
            {
                this.WriteDisksXml(writer);
            }

            return text.ToString();
        }

        public void SaveXml(string path)
        {
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(path, new System.Xml.XmlWriterSettings
            {
                Indent = true
            }))
            {
                this.WriteDisksXml(writer);
            }
        }

        public void WriteXml(System.IO.TextWriter output)
        {
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(output, new System.Xml.XmlWriterSettings
            {
                Indent = true
            }))
            {
                this.WriteDisksXml(writer);
            }
        }

        /// <summary>
        /// Shared by all three XML outputs. The section name becomes the element name, so names
        /// passed to beginSection and writeField must be valid XML names. Titles are ignored here.
        /// </summary>
        private void WriteDisksXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("disks");

            foreach (DiskInfo disk in this.disks)
            {
                writer.WriteStartElement("disk");

                DescribeDevice(disk.DevicePath, true, (string name, string title) =>
                {
                    writer.WriteStartElement(name);
                }, () =>
                {
                    writer.WriteEndElement();
                }, (string name, string value) =>
                {
                    if (value != null)
                        writer.WriteElementString(name, value);
                }, (string line) =>
                {
                    // Free-form lines become text content inside the current element, alongside
                    // its child elements.
                    writer.WriteString(line + "\r\n");
                });

                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            writer.Flush();
        }

        private delegate void SectionCallback(string name, string title);

        private delegate void FieldCallback(string name, string value);

        private static void WriteUtf8(string text, System.IO.Stream stream)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);

            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Derives a disk ID from the device's identity data, hashed to 16 bytes. Changing what is
        /// fed in changes the ID of every disk and the GUIDs FindDisk matches.
        /// </summary>
        private static Guid ComputeDiskId(BlockDevice.DeviceDescriptor descriptor)
        {
            bool hashed = false;

            using (System.IO.MemoryStream buffer = new System.IO.MemoryStream())
            {
                foreach (BlockDevice.IdentifierDescriptor identifier in descriptor.Identifiers)
                {
                    // Only the first identifier with association 0 and one of these four types is
                    // used. Later eligible identifiers are ignored.
                    if ((identifier.Association == 0) && ((identifier.IdentifierType == BlockDevice.IdentifierType.T10VendorId) || (identifier.IdentifierType == BlockDevice.IdentifierType.Eui64) || (identifier.IdentifierType == BlockDevice.IdentifierType.Naa) || (identifier.IdentifierType == BlockDevice.IdentifierType.ScsiNameString)))
                    {
                        // The type byte prefixes the identifier, so identical bytes under
                        // different types give different IDs.
                        buffer.WriteByte(((byte)identifier.IdentifierType));

                        buffer.Write(identifier.IdentifierBytes, 0, identifier.IdentifierBytes.Length);

                        hashed = true;

                        break;
                    }
                }

                // Fallback used only when no identifier qualified and a serial number exists.
                // Without a serial, vendor and product are not hashed.
                if (!hashed && descriptor.Inquiry != null && !string.IsNullOrEmpty(descriptor.Inquiry.SerialNumber))
                {
                    if (!string.IsNullOrEmpty(descriptor.Inquiry.VendorId))
                    {
                        // Each field ends in a NUL, so "AB" + "C" and "A" + "BC" hash differently.
                        WriteUtf8(descriptor.Inquiry.VendorId + "\0", buffer);

                        hashed = true;
                    }

                    if (!string.IsNullOrEmpty(descriptor.Inquiry.ProductId))
                    {
                        WriteUtf8(descriptor.Inquiry.ProductId + "\0", buffer);

                        hashed = true;
                    }

                    if (!string.IsNullOrEmpty(descriptor.Inquiry.SerialNumber))
                    {
                        WriteUtf8(descriptor.Inquiry.SerialNumber + "\0", buffer);

                        hashed = true;
                    }
                }

                if (hashed)
                {
                    using (System.Security.Cryptography.HashAlgorithm hash = new Md5Hash())
                    {
                        // After writing, the position is at the end of the buffer. Rewinding lets
                        // ComputeHash read the whole content.
                        buffer.Seek(0, System.IO.SeekOrigin.Begin);

                        // The Guid constructor accepts exactly 16 bytes and throws otherwise, so
                        // the hash must yield a 16-byte digest.
                        return new Guid(hash.ComputeHash(buffer));
                    }
                }
            }

            // Guid.Empty means nothing was hashable. DescribeDevice reports it as an ID it could
            // not compute.
            return Guid.Empty;
        }

        /// <summary>
        /// Names the reservation type using BlockDevice's constants. Any other value is printed as
        /// its decimal number.
        /// </summary>
        private static string ReservationTypeName(byte type)
        {
            switch (type)
            {
                case 0:
                    return "NONE";
                case BlockDevice.ExclusiveAccessType:
                    return "RESERVATION_TYPE_EXCLUSIVE";
                case BlockDevice.ExclusiveAccessRegistrantsType:
                    return "RESERVATION_TYPE_EXCLUSIVE_REGISTRANTS";
                case BlockDevice.WriteExclusiveType:
                    return "RESERVATION_TYPE_WRITE_EXCLUSIVE";
                case BlockDevice.WriteExclusiveRegistrantsType:
                    return "RESERVATION_TYPE_WRITE_EXCLUSIVE_REGISTRANTS";
                default:
                    return type.ToString();
            }
        }

        /// <summary>
        /// Makes inquiry strings printable. It trims whitespace, then NULs, and replaces every char
        /// below 32 or at 128 and above with '.'. The trimming order matters: "AB \0" keeps its
        /// trailing space, because the whitespace trim stops at the NUL. Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string CleanString(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                char[] chars = text.Trim().Trim('\0').ToCharArray();

                for (int i = 0; i < chars.Length; i++)
                {
                    if (chars[i] < 32 || !(chars[i] < 128))
                    {
                        chars[i] = '.';
                    }
                }

                text = new string(chars);
            }

            return text;
        }

        /// <summary>
        /// Feeds one device's details to the four callbacks, so text and XML share one layout. Each
        /// probe has its own try, so a failed query is reported as a line and the remaining probes
        /// still run.
        /// </summary>
        private static void DescribeDevice(string path, bool includeLdm, SectionCallback beginSection, Action endSection, FieldCallback writeField, Action<string> writeLine)
        {
            try
            {
                // Written before the device is opened, so the path appears even if opening fails.
                writeField("DevicePath", path);

                using (BlockDevice device = new BlockDevice(path))
                {
                    try
                    {
                        BlockDevice.DeviceAddress address = device.ParseDeviceAddress();

                        if (address != null)
                            writeField("ScsiAddress", string.Format("Port {0}, Path {1}, Target {2}, LUN {3}", address.HbaId, address.Channel, address.Target, address.Lun));
                    }
                    catch (Exception ex)
                    {
                        writeLine("Failed to read SCSI address: " + ex.ToString());
                    }

                    try
                    {
                        writeField("DeviceNumber", string.Format("{0}", device.GetDisplayName()));
                    }
                    catch (Exception ex)
                    {
                        writeLine("Failed to read storage device number: " + ex.ToString());
                    }

                    try
                    {
                        DiskTag tag = DiskTag.Read(device);

                        if (tag != null)
                            writeField("DxDiskTag", tag.TagId.ToString());
                    }
                    catch (Exception ex)
                    {
                        writeLine("Failed to read ObtaLio Disk Tag: " + ex.ToString());
                    }

                    try
                    {
                        BlockDevice.DeviceDescriptor descriptor = device.GetDeviceDescriptor();

                        Guid diskId = ComputeDiskId(descriptor);

                        // Empty means neither a qualifying identifier nor a serial number was
                        // available.
                        if (diskId.Equals(Guid.Empty))
                        {
                            writeLine("Unable to compute DxStor Disk ID for device");
                        }
                        else
                        {
                            writeField("DxStorId", diskId.ToString());
                        }

                        if (descriptor.Inquiry == null)
                        {
                            writeLine("No device descriptor reported");
                        }
                        else
                        {
                            beginSection("descriptor", "Device Descriptor");

                            writeField("VendorId", CleanString(descriptor.Inquiry.VendorId));
                            writeField("ProductId", CleanString(descriptor.Inquiry.ProductId));
                            writeField("ProductRevision", CleanString(descriptor.Inquiry.Revision));
                            writeField("SerialNumber", CleanString(descriptor.Inquiry.SerialNumber));

                            endSection();
                        }

                        if (descriptor.Identifiers == null || !descriptor.Identifiers.Any())
                        {
                            writeLine("No SCSI page 83 device identification reported");
                        }
                        else
                        {
                            int index = 0;

                            foreach (BlockDevice.IdentifierDescriptor identifier in descriptor.Identifiers)
                            {
                                beginSection("page83", string.Format("SCSI Page 83 Identification #{0}", ++index));

                                writeField("Type", identifier.IdentifierType.ToString());
                                writeField("Association", identifier.Association.ToString());
                                writeField("CodeSet", identifier.CodeSet.ToString());

                                // Identifier bytes are shown as hex, 16 per line.
                                HexDump.WriteLines(identifier.IdentifierBytes, 0, identifier.IdentifierBytes.Length, writeLine, 16);

                                endSection();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        writeLine("Failed to read device identifiers: " + ex.ToString());
                    }

                    try
                    {
                        BlockDevice.ReservationState state = device.ReadConsistentReservation();

                        System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();

                        if (state.RegisteredKeys != null)
                        {
                            // Each key is written as 16 zero-padded hex digits; for example, 0x1F
                            // becomes 000000000000001F.
                            foreach (ulong key in state.RegisteredKeys)
                                keys.Add(key.ToString("X16"));
                        }

                        beginSection("reservation", "SCSI Reservation State");

                        writeField("Generation", state.Generation.ToString());
                        writeField("Keys", string.Join(", ", keys));
                        writeField("OwnerKey", state.ReservationKey.ToString("X16"));
                        writeField("Type", ReservationTypeName(state.ReservationType));
                        writeField("Scope", state.ReservationScope.ToString());

                        endSection();
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        // This error code, like sense key 5 below, is reported as reservations
                        // being unsupported rather than as a failure.
                        if (ex.ErrorCode == -2147467259)
                        {
                            writeLine("SCSI Reservations not supported");
                        }
                        else
                        {
                            writeLine("Failed to read SCSI reservation state: " + ex.ToString());
                        }
                    }
                    catch (ScsiException ex)
                    {
                        if (ex.SenseKey == 5)
                        {
                            writeLine("SCSI Reservations not supported");
                        }
                        else
                        {
                            writeLine("Failed to read SCSI reservation state: " + ex.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        writeLine("Failed to read SCSI reservation state: " + ex.ToString());
                    }

                    // LDM failures are swallowed without a line, and a disk without metadata adds
                    // no section.
                    if (includeLdm)
                    {
                        try
                        {
                            DiskGroupReader reader = DiskGroupReader.ReadFromDisk(device, null);

                            if (reader != null)
                            {
                                // Loaded before the group, disks and volumes are read below.
                                reader.LoadFromDisk(device);

                                beginSection("ldm", "LDM Metadata");

                                if (reader.containingDisk != null)
                                    writeField("SourceDiskId", reader.containingDisk.Id.ToString());

                                writeField("HostId", reader.hostId.ToString());

                                writeField("DiskGroupId", reader.group.Id.ToString());
                                writeField("DiskGroupName", reader.group.Name);

                                foreach (Disk member in reader.group.Disks.Values)
                                {
                                    beginSection("Disk", "Disk");

                                    writeField("Id", member.Id.ToString());
                                    writeField("Name", member.Name);

                                    endSection();
                                }

                                foreach (Volume volume in reader.group.Volumes.Values)
                                {
                                    beginSection("Volume", "Volume");

                                    writeField("Id", volume.Id.ToString());
                                    // Sizes and offsets are kept in sectors and shown in bytes.
                                    // With 512-byte sectors, 2048 becomes 1048576.
                                    writeField("Size", (volume.Size * reader.sectorSize).ToString());

                                    if (!string.IsNullOrEmpty(volume.Device))
                                        writeField("MountHint", volume.Device);

                                    foreach (Component component in volume.Components)
                                    {
                                        beginSection("Component", "Volume Component");

                                        writeField("Type", component.Layout.ToString());
                                        writeField("Offset", (component.Offset * reader.sectorSize).ToString());
                                        writeField("Length", (component.Size * reader.sectorSize).ToString());

                                        // StripeSize is printed as stored, without scaling by
                                        // sectorSize, and is omitted when 0.
                                        if (component.StripeSize != 0)
                                            writeField("StripeSize", component.StripeSize.ToString());

                                        foreach (Partition partition in component.Partitions)
                                        {
                                            beginSection("Partition", "Volume Partition");

                                            writeField("DiskId", partition.Disk.Id.ToString());
                                            writeField("Offset", (partition.Offset * reader.sectorSize).ToString());
                                            writeField("Length", (partition.Size * reader.sectorSize).ToString());

                                            endSection();
                                        }

                                        endSection();
                                    }

                                    endSection();
                                }

                                endSection();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when opening the device fails or a callback throws. The full exception
                // text is written as a line.
                writeLine(ex.ToString());
            }
        }

        /// <summary>
        /// XML form of the LDM section in DescribeDevice, with values written as attributes.
        /// LoadFromDisk must already have been called on the reader.
        /// </summary>
        public static void WriteLdm(DiskGroupReader reader, System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("LDM");

            if (reader.containingDisk != null)
                writer.WriteAttributeString("SourceDiskId", reader.containingDisk.Id.ToString());

            // XmlWriter requires an element's attributes before any of its children, so each
            // element's attributes are written before its child loops.
            writer.WriteAttributeString("HostId", reader.hostId.ToString());

            writer.WriteStartElement("DiskGroup");

            writer.WriteAttributeString("Id", reader.group.Id.ToString());
            writer.WriteAttributeString("Name", reader.group.Name);

            foreach (Disk member in reader.group.Disks.Values)
            {
                writer.WriteStartElement("Disk");

                writer.WriteAttributeString("Id", member.Id.ToString());
                writer.WriteAttributeString("Name", member.Name);

                writer.WriteEndElement();
            }

            foreach (Volume volume in reader.group.Volumes.Values)
            {
                writer.WriteStartElement("Volume");

                writer.WriteAttributeString("Id", volume.Id.ToString());
                writer.WriteAttributeString("Size", (volume.Size * reader.sectorSize).ToString());

                if (!string.IsNullOrEmpty(volume.Device))
                    writer.WriteAttributeString("MountHint", volume.Device);

                foreach (Component component in volume.Components)
                {
                    writer.WriteStartElement("Component");

                    writer.WriteAttributeString("Type", component.Layout.ToString());
                    writer.WriteAttributeString("Offset", (component.Offset * reader.sectorSize).ToString());
                    writer.WriteAttributeString("Length", (component.Size * reader.sectorSize).ToString());

                    if (component.StripeSize != 0)
                        writer.WriteAttributeString("StripeSize", component.StripeSize.ToString());

                    foreach (Partition partition in component.Partitions)
                    {
                        writer.WriteStartElement("Partition");

                        writer.WriteAttributeString("DiskId", partition.Disk.Id.ToString());
                        writer.WriteAttributeString("Offset", (partition.Offset * reader.sectorSize).ToString());
                        writer.WriteAttributeString("Length", (partition.Size * reader.sectorSize).ToString());

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }

            // Closes DiskGroup, then LDM.
            writer.WriteEndElement();

            writer.WriteEndElement();
        }
    }
}

namespace DiskTool
{
    /// <summary>
    /// 32-bit FNV-1a over UTF-16 code units rather than bytes, so non-ASCII text hashes differently
    /// from byte-based FNV-1a. Null gives 0, and an empty string gives the offset basis,
    /// 2166136261.
    /// </summary>
    internal sealed class FnvHash
    {
        internal static uint Compute(string text)
        {
            uint hash = 0u;

            if (text != null)
            {
                hash = 2166136261u;

                for (int i = 0; i < text.Length; i++)
                {
                    // The multiply wraps modulo 2^32 in the default unchecked context.
                    hash = ((uint)text[i] ^ hash) * 16777619u;
                }
            }

            return hash;
        }
    }
}
