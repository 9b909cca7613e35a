/*
 * Shows a dialog where a user sets a virtual IP and port for a named tunnel and chooses which
 * clients and client groups it applies to, then sends that choice to the server. OnInitialized
 * fills two grids with every client and group name known to App.Serv, and clicking a row drops it
 * from its grid. OK runs AcceptChanges, which checks the two text fields and turns each remaining
 * row into an entry. TunnelClientUpdate sends those entries as an "update-tunnel-clients" command,
 * then closes the dialog and refreshes the parent on success. Cancel only closes the dialog
 * through HideModal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Blazored.LocalStorage;

namespace DxWebAdmin.Shared
{
    /// <summary>
    /// Renders its markup by hand in BuildRenderTree and keeps its form state in fields that the
    /// event handlers change directly.
    /// </summary>
    public class DlgTunnelClients : ComponentBase
    {
        
        /// <summary>
        /// Filled in OnInitialized from TunnelName, so it is empty until the component's parameters
        /// have been set.
        /// </summary>
        private string title = "";
        /// <summary>
        /// Pre-filled IP value; Ports starts empty, so OK is refused until a port is typed.
        /// </summary>
        private string VIPs = "127.0.0.1";
        private string Ports = "";

        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string TunnelName { get; set; } = "";
        bool isOpenClients = true;
        bool isOpenGroups = true;
        internal static bool EditVisibility = true;

        bool isEditable = true;
        
        public bool enabled = true;
        ObtaLio.DxTun xtun = new ObtaLio.DxTun();
        /// <summary>
        /// Static, so each array is filled once, when the type is first used, and later changes to
        /// the server's client or group keys are not seen here.
        /// </summary>
        public static string[] ClientsArray = App.Serv.cClients.Keys.ToArray();
        public static string[] GroupsArray = App.Serv.cGroup.Keys.ToArray();
        ObtaLio.GridData dataClients = new ObtaLio.GridData();
        ObtaLio.GridData dataGroups = new ObtaLio.GridData();
        ObtaLio.GridRow selectedClient = new ObtaLio.GridRow();
        ObtaLio.GridRow selectedGroup = new ObtaLio.GridRow();
        /// <summary>
        /// Maps each name to a 1-based value: the first name in ClientsArray gets 1, the second
        /// gets 2. Select is lazy, so each enumeration reads the static array again.
        /// </summary>
        public IEnumerable<MySelectModel> ieClients = Enumerable.Range(1, ClientsArray.Length).Select(x => new MySelectModel { MyTextField = ClientsArray[x - 1], MyValueField = x });
        public IEnumerable<MySelectModel> ieGroups = Enumerable.Range(1, GroupsArray.Length).Select(x => new MySelectModel { MyTextField = GroupsArray[x - 1], MyValueField = x });

        /// <summary>
        /// Each Add call carries a fixed sequence number, and the renderer compares these numbers
        /// between renders to find what changed. A new call needs its own unique number that stays
        /// the same on every render. Show is always true, so this component stays on screen until
        /// something removes it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(4, "div");
                body.AddMarkupContent(5, "<div>IP Address:</div>\r\n                    ");
                body.OpenElement(6, "input");
                body.AddAttribute(7, "type", "text");
                body.AddAttribute(8, "role", "textbox");
                body.AddAttribute(9, "required");
                // Together with the binder below, this is a two-way binding: the input shows VIPs,
                // and the field changes only when the browser fires change (on blur or Enter), not
                // on each keystroke.
                body.AddAttribute(10, "value", BindConverter.FormatValue(VIPs));
                body.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, value => VIPs = value, VIPs));
                // Tells the renderer that the browser itself updates "value", so the diff does not
                // overwrite what the user typed.
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(12, "\r\n            ");
                body.OpenElement(13, "div");
                body.AddMarkupContent(14, "<div>Port:</div>\r\n                    ");
                body.OpenElement(15, "input");
                body.AddAttribute(16, "type", "text");
                body.AddAttribute(17, "role", "textbox");
                body.AddAttribute(18, "required");
                body.AddAttribute(19, "value", BindConverter.FormatValue(Ports));
                body.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, value => Ports = value, Ports));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(21, "\r\n\r\n            ");
                body.OpenElement(22, "div");
                body.AddAttribute(23, "class", "col-12");
                body.OpenElement(24, "button");
                // Each click flips isOpenClients between true and false.
                body.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => isOpenClients = !isOpenClients));
                body.AddContent(26, "Clients");
                body.CloseElement();
                body.AddMarkupContent(27, "\r\n                            ");
                // The client grid gets the same GridData instance that OnInitialized fills and
                // AcceptChanges reads, so rows removed in the grid are missing from the update.
                body.OpenComponent<DxDataGrid>(28);
                body.AddAttribute(29, "Contents", dataClients);
                body.AddAttribute(30, "SelectedRow", selectedClient);
                body.CloseComponent();
                body.CloseElement();
                body.AddMarkupContent(31, " \r\n            ");
                body.OpenElement(32, "div");
                body.AddAttribute(33, "class", "col-12");
                body.OpenElement(34, "button");
                body.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => isOpenGroups = !isOpenGroups));
                body.AddContent(36, "Client Groups");
                body.CloseElement();
                body.AddMarkupContent(37, "\r\n                            ");
                body.OpenComponent<DxDataGrid>(38);
                body.AddAttribute(39, "Contents", dataGroups);
                body.AddAttribute(40, "SelectedRow", selectedGroup);
                body.CloseComponent();
                body.CloseElement();
            }));
            builder.AddAttribute(41, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(42, "button");
                // OK validates and sends; Cancel only closes, and the server is left as it was.
                footer.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptChanges));
                footer.AddContent(44, "OK");
                footer.CloseElement();
                footer.AddMarkupContent(45, "\r\n            ");
                footer.OpenElement(46, "button");
                footer.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(48, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string VhostName { get; set; }
        /// <summary>
        /// Removes the row only when it is still in the client grid, so a second call with the same
        /// row does nothing. Errors are logged, not thrown.
        /// </summary>
        private void OnRowRemovedClient(ObtaLio.GridRow model)
        {
            try
            {

                if (dataClients.Rows.Contains(model)) {
                    dataClients.Rows.Remove(model);
                }
            }
            catch (Exception e)
            {
                App.WriteError(e, "");
            }
        }

        public class MySelectModel
        {
            public int MyValueField { get; set; }
            public string MyTextField { get; set; }
        }
        public bool isVisibleClient = true;

        public object clientSearchValue { get; set; }
        public object groupSearchValue { get; set; }
        /// <summary>
        /// Runs once, before the first render, so both grids are full when the dialog first
        /// appears.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            title = TunnelName + ": Manage Clients";
            // every client and group to start with; a click on one takes it out of the list the tunnel is given
            foreach (var (grid, names) in new (ObtaLio.GridData, IEnumerable<string>)[] { (dataClients, App.Serv.cClients.Keys), (dataGroups, App.Serv.cGroup.Keys) })
                foreach (var name in names)
                {
                    var row = new ObtaLio.GridRow();
                    // The lambda captures this loop's own row and grid, so each click removes
                    // exactly its own entry. StateHasChanged makes the dialog render again without
                    // it.
                    row.CellValue.Add(new ObtaLio.Entry() { text = name, onclick = () => { grid.Rows.Remove(row); StateHasChanged(); } });
                    grid.Rows.Add(row);
                }
        }
        public object selectedListValue { get; set; } = 3;
        public void MyListValueChangedHandler(object newValue) => selectedListValue = newValue;
        public object selectedDropValue { get; set; } = 2;
        public string selectedGroupName="";
        public string selectedClientName="";
        private void MyDropValueChangedHandler(object newValue) => selectedDropValue = newValue;

        /// <summary>
        /// The value is stored as given. A null, empty or non-string value ("as" gives null) clears
        /// selectedClientName, and any other string becomes the name.
        /// </summary>
        internal void MyClientSearchHandler(object newValue)
        {
            try
            {
                clientSearchValue = newValue;
                var s = newValue as string;
                Console.WriteLine("\n\nERROR not s   ERROR\n\ns;{0}", s );

                if (String.IsNullOrEmpty(s))
                {
                    selectedClientName = "";
                }
                else
                {
                    selectedClientName = s;
                }
            }
            catch (Exception e)
            {
                App.WriteError(e, "");
            }
        }
        /// <summary>
        /// Same rule as the client search: anything that is not a non-empty string clears
        /// selectedGroupName.
        /// </summary>
        internal void MyGroupSearchHandler(object newValue)
        {
            try
            {
                groupSearchValue = newValue;
                var s = newValue as string;
                if (String.IsNullOrEmpty(s)) { selectedGroupName = ""; }else { selectedGroupName = s; }
            }
            catch (Exception e)
            {
                App.WriteError(e, "");
            }
        }
        /// <summary>
        /// Runs in this order: the field checks, then building both lists, then the empty-selection
        /// check, and only then the send. A failed check shows an alert and leaves the dialog open.
        /// </summary>
        internal void AcceptChanges()
        {
            try
            {
                if (String.IsNullOrEmpty(VIPs)) {
                    App.ShowAlert("Virtual IP cannot be blank");
                    return;
                }
                if (String.IsNullOrEmpty(Ports)) {
                    App.ShowAlert("Port cannot be blank");
                    return;
                }
                List<string> cLists = new List<string>();
                List<string> gLists = new List<string>();

                foreach (ObtaLio.GridRow row in dataClients.Rows)
                {
                    if (String.IsNullOrEmpty(row.CellValue[0].text))
                    {
                        App.SimpMsg("Null Name", "Null Client", "sm");
                    }
                    string xstr = string.Format("+{0}:{1}:{2}", row.CellValue[0].text  , VIPs, Ports);
                    // Identical entries are added only once, so two rows with the same name
                    // produce one entry.
                    if (!cLists.Contains(xstr))
                    {
                        cLists.Add(xstr);
                    }
                 }
                foreach (ObtaLio.GridRow row in dataGroups.Rows)
                {
                    if (String.IsNullOrEmpty(row.CellValue[0].text))
                    {
                        App.SimpMsg("Null Name", "Null Client", "sm");
                    }
                    string xstr = string.Format("+{0}:{1}:{2}", row.CellValue[0].text, VIPs, Ports);
                    if (!gLists.Contains(xstr))
                    {
                        gLists.Add(xstr);
                    }
                }
                // Checks the row counts and not the built lists, so any remaining row in either
                // grid is enough to continue.
                if (dataGroups.Rows.Count < 1 && dataClients.Rows.Count < 1)
                {
                    App.ShowAlert("Please choose a client or client group");
                    return;
                }

                TunnelClientUpdate(TunnelName, String.Join(",", cLists), String.Join(",", gLists));

            }
           catch (Exception e)
           {
               App.WriteError(e, "Error updating the tunnel clients ");
           }
       }

        /// <summary>
        /// As an async void method, it returns to AcceptChanges at the first await. Its errors,
        /// including those from the command, are caught and logged here.
        /// </summary>
        internal async void TunnelClientUpdate(string tunnel, string clientList, string groupList)
        {
            try
            {
              
                ObtaLio.DxComMessage msg = new ObtaLio.DxComMessage();
                msg.Action = "update-tunnel-clients";
                // The params go in this order: tunnel name, then client list, then group list.
                msg.Params.Add(tunnel);
                msg.Params.Add(clientList);
                msg.Params.Add(groupList);


                var rx = await App.Serv.ExecuteCommandAsync(msg);

                // A status of 0 counts as success. Any other status shows a warning and keeps the
                // dialog open so the user can try again.
                if (rx.Status == 0)
                {
                    App.AddNotification(TunnelName + " successfully updated", "Tunnel Maintenance", NotificationList.Severity.Success);
                    HideModal();
                    // Runs after HideModal, so the parent refreshes once this dialog has been
                    // removed.
                    App.Serv.UpdateParent();
                }
                else
                {
                    App.AddNotification("Error updating " + TunnelName, "Tunnel Maintenance", NotificationList.Severity.Warning);
                }
            }
            catch (Exception e)
            {
                App.WriteError(e, "");
            }

        }
        /// <summary>
        /// Removes this dialog by its type through App. Both Cancel and a successful update close
        /// it this way.
        /// </summary>
        private void HideModal()
        {
            App.RemoveComponent(GetType());
       }
    }
}
