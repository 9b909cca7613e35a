/*
 * Backs a Blazor dialog that creates or edits a client group stored in App.Serv.cGroup. On
 * initialization it builds a numbered pick list of known client names. If GroupName already names
 * a group, it switches to update mode and loads that group's description and members. SaveGroup
 * merges the current members with the pending additions and removals and sends the whole list as
 * add-client-group or update-client-group. AddGroupData and UpdateData send add-group or
 * update-group with just the name and description, and a successful command closes the dialog and
 * posts a notification.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DxWebAdmin.Shared
{
    public partial class DlgAddGroup : ComponentBase
    {
        public bool isEditable = true;
        public ClientElement selectedClient = new ClientElement();
        public DxClientGroup _group = new DxClientGroup();
        private ObtaLio.GridRow SelectedRow;
        private string title => (bUpdate ? "Update" : "Add") + " Group";
        public static bool EditVisibility = true;
        public bool bUpdate = false;
        public object selectedListValue { get; set; } = (object)GridSelectionMode.MultipleRow;
        public object selectedDropValue { get; set; } = (object)SelectDataItemBy.Index;
        public string Description = "";
        /// <summary>
        /// Key looked up in App.Serv.cGroup; whether it is found there decides update mode in
        /// OnInitialized.
        /// </summary>
        [Obfuscation(Exclude = true, Feature = "renaming")]
        [Parameter]
        public string GroupName { get; set; } = "";
        public string Password = "";
        /// <summary>
        /// Pending member edits applied by SaveGroup: additions are unioned in first and removals
        /// subtracted after, so a name in both lists ends up removed.
        /// </summary>
        public List<string> _AddMembers = new List<string>();
        public List<string> _RemoveMembers = new List<string>();
        public string selectedClientName = "";
        private GridData Contents = new GridData();
        private GridData SubContents = new GridData();
        public int sessioncount;
        public bool bUnlimited;
        public object clientSearchValue { get; set; }
        public object groupSearchValue { get; set; }
        public object selectedSearchValue { get; set; }

        // Change event to update the model
        public void MySearchHandler(object newValue)
        {
            this.selectedSearchValue = newValue;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The static ClientsArray is shared by all instances and its initializer runs once, so
            // it is reloaded here to pick up clients present when this dialog opens.
            ClientsArray = App.Serv.cClients.Keys.ToArray<string>();
            string[] clients = ClientsArray;
            // Values are 1-based positions, e.g. clients ["A","B"] give A→1 and B→2; the local
            // copy is captured because Select is lazy and the static array could be reassigned
            // before enumeration.
            ieClients = Enumerable.Range(1, clients.Length).Select(x => new MySelectModel { MyTextField = clients[x - 1], MyValueField = x });
            // Exact key match on GroupName as given, while SaveGroup sends the name upper-cased.
            if (App.Serv.cGroup.ContainsKey(GroupName))
            {
                bUpdate = true;
                this._group = App.Serv.cGroup[GroupName];
                this.Description = this._group.Description;
                // Cleared first so the list holds only the stored group's members.
                this.dataClients.Clear();
                foreach (string member in _group.Members)
                {
                    dataClients.Add(new ClientElement() { Name = member });
                }
                StateHasChanged();
            }
        }

        internal async void SaveGroup()
        {
            // A fresh object is built and Union/Except create new sequences, so the cached group
            // in cGroup is not changed before the node answers.
            DxClientGroup newGroup = new DxClientGroup();
            newGroup.Description = this.Description;
            newGroup.Name = this.GroupName.ToUpper();
            // the node (as dxcli's group commands) takes the group's whole member list, and add-client-group for a new group
            bool exists = App.Serv.cGroup.TryGetValue(GroupName, out var current);
            // Example: current {A,B}, additions {C,B}, removals {A} gives Union A,B,C then Except
            // gives B,C; Union also drops duplicates.
            newGroup.Members.AddRange((exists ? current.Members : new List<string>()).Union(_AddMembers).Except(_RemoveMembers));

            DxComMessage msg = new DxComMessage();
            msg.Action = exists ? "update-client-group" : "add-client-group";
            msg.Params.Add(newGroup.Name);
            // Members go as one comma-joined parameter; an empty list sends an empty string.
            var members = String.Join(",", newGroup.Members.ToArray());
            msg.Params.Add(members);
            msg.Params.Add(newGroup.Description);
            // Reached when the group was absent at initialization but exists now; the prepared
            // message goes to a yes/no prompt instead of being sent directly.
            if ( !bUpdate && App.Serv.cGroup.ContainsKey(this.GroupName))
            {
                App.SimpYesNo($"Client Group {this.GroupName} already exists.\nDo you want to add the clients to the existing group?", "Client Group Management", msg, false, null);
                newGroup.Description = App.Serv.cGroup[GroupName].Description;
            }
            else
            {
                // Status 0 means success; otherwise Params[0] carries the error text shown to the
                // user.
                var rc = await App.Serv.ExecuteCommandAsync(msg);
                if (rc.Status == 0)
                {
                    App.AddNotification("Group updated", "Client Group Managment", NotificationList.Severity.Success);
                    this.HideModal();
                }
                else
                {
                    App.AddNotification("Group update failed \n" + rc.Params[0], "Client Group Managment", NotificationList.Severity.Warning);
                    App.AddNotification("Group updated", "Storage Managment", NotificationList.Severity.Warning);
                }
            }
        }

        /// <summary>
        /// Copies the form fields into _group and sends add-group, or update-group in update mode;
        /// if a same-named group appeared after initialization, the user is asked before it is
        /// overwritten with update-group.
        /// </summary>
        internal void AddGroupData()
        {
            this._group.Name = this.GroupName;
            this._group.Description = this.Description;

            if (!bUpdate && App.Serv.cGroup.ContainsKey(this._group.Name))
            {
                App.SimpYesNo($"Group {this._group.Name} already exists.\nDo you want to overwrite the old data with this data?", "Group Exists", () => { return UpdateData(false);  }, false);
            } else UpdateData(!bUpdate);
        }

        internal void HideModal()
        {
            // Closing works by removing this component type from the app's displayed components.
            App.RemoveComponent(this.GetType());
        }

        internal void sessionValue(int value)
        {
            // Clamps negatives to zero: -3 stores 0, 5 stores 5.
            if (value < 0) value = 0;
            this.sessioncount = value;
        }
        /// <summary>
        /// Sends only the name and description; members are not part of this command.
        /// </summary>
        internal async System.Threading.Tasks.Task UpdateData(bool add)
        {
            DxComMessage cmd = new DxComMessage();
            cmd.Action = add ? "add-group" : "update-group";
            cmd.Params.Add(this._group.Name);
            cmd.Params.Add(this._group.Description);
            DxComMessage rc = await App.Serv.ExecuteCommandAsync(cmd);
            if (rc.Status == 0)
            {
                this.HideModal();
                App.AddNotification(cmd.Action + " Successful", "Client Group Maintenance", NotificationList.Severity.Success);
            }
            else
            {
                App.AddNotification(cmd.Action + " Failed", "Client Group Maintenance", NotificationList.Severity.Warning);
            }
        }

        internal void MyClientSearchHandler(object newValue)
        {
            try
            {
                this.clientSearchValue = newValue;
                // A non-string or null value gives null here, so both cases clear
                // selectedClientName.
                String ns = newValue as String;
                if (String.IsNullOrEmpty(ns))
                {
                    this.selectedClientName = "";
                }
                else
                {
                    this.selectedClientName = ns;
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "Error in MyClientSearchHandler");
            }
        }
        public class ClientElement
        {
            [Obfuscation(Exclude = true, Feature = "renaming")]
            public string Name = "";
        }
        /// <summary>
        /// Filled from the stored group's members in OnInitialized when editing.
        /// </summary>
        public IList<ClientElement> dataClients = new List<ClientElement>();
        public class MySelectModel
        {
            public int MyValueField { get; set; }
            public string MyTextField { get; set; }
        }
        public static string[] ClientsArray = App.Serv.cClients.Keys.ToArray<string>();
        /// <summary>
        /// Built from the static array at construction and replaced in OnInitialized with a freshly
        /// loaded list.
        /// </summary>
        public IEnumerable<MySelectModel> ieClients = Enumerable.Range(1, ClientsArray.Length).Select(x => new MySelectModel { MyTextField = ClientsArray[x - 1], MyValueField = x });
    }
}
