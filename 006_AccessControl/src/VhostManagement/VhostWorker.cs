/*
 * Runs the vhost commands of the "VH" service. Each CommandAttribute handler reads its arguments
 * into fields and calls a matching Execute method. That method opens the XML config at configPath
 * through a writer handle, hands it to LoadConfiguration via ApplyDocument, edits the vhost's vip,
 * ilbport and nodes children, and passes the document to SaveConfiguration. Commands that change
 * where a vhost runs also gather per-child workers into a VhostScope; the workers update their
 * elements before the save and act after the handle is released. Address binding pings first, adds
 * VIPs by API with an /sbin/ip fallback, waits for duplicate-address detection and sends
 * gratuitous ARP.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using App.Caching;
using AccessControl;
using Logging;
using Server;

namespace VhostManagement {
    public class VhostWorker : ServiceBase {
        /// <summary>
        /// Raw comma-separated node list exactly as the command gave it. SplitNames upper-cases and
        /// splits it each time it is needed.
        /// </summary>
        private string nodes;
        /// <summary>
        /// Parsed VIP list used by BindAddresses and UnbindAddresses. Several methods reassign Vips
        /// from a vip element before unbinding, so this field holds whichever vhost's addresses
        /// were loaded last.
        /// </summary>
        private List<VirtualAddress> vips;
        /// <summary>
        /// Ports set by the IlbPorts setter. The field stays null until the setter runs; the getter
        /// treats null and an empty list alike.
        /// </summary>
        private List<int> ilbPorts;
        /// <summary>
        /// Usually set through NodeName, which upper-cases it. Stop and freeze paths assign it
        /// straight from a config attribute instead.
        /// </summary>
        private string nodeName = string.Empty;
        private int priority = 0;
        /// <summary>
        /// Seconds that DetectDuplicateAddresses turns into a retry count of twice this value at
        /// 500 ms per retry. The default 4 gives 8 passes. The delay.startnode setting can override
        /// it.
        /// </summary>
        private double startNodeDelay = 4d;
        /// <summary>
        /// Seconds ExecuteStopNode sleeps after at least one address was unbound. The default 2
        /// becomes Thread.Sleep(2000). The delay.stopnode setting can override it.
        /// </summary>
        private double stopNodeDelay = 2d;
        /// <summary>
        /// When false, BindAddresses skips the gratuitous ARP announcements and the one-second
        /// pause after them. Set from garp.enable.
        /// </summary>
        private bool garpEnabled = true;
        private bool autoFailback = false;
        /// <summary>
        /// Cleared at the start of each Execute method and set again when it finishes, including on
        /// failure through the finally blocks.
        /// </summary>
        private bool isComplete = false;

        public string Nodes {
            get {
                return this.nodes;
            }
            set {
                this.nodes = value;
            }
        }

        /// <summary>
        /// The getter formats with VirtualAddress.Format, and that text is what gets written into
        /// vip elements. The setter replaces the whole list with VirtualAddress.Parse of the text.
        /// </summary>
        public string Vips {
            get {
                return VirtualAddress.Format(this.vips);
            }
            set {
                this.vips = VirtualAddress.Parse(value);
            }
        }

        /// <summary>
        /// Returns "" when no ports are held, so callers can treat an empty string as "no ilbport
        /// element". For example, ports [80, 443] become "80,443".
        /// </summary>
        public string IlbPorts {
            get {
                if (this.ilbPorts == null || this.ilbPorts.Count == 0)
                    return "";

                return string.Join(",", this.ilbPorts);
            }
            // Blank pieces are skipped, so "80,,443" yields [80, 443] and "" yields an empty list.
            // A non-numeric piece or a port outside 1..65535 throws. Because the list is assigned
            // only at the end, a throw leaves the previous ports unchanged.
            set {
                List<int> ports = new List<int>();

                foreach (string text in value.Split(',')) {
                    if (string.IsNullOrWhiteSpace(text))
                        continue;

                    int port;

                    if (!int.TryParse(text, out port) || port <= 0 || port > IPEndPoint.MaxPort)
                        throw new System.Exception("Invalid ILB port specified");

                    ports.Add(port);
                }

                this.ilbPorts = ports;
            }
        }

        /// <summary>
        /// Write-only setter. It upper-cases the value so it matches the upper-case name attributes
        /// the add paths write, because XPath comparison is case-sensitive. Null or empty values
        /// are stored unchanged.
        /// </summary>
        public string NodeName {
            set {
                this.nodeName = (string.IsNullOrEmpty(value) ? value : value.ToUpper());
            }
        }

        public int Priority {
            get {
                return this.priority;
            }
            set {
                this.priority = value;
            }
        }

        public bool AutoFailback {
            get {
                return this.autoFailback;
            }
            set {
                this.autoFailback = value;
            }
        }

        public bool IsComplete {
            get {
                return this.isComplete;
            }
        }

        /// <summary>
        /// Registers with ServiceBase under the "VH" code, the "vhost" name and ResourceType.vHost.
        /// </summary>
        public VhostWorker() :
            base("VH", "vhost", ResourceType.vHost, false, false) {
        }

        private static bool IsLoopback(IPAddress address) {
            return address.Equals(IPAddress.Loopback) || address.Equals(IPAddress.IPv6Loopback);
        }

        /// <summary>
        /// Arguments are vhost name, VIP list and node list. The optional fourth is the word
        /// "autofailback", the fifth a priority and the sixth ILB ports. A non-numeric priority
        /// makes Convert.ToInt32 throw out of the handler before the Execute method runs.
        /// </summary>
        [CommandAttribute("add-vhost")]
        internal void HandleAddVhost(IList<string> args) {
            this.RequireArguments(args, 3);
            this.SetVhostName(args[0]);
            this.Vips = args[1];
            this.Nodes = args[2];

            // Any other text in the fourth position sets AutoFailback to false, so a placeholder
            // word there still lets a priority and ports follow.
            if (args.Count > 3)
                this.AutoFailback = args[3].Equals("autofailback",
                    StringComparison.OrdinalIgnoreCase);

            if (args.Count > 4)
                this.Priority = Convert.ToInt32(args[4]);

            if (args.Count > 5)
                this.IlbPorts = args[5];

            // The Execute method catches its own errors, so the status reply below is always
            // added. After a failure it follows the error reply.
            this.ExecuteAddVhost();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("AddVhost completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Creates a new vhost element with its VIPs, optional ILB ports and node entries. The new
        /// vhost must not already exist, and its VIPs may not be bindable loopback addresses.
        /// </summary>
        public void ExecuteAddVhost() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4101, "[{0}] Starting add-vhost", this.vhostName);

            try {
                // Names come back upper-cased, matching the name attributes written below.
                string[] names = this.SplitNames(this.nodes);
                bool anyName = false;

                foreach (string name in names) {
                    if (!string.IsNullOrEmpty(name))
                        anyName = true;
                }

                // Rejects only a list in which every entry is empty. For example, "," splits into
                // two empty strings, so it throws here.
                if (!anyName) {
                    throw new System.Exception("Invalid parameters");
                }

                // Only bindable VIPs are checked for loopback. A non-bindable loopback address is
                // accepted and stored.
                foreach (VirtualAddress vip in this.vips) {
                    if (vip.Bindable && VhostWorker.IsLoopback(vip.Address)) {
                        throw new System.Exception("Invalid parameters");
                    }
                }

                // The lock is taken only when the local node is one of the listed nodes. If
                // AcquireLock fails, the method returns with no reply of its own, but the finally
                // block still marks completion.
                foreach (string name in names) {
                    if (name.Equals(HostUtilities.LocalNodeName(), StringComparison.OrdinalIgnoreCase)) {
                        if (!this.AcquireLock(null, 0)) {
                            return;
                        }
                    }
                }

                this.LogProgress("Updating DxVhost file", 15, 300);

                // This is the only path that opens the handle with true as its second argument. It
                // is also the only one that checks IsEmpty and seeds a new file.
                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, true, 30000)) {
                    // An empty file first gets the rss/vhosts skeleton, so Load has a root element
                    // to read.
                    if (file.IsEmpty) {
                        this.InitializeConfigFile(file);
                    }

                    XmlDocument doc = new XmlDocument();
                    file.Load(doc);
                    // At this point the new vhost does not exist yet, so ApplyDocument normally
                    // passes a null vhost element to LoadConfiguration.
                    this.ApplyDocument(doc);

                    // Stored vhost names are upper case and XPath equality is case-sensitive, so
                    // the lookup upper-cases vhostName. A match raises ResourceException 4156.
                    XmlElement existing = (XmlElement)doc.DocumentElement.
                        SelectSingleNode("vhosts/vhost[@name = \"" +
                        this.vhostName.ToUpper() + "\"]");

                    if (existing != null)
                        throw new ResourceException(4156, "[{0}] already exists.",
                                this.vhostName.ToUpper());

                    // Disabled state is kept per node name across all vhosts. A node disabled in
                    // any existing vhost is written as Disabled in the new one. For example, if B
                    // is Disabled in vhost X, adding vhost Y with nodes "A,B" gives B status
                    // Disabled.
                    HashSet<string> disabledNodes = new HashSet<string>();

                    foreach (XmlElement node in
                        doc.DocumentElement.SelectNodes(
                        "vhosts/vhost/nodes/node[@status = \"Disabled\"]")) {
                        string name = node.GetAttribute("name").ToUpper();

                        if (!disabledNodes.Contains(name))
                            disabledNodes.Add(name);
                    }

                    // The vhosts container is created on the fly if the file has a root but no
                    // container.
                    XmlNode vhosts = doc.DocumentElement.SelectSingleNode("vhosts");

                    if (vhosts == null) {
                        Console.WriteLine("vhosts is NULL");
                        vhosts = doc.DocumentElement.AppendChild(doc.CreateElement("vhosts"));
                    }

                    // The element is built as attributes name, type, priority, status and
                    // autofailback, with children vip, optional ilbport, then nodes. Later inserts
                    // rely on that child order when they place a missing element.
                    XmlElement vhost = doc.CreateElement("vhost");
                    vhost.SetAttribute("name", this.vhostName.ToUpper());
                    vhost.SetAttribute("type", "");
                    vhost.SetAttribute("priority", this.priority.ToString());

                    // A null statusText is written as an empty attribute rather than leaving the
                    // attribute out.
                    vhost.SetAttribute("status", this.statusText != null
                        ? this.statusText : "");


                    // bool.ToString writes "True" or "False", the same form set-failback writes.
                    vhost.SetAttribute("autofailback", this.autoFailback.ToString());
                    XmlElement vip = doc.CreateElement("vip");
                    vip.InnerText = this.Vips;
                    vhost.AppendChild(vip);

                    // The getter returns "" when no ports were given, so the ilbport element is
                    // added only for a non-empty list.
                    string ilbPorts = this.IlbPorts;

                    if (!string.IsNullOrEmpty(ilbPorts)) {
                        XmlElement ilbPort = doc.CreateElement("ilbport");
                        ilbPort.InnerText = ilbPorts;
                        vhost.AppendChild(ilbPort);
                    }

                    XmlElement nodes = doc.CreateElement("nodes");

                    foreach (string name in names) {
                        bool disabled = disabledNodes.Contains(name.ToUpper());
                        XmlElement node = doc.CreateElement("node");
                        node.SetAttribute("name", name.ToUpper());
                        node.SetAttribute("status", disabled ? "Disabled" : "");
                        nodes.AppendChild(node);
                    }

                    vhost.AppendChild(nodes);
                    vhosts.AppendChild(vhost);
                    // Saving happens inside the using block, so the file handle is still held
                    // while the edited document is written.
                    this.SaveConfiguration(file, doc, true);
                }

                this.LogInfo(4102,
                    "[{0}] Add vhost complete", this.vhostName);

            } catch (System.Exception ex) {
                // The failure path sets statusCode to 1 and adds a reply carrying the message. The
                // handler then adds its own status reply after this one.
                this.LogException(ex);
                this.statusCode = 1;
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;
            }
        }

        /// <summary>
        /// Takes only the vhost name.
        /// </summary>
        [CommandAttribute("remove-vhost")]
        internal void HandleRemoveVhost(IList<string> args) {
            this.RequireArguments(args, 1);
            this.SetVhostName(args[0]);

            this.ExecuteRemoveVhost();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("RemoveVhost completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Removes the first vhost element whose name matches, ignoring case. If none matches, the
        /// document is saved unchanged and no error is raised.
        /// </summary>
        public void ExecuteRemoveVhost() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4103, "[{0}] Starting remove-vhost", this.vhostName);

            try {
                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    XmlDocument doc = new XmlDocument();
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    // GetElementsByTagName searches the whole document and returns a live list.
                    // The break after removal ends enumeration as soon as the list has changed.
                    XmlNodeList vhosts = doc.GetElementsByTagName("vhost");

                    foreach (XmlNode vhost in vhosts) {
                        if (vhost.Attributes["name"].InnerText.Equals(this.vhostName,
                            StringComparison.OrdinalIgnoreCase)) {
                            vhost.ParentNode.RemoveChild(vhost);
                            break;
                        }
                    }

                    this.SaveConfiguration(file, doc, true);
                }

                this.LogInfo(4104,
                    "[{0}] Remove vhost complete", this.vhostName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.statusCode = 1;
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;
            }
        }

        /// <summary>
        /// Arguments are the vhost name and the node list that should remain.
        /// </summary>
        [CommandAttribute("update-vhost")]
        internal void HandleUpdateVhost(IList<string> args) {
            this.RequireArguments(args, 2);
            this.SetVhostName(args[0]);

            this.Nodes = args[1];

            this.ExecuteUpdateVhost();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("UpdateVhost completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Rewrites the vhost's node list so that it holds exactly the named nodes, in the given
        /// order. The existing elements and their status attributes are reused. Any name without an
        /// existing entry throws before the save, so the file is left unchanged.
        /// </summary>
        public void ExecuteUpdateVhost() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4105, "[{0}] Starting update-vhost", this.vhostName);

            try {
                string[] names = this.SplitNames(this.nodes);

                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    XmlDocument doc = new XmlDocument();
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    XmlNode vhost = doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" +
                        this.vhostName.ToUpper() + "\"]");

                    if (vhost != null) {
                        // SplitNames always returns at least one entry, so this branch always
                        // runs. An empty node argument yields one empty name, which finds no entry
                        // and throws.
                        if (Enumerable.Any(names)) {
                            XmlNode nodes = vhost.SelectSingleNode("nodes");

                            // A missing nodes container is placed after ilbport, otherwise after
                            // vip, otherwise first. This keeps the vip, ilbport, nodes order that
                            // add-vhost writes.
                            if (nodes == null) {
                                nodes = doc.CreateElement("nodes");

                                XmlNode anchor = vhost.SelectSingleNode("ilbport");

                                if (anchor == null)
                                    anchor = vhost.SelectSingleNode("vip");

                                if (anchor != null)
                                    vhost.InsertAfter(nodes, anchor);
                                else
                                    vhost.PrependChild(nodes);
                            }

                            // The matched elements are collected before the container is emptied,
                            // so RemoveAll detaches them and the loop below re-appends them in the
                            // requested order.
                            List<XmlElement> kept = new List<XmlElement>();

                            foreach (string name in names) {
                                XmlElement node = null;

                                node = (XmlElement)nodes.SelectSingleNode("node[@name = \"" +
                                    name.ToUpper() + "\"]");

                                if (node == null)
                                    throw new System.Exception("Vhost " +
                                        this.vhostName + " does not have existing record for node " +
                                        name.ToUpper());

                                kept.Add(node);
                            }

                            // XmlElement.RemoveAll drops attributes as well as children. The nodes
                            // container is written with no attributes, so only the node entries
                            // are lost here.
                            nodes.RemoveAll();

                            // Appending an element that is already a child moves it. For existing
                            // A, B and request "A,B,A": after RemoveAll, append A gives A; append
                            // B gives A, B; append A again gives B, A. A repeated name ends up
                            // once, at its last position.
                            foreach (XmlElement node in kept)
                                nodes.AppendChild(node);
                        }

                        // The save runs whenever the vhost exists, whether or not the order
                        // actually changed.
                        this.SaveConfiguration(file, doc, true);

                        this.LogInfo(4106,
                            "[{0}] Update vhost complete", this.vhostName);

                    } else {
                        throw new System.Exception("Vhost " +
                            this.vhostName + " does not exist");
                    }
                }

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.statusCode = 1;
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;
            }
        }

        /// <summary>
        /// Arguments are the vhost name and the new VIP list.
        /// </summary>
        [CommandAttribute("update-vhost-vips")]
        internal void HandleUpdateVhostVips(IList<string> args) {
            this.RequireArguments(args, 2);
            this.SetVhostName(args[0]);
            this.Vips = args[1];

            this.ExecuteUpdateVhostVips();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("UpdateVhostVips completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Replaces a vhost's vip text after checking that none of its bindable VIPs already
        /// appears in another vhost's VIP list.
        /// </summary>
        public void ExecuteUpdateVhostVips() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4149, "[{0}] Starting update-vhost-vips", this.vhostName);

            try {
                // Only bindable VIPs go into the conflict check. A bindable loopback address
                // throws before the file is even opened.
                List<VirtualAddress> bindable = new List<VirtualAddress>();

                foreach (VirtualAddress vip in this.vips) {
                    if (vip.Bindable) {
                        if (VhostWorker.IsLoopback(vip.Address)) {
                            throw new System.Exception("Invalid parameters");
                        }

                        bindable.Add(vip);
                    }
                }

                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    XmlDocument doc = new XmlDocument();
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    var vhosts = doc.DocumentElement.GetElementsByTagName("vhost");

                    // The vhost being updated is skipped by a case-insensitive name match, so its
                    // own current VIPs never count as a conflict.
                    foreach (XmlElement other in vhosts) {
                        if (other.GetAttribute("name").Equals(this.vhostName,
                            StringComparison.OrdinalIgnoreCase))
                            continue;

                        XmlElement otherVip = (XmlElement)other.SelectSingleNode("vip");

                        if (otherVip != null) {
                            List<VirtualAddress> otherVips = VirtualAddress.Parse(otherVip.InnerText);

                            // Intersect compares with VirtualAddress's default equality. Any
                            // shared entry names the other vhost in the error, and nothing is
                            // saved.
                            List<VirtualAddress> shared = Enumerable.ToList(Enumerable.Intersect(otherVips, bindable));

                            if (Enumerable.Any(shared))
                                throw new System.Exception("VIPs already in use by " +
                                    other.GetAttribute("name"));
                        }
                    }

                    // The target is looked up only after every other vhost passed the conflict
                    // check. An unknown name is reported only when there is no conflict.
                    var vhost =
                        (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" +
                            this.vhostName.ToUpper() + "\"]");

                    if (vhost == null)
                        throw new System.Exception("Unknown vhost");

                    var vip = (XmlElement)vhost.SelectSingleNode("vip");

                    // A vhost without a vip child gets one inserted as its first child, the
                    // position add-vhost uses.
                    if (vip == null) {
                        vip = doc.CreateElement("vip");
                        vhost.PrependChild(vip);
                    }

                    // Writes the normalized text from the Vips getter, not the raw argument.
                    vip.InnerText = this.Vips;

                    this.SaveConfiguration(file, doc, true);

                    this.LogInfo(4150, "[{0}] Update vhost VIPs complete", this.vhostName);
                }

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.statusCode = 1;
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;
            }
        }

        /// <summary>
        /// Arguments are the vhost name and an integer priority.
        /// </summary>
        [CommandAttribute("set-vhost-priority")]
        internal void HandleSetVhostPriority(IList<string> args) {
            this.RequireArguments(args, 2);

            int priority;

            // The priority is parsed before the vhost name is set. A non-integer throws
            // ResourceException out of the handler, so neither Execute nor the status reply runs.
            if (!int.TryParse(args[1], out priority))
                throw new ResourceException("Invalid priority");

            this.SetVhostName(args[0]);
            this.Priority = priority;

            this.ExecuteSetVhostPriority();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("DxHostWorker completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Sets the vhost's priority attribute and saves only when the text differs. For example, a
        /// stored "5" and a requested 5 compare equal, so nothing is written.
        /// </summary>
        public void ExecuteSetVhostPriority() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4107, "[{0}] Starting set-vhost-priority",
                this.vhostName);

            try {
                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    XmlDocument doc = new XmlDocument();
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    XmlElement vhost =
                        (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" +
                            this.vhostName.ToUpper() + "\"]");

                    if (vhost == null) {
                        throw new System.Exception("Vhost " + this.vhostName +
                            " was not found in the configuration");
                    }

                    string priority = vhost.GetAttribute("priority");

                    // The comparison is textual, so a stored " 5" differs from "5" and is
                    // rewritten as "5".
                    if (priority != this.priority.ToString()) {
                        vhost.SetAttribute("priority", this.priority.ToString());
                        this.SaveConfiguration(file, doc, true);
                    }
                }

                this.LogInfo(4106,
                    "[{0}] Failover priority is updated", this.vhostName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;
            }
        }

        /// <summary>
        /// Arguments are the vhost name and a boolean text that ObtaLio.Common.ParseBoolean reads.
        /// </summary>
        [CommandAttribute("set-failback")]
        internal void HandleSetFailback(IList<string> args) {
            this.RequireArguments(args, 2);
            this.SetVhostName(args[0]);

            this.AutoFailback = ObtaLio.Common.ParseBoolean(args[1]);
            this.ExecuteSetFailback();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("DxHostWorker completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Updates the autofailback attribute of the first vhost whose name matches, ignoring case,
        /// or adds the attribute if it is missing. The document is saved even when no vhost
        /// matched.
        /// </summary>
        public void ExecuteSetFailback() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4109, "[{0}] Starting set-failback",
                this.vhostName);

            try {
                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    XmlDocument doc = new XmlDocument();
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    XmlNodeList vhosts = doc.GetElementsByTagName("vhost");

                    foreach (XmlNode vhost in vhosts) {
                        if (vhost.Attributes["name"].InnerText.
                            Equals(this.vhostName, StringComparison.OrdinalIgnoreCase)) {

                            // An existing attribute is overwritten in place. Otherwise a new one
                            // is appended, using the same "True"/"False" text add-vhost writes.
                            XmlNode attribute = vhost.Attributes["autofailback"];

                            if (attribute != null) {
                                vhost.Attributes["autofailback"].InnerText = this.autoFailback.ToString();

                            } else {
                                XmlAttribute added = doc.CreateAttribute("autofailback");
                                added.InnerText = this.autoFailback.ToString();
                                vhost.Attributes.Append(added);
                            }

                            break;
                        }
                    }

                    this.SaveConfiguration(file, doc, true);
                }

                this.LogInfo(4110,
                    "[{0}] Autofailback policy is updated", this.vhostName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;
            }
        }

        /// <summary>
        /// Arguments are the vhost name and a comma-separated port list. An empty list removes the
        /// ilbport element.
        /// </summary>
        [CommandAttribute("set-vhost-ilbports")]
        internal void HandleSetVhostIlbports(IList<string> args) {
            this.RequireArguments(args, 2);
            this.SetVhostName(args[0]);

            this.IlbPorts = args[1];
            this.ExecuteSetVhostIlbports();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("DxHostWorker completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Brings the ilbport element in line with the requested ports. The changed flag limits
        /// saving to real edits. If the vhost is not found, nothing is changed or saved.
        /// </summary>
        public void ExecuteSetVhostIlbports() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4109, "[{0}] Starting set-vhost-ilbports",
                this.vhostName);

            try {
                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    bool changed = false;

                    XmlDocument doc = new XmlDocument();
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    XmlElement vhost =
                        (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name=\"" +
                            this.vhostName.ToUpper() + "\"]");

                    if (vhost != null) {
                        var ilbPort = (XmlElement)vhost.SelectSingleNode("ilbport");
                        string ports = this.IlbPorts;

                        // An empty argument gives an empty port list, and the getter then returns
                        // "". In that case an existing ilbport element is removed.
                        if (string.IsNullOrEmpty(ports)) {
                            if (ilbPort != null) {
                                vhost.RemoveChild(ilbPort);
                                changed = true;
                            }

                        } else {
                            // A new ilbport element goes right after vip to keep the vip, ilbport,
                            // nodes order. Without a vip it is appended as the last child.
                            if (ilbPort == null) {
                                ilbPort = doc.CreateElement("ilbport");

                                XmlElement vip = (XmlElement)vhost.SelectSingleNode("vip");

                                if (vip != null) {
                                    vhost.InsertAfter(ilbPort, vip);
                                } else {
                                    vhost.AppendChild(ilbPort);
                                }

                                changed = true;
                            }

                            // Text is compared before writing. For example, an existing "80,443"
                            // and a requested "80,443" leave changed false, so no save is made for
                            // that reason.
                            if (ports != ilbPort.InnerText) {
                                ilbPort.InnerText = ports;
                                changed = true;
                            }
                        }
                    }

                    if (changed)
                        this.SaveConfiguration(file, doc, true);
                }

                this.LogInfo(4110,
                    "[{0}] ilbport is updated", this.vhostName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;
            }
        }

        /// <summary>
        /// Arguments are the vhost name and a comma-separated list of nodes to add.
        /// </summary>
        [CommandAttribute("add-node")]
        internal void HandleAddNode(IList<string> args) {
            this.RequireArguments(args, 2);
            this.SetVhostName(args[0]);
            this.Nodes = args[1];

            this.ExecuteAddNode();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("AddNode completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Appends node entries to an existing vhost. When the list names every current node, it
        /// reorders them instead. Workers are told about the added names before the save, then run
        /// AddNodes after the file handle is released.
        /// </summary>
        public void ExecuteAddNode() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4111,
                "[{0}] Starting add-node: {1}",
                this.vhostName, this.nodes);

            VhostScope scope = null;

            bool local = false;

            try {
                string[] names = this.SplitNames(this.nodes);

                // As in add-vhost, the lock is required only when the local node is listed. A
                // failed lock returns early without touching the file.
                foreach (string name in names) {
                    if (name.Equals(HostUtilities.LocalNodeName(), StringComparison.OrdinalIgnoreCase)) {
                        if (!this.AcquireLock(null, 0)) {
                            return;
                        }
                    }
                }

                XmlDocument doc = new XmlDocument();

                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    // Disabled state carries over from any vhost, so a node disabled elsewhere is
                    // added here as Disabled.
                    HashSet<string> disabledNodes = new HashSet<string>();

                    foreach (XmlElement node in
                        doc.DocumentElement.SelectNodes(
                        "vhosts/vhost/nodes/node[@status = \"Disabled\"]")) {
                        string name = node.GetAttribute("name").ToUpper();

                        if (!disabledNodes.Contains(name))
                            disabledNodes.Add(name);
                    }

                    XmlElement vhost = doc.DocumentElement.SelectSingleNode(
                        string.Format("vhosts/vhost[@name=\"{0}\"]", this.vhostName.ToUpper())) as XmlElement;

                    // Unlike update-vhost, add-node does not create a missing nodes container. It
                    // throws instead.
                    if (vhost == null)
                        throw new ResourceException("Vhost does not exist");

                    XmlNode nodes =
                        (XmlNode)vhost.SelectSingleNode("nodes");

                    if (nodes == null) {
                        throw new ResourceException("Invalid configuration, nodes container missing from vhost");
                    }

                    // reorder is true when every existing node appears in the request. For
                    // existing A, B: the request "B,A,C" leaves others empty and reorders, while
                    // "C" leaves {A, B} and only appends.
                    bool reorder = false;

                    var others = new HashSet<string>();

                    // Only element children named node that carry a name attribute count as
                    // existing nodes.
                    foreach (XmlNode child in nodes.ChildNodes) {
                        XmlElement node = child as XmlElement;

                        if (node == null || node.Name != "node" || !node.HasAttribute("name")) {
                            continue;
                        }

                        others.Add(node.GetAttribute("name").ToUpper());
                    }

                    foreach (string name in names) {
                        others.Remove(name.ToUpper());
                    }

                    if (others.Count == 0) reorder = true;

                    HashSet<string> addedNodes = new HashSet<string>();

                    foreach (string name in names) {
                        XmlNode existing =
                            (XmlNode)nodes.SelectSingleNode("node[@name = \"" +
                                name.ToUpper() + "\"]");

                        // In reorder mode each existing entry is moved to the end in request
                        // order. For existing A, B and "B,A,C": moving B gives A, B; moving A
                        // gives B, A; appending C gives B, A, C. Outside reorder mode an existing
                        // entry is logged and left in place.
                        if (existing != null) {
                            if (!reorder) {
                                this.LogDebug(4112, "[{0}] Failover target {1} already exists.  Add-node is ignored",
                                this.vhostName,
                                name);

                            } else {
                                nodes.RemoveChild(existing);
                                nodes.AppendChild(existing);
                            }

                            continue;
                        }

                        bool disabled = disabledNodes.Contains(name.ToUpper());

                        XmlElement node = doc.CreateElement("node");
                        node.SetAttribute("name", name.ToUpper());
                        node.SetAttribute("status", disabled ? "Disabled" : "");

                        nodes.AppendChild(node);
                        addedNodes.Add(name.ToUpper());
                    }

                    // local is true only when the local node is among the newly created entries.
                    // Entries that were already there do not count.
                    local = Enumerable.Contains(addedNodes,
                            HostUtilities.LocalNodeName().ToUpper());

                    // Workers are created for every child of the vhost that has name and status
                    // attributes. Each one's UpdateAddedNodes callback edits its element before
                    // SaveConfiguration runs.
                    scope = new VhostScope(vhost);
                    this.CollectWorkers(scope, false, (worker, element) => worker.UpdateAddedNodes(element, addedNodes));
                    this.SaveConfiguration(file, doc, true);
                }

                this.EndVerbose();

                // Workers run after the file handle is released. A nonzero statusCode stops the
                // loop; the workers not reached are left to scope.Dispose in the outer finally.
                if (scope != null) {
                    foreach (ServiceBase worker in scope.Workers) {
                        try {
                            worker.AddNodes(local);

                            if (this.statusCode != 0)
                                return;

                        } finally {
                            worker.Dispose();
                        }
                    }
                }

                this.LogInfo(4113, "[{0}] Adding of failover target(s) {1} complete",
                    this.vhostName,
                    this.nodes);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;

                if (scope != null)
                    scope.Dispose();
            }
        }

        /// <summary>
        /// Arguments are the vhost name and the nodes to remove.
        /// </summary>
        [CommandAttribute("remove-node")]
        internal void HandleRemoveNode(IList<string> args) {
            this.RequireArguments(args, 2);
            this.SetVhostName(args[0]);
            this.Nodes = args[1];

            this.ExecuteRemoveNode();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("RemoveNode completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Removes node entries from a vhost. It refuses frozen entries, and refuses the Active
        /// entry while the vhost has active applications. If the Active entry was removed, it stops
        /// health monitoring and unbinds the vhost's VIPs on this machine.
        /// </summary>
        public void ExecuteRemoveNode() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4114,
                "[{0}] Starting remove-node: {1}",
                this.vhostName, this.nodes);

            VhostScope scope = null;

            try {
                // removesActive is true when the local node is in the list. It does not tell
                // whether that node is the active one; removedActive below tracks that.
                bool removesActive = false;

                string[] nodeNames = this.SplitNames(this.nodes);

                foreach (string name in nodeNames) {
                    if (name.Equals(HostUtilities.LocalNodeName(),
                        StringComparison.OrdinalIgnoreCase)) {
                        removesActive = true;
                        break;
                    }
                }

                bool removedActive = false;

                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    XmlDocument doc = new XmlDocument();
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    XmlElement vhost = doc.DocumentElement.SelectSingleNode(
                        string.Format("vhosts/vhost[@name=\"{0}\"]", this.vhostName.ToUpper())) as XmlElement;

                    if (vhost == null)
                        throw new ResourceException("Vhost does not exist");

                    // The vhost's own VIPs are loaded now so that UnbindAddresses later removes
                    // this vhost's addresses.
                    this.Vips = vhost.SelectSingleNode("vip").InnerText;

                    scope = new VhostScope(vhost);

                    // Workers are collected and given the removal before the node entries are
                    // taken out of the document.
                    this.CollectWorkers(scope, false, (worker, element) => worker.UpdateRemovedNodes(element, nodeNames, removesActive));

                    XmlNode nodes =
                        (XmlNode)vhost.SelectSingleNode("nodes");

                    foreach (string name in nodeNames) {
                        foreach (XmlNode child in
                            nodes.ChildNodes) {
                            XmlElement node = child as XmlElement;

                            // Matching ignores case. A matching entry with no status attribute is
                            // passed over and stays in the list.
                            if (node == null || node.Name != "node" ||
                                !node.HasAttribute("name") ||
                                !node.GetAttribute("name").Equals(name,
                                StringComparison.OrdinalIgnoreCase) ||
                                !node.HasAttribute("status")) {
                                continue;
                            }

                            string status = node.GetAttribute("status");

                            // A frozen or blocked entry throws before SaveConfiguration, so none
                            // of the in-memory removals reach the file.
                            if (status.Equals("frozen",
                                StringComparison.OrdinalIgnoreCase)) {
                                throw new System.Exception("Node " + name +
                                    " is frozen");
                            }

                            if (status.Equals("Active",
                                StringComparison.OrdinalIgnoreCase)) {

                                if (this.HasActiveApplications(vhost))
                                    throw new System.Exception(
                                        "Refusing to remove active node of vhost with active applications");

                                removedActive = true;
                            }

                            nodes.RemoveChild(node);
                        }
                    }

                    this.SaveConfiguration(file, doc, true);
                }

                // Runs only when the removed entry had been Active. It stops the health monitor
                // and unbinds the VIPs loaded from the vip element.
                if (removedActive) {
                    this.StopHealthMonitor(null);
                    this.UnbindAddresses();
                }

                if (scope != null) {
                    foreach (ServiceBase worker in scope.Workers) {
                        try {
                            // A worker failure is logged and does not stop the remaining workers.
                            // Each worker is disposed in its own finally.
                            worker.RemoveNodes(nodeNames, removesActive);

                        } catch (System.Exception ex) {
                            this.LogError(ex);

                        } finally {
                            if (worker != null)
                                worker.Dispose();
                        }
                    }
                }

                this.LogInfo(4115, "[{0}] Removal of failover target(s) {1} complete",
                    this.vhostName,
                    this.nodes);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;

                if (scope != null)
                    scope.Dispose();
            }
        }

        /// <summary>
        /// Arguments are the vhost name and the node to start it on.
        /// </summary>
        [CommandAttribute("start-node")]
        internal void HandleStartNode(IList<string> args) {
            this.RequireArguments(args, 2);
            this.SetVhostName(args[0]);
            this.NodeName = args[1];

            this.ExecuteStartNode();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("StartNode completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Marks a node Active for a vhost and writes the change with a vNodes Active edit record.
        /// If this machine is active for the vhost, it then takes the lock, binds the VIPs, starts
        /// each application worker and waits for startup. Otherwise it stops monitoring and unbinds
        /// the VIPs here.
        /// </summary>
        public void ExecuteStartNode() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            bool started = false;
            this.LogInfo(4116,
                "[{0}] Starting start-node {1}",
                this.vhostName, this.nodeName);

            VhostScope scope = null;

            try {
                // A missing file is reported directly rather than being created, because this path
                // opens the handle with false.
                if (!File.Exists(this.configPath))
                    throw new FileNotFoundException(this.configPath + " is not found.");

                XmlDocument doc = new XmlDocument();
                XmlNode activated = null;

                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    bool changed = false;

                    XmlElement vhost =
                        (XmlElement)doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name = \"" +
                        this.vhostName.ToUpper() + "\"]");

                    if (vhost == null)
                        throw new ResourceException("Vhost does not exist");

                    this.Vips = vhost.SelectSingleNode("vip").InnerText;

                    this.LoadVhostElement(vhost);

                    XmlNode node;

                    // ".//node" matches node elements at any depth under the vhost. A frozen entry
                    // anywhere blocks the start before anything is changed.
                    node = (XmlNode)vhost.SelectSingleNode(
                         ".//node[@status = \"Frozen\"]");

                    if (node != null) {
                        throw new System.Exception("Vhost " + this.vhostName +
                            " is frozen");
                    }

                    node = (XmlNode)vhost.SelectSingleNode(
                         ".//node[@status = \"Active\"]");

                    // The current Active entry is cleared before the target is marked, so at most
                    // one entry ends up Active. If the target was already Active, it is cleared
                    // and set again.
                    if (node != null) {
                        string previous = node.
                            Attributes["name"].InnerText;

                        if (previous != this.nodeName) {
                            this.LogWarning(4117, "[{0}] previous active failover target found: {1}",
                                this.vhostName,
                                previous);
                        }

                        // The comparison with the previous name is case-sensitive against the
                        // upper-cased nodeName. A differing name only raises a warning; it does
                        // not stop the start.
                        node.Attributes["status"].InnerText = "";
                    }

                    // The target must already have an entry in this vhost, and that entry must not
                    // be Disabled.
                    node = (XmlNode)vhost.SelectSingleNode(
                         ".//node[@name = \"" + this.nodeName.
                          ToUpper() + "\"]");

                    if (node == null) {
                        throw new System.Exception("Node " + this.nodeName.ToUpper() +
                            " is not part of vhost " + this.vhostName.ToUpper());
                    }

                    string status = node.
                        Attributes["status"].Value.ToUpper();

                    if (status.Equals("disabled",
                        StringComparison.OrdinalIgnoreCase)) {
                        throw new System.Exception("Node " + this.nodeName.ToUpper() +
                            " is disabled for vhost " + this.vhostName.ToUpper());
                    }

                    node.Attributes["status"].InnerText = "Active";

                    activated = vhost;

                    // changed is already true once the target is marked, so the save below always
                    // runs on this path.
                    changed = true;

                    // A non-empty statusText is written to the vhost. An empty or null one removes
                    // the status attribute.
                    if (!string.IsNullOrEmpty(this.statusText)) {
                        if (!vhost.HasAttribute("status") ||
                            vhost.GetAttribute("status") != this.statusText) {
                            vhost.SetAttribute("status", this.statusText);
                            changed = true;
                        }

                    } else if (vhost != null && vhost.HasAttribute("status")) {
                        vhost.RemoveAttribute("status");
                        changed = true;
                    }

                    scope = new VhostScope(vhost);

                    // Workers are built for every child with name and status attributes and
                    // reloaded from the edited document before it is saved.
                    this.CollectWorkers(scope, false, (worker, element) => worker.LoadConfiguration(doc, element, vhost));

                    if (changed) {
                        // Saves with false as the third argument and an edit record: the integer
                        // values of EditAction.Edit, ResourceType.vNodes and NodeStatus.Active,
                        // plus the node and vhost names, with nulls replaced by "".
                        this.SaveConfiguration(file, doc, false, new string[] {
                            ((int)EditAction.Edit).ToString(),
                            ((int)ResourceType.vNodes).ToString(),
                            string.IsNullOrEmpty(this.nodeName) ? "" : this.nodeName,
                            ((int)NodeStatus.Active).ToString(),
                            string.IsNullOrEmpty(this.vhostName) ? "" : this.vhostName
                            });
                        // The vhost element is reloaded after the save so the state read from it
                        // reflects the edited element.
                        this.LoadVhostElement(vhost);
                    }
                }

                // activated is set whenever the target was marked, so in practice this branch
                // turns on isActive from the base class.
                if (this.isActive && activated != null) {
                    // If the lock cannot be taken, started stays false and the finally block does
                    // not start health monitoring.
                    if (!this.TryAcquireLock(null))
                        return;

                    // started is set before binding. If BindAddresses throws, the catch records
                    // the failure and the finally block still starts health monitoring.
                    started = true;

                    this.PrepareStart();
                    // rollback is true, so addresses this call added are removed again if binding
                    // fails as a whole.
                    this.BindAddresses(true);

                    if (scope != null) {
                        foreach (ServiceBase worker in scope.Workers) {
                            try {
                                worker.StartApplication();

                            } catch (System.Exception ex) {
                                this.LogException(ex);

                            } finally {
                                worker.Dispose();
                            }
                        }
                    }

                    this.WaitForStartup();

                    this.LogInfo("Task: " + this.vhostName + " is started.");

                } else {
                    // On a machine that is not active for the vhost, its VIPs are unbound and
                    // monitoring is stopped.
                    this.StopHealthMonitor(null);
                    this.UnbindAddresses();
                }

                this.LogInfo(4118, "[{0}] Vhost is started", this.vhostName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.statusCode = 1;
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;

                if (scope != null) {
                    scope.Dispose();
                }

                if (started) {
                    this.StartHealthMonitor(null);
                }
            }
        }

        /// <summary>
        /// Only the vhost name is required. A third argument, when present, becomes the status
        /// text; the second position is not read here.
        /// </summary>
        [CommandAttribute("stop-node")]
        internal void HandleStopNode(IList<string> args) {
            this.RequireArguments(args, 1);
            this.SetVhostName(args[0]);

            if (args.Count > 2)
                this.SetStatusText(args[2]);

            this.ExecuteStopNode();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("StopNode completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Clears the vhost's Active entry and vip_active flag and records a NoService edit. It
        /// then stops the health monitor and application workers, unbinds the VIPs and waits
        /// stopNodeDelay. When active, it also unbinds the VIPs of other vhosts that list this one
        /// as a frozen VHOST: target. The ARP cache is always flushed.
        /// </summary>
        public void ExecuteStopNode() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4119,
                "[{0}] Starting stop-node",
                this.vhostName);

            VhostScope scope = null;

            try {
                if (!File.Exists(this.configPath))
                    throw new FileNotFoundException(this.configPath + " is not found.");

                XmlDocument doc = new XmlDocument();
                XmlElement vhost = null;
                XmlElement node = null;
                Dictionary<string, string> frozenTargets = new Dictionary<string, string>();

                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    file.Load(doc);

                    // The command's status text is saved around ApplyDocument and restored
                    // afterwards, so that loading configuration cannot replace the value passed
                    // in.
                    string status = this.statusText;

                    this.ApplyDocument(doc);

                    this.statusText = status;

                    vhost = (XmlElement)doc.DocumentElement.SelectSingleNode(
                        "vhosts/vhost[@name = \"" +
                        this.vhostName.ToUpper() + "\"]");

                    if (vhost == null)
                        throw new ResourceException("Vhost does not exist");

                    this.LoadVhostElement(vhost);

                    bool changed = false;

                    node = (XmlElement)vhost.SelectSingleNode(
                         ".//node[@status = \"Frozen\"]");

                    if (node != null) {
                        throw new System.Exception("Vhost " + this.vhostName.ToUpper() +
                            " is frozen");
                    }

                    // An Active entry is cleared only when the vhost has no active applications.
                    // Its name is copied into nodeName, as stored in the file.
                    node = (XmlElement)vhost.SelectSingleNode(
                        ".//node[@status = \"Active\"]");

                    if (node != null) {
                        if (this.HasActiveApplications(vhost))
                            throw new System.Exception(
                                "Refusing to stop vhost with active applications");

                        node.Attributes["status"].InnerText = "";

                        changed = true;

                        this.nodeName = node.Attributes["name"].InnerText.ToString();
                    }

                    // A non-empty vip_active attribute is reset to "" as part of the stop.
                    if (!string.IsNullOrEmpty(vhost.GetAttribute("vip_active"))) {
                        vhost.SetAttribute("vip_active", "");
                        changed = true;
                    }

                    // Unlike start-node, a null statusText leaves the vhost's status attribute as
                    // it is.
                    if (this.statusText != null && vhost.GetAttribute("status") != this.statusText) {
                        vhost.SetAttribute("status", this.statusText);
                        changed = true;
                    }

                    // Scans sibling vhosts for a node entry named "VHOST:" plus this vhost's name
                    // with status Frozen. Each such vhost's vip text is kept. For example, if
                    // vhost APP lists VHOST:DB as Frozen, stopping DB records APP's VIPs.
                    foreach (XmlNode child in
                        vhost.ParentNode.ChildNodes) {
                        XmlElement other = child as XmlElement;

                        if (other == null || other.Name != "vhost" ||
                            !other.HasAttribute("name")) {
                            continue;
                        }

                        var target =
                            (XmlElement)other.SelectSingleNode(
                            @"nodes/node[@name = ""VHOST:" +
                            this.vhostName.ToUpper() + @"""]");

                        if (target == null || !target.HasAttribute("status")) {
                            continue;
                        }

                        string targetStatus =
                            target.GetAttribute("status");

                        if (!targetStatus.Equals("frozen",
                            StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }

                        XmlElement vip = (XmlElement)other.SelectSingleNode("vip");

                        if (vip != null)
                            frozenTargets.Add(other.GetAttribute("name"), vip.InnerText);
                    }

                    scope = new VhostScope(vhost);

                    this.CollectWorkers(scope, false, (worker, element) => worker.LoadConfiguration(doc, element, vhost));

                    if (changed) {
                        this.SaveConfiguration(file, doc, false, new string[] {
                            ((int)EditAction.Edit).ToString(),
                            ((int)ResourceType.vNodes).ToString(),
                            string.IsNullOrEmpty(this.nodeName) ? "" : this.nodeName,
                            ((int)NodeStatus.NoService).ToString(),
                            string.IsNullOrEmpty(this.vhostName) ? "" : this.vhostName
                            });
                    }
                }

                // Health monitoring stops before any application worker is stopped.
                this.StopHealthMonitor(null);

                if (vhost != null) {
                    if (this.isActive)
                        this.PrepareStop();

                    if (scope != null) {
                        foreach (ServiceBase worker in scope.Workers) {
                            try {
                                worker.StopApplication(this.statusText);

                            } catch (System.Exception ex) {
                                this.LogException(ex);

                            } finally {
                                worker.Dispose();
                            }
                        }
                    }

                    // Vips is reloaded from this vhost's vip element before unbinding, so the
                    // addresses removed are this vhost's.
                    this.Vips = vhost.SelectSingleNode("vip").InnerText;

                    bool unbound = this.UnbindAddresses();

                    if (node != null && this.isActive) {
                        this.LogInfo("Task: " + this.vhostName + " is stopped.");
                    }

                    // The pause happens only if at least one address was actually unbound. The
                    // default 2 seconds gives Thread.Sleep(2000).
                    if (unbound) {
                        this.EndVerbose();
                        Thread.Sleep((int)(this.stopNodeDelay * 1000));
                    }

                    // After CompleteStop, each recorded frozen target's VIPs are unbound in turn.
                    // This leaves Vips holding the last target's list.
                    if (this.isActive) {
                        this.CompleteStop();

                        foreach (KeyValuePair<string, string> frozenTarget in frozenTargets) {
                            this.Vips = frozenTarget.Value;
                            this.UnbindAddresses();
                        }
                    }
                }

                this.EndVerbose();
                this.LogInfo(4120, "[{0}] Vhost stopped", this.vhostName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.statusCode = 1;
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                // The ARP cache is flushed on every path, including failures.
                this.LogProgress("Flushing ARP cache", 15, 300);
                this.FlushArpCache();

                this.EndVerbose();
                this.isComplete = true;

                if (scope != null)
                    scope.Dispose();
            }
        }

        /// <summary>
        /// The only argument is a VIP list. No vhost name is set, so ApplyDocument passes a null
        /// vhost element.
        /// </summary>
        [CommandAttribute("add-ip")]
        internal void HandleAddIp(IList<string> args) {
            this.RequireArguments(args, 1);
            this.Vips = args[0];

            this.ExecuteAddIp();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("AddIP completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Binds the given VIPs without rollback. Loading the config is best-effort. There is no
        /// catch here, so a binding failure propagates to the command handler.
        /// </summary>
        public void ExecuteAddIp() {
            this.isComplete = false;
            this.LogInfo(4121,
                "Starting add-ip: {0}",
                this.Vips);

            // A missing or unreadable file does not stop the bind. It then proceeds with the VIPs
            // from the argument and the current settings.
            if (File.Exists(this.configPath)) {
                try {
                    XmlDocument doc = ObtaLio.XmlConfigWriterHandle.LoadFile(this.configPath,
                        30000);

                    this.ApplyDocument(doc);

                } catch { }
            }

            // rollback is false, so addresses already added stay in place if a later step throws.
            this.BindAddresses(false);
            this.EndVerbose();
            this.isComplete = true;
        }

        [CommandAttribute("remove-ip")]
        internal void HandleRemoveIp(IList<string> args) {
            this.RequireArguments(args, 1);
            this.Vips = args[0];

            this.ExecuteRemoveIp();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("RemoveIP completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Unbinds the given VIPs after a best-effort config load. UnbindAddresses logs its own
        /// per-address errors, and its return value is not used.
        /// </summary>
        public void ExecuteRemoveIp() {
            this.isComplete = false;
            this.LogInfo(4122,
                "Starting remove-ip: {0}",
                this.Vips);

            if (File.Exists(this.configPath)) {
                try {
                    XmlDocument doc = ObtaLio.XmlConfigWriterHandle.LoadFile(this.configPath,
                        30000);

                    this.ApplyDocument(doc);

                } catch { }
            }

            this.UnbindAddresses();
            this.EndVerbose();
            this.isComplete = true;
        }

        /// <summary>
        /// The only argument is the node name, which is upper-cased by NodeName.
        /// </summary>
        [CommandAttribute("enable-node")]
        internal void HandleEnableNode(IList<string> args) {
            this.RequireArguments(args, 1);
            this.NodeName = args[0];

            this.ExecuteEnableNode();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("EnableNode completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Clears the Disabled status of the node in every vhost where it has one, and saves with a
        /// cNodes Inactive edit record. Each affected vhost's workers then run EnableNode. If the
        /// file is missing, nothing changes, but success is still logged.
        /// </summary>
        public void ExecuteEnableNode() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4123,
                "Starting enable-node: {0}",
                this.nodeName);

            List<VhostScope> scopes = new List<VhostScope>();

            // local is computed once, ignoring case, and passed to every worker's EnableNode.
            bool local = this.nodeName.Equals(HostUtilities.LocalNodeName(),
                StringComparison.OrdinalIgnoreCase);

            try {
                if (File.Exists(this.configPath)) {
                    this.LogProgress("Updating DxVhost file", 15, 300);

                    using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                        XmlDocument doc = new XmlDocument();
                        file.Load(doc);
                        this.ApplyDocument(doc);

                        bool changed = false;

                        if (doc.DocumentElement.
                            SelectSingleNode("vhosts") is XmlElement vhosts) {
                            foreach (XmlNode child in
                                vhosts.ChildNodes) {
                                XmlElement vhost = child as XmlElement;

                                if (vhost == null || vhost.Name != "vhost") {
                                    continue;
                                }

                                // ".//node" takes the first node entry with this name at any depth
                                // in the vhost.
                                var node =
                                    (XmlElement)vhost.SelectSingleNode(
                                    @".//node[@name = """ +
                                    this.nodeName.ToUpper() + @"""]");

                                // Entries without a status attribute are left alone, as are
                                // entries whose status is neither frozen nor disabled.
                                if (node == null || !node.HasAttribute("status")) {
                                    continue;
                                }

                                string status =
                                    node.GetAttribute("status");

                                // A frozen entry in any vhost aborts the whole command before the
                                // save. Any edits already made in memory are dropped, and the
                                // scopes gathered so far are disposed in the finally block.
                                if (status.Equals("frozen",
                                    StringComparison.OrdinalIgnoreCase)) {
                                    throw new System.Exception("Node " + this.nodeName +
                                        " is frozen");
                                }

                                if (!status.Equals("disabled",
                                    StringComparison.OrdinalIgnoreCase)) {
                                    continue;
                                }

                                node.Attributes["status"].InnerText = "";

                                changed = true;
                                VhostScope scope = new VhostScope(vhost);

                                this.CollectWorkers(scope, false, (worker, element) => worker.LoadConfiguration(doc, element, vhost));
                                scopes.Add(scope);
                            }
                        }

                        // The save and its edit record happen only if at least one entry changed.
                        // The Inactive status is recorded as an integer.
                        if (changed) {
                            this.SaveConfiguration(file, doc, true, new string[] {
                                ((int)EditAction.Edit).ToString(),
                                ((int)ResourceType.cNodes).ToString(),
                                string.IsNullOrEmpty(this.nodeName) ? "" : this.nodeName,
                                ((int)NodeStatus.Inactive).ToString(),
                                string.IsNullOrEmpty(this.vhostName) ? "" : this.vhostName
                                });
                        }
                    }
                }

                // Workers run after the file handle is released. Each failure is logged and each
                // worker disposed, so one failing vhost does not stop the rest.
                foreach (VhostScope scope in scopes) {
                    foreach (ServiceBase worker in scope.Workers) {
                        try {
                            worker.EnableNode(local);

                        } catch (System.Exception ex) {
                            this.LogException(ex);

                        } finally {
                            worker.Dispose();
                        }
                    }
                }

                this.LogInfo(4124, "Node: {0} is enabled.",
                    this.nodeName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();

                foreach (VhostScope scope in scopes)
                    scope.Dispose();

                this.isComplete = true;
            }
        }

        [CommandAttribute("disable-node")]
        internal void HandleDisableNode(IList<string> args) {
            this.RequireArguments(args, 1);
            this.NodeName = args[0];

            this.ExecuteDisableNode();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("DisableNode completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Mirrors enable-node: every entry of the node that is not already disabled becomes
        /// Disabled, and the change is saved with a cNodes Disabled edit record. Each affected
        /// vhost's workers then run DisableNode.
        /// </summary>
        public void ExecuteDisableNode() {
            this.isComplete = false;
            this.LogInfo(4125,
                "Starting disable-node: {0}",
                this.nodeName);

            List<VhostScope> scopes = new List<VhostScope>();

            bool local = this.nodeName.Equals(HostUtilities.LocalNodeName(),
                StringComparison.OrdinalIgnoreCase);

            try {
                if (File.Exists(this.configPath)) {
                    this.LogProgress("Updating DxVhost file", 15, 300);

                    using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                        XmlDocument doc = new XmlDocument();
                        file.Load(doc);
                        this.ApplyDocument(doc);

                        bool changed = false;

                        if (doc.DocumentElement.
                             SelectSingleNode("vhosts") is XmlElement vhosts) {
                            foreach (XmlNode child in
                                vhosts.ChildNodes) {
                                XmlElement vhost = child as XmlElement;

                                if (vhost == null || vhost.Name != "vhost") {
                                    continue;
                                }

                                var node =
                                    (XmlElement)vhost.SelectSingleNode(
                                    @".//node[@name = """ +
                                    this.nodeName.ToUpper() + @"""]");

                                if (node == null) {
                                    continue;
                                }

                                // An entry with no status attribute is disabled too, because only
                                // disabled and frozen statuses are tested before the write.
                                if (node.HasAttribute("status")) {
                                    if (node.GetAttribute("status").Equals("disabled",
                                        StringComparison.OrdinalIgnoreCase)) {
                                        continue;
                                    }

                                    if (node.GetAttribute("status").Equals("frozen",
                                        StringComparison.OrdinalIgnoreCase)) {
                                        throw new System.Exception("Node " + this.nodeName +
                                            " is frozen");
                                    }
                                }

                                // An Active entry is overwritten with Disabled as well. Nothing
                                // here checks for running applications.
                                node.SetAttribute("status", "Disabled");

                                changed = true;
                                VhostScope scope = new VhostScope(vhost);

                                this.CollectWorkers(scope, false, (worker, element) => worker.LoadConfiguration(doc, element, vhost));
                                scopes.Add(scope);
                            }
                        }

                        if (changed) {
                            this.SaveConfiguration(file, doc, true, new string[] {
                                ((int)EditAction.Edit).ToString(),
                                ((int)ResourceType.cNodes).ToString(),
                                string.IsNullOrEmpty(this.nodeName) ? "" : this.nodeName,
                                ((int)NodeStatus.Disabled).ToString(),
                                string.IsNullOrEmpty(this.vhostName) ? "" : this.vhostName
                                });
                        }
                    }
                }

                foreach (VhostScope scope in scopes) {
                    foreach (ServiceBase worker in scope.Workers) {
                        try {
                            worker.DisableNode(local);

                        } catch (System.Exception ex) {
                            this.LogException(ex);

                        } finally {
                            worker.Dispose();
                        }
                    }
                }

                this.LogInfo(4126,
                    "Node: {0} is disabled.", this.nodeName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();

                foreach (VhostScope scope in scopes)
                    scope.Dispose();

                this.isComplete = true;
            }
        }

        /// <summary>
        /// The only argument is the node name.
        /// </summary>
        [CommandAttribute("freeze-node")]
        internal void HandleFreezeNode(IList<string> args) {
            this.RequireArguments(args, 1);
            this.NodeName = args[0];

            this.ExecuteFreezeNode();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("FreezeNode completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Freezes the node in every vhost where FindScope finds it Active, either directly or
        /// through an Active VHOST: entry whose target vhost lists the node. Active workers get
        /// UpdateFrozen before the save. After the save they are frozen, failover-target scopes
        /// first.
        /// </summary>
        public void ExecuteFreezeNode() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4127,
                "Starting freeze-node: {0}",
                this.nodeName);

            bool targetIsSelf = this.nodeName.Equals(HostUtilities.LocalNodeName(),
                StringComparison.OrdinalIgnoreCase);

            List<VhostScope> scopes = new List<VhostScope>();

            try {
                if (File.Exists(this.configPath)) {
                    this.LogProgress("Updating DxVhost file", 15, 300);

                    using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                        XmlDocument doc = new XmlDocument();
                        file.Load(doc);
                        this.ApplyDocument(doc);

                        foreach (XmlNode child in
                            doc.DocumentElement.SelectNodes("vhosts/vhost")) {
                            XmlElement vhost = child as XmlElement;

                            if (vhost == null) {
                                continue;
                            }

                            // frozen is false, so FindScope looks for the Active entry. The entry
                            // it returns is the one set to Frozen, which is the VHOST: entry in
                            // the failover-target case.
                            VhostScope scope = this.FindScope(
                                vhost, false, this.nodeName);

                            if (scope == null) {
                                continue;
                            }

                            scopes.Add(scope);
                            scope.NodeElement.SetAttribute("status", "Frozen");
                        }

                        // Workers are collected only after every scope's entry is set Frozen, and
                        // only children whose status is active take part.
                        foreach (VhostScope scope in scopes)
                            this.CollectWorkers(scope, true, (worker, element) => worker.UpdateFrozen(element, targetIsSelf));

                        this.SaveConfiguration(file, doc, true);
                    }

                    // b compared with a sorts true before false. For example, [X (not target), Y
                    // (target)] becomes [Y, X], so failover-target scopes freeze first.
                    scopes.Sort(delegate (VhostScope a, VhostScope b) {
                        return b.IsFailoverTarget.
                            CompareTo(a.IsFailoverTarget);
                    });

                    // FreezeWorkers disposes each worker it runs, and the scopes are disposed
                    // again in the finally block.
                    foreach (VhostScope scope in scopes)
                        this.FreezeWorkers(scope, targetIsSelf);
                }

                this.LogInfo(4128, "Node: {0} is frozen.", this.nodeName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;
                foreach (IDisposable scope in scopes)
                    scope.Dispose();
            }
        }

        [CommandAttribute("unfreeze-node")]
        internal void HandleUnfreezeNode(IList<string> args) {
            this.RequireArguments(args, 1);
            this.NodeName = args[0];

            this.ExecuteUnfreezeNode();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("UnfreezeNode completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Reverses freeze-node. Each scope whose Frozen entry is this node, directly or through a
        /// VHOST: entry, is set back to Active. After the save the scopes are unfrozen with
        /// non-target scopes first.
        /// </summary>
        public void ExecuteUnfreezeNode() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4129,
                "Starting unfreeze-node: {0}",
                this.nodeName);

            bool targetIsSelf = this.nodeName.Equals(HostUtilities.LocalNodeName(),
                StringComparison.OrdinalIgnoreCase);

            List<VhostScope> scopes = new List<VhostScope>();

            try {
                if (File.Exists(this.configPath)) {
                    this.LogProgress("Updating DxVhost file", 15, 300);

                    using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                        XmlDocument doc = new XmlDocument();
                        file.Load(doc);
                        this.ApplyDocument(doc);

                        foreach (XmlNode child in
                            doc.DocumentElement.SelectNodes("vhosts/vhost")) {
                            XmlElement vhost = child as XmlElement;

                            if (vhost == null) {
                                continue;
                            }

                            // frozen is true, so FindScope looks for the Frozen entry and applies
                            // the same direct or VHOST: rules.
                            VhostScope scope = this.FindScope(
                                vhost, true, this.nodeName);

                            if (scope == null) {
                                continue;
                            }

                            scopes.Add(scope);
                            scope.NodeElement.SetAttribute("status", "Active");
                        }

                        foreach (VhostScope scope in scopes)
                            this.CollectWorkers(scope, true, (worker, element) => worker.UpdateUnfrozen(element, targetIsSelf));

                        this.SaveConfiguration(file, doc, true);
                    }

                    // a compared with b sorts false before true, the reverse of the freeze order.
                    scopes.Sort(delegate (VhostScope a, VhostScope b) {
                        return a.IsFailoverTarget
                            .CompareTo(b.IsFailoverTarget);
                    });

                    foreach (VhostScope scope in scopes)
                        this.UnfreezeWorkers(scope, targetIsSelf);
                }

                this.LogInfo(4130, "Node: {0} is unfrozen.",
                    this.nodeName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;
            }
        }

        /// <summary>
        /// The only argument is the vhost name.
        /// </summary>
        [CommandAttribute("freeze-vhost")]
        internal void HandleFreezeVhost(IList<string> args) {
            this.RequireArguments(args, 1);
            this.SetVhostName(args[0]);

            this.ExecuteFreezeVhost();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("FreezeVhost completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Freezes the single vhost on whichever node is Active for it. That node's workers are
        /// frozen and, if it is this machine, health monitoring for the vhost stops.
        /// </summary>
        public void ExecuteFreezeVhost() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4131,
                "[{0}] Starting freeze-vhost",
                this.vhostName);

            VhostScope scope = null;

            bool targetIsSelf = false;

            try {
                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    XmlDocument doc = new XmlDocument();
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    XmlElement vhost = doc.DocumentElement.
                    SelectSingleNode(
                    string.Format("vhosts/vhost[@name=\"{0}\"]", this.vhostName.ToUpper())) as XmlElement;

                    if (vhost == null) {
                        throw new System.Exception("Vhost " + this.vhostName +
                            " does not exist");
                    }

                    // Only direct nodes/node children are searched here, unlike the ".//node"
                    // lookups of start and stop.
                    XmlElement node = (XmlElement)vhost.SelectSingleNode(
                        "nodes/node[@status = \"Active\"]");

                    if (node == null || !node.HasAttribute("name")) {
                        node = (XmlElement)vhost.SelectSingleNode(
                        "nodes/node[@status = \"Frozen\"]");

                        // An already frozen vhost is not an error. The method returns inside the
                        // using block, so nothing is saved, and the finally block still marks
                        // completion.
                        if (node != null) {
                            this.LogDebug(4132, "[{0}] Vhost is already frozen",
                                this.vhostName);
                            return;
                        }

                        throw new System.Exception("Vhost " + this.vhostName +
                        " must be active before it can be frozen");
                    }

                    node.SetAttribute("status", "Frozen");

                    // nodeName comes from the file as stored, and targetIsSelf compares it to the
                    // local name ignoring case.
                    this.nodeName = node.GetAttribute("name");

                    if (this.nodeName.Equals(this.LocalNodeName(),
                        StringComparison.OrdinalIgnoreCase)) {
                        targetIsSelf = true;
                    }

                    // This scope is built without FindScope, so IsFailoverTarget stays false.
                    scope = new VhostScope(vhost, node);
                    this.CollectWorkers(scope, true, (worker, element) => worker.UpdateFrozen(element, targetIsSelf));

                    this.SaveConfiguration(file, doc, true);
                }

                if (scope != null)
                    this.FreezeWorkers(scope, targetIsSelf);

                this.LogInfo(4133, "[{0}] Vhost freeze complete",
                    this.vhostName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;

                if (scope != null)
                    scope.Dispose();
            }
        }

        [CommandAttribute("unfreeze-vhost")]
        internal void HandleUnfreezeVhost(IList<string> args) {
            this.RequireArguments(args, 1);
            this.SetVhostName(args[0]);

            this.ExecuteUnfreezeVhost();
            this.AddReply(this.GetStatus(), new string[] {
                string.Format("UnfreezeVhost completed with status {0}", this.GetStatus()) });
        }

        /// <summary>
        /// Reverses freeze-vhost: the Frozen entry becomes Active again and the workers are
        /// unfrozen. If the entry is this machine, the VIPs are rebound and monitoring restarts
        /// first.
        /// </summary>
        public void ExecuteUnfreezeVhost() {
            this.BeginVerbose(this.vhostName);
            this.isComplete = false;
            this.LogInfo(4134,
                "[{0}] Starting unfreeze-vhost",
                this.vhostName);

            VhostScope scope = null;

            bool targetIsSelf = false;

            try {
                this.LogProgress("Updating DxVhost file", 15, 300);

                using (ObtaLio.XmlConfigWriterHandle file = new ObtaLio.XmlConfigWriterHandle(this.configPath, false, 30000)) {
                    XmlDocument doc = new XmlDocument();
                    file.Load(doc);
                    this.ApplyDocument(doc);

                    XmlElement vhost = null;
                    string name = null;

                    // The vhost is found by a case-insensitive loop rather than an XPath lookup,
                    // so a stored name in another case still matches.
                    foreach (XmlElement element in
                        doc.DocumentElement.SelectNodes("vhosts/vhost")) {
                        name = element.GetAttribute("name");

                        if (!name.Equals(this.vhostName,
                            StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }

                        vhost = element;
                        break;
                    }

                    if (vhost == null)
                        throw new System.Exception("Vhost " +
                            this.vhostName + " does not exist");

                    // A vhost with no Frozen entry throws, whether it is active or stopped.
                    var node = (XmlElement)vhost.
                        SelectSingleNode("nodes/node[@status = \"Frozen\"]");

                    if (node == null || !node.HasAttribute("name")) {
                        throw new System.Exception("Vhost " + this.vhostName +
                            " is not frozen");
                    }

                    node.SetAttribute("status", "Active");

                    this.nodeName = node.GetAttribute("name");

                    if (this.nodeName.Equals(this.LocalNodeName(),
                        StringComparison.OrdinalIgnoreCase)) {
                        targetIsSelf = true;
                    }

                    scope = new VhostScope(vhost, node);

                    this.CollectWorkers(scope, true, (worker, element) => worker.UpdateUnfrozen(element, targetIsSelf));

                    this.SaveConfiguration(file, doc, true);
                }

                if (scope != null)
                    this.UnfreezeWorkers(scope, targetIsSelf);

                this.LogInfo(4136, "[{0}] Vhost unfreeze complete",
                    this.vhostName);

            } catch (System.Exception ex) {
                this.LogException(ex);
                this.AddReply(1, new string[] { ex.Message });

            } finally {
                this.EndVerbose();
                this.isComplete = true;

                if (scope != null)
                    scope.Dispose();
            }
        }

        /// <summary>
        /// Passes the document to LoadConfiguration together with this vhost's element. The element
        /// is null when no name is set, as for add-ip, or when the vhost is not present, as before
        /// add-vhost creates it.
        /// </summary>
        private void ApplyDocument(XmlDocument doc) {
            XmlElement vhost = null;

            if (!string.IsNullOrEmpty(this.vhostName)) {
                vhost = (XmlElement)doc.DocumentElement.
                    SelectSingleNode("vhosts/vhost[@name = \"" +
                        this.vhostName.ToUpper() + "\"]");
            }

            this.LoadConfiguration(doc, vhost, null);
        }

        /// <summary>
        /// Reads the base settings first, then this worker's delay and GARP options.
        /// </summary>
        protected override void LoadSettings() {
            base.LoadSettings();

            string value;

            // double.TryParse writes 0 into the field when the text does not parse. A malformed
            // delay therefore becomes 0, not the default.
            if (this.TryGetSetting("delay.startnode", out value))
                double.TryParse(value, out this.startNodeDelay);

            if (this.TryGetSetting("delay.stopnode", out value))
                double.TryParse(value, out this.stopNodeDelay);

            if (this.TryGetSetting("garp.enable", out value))
                this.garpEnabled = ObtaLio.Common.ParseBoolean(value);
        }

        /// <summary>
        /// Overrides the base hook with an empty body, so the vhost element adds nothing through
        /// this path.
        /// </summary>
        protected override void ApplyConfigElement(XmlElement vhost) {
        }

        /// <summary>
        /// Returns true when any direct child of the vhost maps through ServiceBase.FindKind to an
        /// application kind and has status Active, ignoring case. Children with no known kind are
        /// ignored.
        /// </summary>
        private bool HasActiveApplications(XmlElement vhost) {
            foreach (XmlNode node in
                vhost.ChildNodes) {
                if (!(node is XmlElement)) {
                    continue;
                }

                var element = (XmlElement)node;

                ServiceBase.WorkerKind kind =
                    ServiceBase.FindKind(element.Name);

                if (kind != null && kind.IsApplication) {
                    if (element.HasAttribute("status") &&
                        element.GetAttribute("status").Equals("Active",
                        StringComparison.OrdinalIgnoreCase)) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a scope for the vhost's entry with status Frozen (frozen true) or Active (frozen
        /// false). A plain entry matches when its name equals nodeName, or when nodeName is empty.
        /// A "VHOST:" entry matches when the named vhost lists nodeName as active or frozen, and is
        /// flagged IsFailoverTarget.
        /// </summary>
        private VhostScope FindScope(XmlElement vhost, bool frozen, string nodeName) {
            string status =
                frozen ? "Frozen" : "Active";

            XmlElement node =
                (XmlElement)vhost.SelectSingleNode(
                "nodes/node[@status = \"" + status + "\"]");

            if (node == null || !node.HasAttribute("name")) {
                return null;
            }

            string name =
                node.GetAttribute("name").ToUpper();

            // Substring(6) drops the six-character "VHOST:" prefix. For example, "VHOST:DB" looks
            // up the sibling vhost named "DB" in upper case.
            if (name.StartsWith("VHOST:")) {
                var targetVhost =
                    (XmlElement)vhost.ParentNode.SelectSingleNode(
                        "vhost[@name = \"" + name.Substring(6) + "\"]");

                if (targetVhost == null) {
                    return null;
                }

                var nodes =
                    (XmlElement)targetVhost.SelectSingleNode("nodes");

                if (nodes != null) {
                    foreach (XmlNode child in
                        nodes.ChildNodes) {
                        // An empty nodeName never matches in the failover-target case, although it
                        // matches any entry in the direct case below.
                        if (!(child is XmlElement targetNode) || string.IsNullOrEmpty(nodeName) ||
                            targetNode.Name != "node" ||
                            !targetNode.HasAttribute("name") ||
                            !targetNode.HasAttribute("status") ||
                            !targetNode.GetAttribute("name").Equals(nodeName,
                                StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }

                        string targetStatus =
                            targetNode.GetAttribute("status");

                        // The target vhost's entry must be active or frozen. A Disabled or empty
                        // status there means no scope.
                        if (!targetStatus.Equals("active",
                            StringComparison.OrdinalIgnoreCase) &&
                            !targetStatus.Equals("frozen",
                            StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }

                        VhostScope scope = new VhostScope(vhost, node);
                        scope.IsFailoverTarget = true;
                        return scope;
                    }
                }
            } else if (string.IsNullOrEmpty(nodeName) ||
                name.Equals(nodeName, StringComparison.OrdinalIgnoreCase)) {
                return new VhostScope(vhost, node);
            }

            return null;
        }

        /// <summary>
        /// Replaces scope.Workers with a fresh list of workers for the vhost's child elements that
        /// carry both name and status. The vip and nodes children are written without attributes by
        /// add-vhost, so they are skipped. Each worker is attached, added, then passed to the
        /// callback.
        /// </summary>
        private void CollectWorkers(VhostScope scope, bool activeOnly, NodeAction action = null) {
            scope.Workers = new List<ServiceBase>();

            foreach (XmlNode node in
                scope.Element.ChildNodes) {
                XmlElement element = node as XmlElement;

                if (element == null || !element.HasAttribute("name") ||
                    !element.HasAttribute("status")) {
                    continue;
                }

                // With activeOnly, only children whose status equals "active" in any case are
                // used. The freeze paths rely on this.
                if (activeOnly && !element.GetAttribute("status").Equals("active",
                        StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                // CreateWorker may return null for a child it has no worker for. Such children are
                // skipped without error.
                ServiceBase worker =
                    this.CreateWorker(node);

                if (worker != null) {
                    this.AttachWorker(worker, true);
                    scope.Workers.Add(worker);

                    if (action != null)
                        action(worker, element);
                }
            }
        }

        /// <summary>
        /// Freezes each worker, logging failures and disposing it. A nonzero statusCode stops the
        /// loop early. Health monitoring for "VH:" plus the scope name stops only when the node is
        /// local and the loop ran to the end.
        /// </summary>
        private void FreezeWorkers(VhostScope scope, bool local) {
            foreach (ServiceBase worker in scope.Workers) {
                try {
                    worker.Freeze(local);

                } catch (System.Exception ex) {
                    this.LogException(ex);
                }

                worker.Dispose();

                if (this.statusCode != 0)
                    return;
            }

            if (local) this.StopHealthMonitor("VH:" + scope.Name);
        }

        /// <summary>
        /// The order is the reverse of FreezeWorkers. On the local node the VIPs captured in the
        /// scope are rebound first, without rollback and with errors only logged, and monitoring
        /// restarts before any worker is unfrozen.
        /// </summary>
        private void UnfreezeWorkers(VhostScope scope, bool local) {
            if (local) {
                if (!string.IsNullOrWhiteSpace(scope.VipText)) {
                    try {
                        this.Vips = scope.VipText;
                        this.BindAddresses(false);

                    } catch (System.Exception ex) {
                        this.LogError(ex);
                    }
                }

                this.StartHealthMonitor("VH:" + scope.Name);
            }

            foreach (ServiceBase worker in scope.Workers) {
                try {
                    worker.Unfreeze(local);

                } catch (System.Exception ex) {
                    this.LogException(ex);
                }

                worker.Dispose();
            }
        }

        /// <summary>
        /// Binds the vips on local adapters. It sorts them into already-bound and to-bind lists,
        /// rechecks bound ones for duplicates, and pings unbound ones to find addresses another
        /// host answers. It then adds the free ones by API or /sbin/ip, checks the result and sends
        /// gratuitous ARP. It throws if nothing could be bound.
        /// </summary>
        private void BindAddresses(bool rollback) {
            // Eight ping rounds of about 250 ms each, so an address that never answers is watched
            // for at least about 2 seconds.
            int pingRounds = 8;
            List<Tuple<VirtualAddress, int>> bound = new List<Tuple<VirtualAddress, int>>();
            List<Tuple<VirtualAddress, int>> added = new List<Tuple<VirtualAddress, int>>();

            try {
                List<Tuple<VirtualAddress, int>> toBind =
                    new List<Tuple<VirtualAddress, int>>();
                List<Tuple<VirtualAddress, int>> alreadyBound =
                    new List<Tuple<VirtualAddress, int>>();

                // Each address is handled in its own try. An ordinary exception is logged and only
                // that VIP is dropped; FatalException always propagates.
                foreach (VirtualAddress vip in this.vips) {
                    IPAddress address = vip.Address;

                    if (vip.Bindable && VhostWorker.IsLoopback(vip.Address)) {
                        continue;
                    }

                    try {
                        this.LogProgress("Finding NIC for address: " + address.ToString(),
                            15, 300);
                        // true asks for the adapter that already holds the address. A result of 0
                        // or more means it is already bound here.
                        int index = HostUtilities.InterfaceIndex(address, true);

                        // A non-bindable VIP that is not already present is simply ignored. Only
                        // bindable VIPs are ever added.
                        if (index >= 0) {
                            alreadyBound.Add(new Tuple<VirtualAddress, int>(vip, index));
                        } else if (!vip.Bindable) {
                            continue;
                        } else {
                            // false asks for an adapter suitable to hold the address. When there
                            // is none, the exception below is logged by the per-address catch and
                            // this VIP is skipped.
                            index = HostUtilities.InterfaceIndex(address, false);

                            if (index < 0)
                                throw new System.Exception("Could not find suitable adapter" +
                                    " to bind address " + address.ToString() + " for [" +
                                    this.vhostName + "]");

                            toBind.Add(new Tuple<VirtualAddress, int>(vip, index));
                        }

                    } catch (App.Caching.FatalException) {
                        throw;

                    } catch (System.Exception ex) {
                        this.LogException(ex);
                    }

                    this.EndVerbose();
                }

                // Addresses already on an adapter are rechecked. The usable ones count as bound
                // straight away.
                if (alreadyBound.Count > 0) {
                    List<IPAddress> boundAddresses = new List<IPAddress>();

                    foreach (Tuple<VirtualAddress, int> entry in alreadyBound)
                        boundAddresses.Add(entry.Item1.Address);

                    // A null result means every address settled as usable. Otherwise the list
                    // names the unusable addresses.
                    List<IPAddress> unusable = this.DetectDuplicateAddresses(boundAddresses);

                    foreach (Tuple<VirtualAddress, int> entry in alreadyBound) {
                        VirtualAddress vip = entry.Item1;
                        int index = entry.Item2;
                        IPAddress address = vip.Address;

                        if (unusable == null || !unusable.Contains(address)) {
                            bound.Add(entry);
                            continue;
                        }

                        try {
                            // An unusable static address is only logged. An unusable bindable one
                            // is removed from its adapter and queued for a fresh bind on the same
                            // interface index.
                            if (!vip.Bindable)
                                throw new System.Exception(
                                    string.Format("Static address" +
                                    " {0} is bound but in unusable state," +
                                    " skipping",
                                    address.ToString()));

                            this.LogProgress("Unbinding address (API): " + address.ToString(),
                                15, 300);
                            Logging.IpNetworkInterface.RemoveAddress(address, index);

                            toBind.Add(new Tuple<VirtualAddress, int>(vip, index));

                        } catch (System.Exception ex) {
                            this.LogException(ex);
                        }
                    }

                    this.EndVerbose();
                }

                // Addresses to bind are first pinged. Any address that answers is assumed to be in
                // use by another host and is not bound.
                if (toBind.Count > 0) {
                    object syncLock = new object();

                    HashSet<IPAddress> pendingAddresses = new HashSet<IPAddress>();

                    // The handler runs on ping completion threads, so changes to the pending set
                    // are locked. The address on a reply is removed from pending.
                    System.Net.NetworkInformation.PingCompletedEventHandler pingHandler = (sender, args) => {
                        if (args != null && args.Reply != null) {
                            lock (syncLock) {
                                pendingAddresses.Remove(args.Reply.Address);
                            }
                        }
                    };

                    foreach (Tuple<VirtualAddress, int> entry in toBind)
                        if (!pendingAddresses.Contains(entry.Item1.Address))
                            pendingAddresses.
                                Add(entry.Item1.Address);

                    // Each round pings every address still pending, then sleeps 250 ms. The loop
                    // ends early only when every address has answered; with any free address, all
                    // eight rounds run.
                    for (int round = 0; round < pingRounds; round++) {
                        List<IDisposable> pings = new List<IDisposable>();

                        try {
                            List<IPAddress> remaining;

                            lock (syncLock) {
                                remaining = new List<IPAddress>(pendingAddresses);
                            }

                            foreach (IPAddress address in remaining) {
                                System.Net.NetworkInformation.Ping ping =
                                    new System.Net.NetworkInformation.Ping();
                                pings.Add(ping);
                                ping.PingCompleted += pingHandler;
                                // The ping uses a 250 ms timeout and the address as its user
                                // token.
                                ping.SendAsync(address, 250, address);
                            }

                            Thread.Sleep(250);

                            lock (syncLock) {
                                if (pendingAddresses.Count == 0) {
                                    break;
                                }
                            }

                        } finally {
                            // The pings of a round are disposed at the end of that round, whether
                            // or not the round broke early.
                            foreach (IDisposable ping in pings) {
                                ping.Dispose();
                            }
                        }
                    }

                    // An address no longer pending answered a ping and goes to inUse. One still
                    // pending had no reply and is free to bind. For example, with A answering and
                    // B silent, A is reported and only B is bound.
                    List<Tuple<VirtualAddress, int>> free =
                        new List<Tuple<VirtualAddress, int>>();
                    List<IPAddress> inUse =
                        new List<IPAddress>();

                    foreach (Tuple<VirtualAddress, int> entry in toBind) {
                        VirtualAddress vip = entry.Item1;

                        if (!pendingAddresses.Contains(vip.Address))
                            inUse.Add(vip.Address);
                        else
                            free.Add(entry);

                        if (inUse.Count > 0)
                            this.LogWarning(4154, "[{0}] Duplicate address(es) detected: {1}",
                                this.vhostName,
                                string.Join(", ", inUse));
                    }

                    foreach (Tuple<VirtualAddress, int> entry in free) {
                        VirtualAddress vip = entry.Item1;
                        int index = entry.Item2;
                        IPAddress address = vip.Address;
                        // The mask comes from HostUtilities.SubnetMask and is used by both the API
                        // call and the fallback.
                        IPAddress mask = HostUtilities.SubnetMask(address);

                        try {
                            try {
                                this.LogInfo(4138, "[{0}] Attempting to bind {1} via API",
                                    this.vhostName, address.ToString());
                                this.LogProgress("Binding address (API): " + address.ToString(),
                                    15, 300);
                                Logging.IpNetworkInterface.AddAddress(address, mask, index);
                            } catch (App.Caching.FatalException) {
                                throw;
                            } catch (System.Exception ex) {
                            this.LogWarning(4139, "[{0}] Could not bind {1}. API error: {2}", this.vhostName, address.ToString(), ex.Message);
                            this.LogInfo(4140, "[{0}] Attempting to bind {1} via netsh/ip",
                                this.vhostName, address.ToString());
                                this.LogProgress("Binding address (netsh): " + address.ToString(),
                                    15, 300);
                                // The fallback runs only when the API call threw something other
                                // than FatalException. A nonzero exit code throws, the outer catch
                                // logs it, and that address is not marked bound.
                                int exitCode = this.RunAddAddress(address, mask, index.ToString());

                                if (exitCode != 0) {
                                this.LogWarning(4141, "[{0}] Could not bind {1}. Netsh/ip error: {2}", this.vhostName, address.ToString(), exitCode.ToString());
                                    throw new System.Exception(
                                        string.Format("[{0}] Could not bind {1}. Netsh/ip error: {2}", this.vhostName, address.ToString(), exitCode.ToString()));
                                }
                            }

                            // added records only addresses this call created, so a rollback never
                            // removes an address that was already present.
                            bound.Add(entry);
                            added.Add(entry);
                            this.LogInfo(4142, "[{0}] IP: {1}/{2} is added, ifindex: {3}", this.vhostName, address.ToString(), mask.ToString(), index);

                        } catch (App.Caching.FatalException) {
                            throw;
                        } catch (System.Exception ex) {
                            this.LogException(ex);
                        }

                        this.EndVerbose();
                    }
                }

                // The final checks apply only when the vhost has VIPs. With an empty list the
                // method returns without error.
                if (this.vips.Count > 0) {
                    // Throws when no address ended up bound, whether already present or newly
                    // added.
                    if (!Enumerable.Any(bound))
                        throw new System.Exception(
                            "Could not bind to any virtual IP addresses");

                    List<IPAddress> boundAddresses = new List<IPAddress>();

                    foreach (Tuple<VirtualAddress, int> entry in bound)
                        boundAddresses.Add(entry.Item1.Address);

                    // Any non-null result, meaning duplicates, missing addresses or detection that
                    // never settled, fails the bind.
                    if (this.DetectDuplicateAddresses(boundAddresses) != null)
                        throw new System.Exception(
                            "Duplicate IP address detected, bind failed");

                    // Each bound address is announced on its interface. Failures are logged per
                    // address, then a fixed 1-second pause follows all announcements.
                    if (this.garpEnabled) {
                        int garpSeconds = 1;

                        foreach (Tuple<VirtualAddress, int> entry in bound) {
                            IPAddress address = entry.Item1.Address;
                            int index = entry.Item2;

                            this.LogProgress("Sending gratuitous ARP for address: " +
                                address.ToString(), 10, 15);

                            try {
                                Logging.IpNetworkInterface.Announce(address, index);

                            } catch (System.Exception ex) {
                                this.LogException(new System.Exception(
                                    string.Format("Failed to send gratuitous" +
                                    " ARP for address {0}: {1}", address,
                                    AccessControl.ExceptionText.Describe(ex)), ex));
                            }
                        }

                        Thread.Sleep(garpSeconds * 1000);
                    }
                }

            } catch (App.Caching.FatalException) {
                // A FatalException is rethrown without rollback.
                throw;

            } catch {
                // Any other failure undoes only the addresses in added when rollback is true, then
                // rethrows the original exception.
                this.EndVerbose();

                if (rollback) {
                    foreach (Tuple<VirtualAddress, int> entry in added) {
                        try {
                            IPAddress address = entry.Item1.Address;
                            int index = entry.Item2;

                            this.LogProgress("Unbinding address (API): " + address.ToString(),
                                15, 300);
                            Logging.IpNetworkInterface.RemoveAddress(address, index);

                        } catch (App.Caching.FatalException) {
                            throw;

                        } catch (System.Exception ex) {
                            this.LogException(ex);
                        }
                    }

                    this.EndVerbose();
                }

                throw;
            }
        }

        /// <summary>
        /// Removes each bindable, non-loopback VIP from the adapter that holds it, trying the API
        /// first and /sbin/ip second. It returns true if at least one held address had removal
        /// attempted. Per-address errors are logged and do not stop the loop.
        /// </summary>
        private bool UnbindAddresses() {
            bool removed = false;

            foreach (VirtualAddress vip in this.vips) {
                // Non-bindable VIPs are never removed, matching BindAddresses, which never adds
                // them.
                if (!vip.Bindable || VhostWorker.IsLoopback(vip.Address)) {
                    continue;
                }

                try {
                    IPAddress address = vip.Address;

                    this.LogProgress("Finding NIC for address: " + address.ToString(), 15,
                        300);
                    int index = HostUtilities.InterfaceIndex(address, true);

                    if (index >= 0) {
                        try {
                            this.LogInfo(4143, "[{0}] Attempting to remove {1} via API",
                            this.vhostName, address.ToString());
                            this.LogProgress("Unbinding address (API): " + address.ToString(),
                                15, 300);
                            Logging.IpNetworkInterface.RemoveAddress(address, index);
                        } catch (App.Caching.FatalException) {
                            throw;
                        } catch (System.Exception ex) {
                            this.LogWarning(4144, "[{0}] Could not remove {1}. API error: {2}", this.vhostName, address.ToString(), ex.Message);
                            this.LogInfo(4145, "[{0}] Attempting to remove {1} via netsh/ip",
                                this.vhostName, address.ToString());
                            this.LogProgress("Unbinding address (netsh): " + address.ToString(),
                                15, 300);
                            // A nonzero exit from the fallback is only logged. The address still
                            // counts toward the true result.
                            int exitCode = this.RunRemoveAddress(address, index.ToString());

                            if (exitCode != 0) {
                            this.LogWarning(4146, "[{0}] Could not remove {1}. Netsh/ip error: {2}", this.vhostName, address.ToString(), exitCode.ToString());
                            }
                        }

                        this.LogInfo(4147, "[{0}] IP: {1} is removed. ifindex: {2}", this.vhostName, address.ToString(), index);
                        removed = true;

                    } else {
                        this.LogInfo(4148, "[{0}] IP: {1} is not bound to any local adapters and was not removed", this.vhostName, address.ToString());
                    }

                    this.EndVerbose();
                } catch (App.Caching.FatalException) {
                    throw;
                } catch (System.Exception ex) {
                    this.LogException(ex);
                }
            }

            return removed;
        }

        /// <summary>
        /// Returns false if any of the given VIPs is not present on a local adapter, including
        /// non-bindable and loopback ones, or if the lookup throws. Each missing address is logged
        /// separately.
        /// </summary>
        private bool AreAddressesBound(IEnumerable<VirtualAddress> vips) {
            bool bound = true;

            try {
                foreach (VirtualAddress vip in vips) {
                    IPAddress address = vip.Address;

                    this.LogProgress("Finding NIC for address: " + address.ToString(), 15,
                        300);
                    int index = HostUtilities.InterfaceIndex(address, true);

                    if (index < 0) {
                        this.LogException(new System.Exception("Address " + address.ToString() +
                            " is not bound for [" + this.vhostName + "]"));

                        bound = false;
                    }
                }

            } catch (App.Caching.FatalException) {
                throw;

            } catch (System.Exception ex) {
                this.LogException(ex);
                bound = false;
            }

            return bound;
        }

        /// <summary>
        /// Routes to LogException.
        /// </summary>
        private void LogError(System.Exception ex) {
            this.LogException(ex);
        }

        /// <summary>
        /// Seeds an empty file with an rss root, version "2.0", holding an empty vhosts container.
        /// Every lookup in this class is relative to DocumentElement, so only the vhosts child
        /// matters.
        /// </summary>
        private void InitializeConfigFile(ObtaLio.XmlConfigWriterHandle file) {
            using (System.Xml.XmlWriter writer = file.CreateWriter()) {
                writer.WriteStartElement("rss");
                writer.WriteAttributeString("version", "2.0");
                writer.WriteStartElement("vhosts");
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Polls the local unicast addresses until each expected address has left the Tentative and
        /// Duplicate states. A null result means all are present and settled. Otherwise it returns
        /// the problem addresses: those missing plus duplicates, or at the last attempt the
        /// duplicates, or every expected address.
        /// </summary>
        private List<IPAddress> DetectDuplicateAddresses(List<IPAddress> addresses) {
            // With startNodeDelay at 4 this gives 8 passes. The 500 ms sleep runs only between
            // passes, so about 3.5 seconds of waiting in all.
            int attempts = (int)(this.startNodeDelay * 2);
            HashSet<IPAddress> expected = new HashSet<IPAddress>(addresses);

            // An empty input is treated as settled and returns null straight away.
            if (expected.Count == 0)
                return null;

            var present = new HashSet<IPAddress>();
            var duplicates = new List<IPAddress>();
            int unsettled = 0;

            while (true) {
                this.LogProgress("Checking for duplicate addresses", 15, 300);

                present.Clear();
                duplicates.Clear();
                unsettled = 0;

                foreach (Logging.IpNetworkInterface nic in Logging.IpNetworkInterface.GetAll()) {
                    foreach (NetworkInterface.UnicastAddress unicast in nic.GetUnicastAddresses()) {
                        IPAddress address = IPAddress.Parse(unicast.Address);

                        if (!expected.Contains(address)) {
                            continue;
                        }

                        present.Add(address);

                        // Duplicate and Tentative both keep the loop waiting. Preferred is
                        // settled.
                        switch (unicast.State) {
                            case System.Net.NetworkInformation.DuplicateAddressDetectionState.Duplicate:
                                duplicates.Add(address);
                                unsettled++;
                                break;

                            case System.Net.NetworkInformation.DuplicateAddressDetectionState.Preferred:
                                break;

                            case System.Net.NetworkInformation.DuplicateAddressDetectionState.Tentative:
                                unsettled++;
                                break;

                            // A Deprecated address is taken out of present, so in that pass it
                            // counts as missing.
                            case System.Net.NetworkInformation.DuplicateAddressDetectionState.Deprecated:
                                this.LogWarning(4151, "[{0}] Address {1} lease expired",
                                    this.vhostName, address);
                                present.Remove(address);
                                break;

                            // Any other state is logged. The address stays present and does not
                            // delay settling.
                            default:
                            this.LogWarning(4152, "[{0}] Address {1} duplicate address state is {2}", this.vhostName, address, NetworkInterface.StateName(unicast.State));
                                break;
                        }
                    }
                }

                // A missing address ends detection at once. For example, expected {A, B} with only
                // A seen returns [B], plus any duplicates found in that pass.
                if (!expected.SetEquals(present)) {
                    List<IPAddress> unusable =
                                new List<IPAddress>(duplicates);

                    foreach (IPAddress address in expected)
                        if (!present.Contains(address))
                            unusable.Add(address);

                    this.LogWarning(4153, "[{0}] Address(es) unexpectedly unbound: {1}",
                     this.vhostName,
                     string.Join(", ", unusable));

                    return unusable;
                }

                // No duplicates
                if (unsettled == 0) {
                    return null;
                }

                // At the last attempt, confirmed duplicates are returned if there are any.
                // Otherwise, when some addresses are still tentative, the whole expected set is
                // returned as unusable.
                if (--attempts == 0) {
                    if (Enumerable.Any(duplicates)) {
                    this.LogWarning(4154, "[{0}] Duplicate address(es) detected: {1}", this.vhostName, string.Join(", ", duplicates));

                        return duplicates;
                    }

                    this.LogWarning(4155, "[{0}] Duplicate address detection" +
                        " exceeded retry limit, skipping",
                        this.vhostName);

                    return new List<IPAddress>(expected);
                }

                this.EndVerbose();
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Upper-cases and then splits on commas without trimming. For example, "a, b" gives "A"
        /// and " B", and an empty string gives one empty entry.
        /// </summary>
        private string[] SplitNames(string names) {
            return names.ToUpper().Split(',');
        }

        /// <summary>
        /// Flushes the neighbour cache of each adapter that is up and holds at least one IPv4
        /// address. Failures are logged per adapter, so one failure does not stop the others.
        /// </summary>
        private void FlushArpCache() {
            foreach (Logging.IpNetworkInterface nic in Logging.IpNetworkInterface.GetAll()) {
                if (!nic.IsUp()) {
                    continue;
                }

                bool hasIPv4 = false;

                foreach (IPAddress address in
                    nic.GetAddresses()) {
                    if (address.AddressFamily ==
                            System.Net.Sockets.AddressFamily.
                                InterNetwork) {
                        hasIPv4 = true;
                        break;
                    }
                }

                if (!hasIPv4) {
                    continue;
                }

                try {
                    nic.FlushNeighbours();

                } catch (System.Exception ex) {
                    this.LogException(ex);
                }
            }
        }

        private int RunAddAddress(IPAddress address, IPAddress mask, string index) {
            try {
                string exe = "/sbin/ip";

                string arguments;
                byte prefix = HostUtilities.PrefixLength(mask);
                Logging.IpNetworkInterface nic = Logging.IpNetworkInterface.ForAddress(address);

                arguments = string.Format(@"addr add {0}/{1} dev {2}",
                    address, Convert.ToInt32(prefix),
                    nic.GetName());

                this.LogInfo(1004, "Execute: {0} {1}", exe, arguments);
                return HostUtilities.RunExternal(exe, arguments, -1, null, null, null, null);

            } catch (System.Exception ex) {
                this.LogException(ex);
                // Any exception while building or running the command is logged and returns 33.
                // Callers treat every nonzero result as failure.
                return 33;
            }
        }

        /// <summary>
        /// Fallback for removal with /sbin/ip "addr del". The prefix length is recomputed from
        /// HostUtilities.SubnetMask, and the device is found by address.
        /// </summary>
        private int RunRemoveAddress(IPAddress address, string index) {
            try {
                string exe = "/sbin/ip";

                string arguments;
                IPAddress mask = HostUtilities.SubnetMask(address);
                byte prefix = HostUtilities.PrefixLength(mask);
                Logging.IpNetworkInterface nic = Logging.IpNetworkInterface.ForAddress(address);

                arguments = string.Format(@"addr del {0}/{1} dev {2}",
                    address, Convert.ToInt32(prefix),
                    nic.GetName());

                this.LogInfo(1004, "Execute: {0} {1}", exe, arguments);
                return HostUtilities.RunExternal(exe, arguments, -1, null, null, null, null);

            } catch (System.Exception ex) {
                this.LogException(ex);
                return 33;
            }
        }

        /// <summary>
        /// Holds one vhost element for the duration of a command: its node entry when one was
        /// located, its name and vip text read at construction, whether it was reached through a
        /// VHOST: entry, and the workers CollectWorkers created.
        /// </summary>
        private class VhostScope : System.IDisposable {
            public System.Xml.XmlElement Element;
            public System.Xml.XmlElement NodeElement;
            public string Name;
            public string VipText;
            public bool IsFailoverTarget;
            public List<ServiceBase> Workers;

            public VhostScope(System.Xml.XmlElement element, System.Xml.XmlElement nodeElement = null) {
                this.Element = element;
                this.NodeElement = nodeElement;

                this.Name = element.GetAttribute("name");

                // VipText is captured when the scope is built. UnfreezeWorkers rebinds these
                // addresses, not the current Vips field.
                XmlElement vip =
                    element.SelectSingleNode("vip") as XmlElement;

                if (vip != null)
                    this.VipText = vip.InnerText;
            }

            /// <summary>
            /// Disposes every worker still listed, then nulls the list, so a second Dispose call
            /// does nothing.
            /// </summary>
            public void Dispose() {
                if (this.Workers != null) {
                    foreach (ServiceBase worker in this.Workers)
                        worker.Dispose();

                    this.Workers = null;
                }
            }
        }

        /// <summary>
        /// Callback that CollectWorkers invokes for each created worker with that worker's element.
        /// It runs before the document is saved.
        /// </summary>
        private delegate void NodeAction(ServiceBase worker, System.Xml.XmlElement element);
    }
}
