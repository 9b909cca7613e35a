/*
 * Renders the load-balancer page as a grid with one row per virtual host from App.Serv.vHosts and
 * one column per cluster node from App.Serv.cNodes. Each row shows the host name and its status,
 * with radio buttons that send stop, freeze, unfreeze or start requests through App.ActionBar. It
 * also lists the host's applications grouped by kind and gives each node a cell that marks where
 * the host runs. OnInitialized hooks UpdateData to App.Serv.RaiseOnTreeUpdate so that server tree
 * changes rebuild instanceTable and re-render, and Dispose removes that handler. When the admin
 * connection is Disconnected, an error label and a Login button replace the grid.
 */
using DxWebAdmin.Shared;
using ObtaLio;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using IDataReader = System.Data.IDataReader;

namespace DxWebAdmin.Pages
{
    [Route("/loadbalancer")]
    public class LoadBalancer : ComponentBase, IDisposable
    {
        /// <summary>
        /// Rebuilt by RefreshGridView with one row per virtual host. Rendering reads only its row
        /// count, so the grid appears only once at least one virtual host exists.
        /// </summary>
        public DataTable instanceTable = new DataTable();
        /// <summary>
        /// Counts consecutive failed refreshes in RefreshView and is reset to 0 after a successful
        /// update.
        /// </summary>
        public int Retry = 0;

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "whiteBackground search-container");
            // Any connection state other than Disconnected draws the grid; only Disconnected shows
            // the error label and Login button.
            if (App.ServerConn.ConnState != DxAdminConnection.ConnectionState.Disconnected)
            {
                if (instanceTable.Rows.Count > 0)
                {
                    builder.OpenElement(2, "div");
                    builder.AddAttribute(3, "class", "lb-header");
                    builder.AddMarkupContent(4, "<div class=\"lb-flex1\">Virtual Host</div>\r\n                        ");
                    builder.AddMarkupContent(5, "<div class=\"lb-flex1\">Status</div>\r\n                        ");
                    builder.AddMarkupContent(6, "<div class=\"lb-flex2\">\r\n                            Applications\r\n                        </div>");
                    // Adds one header column per cluster node. These line up with the per-node
                    // cells drawn from cNodes.Values below only while the collection enumerates
                    // its keys and values in the same order.
                    foreach (string nodeName in App.Serv.cNodes.Keys)
                    {
                        builder.OpenElement(7, "div");
                        builder.AddAttribute(8, "class", "lb-flex1");
                        builder.AddContent(9, nodeName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    foreach (DxVhost vh in App.Serv.vHosts.Values)
                    {
                        // Name of the node where this host's parent virtual host is active. It
                        // stays empty unless this host lists a parent through a "VHOST:" entry.
                        string activeNode = "";
                        builder.OpenElement(10, "div");
                        builder.AddAttribute(11, "class", "lb-row");

                        builder.OpenElement(12, "div");
                        builder.AddAttribute(13, "class", "lb-flex1");
                        builder.AddContent(14, vh.Name);
                        builder.CloseElement();

                        builder.OpenElement(16, "div");
                        // The lowercased status name picks the color class; for example, Frozen
                        // gives "dx-background-frozen ".
                        builder.AddAttribute(17, "class", "lb-flex1 dx-background-" + vh.Status.ToString().ToLower() + " ");
                        // The radio set depends on status: an Active host can be stopped or
                        // frozen, a Frozen host can only be unfrozen, and any other status shows
                        // its name with a Start option.
                        if (vh.Status.Equals(DxStatus.Active))
                        {
                            builder.OpenElement(18, "form");
                            builder.AddMarkupContent(19, "<div><input class=\"radio clickitem\" value=\"true\" type=\"radio\" name=\"Active\" title=\"Active\" checked=\"checked\">Active </div><br>\r\n                                        ");
                            // The lambda captures vh, so the click acts on this row's host. The
                            // helper opens its own region, so its internal sequence numbers start
                            // at 0.
                            AddActionRadio(builder, 20, "Stop", "Stop ", () => StopVhost(vh.Name));
                            builder.AddMarkupContent(29, "<br>\r\n                                        ");
                            AddActionRadio(builder, 30, "Freeze", "Freeze", () => FreezeVhost(vh.Name));
                            builder.CloseElement();
                        }
                        else if (vh.Status.Equals(DxStatus.Frozen))
                        {
                            builder.OpenElement(39, "form");
                            builder.AddMarkupContent(40, "<div><input class=\"radio clickitem\" value=\"true\" type=\"radio\" name=\"Frozen\" title=\"Frozen\" checked=\"checked\">Frozen</div><br>\r\n                                        ");
                            AddActionRadio(builder, 41, "UnFreeze", "UnFreeze", () => UnfreezeVhost(vh.Name));
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(50, "form");
                            builder.OpenElement(51, "div");
                            builder.AddMarkupContent(52, "<input class=\"radio clickitem\" value=\"true\" type=\"radio\" name=\"Disabled\" title=\"Disabled\" checked=\"checked\">");
                            builder.AddContent(53, vh.Status.ToString());
                            builder.CloseElement();
                            builder.AddMarkupContent(54, "\r\n                                        ");
                            AddActionRadio(builder, 55, "Start", "Start", () => StartVhost(vh.Name));
                            builder.CloseElement();
                        }
                        builder.CloseElement();

                        builder.OpenElement(65, "div");
                        builder.AddAttribute(66, "class", "lb-flex2");
                        builder.OpenElement(67, "div");
                        builder.AddAttribute(68, "class", "lb-appcol");
                        // Each application group goes into its own region at spaced sequence
                        // numbers, so groups of different lengths do not disturb element matching
                        // between renders.
                        AddApplications(builder, 69, vh.Instances.Values);
                        AddApplications(builder, 76, vh.Services.Values);
                        AddApplications(builder, 83, vh.AGS.Values);
                        AddApplications(builder, 90, vh.Docker.Values);
                        AddApplications(builder, 97, vh.FileShares.Values);
                        builder.CloseElement();
                        builder.CloseElement();

                        // A key with the "VHOST:" prefix marks an entry that is another virtual
                        // host. When such an entry is Active, the parent's first Active node
                        // becomes activeNode; for example, "VHOST:web" gives Substring(6) = "web".
                        // If several such entries are Active, the last one enumerated wins.
                        if (vh.vHostNodes.Any(x => x.Key.StartsWith("VHOST:")))
                        {
                            foreach (DxEntity vhostNode in vh.vHostNodes.Values)
                            {
                                if (vhostNode.Status == DxStatus.Active && vhostNode.Name.StartsWith("VHOST:"))
                                {
                                    string parentVhost = vhostNode.Name.Substring(6);
                                    try
                                    {
                                        // If the parent has no Active node, FirstOrDefault returns
                                        // null and reading Name throws, as does a parent name
                                        // missing from vHosts. The catch turns both cases into an
                                        // empty activeNode.
                                        activeNode = App.Serv.vHosts[parentVhost].vHostNodes.Values
                                            .FirstOrDefault(n => n.Status == DxStatus.Active).Name;
                                    }
                                    catch
                                    {
                                        activeNode = "";
                                    }
                                    if (string.IsNullOrEmpty(activeNode))
                                    {
                                        activeNode = "";
                                    }
                                }
                            }
                        }

                        // Rules for a node listed on the host: Active shows a checked box. If the
                        // host is Frozen, a Frozen node is checked and any other node is grey.
                        // Otherwise an Invalid entry on an Active cluster node gets a clickable
                        // empty box, and every other case leaves the cell blank. A node that is
                        // not listed is checked only when it is the parent's active node.
                        foreach (DxEntity node in App.Serv.cNodes.Values)
                        {
                            builder.OpenElement(104, "div");
                            builder.AddAttribute(105, "class", "lb-flex1-center dx-background-" + vh.Status.ToString().ToLower());
                            if (vh.vHostNodes.ContainsKey(node.Name))
                            {
                                DxStatus nodeStatus = vh.vHostNodes[node.Name].Status;
                                if (nodeStatus == DxStatus.Active)
                                {
                                    builder.AddMarkupContent(106, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
                                }
                                else if (vh.Status == DxStatus.Frozen && nodeStatus == DxStatus.Frozen)
                                {
                                    builder.AddMarkupContent(107, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
                                }
                                else if (vh.Status == DxStatus.Frozen)
                                {
                                    builder.AddMarkupContent(108, "<img src=\"/images/dxodyssey_checkbox_grey.png\">");
                                }
                                else if (nodeStatus == DxStatus.Invalid && node.Status == DxStatus.Active)
                                {
                                    builder.OpenElement(109, "div");
                                    // The handler is attached only when the node is in
                                    // vh.vHostNodes, so HandleStatusUpdated always finds it and
                                    // fills in the start request.
                                    builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleStatusUpdated(node.Name, vh.Name)));
                                    builder.AddMarkupContent(111, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
                                    builder.CloseElement();
                                }
                            }
                            else if (!string.IsNullOrEmpty(activeNode) && activeNode == node.Name)
                            {
                                builder.AddMarkupContent(112, "<div class=\"greenBackground\"><img src=\"/images/dxodyssey_checkbox_checked.png\"></div>");
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }
            }
            else
            {
                builder.AddMarkupContent(113, "<label>\r\n                    Error connecting to Server\r\n                </label>\r\n                ");
                builder.OpenElement(114, "div");
                builder.OpenElement(115, "button");
                // Sends the browser to the application root without forcing a full page reload.
                builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigationManager.NavigateTo("", false)));
                builder.AddContent(117, "Login");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Emits one unchecked radio button whose click runs action. The region lets the caller
        /// reserve a single sequence number for it while the inner numbers restart at 0.
        /// </summary>
        private void AddActionRadio(RenderTreeBuilder builder, int sequence, string name, string text, Action action)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.OpenElement(1, "input");
            builder.AddAttribute(2, "class", "radio clickitem");
            builder.AddAttribute(3, "value", "false");
            builder.AddAttribute(4, "type", "radio");
            builder.AddAttribute(5, "name", name);
            builder.AddAttribute(6, "title", name);
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
            builder.CloseElement();
            builder.AddContent(8, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Writes a name cell and a colored status cell for each entity; an empty collection emits
        /// only the empty region.
        /// </summary>
        private void AddApplications(RenderTreeBuilder builder, int sequence, IEnumerable<DxEntity> apps)
        {
            builder.OpenRegion(sequence);
            foreach (DxEntity app in apps)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "lb-appname");
                builder.AddContent(2, app.Name);
                builder.CloseElement();
                builder.AddMarkupContent(3, "\r\n                                        ");
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "lb-appstatus dx-background-" + app.Status.ToString().ToLower());
                builder.AddContent(6, app.Status);
                builder.CloseElement();
            }
            builder.CloseRegion();
        }

        /// <summary>
        /// Subscribes to server tree updates so that changes raised by App.Serv refresh the page;
        /// Dispose removes the same handler.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            App.Serv.RaiseOnTreeUpdate += UpdateData;
        }

        /// <summary>
        /// Rebuilds the table whenever parameters are set, and UpdateData then rebuilds it again
        /// and requests a render.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            RefreshGridView();
            UpdateData();
        }

        /// <summary>
        /// Refreshes only when the state is Connected. An exception counts as a failure: the first
        /// and second consecutive failures (Retry 1 or 2) just re-render, while the third navigates
        /// to the root and logs the error through App.WriteError.
        /// </summary>
        internal void RefreshView()
        {
            try
            {
                if (App.ServerConn.ConnState == DxAdminConnection.ConnectionState.Connected)
                {
                    UpdateData();
                    Retry = 0;
                }
            }
            catch (Exception e)
            {
                Retry++;
                if (Retry > 0 && Retry < 3)
                {
                    StateHasChanged();
                }
                else
                {
                    NavigationManager.NavigateTo("", false);
                    App.WriteError(e, "");
                }

            }
        }

        /// <summary>
        /// Builds a "vhost-start-node" request with the virtual host and node as parameters. It
        /// hands the request to App.SimpYesNo together with a question that names both.
        /// </summary>
        internal void HandleStatusUpdated(string Node, string vhost)
        {
            DxComMessage DxComMess = new DxComMessage();
            if (App.Serv.vHosts[(vhost)].vHostNodes.ContainsKey(Node))
            {
                DxComMess.Action = "vhost-start-node";
                DxComMess.Params.Add(vhost);
                DxComMess.Params.Add(Node);
            }
            App.SimpYesNo("Start the " + App.verbVHost + " " + vhost + " on " + Node + "?", "Are You Sure", DxComMess,
                true, null);
        }

        /// <summary>
        /// The table has three fixed columns plus one per cluster node, but only the host name
        /// (column 0) and status (column 2) are filled. Replacing instanceTable and then requesting
        /// a render makes the new row count visible.
        /// </summary>
        private void RefreshGridView()
        {
            DataTable instances = new DataTable("resTable");
            instances.Columns.Add(new DataColumn("Virtual Host"));
            instances.Columns.Add(new DataColumn("Application Name"));
            instances.Columns.Add(new DataColumn("Status"));
            foreach (var column in App.Serv.cNodes.Keys)
            {
                instances.Columns.Add(new DataColumn(column));
            }
            foreach (var vh in App.Serv.vHosts.Values)
            {
                string Name = vh.Name;
                string Status = vh.Status.ToString();
                DataRow newRow = instances.NewRow();
                newRow[0] = Name;
                newRow[2] = Status;
                instances.Rows.Add(newRow);
            }

            instanceTable = instances;
            StateHasChanged();
        }

        /// <summary>
        /// Delegates to UpdateData whichever connection is passed.
        /// </summary>
        internal void RefreshData(DxAdminConnection srv)
        {
            UpdateData();
        }

        /// <summary>
        /// Handler for RaiseOnTreeUpdate: rebuilds the table from the current server state and
        /// schedules a re-render.
        /// </summary>
        protected void UpdateData()
        {
            RefreshGridView();
            StateHasChanged();
        }


        /// <summary>
        /// Each of these four methods forwards the virtual host name to App.ActionBar with the
        /// matching action type; the status radio buttons call them.
        /// </summary>
        private void StopVhost(string name)
        {
            App.ActionBar.ActionCall(ActionMenuBuilder.ActionType.VhostStop, name);
        }

        private void UnfreezeVhost(string name)
        {
            App.ActionBar.ActionCall(ActionMenuBuilder.ActionType.VhostUnfreeze, name);
        }

        private void FreezeVhost(string name)
        {
            App.ActionBar.ActionCall(ActionMenuBuilder.ActionType.VhostFreeze, name);
        }

        private void StartVhost(string name)
        {
            App.ActionBar.ActionCall(ActionMenuBuilder.ActionType.VhostStart, name);
        }

        /// <summary>
        /// Removes the handler added in OnInitialized so the server object stops calling into a
        /// disposed component.
        /// </summary>
        public void Dispose()
        {
            App.Serv.RaiseOnTreeUpdate -= UpdateData;
        }
    }
}
