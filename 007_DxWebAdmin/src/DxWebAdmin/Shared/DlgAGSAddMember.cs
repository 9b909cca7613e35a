/*
 * Builds a dialog for choosing extra secondary members for an existing AGS of a vhost, entering
 * and checking a login for each chosen instance, and sending an "add-ags-node" command.
 * OnInitialized starts two async void methods that run at the same time. GetNextTunnelPort raises
 * _tunnelport to the highest tunnel origin port already in use and then completes
 * _tunnelPortsRead. GetAgsInstances waits on that signal before it fills cred, so every tunnel
 * port it hands out lies above the existing ones. The render tree draws one row per cred entry,
 * and the row handlers change those shared entries in place. AcceptChanges turns the authenticated
 * entries into bar-separated params and sends them through RunYesCmd once the user confirms.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ObtaLio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace DxWebAdmin.Shared
{
    /// <summary>
    /// State lives in public fields that the render tree reads and the event handlers change. cred
    /// is the central structure: each entry is a candidate member with its instances, its selected
    /// instance and its mode.
    /// </summary>
    public class DlgAGSAddMember : ComponentBase
    {

        /// <summary>
        /// Shown in the dialog body whenever cred is empty. GetAgsInstances replaces it with a
        /// header and then appends one line for each node or instance that could not be used.
        /// </summary>
        public string ErrorDetails = "Error getting data.";
        public bool updating;

        GridData SubContents = new GridData();
        GridData Contents = new GridData();
        GridRow SelectedRow;

        /// <summary>
        /// Set only by ValidateLogin, and only when the validated entry's Role equals "Primary"
        /// ignoring case. ThumbprintCheck compares secondary thumbprints against it.
        /// </summary>
        public string _primarythumbprint = string.Empty;

        public string selectedDb = "";
        public string selectedNode = "";
        /// <summary>
        /// Floor for tunnel ports. GetNextTunnelPort only raises it, and every new assignment
        /// pre-increments it. Example: if existing origins use 47990 and 48010, the value becomes
        /// 48010, and the first instance added gets 48011.
        /// </summary>
        public int _tunnelport = 47979;
        /// <summary>
        /// Completed in the finally block of GetNextTunnelPort, so GetAgsInstances goes on even
        /// when the tunnel query fails or throws.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tunnelPortsRead = new TaskCompletionSource<bool>();
        /// <summary>
        /// Keyed by node name: a cluster node name in the plain path, or "VHOST:" plus the vhost
        /// name in the vhost path. Each value's Instances map also holds a "" placeholder entry.
        /// </summary>
        public Dictionary<string, Credentials> cred = new Dictionary<string, Credentials>();

        public string ActiveNode = "";
        public DxEntity ags = new DxEntity();

        /// <summary>
        /// The entry that OnSelectedValueChanged writes Mode into. The mode select's handler sets
        /// it to its own row first, and changeSelectedInstance sets it to the row whose instance
        /// changed.
        /// </summary>
        public Credentials currentCred = new Credentials();
        public instanceCreds selInst = new instanceCreds();
        public string _port = "5022";
        /// <summary>
        /// The render prepends "" to this list, so each mode select offers an empty choice first.
        /// </summary>
        public string[] _availabilitymodes = { "SYNCHRONOUS_COMMIT", "ASYNCHRONOUS_COMMIT", "CONFIGURATION_ONLY" };
        public List<string> allnodes;
        public List<string> initialselection;
        public IList<string> selectednodes;
        /// <summary>
        /// True when any member key of the vhost starts with "VHOST:". It selects the vhost branch
        /// of GetAgsInstances and the automatic authentication in changeSelectedInstance.
        /// </summary>
        public bool _vhost_type = false;
        public bool showDetail = false;
        /// <summary>
        /// Copied from the AGS entry. When set, AcceptChanges appends a tunnel port field to each
        /// replica string, and the dialog shows the checked image.
        /// </summary>
        public bool _tunnel = false;

        // Form input
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string AGSName { get; set; }

        // Form input
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string VhostName { get; set; }


        /// <summary>
        /// Neither call is awaited, because both methods are async void. Each returns at its first
        /// await, so the first render happens with cred empty and shows ErrorDetails until
        /// GetAgsInstances calls StateHasChanged.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Called first, but it blocks on _tunnelPortsRead right after reading _tunnel and
            // _vhost_type. GetNextTunnelPort therefore still finishes before any port is assigned.
            GetAgsInstances();
            GetNextTunnelPort();
        }
        /// <summary>
        /// Writes into whatever currentCred points at. The mode select sets currentCred to its own
        /// row just before calling this.
        /// </summary>
        void OnSelectedValueChanged(string value)
        {
            currentCred.Mode = value;
        }


        /// <summary>
        /// Gets all AGS Instances from the server
        /// </summary>
        async void GetAgsInstances()
        {
            // Both lookups assume VhostName and AGSName are present in App.Serv.vHosts. They run
            // before the first await, so they run during OnInitialized.
            _tunnel = App.Serv.vHosts[VhostName].AGS[AGSName].Tunnel;
            _vhost_type = App.Serv.vHosts[VhostName].vHostNodes.Keys.Any(n => n.StartsWith("VHOST:"));
            // Waits until the existing tunnel ports have been read, so the ++_tunnelport calls
            // below continue from the highest port in use.
            await _tunnelPortsRead.Task;
            if (!_vhost_type)
            {
                cred.Clear();
                var c = new DxComMessage();
                c.Action = "cluster-get-sql-instances";
                var r = await App.Serv.ExecuteCommandAsync(c);
                if (r.Status == (int)CommandResponseStatus.COMMAND_RESPONSE_SUCCEEDED)
                {
                    // Set up front. The loop then appends one reason per rejected node, and the
                    // text appears only if no node qualifies.
                    ErrorDetails = $"Error:\nThe {App.verbCluster.ToLower()} does not contain a {App.verbNode.ToLower()} with a valid instance.";
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(r.Params[0]);
                    // Each <node> element in the response gives a cluster node name and its
                    // <instance> children. Nodes that are already members of the vhost are
                    // skipped.
                    foreach (XmlNode node in xmldoc.DocumentElement.GetElementsByTagName("node"))
                    {
                        string nodename = ((XmlElement)node).GetAttribute("name");

                        //Meets the requirements for adding a replica.
                        string role = "Secondary";
                        if (!App.Serv.vHosts[VhostName].vHostNodes.Keys.Contains(nodename))
                        {

                            instanceCreds add = new instanceCreds();
                            Credentials nodecreds = new Credentials();
                            nodecreds.Role = role;
                            nodecreds.Node = nodename;

                            // The "" placeholder gives the instance select an empty first option
                            // and lets selectedInst "" resolve. Because of it, a Count below 2
                            // means no instance qualified.
                            nodecreds.Instances.Add("", add);
                            foreach (XmlElement snode in node.SelectNodes("instance"))
                            {
                                if (snode.HasAttribute("version"))
                                {
                                    // Takes the text before the first dot as the major version.
                                    // For example, "15.0.2000" gives 15 and is accepted, while
                                    // "13.0" is rejected. A first segment that is not a number is
                                    // skipped. Split always returns at least one element.
                                    var split = snode.GetAttribute("version").Split(".");
                                    if (split.Length > 0)
                                    {
                                        if (!string.IsNullOrEmpty(split[0]) && int.TryParse(split[0], out int version))
                                        {
                                            if (version >= 14)
                                            {
                                                instanceCreds newcred = new instanceCreds();
                                                // Every accepted instance uses up a port here, even
                                                // if it is never selected.
                                                newcred.TunnelPort = (++_tunnelport).ToString();
                                                newcred.Name = snode.GetAttribute("name");
                                                // Two instances with the same name keep the later
                                                // one, but each still advances _tunnelport.
                                                if (nodecreds.Instances.ContainsKey(newcred.Name))
                                                {
                                                    nodecreds.Instances[newcred.Name] = newcred;
                                                }
                                                else
                                                {
                                                    nodecreds.Instances.Add(newcred.Name, newcred);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Only the placeholder is present, so the node has no instance with
                            // major version 14 or higher.
                            if (nodecreds.Instances.Count < 2)
                            {
                                ErrorDetails += $"\n{nodecreds.Node} does not contain a valid instance.";
                            }
                            else
                            {
                                cred.Add(nodecreds.Node, nodecreds);
                            }
                        }
                        // Called once per <node> element, so rows appear as the loop proceeds
                        // rather than only at the end.
                        StateHasChanged();
                    }
                }
                else
                {
                    // On failure the generic text is replaced by the server's first param.
                    ErrorDetails = "Error:\n" + r.Params[0];
                }
            }
            else
            {
                cred.Clear();
                List<string> usedVhosts = new List<string>();
                foreach (var key in App.Serv.vHosts[VhostName].vHostNodes.Keys)
                {
                    // Substring(6) drops the six characters of "VHOST:", which leaves bare vhost
                    // names to compare against App.Serv.vHosts keys.
                    usedVhosts.Add(key.Substring(6)); //Remove the prefix "VHOST:"
                }
                // Every other vhost that is not yet a member and has at least one instance is a
                // candidate. Each of its instances is queried separately.
                foreach (var vhost in App.Serv.vHosts.Keys)
                {
                    if (!usedVhosts.Contains(vhost))
                    {
                        if (App.Serv.vHosts[vhost].Instances.Count > 0)
                        {
                            foreach (DxEntity instance in App.Serv.vHosts[vhost].Instances.Values)
                            {
                                var instcmd = new DxComMessage();
                                instcmd.Action = "get-instance-detail";
                                // The single param has the form vhost\instance, for example
                                // "B\INST1".
                                instcmd.Params.Add(vhost + "\\" + instance.Name);
                                var detailResults = await App.Serv.ExecuteCommandAsync(instcmd);
                                if (detailResults.Status != (int)CommandResponseStatus.COMMAND_RESPONSE_SUCCEEDED)
                                {
                                    // A failed detail query adds the server text to ErrorDetails
                                    // and moves on to the next instance.
                                    ErrorDetails += "\n" + detailResults.Params[0];
                                    continue;
                                }
                                XmlDocument detail = new XmlDocument();
                                detail.LoadXml(detailResults.Params[0]);
                                // Reads the version attribute of each <instance> element directly.
                                // The candidate is keyed by the vhost's "VHOST:" name, not by a
                                // cluster node.
                                foreach (XmlNode node in detail.DocumentElement.GetElementsByTagName("instance"))
                                {
                                    System.Console.WriteLine(node.Attributes["version"].Value);
                                    string nodename = "VHOST:" + vhost;

                                    string role = "Secondary";
                                    if (!App.Serv.vHosts[VhostName].vHostNodes.Keys.Contains(nodename))
                                    {

                                        instanceCreds add = new instanceCreds();
                                        Credentials nodecreds = new Credentials();
                                        nodecreds.Role = role;
                                        nodecreds.Node = nodename;

                                        nodecreds.Instances.Add("", add);
                                        var split = node.Attributes["version"].Value.Split(".");
                                        if (split.Length > 0)
                                        {
                                            if (!string.IsNullOrEmpty(split[0]) && int.TryParse(split[0], out int version))
                                            {
                                                if (version >= 14)
                                                {
                                                    instanceCreds newcred = new instanceCreds();
                                                    newcred.TunnelPort = (++_tunnelport).ToString();
                                                    // The instance name comes from the vhost's DxEntity,
                                                    // not from the detail XML.
                                                    newcred.Name = instance.Name;
                                                    if (nodecreds.Instances.ContainsKey(newcred.Name))
                                                    {
                                                        nodecreds.Instances[newcred.Name] = newcred;
                                                    }
                                                    else
                                                    {
                                                        nodecreds.Instances.Add(newcred.Name, newcred);
                                                    }
                                                }
                                            }
                                        }

                                        if (nodecreds.Instances.Count < 2)
                                        {
                                            ErrorDetails += $"\n{nodecreds.Node} does not contain a valid instance.";
                                        }
                                        else
                                        {
                                            // A repeated node key replaces the earlier entry
                                            // instead of throwing, which Add would do.
                                            if (!cred.ContainsKey(nodecreds.Node))
                                                cred.Add(nodecreds.Node, nodecreds);
                                            else
                                                cred[nodecreds.Node] = nodecreds;
                                        }
                                    }
                                    StateHasChanged();
                                }
                                Console.WriteLine(detailResults.Params[0]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handler for a row's Valid button. It does not change Authenticated. With the placeholder
        /// selected it clears the selection and hides the detail. Otherwise it sets addCred, which
        /// makes the render add a login row under that entry.
        /// </summary>
        internal void Authenticatedb(string node, string inst)
        {
            if (string.IsNullOrEmpty(inst))
            {
                selectedDb = "";
                cred[node].selectedInst = "";
                cred[node].Instances[""].addCred = false;
                showDetail = false;
                return;
            }
            else
            {
                showDetail = true;
            }

            cred[node].Instances[inst].addCred = true;
        }
        /// <summary>
        /// Handler for a row's instance select. An empty pick resets the row to the placeholder. In
        /// the vhost path the chosen instance is marked authenticated at once, gets a new tunnel
        /// port, and takes its login and decrypted password from the vhost's InstanceInfo tag. In
        /// the cluster path an instance that is not yet authenticated opens the login row.
        /// </summary>
        internal async void changeSelectedInstance(string node, string inst)
        {
            // The ContainsKey guard covers only currentCred. The cred[node] lookups below assume
            // the key exists.
            if (cred.ContainsKey(node))
                currentCred = cred[node];

            if (string.IsNullOrEmpty(inst))
            {
                selectedDb = "";
                cred[node].selectedInst = "";
                cred[node].Instances[""].addCred = false;
                showDetail = false;
            }
            else
            {
                showDetail = true;
                selectedDb = inst;
                cred[node].selectedInst = inst;
                if (_vhost_type)
                {
                    cred[node].Mode = "SYNCHRONOUS_COMMIT";
                    cred[node].Instances[inst].Authenticated = true;
                    // Replaces the port set in GetAgsInstances. Example: with _tunnelport at 48012
                    // the instance gets "48013".
                    cred[node].Instances[inst].TunnelPort = (++_tunnelport).ToString();
                    var vhostname = node.Substring(6);
                    if (App.Serv.vHosts.ContainsKey(vhostname))
                    {
                        // Assumes the instance's Tag is an InstanceInfo. The password is decrypted
                        // after an await, and StateHasChanged at the end redraws the row with the
                        // new values.
                        InstanceInfo ii = App.Serv.vHosts[vhostname].Instances[inst].Tag as InstanceInfo;
                        cred[node].Instances[inst].Login = ii.login;
                        cred[node].Instances[inst].Password = await App.Decrypt(ii.password);
                    }

                    showDetail = false;
                }
                // Always true in the cluster path for a fresh instance. In the vhost path it was
                // just set to authenticated, so no login row opens.
                if (!cred[node].Instances[inst].Authenticated)
                {
                    cred[node].Instances[inst].addCred = true;
                }
            }
            selectedNode = node;
            StateHasChanged();
        }
        /// <summary>
        /// Form okay button
        /// </summary>
        internal async void AcceptChanges()
        {
            // Each entry with nothing selected points at its "" placeholder, whose Authenticated
            // stays false. The check therefore needs at least one row whose chosen instance passed
            // ValidateLogin or was picked in vhost mode.
            try
            {

                // Verify that minimum 1 replica has been authenticated
                if (!cred.Values.Cast<Credentials>().Any(r => r.Instances[r.selectedInst].Authenticated))
                {
                    // Error with alert message
                    App.ShowAlert("At least one instance must be authenticated.");
                    return;
                }

                // Collects the text of the confirmation prompt. It lists each replica as
                // node\instance:mirrorport (mode).
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("You are about to add the following secondaries to [" + AGSName + "]:");

                // Params hold VhostName at 0, AGSName at 1, then one string per authenticated
                // replica, in cred order.
                var msg = new DxComMessage();

                //Action
                msg.Action = "add-ags-node";

                //Params - 0
                msg.Params.Add(VhostName);

                //Params - 1
                msg.Params.Add(AGSName);

                // Entries whose selected instance is not authenticated are left out without a
                // message.
                foreach (var item in cred.Values)
                {
                    if (item.Instances[item.selectedInst].Authenticated)
                    {
                        // Create the replica desc values separated by bars (|)
                        string SQLCombo = item.Node;
                        sb.AppendLine($"\tReplica: {SQLCombo}\\{item.selectedInst}:{item.Instances[item.selectedInst].MirrorPort} ({item.Mode})");
                        // Fields are node|instance|login|encrypted password|mirror port|mode. For
                        // example: "VHOST:B|INST1|user|<encrypted>|5022|SYNCHRONOUS_COMMIT".
                        var val = $"{SQLCombo}|{item.selectedInst}|{item.Instances[item.selectedInst].Login}|{await App.Encrypt(item.Instances[item.selectedInst].Password)}|{item.Instances[item.selectedInst].MirrorPort}|{item.Mode}";
                        if (_tunnel)
                        {
                            // With tunnels the same string is rebuilt with the instance's
                            // TunnelPort as a seventh field.
                            val = $"{SQLCombo}|{item.selectedInst}|{item.Instances[item.selectedInst].Login}|{await App.Encrypt(item.Instances[item.selectedInst].Password)}|{item.Instances[item.selectedInst].MirrorPort}|{item.Mode}|{item.Instances[item.selectedInst].TunnelPort}";
                        }
                        msg.Params.Add(val);
                    }
                }
                sb.AppendLine();
                sb.AppendLine("Replica instances may restart multiple times. Do you want to continue?");
                // Nothing is sent unless the user confirms. The callback returns the Task from
                // RunYesCmd.
                App.SimpYesNo(sb.ToString(), "Confirm Dialog", () => { return RunYesCmd(msg); }, false);
            }
            catch (Exception ex)
            {
                // Covers exceptions raised while building the params, such as a failing Encrypt.
                // The error is logged and a generic alert shown.
                App.WriteError(ex, "AcceptChanges");
                App.ShowAlert("An error has occurred");
            }
        }
        /// <summary>
        /// Returns false and shows an alert listing every non-primary entry whose selected instance
        /// has a thumbprint different from _primarythumbprint. Empty thumbprints are ignored, so
        /// entries without an existing endpoint always pass.
        /// </summary>
        internal bool ThumbprintCheck()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Credentials c in cred.Values)
            {
                var role = c.Role.ToUpper();
                var thumb = c.Instances[c.selectedInst].Thumbprint;

                if (role != "PRIMARY" && !string.IsNullOrEmpty(thumb))
                {
                    if (thumb != _primarythumbprint)
                    {
                        sb.AppendLine($"\tReplica: {c.Node}\\{c.selectedInst}: has different certificate than primary replica");
                    }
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
        internal async void GetNextTunnelPort()
        {
            try
            {
                var cmd = new DxComMessage();
                cmd.Action = "get-tunnels";
                var r = await App.Serv.ExecuteCommandAsync(cmd);
                if (r.Status == (int)CommandResponseStatus.COMMAND_RESPONSE_SUCCEEDED)
                {
                    XmlDocument details = new XmlDocument();
                    details.LoadXml(r.Params[0]);

                    foreach (XmlNode node in details.GetElementsByTagName("tunnel"))
                    {
                        foreach (XmlNode element1 in node.ChildNodes)
                        {
                            XmlElement element = element1 as XmlElement;
                            if (element != null)
                            {
                                // Only <origin> children count. Other elements and non-element
                                // nodes are skipped.
                                if (element.Name != "origin")
                                    continue;

                                if (element.HasAttribute("addr"))
                                {
                                    string[] split = element.GetAttribute("addr").Split(':');
                                    // Addresses with fewer than two colon-separated parts, or a
                                    // second part that is not a number, leave the floor unchanged.
                                    if (split.Length >= 2)
                                    {
                                        if (int.TryParse(split[1], out int port))
                                        {
                                            if (port > _tunnelport)
                                            {
                                                _tunnelport = port;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed query or bad XML only logs the error. _tunnelport keeps its value,
                // which is the default or whatever was read so far.
                App.WriteError(ex, "");
            }
            finally
            {
                _tunnelPortsRead.TrySetResult(true);
            }
        }
        /// <summary>
        /// Closes the dialog by asking App to remove the component of this type.
        /// </summary>
        internal void HideModal()
        {
            App.RemoveComponent(GetType());
        }
        /// <summary>
        /// Handler for the Validate button. It sends "get-ags-dbmirror" with node, instance, login
        /// and encrypted password. On success it records any existing mirroring endpoint and marks
        /// the instance authenticated. On failure it shows the server text and leaves Authenticated
        /// unchanged.
        /// </summary>
        internal async void ValidateLogin(string node, string instance)
        {
            try
            {
                if (string.IsNullOrEmpty(node) || string.IsNullOrEmpty(instance))
                    return;

                string sqluser = "";
                string sqlpass = "";

                // Values come from the inputs bound in the render tree. An empty login is still
                // sent when the node's reported OS contains "Windows". Otherwise the method
                // returns without any message.
                sqluser = cred[node].Instances[instance].Login;
                sqlpass = cred[node].Instances[instance].Password;

                //To support other OS types.
                if (!string.IsNullOrEmpty(sqluser) || (App.Serv.cNodeOSVersion[node].OS.Contains("Windows", StringComparison.OrdinalIgnoreCase)))
                {
                    var cmd = new DxComMessage();
                    cmd.Action = "get-ags-dbmirror";
                    cmd.Params.Add(node);
                    cmd.Params.Add(instance);
                    cmd.Params.Add(sqluser);
                    cmd.Params.Add(await App.Encrypt(sqlpass));

                    var response = await App.Serv.ExecuteCommandAsync(cmd);

                    if (response.Status == (int)CommandResponseStatus.COMMAND_RESPONSE_SUCCEEDED)
                    {
                        XmlDocument details = new XmlDocument();
                        try
                        {
                            // Parse errors are caught here and logged, and the method still marks
                            // the login as authenticated below.
                            details.LoadXml(response.Params[0]);

                            //detail
                            foreach (XmlNode c in details.DocumentElement.GetElementsByTagName("detail"))
                            {
                                // A <detail> element with children means the instance already has
                                // an endpoint. Each child is listed in a message, port becomes
                                // MirrorPort, and thumbprint becomes Thumbprint, and it also
                                // becomes the primary thumbprint for a Primary entry.
                                if (c.HasChildNodes)
                                {
                                    StringBuilder sb = new StringBuilder();

                                    sb.AppendLine(instance + " already has a data mirroring endpoint. Reuse endpoint.");
                                    foreach (XmlNode m in c.ChildNodes)
                                    {
                                        sb.AppendLine(m.Name + ": " + m.InnerText);
                                        if (m.Name == "port")
                                        {
                                            cred[node].Instances[instance].MirrorPort = m.InnerText;
                                        }
                                        else if (m.Name == "thumbprint")
                                        {
                                            cred[node].Instances[instance].Thumbprint = m.InnerText;
                                            if (cred[node].Role.Equals("Primary", StringComparison.OrdinalIgnoreCase))
                                            {
                                                _primarythumbprint = m.InnerText;
                                            }
                                        }
                                    }
                                    App.SimpMsg(sb.ToString(), "Alert", "sm");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            App.WriteError(ex, "");
                        }

                        // Also resets Mode to SYNCHRONOUS_COMMIT, which overrides any mode picked
                        // before validation, and closes the login row.
                        cred[node].Instances[instance].Login = sqluser;
                        cred[node].Instances[instance].Password = sqlpass;
                        cred[node].Instances[instance].Authenticated = true;
                        cred[node].Mode = "SYNCHRONOUS_COMMIT";
                        cred[node].Instances[instance].addCred = false;
                        showDetail = false;
                        StateHasChanged();
                        return;
                    }
                    else
                    {
                        // A failed check shows the server's message. The login row stays open so
                        // the user can correct the input.
                        App.ShowAlert(response.Params[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "");
                App.ShowAlert(ex.Message);
            }
        }
        /// <summary>
        /// On success it closes the dialog and posts a notification such as "add-ags-node
        /// Successful". On failure it posts the server text as a warning, and the dialog stays
        /// open.
        /// </summary>
        internal async Task RunYesCmd(DxComMessage cmdYesNo)
        {
            var response = await App.Serv.ExecuteCommandAsync(cmdYesNo);
            if (response.Status == (int)CommandResponseStatus.COMMAND_RESPONSE_SUCCEEDED)
            {
                HideModal();
                App.AddNotification($"{ cmdYesNo.Action } Successful", "AGS Maintenance", NotificationList.Severity.Success);
            }
            else
            {
                App.AddNotification($"{ cmdYesNo.Action } { response.Params[0] }", "AGS Maintenance", NotificationList.Severity.Warning);
            }
        }

        /// <summary>
        /// Wraps everything in a Dialog component with Body and Footer fragments. Sequence numbers
        /// are fixed per source position, and each row of the loop reuses the same numbers, so the
        /// diff matches elements by position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Dialog>(0);
            __builder.AddAttribute(1, "Show", (bool)(true));
            __builder.AddAttribute(2, "Title", "Secondary Management");
            __builder.AddAttribute(3, "Body", (RenderFragment)((__builder2) => {
                if (cred.Count > 0)
                {
                    __builder2.OpenElement(4, "div");
                    __builder2.AddAttribute(5, "class", "row");
                    __builder2.AddMarkupContent(6, "<div class=\"col-2\">AGS Name:</div>\r\n                    ");
                    __builder2.OpenElement(7, "div");
                    __builder2.AddAttribute(8, "class", "col-10");
                    __builder2.OpenElement(9, "input");
                    __builder2.AddAttribute(10, "type", "text");
                    __builder2.AddAttribute(11, "role", "textbox");
                    // Shows the name upper-cased in a read-only field.
                    __builder2.AddAttribute(12, "value", ((string)AGSName.ToUpper()));
                    __builder2.AddAttribute(13, "maxlength", "63");
                    __builder2.AddAttribute(14, "readonly", "readonly");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.OpenElement(15, "div");
                    __builder2.AddAttribute(16, "class", "row");
                    __builder2.AddMarkupContent(17, "<div class=\"col-2\"></div>\r\n                    ");
                    __builder2.OpenElement(18, "div");
                    __builder2.AddAttribute(19, "class", "col-10");
                    __builder2.OpenElement(20, "button");
                    __builder2.AddAttribute(21, "id", "tunnels");
                    __builder2.AddAttribute(22, "class", "textNoautocomplete");
                    // A disabled button that only shows whether the AGS uses tunnels.
                    __builder2.AddAttribute(23, "disabled", "true");
                    if (_tunnel)
                    {
                        __builder2.AddMarkupContent(24, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
                    }
                    else
                    {
                        __builder2.AddMarkupContent(25, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
                    }
                    __builder2.AddMarkupContent(26, "                            Using Tunnels\r\n                        ");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(27, "<div class=\"divider\"></div>\r\n                ");
                    __builder2.AddMarkupContent(28, "<div class=\"para-ut8small\"><div class=\"row\"><div class=\"col-2\">Role</div>\r\n                        <div class=\"col-2\">Member</div>\r\n                        <div class=\"col-3\">Instance</div>\r\n                        <div class=\"col-1\">MirrorPort</div>\r\n                        <div class=\"col-3\">Mode</div>\r\n                        <div class=\"col-1\">Valid</div></div></div>\r\n                    <div class=\"divider\"></div>\r\n            ");
                    // a row each candidate member, as DlgImportAGS renders its replicas
                    foreach (var c in cred.Values)
                    {
                        // The selected instance, which is the "" placeholder until a pick, so its
                        // MirrorPort shows the default "5022".
                        var inst = c.Instances[c.selectedInst];
                        __builder2.OpenElement(29, "div");
                        __builder2.AddAttribute(30, "class", "row para-ut8small");
                        __builder2.OpenElement(31, "div");
                        __builder2.AddAttribute(32, "class", "col-2");
                        __builder2.AddContent(44, c.Role);
                        __builder2.CloseElement();
                        __builder2.OpenElement(45, "div");
                        __builder2.AddAttribute(46, "class", "col-2");
                        __builder2.AddContent(47, c.Node);
                        __builder2.CloseElement();
                        __builder2.OpenElement(48, "div");
                        __builder2.AddAttribute(49, "class", "col-3");
                        // The lambda captures this iteration's c, so each row's select changes its
                        // own entry.
                        Select(__builder2, c.selectedInst, c.Instances.Keys, value => changeSelectedInstance(c.Node, value));
                        __builder2.CloseElement();
                        __builder2.OpenElement(56, "div");
                        __builder2.AddAttribute(57, "class", "col-1");
                        __builder2.AddContent(58, inst.MirrorPort);
                        __builder2.CloseElement();
                        __builder2.OpenElement(59, "div");
                        __builder2.AddAttribute(60, "class", "col-3");
                        // Sets currentCred to this row before the shared handler writes Mode.
                        // Picking the empty option sets Mode to "".
                        Select(__builder2, c.Mode, _availabilitymodes.Prepend(""), value => { currentCred = c; OnSelectedValueChanged(value); });
                        __builder2.CloseElement();
                        __builder2.OpenElement(67, "div");
                        __builder2.AddAttribute(68, "class", "col-1");
                        __builder2.OpenElement(69, "button");
                        __builder2.AddAttribute(70, "class", "check-button");
                        // Calls Authenticatedb, which opens the login row and does not toggle the
                        // check image. The image reflects Authenticated only.
                        __builder2.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Authenticatedb(c.Node, c.selectedInst)));
                        __builder2.AddMarkupContent(72, inst.Authenticated ? "<img src=\"/images/dxodyssey_checkbox_checked.png\">" : "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        if (inst.addCred)
                        {
                            __builder2.OpenElement(73, "div");
                            __builder2.AddAttribute(74, "class", "row para-ut8small");
                            __builder2.OpenElement(75, "input");
                            __builder2.AddAttribute(76, "class", "col-4");
                            __builder2.AddAttribute(77, "placeholder", "Login");
                            __builder2.AddAttribute(78, "value", inst.Login);
                            // Writes typed values straight into the instance entry on change. They
                            // are checked only when Validate is pressed.
                            __builder2.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, value => inst.Login = value, inst.Login));
                            __builder2.CloseElement();
                            __builder2.OpenElement(80, "input");
                            __builder2.AddAttribute(81, "class", "col-4");
                            __builder2.AddAttribute(82, "type", "password");
                            __builder2.AddAttribute(83, "placeholder", "Password");
                            __builder2.AddAttribute(84, "value", inst.Password);
                            __builder2.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, value => inst.Password = value, inst.Password));
                            __builder2.CloseElement();
                            __builder2.OpenElement(86, "button");
                            __builder2.AddAttribute(87, "class", "col-2");
                            // Validates the row's currently selected instance.
                            __builder2.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ValidateLogin(c.Node, c.selectedInst)));
                            __builder2.AddContent(89, "Validate");
                            __builder2.CloseElement();
                            __builder2.OpenElement(90, "button");
                            __builder2.AddAttribute(91, "class", "col-2");
                            // Hides the login row only. Typed values stay in the entry.
                            __builder2.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => inst.addCred = false));
                            __builder2.AddContent(93, "Cancel");
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                    }
                }
                else
                {
                    __builder2.OpenElement(33, "div");
                    __builder2.AddAttribute(34, "class", "para-snackfail para-ut8");
                    __builder2.AddContent(35, ErrorDetails);
                    __builder2.CloseElement();
                }
            }
            ));
            __builder.AddAttribute(36, "Footer", (RenderFragment)((__builder2) => {
                __builder2.OpenElement(37, "button");
                // OK runs AcceptChanges, which checks, builds and confirms the command.
                __builder2.AddAttribute(38, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AcceptChanges));
                __builder2.AddContent(39, "OK");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(40, "\r\n            ");
                __builder2.OpenElement(41, "button");
                // Cancel closes the dialog without sending anything.
                __builder2.AddAttribute(42, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HideModal));
                __builder2.AddContent(43, "Cancel");
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
        // a select of the options, showing value; changed takes the pick
        void Select(RenderTreeBuilder builder, string value, IEnumerable<string> options, Action<string> changed)
        {
            // The value attribute marks the option that is shown. The change handler passes the
            // picked value as a string, or null when the event carries none.
            builder.OpenElement(0, "select");
            builder.AddAttribute(1, "value", value);
            builder.AddAttribute(2, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => changed(e.Value?.ToString())));
            foreach (var option in options)
            {
                builder.OpenElement(3, "option");
                builder.AddAttribute(4, "value", option);
                builder.AddContent(5, option);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        /// <summary>
        /// One candidate member. selectedInst must always be a key of Instances, because the render
        /// and AcceptChanges index Instances[selectedInst]. It starts as "", which matches the
        /// placeholder added in GetAgsInstances.
        /// </summary>
        public class Credentials
        {

            public string Role = "";
            public string Node = "";
            public string Mode = "";
            public string selectedInst = "";

            public Dictionary<string, instanceCreds> Instances = new Dictionary<string, instanceCreds>();
        }
        /// <summary>
        /// Login and endpoint state for one instance. addCred shows the login row. Authenticated is
        /// set by ValidateLogin or by a vhost-mode pick. MirrorPort and Thumbprint are replaced
        /// when ValidateLogin finds an existing endpoint.
        /// </summary>
        public class instanceCreds
        {
            public bool Authenticated = false;
            public bool addCred = false;
            public string Name = "";
            public string Login = "";
            public string Password = "";
            public string MirrorPort = "5022";
            public string TunnelPort = "";
            public string Thumbprint = "";
        }
    }
}
