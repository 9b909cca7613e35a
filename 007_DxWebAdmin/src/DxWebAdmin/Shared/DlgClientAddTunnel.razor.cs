/*
 * Shows a modal dialog where the user picks a tunnel and enters a virtual IP and a port for the
 * client named by ClientName, then sends that entry to the server as an "update-tunnel-clients"
 * command. BuildRenderTree renders a Dialog whose body binds a tunnel dropdown and two text inputs
 * two-way to TunnelName, VIPs and Ports. OK runs AcceptChanges, which rejects blank input before
 * calling TunnelClientUpdate. Cancel, and any update the server accepts, call HideModal to remove
 * the dialog. OnInitialized builds the title once from ClientName.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Blazored.LocalStorage;
using DxWebAdmin.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ObtaLio;

namespace DxWebAdmin.Shared
{
    public class DlgClientAddTunnel : ComponentBase
    {


        private string title = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(4, "div");
                body.AddMarkupContent(5, "<div>Tunnel:</div>");
                body.OpenElement(6, "select");
                body.AddAttribute(7, "id", "TunnelName");
                body.AddAttribute(8, "TValue", "string");
                // The value attribute, the onchange binder and SetUpdatesAttributeName("value")
                // together act as two-way binding: the select shows TunnelName, and choosing an
                // option writes that option's value back to it.
                body.AddAttribute(9, "value", BindConverter.FormatValue(TunnelName));
                body.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, value => TunnelName = value, TunnelName));
                body.SetUpdatesAttributeName("value");
                // Placeholder option with the value "EmptyTunnel" and blank text; AcceptChanges
                // treats this value as "no tunnel chosen".
                body.OpenElement(11, "option");
                body.AddAttribute(12, "id", "EmptyTunnel");
                body.AddAttribute(13, "TValue", "string");
                body.AddAttribute(14, "value", "EmptyTunnel");
                body.AddContent(15, "");
                body.CloseElement();
                // Adds one option per key of App.Serv.cTunnels, read again on each render. The
                // option text and value are both the tunnel key.
                foreach (string tunnel in App.Serv.cTunnels.Keys)
                {
                    body.OpenElement(16, "option");
                    body.AddAttribute(17, "id", tunnel);
                    body.AddAttribute(18, "TValue", "string");
                    body.AddAttribute(19, "value", tunnel);
                    body.AddContent(20, tunnel);
                    body.CloseElement();
                }
                body.CloseElement();
                body.CloseElement();

                body.OpenElement(22, "div");
                body.AddMarkupContent(23, "<div>IP Address:</div>");
                body.OpenElement(24, "input");
                body.AddAttribute(25, "type", "text");
                body.AddAttribute(26, "role", "textbox");
                // The HTML required attribute does not block the OK button's handler, so
                // AcceptChanges repeats the blank checks itself.
                body.AddAttribute(27, "required");
                body.AddAttribute(28, "value", BindConverter.FormatValue(VIPs));
                body.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => VIPs = value, VIPs));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();

                body.OpenElement(31, "div");
                body.AddMarkupContent(32, "<div>Port:</div>");
                body.OpenElement(33, "input");
                body.AddAttribute(34, "required");
                body.AddAttribute(35, "type", "text");
                body.AddAttribute(36, "role", "textbox");
                body.AddAttribute(37, "value", BindConverter.FormatValue(Ports));
                body.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => Ports = value, Ports));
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
                footer.OpenElement(44, "button");
                footer.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(46, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Checks VIP, then port, then tunnel. The first failing check shows an alert and returns
        /// without sending anything. Whitespace-only text counts as blank. Any exception thrown by
        /// TunnelClientUpdate is logged here.
        /// </summary>
        async private void AcceptChanges()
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
                if (string.IsNullOrWhiteSpace(TunnelName) || TunnelName == "EmptyTunnel")
                {
                    App.ShowAlert("Please select a tunnel");
                    return;
                }
                await TunnelClientUpdate();
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "Error updating the tunnel clients ");
            }
        }


        internal async Task TunnelClientUpdate()
        {
            try
            {
                string str = "";
                str = string.Format("+{0}:{1}:{2}", ClientName, VIPs, Ports);
                DxComMessage message = new DxComMessage();
                message.Action = "update-tunnel-clients";
                // Params go in this order: tunnel name, client entry, then an empty string.
                message.Params.Add(TunnelName);
                message.Params.Add(str);
                message.Params.Add("");
                DxComMessage result = await App.Serv.ExecuteCommandAsync(message);
                // Status 0 means success: a success notice is posted and the dialog closes. Any
                // other status posts a warning and leaves the dialog open, so the user can correct
                // the input and press OK again.
                if (result.Status == 0)
                {
                    App.AddNotification(TunnelName + " successfully updated", "Tunnel Maintenance", NotificationList.Severity.Success);
                    HideModal();
                }
                else
                {
                    App.AddNotification("Error updating " + TunnelName, "Tunnel Maintenance", NotificationList.Severity.Warning);
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "");
            }
        }
        /// <summary>
        /// Removes the dialog from App by its component type, not by instance.
        /// </summary>
        internal void HideModal()
        {
            App.RemoveComponent(this.GetType());            
        }
       [property: Obfuscation(Feature = "renaming", Exclude = true)]
       [Parameter]
       public string ClientName { get; set; } = "";
       /// <summary>
       /// Starts empty, and AcceptChanges rejects that in the same way as the "EmptyTunnel"
       /// placeholder.
       /// </summary>
       [property: Obfuscation(Feature = "renaming", Exclude = true)]
       private string TunnelName { get; set; } = "";
       /// <summary>
       /// Pre-fills the IP box, so the VIP check only fails if the user clears it.
       /// </summary>
       private string VIPs = "127.0.0.1";
       private string Ports = "";

        /// <summary>
        /// OnInitialized runs once per instance, so the title keeps the ClientName value present at
        /// first render.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            title = ClientName + " Add Tunnel";
        }
    }

}
