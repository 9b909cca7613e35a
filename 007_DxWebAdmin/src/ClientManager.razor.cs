/*
 * Builds a page that lists either the service's clients or its client groups, chosen by the route
 * segment, and rebuilds that list whenever the service raises its tree-update event. UpdateData
 * fills Contents with one row per client or group, and each cell carries its own click handler.
 * Name and description cells select the item in the action bar. Non-empty group, member or tunnel
 * cells also fill SubContents with a detail table for that item. For clients, detailClick also
 * asks the service for a text description and stores it in ClientDetails. The event subscription
 * made in OnInitialized is removed in Dispose.
 */
using ObtaLio; using System.Reflection; namespace DxWebAdmin.Pages { 
  [Route("/clientmanager")]
  [Route("/clientmanager/{GridType}")] public partial class ClientManager : ComponentBase, IDisposable {
    [Inject] NavigationManager NavigationManager { get; set; } = null!;
    [Parameter]
    [Obfuscation(Feature="renaming", Exclude = true)] public string GridType { get; set; } = "Client";
    public GridData Contents = new GridData();
    public GridData SubContents = new GridData();
    /// <summary>
    /// Text built from the reply to the get-client-detail command; it is shown only while
    /// isClientDetails is true.
    /// </summary>
    public string ClientDetails = "";

	/// <summary>
	/// Runs synchronously up to the first await, so callers reach their own StateHasChanged before
	/// the service reply arrives.
	/// </summary>
	internal async void detailClick(DxClient de)
	{
		this.isClientDetails = false;
		// A client with no tunnels and no groups gets no detail request, and isClientDetails stays
		// false.
		if (de.Tunnels.Count < 1 && de.Groups.Count < 1) return;
		// The text is cleared before the request so the previous client's details are not kept and
		// appended to.
		this.isClientDetails = true; ClientDetails = "";

		try
		{
			DxComMessage mes = new DxComMessage(); mes.Action = "get-client-detail"; mes.Params.Add(de.Name);
			// Returned parameters are appended in order with no separator; for example, Params
			// "ab" and "cd" give "abcd".
			foreach (var ss in (await App.Serv.ExecuteCommandAsync(mes)).Params) ClientDetails += ss;

		}
		catch (Exception ex) { App.WriteError(ex); }
		// Re-renders once the awaited reply has been handled, because the caller's render has
		// already run by then; the early return above skips this call.
		this.StateHasChanged();
	}

    public string selectedGroupName = ""; public string selectedClientName = "";

    public List<dataElement> dataModel = new(); public List<dataElement> tunnelModel = new();
    public List<DxNameIP> dataMembers = new(); 
    public DxNameIP selectedde = new DxNameIP();
    public class dataElement
    {
      [Obfuscation(Feature="renaming", Exclude = true)] public string Name = "";
      [Obfuscation(Feature="renaming", Exclude = true)] public string Description = "";
      [Obfuscation(Feature="renaming", Exclude = true)] public string MemberGroup = "";
      [Obfuscation(Feature="renaming", Exclude = true)] public string Tunnels = "";
      [Obfuscation(Feature="renaming", Exclude = true)] public List<DxNameIP> tunnelDetails = new List<DxNameIP>();
      [Obfuscation(Feature="renaming", Exclude = true)] public List<DxNameIP> memberDetails = new List<DxNameIP>();
      [Obfuscation(Feature="renaming", Exclude = true)] public List<DxNameIP> clientDetails = new List<DxNameIP>(); 
	}

    public enum ActionType { remove, addTunnel, addGroup, addClient, update, undefined }
    /// <summary>
    /// Filled from the service's client and group keys when the class is first used; being static,
    /// they are shared by all instances and are not refreshed by UpdateData.
    /// </summary>
    public static string[] ClientsArray = App.Serv.cClients.Keys.ToArray();
    public static string[] GroupsArray = App.Serv.cGroup.Keys.ToArray(); private AppType TabType = AppType.NONE;
    /// <summary>
    /// selectedRow is the main-grid row whose detail table is shown in SubContents, and it is null
    /// after a plain name or description click.
    /// </summary>
    public bool isClientDetails = false; public GridRow selectedRow; public object? clientSearchValue { get; set; }
    public object? groupSearchValue { get; set; }
 

    protected override void OnInitialized() {
      base.OnInitialized();
      // UpdateData reruns on each tree update, so the grid follows changes made on the service
      // side until Dispose removes the handler.
      App.Serv.RaiseOnTreeUpdate += UpdateData;
    }

    protected override void OnParametersSet()
    {
      base.OnParametersSet();
      // Empty or "Client" selects the client grid and "Group" selects the group grid; any other
      // value leaves TabType unchanged, so on a first load it stays NONE and UpdateData adds
      // nothing.
      if (String.IsNullOrEmpty(GridType) || GridType == "Client") { GridType = "Client"; TabType = AppType.CLT; }
      else if (GridType == "Group") {  GridType = "Group";  TabType = AppType.GRP; }
      UpdateData();
    }

    protected void UpdateData()
    {
      // Any exception stops the rebuild partway, and only its stack trace is written to the
      // console.
      try {   
        this.isClientDetails = false;      
        // col3 marks the clickable group, member and tunnel cells in the main grid, while col2 and
        // col4 size the columns of the detail tables.
        var col2 = "col-2 borderfull"; var col3 = "col-3 borderfull"; var col4 = "col-4 borderfull";  

        if (TabType == AppType.CLT)
        { 
          // add some headers 
          Contents.Headers.Clear();
          // Headers and rows are cleared before being refilled, so repeated calls from the
          // tree-update event replace the grid instead of appending to it.
          GridHeader header1 = new GridHeader();
          header1.HeaderText = "Name";
          header1.isSortable = true;

          GridHeader header = new GridHeader();
          header.HeaderText = "Description";
          header.isSortable = true;

          GridHeader header3 = new GridHeader();
          header3.HeaderText = "Member of";
          header3.isSortable = true; 

          GridHeader header4 = new GridHeader();
          header4.HeaderText = "Tunnels";
          header4.isSortable = true; 
          
          Contents.Headers.Add(header1);
          Contents.Headers.Add(header);
          Contents.Headers.Add(header3); 
          Contents.Headers.Add(header4);

          Contents.Rows.Clear();
          foreach (var de in App.Serv.cClients.Values)
          {  
            GridRow row = new GridRow(); 
            // Shared handler for cells with no detail table: it clears SubContents and
            // selectedRow, loads the client's details and selects the client in the action bar.
            var a = new Action(() => { this.SubContents.Headers.Clear(); this.SubContents.Rows.Clear(); this.selectedRow = null;  this.detailClick(de); 
              App.ActionBar.SetTree(de.Name, DxStatus.Active, DxType.cClient);
              this.StateHasChanged(); });
 
            Entry e = new();  e.text = de.Name; e.onclick = a;
            Entry e1 = new(); e1.text = de.Description; e1.onclick = a; 
            // An empty join means the client is in no group, so the cell keeps no extra style and
            // falls back to the shared handler.
            Entry e2 = new(); e2.text = String.Join(',', de.Groups.ToArray());
            if (!String.IsNullOrEmpty(e2.text))  
            { 
              e2.icon_class = col3;
              // Lists one row per group, made of a blank spacer cell, the group name, and its
              // description when cGroup has it; a group missing from cGroup gets only two cells.
              e2.onclick = () => {
                detailClick(de); App.ActionBar.SetTree(de.Name, DxStatus.Active, DxType.cClient);
                this.SubContents.Headers.Clear(); this.SubContents.Rows.Clear(); this.SubContents.Title = de.Name + " Groups";
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "", icon_class = "col-4 " });

                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Group", icon_class = col4 });
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Description", icon_class = col4 });

                foreach (var d in de.Groups) {
                  GridRow sr = new GridRow();
                  sr.CellValue.Add(new Entry() { text = "", icon_class = "col-4" });
                  sr.CellValue.Add(new Entry() { text = d, icon_class = col4 }); 
                  if (App.Serv.cGroup.ContainsKey(d))  {
                    var client = App.Serv.cGroup[d];
                    sr.CellValue.Add(new Entry() { text = client.Description, icon_class = col4 }); }
                  SubContents.Rows.Add(sr);  } 
                // Links the detail table to the clicked main row before re-rendering.
                this.selectedRow = row; this.StateHasChanged();            
              };

            }
 
            else { e2.onclick = a; }; 

            Entry e4 = new(); e4.text = String.Join(',', de.Tunnels.ToArray());
            if (!String.IsNullOrEmpty(e4.text))  
            { 
              e4.icon_class = col3;
              // Builds a five-column tunnel table, and unlike the group handler it does not update
              // the action bar. A tunnel missing from cTunnels gets only the spacer and name
              // cells.
              e4.onclick = () => {
                detailClick(de);
                this.SubContents.Headers.Clear(); this.SubContents.Rows.Clear(); this.SubContents.Title = de.Name + " Tunnels";
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "", icon_class = "col-4 " });
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Tunnel", icon_class = col2 });
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Description", icon_class = col2 });
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Gateway", icon_class = col2 });
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Address:Port", icon_class = col2 });

                foreach (var d in de.Tunnels) {
                  GridRow sr = new GridRow();
                  sr.CellValue.Add(new Entry() { text = "", icon_class = "col-4" });
                  sr.CellValue.Add(new Entry() { text = d, icon_class = col2 }); 
                  if (App.Serv.cTunnels.ContainsKey(d))  {
                    var tun = App.Serv.cTunnels[d];
                    sr.CellValue.Add(new Entry() { text = tun.Description, icon_class = col2 }); 
                    sr.CellValue.Add(new Entry() { text = tun.DestinationGateway, icon_class = col2 });
                    sr.CellValue.Add(new Entry() { text = tun.DestinationAddress, icon_class = col2 });
                  }
                  SubContents.Rows.Add(sr);  } 
                this.selectedRow = row; this.StateHasChanged();             
              };

            }
        
            else { e4.onclick = a; };

            // Cells are added in the header order: name, description, groups, tunnels.
            row.CellValue.Add(e); row.CellValue.Add(e1); row.CellValue.Add(e2); row.CellValue.Add(e4);
            Contents.Rows.Add(row);
          } 
          this.StateHasChanged();
        }
        
        else if (TabType == AppType.GRP)
        {
            // add some headers 
            Contents.Headers.Clear();
            GridHeader header1 = new GridHeader();
            header1.HeaderText = "Group";
            header1.isSortable = true;

            GridHeader header = new GridHeader();
            header.HeaderText = "Description"; 
            header.isSortable = true; 

            GridHeader header3 = new GridHeader();
            header3.HeaderText = "Members"; 
            header3.isSortable = true; 

            GridHeader header4 = new GridHeader();
            header4.HeaderText = "Tunnels"; 
            header4.isSortable = true; 
            
            Contents.Headers.Add(header1);
            Contents.Headers.Add(header); 
            Contents.Headers.Add(header3); 
            Contents.Headers.Add(header4);

            Contents.Rows.Clear();
            // One row per group, built in the same way as the client rows, but without detail
            // requests.
            foreach (var de in App.Serv.cGroup.Values)
            {  
              GridRow row = new GridRow(); 
              // Hides any client details and selects the group in the action bar as a client
              // group.
              var a = new Action(() => {
                this.SubContents.Headers.Clear(); this.SubContents.Rows.Clear(); this.selectedRow = null;
                this.isClientDetails = false;
                App.ActionBar.SetTree(de.Name, DxStatus.Active, DxType.cClientGroup);
                this.StateHasChanged(); }); 

              Entry e = new();  e.text = de.Name; e.onclick = a;
              Entry e1 = new(); e1.text = de.Description; e1.onclick = a; 
              // Text longer than 55 characters is cut to its first 50 and "..." is added; for
              // example, a 60-character list is shown as 53 characters.
              Entry e2 = new(); const int strLength = 55; string MemText = String.Join(',', de.Members.ToArray()); e2.text =  MemText.Length > strLength ? MemText.Substring(0, strLength - 5) + "..." : MemText;
              if (!String.IsNullOrEmpty(e2.text))  
              { e2.icon_class = col3;
                // Members are looked up in cClients for their descriptions; the table lists every
                // member, not the shortened cell text.
                e2.onclick = () => {
                  this.SubContents.Headers.Clear(); this.SubContents.Rows.Clear(); this.SubContents.Title = de.Name + " Members";
                  this.SubContents.Headers.Add(new GridHeader() { HeaderText = "", icon_class = "col-4 " });

                  this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Clients", icon_class = col4 });
                  this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Description", icon_class = col4 });

                  foreach (var d in de.Members) {
                    GridRow sr = new GridRow();
                    sr.CellValue.Add(new Entry() { text = "", icon_class = "col-4" });
                    sr.CellValue.Add(new Entry() { text = d, icon_class = col4 }); 
                    if (App.Serv.cClients.ContainsKey(d)) 
                    {
                      var client = App.Serv.cClients[d];
                      sr.CellValue.Add(new Entry() { text = client.Description, icon_class = col4 });
                    }
                    SubContents.Rows.Add(sr);
                  } 
                  this.selectedRow = row; this.StateHasChanged();                 
              }; }
              else { e2.onclick = a; }; 


              // Uses the same 55-character cut as the member cell; the tunnel table below still
              // lists every tunnel from de.Tunnels.
              Entry e4 = new(); string TunText = String.Join(',', de.Tunnels.ToArray()); e4.text = TunText.Length > strLength ? TunText.Substring(0, strLength - 5) + "..." : TunText;
              if (!String.IsNullOrEmpty(e4.text))  
              { e4.icon_class = col3;
                e4.onclick = () => {
                this.SubContents.Headers.Clear(); this.SubContents.Rows.Clear(); this.SubContents.Title = de.Name + " Tunnels";
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "", icon_class = "col-4 " });

                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Tunnel", icon_class = col2 });
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Description", icon_class = col2 });
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Gateway", icon_class = col2 });
                this.SubContents.Headers.Add(new GridHeader() { HeaderText = "Address:Port", icon_class = col2 });

                foreach (var d in de.Tunnels) {
                  GridRow sr = new GridRow();
                  sr.CellValue.Add(new Entry() { text = "", icon_class = "col-4" });
                  sr.CellValue.Add(new Entry() { text = d, icon_class = col2 }); 
                  if (App.Serv.cTunnels.ContainsKey(d)) {
                    var tun = App.Serv.cTunnels[d];  
                    sr.CellValue.Add(new Entry() { text = tun.Description, icon_class = col2 }); 
                    sr.CellValue.Add(new Entry() { text = tun.DestinationGateway, icon_class = col2 });
                    sr.CellValue.Add(new Entry() { text = tun.DestinationAddress, icon_class = col2 });
                  }
                  SubContents.Rows.Add(sr);  } 
                this.selectedRow = row; this.StateHasChanged();}; }
              else { e4.onclick = a; };

              row.CellValue.Add(e); row.CellValue.Add(e1); row.CellValue.Add(e2); row.CellValue.Add(e4);
              Contents.Rows.Add(row);
            }
            this.StateHasChanged();
        }
      
      }
      catch (Exception Ex) { Console.WriteLine(Ex.StackTrace); }
    }

    public void Dispose()
    {
      // Removes the handler added in OnInitialized, so tree updates stop rebuilding this instance
      // after it is disposed.
      App.Serv.RaiseOnTreeUpdate -= UpdateData;
    }

    /// <summary>
    /// Switches the grid and clears the action bar selection, using the client or client-group tree
    /// type that matches the new tab, then rebuilds.
    /// </summary>
    private void UpdateView(AppType apptype)
    {
      TabType = apptype; App.ActionBar.SetTree("", DxStatus.Active,TabType == AppType.CLT ? DxType.cClient : DxType.cClientGroup);
      UpdateData();
    }

}}
