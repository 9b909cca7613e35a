/*
 * Renders a page with a row of tabs and one main data grid, and fills that grid from the shared
 * App.Serv collections according to the tab that is clicked. A tab click calls UpdateView.
 * UpdateView sets the static AppTab, clears both grid models and rebuilds headers and rows for the
 * chosen kind of entity. The version tab first fetches XML through UpdateSQLVersions and caches it
 * in two dictionaries. Cells carry click actions that pass the selected entity to App.ActionBar
 * and, for SQL instances, fill the second grid with details. The page subscribes to
 * RaiseOnTreeUpdate in OnInitialized and unsubscribes in Dispose; an update only re-renders and
 * does not rebuild rows.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace DxWebAdmin.Pages
{

    /// <summary>
    /// The page is served at /applications and implements IDisposable, so Blazor calls Dispose when
    /// the page is removed, which detaches the tree-update handler.
    /// </summary>
    [Route("/applications")]
    public class Applications : ComponentBase, IDisposable
    {
        /// <summary>
        /// Supplied by the Blazor dependency injection container when the component is created.
        /// </summary>
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        /// <summary>
        /// Main grid model handed to DxDataGrid. UpdateView changes this same instance in place
        /// rather than replacing it, so the grid keeps working on the reference it was given.
        /// </summary>
        private GridData Contents = new GridData();
        /// <summary>
        /// Detail grid model. Only the click action on an SQL instance row fills it, and it is
        /// cleared on every tab change.
        /// </summary>
        private GridData SubContents = new GridData();
        /// <summary>
        /// CSS class strings for column widths. col2 is used for most columns, col3 for the four
        /// file-share columns and col4 for the service description column.
        /// </summary>
        private string col1 = "borderfull col-1";
        private string col2 = "borderfull col-2";
        private string col3 = "borderfull col-3";
        private string col4 = "borderfull col-4";
        private string col5 = "borderfull col-5";
        private string col6 = "borderfull col-6";
        /// <summary>
        /// Row marked as selected in the grid. The SQL click action sets it to the clicked row, and
        /// each tab change resets it to null.
        /// </summary>
        private ObtaLio.GridRow? SelectedRow;
        /// <summary>
        /// Static, so the current tab is shared by every instance of this page in the process
        /// rather than kept per component. BuildRenderTree reads it to style the active tab.
        /// </summary>
        private static AppType AppTab = AppType.NONE;

        /// <summary>
        /// Filled by UpdateSQLVersions: maps each node name to a map of instance name to version.
        /// Example: node N1 reporting SQL1 at v1 gives _nodexinstance["N1"]["SQL1"] == "v1".
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _nodexinstance = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Every instance name reported on any node, mapped to the version from the first node that
        /// listed it. Its keys decide which rows the version grid shows.
        /// </summary>
        private Dictionary<string, string> _allinstances = new Dictionary<string,string>();

        /// <summary>
        /// Builds the tab strip and the grid directly with RenderTreeBuilder. Each position has a
        /// fixed sequence number, so Blazor's diffing can match elements between renders.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "row");
            // Each tab except Instance Version appears only when its App.Serv collection has at
            // least one entry. The version tab is always shown.
            if (App.Serv.cInstances.Count > 0)
            {
                __builder.OpenElement(2, "div");
                // The tab that matches the static AppTab gets the selected style. Its click
                // handler rebuilds the grid through UpdateView; the same pattern repeats for every
                // tab below.
                __builder.AddAttribute(3, "class", ((AppTab == AppType.SQL) ? "tablabelselected" : "tablabel") + " clickitem col-2");
                __builder.AddAttribute(4, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => UpdateView(AppType.SQL)));
                __builder.AddMarkupContent(5, "\r\n            Instance Detail\r\n        ");
                __builder.CloseElement();
            }
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", ((AppTab == AppType.VRS) ? "tablabelselected" : "tablabel") + " clickitem col-2");
            __builder.AddAttribute(8, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => UpdateView(AppType.VRS)));
            __builder.AddMarkupContent(9, "\r\n        Instance Version\r\n    ");
            __builder.CloseElement();
            if (App.Serv.cAGS.Count > 0)
            {
                __builder.OpenElement(10, "div");
                __builder.AddAttribute(11, "class", ((AppTab == AppType.AGS) ? "tablabelselected" : "tablabel") + " clickitem col-2");
                __builder.AddAttribute(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => UpdateView(AppType.AGS)));
                __builder.AddMarkupContent(13, "\r\n            Availability Groups\r\n        ");
                __builder.CloseElement();
            }
            if (App.Serv.cDocker.Count > 0)
            {
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", ((AppTab == AppType.DCK) ? "tablabelselected" : "tablabel") + " clickitem col-2");
                __builder.AddAttribute(16, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => UpdateView(AppType.DCK)));
                __builder.AddMarkupContent(17, "\r\n            Docker\r\n        ");
                __builder.CloseElement();
            }
            if (App.Serv.cServices.Count > 0)
            {
                __builder.OpenElement(18, "div");
                __builder.AddAttribute(19, "class", ((AppTab == AppType.SRV) ? "tablabelselected" : "tablabel") + " clickitem col-2");
                __builder.AddAttribute(20, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => UpdateView(AppType.SRV)));
                __builder.AddMarkupContent(21, "\r\n            Services\r\n        ");
                __builder.CloseElement();
            }
            if (App.Serv.cFilshares.Count > 0)
            {
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "class", ((AppTab == AppType.FIL) ? "tablabelselected" : "tablabel") + " clickitem col-2");
                __builder.AddAttribute(24, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => UpdateView(AppType.FIL)));
                __builder.AddMarkupContent(25, "\r\n            File Shares\r\n        ");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\r\n    ");
            // The grid receives the same GridData objects on every render. Only their contents
            // change between renders, not the references.
            __builder.OpenComponent<DxWebAdmin.Shared.DxDataGrid>(27);
            __builder.AddAttribute(28, "Contents", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ObtaLio.GridData>(Contents));
            __builder.AddAttribute(29, "SubContents", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ObtaLio.GridData>(SubContents));
            __builder.AddAttribute(30, "SelectedRow", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ObtaLio.GridRow>(SelectedRow));
            __builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Re-renders this page whenever the shared service signals a tree update. Dispose
            // removes the same handler; while it stays attached, the service keeps a reference to
            // this component.
            App.Serv.RaiseOnTreeUpdate += UpdateData;
        }

        protected override void OnParametersSet()
        {
            // Clears the tab highlight each time parameters are set. The grid data already built
            // is left as it is.
            AppTab = AppType.NONE;
            base.OnParametersSet();

            RefreshView();
            UpdateData();
        }
        /// <summary>
        /// Handler for RaiseOnTreeUpdate. It only re-renders with the existing grid data, so rows
        /// built from older collection contents stay until a tab is clicked again.
        /// </summary>
        protected void UpdateData()
        {
            RefreshView();
            StateHasChanged();
        }
        /// <summary>
        /// Only requests a re-render and reads no data.
        /// </summary>
        private void RefreshView()
        {
            this.StateHasChanged();
        }
        /// <summary>
        /// async void because it runs from click handlers, so an awaited failure could not reach
        /// any caller. UpdateSQLVersions therefore catches its own exceptions and reports failure
        /// by returning false.
        /// </summary>
        private async void UpdateView(AppType type)
        {
            // Resets all grid state before building, so headers, rows, width styles, title and
            // selection from the previous tab never mix with the new one.
            AppTab = type;
            Contents.Rows.Clear();
            Contents.Headers.Clear();
            SubContents.Rows.Clear();
            SubContents.Headers.Clear();
            Contents.Row_Style = Contents.Header_Style = "";
            SelectedRow = null;
            Contents.Title = "";      
            switch (AppTab)
            {
                case AppType.SQL:{
                        Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Instance", isSortable = true });
                        Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Status", isSortable = true });
                        Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Vhost", isSortable = true });
                        Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Node", isSortable = true });
                        Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Version", isSortable = true });
                        Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Details", isSortable = false});

                        // Builds one row per SQL instance. The Node column shows the first active
                        // node of the instance's virtual host when that vhost is known, and is
                        // empty otherwise.
                        foreach (var i in App.Serv.cInstances.Values)
                        {
                            string node = "";
                            if (App.Serv.vHosts.ContainsKey(i.VHostName))
                            {
                                var v = App.Serv.vHosts[i.VHostName];
                                try
                                {
                                    // FirstOrDefault yields null when no node is active. Reading
                                    // Name then throws, and the catch leaves node empty.
                                    node = v.vHostNodes.Values.FirstOrDefault(n => n.Status == DxStatus.Active).Name;
                                }
                                catch
                                {
                                    node = "";
                                }
                            }
                            // gr is captured by the click action below, so clicking any cell marks
                            // this exact row as selected.
                            GridRow gr = new GridRow();
                            Entry e1 = new Entry();
                            Entry e2 = new Entry();
                            Entry e3 = new Entry();
                            Entry e4 = new Entry();
                            Entry e5 = new Entry();
                            Entry e6 = new Entry();
                            Entry e7 = new Entry();
                            //Make local for binding
                            var _info = i.Tag as ObtaLio.InstanceInfo;

                            // Shared by every visible cell of this row. A click fills SubContents
                            // with four label/value rows for this instance, marks this row
                            // selected and sends the vhost and the instance to the action bar. The
                            // lambda captures this iteration's i, gr and _info, so each row acts
                            // on its own instance.
                            Action act = new Action(() => {
                                SubContents.Title = i.Name + " Details";

                                SubContents.Headers.Clear();
                                SubContents.Rows.Clear();
                                GridRow gr1 = new GridRow();
                                GridRow grDatapath = new GridRow();
                                GridRow grLogpath = new GridRow();
                                GridRow grActions = new GridRow();
                                // The first column is a blank spacer. The single en0 entry is
                                // added to all four detail rows.
                                SubContents.Headers.Add(new GridHeader {HeaderText="", icon_class="col-4" });
                                SubContents.Headers.Add(new GridHeader { HeaderText = "Item"}); 
                                SubContents.Headers.Add(new GridHeader { HeaderText = "Value"});

                                SelectedRow = gr;
                                Entry en0 = new Entry();
                                en0.icon_class = "col-4";
                                en0.text = "";
                                Entry en = new Entry();
                                Entry en1 = new Entry();
                                Entry en2 = new Entry();
                                Entry en3 = new Entry();
                                Entry en4 = new Entry();
                                Entry en5 = new Entry();
                                Entry en6 = new Entry();
                                Entry en7 = new Entry();
                                en.text = "Description";
                                en2.text = "Port";
                                en4.text = "Data path";
                                en6.text = "Log path";
                                en1.text = i.Description;
                                en3.text = i.Port;
                                en5.text = _info.datapath;
                                en7.text = _info.logpath;
                                gr1.CellValue.Add(en0);
                                gr1.CellValue.Add(en);
                                gr1.CellValue.Add(en1);
                                SubContents.Rows.Add(gr1);
                                grLogpath.CellValue.Add(en0);
                                grLogpath.CellValue.Add(en2);
                                grLogpath.CellValue.Add(en3);
                                SubContents.Rows.Add(grLogpath);
                                grDatapath.CellValue.Add(en0);
                                grDatapath.CellValue.Add(en4);
                                grDatapath.CellValue.Add(en5);
                                SubContents.Rows.Add(grDatapath);
                                grActions.CellValue.Add(en0);
                                grActions.CellValue.Add(en6);
                                grActions.CellValue.Add(en7);
                                SubContents.Rows.Add(grActions);
                                // When the instance's vhost is known, the action bar receives the
                                // vhost followed by the instance; otherwise it receives the
                                // instance alone.
                                if (App.Serv.vHosts.ContainsKey(i.VHostName))
                                {
                                    var v = App.Serv.vHosts[i.VHostName];
                                    try
                                    {
                                        _ = v.vHostNodes.Values.FirstOrDefault(n => n.Status == DxStatus.Active).Name;
                                    }
                                    catch { }
                                    App.ActionBar.SetTree(v.Name, v.Status, v.Type, i.Name, i.Status, i.Type);
                                }
                                else{
                                    App.ActionBar.SetTree(i.Name,i.Status,i.Type);
                                }

                                // Re-renders this page so the updated SubContents and SelectedRow
                                // are passed down to the grid.
                                StateHasChanged();
                            });

                            e1.onclick = act;
                            e1.text = i.Name;
                            e1.icon_class = col2;
                            e2.onclick = act;
                            e2.text = i.Status.ToString();
                            e2.icon_class = col2;
                            e3.onclick = act;
                            e3.text = i.VHostName; 
                            e3.icon_class = col2;
                            e4.icon_class = col2;
                            e4.text = node;
                            e4.onclick = act;
                            e5.icon_class = col2;
                            e5.text = i.Version;
                            e5.onclick = act;
                            // The Details cell shows prebuilt HTML. Each value is HTML-encoded
                            // before concatenation because a MarkupString is rendered as raw
                            // markup.
                            var details = "<div class=\"row\"><div class=\"col-6 borderright borderbottom\">Description</div><div class=\"col-6 borderbottom\">" + System.Net.WebUtility.HtmlEncode(i.Description) + "</div></div>";
                            details += "<div class=\"row\"><div class=\"col-6 borderright borderbottom\"> Port </div ><div class=\"col-6 borderbottom\">" + System.Net.WebUtility.HtmlEncode(i.Port) + "</div></div>";
                            details += "<div class=\"row\"><div class=\"col-6 borderright borderbottom\">Data Path</div><div class=\"col-6 borderbottom\">" + System.Net.WebUtility.HtmlEncode(_info.datapath) + "</div></div>";
                            details += "<div class=\"row\"><div class=\"col-6 borderright\">Log Path</div><div class=\"col-6\">" + System.Net.WebUtility.HtmlEncode(_info.logpath) + "</div></div>";

                            e6.Markup = (MarkupString) details;
                            e6.onclick = act;
                            e6.icon_class = col2;
                            gr.CellValue.Add(e1);
                            gr.CellValue.Add(e2);
                            gr.CellValue.Add(e3);
                            gr.CellValue.Add(e4);
                            gr.CellValue.Add(e5);
                            gr.CellValue.Add(e6);
                            Contents.Rows.Add(gr);

                        }
                    }
                    break;
                case AppType.VRS: {
                        // Fetches fresh version data on every visit to this tab. If the fetch
                        // fails, the method returns before any header is added and without calling
                        // RefreshView, so the already-cleared grid stays empty.
                        if (!await UpdateSQLVersions())
                            return;
                        try
                        {
                            // The first column names the instance; the loop below adds one column
                            // per node known to the service.
                            Contents.Headers.Add(new GridHeader { HeaderText = "Instance", isSortable = true, icon_class = col2 });
                            // More than five nodes switches the grid to a scrolling layout with a
                            // fluid table class.
                            if(App.Serv.cNodes.Count > 5)
                            {
                                Contents.ScrollBar = true;
                                Contents.Table_Class = "container-fluid rows";
                            }
                            foreach (var n in App.Serv.cNodes.Keys)
                            {
                                Contents.Headers.Add(new GridHeader { HeaderText = n, isSortable = true, icon_class = col2 });
                            }
                            // One row per instance name taken from the XML. The label uses the
                            // Name of the matching cInstances entry and falls back to the raw key
                            // when the service does not know that instance.
                            foreach (var i in _allinstances.Keys)
                            {
                                DxEntity ins = null;
                                if (App.Serv.cInstances.ContainsKey(i))
                                {
                                    ins = App.Serv.cInstances[i];
                                }
                                GridRow gr = new GridRow();
                                Entry e1 = new Entry();
                                e1.icon_class = col2;
                                if (ins == null)
                                {
                                    e1.text = i;
                                }
                                else
                                {
                                    e1.text = ins.Name;
                                }
                                gr.CellValue.Add(e1);

                                foreach (var n in App.Serv.cNodes.Keys)
                                {
                                    Entry e = new Entry();
                                    e.icon_class = col2;

                                    e.text = "";
                                    // A cell shows the version that node reported for this
                                    // instance, or stays empty. Cells fill only when the cNodes
                                    // key equals the node name in the XML. Example: nodes N1 and
                                    // N2, with SQL1 only on N1, give the row SQL1 | v1 | (empty).
                                    if (_nodexinstance.ContainsKey(n) && _nodexinstance[n].ContainsKey(i))
                                    {
                                        e.text = _nodexinstance[n][i];
                                    }
                                    gr.CellValue.Add(e);
                                }
                                Contents.Rows.Add(gr);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors while building the grid are written to the console, and any
                            // rows added before the failure remain.
                            System.Console.WriteLine(ex.Message);
                        }
                    }
                    break;
                // Availability groups: the Primary column shows the first active node of the
                // group's vhost, and only when the vhost itself is Active.
                case AppType.AGS:

                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "AG Name", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Status", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Vhost", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Primary", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Port", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Description", isSortable = true });
                    foreach (DxAG i in App.Serv.cAGS.Values)
                    {
                        GridRow gr = new GridRow();
                        Entry e1 = new Entry();
                        Entry e2 = new Entry();
                        Entry e3 = new Entry();
                        Entry e4 = new Entry();
                        Entry e5 = new Entry();
                        Entry e6 = new Entry();

                        // Every cell except Primary sends the group itself to the action bar.
                        Action act = new Action(() => {
                            App.ActionBar.SetTree(i.Name, i.Status, i.Type);
                        });

                        e1.onclick = act;
                        e1.text = i.Name;
                        e1.icon_class = col2;
                        e2.onclick = act;
                        e2.text = i.Status.ToString();
                        e2.icon_class = col2;
                        e3.onclick = act;
                        e3.text = i.VHostName;
                        e3.icon_class = col2;
                        e4.icon_class = col2;
                        // Primary starts empty and without a click action. It gets both only when
                        // an active node is found, and its click then selects that node instead of
                        // the group.
                        e4.onclick = null;
                        e4.text = "";
                        if (App.Serv.vHosts.ContainsKey(i.VHostName))
                        {
                            var v = App.Serv.vHosts[i.VHostName];
                            if (v.Status == DxStatus.Active)
                            {
                                var node = v.vHostNodes.Values.FirstOrDefault(n => n.Status == DxStatus.Active);
                                if (node != null)
                                {
                                    e4.onclick = new Action(() => {
                                        App.ActionBar.SetTree(node.Name, node.Status, node.Type);
                                    });
                                    e4.text = node.Name;
                                }
                            }
                        }
                        // The ilbport value fills the Port column.
                        e5.text = i.ilbport;
                        e5.onclick = act;
                        e5.icon_class = col2;
                        e6.text = i.Description;
                        e6.onclick = act;
                        e6.icon_class = col2;
                        gr.CellValue.Add(e1);
                        gr.CellValue.Add(e2);
                        gr.CellValue.Add(e3);
                        gr.CellValue.Add(e4);
                        gr.CellValue.Add(e5);
                        gr.CellValue.Add(e6);
                        Contents.Rows.Add(gr);

                    }

                    break;
                // Services use the same node lookup as availability groups and give the
                // description the wider col4 class.
                case AppType.SRV:
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Service", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Status", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Vhost", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Node", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col4, HeaderText = "Description", isSortable = true });

                    foreach (DxEntity i in App.Serv.cServices.Values)
                    {
                        GridRow gr = new GridRow();
                        Entry e1 = new Entry();
                        Entry e2 = new Entry();
                        Entry e3 = new Entry();
                        Entry e4 = new Entry();
                        Entry e5 = new Entry();

                        Action act = new Action(() => {
                            App.ActionBar.SetTree(i.Name, i.Status, i.Type);
                        });

                        e1.onclick = act;
                        e1.text = i.Name;
                        e1.icon_class = col2;
                        e2.onclick = act;
                        e2.text = i.Status.ToString();
                        e2.icon_class = col2;
                        e3.onclick = act;
                        e3.text = i.VHostName;
                        e3.icon_class = col2;
                        e4.icon_class = col2;
                        e4.onclick = null;
                        e4.text = "";
                        if (App.Serv.vHosts.ContainsKey(i.VHostName))
                        {
                            var v = App.Serv.vHosts[i.VHostName];
                            if (v.Status == DxStatus.Active)
                            {
                                var node = v.vHostNodes.Values.FirstOrDefault(n => n.Status == DxStatus.Active);
                                if (node != null)
                                {
                                    e4.onclick = new Action(() => {
                                        App.ActionBar.SetTree(node.Name, node.Status, node.Type);
                                    });
                                    e4.text = node.Name;
                                }
                            }
                        }
                        e5.text = i.Description;
                        e5.onclick = act;
                        e5.icon_class = col4;
                        gr.CellValue.Add(e1);
                        gr.CellValue.Add(e2);
                        gr.CellValue.Add(e3);
                        gr.CellValue.Add(e4);
                        gr.CellValue.Add(e5);
                        Contents.Rows.Add(gr);

                    }

                    break;
                // Docker entries add an Image column. The Node column follows the same rule: the
                // vhost must be Active and have an active node.
                case AppType.DCK:
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Docker", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Status", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Vhost", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Node", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Image", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col2, HeaderText = "Description", isSortable = true });

                    foreach (DxDCK i in App.Serv.cDocker.Values)
                    {
                        GridRow gr = new GridRow();
                        Entry e1 = new Entry();
                        Entry e2 = new Entry();
                        Entry e3 = new Entry();
                        Entry e4 = new Entry();
                        Entry e5 = new Entry();
                        Entry e6 = new Entry();

                        Action act = new Action(() => {
                            App.ActionBar.SetTree(i.Name, i.Status, i.Type);
                        });

                        e1.onclick = act;
                        e1.text = i.Name;
                        e1.icon_class = col2;
                        e2.onclick = act;
                        e2.text = i.Status.ToString();
                        e2.icon_class = col2;
                        e3.onclick = act;
                        e3.text = i.VHostName;
                        e3.icon_class = col2;
                        e4.icon_class = col2;
                        e4.onclick = null;
                        e4.text = "";
                        if (App.Serv.vHosts.ContainsKey(i.VHostName))
                        {
                            var v = App.Serv.vHosts[i.VHostName];
                            if (v.Status == DxStatus.Active)
                            {
                                var node = v.vHostNodes.Values.FirstOrDefault(n => n.Status == DxStatus.Active);
                                if (node != null)
                                {
                                    e4.onclick = new Action(() => { App.ActionBar.SetTree(node.Name, node.Status, node.Type); });
                                    e4.text = node.Name;
                                }
                            }
                        }
                        e5.text = i.DockerImage;
                        e5.onclick = act;
                        e5.icon_class = col2;
                        e6.text = i.Description;
                        e6.onclick = act;
                        e6.icon_class = col2;
                        gr.CellValue.Add(e1);
                        gr.CellValue.Add(e2);
                        gr.CellValue.Add(e3);
                        gr.CellValue.Add(e4);
                        gr.CellValue.Add(e5);
                        gr.CellValue.Add(e6);
                        Contents.Rows.Add(gr);

                    }

                    break;
                // File shares have no node column, so each of the four columns uses col3.
                case AppType.FIL:
                    Contents.Headers.Add(new GridHeader { icon_class = col3, HeaderText = "Share Name", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col3, HeaderText = "Path", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col3, HeaderText = "Vhost", isSortable = true });
                    Contents.Headers.Add(new GridHeader { icon_class = col3, HeaderText = "Description", isSortable = true });

                    foreach (DxFileShare i in App.Serv.cFilshares.Values)
                    {
                        GridRow gr = new GridRow();
                        Entry e1 = new Entry();
                        Entry e2 = new Entry();
                        Entry e3 = new Entry();
                        Entry e5 = new Entry();

                        Action act = new Action(() => {
                            App.ActionBar.SetTree(i.Name, i.Status, i.Type);
                        });

                        e1.onclick = act;
                        e1.text = i.Name;
                        e1.icon_class = col3;
                        e2.onclick = act;
                        e2.text = i.Path;
                        e2.icon_class = col3;
                        e3.onclick = act;
                        e3.text = i.VHostName;
                        e3.icon_class = col3;
                        e5.text = i.Description;
                        e5.onclick = act;
                        e5.icon_class = col3;
                        gr.CellValue.Add(e1);
                        gr.CellValue.Add(e2);
                        gr.CellValue.Add(e3);
                        gr.CellValue.Add(e5);
                        Contents.Rows.Add(gr);

                    }

                    break;
            }

            //Adjust widths in case we are not using all 12 columns
            if (6 < Contents.Headers.Count() && Contents.Headers.Count() < 13)
            {
                // Equal widths apply only when there are 7 to 12 headers. Among the tabs above,
                // only the version tab can reach that count, with 6 to 11 nodes. The formula 12.0
                // / n / 12.0 * 100 reduces to 100 / n. Example: 8 headers give 12.5, so the header
                // and row style become width:12.5%.
                double width = 12.0 / (double) Contents.Headers.Count() / 12.0 * 100.0;
                Contents.Row_Style = Contents.Header_Style = "width:" + width.ToString() + "%";
            }
            // Final re-render for every tab. The failed version fetch does not reach this line
            // because it returns earlier.
            RefreshView();
        }
        /// <summary>
        /// Asks the cluster for its SQL instances and rebuilds both version dictionaries from the
        /// XML in the first response parameter. The XML is read as node elements under the root,
        /// each with a name attribute and instance children that carry name and version attributes.
        /// Returns true only when the whole parse completes.
        /// </summary>
        private async Task<bool> UpdateSQLVersions() 
        {
            bool ret = false;
            try {
                DxComMessage m= new DxComMessage();
                m.Action = "cluster-get-sql-instances";
                string xdata = (await App.Serv.ExecuteCommandAsync(m)).Params[0];
                // Both caches are cleared only after the command returns, so a failed command
                // keeps the previous data. A parse failure after this point leaves them partly
                // filled.
                _nodexinstance.Clear();
                _allinstances.Clear();
                string node = string.Empty;
                string name = string.Empty;
                string version = string.Empty;
                System.Xml.XmlDocument d = new System.Xml.XmlDocument();
                d.LoadXml(xdata);
                // GetElementsByTagName matches node elements at any depth, while
                // SelectNodes("instance") takes only direct children of each node.
                foreach (System.Xml.XmlNode n in d.DocumentElement.GetElementsByTagName("node"))
                {
                    // A missing name or version attribute makes the indexer return null and
                    // InnerText throw. That lands in the catch, and the method returns false.
                    node = n.Attributes["name"].InnerText;
                    Dictionary<string, string> inst = new Dictionary<string, string>();
                    foreach (XmlNode i in n.SelectNodes("instance"))
                    {
                        name = i.Attributes["name"].InnerText;
                        version = i.Attributes["version"].InnerText;
                        // On duplicates the first version wins: _allinstances keeps the first node
                        // that listed the name, and inst keeps the first listing within this node.
                        // Example: SQL1 at v1 on N1 and at v2 on N2 gives _allinstances["SQL1"] =
                        // "v1", while the per-node cells show v1 and v2.
                        if (!_allinstances.ContainsKey(name))
                        {
                            _allinstances.Add(name, version);
                        }
                        if (!inst.ContainsKey(name)) { 
                            inst.Add(name, version); 
                        }
                    }
                    // A repeated node name keeps the dictionary from its first occurrence, and
                    // instances listed under later occurrences are dropped.
                    if (!_nodexinstance.ContainsKey(node))
                    {
                        _nodexinstance.Add(node, inst);
                    }
                }
                ret = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return ret;
        }
        /// <summary>
        /// Removes the handler added in OnInitialized, so the service stops calling UpdateData on a
        /// page that is gone.
        /// </summary>
        public void Dispose()
        {
            App.Serv.RaiseOnTreeUpdate -= UpdateData;
        }
    }
}
