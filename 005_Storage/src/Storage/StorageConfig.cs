/*
 * Keeps an in-memory model of disks, volumes, disk groups, global settings and a sequence counter,
 * and reads and writes it as XML under a root element with disks, volumes, globalsettings and seq
 * children. Load fills the id dictionaries from XML and ends with RebuildIndexes, which derives
 * the label index, the groups and each disk's attached volumes. The Save methods work the other
 * way: they reconcile an existing XmlDocument against the dictionaries, editing only elements that
 * differ, and report whether anything changed. Save runs them in a fixed order so that the
 * sequence number only advances when disks, volumes or settings changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Storage {
  /// <summary>
  /// Disks and volumes are keyed by Guid; labels and group names are keyed by their upper-cased
  /// text, which makes those lookups case-insensitive.
  /// </summary>
  public class StorageConfig {
    /// <summary>
    /// Filled once by the static constructor at the end of the class.
    /// </summary>
    public static readonly SettingInfo[] DefaultSettings;
    /// <summary>
    /// The primary store for disks: Load, AddDisk and RemoveDisk change it, and RebuildIndexes
    /// derives the other disk lookups from it.
    /// </summary>
    private Dictionary<Guid, DiskEntry> disksById;
    /// <summary>
    /// Keys are labels upper-cased, so two disks whose labels differ only in case cannot both be
    /// indexed; disks with an empty label are never added.
    /// </summary>
    private Dictionary<string, DiskEntry> disksByLabel;
    /// <summary>
    /// Only RebuildIndexes fills this, so groups lag behind AddDisk or RemoveDisk until it runs
    /// again.
    /// </summary>
    private Dictionary<string, DiskGroup> groupsByName;
    /// <summary>
    /// The primary store for volumes, keyed by volume id.
    /// </summary>
    private Dictionary<Guid, VolumeEntry> volumesById;

    /// <summary>
    /// Setting name to value; names are matched exactly, and Load keeps the first value seen for a
    /// name.
    /// </summary>
    public Dictionary<string, string> globalSettings;
    /// <summary>
    /// Stays unchanged on Load when no seq element exists; becomes 0 when one exists but does not
    /// parse.
    /// </summary>
    public ulong sequenceNumber;
    /// <summary>
    /// The document Save writes into when it is given none; the constructors that load XML also
    /// keep it here.
    /// </summary>
    public XmlDocument Document;

    public StorageConfig() {
      InitializeCollections();
    }

    /// <summary>
    /// The input is deep-cloned first, so later edits to the caller's document do not reach
    /// Document, and the reverse.
    /// </summary>
    public StorageConfig(XmlDocument document) {
      InitializeCollections();
      Document = (XmlDocument)document.Clone();
      Load(Document);
    }

    /// <summary>
    /// A disk starts in the WriteExclusive status with an empty label and group, which is also what
    /// TryParseStatus yields for an empty status.
    /// </summary>
    public class DiskEntry {
      public Guid Id;
      public string Group;

      public string Label;
      /// <summary>
      /// Written to XML only by SaveDiskStatuses, through FormatStatus.
      /// </summary>
      public ReservationType Status;
      /// <summary>
      /// Derived data: RebuildIndexes clears and refills it from the volumes' DiskIds, so it is not
      /// saved.
      /// </summary>
      public List<VolumeEntry> AttachedVolumes;

      public DiskEntry() {
        Status = ReservationType.WriteExclusive;
        Group = string.Empty;
        this.Label = string.Empty;
        AttachedVolumes = new List<VolumeEntry>();
      }
    }

    /// <summary>
    /// Links a volume to mount paths and to disks by id; ids with no matching disk are kept but
    /// attach to nothing.
    /// </summary>
    public class VolumeEntry {
      public Guid Id;
      /// <summary>
      /// Holds canonical paths, either drive-letter or starting with '/'; Save writes the first
      /// kind as mount and the second as mount-linux.
      /// </summary>
      public List<string> MountPaths;
      public List<Guid> DiskIds;

      public VolumeEntry() {
        MountPaths = new List<string>();
        DiskIds = new List<Guid>();
      }
    }

    /// <summary>
    /// A group is built by RebuildIndexes, with the disk list and the name spelling of the first
    /// disk met that has that group.
    /// </summary>
    public class DiskGroup {
      public string Name;
      public List<DiskEntry> Disks;

      public DiskGroup(string name) {
        Name = name;
        Disks = new List<DiskEntry>();
      }
    }

    /// <summary>
    /// The file object fills a new document, which becomes Document and is then loaded.
    /// </summary>
    internal StorageConfig(Storage2.XmlFile file) {
      InitializeCollections();
      Document = new XmlDocument();
      file.LoadXml(Document);
      Load(Document);
    }

    private void InitializeCollections() {
      disksById = new Dictionary<Guid, DiskEntry>();
      disksByLabel = new Dictionary<string, DiskEntry>();
      groupsByName = new Dictionary<string, DiskGroup>();
      volumesById = new Dictionary<Guid, VolumeEntry>();
      globalSettings = new Dictionary<string, string>();
    }

    /// <summary>
    /// Rebuilds every derived index from disksById and volumesById. It needs labels unique when
    /// upper-cased, because Dictionary.Add throws on a duplicate key, and a non-null Group on each
    /// disk.
    /// </summary>
    public void RebuildIndexes() {
      disksByLabel.Clear();
      groupsByName.Clear();

      // Disks with an empty Group all land in one group whose name is the empty string.
      foreach (var disk in disksById.Values) {
        if (!string.IsNullOrEmpty(disk.Label))
          disksByLabel.Add(disk.Label.ToUpper(), disk);

        DiskGroup group;
        // Upper-casing the key merges groups like "Sql" and "SQL"; the DiskGroup keeps the
        // spelling of the first disk found.
        if (!groupsByName.TryGetValue(disk.Group.ToUpper(), out group)) {
          group = new DiskGroup(disk.Group);
          groupsByName.Add(disk.Group.ToUpper(), group);
        }

        group.Disks.Add(disk);
        // Each disk's attached volumes are cleared in this first loop, so the volume loop below
        // must run after it has finished.
        disk.AttachedVolumes.Clear();
      }

      // A volume listing disk ids A and B is added to the AttachedVolumes of both A and B; ids not
      // present in disksById are skipped.
      foreach (var volume in volumesById.Values) {
        if (volume.DiskIds != null) {
          foreach (var diskId in volume.DiskIds) {
            if (disksById.TryGetValue(diskId, out var disk))
              disk.AttachedVolumes.Add(volume);
          }
        }
      }
    }

    /// <summary>
    /// Leaves globalSettings, sequenceNumber and Document as they are.
    /// </summary>
    public void Clear() {
      disksById.Clear();
      disksByLabel.Clear();
      volumesById.Clear();
      groupsByName.Clear();
    }

    public IEnumerable<DiskEntry> Disks() => disksById.Values;

    public IEnumerable<VolumeEntry> Volumes() => volumesById.Values;

    public IEnumerable<DiskGroup> Groups() => groupsByName.Values;

    public bool TryGetDisk(Guid id, out DiskEntry disk) => disksById.TryGetValue(id, out disk);

    /// <summary>
    /// The label is upper-cased like the stored keys, so "data1" finds a disk labelled "DATA1"; a
    /// null label throws.
    /// </summary>
    public bool TryGetDiskByLabel(string label, out DiskEntry disk) => disksByLabel.TryGetValue(label.ToUpper(), out disk);

    /// <summary>
    /// Only the id and label indexes are updated here; group membership and AttachedVolumes wait
    /// until RebuildIndexes runs.
    /// </summary>
    public void AddDisk(DiskEntry disk) {
      disksById.Add(disk.Id, disk);
      if (!string.IsNullOrEmpty(disk.Label))
        disksByLabel.Add(disk.Label.ToUpper(), disk);
    }

    /// <summary>
    /// The disk is looked up first so its label key can be dropped too; an unknown id changes
    /// nothing.
    /// </summary>
    public void RemoveDisk(Guid id) {
      if (disksById.TryGetValue(id, out var disk) && !string.IsNullOrEmpty(disk.Label))
        disksByLabel.Remove(disk.Label.ToUpper());
      disksById.Remove(id);
    }

    public bool TryGetVolume(Guid id, out VolumeEntry volume) => volumesById.TryGetValue(id, out volume);

    public void AddVolume(VolumeEntry volume) => volumesById.Add(volume.Id, volume);

    public void RemoveVolume(Guid id) => volumesById.Remove(id);

    public bool TryGetGroup(string name, out DiskGroup group) => groupsByName.TryGetValue(name.ToUpper(), out group);

    /// <summary>
    /// Merges the XML into the current contents without clearing them, so an id, label or setting
    /// name already present keeps its earlier entry. The document must have a root element.
    /// Malformed child entries are skipped rather than reported.
    /// </summary>
    public void Load(XmlDocument document) {
      XmlElement disksElement = (XmlElement)document.DocumentElement.SelectSingleNode("disks");

      if (disksElement != null) {
        foreach (XmlNode node in disksElement.ChildNodes) {
          if (!(node is XmlElement))
            continue;

          XmlElement element = (XmlElement)node;

          // A disk element without an id attribute, or whose id is not a Guid, is skipped
          // entirely.
          if (element.Name != "disk" || !element.HasAttribute("id") || !Guid.TryParse(element.GetAttribute("id"), out var id))
            continue;

          DiskEntry disk = new DiskEntry();
          disk.Id = id;

          /* set status */
          if (element.HasAttribute("status") && TryParseStatus(element.GetAttribute("status"), out var status))
            disk.Status = status;

          /* set label */
          if (element.HasAttribute("label")) {
            string label = element.GetAttribute("label");
            // A label that fails IsValidLabel is dropped, but the disk itself is still loaded.
            if (IsValidLabel(label)) {
              // If another disk already holds this label in any case, this disk loads with an
              // empty label instead.
              if (!disksByLabel.ContainsKey(label.ToUpper()))
                disk.Label = label;
            }
          }

          /* set group */
          if (element.HasAttribute("group"))
            disk.Group = element.GetAttribute("group");

          // A repeated disk id keeps the first entry; this test comes after the label check, so a
          // skipped duplicate never claims a label.
          if (disksById.ContainsKey(disk.Id))
            continue;

          disksById.Add(disk.Id, disk);
          if (!string.IsNullOrEmpty(disk.Label))
            disksByLabel.Add(disk.Label.ToUpper(), disk);
        }
      }

      XmlElement volumesElement = (XmlElement)document.DocumentElement.SelectSingleNode("volumes");

      if (volumesElement != null) {
        foreach (XmlNode node in volumesElement.ChildNodes) {
          if (!(node is XmlElement))
            continue;

          XmlElement element = (XmlElement)node;

          if (element.Name != "volume" || !element.HasAttribute("id") || !Guid.TryParse(element.GetAttribute("id"), out var id))
            continue;

          VolumeEntry volume = new VolumeEntry();
          volume.Id = id;

          // Mount paths are deduplicated within one volume by the upper-cased key, not by the
          // stored text.
          HashSet<string> seenPaths = new HashSet<string>();

          // A volume may keep at most one drive-root mount such as "D:\"; any later root in the
          // same volume is ignored.
          bool hasDriveRoot = false;
          foreach (XmlNode childNode in element.ChildNodes) {
            if (!(childNode is XmlElement))
              continue;

            XmlElement child = (XmlElement)childNode;
            if (child.Name == "mount" || child.Name == "mount-linux") {
              // Both element names are read the same way; CanonicalizePath returns null for paths
              // that are neither drive-letter nor starting with '/', and those are skipped.
              string path = CanonicalizePath(child.InnerText);

              if (string.IsNullOrEmpty(path))
                continue;

              // For drive-letter paths the whole string is upper-cased, so "c:\Data" and "C:\DATA"
              // collide; paths starting with '/' are compared with their case.
              string key = UppercaseDriveLetter(path);
              if (seenPaths.Contains(key))
                continue;

              // The check uses the canonical form, so "e:" has already become "e:\" and then "E:\"
              // before it is tested.
              bool isDriveRoot = IsDriveRoot(key);
              if (isDriveRoot) {
                if (hasDriveRoot)
                  continue;

                hasDriveRoot = true;
              }

              volume.MountPaths.Add(path);
              seenPaths.Add(key);
            }

            else if (child.Name == "disk") {
              // Repeated disk ids inside one volume are kept once, in the order they first appear.
              if (child.HasAttribute("id") && Guid.TryParse(child.GetAttribute("id"), out var diskId) && !volume.DiskIds.Contains(diskId)) {
                volume.DiskIds.Add(diskId);
              }
            }
          }

          // As with disks, a repeated volume id keeps the first volume parsed.
          if (volumesById.ContainsKey(volume.Id))
            continue;

          volumesById.Add(volume.Id, volume);
        }
      }

      XmlElement settingsElement = (XmlElement)document.DocumentElement.SelectSingleNode("globalsettings");

      if (settingsElement != null) {
        foreach (XmlNode node in settingsElement.ChildNodes) {
          if (!(node is XmlElement))
            continue;

          XmlElement element = (XmlElement)node;
          // A setting needs a name attribute; a missing value attribute gives an empty string.
          if (element.Name != "setting" || !element.HasAttribute("name"))
            continue;

          string name = element.GetAttribute("name");
          string value = string.Empty;

          if (element.HasAttribute("value"))
            value = element.GetAttribute("value");

          // The first occurrence of a name wins, and names that differ only in case are separate
          // settings.
          if (!globalSettings.ContainsKey(name))
            globalSettings.Add(name, value);
        }
      }

      XmlElement sequenceElement = (XmlElement)document.DocumentElement.SelectSingleNode("seq");

      if (sequenceElement != null) {
        // TryParse sets its out value to 0 on failure, and the assignment repeats that.
        if (!ulong.TryParse(sequenceElement.InnerText, out sequenceNumber))
          sequenceNumber = 0;
      }

      // Runs after all disks and volumes are in, so labels, groups and attached volumes reflect
      // the merged contents.
      RebuildIndexes();
    }

    public void LoadXml(string xml) {
      XmlDocument document = new XmlDocument();
      document.LoadXml(xml);
      Load(document);
    }

    internal void Load(Storage2.XmlFile file) {
      XmlDocument document = new XmlDocument();
      file.LoadXml(document);
      Load(document);
    }

    /// <summary>
    /// Matching is case-insensitive. An empty or null status is valid and maps to WriteExclusive,
    /// the DiskEntry default. Unknown text returns false with None, and Load then keeps the
    /// default.
    /// </summary>
    internal static bool TryParseStatus(string text, out ReservationType status) {
      // "disabled", "active", "passive" and "readonly" map to Reserved2, ExclusiveAccess,
      // Reserved4 and WriteExclusiveRegistrants.
      if (string.IsNullOrEmpty(text)) {
        status = ReservationType.WriteExclusive;
        return true;
      }
      else if (text.Equals("disabled", StringComparison.OrdinalIgnoreCase)) {
        status = ReservationType.Reserved2;
        return true;
      }
      else if (text.Equals("active", StringComparison.OrdinalIgnoreCase)) {
        status = ReservationType.ExclusiveAccess;
        return true;
      }
      else if (text.Equals("passive", StringComparison.OrdinalIgnoreCase)) {
        status = ReservationType.Reserved4;
        return true;
      }
      else if (text.Equals("readonly", StringComparison.OrdinalIgnoreCase)) {
        status = ReservationType.WriteExclusiveRegistrants;
        return true;
      }
      else {
        status = ReservationType.None;
        return false;
      }
    }

    /// <summary>
    /// The reverse of TryParseStatus: "active" parses to ExclusiveAccess, which formats as
    /// "Active". Any other status, WriteExclusive included, gives "", and SetOrRemoveAttribute then
    /// removes the status attribute.
    /// </summary>
    internal static string FormatStatus(ReservationType status) {
      switch (status) {
        case ReservationType.ExclusiveAccess:
          return "Active";

        case ReservationType.Reserved2:
          return "Disabled";

        case ReservationType.Reserved4:
          return "Passive";

        case ReservationType.WriteExclusiveRegistrants:
          return "Readonly";

        default:
          return "";
      }
    }

    /// <summary>
    /// Produces the comparison key for mount paths: "c:\data" becomes "C:\DATA", "/mnt/x" is
    /// returned as it is, and null or empty input gives null.
    /// </summary>
    public static string UppercaseDriveLetter(string path) {
      if (string.IsNullOrEmpty(path))
        return null;

      else if (IsDriveLetterPath(path))
        return path.ToUpper();
      else
        return path;
    }

    public static string NormalizeMountPath(string path) => UppercaseDriveLetter(CanonicalizePath(path));

    /// <summary>
    /// Collapses "." and ".." segments and empty segments for both path styles; a ".." at the root
    /// is dropped, so "/a/../../b" gives "/b".
    /// </summary>
    public static string CanonicalizePath(string path) {
      if (IsUnixPath(path)) {

        // "/a/./b/../c" splits into a, ., b, .., c, which leaves segments a and c and returns
        // "/a/c"; "/" alone returns "/".
        string[] parts = path.Substring(1).Split('/');
        List<string> segments = new List<string>();

        foreach (string part in parts) {
          if (string.IsNullOrEmpty(part) || part == ".") {
            continue;
          }

          // Each ".." pops the last kept segment.
          if (part == "..") {
            if (segments.Count > 0)
              segments.RemoveAt(segments.Count - 1);
          }
          else {
            segments.Add(part);
          }
        }
        return "/" + string.Join("/", segments);
      }
      else if (IsDriveLetterPath(path)) {
        // "C:" and "C:\" both return "C:\"; the letter's case is left as it is.
        if (IsDriveRoot(path)) {
          if (path[path.Length - 1] != '\\') {
            path += "\\";
          }

          return path;
        }
        else {
          // The root is always "X:\", so the relative form "C:foo" becomes "C:\foo", and
          // "C:\a\..\b\" becomes "C:\b".
          string root = path.Substring(0, 2) + "\\";
          string[] parts = path.Substring(2).Split('\\');
          List<string> segments = new List<string>();

          foreach (string part in parts) {
            if (string.IsNullOrEmpty(part) || part == ".") {
              continue;
            }

            if (part == "..") {
              if (segments.Count > 0)
                segments.RemoveAt(segments.Count - 1);
            }
            else {
              segments.Add(part);
            }
          }
          return root + string.Join("\\", segments);
        }
      }
      else
        return null;
    }

    /// <summary>
    /// Needs a letter and a colon as the first two characters; nothing after them is checked.
    /// </summary>
    public static bool IsDriveLetterPath(string path) => !string.IsNullOrEmpty(path) && path.Length > 1 && char.IsLetter(path[0]) && path[1] == ':';

    public static bool IsUnixPath(string path) => !string.IsNullOrEmpty(path) && path[0] == '/';

    public static bool IsAbsolutePath(string path) => IsDriveLetterPath(path) || IsUnixPath(path);

    /// <summary>
    /// True only for "X:" or "X:\": length 2, or length 3 ending in a backslash.
    /// </summary>
    public static bool IsDriveRoot(string path) => !string.IsNullOrEmpty(path) && path.Length > 1 && char.IsLetter(path[0]) && path[1] == ':' && path.Length < 4 && (path.Length < 3 || path[2] == '\\');

    /// <summary>
    /// A label must be 1 to 32 characters and contain none of '!', ',', '|' or '\'.
    /// </summary>
    internal static bool IsValidLabel(string label) {
      string invalidChars = "!,|\\";

      if (string.IsNullOrEmpty(label) || label.Length > 32)
        return false;

      foreach (var invalidChar in invalidChars) {
        if (label.Contains(invalidChar))
          return false;
      }

      return true;
    }

    /// <summary>
    /// A document with no root gets an empty storage root, so the Save methods can always look up
    /// children of DocumentElement.
    /// </summary>
    private void EnsureRoot(XmlDocument document) {
      if (document.DocumentElement == null) {
        document.LoadXml("<?xml version=\"1.0\" ?><storage />");
      }
    }

    /// <summary>
    /// Returns true only when the element was actually modified, which lets callers OR the results
    /// into a change flag.
    /// </summary>
    private bool SetOrRemoveAttribute(XmlElement element, string name, string value, bool keepEmpty = false) {
      // With keepEmpty set, an empty or null value is written as an empty attribute instead of
      // removing it.
      if (!string.IsNullOrEmpty(value) | keepEmpty) {
        if (value == null)
          value = string.Empty;

        if (!element.HasAttribute(name) || element.GetAttribute(name) != value) {
          element.SetAttribute(name, value);
          return true;
        }
      }
      else if (element.HasAttribute(name)) {
        element.RemoveAttribute(name);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Reconciles the disks and volumes sections with the dictionaries. Existing elements for known
    /// ids are updated in place, elements for unknown or repeated ids are removed, and missing ids
    /// are appended. Children not named disk or volume, or lacking a valid id, are left untouched.
    /// Disk status is left to SaveDiskStatuses.
    /// </summary>
    public bool SaveDisksAndVolumes(XmlDocument document) {
      bool changed = false;

      EnsureRoot(document);

      // disks
      XmlElement disksElement = (XmlElement)document.DocumentElement.SelectSingleNode("disks");

      if (disksElement == null) {
        disksElement = document.CreateElement("disks");
        document.DocumentElement.AppendChild(disksElement);
        changed = true;
      }

      // Starts with every known id and loses one as each matching element is found; what remains
      // needs a new element.
      var missingDisks = new HashSet<Guid>(disksById.Keys);
      var staleElements = new List<XmlElement>();

      foreach (XmlNode node in disksElement.ChildNodes) {

        if (!(node is XmlElement))
          continue;

        XmlElement element = (XmlElement)node;
        if (element.Name != "disk" || !element.HasAttribute("id") || !Guid.TryParse(element.GetAttribute("id"), out var id))
          continue;

        // An id already removed from the set was matched by an earlier element, so a second
        // element for the same disk is treated as stale.
        if (!missingDisks.Contains(id) || !disksById.TryGetValue(id, out var disk)) {
          staleElements.Add(element);
          continue;
        }

        missingDisks.Remove(id);
        // The label is kept as an empty attribute when blank, while the group attribute is removed
        // when blank.
        changed |= SetOrRemoveAttribute(element, "label", disk.Label, true);
        changed |= SetOrRemoveAttribute(element, "group", disk.Group);
      }

      // Stale elements are collected during the loop and removed afterwards, so the child list is
      // not altered while it is being enumerated.
      if (staleElements.Any()) {
        foreach (var stale in staleElements)
          disksElement.RemoveChild(stale);
        staleElements.Clear();
        changed = true;
      }

      if (missingDisks.Any()) {
        foreach (Guid id in missingDisks) {
          DiskEntry disk = disksById[id];

          XmlElement element = document.CreateElement("disk");
          element.SetAttribute("id", disk.Id.ToString());
          // New disk elements always carry a label attribute, possibly empty, which matches how
          // existing ones are updated above.
          element.SetAttribute("label", disk.Label);

          if (!string.IsNullOrEmpty(disk.Group))
            element.SetAttribute("group", disk.Group);

          disksElement.AppendChild(element);
        }

        changed = true;
      }

      // volumes
      var missingVolumes = new HashSet<Guid>(volumesById.Keys);
      // The same stale list is reused here; it was cleared after the disk section.
      var volumesElement = (XmlElement)document.DocumentElement.SelectSingleNode("volumes");

      if (volumesElement == null) {
        volumesElement = document.CreateElement("volumes");
        document.DocumentElement.AppendChild(volumesElement);
        changed = true;
      }

      // Enumerating the element goes through its child nodes, as ChildNodes does in the disk loop.
      foreach (XmlNode node in volumesElement) {
        if (!(node is XmlElement))
          continue;

        XmlElement element = (XmlElement)node;
        if (element.Name != "volume" || !element.HasAttribute("id") || !Guid.TryParse(element.GetAttribute("id"), out var id))
          continue;

        // As for disks, an unknown id or a second element for the same volume id marks the element
        // stale.
        if (!missingVolumes.Contains(id) || !volumesById.TryGetValue(id, out var volume)) {
          staleElements.Add(element);
          continue;
        }

        missingVolumes.Remove(id);

        HashSet<string> windowsMounts = new HashSet<string>();
        HashSet<string> linuxMounts = new HashSet<string>();

        // Paths are sorted by style so each one is matched only against the element name it is
        // saved under; a path of neither style is not written.
        if (volume.MountPaths != null) {
          foreach (string path in volume.MountPaths) {
            if (IsDriveLetterPath(path)) {
              windowsMounts.Add(path);
            }
            else if (IsUnixPath(path)) {
              linuxMounts.Add(path);
            }
          }
        }

        HashSet<Guid> diskIds = volume.DiskIds != null ? new HashSet<Guid>(volume.DiskIds) : new HashSet<Guid>();

        List<XmlElement> staleChildren = new List<XmlElement>();

        foreach (XmlNode childNode in element.ChildNodes) {
          if (!(childNode is XmlElement))
            continue;

          XmlElement child = (XmlElement)childNode;
          switch (child.Name) {
            case "mount":
              // Matching is on the exact stored text, so a mount whose text differs only in case
              // from the stored path is removed and re-added.
              var windowsPath = child.InnerText;
              if (windowsMounts.Contains(windowsPath))
                windowsMounts.Remove(windowsPath);
              else
                staleChildren.Add(child);
              break;

            case "mount-linux":
              var linuxPath = child.InnerText;
              if (linuxMounts.Contains(linuxPath))
                linuxMounts.Remove(linuxPath);
              else
                staleChildren.Add(child);
              break;

            case "disk":
              if (child.HasAttribute("id") && Guid.TryParse(child.GetAttribute("id"), out var childDiskId) && diskIds.Contains(childDiskId))
                diskIds.Remove(childDiskId);
              else
                staleChildren.Add(child);
              break;

            // Children with other names are neither matched nor removed.
            default:
              continue;
          }
        }

        // Stale children go before the missing entries are appended, so each mount and disk link
        // appears once afterwards.
        if (staleChildren.Any()) {
          foreach (XmlElement stale in staleChildren)
            element.RemoveChild(stale);
          changed = true;
        }

        foreach (string path in windowsMounts) {
          XmlElement mount = document.CreateElement("mount");
          mount.InnerText = path;
          element.AppendChild(mount);

          changed = true;
        }

        foreach (string path in linuxMounts) {
          XmlElement mount = document.CreateElement("mount-linux");
          mount.InnerText = path;
          element.AppendChild(mount);

          changed = true;
        }

        // Whatever is left in the three sets was not present in the document and is appended at
        // the end of the volume element.
        foreach (Guid diskId in diskIds) {
          XmlElement diskElement = document.CreateElement("disk");
          diskElement.SetAttribute("id", diskId.ToString());
          element.AppendChild(diskElement);

          changed = true;
        }
      }

      // Removes volume elements found stale in the loop, after enumeration has finished.
      if (staleElements.Any()) {
        foreach (XmlElement stale in staleElements)
          volumesElement.RemoveChild(stale);
        staleElements.Clear();

        changed = true;
      }

      // New volumes write their mount and disk children in list order; paths of neither style are
      // skipped.
      if (missingVolumes.Any()) {
        foreach (Guid id in missingVolumes) {
          VolumeEntry volume = volumesById[id];
          XmlElement element = document.CreateElement("volume");
          element.SetAttribute("id", volume.Id.ToString());

          if (volume.MountPaths != null) {
            foreach (string path in volume.MountPaths) {
              XmlElement mount;

              if (IsDriveLetterPath(path))
                mount = document.CreateElement("mount");
              else if (IsUnixPath(path))
                mount = document.CreateElement("mount-linux");
              else
                continue;

              mount.InnerText = path;
              element.AppendChild(mount);
            }
          }
          if (volume.DiskIds != null) {
            foreach (Guid diskId in volume.DiskIds) {
              XmlElement diskElement;
              diskElement = document.CreateElement("disk");
              diskElement.SetAttribute("id", diskId.ToString());
              element.AppendChild(diskElement);
            }
          }

          volumesElement.AppendChild(element);
        }

        changed = true;
      }

      return changed;
    }

    /// <summary>
    /// Makes the globalsettings section hold exactly one setting element per entry in
    /// globalSettings. Unlike the disks and volumes sections, any child that is not a setting with
    /// a known, not yet seen name is removed.
    /// </summary>
    public bool SaveGlobalSettings(XmlDocument document) {
      bool changed = false;
      EnsureRoot(document);

      // global-settings
      XmlElement settingsElement = (XmlElement)document.DocumentElement.SelectSingleNode("globalsettings");

      if (settingsElement == null) {
        // With no section and no settings nothing is created, and false is returned.
        if (!globalSettings.Any())
          return false;

        settingsElement = document.CreateElement("globalsettings");
        document.DocumentElement.AppendChild(settingsElement);
        changed = true;
      }

      var missingSettings = new HashSet<string>(globalSettings.Keys);
      var staleElements = new List<XmlElement>();

      foreach (XmlNode node in settingsElement.ChildNodes) {
        if (!(node is XmlElement))
          continue;

        XmlElement element = (XmlElement)node;
        string name;

        // The assignment to name happens only when the first two tests pass; a repeated name is no
        // longer in the set and counts as stale.
        if (element.Name != "setting" || !element.HasAttribute("name") || !missingSettings.Contains(name = element.GetAttribute("name"))) {
          staleElements.Add(element);
          continue;
        }

        missingSettings.Remove(name);
        string value = globalSettings[name];

        bool differs = false;

        // A missing value attribute and an empty value count as equal, so no empty attribute is
        // added for them.
        if (element.HasAttribute("value")) {
          String current = element.GetAttribute("value");

          if (current != value)
            differs = true;

        }
        else if (!string.IsNullOrEmpty(value))
          differs = true;

        if (differs) {
          element.SetAttribute("value", value);
          changed = true;
        }
      }

      // Removal waits until the enumeration is over, as in SaveDisksAndVolumes.
      if (staleElements.Any()) {
        changed = true;

        foreach (var stale in staleElements)
          settingsElement.RemoveChild(stale);
      }

      if (missingSettings.Any()) {
        changed = true;

        // New settings always get a value attribute, even when the value is empty.
        foreach (var name in missingSettings) {
          var value = globalSettings[name];
          XmlElement element = document.CreateElement("setting");
          element.SetAttribute("name", name);
          element.SetAttribute("value", value);
          settingsElement.AppendChild(element);
        }
      }

      return changed;
    }

    /// <summary>
    /// Writes each disk's status onto elements that already exist; it never adds or removes disk
    /// elements, so it relies on SaveDisksAndVolumes having run first for new disks.
    /// </summary>
    public bool SaveDiskStatuses(XmlDocument document) {
      bool changed = false;

      EnsureRoot(document);

      // disks
      XmlElement disksElement = (XmlElement)document.DocumentElement.SelectSingleNode("disks");

      if (disksElement != null) {
        foreach (XmlNode node in disksElement.ChildNodes) {
          if (!(node is XmlElement))
            continue;

          XmlElement element = (XmlElement)node;
          if (element.Name != "disk" || !element.HasAttribute("id") || !Guid.TryParse(element.GetAttribute("id"), out var id))
            continue;

          if (!disksById.TryGetValue(id, out var disk))
            continue;

          // A status whose FormatStatus text is empty removes the attribute rather than writing an
          // empty one.
          changed |= SetOrRemoveAttribute(element, "status", FormatStatus(disk.Status));
        }
      }

      return changed;
    }

    /// <summary>
    /// A newly created seq element has empty text, and a ulong never formats as empty, so creating
    /// it always reports a change.
    /// </summary>
    public bool SaveSequence(XmlDocument document) {
      bool changed = false;
      EnsureRoot(document);

      // seq
      XmlElement sequenceElement = (XmlElement)document.DocumentElement.SelectSingleNode("seq");

      if (sequenceElement == null) {
        sequenceElement = document.CreateElement("seq");
        document.DocumentElement.AppendChild(sequenceElement);
      }

      // The comparison is on text, so "007" in the document is rewritten as "7" and counts as a
      // change.
      if (sequenceElement.InnerText != sequenceNumber.ToString()) {
        sequenceElement.InnerText = sequenceNumber.ToString();
        changed = true;
      }

      return changed;
    }

    /// <summary>
    /// With no document given, Document is used, and one is created and stored there if it is null.
    /// </summary>
    public bool Save(XmlDocument document = null, bool incrementSequence = false) {
      if (document == null)
        document = Document ?? (Document = new XmlDocument());

      bool changed = false;

      changed |= SaveDisksAndVolumes(document);
      changed |= SaveGlobalSettings(document);
      // The increment happens after the disks, volumes and settings pass and before seq is
      // written, so a change there is saved with the new number, while a status-only change never
      // advances it.
      if (changed && incrementSequence)
        sequenceNumber++;
      // Runs after SaveDisksAndVolumes so disk elements it just added also get their status
      // attribute.
      changed |= SaveDiskStatuses(document);
      changed |= SaveSequence(document);

      return changed;
    }

    public static StorageConfig FromXml(XmlDocument document) => new StorageConfig(document);

    /// <summary>
    /// Saves into a copy of Document, or into a new document, so serializing leaves Document and
    /// sequenceNumber unchanged.
    /// </summary>
    public override string ToString() {
      XmlDocument document;

      // Clone is a deep copy of the XmlDocument, so Save only edits the copy.
      if (Document != null)
        document = (XmlDocument)Document.Clone();
      else
        document = new XmlDocument();
      Save(document);
      using (XmlStringWriter writer = new XmlStringWriter()) {
        document.Save(writer);
        return writer.ToString();
      }
    }

    /// <summary>
    /// Builds the nine built-in setting descriptions, with all defaults held as strings alongside a
    /// type name; four of them are marked internal.
    /// </summary>
    static StorageConfig() {
      DefaultSettings = new SettingInfo[] {
            new SettingInfo() { Id = "timeout.io", Name = "IoTimeout", Category = "Timeouts", Type = "int", DefaultValue = "15",
                      Tags = "STO", Notes = "dxstor", Description = "The timeout period for an I/O API call to complete, in seconds." },

            new SettingInfo() { Id = "timeout.volume", Name = "VolumeTimeout", Category = "Timeouts", Type = "int", DefaultValue = "15",
                      Tags = "STO", Notes = "dxstor", Description = "The timeout period for a volume PnP device to appear before the disk is set to the online state, in seconds." },

            new SettingInfo() { Id = "timeout.dismount", Name = "DismountTimeout", Category = "Timeouts", Type = "int", DefaultValue = "15",
                      Tags = "STO", Notes = "dxstor", Description = "The timeout period for volume file handles to close before performing a forced dismount, in seconds." },

            new SettingInfo() { Id = "timeout.vdsassoc", Name = "VdsWait", Category = "Timeouts", Type = "int", DefaultValue = "15",
                      Tags = "STO", Notes = "dxstor", Description = "The duration the system will wait for the virtual disk service (VDS) to notice a PnP-enumerated disk and report it, in seconds." },

            new SettingInfo() { Id = "interval.reservationcheck", Name = "IntervalReservationCheck", Category = "Sampling Intervals", Type = "int", DefaultValue = "5",
                      Tags = "STO", Notes = "dxstor", Description = "The timeout period for a SCSI-3 persistent reservation check to complete, in seconds." },

            new SettingInfo() { Id = "disktag.enabled", Name = "DiskTagEnable", Category = "Storage Management", Type = "bool", DefaultValue = "true",
                      Tags = "STO", Notes = "dxstor", Description = "Whether disk tags will be read and written on managed disks.", IsInternal = true },
            new SettingInfo() { Id = "disktag.mbroffset", Name = "DiskTagMBROffset", Category = "Storage Management", Type = "int", DefaultValue = "13",
                      Tags = "STO", Notes = "dxstor", Description = "Offset into an MBR-formatted disk to write the disk tag, in sectors.", IsInternal = true },

            new SettingInfo() { Id = "fencing.enabled", Name = "FencingEnabled", Category = "Storage Management", Type = "bool", DefaultValue = "true",
                      Tags = "STO", Notes = "dxstor", Description = "Whether to use SCSI-3 persistent reservations for storage fencing.", IsInternal = true },

            new SettingInfo() { Id = "dynamicdisk.enabled", Name = "DynamicDiskEnabled", Category = "Storage Management", Type = "bool", DefaultValue = "false",
                      Tags = "STO", Notes = "dxstor", Description = "Whether creation of Windows LDM dynamic disks is enabled or not.", IsInternal = true }
      };
    }
  }
}
