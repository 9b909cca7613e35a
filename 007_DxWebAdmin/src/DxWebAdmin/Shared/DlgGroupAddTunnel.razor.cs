/*
 * Renders a modal dialog that adds a group to a tunnel: a dropdown lists the keys of
 * App.Serv.cTunnels, and two text inputs take an IP address and a port, each bound both ways to a
 * field. OK runs AcceptChanges, which checks the three values and then calls TunnelClientUpdate to
 * send an "update-tunnel-clients" command. The dialog closes when that command returns status 0.
 * Cancel calls HideModal, which removes the component through App.RemoveComponent. The GroupName
 * parameter fills the title in OnInitialized and forms the first segment of the entry that is
 * sent.
 */
using System;
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DxWebAdmin.Shared
{
    public class DlgGroupAddTunnel : ComponentBase
    {
        /// <summary>
        /// Value of the blank first option, so an unchosen dropdown can be told apart from a real
        /// tunnel; AcceptChanges rejects it just like an empty name.
        /// </summary>
        private const string EmptyTunnel = "EmptyTunnel";

        private string title = "";
        /// <summary>
        /// Prefilled with the loopback address; it is shown in the IP input and becomes the middle
        /// segment of the entry that is sent.
        /// </summary>
        public string VIPs = "127.0.0.1";
        public string Ports = "";
        public bool isAdd = true;
        public bool isOpenClients = true;
        public bool isOpenGroups = true;
        public bool isEditable = true;
        public string editbuttontext = "Edit";
        public string selectedGateway = "";
        public string details = "";

        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        public string TunnelName { get; set; } = "";

        public bool enabled = true;

        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string GroupName { get; set; } = "";

        public bool updating = false;
        public bool autofailback = false;
        public int clientIndex = 0;
        public int groupIndex = 0;
        internal static bool EditVisibility = true;

        /// <summary>
        /// The literal sequence numbers mark source positions for render diffing, so the loop
        /// reuses 16 to 20 for every option rather than counting upward.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(4, "div");
                body.AddMarkupContent(5, "<div>Tunnel:</div>\r\n                ");
                body.OpenElement(6, "select");
                body.AddAttribute(7, "id", "TunnelName");
                body.AddAttribute(8, "TValue", "string");
                body.AddAttribute(9, "value", BindConverter.FormatValue(TunnelName));
                // The binder writes the chosen option back into TunnelName on change, and
                // SetUpdatesAttributeName tells the renderer that this event updates the value
                // attribute.
                body.AddAttribute(10, "onchange",
                    EventCallback.Factory.CreateBinder(this, value => TunnelName = value, TunnelName));
                body.SetUpdatesAttributeName("value");

                body.OpenElement(11, "option");
                body.AddAttribute(12, "id", EmptyTunnel);
                body.AddAttribute(13, "TValue", "string");
                body.AddAttribute(14, "value", EmptyTunnel);
                body.AddContent(15, "");
                body.CloseElement();

                // Options follow the key enumeration order of cTunnels; with no tunnels only the
                // blank option is shown.
                foreach (string tunnel in App.Serv.cTunnels.Keys)
                {
                    body.OpenElement(16, "option");
                    body.AddAttribute(17, "id", tunnel);
                    body.AddAttribute(18, "TValue", "string");
                    body.AddAttribute(19, "value", tunnel);
                    body.AddContent(20, tunnel);
                    body.CloseElement();
                }

                // The first call closes the select and the second closes the enclosing div.
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(21, "\r\n            ");

                body.OpenElement(22, "div");
                body.AddMarkupContent(23, "<div>IP Address:</div>\r\n                    ");
                body.OpenElement(24, "input");
                body.AddAttribute(25, "type", "text");
                body.AddAttribute(26, "role", "textbox");
                body.AddAttribute(27, "required");
                body.AddAttribute(28, "value", BindConverter.FormatValue(VIPs));
                body.AddAttribute(29, "onchange",
                    EventCallback.Factory.CreateBinder(this, value => VIPs = value, VIPs));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(30, "\r\n            ");

                body.OpenElement(31, "div");
                body.AddMarkupContent(32, "<div>Port:</div>\r\n                    ");
                body.OpenElement(33, "input");
                body.AddAttribute(34, "type", "text");
                body.AddAttribute(35, "role", "textbox");
                body.AddAttribute(36, "required");
                body.AddAttribute(37, "value", BindConverter.FormatValue(Ports));
                body.AddAttribute(38, "onchange",
                    EventCallback.Factory.CreateBinder(this, value => Ports = value, Ports));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
            }));
            builder.AddAttribute(39, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(40, "button");
                footer.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptChanges));
                footer.AddContent(42, "OK");
                footer.CloseElement();
                footer.AddMarkupContent(43, "\r\n            ");
                footer.OpenElement(44, "button");
                footer.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(46, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Checks VIPs, then Ports, then TunnelName, and stops at the first failure with an alert.
        /// Only blank or whitespace-only values are rejected; the address and port formats are not
        /// checked.
        /// </summary>
        private void AcceptChanges()
        {
            try
            {
            if (string.IsNullOrWhiteSpace(VIPs))
            {
                App.ShowAlert("Virtual IP cannot be blank");
                return;
            }

            if (string.IsNullOrWhiteSpace(Ports))
            {
                App.ShowAlert("Port cannot be blank");
                return;
            }

            if (string.IsNullOrWhiteSpace(TunnelName) || TunnelName == EmptyTunnel)
            {
                App.ShowAlert("Please select a tunnel");
                return;
            }

            TunnelClientUpdate();
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "Error updating the tunnel clients ");
            }
        }

        /// <summary>
        /// Declared async void, so AcceptChanges cannot await it and returns before the command
        /// finishes. Errors from the awaited call are therefore caught and logged here, not in
        /// AcceptChanges.
        /// </summary>
        internal async void TunnelClientUpdate()
        {
            try
            {
                string okValue = string.Format("+{0}:{1}:{2}", GroupName, VIPs, Ports);

                DxComMessage dxcom = new DxComMessage();
                dxcom.Action = "update-tunnel-clients";
                // The parameters are sent in a fixed order: the tunnel name, an empty string, then
                // the formatted entry.
                dxcom.Params.Add(TunnelName);
                dxcom.Params.Add("");
                dxcom.Params.Add(okValue);
                var results = await App.Serv.ExecuteCommandAsync(dxcom);

                // Only status 0 counts as success; on any other status the dialog stays open so
                // the user can change the values and retry.
                if (results.Status == 0)
                {
                    App.AddNotification(TunnelName + " successfully updated", "Tunnel Maintenance",
                        NotificationList.Severity.Success);
                    HideModal();
                }
                else
                {
                    App.AddNotification("Error updating " + TunnelName, "Tunnel Maintenance",
                        NotificationList.Severity.Warning);
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "Error updating the tunnel clients ");
            }
        }

        internal void HideModal()
        {
            // Passes this component's runtime type to App.RemoveComponent; this one path closes
            // the dialog both after a successful update and on Cancel.
            App.RemoveComponent(this.GetType());
        }
        protected override void OnInitialized()
        {
            // For example, GroupName "Sales" gives the title "Sales: Add Tunnel".
            this.title = GroupName + ": Add Tunnel";
            base.OnInitialized();
        }
    }
}
