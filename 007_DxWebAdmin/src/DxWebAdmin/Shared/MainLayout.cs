/*
 * Frames every routed page in a CurtainBar with four regions: a top bar with search, a
 * notification bell and a user button; a navigation menu; the page Body; and an action menu. The
 * navigation entries are rebuilt in place in navbar from the connection state, the server's
 * feature flags and the advanced toggle. The action entries come from App.ActionBar. OnInitialized
 * subscribes to alert, tree-update, connection-state and notification events on the shared App
 * objects, and Dispose removes the same handlers. Updates to the action menu are pushed to the
 * captured child components only after the first render has replaced the placeholder fields.
 */
using ObtaLio;
using DxWebAdmin;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DxWebAdmin.Shared;
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject]
    NavigationManager? NavigationManager { get; set; }
    public class MessageListItem
    {
      public string text = "";
      public string Message = "";
      public string icon = "";
      public bool isViewed;
    }
    /// <summary>
    /// Placeholder instances, overwritten by the reference captures during rendering, so calls made
    /// before the first render reach objects that are not on screen.
    /// </summary>
    CurtainBar CurtainBar = new CurtainBar();
    CurtainMenu NavMenu = new();
    CurtainMenu ActionMenu = new();

    /// <summary>
    /// Holds only the Connect entry until OnInitialized calls LoadEntries; the same list instance
    /// is passed as Contents, so LoadEntries mutates it rather than replacing it.
    /// </summary>
    public List<CurtainMenu.Entry> navbar = new List<CurtainMenu.Entry>() { { new CurtainMenu.Entry() { href = "/", text = "Connect", icon_class = "fas fa-chart-pie"} } };

    public List<CurtainMenu.Entry> actionbar = new List<CurtainMenu.Entry>();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
      __builder.OpenComponent<CurtainBar>(0);
      __builder.AddAttribute(1, "LogoImageUrl", "/images/ObtaLio_2.svg");
      // Recomputed on every render from the current action entries, so MenuContentsChanged only
      // needs a rerender when the list crosses between empty and non-empty.
      __builder.AddAttribute(2, "ActionBarDisabled", actionbar.Count == 0);
      __builder.AddAttribute(3, "TopBar", (RenderFragment)((__builder2) => {
        __builder2.OpenElement(4, "form");
        __builder2.AddAttribute(5, "class", "d-flex my-0 mx-1 flex-nowrap");
        __builder2.AddAttribute(5, "onsubmit", EventCallback.Factory.Create(this, btnFind_Click)); // Enter searches; the form is not posted (that reloads the app)
        __builder2.OpenElement(6, "input");
        __builder2.AddAttribute(7, "class", "form-control");
        __builder2.AddAttribute(8, "type", "text");
        __builder2.AddAttribute(9, "placeholder", "Search");
        __builder2.AddAttribute(10, "value", BindConverter.FormatValue(searchText));
        // The binder writes the typed text into searchText on the input's change event, which
        // btnFind_Click then reads.
        __builder2.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, __value => { searchText = __value; }, searchText));
        __builder2.SetUpdatesAttributeName("value");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(12, "\r\n            ");
        __builder2.OpenElement(13, "button");
        __builder2.AddAttribute(14, "class", "btn btn-outline-primary");
        __builder2.AddAttribute(15, "type", "button");
        __builder2.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, btnFind_Click));
        __builder2.AddMarkupContent(17, "<i class=\"fa fa-search\"></i>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(18, "\r\n        ");
        __builder2.OpenElement(19, "button");
        __builder2.AddAttribute(20, "class", "btn btn-outline-primary mx-1 text-nowrap");
        __builder2.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { UpdateNotifications(); }));
        __builder2.AddMarkupContent(22, "<i class=\"fa fa-bell\"></i>");
        __builder2.OpenElement(23, "span");
        __builder2.AddAttribute(24, "class", "badge badge-pill badge-light");
        // The badge count is read at render time, so it refreshes only when this layout rerenders,
        // which NotificationsChanged and UpdateNotifications trigger.
        __builder2.AddContent(25, App.Notifications.CountNew());
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(26, "\r\n        ");
        __builder2.OpenElement(27, "button");
        __builder2.AddAttribute(28, "class", "btn btn-outline-primary mx-1");
        // An empty relative URI resolves to the application's base address.
        __builder2.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { NavigationManager.NavigateTo(""); }));
        __builder2.AddMarkupContent(30, "<i class=\"fa fa-user\"></i>");
        __builder2.CloseElement();
      }));
      __builder.AddAttribute(31, "NavBar", (RenderFragment)((__builder2) => {
        __builder2.OpenComponent<CurtainMenu>(32);
        __builder2.AddAttribute(33, "Style", CurtainMenu.DisplayStyle.NavPills);
        __builder2.AddAttribute(34, "Light", false);
        __builder2.AddAttribute(35, "Contents", (IEnumerable<CurtainMenu.Entry>)navbar);
        // Choosing a navigation entry collapses the navigation bar through the captured CurtainBar
        // reference.
        __builder2.AddAttribute(36, "OnSelected", (Action)(() => { CurtainBar.HideNavBar(); }));
        __builder2.AddComponentReferenceCapture(37, (__value) => { NavMenu = (CurtainMenu)__value; });
        __builder2.CloseComponent();
      }));
      __builder.AddAttribute(38, "MainContent", (RenderFragment)((__builder2) => {
        __builder2.AddContent(39, Body);
      }));
      __builder.AddAttribute(40, "ActionBar", (RenderFragment)((__builder2) => {
        __builder2.OpenComponent<CurtainMenu>(41);
        __builder2.AddAttribute(42, "Style", CurtainMenu.DisplayStyle.ListGroup);
        __builder2.AddAttribute(43, "Light", true);
        __builder2.AddAttribute(44, "Contents", (IEnumerable<CurtainMenu.Entry>)actionbar);
        __builder2.AddAttribute(45, "OnSelected", (Action)(() => { CurtainBar.HideActionBar(); }));
        __builder2.AddComponentReferenceCapture(46, (__value) => { ActionMenu = (CurtainMenu)__value; });
        __builder2.CloseComponent();
      }));
      __builder.AddComponentReferenceCapture(47, (__value) => { CurtainBar = (CurtainBar)__value; });
      __builder.CloseComponent();
    }

    private void LoadEntries()
    {
      // Rebuilds from scratch, so repeated calls never duplicate entries. When disconnected only
      // Connect is offered; otherwise the list is the base pages plus Storage when the server
      // reports "STO" and four tunnel pages when it reports "TUN".
      navbar.Clear();
      if (App.ServerConn.ConnState != DxAdminConnection.ConnectionState.Disconnected)
      {
        navbar.Add(new CurtainMenu.Entry() { href = "/landingpage", text = "Landing Page", icon_class = "fas fa-chart-pie" });
        navbar.Add(new CurtainMenu.Entry() { href = "/vhostview", text = App.verbVHost, icon_class = "fas fa-chart-pie" });
        navbar.Add(new CurtainMenu.Entry() { href = "/applications", text = "Applications", icon_class = "fas fa-warehouse" });
        if (App.ServerConn.HasFeature("STO"))
          navbar.Add(new CurtainMenu.Entry() { href = "/stortree", text = "Storage", icon_class = "fas fa-database" });
        navbar.Add(new CurtainMenu.Entry() { href = "/loadbalancer", text = "Balancer", icon_class = "fas fa-diagram-project" });
        navbar.Add(new CurtainMenu.Entry() { href = "/nodesview", text = "Members", icon_class = "fas fa-server" });
        if (App.ServerConn.HasFeature("TUN"))
        {
          navbar.Add(new CurtainMenu.Entry() { href = "/tunnelview", text = "Tunnels", icon_class = "fas fa-diagram-project" });
          navbar.Add(new CurtainMenu.Entry() { href = "/clientmanager/Client", text = "Clients", icon_class = "fas fa-server" });
          navbar.Add(new CurtainMenu.Entry() { href = "/credentials", text = "Credntials", icon_class = "fas fa-person" });
          navbar.Add(new CurtainMenu.Entry() { href = "/filterview", text = "Source Filters", icon_class = "fas fa-diagram-project" });
        }

        navbar.Add(new CurtainMenu.Entry() { hidden = false });
        // Carries no href; its onclick flips App.isAdvanced and rebuilds the list, which adds or
        // removes the six entries below.
        navbar.Add(new CurtainMenu.Entry() { text = "Advanced", icon_class = "fas fa-server", onclick = ChangeAdvanced });
        if (App.isAdvanced)
        {
          navbar.Add(new CurtainMenu.Entry() { href = "/settings", text = "Settings", icon_class = "fas fa-server" });
          navbar.Add(new CurtainMenu.Entry() { href = "/policyview", text = "Policies", icon_class = "fas fa-computer" });
          navbar.Add(new CurtainMenu.Entry() { href = "/debug", text = "Debug", icon_class = "fas fa-computer" });
          navbar.Add(new CurtainMenu.Entry() { href = "/collectlogs", text = "Collect Logs", icon_class = "fas fa-computer" });
          navbar.Add(new CurtainMenu.Entry() { href = "/processmanager", text = "Process Manager", icon_class = "fas fa-computer" });
          navbar.Add(new CurtainMenu.Entry() { href = "/", text = "Connect", icon_class = "fas fa-computer" });
        }
      }
      else
      {
        navbar.Add(new CurtainMenu.Entry() { href = "/", text = "Connect", icon_class = "fas fa-chart-pie" });
      }
    }

    public void UpdateNotifications()
    {
      App.ActionBar.SetNotifications();
      StateHasChanged();
    }

    void ChangeAdvanced()
    {
      App.isAdvanced = !App.isAdvanced;
      LoadEntries();
    }
    /// <summary>
    /// Converts an alert into a notification entry. Severity 5 or 4 becomes Error, 3 or 2 Warning,
    /// 1 LowPriority, and any other value, such as 0 or 7, Info. An empty alert name falls back to
    /// the title "Alert"; the previous state is not consulted.
    /// </summary>
    void AlertChange(DxComAlertInfo alert, DxComAlertInfo previous)
    {
      NotificationList.Severity sev = NotificationList.Severity.Info;
      switch (alert.severity)
      {
        case 5:
          sev = NotificationList.Severity.Error;
          break;
        case 4:
          sev = NotificationList.Severity.Error;
          break;
        case 3:
          sev = NotificationList.Severity.Warning;
          break;
        case 2:
          sev = NotificationList.Severity.Warning;
          break;
        case 1:
          sev = NotificationList.Severity.LowPriority;
          break;
        default:
          sev = NotificationList.Severity.Info;
          break;
      }
      App.Notifications.AddNotification(new NotificationList.NotificationEntry() { text = alert.info, title = (String.IsNullOrEmpty(alert.alert) ? "Alert" : alert.alert), seen = false, severity = sev });
      StateHasChanged();
    }
    void NotificationsChanged(object sender, EventArgs e) => InvokeAsync(StateHasChanged); // the bell's count

    /// <summary>
    /// Any connection-state transition, whatever the new state, just rebuilds the menu, because
    /// LoadEntries reads ConnState itself.
    /// </summary>
    internal void OnStateChanged(DxAdminConnection srv, DxAdminConnection.ConnectionState state)
    {
      ConnectChange();
    }
    public void ConnectChange()
    {
      LoadEntries();
      StateHasChanged();
    }
    /// <summary>
    /// Makes the MenuContentsChanged subscription happen once per layout instance, so repeated
    /// ActionAttach calls cannot add the handler twice.
    /// </summary>
    bool action_attach = false;

    /// <summary>
    /// The first call subscribes and asks the action bar to recompute, which republishes its
    /// entries through MenuContentsChanged. Every later call, one per parameter update of the
    /// layout, clears the bar instead, so actions left by the previous page do not stay visible.
    /// </summary>
    private void ActionAttach()
    {
      if (!action_attach && App.ActionBar != null)
      {
        App.ActionBar.MenuContentsChanged += MenuContentsChanged;
        App.ActionBar.Recompute();
        action_attach = true;
      }
      else if (App.ActionBar != null)
        App.ActionBar.Clear();
    }

    protected override void OnInitialized()
    {
      base.OnInitialized();
      LoadEntries();
      // These subscriptions are on shared App objects that outlive the layout; Dispose detaches
      // the same four handlers plus the action-bar one.
      App.ServerConn.AlertManager.RaiseOnAlertStateEx += AlertChange;
      App.Serv.RaiseOnTreeUpdate += ConnectChange;
      App.ServerConn.RaiseOnConnectionStateChanged += OnStateChanged;
      App.Notifications.StateHasChanged += NotificationsChanged;
      ActionAttach();
    }

    protected override void OnParametersSet()
    {
      base.OnParametersSet();
      ActionAttach();
    }


    /// <summary>
    /// Non-empty input becomes a header entry carrying the title, an empty entry, then the given
    /// entries; for example, three entries give five. Null or empty input leaves actionbar empty,
    /// which disables the action bar on the next render.
    /// </summary>
    void MenuContentsChanged(IEnumerable<CurtainMenu.Entry>? entries, string title = "Actions")
    {
      actionbar.Clear();
      if ((entries != null) && (entries.Any()))
      {
        actionbar.Add(new CurtainMenu.Entry() { text = title, icon_class = "dx-alert-yellow" });
        actionbar.Add(new CurtainMenu.Entry());
        actionbar.AddRange(entries);
      }
      if (!rendered)
        return; // the menu and bar are still the field initialisers' unattached placeholders; the first render shows actionbar
      // Assigns the list directly to the captured menu, so the contents update even when the
      // checks below skip a rerender of this layout.
      ActionMenu.Contents = actionbar;

      // A rerender is requested only when the enabled state must flip. Going from three actions to
      // none while the bar is enabled rerenders so that ActionBarDisabled becomes true; staying
      // empty does nothing.
      if (actionbar.Count == 0)
      {
        if (!CurtainBar.ActionBarDisabled)
          StateHasChanged();
      }
      else
      {
        if (CurtainBar.ActionBarDisabled)
          StateHasChanged();
        // Opens the action bar whenever actions are present, even if it was already enabled.
        CurtainBar.ShowActionBar();
      }
    }
    bool rendered;

    /// <summary>
    /// Marks that the component references have been captured, which MenuContentsChanged checks
    /// before touching them.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
      rendered = true;
    }
    private string searchText = "";

    /// <summary>
    /// Searching is ignored while disconnected. Each distinct term is stored in SearchHistory once,
    /// and the term is appended unescaped to a relative route; for example, "abc" navigates to
    /// "entitiespage/Search/abc".
    /// </summary>
    private void btnFind_Click()
    {
      if (App.ServerConn.ConnState == DxAdminConnection.ConnectionState.Disconnected)
        return;
      // Normalises a null value to "" so the history check and URL concatenation see a real
      // string.
      if (String.IsNullOrEmpty(searchText))
        searchText = "";
      if (!App.Serv.SearchHistory.Contains(searchText))
        App.Serv.SearchHistory.Add(searchText);
      NavigationManager.NavigateTo("entitiespage/Search/" + searchText);
    }
    /// <summary>
    /// Lets an Enter key press run the same search as the button.
    /// </summary>
    internal void searchKey(KeyboardEventArgs s)
    {
      if (s.Key == "Enter")
        btnFind_Click();
    }
    public void Dispose()
    {
      App.ServerConn.AlertManager.RaiseOnAlertStateEx -= AlertChange;
      App.Serv.RaiseOnTreeUpdate -= ConnectChange;
      App.ServerConn.RaiseOnConnectionStateChanged -= OnStateChanged;
      App.Notifications.StateHasChanged -= NotificationsChanged;
      // An unsubscribe that was never matched by a subscription simply has no effect on the event.
      App.ActionBar.MenuContentsChanged -= MenuContentsChanged;
    }
}
