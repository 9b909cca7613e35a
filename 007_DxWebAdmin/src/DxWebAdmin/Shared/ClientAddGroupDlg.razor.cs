/*
 * Adds one client to a client group chosen from a drop-down list. The list holds a blank option
 * plus every key of App.Serv.cGroup, and the change binder writes the chosen value into GroupName.
 * OK runs AcceptChanges, which checks that a group was picked and awaits GroupClientUpdate. That
 * method sends an "update-client-group" command with the group's members plus the new client. On
 * success it adds the client to the cached group and closes the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace DxWebAdmin.Shared
{    
    public class DlgClientAddGroup : ComponentBase
    {
        /// <summary>
        /// Not a parameter. It is set only by the select's onchange binder and stays empty until
        /// the user picks an option.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true)]
        public string GroupName { get; set; } = "";
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string ClientName { get; set; } = "";
        /// <summary>
        /// Empty on the first render. AcceptChanges fills it, so the title appears only after OK
        /// has been pressed.
        /// </summary>
        string title = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(4, "div");
                body.AddMarkupContent(5, "<div>Groups:</div>");
                body.OpenElement(6, "select");
                body.AddAttribute(7, "id", "GroupName");
                body.AddAttribute(8, "TValue", "string");
                body.AddAttribute(9, "value", BindConverter.FormatValue(GroupName));
                body.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string>(value => GroupName = value), GroupName));
                // Tells the renderer that the browser updates the value attribute, so the bound
                // value stays in step on re-render.
                body.SetUpdatesAttributeName("value");
                body.OpenElement(11, "option");
                body.AddAttribute(12, "id", "EmptyGroup");
                body.AddAttribute(13, "TValue", "string");
                // Choosing this blank option stores "EmptyGroup" in GroupName, which passes the
                // whitespace check in AcceptChanges. GroupClientUpdate then sends nothing unless
                // cGroup has that key.
                body.AddAttribute(14, "value", "EmptyGroup");
                body.AddContent(15, "");
                body.CloseElement();
                foreach (string group in App.Serv.cGroup.Keys)
                {
                    body.OpenElement(16, "option");
                    body.AddAttribute(17, "id", group);
                    body.AddAttribute(18, "TValue", "string");
                    body.AddAttribute(19, "value", group);
                    body.AddContent(20, group);
                    body.CloseElement();
                }
                body.CloseElement();
                body.CloseElement();
            }));
            builder.AddAttribute(21, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(22, "button");
                footer.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(AcceptChanges)));
                footer.AddContent(24, "OK");
                footer.CloseElement();
                footer.OpenElement(26, "button");
                footer.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(HideModal)));
                footer.AddContent(28, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        private async void AcceptChanges()
        {
            try
            {
                title = ClientName + ": Add Group ";
                // Catches the case where nothing was selected, since GroupName starts empty.
                if (String.IsNullOrWhiteSpace(GroupName))
                {
                    App.ShowAlert("Please select a group.");
                    return;
                }
                await GroupClientUpdate();
            }
            catch (Exception e)
            {
                App.WriteError(e, "Error updating the client to Groups");
            }
        }

        /// <summary>
        /// Adds the client to the selected group on the server.
        /// </summary>         
        internal async Task GroupClientUpdate()
        {
            try
            {
                if (App.Serv.cGroup.ContainsKey(GroupName))
                {
                    ObtaLio.DxClientGroup dxEntity = App.Serv.cGroup[GroupName];
                    // Copies the cached members and appends the client with a "+" prefix. With
                    // members x and y and client c, the parameter becomes "x,y,+c".
                    var members = new System.Collections.Generic.List<string>(dxEntity.Members) { "+" + ClientName };

                    ObtaLio.DxComMessage cmd = new ObtaLio.DxComMessage();
                    cmd.Action = "update-client-group";
                    cmd.Params.Add(GroupName);
                    String clientString = String.Join(",", members.ToArray());
                    cmd.Params.Add(clientString);
                    // The group's current description is sent back unchanged alongside the new
                    // member list.
                    cmd.Params.Add(dxEntity.Description);
                    var resp = await App.Serv.ExecuteCommandAsync(cmd);                    

                    if (resp.Status == 0)
                    {
                        // On success the cached group gets the same entry, so App.Serv.cGroup
                        // matches the server without a reload.
                        dxEntity.Members.Add("+" + ClientName);
                        App.AddNotification("Client added to group", "Client Maintenance", NotificationList.Severity.Success);
                        HideModal();
                        return;
                    }
                    else
                    {
                        // On failure the server's first reply parameter is shown, and the dialog
                        // stays open for another try.
                        App.AddNotification("Client failed to add to group\n" + resp.Params[0], "Client Maintenance", NotificationList.Severity.Warning);
                    }
                }
            }
            catch(Exception e)
            {
                App.WriteError(e, "");
            }            
        }

        private void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }        
    }    
}
