using ObtaLio;
using DxWebAdmin.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using static DxWebAdmin.App;

namespace DxWebAdmin.Advanced
{
    /// <summary>
    /// Page at /collectlogs. It lists every node with a checkbox, and the names held in logs are
    /// the nodes sent to the collect-log command. On load, every node in a collectable status
    /// starts selected.
    /// </summary>
    [Route("/collectlogs")]
    public class CollectLogs : ComponentBase, IDisposable
    {
        // contains all node details
        public GridData Contents = new GridData();

        // contains the role details of the selected node
        public GridData SubContents = new GridData();

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// The row whose roles are shown in SubContents. Null means no role sub-table is open.
        /// </summary>
        public GridRow SelectedRow = null;

        public string col4 = "col-4 borderfull";

        public string col3 = "col-3 borderfull";

        public string col2 = "col-2 borderfull";

        // set while a log collection is running
        public bool collectactive = false;

        /// <summary>
        /// Mirrors the header checkbox. It is true when every node in a collectable status has its
        /// name in logs.
        /// </summary>
        public bool clickall = true;

        /// <summary>
        /// Names of the nodes chosen for collection. Every Add is guarded by a Contains check, so a
        /// name appears at most once. Order follows the order of selection.
        /// </summary>
        public List<string> logs = new List<string>();

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Sequence numbers 0 to 9 are fixed literals so Blazor can match elements across
            // renders. Keep them unique and increasing when editing.
            __builder.OpenComponent<DxWebAdmin.Shared.DxDataGrid>(0);
            __builder.AddAttribute(1, "Contents", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ObtaLio.GridData>(Contents));
            __builder.AddAttribute(2, "SelectedRow", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ObtaLio.GridRow>(SelectedRow));
            __builder.AddAttribute(3, "SubContents", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ObtaLio.GridData>(SubContents));
            __builder.CloseComponent();
            __builder.AddMarkupContent(4, "\r\n\r\n");
            __builder.OpenElement(5, "button");
            __builder.AddAttribute(6, "id", "CollectLogs");
            __builder.AddAttribute(7, "class", "text-nowrap");
            __builder.AddAttribute(8, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
# nullable restore
#line 17 "/local/devel/sdk/WebAdmin/DxWebAdmin/Advanced/CollectLogsAll.razor"
                                                           () =>{
                // GetLogs only opens a confirmation dialog; nothing is sent until the user answers
                // Yes.
                GetLogs();
            }

#line default
#line hidden
#nullable disable
            ));
            __builder.AddContent(9, " Get Logs");
            __builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // create list of strings containing long names of selected nodes
            // If a node status is in the list of acceptable status's, add to the logs list.
            foreach (var node in App.Serv.cNodes.Values)
            {
                // The same six statuses appear in UpdateData and AllNodesClicked. Change all three
                // together, or a node could be preselected here yet drawn as not selectable.
                switch (node.Status)
                {
                    case DxStatus.Active:
                    case DxStatus.Frozen:
                    case DxStatus.NoStorage:
                    case DxStatus.Disabled:
                    case DxStatus.Unlicensed:
                    case DxStatus.Available:
                        if (!logs.Contains(node.Name))
                        {
                            logs.Add(node.Name);
                        }
                        break;
                }
            }

            // logs is filled before the first UpdateData so the preselected cells render checked.
            UpdateData();

            // add tree listener
            App.Serv.RaiseOnTreeUpdate += ConnectionChanged;
        }

        // update function
        internal void ConnectionChanged()
        {
            // Rebuilds every row from the current node set. Checked states come back from logs, so
            // selections survive the rebuild.
            UpdateData();
            this.StateHasChanged();
        }

        // dispose function
        public void Dispose()
        {
            // Matches the subscription in OnInitialized. Without it the event keeps a reference to
            // this page, and the page would keep rebuilding after it is closed.
            App.Serv.RaiseOnTreeUpdate -= ConnectionChanged;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // The grid is rebuilt from scratch each time. Selection is held in logs rather than in
            // the cells, so it is not lost.
            UpdateData();
        }

        protected void UpdateData()
        {
            // The rows and headers are rebuilt below. Each cell's checked state is derived from
            // logs again.
            Contents.Headers.Clear();
            Contents.Rows.Clear();

            // this action will hide the subcontents page
            Action resetandrefresh = (() =>
            {
                SubContents.Headers.Clear();
                SubContents.Rows.Clear();
                SelectedRow = null;
                StateHasChanged();
            });


            // title of data page
            Contents.Title = "Collect Logs";

            // headers for node table
            var logheader = new GridHeader();
            var nodeheader = new GridHeader();
            var statusheader = new GridHeader();
            var ipheader = new GridHeader();
            var roleheader = new GridHeader();

            // if all selectable nodes are listed to be collected, the header box is checked.
            if (AllNodesClicked())
            {
                clickall = true;
            }
            else
            {
                clickall = false;
            }

            // The header state is recomputed on every rebuild rather than carried over from the
            // previous one.
            logheader.isChecked = clickall;
            logheader.isCheckbox = true;
            logheader.HeaderText = "Selected";
            logheader.isSortable = false;


            // upon clicking data header, this is collection should be all or nothing (full checked or no checked)
            logheader.onclick = () =>
            {
                // if already checked, clear all nodes and uncheck the header
                if (logheader.isChecked)
                {
                    // Clears every selection at once. Only TRUE cells are flipped, so INVALID
                    // cells stay INVALID.
                    logheader.isChecked = false;
                    logs.Clear();

                    // iterate thru each node and unclick node
                    foreach (var x in Contents.Rows)
                    {
                        if (x.CellValue[0].isChecked == CheckState.TRUE)
                        {
                            x.CellValue[0].isChecked = CheckState.FALSE;
                        }
                    }
                }
                else
                {
                    // check the header
                    logheader.isChecked = true;

                    // iterate thru each node and click node
                    foreach (var x in Contents.Rows)
                    {
                        // Only FALSE cells are turned on, so nodes that cannot be collected are
                        // never added by the header.
                        if (x.CellValue[0].isChecked == CheckState.FALSE)
                        {
                            // add long names to list
                            if (!logs.Contains(x.CellValue[1].text))
                            {
                                // CellValue[1] is the node-name cell, whose text is node.Name. The
                                // names added here therefore match the ones used by the row
                                // checkboxes.
                                logs.Add(x.CellValue[1].text);
                            }
                            x.CellValue[0].isChecked = CheckState.TRUE;
                        }
                    }
                }

                // this will always hide the subcontents page

                SubContents.Headers.Clear();
                // Any header click also closes the role sub-table.
                SubContents.Rows.Clear();
                SelectedRow = null;
                StateHasChanged();
            };
            logheader.icon_class = "col-1 borderfull clickitem";

            // header text of node header
            nodeheader.HeaderText = App.verbNode;
            nodeheader.icon_class = col3;
            nodeheader.isSortable = true;

            statusheader.HeaderText = "Status";
            statusheader.isSortable = true;
            statusheader.icon_class = col2;

            ipheader.HeaderText = "IP Address";
            ipheader.isSortable = true;
            ipheader.icon_class = col3;

            roleheader.isSortable = true;
            roleheader.HeaderText = "Role";
            roleheader.icon_class = col3;

            // iterate through each node and get proper information
            foreach (var node in App.Serv.cNodes.Values)
            {
                // gr is captured by the role click handler, so SelectedRow points at this exact
                // row.
                var gr = new GridRow();
                var logentry = new Entry();
                var nodeentry = new Entry();
                var statusentry = new Entry();
                var ipentry = new Entry();
                var roleentry = new Entry();


                // node entry cells are always select
                logentry.text = "select";
                logentry.icon_class = "col-1 borderfull clickitem";
                logentry.isCheckbox = true;
                logentry.cellType = DataTypes.CHECKBOX;

                // if a node status is in the list acceptable, they are selectable
                switch (node.Status)
                {
                    case DxStatus.Active:
                    case DxStatus.Frozen:
                    case DxStatus.NoStorage:
                    case DxStatus.Disabled:
                    case DxStatus.Unlicensed:
                    case DxStatus.Available:
                        // if longname is not in the logs list, cell is default unchecked. If name is, cell is default checked.
                        if (!logs.Contains(node.Name))
                        {
                            logentry.isChecked = CheckState.FALSE;
                        }
                        else
                        {
                            logentry.isChecked = CheckState.TRUE;
                        }
                        break;
                    default:
                        // INVALID marks a node that cannot be collected. The header toggle skips
                        // it and AllNodesClicked ignores it.
                        logentry.isChecked = CheckState.INVALID;
                        break;
                }

                // if a node is not selectable, clicking the cell only hides the subcontents page
                if (logentry.isChecked == CheckState.INVALID)
                {
                    // A click on a non-selectable checkbox only closes the role sub-table.
                    logentry.onclick = resetandrefresh;
                }
                else
                {
                    // checking a node when it is checked should be unchecked. Unchecking a node thta is already unchecked will check the node.
                    logentry.onclick = () =>
                    {
                        // on click event. if the node is either checked or unchecked, it is flipped
                        if (logentry.isChecked == CheckState.TRUE)
                        {
                            logentry.isChecked = CheckState.FALSE;

                            // if it is also in the collect lists, it will be removed
                            if (logs.Contains(node.Name))
                            {
                                // Removing any one node always unchecks the header.
                                logs.Remove(node.Name);

                                // header box is unchecked
                                logheader.isChecked = false;
                                clickall = false;
                            }
                        }
                        else if (logentry.isChecked == CheckState.FALSE)
                        {
                            logentry.isChecked = CheckState.TRUE;

                            // if it is not already listed, add it.
                            if (!logs.Contains(node.Name))
                            {
                                logs.Add(node.Name);
                            }

                            // if all nodes are checked, check the header box
                            if (AllNodesClicked())
                            {
                                // The header is rechecked only once every collectable node is back
                                // in logs.
                                logheader.isChecked = true;
                                clickall = true;
                            }
                        }
                        StateHasChanged();
                    };
                }



                nodeentry.text = node.Name;
                nodeentry.icon_class = col3;
                nodeentry.onclick = resetandrefresh;

                statusentry.text = node.Status.ToString();
                // The CSS class is derived from the status name, e.g. Active gives "col-2
                // borderfull dx-background-active".
                statusentry.icon_class = col2 + " dx-background-" + node.Status.ToString().ToLower();
                statusentry.onclick = resetandrefresh;

                ipentry.text = node.IPadders;
                ipentry.icon_class = col3;
                ipentry.onclick = resetandrefresh;

                // Stays "follower" when no coordinator flag is set. Otherwise the roles are
                // joined, e.g. AppCoord and StorCoord give "Application Coordinator, Storage
                // Coordinator".
                var role = "follower";
                var roles = new List<string>();
                if (node.ClusterCoord)
                {
                    roles.Add(App.verbCluster + "  Coordinator");
                }
                if (node.AppCoord)
                {
                    roles.Add("Application Coordinator");
                }
                if (node.StorCoord)
                {
                    roles.Add("Storage Coordinator");
                }
                if (roles.Count > 0)
                {
                    role = String.Join(", ", roles.ToArray());
                    // Only nodes holding at least one role get a handler that opens the roles
                    // sub-table. Follower cells get no click action.
                    roleentry.onclick = () =>
                    {
                        SubContents.Headers.Clear();
                        SubContents.Rows.Clear();

                        SelectedRow = gr;
                        SubContents.Title = node.Name + " Roles";

                        // The empty first column pushes the role text to the right side of the
                        // sub-table.
                        SubContents.Headers.Add(new GridHeader { HeaderText = "", icon_class = "col-8", isSortable = true });
                        SubContents.Headers.Add(new GridHeader { HeaderText = "Role", icon_class = col4, isSortable = true });

                        foreach (var c in roles)
                        {
                            var row = new GridRow();

                            row.CellValue.Add(new Entry { text = "", icon_class = "col-8" });
                            row.CellValue.Add(new Entry { text = c, icon_class = col4 });

                            SubContents.Rows.Add(row);
                        }


                        StateHasChanged();
                    };
                }
                roleentry.text = role;
                roleentry.icon_class = col3;

                // Cell order is fixed: index 0 is the checkbox and index 1 is the node name. The
                // header click handler relies on both indexes.
                gr.CellValue.Add(logentry);
                gr.CellValue.Add(nodeentry);
                gr.CellValue.Add(statusentry);
                gr.CellValue.Add(ipentry);
                gr.CellValue.Add(roleentry);

                Contents.Rows.Add(gr);
            }

            // Headers are added in the same order as the cells in each row.
            Contents.Headers.Add(logheader);
            Contents.Headers.Add(nodeheader);
            Contents.Headers.Add(statusheader);
            Contents.Headers.Add(ipheader);
            Contents.Headers.Add(roleheader);

            StateHasChanged();
        }


        // bool function if all nodes are listed as logs. "Empty" nodes are excluded.
        internal bool AllNodesClicked()
        {
            // With no nodes in a collectable status this stays true, so the header shows checked
            // for an empty list.
            var allclicked = true;

            foreach (var node in App.Serv.cNodes.Values)
            {
                switch (node.Status)
                {
                    case DxStatus.Active:
                    case DxStatus.Frozen:
                    case DxStatus.NoStorage:
                    case DxStatus.Disabled:
                    case DxStatus.Unlicensed:
                    case DxStatus.Available:
                        if (!logs.Contains(node.Name))
                        {
                            allclicked = false;
                        }
                        break;
                }

            }
            return allclicked;
        }


        // start collect function
        internal void GetLogs()
        {
            // if no logs listed, notify user
            if (logs.Count == 0)
            {
                // Returns before the dialog when nothing is selected.
                App.ShowAlert("Pick at least one " + App.verbNode + " to continue.");
                return;
            }

            // else begin collect of designated logs

            App.dlgInfo p = new App.dlgInfo();

            var cap = "";
            var msg = "";

            cap = "Collect Logs";
            // Lists the selected names one per line, e.g. "n1\nn2." before the question.
            msg = "You are about to collect logs from the following " + App.verbNode + "s.\n" + string.Join("\n", logs.ToArray()) + ".\nDo you want to continue?";


            p.iconsrc = "/images/icon1.png";
            p.showIcon = true;
            p.Message = msg;
            p.Title = cap;
            p.btns.Add("Yes");
            p.btns.Add("No");
            p.isCentered = false;
            p.maxHeight = 200;


            // s is the text of the button pressed. Only "Yes" starts the collection; "No" does
            // nothing.
            p.completion = async (s) =>
            {
                // if user decides to get logs
                if (s.Equals("Yes"))
                {
                    // mark the collect as running
                    collectactive = true;

                    // this line contains comamadn that will be passed to multiple nodes
                    DxComMessage message = new DxComMessage();
                    // All selected names go in a single parameter, joined by commas, e.g. "n1,n2".
                    message.Action = "collect-log";

                    // parameter join by comma of the selected nodes' names
                    message.Params.Add(string.Join(",", logs.ToArray()));
                    // send command
                    DxComMessage result = await App.Serv.ExecuteCommandAsync(message);

                    // if success, success notification.
                    if (result.Status == 0)
                    {
                        // A status of 0 counts as success; any other value produces a warning
                        // notification.
                        App.AddNotification("Successfully collected all logs", App.verbCluster + " Logs", DxWebAdmin.Shared.NotificationList.Severity.Success);
                    }
                    else
                    {
                        App.AddNotification("Collect log errors", App.verbCluster + " Logs", DxWebAdmin.Shared.NotificationList.Severity.Warning);
                    }

                    // the collect has finished
                    collectactive = false;
                }
            };

            App.ShowModal(p);
        }

    }
}
