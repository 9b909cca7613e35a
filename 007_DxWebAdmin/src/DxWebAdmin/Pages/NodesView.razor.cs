/*
 * Renders a table of cluster nodes from App.Serv.cNodes showing status, version, IP address and
 * operating system. It also shows coordinator checkboxes for the cluster and application roles,
 * plus the storage role when the server reports the "STO" feature. Coordinator flags live on the
 * shared node objects: Refreshview asks the server for "get-coordinators", clears every flag, sets
 * the ones named in the XML reply and re-renders. It runs on initialization, on each parameter set
 * and on every RaiseOnTreeUpdate event until Dispose unsubscribes. Clicking an empty coordinator
 * box builds a set-coordinator request and passes it to App.SimpYesNo with a confirmation
 * question.
 */
using DxWebAdmin.Shared;
using ObtaLio;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DxWebAdmin.Pages{
    [Route("/nodesview")]
    public class NodesView : ComponentBase, IDisposable{

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Coordinator roles a node can hold. updateCoordinator maps each role to its request
        /// action, and the enum name appears in the confirmation prompt.
        /// </summary>
        private enum CoordType {
            APP = 0,
            CLUSTER = 1,
            STOR = 2
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder) {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.AddMarkupContent(2, "<div class=\"col-9\"></div>");
            // Header widths keep the twelve-column grid: with storage, the title spans col-3 over
            // three role columns (9 + 3 = 12); without it, col-2 spans the two remaining roles.
            if (App.Serv.HasFeature("STO")) {
                builder.AddMarkupContent(3, "<div class=\"col-3 borderfull\"><center>Coordinators</center></div>");
            }
            else {
                builder.AddMarkupContent(4, "<div class=\"col-2 borderfull\"><center>Coordinators</center></div>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(5, "\r\n");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "row");
            builder.AddMarkupContent(8, "<div class=\"col-2 borderfull\">Node Name</div>\r\n    ");
            builder.AddMarkupContent(9, "<div class=\"col-1 borderfull\">Status</div>\r\n    ");
            builder.AddMarkupContent(10, "<div class=\" col-2 borderfull\">DxVersion</div>\r\n    ");
            builder.AddMarkupContent(11, "<div class=\" col-2 borderfull\">IP Address</div>\r\n    ");
            builder.AddMarkupContent(12, "<div class=\" col-2 borderfull\">Operating System</div>\r\n    ");
            builder.AddMarkupContent(13, "<div class=\" col-1 borderfull\">Cluster</div>\r\n    ");
            builder.AddMarkupContent(14, "<div class=\" col-1 borderfull\">Application</div>");
            if (App.Serv.HasFeature("STO")) {
                builder.AddMarkupContent(15, "<div class=\" col-1 borderfull\">Storage</div>");
            }
            else {
                // Without storage, an empty col-1 placeholder keeps the header row at
                // 2+1+2+2+2+1+1+1 = 12 columns.
                builder.AddMarkupContent(16, "<div class=\" col-1\"></div>");
            }
            builder.CloseElement();

            foreach (DxEntity node in App.Serv.cNodes.Values) {
                // Missing OS data for a node triggers App.Serv.GetNodeVersion during rendering.
                // The lookup is repeated afterwards, and if the data is still absent the cells
                // fall back to node.Version and node.OS.
                if (!App.Serv.cNodeOSVersion.ContainsKey(node.Name)) {
                    App.Serv.GetNodeVersion();
                }
                bool hasOsVersion = App.Serv.cNodeOSVersion.ContainsKey(node.Name);

                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "row");

                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "col-2 borderfull clickitem");
                // Clicking the name or status cell selects the node in App.ActionBar by its name,
                // status and type.
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.ActionBar.SetTree(node.Name, node.Status, node.Type)));
                builder.AddContent(22, node.Name);
                builder.CloseElement();
                builder.AddMarkupContent(23, "\r\n        ");

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "col-1 dx-background-" + node.Status.ToString().ToLower() + " borderfull");
                builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.ActionBar.SetTree(node.Name, node.Status, node.Type)));
                builder.AddContent(27, node.Status.ToString());
                builder.CloseElement();
                builder.AddMarkupContent(28, "\r\n        ");

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", " col-2 borderfull");
                builder.AddContent(31, hasOsVersion ? App.Serv.cNodeOSVersion[node.Name].Version : node.Version);
                builder.CloseElement();
                builder.AddMarkupContent(32, "\r\n        ");

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", " col-2 borderfull");
                builder.AddContent(35, node.IPadders);
                builder.CloseElement();
                builder.AddMarkupContent(36, "\r\n        ");

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", " col-2 borderfull");
                builder.AddContent(39, hasOsVersion ? App.Serv.cNodeOSVersion[node.Name].OS : node.OS);
                builder.CloseElement();
                builder.AddMarkupContent(40, "\r\n        ");

                // Each role cell is its own region at a reserved sequence number, so the helper's
                // internal numbering restarts at 0.
                AddCoordinatorCell(builder, 41, node.ClusterCoord, node.Name, CoordType.CLUSTER);
                builder.AddMarkupContent(47, "\r\n        ");
                AddCoordinatorCell(builder, 48, node.AppCoord, node.Name, CoordType.APP);
                if (App.Serv.HasFeature("STO")) {
                    AddCoordinatorCell(builder, 54, node.StorCoord, node.Name, CoordType.STOR);
                }
                else {
                    // Placeholder that keeps the row width when storage coordination is not shown.
                    builder.AddMarkupContent(60, "<div class=\"col-1\"></div>");
                }
                builder.CloseElement();
            }
        }

        /// <summary>
        /// A current coordinator gets a plain checked box. Any other node gets an empty box whose
        /// click requests that role for this node.
        /// </summary>
        private void AddCoordinatorCell(RenderTreeBuilder builder, int sequence, bool isCoordinator, string nodeName, CoordType coordType) {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", " col-1 borderfull");
            if (isCoordinator) {
                builder.AddMarkupContent(2, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
            }
            else {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => updateCoordinator(nodeName, coordType)));
                builder.AddMarkupContent(5, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        protected override void OnInitialized() {
            base.OnInitialized();
            // Runs once before subscribing, so coordinators are requested as soon as the page is
            // created.
            Refreshview();
            App.Serv.RaiseOnTreeUpdate += Refreshview;
        }

        protected override void OnParametersSet() {
            base.OnParametersSet();
            Refreshview();
        }

        /// <summary>
        /// Because this is async void, the try/catch here is the only place its errors surface;
        /// each failure is logged through App.WriteError and the page re-renders either way. A null
        /// reply or a nonzero Status leaves the flags unchanged.
        /// </summary>
        private async void Refreshview() {
            try {
                DxComMessage DxComMess = new DxComMessage();
                DxComMess.Action = "get-coordinators";
                DxComMessage DxComConf = await App.Serv.ExecuteCommandAsync(new DxComCommandContext(DxComMess));
                if (DxComConf != null) {
                    if (DxComConf.Status == 0) {
                        //Reset all coords to false
                        foreach (DxEntity node in App.Serv.cNodes.Values) {
                            node.AppCoord = false;
                            node.ClusterCoord = false;
                            node.StorCoord = false;
                        }
                        //Set coords
                        string CoordType = "";
                        string CoordNode = "";
                        // Expects result elements that contain coord elements with a name
                        // attribute of "cluster", "app" or "stor" and a node attribute naming a
                        // node; other names are ignored. A node name missing from cNodes throws
                        // into the catch, which leaves any later coordinators unset after the
                        // reset.
                        var coordlist = from item in System.Xml.Linq.XDocument.Parse(DxComConf.Params[0])
                            .Descendants("result").Descendants("coord") select item;
                        foreach (var item in coordlist) {
                            var node = item.GetXmlNode();
                            CoordType = node.Attributes["name"].InnerText;
                            CoordNode = node.Attributes["node"].InnerText;
                            switch (CoordType){
                                case "cluster":
                                    App.Serv.cNodes[CoordNode].ClusterCoord = true;
                                    break;
                                case "app":
                                    App.Serv.cNodes[CoordNode].AppCoord = true;
                                    break;
                                case "stor":
                                    App.Serv.cNodes[CoordNode].StorCoord = true;
                                    break;
                            }
                        }   
                    }
                }
                // Re-renders even when the reply was null or carried a failure status.
                StateHasChanged();

            }
            catch (Exception e) {
                App.WriteError(e, "");
                StateHasChanged();
            }
        }

        /// <summary>
        /// Picks the action from the role and adds the node name as the only parameter before
        /// calling App.SimpYesNo. The prompt uses the enum name, for example "Update CLUSTER to
        /// node1?".
        /// </summary>
        private async void updateCoordinator(string node, CoordType cortype) {
            DxComMessage DxComMess = new DxComMessage();
            switch (cortype){
                case CoordType.CLUSTER:
                    DxComMess.Action = "set-coordinator";
                    break;
                case CoordType.STOR:
                    DxComMess.Action = "set-storcoordinator";
                    break;
                case CoordType.APP:
                    DxComMess.Action = "set-appcoordinator";
                    break;
            }
            DxComMess.Params.Add(node);
            App.SimpYesNo("Update " + cortype + " to " + node + "?", "Cluster Maintenance", DxComMess, true, null);
        }

        /// <summary>
        /// Each of these four methods forwards a node name to App.ActionBar with the matching node
        /// action type.
        /// </summary>
        private void DisableNode(string name) {
            App.ActionBar.ActionCall(ActionMenuBuilder.ActionType.NodeDisable, name);
        }

        private void UnfreezeNode(string name) {
            App.ActionBar.ActionCall(ActionMenuBuilder.ActionType.NodeUnfreeze, name);
        }

        private void FreezeNode(string name) {
            App.ActionBar.ActionCall(ActionMenuBuilder.ActionType.NodeFreeze, name);
        }

        private void EnableNode(string name) {
            App.ActionBar.ActionCall(ActionMenuBuilder.ActionType.NodeEnable, name);
        }

        /// <summary>
        /// Unsubscribes Refreshview so tree updates after disposal no longer re-render this
        /// component.
        /// </summary>
        public void Dispose() {
            App.Serv.RaiseOnTreeUpdate -= Refreshview;
        }
    }
}
