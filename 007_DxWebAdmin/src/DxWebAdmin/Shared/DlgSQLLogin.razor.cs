/*
 * Shows a modal dialog that edits the SQL login and password stored for one entry of
 * App.Serv.cInstances, chosen by InstanceID. When the dialog initializes, UpdateData reads that
 * entry's InstanceInfo tag and puts its login and decrypted password into the two inputs. OK runs
 * AddSQLCmd, which encrypts the typed password and sends a "set-sqlcred" command. On a zero status
 * it writes the new login and encrypted password back into the cached InstanceInfo. Both OK and
 * Cancel end in HideModal, which removes the dialog through App.RemoveComponent.
 */
using ObtaLio;
using DxWebAdmin.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Diagnostics.CodeAnalysis;

namespace DxWebAdmin.Shared
{
    public class DlgSQLLogin : ComponentBase
    {
        /// <summary>
        /// When true, disables both inputs and the OK button.
        /// </summary>
        private bool sqlActive = false;
        private string SQLPassword = "";
        private string SQLLogin = "";

        /// <summary>
        /// Key into App.Serv.cInstances. UpdateData and AddSQLCmd both index with it, so it must
        /// name an existing entry whose Tag is an InstanceInfo.
        /// </summary>
        [Parameter]
        public string InstanceID { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", "Add SQL Instance");
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(4, "div");
                body.AddAttribute(5, "class", "row");
                body.AddMarkupContent(6, "<div class=\"col-2\">Login:</div>");
                body.OpenElement(7, "div");
                body.AddAttribute(8, "class", "col-10");
                body.OpenElement(9, "input");
                body.AddAttribute(10, "type", "text");
                body.AddAttribute(11, "role", "textbox");
                body.AddAttribute(12, "disabled", sqlActive);
                body.AddAttribute(13, "autocomplete", "off");
                body.AddAttribute(14, "class", "textNoautocomplete");
                body.AddAttribute(15, "value", BindConverter.FormatValue(SQLLogin));
                // Two-way binding: the change event writes the typed text back into SQLLogin, and
                // SetUpdatesAttributeName tells the renderer that this event updates the value
                // attribute.
                body.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => SQLLogin = value, SQLLogin));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();

                body.OpenElement(18, "div");
                body.AddAttribute(19, "class", "row");
                body.AddMarkupContent(20, "<div class=\"col-2\">Password:</div>");
                body.OpenElement(21, "div");
                body.AddAttribute(22, "class", "col-10");
                body.OpenElement(23, "input");
                body.AddAttribute(24, "type", "password");
                body.AddAttribute(25, "role", "textbox");
                body.AddAttribute(26, "disabled", sqlActive);
                body.AddAttribute(27, "autocomplete", "new-password");
                body.AddAttribute(28, "value", BindConverter.FormatValue(SQLPassword));
                // Same binding as the login. SQLPassword holds plain text, and encryption happens
                // only in AddSQLCmd.
                body.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => SQLPassword = value, SQLPassword));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
            }));
            builder.AddAttribute(30, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(31, "button");
                // OK sends the credentials. Cancel only closes the dialog and leaves the cached
                // InstanceInfo untouched.
                footer.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSQLCmd));
                footer.AddAttribute(33, "Loading", sqlActive);
                footer.AddAttribute(34, "disabled", sqlActive);
                footer.AddContent(35, "OK");
                footer.CloseElement();
                footer.OpenElement(37, "button");
                footer.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(39, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            // Runs before the first render. UpdateData is async void, so OnInitialized does not
            // wait for the decrypt to finish.
            UpdateData();
            base.OnInitialized();
         
        }
        
        /// <summary>
        /// The login is assigned before any await, so it is in place for the first render. The
        /// password is assigned only after App.Decrypt returns. An empty stored password skips
        /// decryption and leaves the box empty.
        /// </summary>
        protected async void UpdateData()
        {
            InstanceInfo ii = App.Serv.cInstances[InstanceID].Tag as InstanceInfo;
            SQLLogin = ii.login;
            if (string.IsNullOrEmpty(ii.password))
                SQLPassword = "";
            else
                SQLPassword = await App.Decrypt(ii.password);
        }

        protected async void AddSQLCmd()
        {
            string passwrd;
            // An empty password is sent as an empty string rather than encrypted, which matches
            // the empty check in UpdateData.
            if (string.IsNullOrEmpty(SQLPassword))
                passwrd = "";
            else
                passwrd = await App.Encrypt(SQLPassword);

            DxComMessage cmd = new DxComMessage();
            cmd.Action = "set-sqlcred";
            cmd.Params.Add(App.Serv.cInstances[InstanceID].ID); // VHOST\INSTANCE
            cmd.Params.Add(SQLLogin);
            cmd.Params.Add(passwrd);
            // Params are sent in the order instance ID, login, encrypted password.
            DxComMessage resp = await App.Serv.ExecuteCommandAsync(cmd);
            InstanceInfo instd = App.Serv.cInstances[InstanceID].Tag as InstanceInfo;
            // Only a zero status updates the cache. The stored password is the encrypted form, the
            // same form UpdateData later decrypts.
            if (resp.Status.Equals(0))
            {
                instd.login = SQLLogin;
                instd.password =passwrd;
                App.AddNotification("SQL login credentials updated", "SQL Instance Manager", NotificationList.Severity.Success);
                App.Serv.cInstances[InstanceID].Tag = instd;
            } else
                App.AddNotification("Error updating SQL Login Credentials", "SQL Instance Manager", NotificationList.Severity.Warning);
            // Closes after success and failure alike.
            HideModal();

            
        }

        private void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }


    }
}
