/*
 * A Blazor dialog that collects, for each node of a virtual host, one SQL Server instance plus its
 * login and replica settings, and then submits an "add-ags" command to create an availability
 * group. OnParametersSet starts GetNextTunnelPort, which raises _tunnelport to the highest
 * existing tunnel origin port and then completes _tunnelPortDone. GetVhostAgsInstances waits on
 * that signal before it fills the shared cred dictionary, so the tunnel ports it assigns come
 * after every existing one. It reads physical nodes from a server query and nested "VHOST:"
 * members from App.Serv.vHosts. changeSelectedInstance, Authenticatedb and ValidateLogin change
 * cred as the user picks and authenticates instances. AcceptChanges validates cred, checks
 * endpoint thumbprints, builds one pipe-delimited string per replica and sends the command through
 * RunYesCmd only after the user confirms.
 */
using System.Text;
using System;
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Components.Web;
using System.Xml.XPath;

namespace DxWebAdmin.Shared
{
    public class DlgAddAGS : ComponentBase
    {
        public bool updating = false;

        /// <summary>
        /// Flipped by the Create Tunnels button; when true, each replica string gets the instance's
        /// tunnel port as a seventh field.
        /// </summary>
        public bool bTunnels = false;
        /// <summary>
        /// Lower bound for tunnel ports; it is raised to the highest existing tunnel origin port
        /// and then pre-incremented once per listed instance, so with no higher tunnels the first
        /// instance gets 47980.
        /// </summary>
        public int _tunnelport = 47979;
        /// <summary>
        /// Replaced at the start of each GetNextTunnelPort call and completed in its finally block,
        /// so the instance loader never assigns ports before the tunnel scan ends, even when the
        /// scan fails.
        /// </summary>
        private TaskCompletionSource<bool> _tunnelPortDone = new TaskCompletionSource<bool>();

        public string AGSName = "";

        /// <summary>
        /// True when any member key of the vhost starts with "VHOST:", meaning its members are
        /// other vhosts; this switches how instances are loaded, authenticated and resolved to a
        /// real node.
        /// </summary>
        public bool _vhost_type = false;
        public bool showDetail = false;

        public string selectedDb = "";

        public DxEntity ags = new DxEntity();

        /// <summary>
        /// Keyed by node name, or by "VHOST:" plus the name for nested vhosts; each entry's
        /// Instances holds an empty-string placeholder plus one entry per listed instance.
        /// </summary>
        public Dictionary<string, Credentials> cred = new Dictionary<string, Credentials>();

        public Credentials currentCred = new Credentials();

        public string selectedNode = "";
        public instanceCreds selInst = new instanceCreds();
        /// <summary>
        /// Holds the loading text at first; load problems are appended on new lines, and a failed
        /// server reply replaces it. It is shown only while cred is empty.
        /// </summary>
        public string ErrorDetails = "Loading data...";

        /// <summary>
        /// Set by ValidateLogin from the primary replica's existing mirroring endpoint, and
        /// compared against the secondaries in ThumbprintCheck.
        /// </summary>
        public string _primarythumbprint = string.Empty;

        /// <summary>
        /// The Dialog's Show attribute is bound to the negation of this flag.
        /// </summary>
        public bool closing = false;
        public List<string> allnodes;
        public List<string> initialselection;
        public IList<string> selectednodes;

        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string ActiveNode { get; set; }

        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string VhostName { get; set; }

        /// <summary>
        /// Per-node replica settings; selectedInst is the key into Instances, and an empty value
        /// points at the placeholder, which starts unauthenticated, so AcceptChanges rejects a node
        /// with no instance chosen.
        /// </summary>
        public class Credentials
        {
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Role = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Node = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Mode = "";

            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string selectedInst = "";

            public Dictionary<string, instanceCreds> Instances = new Dictionary<string, instanceCreds>();
        }

        /// <summary>
        /// Per-instance entry state: addCred asks the UI for a login, Authenticated gates
        /// submission, MirrorPort keeps 5022 unless an existing endpoint reports its own port, and
        /// Thumbprint comes from that endpoint.
        /// </summary>
        public class instanceCreds
        {
            public bool TunnelPortEdit = false;
            public bool Authenticated = false;
            public bool addCred = false;

            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Name = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string TunnelPort = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Login = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Password = "";

            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string MirrorPort = "5022";

            public string Thumbprint = "";
        }

        public ObtaLio.GridData Contents = new ObtaLio.GridData();
        public ObtaLio.GridData SubContents = new ObtaLio.GridData();
        public ObtaLio.GridRow SelectedRow;

        /// <summary>
        /// The markup is built by hand: Body and Footer are handed to Dialog as RenderFragment
        /// delegates, and each call site keeps a fixed sequence number so the renderer can match
        /// elements across renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", !closing);
            builder.AddAttribute(2, "Title", "Add Availability Group");
            builder.AddAttribute(3, "Size", "xl");
            builder.AddAttribute(4, "Body", (RenderFragment)RenderBody);
            builder.AddAttribute(37, "Footer", (RenderFragment)RenderFooter);
            builder.CloseComponent();
        }

        private void RenderBody(RenderTreeBuilder builder)
        {
            // The form and grid appear only when at least one node loaded; the loader empties cred
            // if any node is invalid, so one bad node shows the error text instead.
            if (cred.Count > 0)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "row");
                builder.AddMarkupContent(7, "<div class=\"Col-2\">AGS Name:</div>\n");
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "col-10");
                builder.OpenElement(10, "input");
                builder.AddAttribute(11, "role", "textbox");
                builder.AddAttribute(12, "type", "text");
                builder.AddAttribute(13, "maxlength", "63");
                builder.AddAttribute(14, "value", BindConverter.FormatValue(AGSName));
                // Two-way binding: the change event writes AGSName, and SetUpdatesAttributeName
                // tells the renderer the value attribute is updated by that event.
                builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, value => { AGSName = value; }, AGSName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(16, "\n");

                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "row");
                builder.AddMarkupContent(19, "<dic class=\"col-2\"></dic>\n");
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "col-10");
                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "id", "CreateTunnels");
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { bTunnels = !bTunnels; }));
                builder.AddAttribute(25, "class", "check-button");
                // Only the checkbox image differs between states; the click handler above flips
                // bTunnels and the component re-renders.
                if (bTunnels)
                {
                    builder.AddMarkupContent(26, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
                }
                else
                {
                    builder.AddMarkupContent(27, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
                }
                builder.AddMarkupContent(28, " Create Tunnels\n");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(29, "<div class=\"fa-divide\"></div>");
                builder.OpenComponent<DxDataGrid>(30);
                builder.AddAttribute(31, "Contents", Contents);
                builder.AddAttribute(32, "SubContents", SubContents);
                builder.AddAttribute(33, "SelectedRow", SelectedRow);
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "para-ut8 para-snackfail");
            builder.AddContent(36, ErrorDetails);
            builder.CloseElement();
        }

        private void RenderFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptChanges));
            builder.AddContent(40, "OK");
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
            builder.AddContent(44, "Cancel");
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        /// <summary>
        /// Runs on every parameter change and restarts both loads. The order matters:
        /// GetNextTunnelPort swaps in a new _tunnelPortDone before its first await, so
        /// GetVhostAgsInstances waits on the new signal.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            GetNextTunnelPort();
            GetVhostAgsInstances();
        }


        /// <summary>
        /// Writes the commit mode onto whichever node changeSelectedInstance last made current.
        /// </summary>
        private void OnSelectedValueChanged(string value)
        {
            currentCred.Mode = value;
        }

        /// <summary>
        /// async void, so callers cannot await it; it re-renders itself through StateHasChanged
        /// once cred or ErrorDetails is ready.
        /// </summary>
        private async void GetVhostAgsInstances()
        {
            // get the instance names from the node running the vhost
            AdminLog.Log("GetVhostAgsInstances for {0}", VhostName);
            await _tunnelPortDone.Task;

            _vhost_type = App.Serv.vHosts[VhostName].vHostNodes.Keys.Any(n => n.StartsWith("VHOST:"));

            bool errorInstances = false;

            if (!_vhost_type)
            {
                DxComMessage msg = new DxComMessage();
                msg.Action = "vhost-get-ags-instances";

                msg.Params.Add(VhostName);

                DxComMessage ret = await App.Serv.ExecuteCommandAsync(msg);
                // cred is cleared only after the reply arrives, so earlier entries stay visible
                // while the request is pending.
                cred.Clear();

                if (ret.Status == 0)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(ret.Params[0]);

                    XmlNodeList nodenodes = doc.DocumentElement.GetElementsByTagName("node");

                    foreach (XmlNode n in nodenodes)
                    {
                        string nodename = ((XmlElement) n).GetAttribute("name");
                        // Only the node matching the ActiveNode parameter becomes Primary.
                        string role = nodename == ActiveNode ? "Primary" : "Secondary";

                        instanceCreds instcred = new instanceCreds();
                        Credentials nc = new Credentials();
                        nc.Role = role;
                        nc.Node = nodename;
                        // The empty-string placeholder lets an empty selectedInst still resolve in
                        // Instances lookups.
                        nc.Instances.Add("", instcred);
                        foreach (XmlElement ins in n.SelectNodes("instance"))
                        {
                            // Keeps the major version only, e.g. "15.0.2000" gives 15, which is
                            // kept; "13.0.5026" gives 13 and a non-numeric value fails TryParse,
                            // so both are skipped.
                            string version = ins.GetAttribute("version").Split('.')[0];
                            int iver = 0;
                            if (int.TryParse(version, out iver) && iver >= 14)
                            {
                                instanceCreds ic = new instanceCreds();
                                // Every kept instance on every node uses up a port, whether or not
                                // it is later selected.
                                ic.TunnelPort = (++_tunnelport).ToString();
                                ic.Name = ins.GetAttribute("name");
                                nc.Instances.Add(ic.Name, ic);
                            }
                            
                        }

                        // A count below 2 means only the placeholder is present, so the node has
                        // no instance at version 14 or later. The node is still added, and the
                        // whole dictionary is cleared below.
                        if (nc.Instances.Count < 2)
                        {
                            errorInstances = true;
                            ErrorDetails += $"\n{nodename} does not contain a valid instance.";
                        }

                        cred.Add(nc.Node, nc);

                    }

                    // Emptying cred makes the body show ErrorDetails, which lists every failing
                    // node.
                    if (errorInstances)
                    {
                        cred.Clear();
                    }

                    

                    StateHasChanged();
                }
                else
                {
                    ErrorDetails = ret.Params[0];
                    StateHasChanged();
                }
            }
            else
            {
                cred.Clear();

                // Fails when the vhost is missing, has no member map, or has no member with Active
                // status.
                if (!App.Serv.vHosts.TryGetValue(VhostName, out var vhost) || vhost.vHostNodes == null || vhost.vHostNodes.Values.FirstOrDefault(n => n.Status==DxStatus.Active)==null)
                {
                    errorInstances = true;
                    ErrorDetails += $"\n{App.verbVHost} {VhostName} is missing or inactive.";
                }
                else
                {
                    // Overwrites the ActiveNode parameter with the first active member's name and
                    // drops the part before a colon, e.g. "VHOST:vh2" becomes "vh2", so it matches
                    // the bare names passed to AddAgs.
                    ActiveNode = vhost.vHostNodes.Values.FirstOrDefault(n => n.Status == DxStatus.Active).Name;

                    if (ActiveNode.Contains(":"))
                    {
                        ActiveNode = ActiveNode.Split(':')[1];
                    }

                    foreach (string vhostname in App.Serv.vHosts[VhostName].vHostNodes.Keys)
                    {
                        // Substring(6) removes the six-character "VHOST:" prefix, e.g. "VHOST:vh2"
                        // becomes "vh2".
                        AddAgs(vhostname.Substring(6,vhostname.Length-6));
                    }
                }

                StateHasChanged();

            }
        }

        /// <summary>
        /// Builds the node entry for a nested vhost from its Instances with no version filter,
        /// giving each instance the next tunnel port. The key carries the "VHOST:" prefix that
        /// ValidateLogin later strips.
        /// </summary>
        private void AddAgs(string vhostname)
        {
            string role = ActiveNode == vhostname ? "Primary" : "Secondary";
            instanceCreds instcred = new instanceCreds();
            Credentials nc = new Credentials();
            nc.Role = role;
            nc.Node = $"VHOST:{vhostname}";
            nc.Instances.Add("", instcred);

            foreach (DxEntity ins in App.Serv.vHosts[vhostname].Instances.Values)
            {
                instanceCreds ic = new instanceCreds();
                ic.Name = ins.Name;
                ic.TunnelPort = (++_tunnelport).ToString();
                nc.Instances.Add(ic.Name, ic);
            }

            cred.Add(nc.Node, nc);
        }

        /// <summary>
        /// An empty instance resets the node's selection and hides the detail; otherwise the
        /// instance is flagged for credential entry without changing selectedInst. An unknown node
        /// or instance key throws KeyNotFoundException.
        /// </summary>
        internal void Authenticatedb(string node, string inst)
        {
            if (string.IsNullOrEmpty(inst))
            {
                this.selectedDb = "";
                cred[node].selectedInst = "";
                cred[node].Instances[""].addCred = false;
                showDetail = false;
            }
            else
            {
                showDetail = true;
                cred[node].Instances[inst].addCred = true;

            }
        }

        /// <summary>
        /// currentCred changes only for a known node, but the branches below index cred[node]
        /// directly. Physical instances ask for a login unless already authenticated. Nested-vhost
        /// instances are marked authenticated at once and default to SYNCHRONOUS_COMMIT.
        /// </summary>
        internal void changeSelectedInstance(string node, string inst)
        {
            selectedNode = node;
            if (cred.ContainsKey(node))
            {
                currentCred = cred[node];
            }

            if (string.IsNullOrEmpty(inst))
            {
                this.selectedDb = "";
                cred[node].selectedInst = "";
                cred[node].Instances[""].addCred = false;
                this.showDetail = false;
            }
            else if (!_vhost_type)
            {
                showDetail = true;
                this.selectedDb = inst;
                cred[node].selectedInst = inst;

                if (!cred[node].Instances[inst].Authenticated)
                {
                    cred[node].Instances[inst].addCred = true;
                }
            }
            else
            {
                showDetail = true;
                this.selectedDb = inst;
                cred[node].selectedInst = inst;
                cred[node].Mode = "SYNCHRONOUS_COMMIT";
                cred[node].Instances[inst].Authenticated = true;
                cred[node].Instances[inst].addCred = false;
            }

            StateHasChanged();
        }



        /// <summary>
        /// Checks run in this order: no nodes closes the dialog, then a name is required, then
        /// every node's selected instance must be authenticated, then thumbprints must match. Only
        /// after all of these is the command built. Any exception is logged and shown as an alert.
        /// </summary>
        private async void AcceptChanges()
        {
            if (cred.Count == 0)
            {
                HideModal();
                return;
            }

            try
            {
                if (AGSName == "")
                {
                    App.ShowAlert("AGS Name cannot be empty.");
                    return;
                }

                foreach (var c in cred.Values)
                {
                    // A node with no instance chosen resolves to the unauthenticated placeholder
                    // and fails here.
                    if (!c.Instances[c.selectedInst].Authenticated)
                    {
                        App.ShowAlert("All instances must be authenticated.");
                        return;
                    }
                }

                // The summary text is shown only in the confirmation prompt; each replica line is
                // added in the loop below.
                StringBuilder sb = new StringBuilder();

                sb.AppendLine("You are about to create the following Availability Group to be managed by DxEnterprise:");
                sb.AppendLine("\tName: " + AGSName);
                sb.AppendLine("\tCluster_Type: EXTERNAL");
                sb.AppendLine("\tSeeding mode: AUTOMATIC");

                if (!ThumbprintCheck()) { return; }

                DxComMessage comm = new DxComMessage();
                comm.Action = "add-ags";
                comm.Params.Add(VhostName);
                comm.Params.Add(AGSName);

                // foreach row, get selected instance name user-password-port-mode
                foreach (var c in cred.Values)
                {
                    string nodename = c.Node;

                    
                    sb.AppendLine($"\tReplica: {nodename}\\{c.selectedInst}:{c.Instances[c.selectedInst].MirrorPort} ({c.Mode})");

                    // Field order is node|instance|login|encrypted password|mirror port|mode, e.g.
                    // "node1|inst1|user|<encrypted>|5022|SYNCHRONOUS_COMMIT"; with tunnels on, the
                    // tunnel port such as "|47980" is added at the end.
                    string replica = $"{nodename}|{c.selectedInst}|{c.Instances[c.selectedInst].Login}|{await App.Encrypt(c.Instances[c.selectedInst].Password)}|{c.Instances[c.selectedInst].MirrorPort}|{c.Mode}";
                    if (bTunnels)
                    {
                        replica = $"{nodename}|{c.selectedInst}|{c.Instances[c.selectedInst].Login}|{await App.Encrypt(c.Instances[c.selectedInst].Password)}|{c.Instances[c.selectedInst].MirrorPort}|{c.Mode}|{c.Instances[c.selectedInst].TunnelPort}";
                    }
                    comm.Params.Add(replica);
                }

                // confirm and run
                
                sb.AppendLine();
                sb.AppendLine("Replica instances may restart multiple times. Do you want to continue?");

                // Nothing is sent until the user answers yes; the callback then passes the
                // prepared message to RunYesCmd.
                App.SimpYesNo(sb.ToString(), "Confirm Dialog", () => RunYesCmd(comm), false);

            }
            catch (Exception ex)
            {
                App.WriteError(ex, "Failed to add AG");
                App.ShowAlert("Failed to add AG");
            }
        }

        /// <summary>
        /// Flags only non-primary replicas whose thumbprint is non-empty and differs from the
        /// primary's. An instance without an existing endpoint passes. If the primary's thumbprint
        /// was never read, any secondary that has one fails.
        /// </summary>
        private bool ThumbprintCheck()
        {
            StringBuilder sb = new StringBuilder();

            foreach (var c in cred.Values)
            {
                // Upper-casing makes the Primary test case-insensitive.
                string role = c.Role.ToUpper();
                string thumb = c.Instances[c.selectedInst].Thumbprint;

                if (role != "PRIMARY" && !string.IsNullOrEmpty(thumb) && thumb != _primarythumbprint)
                {
                    sb.AppendLine($"\tReplica: {c.Node}\\{c.selectedInst}: has different certificate than primary replica");
                }
            }

            if (sb.Length > 0)
            {
                sb.AppendLine("All replicas must use the same certificate for database mirroring endpoint.");

                App.ShowAlert(sb.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the existing tunnels and keeps the highest origin port above _tunnelport, e.g. an
        /// origin addr of "host:48010" raises 47979 to 48010.
        /// </summary>
        private async void GetNextTunnelPort()
        {
            _tunnelPortDone = new TaskCompletionSource<bool>();
            try
            {
                // get the tunnel list
                DxComMessage dxmsg = new DxComMessage();
                dxmsg.Action = "get-tunnels";
                DxComMessage ret = await App.Serv.ExecuteCommandAsync(dxmsg);

                if (ret.Status == 0)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(ret.Params[0]);

                    foreach (var tlnode in doc.GetElementsByTagName("tunnel"))
                    {
                        foreach (var node in ((XmlNode)tlnode).ChildNodes)
                        {
                            // Skips text, whitespace and other non-element children of a tunnel
                            // element.
                            if (!(node is XmlElement originnode))
                                continue;

                            if (originnode.Name != "origin" || !originnode.HasAttribute("addr"))
                                continue;

                            string[] origin = originnode.GetAttribute("addr").Split(':');

                            // Addresses without a colon, and ports that do not parse, leave
                            // _tunnelport unchanged.
                            if (origin.Length < 2)
                                continue;

                            int port;
                            if (int.TryParse(origin[1], out port) && port > _tunnelport)
                                _tunnelport = port;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
            }
            finally
            {
                // Completes in every case, so the loader continues with whatever maximum was
                // reached.
                _tunnelPortDone.TrySetResult(true);
            }
        }
     
        /// <summary>
        /// Closes the dialog by asking App to remove the component by its type.
        /// </summary>
        private void HideModal()
        {
            App.RemoveComponent(GetType());
        }

        /// <summary>
        /// Checks the entered login against the target instance and reads any existing mirroring
        /// endpoint. For nested vhosts, the node key without its prefix is resolved to the first
        /// active member of that vhost.
        /// </summary>
        private async void ValidateLogin(string node, string instance)
        {
            try
            {
                string nodename = node;

                if (string.IsNullOrEmpty(node) || string.IsNullOrEmpty(instance)) { return; }

                string sqluser = "";
                string sqlpass = "";

                sqluser = cred[node].Instances[instance].Login;
                sqlpass = cred[node].Instances[instance].Password;

                if (_vhost_type)
                {
                    string name = node.Substring(6, node.Length - 6);
                    if (App.Serv.vHosts.ContainsKey(name))
                        nodename = App.Serv.vHosts[name].vHostNodes.Values.FirstOrDefault(n=>n.Status==DxStatus.Active).Name;
                    else
                        return;
                }
 
                // The request is sent only with a non-empty login or when the node's OS name
                // contains "Windows" (case-insensitive); otherwise the method ends without any
                // message.
                if (!string.IsNullOrEmpty(sqluser) || App.Serv.cNodeOSVersion[nodename].OS.Contains("Windows", StringComparison.OrdinalIgnoreCase))
                {
                    DxComMessage xmsg = new DxComMessage();
                    xmsg.Action = "get-ags-dbmirror";
                    xmsg.Params.Add(nodename);
                    xmsg.Params.Add(instance);
                    xmsg.Params.Add(sqluser);
                    xmsg.Params.Add(await App.Encrypt(sqlpass));

                    DxComMessage ret = await App.Serv.ExecuteCommandAsync(xmsg);

                    if (ret.Status == 0)
                    {
                        XmlDocument doc = new XmlDocument();

                        try
                        {
                            doc.LoadXml(ret.Params[0]);

                            // Each detail element that has children describes an existing
                            // endpoint; its values are listed to the user and copied into the
                            // instance entry.
                            foreach (XmlNode n in doc.DocumentElement.GetElementsByTagName("detail"))
                            {
                                if (n.HasChildNodes)
                                {
                                    StringBuilder sb = new StringBuilder();
                                    sb.AppendLine(instance + " already has a data mirroring endpoint. Reuse endpoint.");

                                    foreach (XmlNode sn in n.ChildNodes)
                                    {
                                        sb.AppendLine(sn.Name + ": " + sn.InnerText);
                                        if (sn.Name == "port")
                                        {
                                            // The reported port replaces the 5022 default, so the
                                            // replica string reuses that endpoint.
                                            cred[node].Instances[instance].MirrorPort = sn.InnerText;
                                        }
                                        else if (sn.Name == "thumbprint")
                                        {
                                            cred[node].Instances[instance].Thumbprint = sn.InnerText;

                                            if (cred[node].Role.Equals("Primary", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // Only the Primary node's thumbprint becomes the
                                                // reference used by ThumbprintCheck.
                                                _primarythumbprint = sn.InnerText;
                                            }
                                        }
                                    }
                                    
                                    App.SimpMsg(sb.ToString(), "Alert","sm");
                                }
                                
                            }
                        }
                        catch (Exception ex) { App.WriteError(ex); }

                        // Runs after any successful reply, even when the XML above failed to
                        // parse, because that catch only logs. The entry becomes authenticated
                        // with SYNCHRONOUS_COMMIT and the detail panel closes.
                        cred[node].Instances[instance].Login = sqluser;
                        cred[node].Instances[instance].Password = sqlpass;
                        cred[node].Instances[instance].Authenticated = true;
                        cred[node].Mode = "SYNCHRONOUS_COMMIT";
                        cred[node].Instances[instance].addCred = false;
                        showDetail = false;

                        StateHasChanged();
                    }
                    else
                    {
                        // The server's error text is shown, and the instance stays
                        // unauthenticated.
                        App.ShowAlert(ret.Params[0]);
                    }

                }


            }
            catch (Exception e)
            {
                App.WriteError(e);
            }
        }

        /// <summary>
        /// The notification names the action, e.g. "add-ags Successful" on success; on failure it
        /// adds the server's first reply parameter.
        /// </summary>
        internal async Task RunYesCmd(DxComMessage cmdYesNo)
        {
            // Accept Change
            DxComMessage ret = await App.Serv.ExecuteCommandAsync(cmdYesNo);

            if (ret.Status == 0)
            {
                App.AddNotification(cmdYesNo.Action + " " +"Successful", "Command Success", NotificationList.Severity.Success);
            }
            else
            {
                App.AddNotification(cmdYesNo.Action + " " + ret.Params[0], "Command Failed", NotificationList.Severity.Warning);
            }
        }

    }
}
