/*
 * Blazor dialog that lets the user pick an availability group found on a virtual host's nodes and
 * send an import-ags command for it. On initialization it looks up the host's active node and asks
 * the server for each node's instances, which fills the static cred dictionary that drives every
 * row of the render tree. For each node the user chooses an instance and enters a login;
 * ValidateLogin checks the login with get-ags-available, stores the reported groups in
 * _dt_all_ags, and SearchAGS regroups them into availAGS. Choosing a group in SetSelct copies each
 * member's role, mode and mirror port into cred. The footer's OK runs IsValid, builds the command
 * from cred and sends it only after a yes/no confirmation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.IO;
using ObtaLio;
using System.Xml;

namespace DxWebAdmin.Shared
{
    /// <summary>
    /// The component renders itself in BuildRenderTree rather than from markup. All of its state
    /// lives in public fields that the event handlers change before the next render.
    /// </summary>
    public class DlgImportAGS : ComponentBase
    {
        /// <summary>
        /// Text shown in place of the dialog body whenever cred is empty. GetVhostAgsInstances
        /// appends one line per node that has no usable instance, so the starting text stays at the
        /// top.
        /// </summary>
        public string ErrorDetails = "Error getting data.";
        /// <summary>
        /// Certificate thumbprint that ThumbprintCheck compares each non-primary replica's
        /// thumbprint against.
        /// </summary>
        public string _primarythumbprint = string.Empty;
        /// <summary>
        /// Name of the chosen availability group. SetSelct sets it, SetUnselct clears it, IsValid
        /// requires it, and it is sent as the second parameter of import-ags.
        /// </summary>
        public string AGSName = "";
        /// <summary>
        /// selectedDb and selectedNode record the last instance and node picked in an instance
        /// dropdown; changeSelectedInstance writes both.
        /// </summary>
        public string selectedDb = "";
        public string selectedNode = "";
        public int _tunnelport = 47979;
        /// <summary>
        /// Hides the list of available groups. ValidateLogin clears it and then sets it again while
        /// any node's selected instance is still unauthenticated, so the list appears only once
        /// every node has a validated login.
        /// </summary>
        public bool bHideAGS = true;
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string ActiveNode { get; set; }
        /// <summary>
        /// Virtual host the dialog works on. It is the key into App.Serv.vHosts and the first
        /// parameter of both the instance query and import-ags.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string VhostName { get; set; }

        public DxEntity ags = new DxEntity();

        public Credentials currentCred = new Credentials();
        /// <summary>
        /// Every group row returned by successful get-ags-available calls. It is not cleared here,
        /// so rows from each validated login accumulate, and SearchAGS rebuilds availAGS from all
        /// of them.
        /// </summary>
        public IList<allAGS> _dt_all_ags = new List<allAGS>();

        public allAGS selectedAGS = new allAGS();

        public bool updating = false;
        public bool bTunnels = false;
        /// <summary>
        /// Name of the vhost node whose status is Active, or empty when none is found. IsValid
        /// requires a PRIMARY replica to sit on this node.
        /// </summary>
        public string _activenode = "";
        /// <summary>
        /// Groups the user can pick, keyed by upper-cased group name. SearchAGS rebuilds it and
        /// SetSelct/SetUnselct toggle its entries.
        /// </summary>
        public Dictionary<string, availableAGS> availAGS = new Dictionary<string, availableAGS>();
        /// <summary>
        /// Per-node credentials keyed by node name, compared case-insensitively. The dictionary is
        /// static, so every instance of this dialog shares it; a successful instance load clears it
        /// before refilling.
        /// </summary>
        public static Dictionary<string, Credentials> cred = new Dictionary<string, Credentials>(StringComparer.OrdinalIgnoreCase);
        public List<string> allnodes = new List<string>();
        public List<string> initialselection = new List<string>();
        public IList<string> selectednodes;
        public bool _vhost_type = false;

        /// <summary>
        /// One detail row from the get-ags-available reply. Each field holds the matching child
        /// element's text, with name upper-cased; SearchAGS fills in description.
        /// </summary>
        public class allAGS
        {
            public string name = "";
            public string role_desc = "";
            public string replica_server_name = "";
            public string endpoint_url = "";
            public string availability_mode_desc = "";
            public string connected_state_desc = "";
            public string synchronization_health_desc = "";
            public string description = "";
        }

        /// <summary>
        /// One pickable group. Nodes maps the upper-cased host part of each replica's server name
        /// to its row, and holds at most one row per host.
        /// </summary>
        public class availableAGS
        {
            /// <summary>
            /// SetSelct sets this for at most one group at a time, and the render loop reads it to
            /// choose between the checked and unchecked layouts.
            /// </summary>
            public bool Selected = false;
            public string Name = "";
            public string Description = "";
            public Dictionary<string, allAGS> Nodes = new Dictionary<string, allAGS>();
        }

        /// <summary>
        /// State for one vhost node: the instance chosen in its dropdown, plus the role and mode
        /// copied from the selected group. Instances always gets a blank key first, and
        /// selectedInst points at it until the user chooses. That is why the lookup
        /// Instances[selectedInst], used throughout the component, always finds an entry.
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
        /// Login state of one instance. addCred shows the inline login row for it, and
        /// Authenticated is set only after get-ags-available succeeds with this login.
        /// </summary>
        public class instanceCreds
        {
            public bool Authenticated = false;
            public bool addCred = false;
            public string Name = "";
            public string Login = "";
            public string Password = "";
            public string MirrorPort = "";
            public string Thumbprint = "";
        }

        /// <summary>
        /// Builds the dialog by hand with literal sequence numbers, which the renderer uses to
        /// match frames between renders; elements emitted inside loops reuse the same numbers on
        /// each pass. The body goes into the Dialog component's Body fragment and the OK/Cancel
        /// buttons into its Footer.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", "Attach Availability Group");
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                // Node rows are drawn only when cred holds at least one node. Otherwise the body
                // shows ErrorDetails, which also appears before the instance query returns or
                // after the query rejected a node.
                if (cred.Count > 0)
                {
                    body.OpenElement(4, "div");
                    body.AddAttribute(5, "class", "row");
                    body.OpenElement(6, "div");
                    body.AddAttribute(7, "class", "col-2");
                    body.AddContent(8, App.verbVHost);
                    body.AddContent(9, " Name:");
                    body.CloseElement();
                    body.OpenElement(11, "div");
                    body.AddAttribute(12, "class", "col-10");
                    body.OpenElement(13, "input");
                    body.AddAttribute(14, "type", "text");
                    body.AddAttribute(15, "role", "textbox");
                    body.AddAttribute(16, "readonly", "true");
                    body.AddAttribute(17, "value", BindConverter.FormatValue(VhostName));
                    body.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => VhostName = value, VhostName));
                    body.SetUpdatesAttributeName("value");
                    body.CloseElement();
                    body.CloseElement();
                    body.CloseElement();

                    // Both name boxes are read-only. AGSName is filled by choosing a group in the
                    // list below, not by typing.
                    body.OpenElement(20, "div");
                    body.AddAttribute(21, "class", "row");
                    body.AddMarkupContent(22, "<div class=\"col-2\">AGS Name:</div>");
                    body.OpenElement(23, "div");
                    body.AddAttribute(24, "class", "col-10");
                    body.OpenElement(25, "input");
                    body.AddAttribute(26, "type", "text");
                    body.AddAttribute(27, "role", "textbox");
                    body.AddAttribute(28, "readonly", "true");
                    body.AddAttribute(29, "value", BindConverter.FormatValue(AGSName));
                    body.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => AGSName = value, AGSName));
                    body.SetUpdatesAttributeName("value");
                    body.CloseElement();
                    body.CloseElement();
                    body.CloseElement();
                    body.AddMarkupContent(31, "<div class=\"divider\"></div>");

                    body.OpenElement(32, "div");
                    body.AddAttribute(33, "class", "para-ut8small");
                    body.AddMarkupContent(34, "<div class=\"row\"><div class=\"col-2\">Role</div>" +
                        "<div class=\"col-2\">Member</div>" +
                        "<div class=\"col-3\">Instance</div>" +
                        "<div class=\"col-1\">MirrorPort</div>" +
                        "<div class=\"col-3\">Mode</div>" +
                        "<div class=\"col-1\">Valid</div></div>");
                    // One row per node. The lambdas capture the loop variable c, and each foreach
                    // pass has its own c, so each row's handlers act on their own node.
                    foreach (var c in cred.Values)
                    {
                        body.AddMarkupContent(35, "<div class=\"divider\"></div>");
                        body.OpenElement(36, "div");
                        body.AddAttribute(37, "class", "row");
                        body.OpenElement(38, "div");
                        body.AddAttribute(39, "class", "col-2");
                        body.AddContent(40, c.Role);
                        body.CloseElement();
                        body.OpenElement(42, "div");
                        body.AddAttribute(43, "class", "col-2");
                        body.AddContent(44, c.Node);
                        body.CloseElement();
                        body.OpenElement(46, "div");
                        body.AddAttribute(47, "class", "col-3");
                        body.OpenElement(48, "select");
                        // The select's value is the node's selectedInst, which starts on the blank
                        // entry, so the empty choice shows until the user picks an instance.
                        body.AddAttribute(49, "value", c.selectedInst);
                        body.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => changeSelectedInstance(c.Node, e.Value?.ToString())));
                        body.AddAttribute(51, "class", "para-ut8small");
                        foreach (var instName in c.Instances.Keys)
                        {
                            body.OpenElement(52, "option");
                            body.AddAttribute(53, "value", instName);
                            body.AddContent(54, instName);
                            body.CloseElement();
                        }
                        body.CloseElement();
                        body.CloseElement();
                        body.OpenElement(56, "div");
                        body.AddAttribute(57, "class", "col-1");
                        // MirrorPort stays empty until SetSelct copies it from the chosen group's
                        // endpoint URL onto whichever instance is selected at that moment.
                        body.AddContent(58, c.Instances[c.selectedInst].MirrorPort);
                        body.CloseElement();
                        body.OpenElement(60, "div");
                        body.AddAttribute(61, "class", "col-3");
                        body.AddContent(62, c.Mode);
                        body.CloseElement();
                        body.OpenElement(64, "div");
                        body.AddAttribute(65, "class", "col-1");
                        body.OpenElement(66, "button");
                        body.AddAttribute(67, "class", "check-button");
                        // The Valid checkbox checks nothing itself. For a real instance it opens
                        // the login row below through addCred, and its image reflects the
                        // Authenticated flag that only ValidateLogin sets.
                        body.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Authenticatedb(c.Node, c.selectedInst)));
                        body.OpenElement(69, "img");
                        body.AddAttribute(70, "src", c.Instances[c.selectedInst].Authenticated ? "/images/dxodyssey_checkbox_checked.png" : "/images/dxodyssey_checkbox_empty.png");
                        body.CloseElement();
                        body.CloseElement();
                        body.CloseElement();
                        body.CloseElement();

                        // Inline login row, hidden unless addCred is true for the node's selected
                        // instance. Its OK validates the typed login against the server; Cancel
                        // only hides the row and keeps whatever was typed.
                        body.OpenElement(72, "div");
                        body.AddAttribute(73, "hidden", !c.Instances[c.selectedInst].addCred);
                        body.OpenElement(74, "div");
                        body.AddAttribute(75, "class", "row para-ut8small");
                        body.OpenElement(76, "div");
                        body.AddAttribute(77, "class", "col-4");
                        body.OpenElement(78, "input");
                        body.AddAttribute(79, "type", "text");
                        body.AddAttribute(80, "role", "textbox");
                        body.AddAttribute(81, "placeholder", "Login");
                        body.AddAttribute(82, "autocomplete", "off");
                        body.AddAttribute(83, "class", "textNoautocomplete");
                        body.AddAttribute(84, "value", BindConverter.FormatValue(c.Instances[c.selectedInst].Login));
                        // The binders write into the instance entry that is selected when the
                        // event fires, so each instance keeps its own typed login and password
                        // when the user switches between them.
                        body.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => c.Instances[c.selectedInst].Login = value, c.Instances[c.selectedInst].Login));
                        body.SetUpdatesAttributeName("value");
                        body.CloseElement();
                        body.CloseElement();
                        body.OpenElement(87, "div");
                        body.AddAttribute(88, "class", "col-4");
                        body.OpenElement(89, "input");
                        body.AddAttribute(90, "type", "password");
                        body.AddAttribute(91, "role", "textbox");
                        body.AddAttribute(92, "placeholder", "Password");
                        body.AddAttribute(93, "autocomplete", "new-password");
                        body.AddAttribute(94, "class", "textNoautocomplete");
                        body.AddAttribute(95, "value", BindConverter.FormatValue(c.Instances[c.selectedInst].Password));
                        body.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => c.Instances[c.selectedInst].Password = value, c.Instances[c.selectedInst].Password));
                        body.SetUpdatesAttributeName("value");
                        body.CloseElement();
                        body.CloseElement();
                        body.OpenElement(98, "div");
                        body.AddAttribute(99, "class", "col-2");
                        body.OpenElement(100, "button");
                        body.AddAttribute(101, "Block", "true");
                        body.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ValidateLogin(c.Node, c.selectedInst)));
                        body.AddContent(103, "OK");
                        body.CloseElement();
                        body.CloseElement();
                        body.OpenElement(105, "div");
                        body.AddAttribute(106, "class", "col-2");
                        body.OpenElement(107, "button");
                        body.AddAttribute(108, "Block", "true");
                        body.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { c.Instances[c.selectedInst].addCred = false; }));
                        body.AddContent(110, "Cancel");
                        body.CloseElement();
                        body.CloseElement();
                        body.CloseElement();
                        body.CloseElement();
                    }
                    body.CloseElement();

                    // Group list, kept hidden by bHideAGS until every node's selected instance is
                    // authenticated.
                    body.OpenElement(112, "div");
                    body.AddAttribute(113, "hidden", bHideAGS);
                    body.AddMarkupContent(114, "<div class=\"divider\"></div>");
                    if (availAGS.Count > 0)
                    {
                        // Each key s is captured by its button lambda, so SetSelct and SetUnselct
                        // receive the upper-cased group name that keys availAGS.
                        foreach (var s in availAGS.Keys)
                        {
                            // A selected group shows its member hosts as plain text boxes. An
                            // unselected group shows each member's role, endpoint and mode
                            // description, with the member name as the tooltip title.
                            if (availAGS[s].Selected)
                            {
                                body.OpenElement(115, "div");
                                body.AddAttribute(116, "class", "row");
                                body.OpenElement(117, "div");
                                body.AddAttribute(118, "class", "col-1");
                                body.OpenElement(119, "button");
                                body.AddAttribute(120, "class", "check-button");
                                body.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetUnselct(s)));
                                body.AddMarkupContent(122, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
                                body.CloseElement();
                                body.CloseElement();
                                body.OpenElement(124, "div");
                                body.AddAttribute(125, "class", "col-3");
                                body.OpenElement(126, "input");
                                body.AddAttribute(127, "type", "text");
                                body.AddAttribute(128, "role", "textbox");
                                body.AddAttribute(129, "Text", availAGS[s].Name);
                                body.AddAttribute(130, "readonly", "readonly");
                                body.CloseElement();
                                body.CloseElement();
                                foreach (var member in availAGS[s].Nodes.Keys)
                                {
                                    body.OpenElement(131, "div");
                                    body.AddAttribute(132, "class", "col-3");
                                    body.OpenElement(133, "input");
                                    body.AddAttribute(134, "type", "text");
                                    body.AddAttribute(135, "role", "textbox");
                                    body.AddAttribute(136, "value", member);
                                    body.CloseElement();
                                    body.CloseElement();
                                }
                                body.CloseElement();
                            }
                            else
                            {
                                body.OpenElement(137, "div");
                                body.AddAttribute(138, "class", "row");
                                body.OpenElement(139, "div");
                                body.AddAttribute(140, "class", "col-1");
                                body.OpenElement(141, "button");
                                body.AddAttribute(142, "class", "check-button");
                                body.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSelct(s)));
                                body.AddMarkupContent(144, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
                                body.CloseElement();
                                body.CloseElement();
                                body.OpenElement(146, "div");
                                body.AddAttribute(147, "class", "col-3");
                                body.OpenElement(148, "input");
                                body.AddAttribute(149, "type", "text");
                                body.AddAttribute(150, "role", "textbox");
                                body.AddAttribute(151, "readonly", "readonly");
                                body.AddAttribute(152, "value", BindConverter.FormatValue(availAGS[s].Name));
                                body.AddAttribute(153, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => availAGS[s].Name = value, availAGS[s].Name));
                                body.SetUpdatesAttributeName("value");
                                body.CloseElement();
                                body.CloseElement();
                                foreach (var member in availAGS[s].Nodes.Keys)
                                {
                                    body.OpenElement(154, "div");
                                    body.AddAttribute(155, "class", "col-4");
                                    body.OpenElement(156, "tooltip");
                                    body.AddAttribute(157, "title", member);
                                    body.OpenElement(158, "div");
                                    body.AddContent(159, availAGS[s].Nodes[member].description);
                                    body.CloseElement();
                                    body.CloseElement();
                                    body.CloseElement();
                                }
                                body.CloseElement();
                            }
                        }
                    }
                    else
                    {
                        // Shown when SearchAGS found no group outside the keys of App.Serv.cAGS,
                        // or before any login has been validated.
                        body.AddMarkupContent(160, "<div class=\"para-snackinfo\"> No Available Instances</div>");
                    }
                    body.CloseElement();
                }
                else
                {
                    body.OpenElement(161, "div");
                    body.AddAttribute(162, "class", "para-snackfail para-ut8");
                    body.AddContent(163, ErrorDetails);
                    body.CloseElement();
                }
            }));
            // OK goes through AcceptChanges, which validates and asks for confirmation before
            // anything is sent; Cancel just removes the dialog.
            builder.AddAttribute(164, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(165, "button");
                footer.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptChanges));
                footer.AddContent(167, "OK");
                footer.CloseElement();
                footer.OpenElement(169, "button");
                footer.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(171, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Looks up the active node before starting the instance query. Any failure leaves
        /// _activenode empty instead of throwing, including a missing vhost key or no Active node,
        /// where FirstOrDefault returns null.
        /// </summary>
        protected override void OnInitialized()
        {
            try
            {
                _activenode = App.Serv.vHosts[VhostName].vHostNodes.Values.FirstOrDefault(n => n.Status == DxStatus.Active).Name;
            }
            catch
            {
                _activenode = "";
            }
            base.OnInitialized();
            // GetVhostAgsInstances is async void and is not awaited. Initialization therefore
            // finishes, and the first render happens, before the server replies; the reply
            // triggers its own re-render.
            GetVhostAgsInstances();

        }

        /// <summary>
        /// Asks the server for every node of the vhost and its instances, then rebuilds cred from
        /// the XML reply. Each node element gets a blank instance entry plus one entry per instance
        /// child whose version's first dotted part parses as an integer of at least 14. For
        /// example, "15.0.2000" gives 15 and is kept, while "13.0.1" or a non-numeric version is
        /// skipped. A non-zero status leaves cred and the view untouched.
        /// </summary>
        private async void GetVhostAgsInstances()
        {
            var clusterAlias = App.Serv.vHosts[VhostName].vHostNodes.Keys.Any(n => n.StartsWith("VHOST:"));
            bool errorInstances = false;
            var msg = new DxComMessage();
            msg.Action = "vhost-get-ags-instances";
            msg.Params.Add(VhostName);
            var results = await App.Serv.ExecuteCommandAsync(msg);
            if (results.Status == 0)
            {
                // Cleared only after a successful reply, since the static dictionary may still
                // hold an earlier load.
                cred.Clear();
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(results.Params[0]);
                foreach (XmlNode xn in xd.DocumentElement.GetElementsByTagName("node"))
                {
                    var nodename = ((XmlElement)xn).GetAttribute("name");
                    var role = "";
                    var instcred = new instanceCreds();
                    var nodecred = new Credentials();

                    nodecred.Role = role;
                    nodecred.Node = nodename;

                    //Add blank default instances.
                    nodecred.Instances.Add("", instcred);
                    List<string> instances = new List<string> { "" };

                    var xlist = xn.SelectNodes("instance");
                    foreach (XmlElement xie in xlist)
                    {
                        var version = xie.GetAttribute("version").Split('.')[0];
                        int vnum = 0;
                        if (int.TryParse(version, out vnum))
                        {
                            if (vnum >= 14)
                            {
                                var instanceCred = new instanceCreds();
                                instanceCred.Name = xie.GetAttribute("name");
                                nodecred.Instances.Add(instanceCred.Name, instanceCred);
                            }
                        }
                    }
                    instances.Sort();

                    // Fewer than two entries means only the blank default was added, so the node
                    // has no instance at or above the version bound.
                    if (nodecred.Instances.Count < 2)
                    {
                        errorInstances = true;
                        ErrorDetails = ErrorDetails + "\n" + nodecred.Node + " does not contain a valid instance.";
                    }

                    // Add throws if two node elements carry the same name, ignoring case, because
                    // cred compares keys case-insensitively.
                    cred.Add(nodecred.Node, nodecred);

                }
                // One node without a valid instance empties the whole dictionary, so the body
                // shows ErrorDetails with every collected message instead of a partial list.
                if (errorInstances)
                {
                    cred.Clear();
                }
                StateHasChanged();
            }
        }

        /// <summary>
        /// Handler of a row's Valid checkbox. With no instance chosen it resets the node to the
        /// blank entry. Otherwise it opens the login row for that instance, whether or not the
        /// instance is already authenticated.
        /// </summary>
        internal void Authenticatedb(string node, string inst)
        {
            if (String.IsNullOrEmpty(inst))
            {
                selectedDb = "";
                cred[node].selectedInst = "";
                cred[node].Instances[""].addCred = false;
            }
            else
            {
                cred[node].Instances[inst].addCred = true;
            }            
        }

        /// <summary>
        /// Dropdown handler. An empty choice resets the node to the blank entry and closes its
        /// login row. A real instance becomes the node's selectedInst, and its login row opens if
        /// it has not been authenticated yet. StateHasChanged re-renders the row so it shows the
        /// new instance's port, checkbox and login fields.
        /// </summary>
        internal void changeSelectedInstance(string node, string inst)
        {
            if (String.IsNullOrEmpty(inst))
            {
                selectedDb = "";
                cred[node].selectedInst = "";
                cred[node].Instances[""].addCred = false;
            }
            else
            {
                selectedDb = inst;
                cred[node].selectedInst = inst;
                if (!cred[node].Instances[inst].Authenticated)
                {
                    cred[node].Instances[inst].addCred = true;
                }
            }
            selectedNode = node;
            StateHasChanged();            
        }

        /// <summary>
        /// Pre-import check: there must be a group name and a vhost name, every node's selected
        /// instance must be authenticated, and any node whose role is PRIMARY must be the vhost's
        /// active node. The first failure shows an alert and returns false. Any exception, such as
        /// a selectedInst missing from Instances, is logged and also yields false.
        /// </summary>
        internal bool IsValid()
        {
            try
            {
                if (String.IsNullOrEmpty(AGSName))
                {
                    App.ShowAlert("AGS Name cannot be empty.");

                    return false;
                }
                if (String.IsNullOrEmpty(VhostName))
                {
                    App.ShowAlert("AGS Name cannot be empty.");

                    return false;
                }
                foreach (var credential in cred.Values)
                {
                    if (!credential.Instances[credential.selectedInst].Authenticated)
                    {
                        App.ShowAlert("All instances must be authenticated.");

                        return false;
                    }
                    // Role stays empty until SetSelct copies it from the chosen group, so this
                    // check only bites after a group is picked. Both role and node name are
                    // compared ignoring case.
                    if (credential.Role.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase) &&
                        !credential.Node.Equals(_activenode, StringComparison.OrdinalIgnoreCase))
                    {
                        App.ShowAlert("PRIMARY replica is not the Active node of Vhost.");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                App.WriteError(ex	);

                return false;
            }
        }

        /// <summary>
        /// Footer OK handler. Once IsValid passes, it walks cred once and builds two things in
        /// step: the confirmation text and the import-ags message. The message's parameters are the
        /// vhost, the group name and one pipe-joined entry per node. Nothing is sent here; the
        /// message goes out only if the user answers yes, through RunYesCmd.
        /// </summary>
        internal async void AcceptChanges()
        {
            // With no nodes loaded there is nothing to import, so the dialog is removed.
            if (cred.Count == 0)
            {
                HideModal();
            }
            if (!IsValid())
            {
                return;
            }
            try
            {

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("You are about to import the following Availability Group to be managed by DxEnterprise:");
                sb.AppendLine("\tName: " + AGSName);

                var msg = new DxComMessage();
                msg.Action = "import-ags";
                msg.Params.Add(VhostName);
                msg.Params.Add(AGSName);

                foreach (var credential in cred.Values)
                {
                    // Example: node NODE1, instance INST1, port 5022 and mode SYNCHRONOUS_COMMIT
                    // give the line "Replica: NODE1\INST1:5022 (SYNCHRONOUS_COMMIT)".
                    sb.AppendLine(String.Format("\tReplica: {0}\\{1}:{2} ({3})",
                            credential.Node,
                            credential.selectedInst,
                            credential.Instances[credential.selectedInst].MirrorPort,
                            credential.Mode));
                    // The password goes through App.Encrypt before it enters the message, the same
                    // way ValidateLogin sends it.
                    string EncryptedPassword = await App.Encrypt(credential.Instances[credential.selectedInst].Password);
                    // Field order is node|instance|login|password|port|mode, e.g.
                    // NODE1|INST1|admin|<encrypted>|5022|SYNCHRONOUS_COMMIT.
                    var param = String.Format("{0}|{1}|{2}|{3}|{4}|{5}",
                        credential.Node,
                        credential.selectedInst,
                        credential.Instances[credential.selectedInst].Login,
                        EncryptedPassword,
                        credential.Instances[credential.selectedInst].MirrorPort,
                        credential.Mode);
                    msg.Params.Add(param);
                }

                sb.AppendLine();
                sb.AppendLine("Do you want to continue?");

                // The yes callback captures msg, whose parameters are already built, so edits made
                // to the fields while the confirmation is open do not change what is sent.
                App.SimpYesNo(sb.ToString(), "Confirm Dialog",
                    (() => { return RunYesCmd(msg); }), false);

            }
            catch (Exception ex)
            {
                App.WriteError(ex, "An error has occurred:import-ags");
            }

        }

        /// <summary>
        /// Compares the endpoint certificate thumbprint of each non-primary node's selected
        /// instance with _primarythumbprint. Empty thumbprints are skipped, and the role is
        /// upper-cased first so any casing of PRIMARY is excluded. Each mismatch adds a line; if
        /// there are any, one alert lists them all and the method returns false.
        /// </summary>
        internal bool ThumbprintCheck()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var credential in cred.Values)
            {
                var thumbprintRole = credential.Role.ToUpper();
                var thumbprint = credential.Instances[credential.selectedInst].Thumbprint;
                if (thumbprintRole != ("PRIMARY"))
                {
                    if (!string.IsNullOrEmpty(thumbprint))
                    {
                        if (thumbprint != _primarythumbprint)
                        {
                            sb.AppendLine(String.Format("\tReplica: {0}\\{1}: has different certificate than primary replica", credential.Node, credential.selectedInst));
                        }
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

        /// <summary>
        /// Rebuilds availAGS from every row in _dt_all_ags, leaving out groups whose upper-cased
        /// name is already a key of App.Serv.cAGS. Rows are grouped by upper-cased group name and,
        /// within a group, by host; the first row seen for a host is kept and later ones for that
        /// host are ignored. Errors are logged and shown as a warning notification instead of
        /// propagating.
        /// </summary>
        internal void SearchAGS()
        {
            try
            {
                availAGS.Clear();
                foreach (var _ags in _dt_all_ags)
                {
                    if (!App.Serv.cAGS.ContainsKey(_ags.name.ToUpper()))
                    {
                        // The host is the upper-cased part of the replica server name before any
                        // backslash: "sql1\inst1" becomes "SQL1", and a name without a backslash
                        // is used whole. This key must match a key in cred for SetSelct to find
                        // the node.
                        var node = _ags.replica_server_name.ToString().ToUpper().Split('\\')[0];


                        
                        var ags_desc = String.Format("{0} - {1} - {2}", _ags.role_desc, _ags.endpoint_url, _ags.availability_mode_desc);
                        if (availAGS.ContainsKey(_ags.name.ToUpper()))
                        {
                            if (!availAGS[_ags.name.ToUpper()].Nodes.ContainsKey(node))
                            {
                                _ags.description = ags_desc;
                                availAGS[_ags.name.ToUpper()].Nodes.Add(node, _ags);
                            }
                        }else
                        {
                            // The group-level Description comes from whichever row created the
                            // entry; each member row keeps its own description.
                            availAGS.Add(_ags.name.ToUpper(), new availableAGS { Name = _ags.name.ToUpper(), Selected = false, Description = ags_desc });
                            _ags.description = ags_desc;
                            availAGS[_ags.name.ToUpper()].Nodes.Add(node, _ags);
                        }                        
                    }
                }
                StateHasChanged();
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
                App.AddNotification("An error has occurred:\r\n" + ex.Message, "AGS Maintenance", NotificationList.Severity.Warning);
            }
        }
       
        /// <summary>
        /// Handler of the login row's OK. It does nothing when the login is empty. Otherwise it
        /// sends node, instance, login and encrypted password as get-ags-available. On success,
        /// each detail element with children becomes an allAGS row, the instance is marked
        /// authenticated with its login row closed, and SearchAGS rebuilds the pickable list. A
        /// failed status shows the server's first parameter as a warning.
        /// </summary>
        internal async void ValidateLogin(string node, string instance)
        {

            var username = cred[node].Instances[instance].Login;
            var password = cred[node].Instances[instance].Password;

            if (!String.IsNullOrEmpty(username))
            {
                DxComMessage cmd = new DxComMessage();
                cmd.Action = "get-ags-available";
                cmd.Params.Add(node);
                cmd.Params.Add(instance);
                cmd.Params.Add(username);
                cmd.Params.Add(await App.Encrypt(password));

                var results = await App.Serv.ExecuteCommandAsync(cmd);

                if (results.Status == 0)
                {
                    XmlDocument xd = new XmlDocument();
                    try
                    {
                        // The list is shown by default here and hidden again below while any node
                        // is still unauthenticated. For example, with nodes A and B, validating A
                        // leaves B on an unauthenticated entry, so the list stays hidden;
                        // validating B then shows it.
                        bHideAGS = false;
                        xd.LoadXml(results.Params[0]);
                        foreach (XmlNode xn in xd.DocumentElement.GetElementsByTagName("detail"))
                        {
                            if (xn.HasChildNodes)
                            {
                                allAGS _ags = new allAGS();

                                foreach (XmlNode tn in xn.ChildNodes)
                                {
                                    switch (tn.Name)
                                    {
                                        case "name":
                                            // Group names are upper-cased on read, matching the
                                            // upper-cased keys that SearchAGS uses for availAGS
                                            // and for the App.Serv.cAGS lookup.
                                            _ags.name = tn.InnerText.ToUpper();
                                            break;
                                        case "role_desc":
                                            _ags.role_desc = tn.InnerText;
                                            break;
                                        case "replica_server_name":
                                            _ags.replica_server_name = tn.InnerText;
                                            break;
                                        case "endpoint_url":
                                            _ags.endpoint_url = tn.InnerText;
                                            break;
                                        case "availability_mode_desc":
                                            _ags.availability_mode_desc = tn.InnerText;
                                            break;
                                        case "connected_state_desc":
                                            _ags.connected_state_desc = tn.InnerText;
                                            break;
                                        case "synchronization_health_desc":
                                            _ags.synchronization_health_desc = tn.InnerText;
                                            break;
                                    }
                                }
                                _dt_all_ags.Add(_ags);
                                // These flags are set inside the loop, so authentication is
                                // recorded only when the reply contains at least one detail
                                // element with children.
                                cred[node].Instances[instance].Authenticated = true;
                                cred[node].Instances[instance].addCred = false;

                                foreach (var credential in cred.Values)
                                {
                                    if (!credential.Instances[credential.selectedInst].Authenticated)
                                    {
                                        bHideAGS = true;
                                    }
                                }
                            }
                        }
                        // Runs even when the reply held no rows, rebuilding the list from
                        // everything collected so far.
                        SearchAGS();
                    }
                    catch (Exception ex)
                    {
                        // A malformed reply is only logged, and rows read before the error stay in
                        // _dt_all_ags.
                        App.WriteError(ex);
                    }


                }
                else
                {
                    App.AddNotification(results.Params[0], "AGS Maintenance", NotificationList.Severity.Warning);
                }
            }
        }

        /// <summary>
        /// Closes the dialog by asking App to remove the component registered under this type.
        /// </summary>
        internal void HideModal()
        {
            App.RemoveComponent(GetType());
        }

        /// <summary>
        /// Unselecting a group also clears AGSName and resets every node's mode, role and selected
        /// instance. With selectedInst back on the blank entry, IsValid fails until an instance is
        /// chosen and validated again.
        /// </summary>
        internal void SetUnselct(string ags)
        {
            availAGS[ags].Selected = false;
            AGSName = "";

            foreach (var credential in cred.Values)
            {
                credential.Mode = "";
                credential.selectedInst = "";
                credential.Role = "";                

            }
        }
        internal void SetSelct(string ags)
        {
            try
            {
                foreach (var _ags in availAGS.Values)
                {
                    // Names equal their upper-cased keys, so this ordinal comparison matches the
                    // key passed in from the render loop.
                    if (_ags.Name.Equals(ags))
                    {
                        availAGS[ags].Selected = true;
                        AGSName = availAGS[ags].Name;
                        foreach (var item in _ags.Nodes.Keys)
                        {
                            cred[item].Mode = _ags.Nodes[item].availability_mode_desc;
                            cred[item].Instances[cred[item].selectedInst].MirrorPort = _ags.Nodes[item].endpoint_url.Split(":")[2];
                            cred[item].Role = _ags.Nodes[item].role_desc;
                        }
                    }
                    else
                    {
                        _ags.Selected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
            }
        }
        /// <summary>
        /// Sends the confirmed import-ags message. On failure the dialog stays open with a warning,
        /// so the user can adjust and retry. On success the dialog closes before the success
        /// notification is added.
        /// </summary>
        internal async Task RunYesCmd(DxComMessage cmdYesNo)
        {
            var results = await App.Serv.ExecuteCommandAsync(cmdYesNo);
            if (results.Status != 0)
            {
                App.AddNotification(cmdYesNo.Action + " Failed", "AGS Maintenance", NotificationList.Severity.Warning);
            }
            else
            {
                HideModal();
                App.AddNotification(cmdYesNo.Action + " Successful", "AGS Maintenance", NotificationList.Severity.Success);
            }
        }
    }
}
