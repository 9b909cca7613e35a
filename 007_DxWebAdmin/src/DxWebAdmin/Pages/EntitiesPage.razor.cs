/*
 * Renders a grid of cluster entities picked by the EntityType route value, or the results of a
 * text search when that value is "Search". UpdateData clears the shared Contents, SubContents,
 * dataModel and selection, then fills the grid in one of two ways. The vHost and Search cases
 * write rows straight into Contents; the other cases fill dataModel, which ShowDataModel turns
 * into a five-column grid. The Nodes case starts LoadCoords, which asks the server for coordinator
 * roles, marks the node entities, then fills and re-renders the grid itself once the reply
 * arrives. UpdateData runs on each parameter change and on each tree update event from App.Serv
 * (subscribed in OnInitialized, removed in Dispose). The coordinator setters hand a prepared
 * request to a yes/no prompt, and SearchDoubleClick turns selectedEntity into a details route.
 */
using ObtaLio;
using DxWebAdmin.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace DxWebAdmin.Pages
{
    /// <summary>
    /// Two route templates: the second also binds SearchString, which is read only by the "Search"
    /// case and LoadSearch. For example, /entitiespage/Search/web binds EntityType "Search" and
    /// SearchString "web", while /entitiespage/Nodes binds only EntityType.
    /// </summary>
    [Route("/entitiespage/{EntityType}")]
    [Route("/entitiespage/{EntityType}/{SearchString}")]
    public class EntitiesPage : ComponentBase, IDisposable
    {
        /// <summary>
        /// Filled by the framework. Used to leave the page when UpdateData throws, and to open a
        /// details page from SearchDoubleClick.
        /// </summary>
        [Inject]
        private NavigationManager? NavigationManager { get; set; }

        //One main or base data table
        private GridData Contents = new GridData();

        //Additional slave grids
        private GridData SubContents = new GridData();
        /// <summary>
        /// Passed to the grid as its selected row. UpdateData resets it to null before every
        /// rebuild, so a selection never survives a refresh.
        /// </summary>
        private GridRow SelectedRow;
        /// <summary>
        /// SearchDoubleClick reads its Type, Name and VHost, so it must hold an entity before that
        /// method runs.
        /// </summary>
        public dataElement selectedEntity;

        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string EntityType { get; set; } = "";

        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string SearchString { get; set; } = "";

        public string title = "";
        /// <summary>
        /// Last search output. The Search case replaces this list with the one SearchFilter returns
        /// on every rebuild.
        /// </summary>
        public List<FindResult> results = new List<FindResult>();
        public string Action = "";
        public string NodeName = "";
        public bool editable = true;
        public bool sortable = true;
        public bool filterable = true;
        public bool showPager = true;

        /// <summary>
        /// Flat records for the generic grid, filled by most EntityType cases and by LoadCoords,
        /// then rendered by ShowDataModel. UpdateData clears it at the start of each rebuild.
        /// </summary>
        public List<dataElement> dataModel = new List<dataElement>();


        /// <summary>
        /// One record per grid row. Fields are shared across entity types with different meanings:
        /// IPAddress holds a port for instances, services and the like, the joined rule list for
        /// filters, the tunnel address for tunnels and the ID for disks. Label holds a filter's
        /// default action. Cluster, App and Stor hold a node's coordinator roles, which DetailsOf
        /// turns into text.
        /// </summary>
        public class dataElement
        {
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string Name = "";

            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string Label = "";

            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string Status = "";

            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string IPAddress = "";

            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string ActiveNode = "";

            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string TypeName = "";

            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string VHost = "";

            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public DxType Type = DxType.Invalid;

            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public bool Cluster = false;

            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public bool App = false;
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public bool Stor = false;
        }

        //The grid showing the master and slave contents
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers 0–3 are constants so the renderer can match attributes between
            // renders. The grid gets references to the same GridData objects that UpdateData
            // clears and refills in place.
            builder.OpenComponent<DxDataGrid>(0);
            builder.AddAttribute(1, "Contents", Contents);
            builder.AddAttribute(2, "SelectedRow", SelectedRow);
            builder.AddAttribute(3, "SubContents", SubContents);
            builder.CloseComponent();
        }

        //Page load event for the events
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Each tree update raised by App.Serv rebuilds this grid. The matching removal in
            // Dispose stops rebuilds once the page is gone.
            App.Serv.RaiseOnTreeUpdate += UpdateData;
        }



        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // Runs on first load and again when navigation reaches this page with new route
            // values, so switching entity type or search text rebuilds the grid.
            UpdateData();
        }
        //Force a UI update
        protected void UpdateData()
        {
            //Check the type of data and compare it accordingly
            try
            {

                //Needed for the first small column of DataGrid (needs to be in code)
                string icon_sml = "col-2 borderfull";

                //Needed for the last larger columns
                string icon = "col-3 borderfull";

                //Start with the master content
                Contents.Rows.Clear();
                // Everything is emptied first so rows, headers or a selection from the previous
                // entity type never mix with the new ones.
                SubContents.Rows.Clear();
                Contents.Headers.Clear();
                SubContents.Headers.Clear();
                dataModel.Clear();
                SelectedRow = null;


                // An unmatched EntityType leaves all grids empty. The vHost and Search cases leave
                // dataModel empty, so the ShowDataModel call after the switch returns without
                // touching the rows they built.
                switch (EntityType)
                {
                    case "vHost":
                        foreach (DxVhost vh in App.Serv.vHosts.Values)
                        {
                            // The lambda captures vh. C# gives each foreach iteration its own
                            // variable, so each row's click selects its own host in the action
                            // bar.
                            Action action = () =>
                            {
                             
                                App.ActionBar.SetTree(vh.Name, vh.Status, vh.Type);
                            };

                            GridRow contentRow = new GridRow();

                            // Name of the first member, in vHostNodes.Values order, whose status
                            // is Active or Frozen, or "" when none is. For example, members A
                            // (Offline) and B (Frozen) give "B". The Any check keeps
                            // FirstOrDefault from returning null before .Name is read.
                            string clusterStatus = vh.vHostNodes.Values.Any(x => x.Status == DxStatus.Active || x.Status == DxStatus.Frozen) ? vh.vHostNodes.Values.Where(x => x.Status == DxStatus.Active || x.Status == DxStatus.Frozen).FirstOrDefault().Name : "";

                            // Five cells per host: name, the App.verbVHost label, status, active
                            // member, and the name again. The first two use the wider column class
                            // and the last three the narrow one. Every cell shares the same click
                            // action.
                            Entry E1 = new Entry();
                            Entry E2 = new Entry();
                            Entry E3 = new Entry();
                            Entry E4 = new Entry();
                            Entry E5 = new Entry();
                            E1.text = vh.Name;
                            E1.onclick = action;
                            E1.icon_class = icon;
                            E2.text = App.verbVHost;
                            E2.onclick = action;
                            E2.icon_class = icon;
                            E3.text = vh.Status.ToString();
                            E3.onclick = action;
                            E3.icon_class = icon_sml;
                            E4.text = clusterStatus;
                            E4.onclick = action;
                            E4.icon_class = icon_sml;
                            E5.text = vh.Name;
                            E5.onclick = action;
                            E5.icon_class = icon_sml;
                            contentRow.CellValue.Add(E1);
                            contentRow.CellValue.Add(E2);
                            contentRow.CellValue.Add(E3);
                            contentRow.CellValue.Add(E4);
                            contentRow.CellValue.Add(E5);
                            Contents.Rows.Add(contentRow);
                        }
                        break;

                    case "Nodes":
                        // LoadCoords is async void and is not awaited, so control comes back here
                        // at its first await. ShowDataModel below then sees an empty dataModel,
                        // and the node rows appear only when LoadCoords finishes and renders them
                        // itself.
                        LoadCoords();
                        break;

                    case "Instances":
                        foreach (var i in App.Serv.cInstances.Values)
                        {
                            // The port is stored in IPAddress and appears under the Address
                            // header. The AGS, Services, Dockers and FileShare cases below use the
                            // same mapping.
                            dataModel.Add(new dataElement { Name = i.Name, Status = i.Status.ToString(), IPAddress = i.Port, Type = DxType.vInstances, VHost = i.VHostName });
                        }
                        break;

                    case "AGS":
                        foreach (var ag in App.Serv.cAGS.Values)
                        {
                            dataModel.Add(new dataElement { Name = ag.Name, Status = ag.Status.ToString(), IPAddress = ag.Port, Type = DxType.vAgs, VHost = ag.VHostName });
                        }
                        break;

                    case "Services":
                        foreach (DxEntity s in App.Serv.cServices.Values)
                        {
                            dataModel.Add(new dataElement { Name = s.Name, Status = s.Status.ToString(), IPAddress = s.Port, Type = DxType.vService, VHost = s.VHostName});
                        }
                        break;

                    case "Filters":
                        foreach (DxSourceFilter sf in App.Serv.cAddressFilters.Values)
                        {

                            // Each rule becomes "address[action]" and the rules are joined with
                            // commas. For example, two rules A/x and B/y give "A[x],B[y]". The
                            // filter's default action goes into Label, so it shows first in the
                            // Details column.
                            List<string> list = new System.Collections.Generic.List<string>();
                            foreach (AddressFilterRule afr in sf.Filter.Rules)
                            {
                                list.Add(afr.AddressString + "[" + afr.ActionString + "]");
                            }
                            string str = string.Join(",", list);
                            string defaultAction = sf.Filter.DefaultAction.ToString();
                            dataModel.Add(new dataElement { Name = sf.Name, IPAddress = str, Type = DxType.cAddressFilter, Label = defaultAction });
                        }
                        break;

                    case "Dockers":
                        foreach (DxEntity d in App.Serv.cDocker.Values)
                        {
                            dataModel.Add(new dataElement { Name = d.Name, Status = d.Status.ToString(), IPAddress = d.Port, Type = DxType.vDocker, VHost = d.VHostName });
                        }
                        break;

                    case "FileShare":
                        foreach (DxEntity f in App.Serv.cFilshares.Values)
                        {
                            dataModel.Add(new dataElement { Name = f.Name, Status = f.Status.ToString(), IPAddress = f.Port, Type = DxType.vFileShare, VHost = f.VHostName });
                        }
                        break;


                    case "Tunnels":
                        foreach (DxEntity t in App.Serv.cTunnels.Values)
                        {
                            // Tunnels put IPadders rather than a port into the Address column.
                            dataModel.Add(new dataElement { Name = t.Name, Status = t.Status.ToString(), IPAddress = t.IPadders, Type = DxType.cTunnel, VHost = t.VHostName });

                        }
                        break;
                    case "Disks":
                        foreach (DxEntity d in App.Serv.cDiskgroups.Values)
                        {
                            // Disk groups show their ID in the Address column.
                            dataModel.Add(new dataElement { Name = d.Name, Status = d.Status.ToString(), IPAddress = d.ID, Type = DxType.cDiskgroup, VHost = d.VHostName });

                        }
                        break;

                    case "Search":
                        try
                        {
                            // A missing search value becomes "", so SearchFilter gets a non-null
                            // string.
                            if (string.IsNullOrEmpty(SearchString))
                            {
                                SearchString = "";
                            }
                            results.Clear();
                            // The second argument is the negation of App.isCaseSen, so a true
                            // setting passes false. The Clear above empties the old list object
                            // before this assignment replaces it.
                            results = App.Serv.SearchFilter(SearchString, !App.isCaseSen);
                            // The title stays "No Results" when nothing matches. Headers and rows
                            // are added only when there is at least one result.
                            Contents.Title = "No Results";
                            if (results.Count > 0)
                            {
                                Action action = null;
                                Contents.Title = "Search Results";
                                Contents.Headers.Add(new GridHeader() { HeaderText = "Name", isSortable = true, icon_class = icon});
                                Contents.Headers.Add(new GridHeader() { HeaderText = "Type", isSortable = true, icon_class = icon});
                                Contents.Headers.Add(new GridHeader() { HeaderText = "Status", isSortable = true, icon_class = icon_sml});
                                Contents.Headers.Add(new GridHeader() { HeaderText = "Details", isSortable = true, icon_class = icon_sml});
                                Contents.Headers.Add(new GridHeader() { HeaderText = App.verbVHost, isSortable = true, icon_class = icon_sml});
                                foreach (FindResult spot in results)
                                {

                                    GridRow contentRow = new GridRow();

                                    Entry Name = new Entry();
                                    Entry Type = new Entry();
                                    Entry Status = new Entry();
                                    Entry Details = new Entry();
                                    Entry ClusterName = new Entry();

                                    // The host label is the default type text, kept when the
                                    // result has no node or its node type has no case below.
                                    string stype = App.verbVHost;
                                    string name = spot.name;
                                    string status = "";
                                    // Only results with a node carry a status. Results without one
                                    // are shown as hosts, with empty status and details.
                                    if (spot.node != null) { status = spot.node.Status.ToString(); }
                                    string details = "";

                                    if (spot.node != null)
                                    {
                                        switch (spot.node.Type)
                                        {
                                            // For disk groups the details are the volume list
                                            // joined by commas. Status is blanked here and for
                                            // tunnels, volumes, file shares, clients and client
                                            // groups.
                                            case DxType.cDiskgroup:
                                            case DxType.vDiskgroup:
                                                stype = "Disk";
                                                status = "";
                                                details = String.Join(",", spot.node.Volumes);
                                                break;

                                            case DxType.cTunnel:
                                                stype = "Tunnel";
                                                status = "";
                                                details = spot.node.Description;
                                                break;

                                            case DxType.cVolumes:
                                                if (App.Serv.cVolumes.ContainsKey(spot.name))
                                                {
                                                    var sVolume = String.Join(',', App.Serv.cVolumes[spot.name].Mounts);
                                                }
                                                stype = "Volume";
                                                status = "";
                                                details = spot.node.Description;
                                                break;

                                            case DxType.vAgs:
                                                stype = "Availability Group";
                                                details = spot.node.Description;
                                                break;

                                            case DxType.vDocker:
                                                stype = "Docker Instance";
                                                details = spot.node.Description;
                                                break;

                                            case DxType.vFileShare:
                                                stype = "FileShare";
                                                status = "";
                                                details = spot.node.Description;
                                                break;

                                            case DxType.vInstances:
                                                stype = "SQL Instance";
                                                details = spot.node.Description;
                                                break;

                                            case DxType.vNodes:
                                                stype = "Member";
                                                details = spot.node.Description;
                                                break;

                                            case DxType.cNodes:
                                                stype = App.verbNode;
                                                details = spot.node.Description;
                                                break;

                                            case DxType.vService:
                                                stype = "Service";
                                                details = spot.node.Description;
                                                break;

                                            case DxType.vHost:
                                                stype = App.verbVHost;
                                                details = spot.node.Description;
                                                break;

                                            case DxType.cAddressFilter:
                                                stype = "Source Filter";
                                                details = spot.node.Description;
                                                break;

                                            case DxType.cClient:
                                                stype = "Client";
                                                details = spot.node.Description;
                                                status = "";
                                                break;

                                            case DxType.cClientGroup:
                                                stype = "Client Group";
                                                status = "";
                                                details = spot.node.Description;
                                                break;

                                        }
                                        // The default click selects the entity alone. When
                                        // spot.Vhost names a known host, the action is replaced by
                                        // one that also passes that host's name, status and type.
                                        // Both lambdas read the statuses when clicked, not when
                                        // the row is built.
                                        action = () =>
                                        {
                                            App.ActionBar.SetTree(spot.name, spot.node.Status, spot.node.Type);
                                        };

                                        if (App.Serv.vHosts.ContainsKey(spot.Vhost))
                                        {
                                            DxVhost tvh = App.Serv.vHosts[spot.Vhost];
                                            action = () =>
                                            {
                                              
                                                App.ActionBar.SetTree(spot.name, spot.node.Status, spot.node.Type, tvh.Name, tvh.Status, tvh.Type);
                                            };
                                        }

                                    }
                                    else
                                    {
                                        // A result without a node selects its host in the action
                                        // bar, but only when spot.Vhost is a key of vHosts.
                                        if (App.Serv.vHosts.ContainsKey(spot.Vhost))
                                        {
                                            DxVhost tvh = App.Serv.vHosts[spot.Vhost];
                                            action = () =>
                                            {
                                              
                                                App.ActionBar.SetTree(tvh.Name, tvh.Status, tvh.Type);
                                            };
                                        }
                                    }



                                    Name.text = name;
                                    Name.onclick = action;
                                    Name.icon_class = icon;

                                    Type.text = stype;
                                    Type.onclick = action;
                                    Type.icon_class = icon;

                                    Status.text = status;
                                    Status.onclick = action;
                                    Status.icon_class = icon_sml;

                                    Details.text = details;
                                    Details.onclick = action;
                                    Details.icon_class = icon_sml;

                                    // The last column shows the raw spot.Vhost text, even when no
                                    // host with that name exists.
                                    ClusterName.text = spot.Vhost;
                                    ClusterName.onclick = action;
                                    ClusterName.icon_class = icon_sml;

                                    contentRow.CellValue.Add(Name);
                                    contentRow.CellValue.Add(Type);
                                    contentRow.CellValue.Add(Status);
                                    contentRow.CellValue.Add(Details);
                                    contentRow.CellValue.Add(ClusterName);

                                    Contents.Rows.Add(contentRow);
                                }
                            }
                                
                            
                        }
                        catch (System.Exception e)
                        {
                                // Search errors are only written to the console. The outer catch
                                // is not reached, and any rows added before the throw stay in the
                                // grid.
                                Console.WriteLine(e.Message);
                        }
                        break;
                }
                // Replaces Contents only when dataModel has entries. See ShowDataModel.
                ShowDataModel();
                
            
           }
            catch
            {
                // Any other exception during the rebuild sends the browser to the app's base path.
                // StateHasChanged below still runs.
                NavigationManager.NavigateTo("", false, false);
            }
            // Requests a re-render, because UpdateData also runs from the tree update event, which
            // the framework does not follow with a render on its own.
            StateHasChanged();
        }

        /// <summary>
        /// Fetches coordinator roles, clears the three role flags on every node, and sets them from
        /// the reply. It then rebuilds dataModel from all nodes. When the reply is null or its
        /// status is not None, the flags keep their earlier values and the node list is still
        /// shown.
        /// </summary>
        internal async void LoadCoords()
        {
            try
            {
                DxComMessage request = new DxComMessage();
                request.Action = "get-coordinators";
                // Awaiting returns control to UpdateData, which finishes its own rebuild before
                // this reply arrives.
                DxComMessage r = await App.Serv.ExecuteCommandAsync(new DxComCommandContext(request));
                if (r != null)
                {
                    if(r.Status == DxComErr.None)
                    {
                        // Flags are cleared before parsing so a node that lost a role does not
                        // keep it. A role missing from the reply leaves no node marked with it.
                        foreach (DxEntity nd in App.Serv.cNodes.Values)
                        {
                            nd.AppCoord = false;
                            nd.ClusterCoord = false;
                            nd.StorCoord = false;
                        }
                        string t = "";
                        string n = "";
                        // The first reply parameter is parsed as XML. Each coord under a result
                        // element names a role and a node. For example, <result><coord name="app"
                        // node="n2"/></result> sets AppCoord on n2. Role names other than cluster,
                        // app and stor are ignored. A missing name or node attribute makes
                        // InnerText throw, which lands in the catch below and leaves the grid
                        // unfilled.
                        foreach (System.Xml.Linq.XElement items in System.Xml.Linq.XDocument.Parse(r.Params[0])
                            .Descendants("result").Descendants("coord").Select(item => item))
                        {
                            XmlNode s = items.GetXmlNode();
                            t = s.Attributes["name"].InnerText;
                            n = s.Attributes["node"].InnerText;
                            switch (t)
                            {
                                case "cluster":
                                    App.Serv.cNodes[n].ClusterCoord = true;
                                    break;
                                case "app":
                                    App.Serv.cNodes[n].AppCoord = true;
                                    break;
                                case "stor":
                                    App.Serv.cNodes[n].StorCoord = true;
                                    break;

                            }
                        }
                    }
                }

                // Rebuilt after the await from every entry in cNodes. The coordinator flags are
                // copied into Cluster, Stor and App, which DetailsOf turns into the Details text.
                dataModel.Clear();
                foreach (DxEntity node in App.Serv.cNodes.Values)
                {
                    dataModel.Add(new dataElement() 
                    { 
                        Name = node.Name, 
                        Status = node.Status.ToString(), 
                        Cluster = node.ClusterCoord, 
                        Stor = node.StorCoord, 
                        App = node.AppCoord, 
                        Type = DxType.cNodes 
                    });
                }
                ShowDataModel();
                // This runs after an await, outside UpdateData's render request, so the page must
                // ask for its own re-render.
                StateHasChanged();
            }
            catch (Exception e)
            {
                // The error goes to App.WriteError, and the re-render shows whatever Contents held
                // at that point.
                App.WriteError(e, "LoadCoords");
                StateHasChanged();
            }

        }

        // The entities gathered in dataModel, as rows of the grid this page renders.
        void ShowDataModel()
        {
            // An empty model returns without touching Contents, which keeps the rows the vHost and
            // Search cases built directly.
            if (dataModel.Count == 0)
                return;
            Contents.Rows.Clear();
            Contents.Headers.Clear();
            // Header order matches the cell order below: name, status, address, host, details. All
            // five columns use the same width class.
            foreach (var h in new[] { "Name", "Status", "Address", App.verbVHost, "Details" })
                Contents.Headers.Add(new GridHeader { HeaderText = h, isSortable = true, icon_class = "col-3 borderfull" });
            foreach (var d in dataModel)
            {
                var row = new GridRow();
                foreach (var text in new[] { d.Name, d.Status, d.IPAddress, d.VHost, DetailsOf(d) })
                    row.CellValue.Add(new Entry { text = text, icon_class = "col-3 borderfull" });
                Contents.Rows.Add(row);
            }
        }

        private static string DetailsOf(dataElement d)
        {
            // Non-empty parts are joined by commas, Label first. For example, a node with Cluster
            // and Stor set gives "<verbCluster> Coordinator,Stor Coordinator". A filter whose
            // default action is X and which has no flags gives "X".
            var parts = new[] { d.Label, d.Cluster ? App.verbCluster + " Coordinator" : "", d.App ? "App Coordinator" : "", d.Stor ? "Stor Coordinator" : "" };
            return string.Join(",", parts.Where(p => !string.IsNullOrEmpty(p)));
        }

        /// <summary>
        /// Nothing is sent here. A set-coordinator request with the node name as its only parameter
        /// goes to App.SimpYesNo, together with the question and the title.
        /// </summary>
        internal void SetCoord(string node)
        {
            DxComMessage request = new DxComMessage();
            request.Action = "set-coordinator";
            request.Params.Add(node);
            App.SimpYesNo($"Are you sure you want to change the {App.verbCluster} Cooridnator?", $"{App.verbCluster} Cooridnator", request); 
        }
        /// <summary>
        /// Same as SetCoord, but for the app coordinator role with the set-appcoordinator action.
        /// </summary>
        internal void SetApp(string node)
        {
            DxComMessage request = new DxComMessage();
            request.Action = "set-appcoordinator";
            request.Params.Add(node);
            App.SimpYesNo($"Are you sure you want to change the App Cooridnator?", $"App Cooridnator", request);
        }
        /// <summary>
        /// Same as SetCoord, but for the storage coordinator role with the set-storcoordinator
        /// action.
        /// </summary>
        internal void SetStor(string node)
        {
            DxComMessage request = new DxComMessage();
            request.Action = "set-storcoordinator";
            request.Params.Add(node);
            App.SimpYesNo($"Are you sure you want to change the Stor Cooridnator?", $"Stor Cooridnator", request);
        }


        /// <summary>
        /// Builds a four-column table (name, server, type label, host name) with one row per search
        /// result. When nothing matches, it adds a single "No Results" row with null in the other
        /// three columns.
        /// </summary>
        public void LoadSearch()
        {
            DataTable results = new DataTable();
            results.Columns.AddRange(new DataColumn[] {
                    new DataColumn("Name"), new DataColumn("Server"), new DataColumn("Entity"), new DataColumn("Virtual Host")
                });

            // Passes true as the second argument, whereas the Search case in UpdateData passes the
            // negation of App.isCaseSen.
            List<FindResult> foundSpots = App.Serv.SearchFilter(SearchString, true);
            
            if (foundSpots.Count > 0)
            {
                
                foreach (FindResult spot in foundSpots)
                {

                    string name = spot.name;
                    string ctype = ""; string Server = spot.server.Server;
                    // The labels here differ from UpdateData's for three types: cNodes is "Cluster
                    // Node", vNodes is "vHost Node" and vHost is "Virtual Host". An unlisted type
                    // leaves ctype empty.
                    switch (spot.node.Type)
                    {
                        case DxType.cDiskgroup:
                        case DxType.vDiskgroup:
                            ctype = "Disk";
                            break;

                        case DxType.cTunnel:
                            ctype = "Tunnel";
                            break;

                        case DxType.cVolumes:
                            ctype = "Volume";
                            break;

                        case DxType.vAgs:
                            ctype = "Availability Group";
                            break;

                        case DxType.vDocker:
                            ctype = "Docker Instance";
                            break;

                        case DxType.vFileShare:
                            ctype = "FileShare";
                            break;

                        case DxType.vInstances:
                            ctype = "SQL Instance";
                            break;

                        case DxType.cNodes:
                            ctype = "Cluster Node";
                            break;

                        case DxType.vNodes:
                            ctype = "vHost Node";
                            break;

                        case DxType.vService:
                            ctype = "Service";
                            break;

                        case DxType.vHost:
                            ctype = "Virtual Host";
                            break;

                        case DxType.cAddressFilter:
                            ctype = "Source Filter";
                            break;

                        case DxType.cClient:
                            ctype = "Client";
                            break;

                        case DxType.cClientGroup:
                            ctype = "Client Group";
                            break;
                    }
                    string clusterName = spot.Vhost;


                    results.Rows.Add(name, Server, ctype, clusterName);
                }
            }
            else
            {
                results.Rows.Add("No Results", null, null, null);
            }
        }

        /// <summary>
        /// Maps the selected entity's type to a relative route, with the name appended as is. For
        /// example, instance "i1" under host "h1" goes to instancedetails/h1/i1. Client and client
        /// group types go to fixed manager routes. An unlisted type leaves addPath empty, which
        /// navigates to the base path.
        /// </summary>
        internal void SearchDoubleClick()
        {
            string addPath = "";
            switch (selectedEntity.Type) 
            {
                case DxType.cDiskgroup:
                case DxType.vDiskgroup:
                    addPath = "diskdetails/" + selectedEntity.Name;
                    break;

                case DxType.cTunnel:
                    addPath = "tunneldetails/" + selectedEntity.Name;
                    break;

                case DxType.cVolumes:
                    addPath = "volumedetails/" + selectedEntity.Name;
                    break;

                case DxType.vAgs:
                    addPath = "agsdetails/" + selectedEntity.Name;
                    break;

                case DxType.vDocker:
                    addPath = "dockerdetails/" + selectedEntity.Name;
                    break;

                case DxType.vFileShare:
                    addPath = "filesharedetails/" + selectedEntity.Name;
                    break;

                case DxType.vInstances:
                    addPath = "instancedetails/" + selectedEntity.VHost + "/" + selectedEntity.Name;
                    break;

                case DxType.cNodes:
                case DxType.vNodes:
                    addPath = "nodedetails/" + selectedEntity.Name;
                    break;

                case DxType.vService:
                    addPath = "servicedetails/" + selectedEntity.Name;
                    break;

                case DxType.vHost:
                    addPath = "vhostdetail/" + selectedEntity.Name;
                    break;

                case DxType.cAddressFilter:
                    addPath = "filterdetails/" + selectedEntity.Name;
                    break;

                case DxType.cClient:
                    addPath = "clientmanager/Client";
                    break;

                case DxType.cClientGroup:
                    addPath = "clientmanager/Group";
                    break;

            }
            // With forceLoad false and replace false, this is in-app navigation that adds a
            // history entry.
            NavigationManager.NavigateTo(addPath, false, false);
        }

        public void Dispose()
        {
            // Matches the subscription in OnInitialized. Without it, App.Serv would keep calling
            // UpdateData on a page that has left the screen.
            App.Serv.RaiseOnTreeUpdate -= UpdateData;
        }
    }
}
