using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Threading.Tasks;

namespace DxWebAdmin.Shared
{
    public class DlgAddClient : ComponentBase
    {
        string title => (bUpdate ? "Update" : "Add") + " Client";
        [System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")]
        [Parameter]
        public string ClientName { get; set; } = "";
        private ObtaLio.DxClient _client = new ObtaLio.DxClient();
        public int sessioncount = 0;
        public bool bUnlimited = false;
        public string Description = "";
        public string Password = "";
        public bool bUpdate = false;
        public bool closing = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Title", title);
            builder.AddAttribute(2, "Show", !closing);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(4, "div");
                body.AddAttribute(5, "class", "row");
                body.AddMarkupContent(6, "<div class=\"col-3\">Username:</div>\n");
                body.OpenElement(7, "div");
                body.AddAttribute(8, "class", "col-9");
                body.OpenElement(9, "input");
                body.AddAttribute(10, "type", "text");
                body.AddAttribute(11, "role", "textbox");
                body.AddAttribute(12, "autocomplete", "off");
                body.AddAttribute(13, "Disabled", bUpdate);
                body.AddAttribute(14, "value", BindConverter.FormatValue(ClientName));
                body.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => ClientName = value, ClientName));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(16, "\n");

                body.OpenElement(17, "div");
                body.AddAttribute(18, "class", "row");
                body.AddMarkupContent(19, "<div class=\"col-3\">Password:</div>\n");
                body.OpenElement(20, "div");
                body.AddAttribute(21, "class", "col-9");
                body.OpenElement(22, "input");
                body.AddAttribute(23, "type", "password");
                body.AddAttribute(24, "role", "textbox");
                body.AddAttribute(25, "class", "textNoautocomplete");
                body.AddAttribute(26, "autocomplete", "new-password");
                body.AddAttribute(27, "value", BindConverter.FormatValue(Password));
                body.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Password = value, Password));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(29, "\n");

                body.OpenElement(30, "div");
                body.AddAttribute(31, "class", "row");
                body.AddMarkupContent(32, "<div class=\"col-3 para-ut8small\">Session Count:</div>\n");
                body.OpenElement(33, "div");
                body.AddAttribute(34, "class", "col-3");
                body.OpenElement(35, "button");
                body.AddAttribute(36, "class", "check-button para-ut8small");
                body.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => bUnlimited = !bUnlimited));
                if (bUnlimited)
                {
                    body.AddMarkupContent(38, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
                }
                else
                {
                    body.AddMarkupContent(39, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
                }
                body.AddMarkupContent(40, " Unlimited\n");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(41, "\n");
                body.OpenElement(42, "div");
                body.AddAttribute(43, "class", "col-3");
                body.OpenElement(44, "input");
                body.AddAttribute(45, "type", "text");
                body.AddAttribute(46, "value", sessioncount);
                body.AddAttribute(47, "TValue", "int");
                body.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs i) =>
                {
                    if (int.TryParse(i.Value?.ToString(), out int value))
                        sessionValue(value);
                }));
                body.AddAttribute(49, "role", "spinbutton");
                body.AddAttribute(50, "min", "0");
                body.AddAttribute(51, "disabled", bUnlimited);
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(52, "\n");
                body.AddMarkupContent(53, "<div class=\"col-3 para-ut8small\">(0 = disabled)</div>");
                body.CloseElement();
                body.AddMarkupContent(54, "\n");

                body.OpenElement(55, "div");
                body.AddAttribute(56, "class", "row");
                body.AddMarkupContent(57, "<div class=\"col-3\">Description:</div>\n");
                body.OpenElement(58, "div");
                body.AddAttribute(59, "class", "col-9");
                body.OpenElement(60, "textarea");
                body.AddAttribute(61, "rows", "3");
                body.AddAttribute(62, "cols", "5");
                body.AddAttribute(63, "value", BindConverter.FormatValue(Description));
                body.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Description = value, Description));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
            }));
            builder.AddAttribute(65, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(66, "button");
                footer.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddClientData));
                footer.AddContent(68, "OK");
                footer.CloseElement();
                footer.AddMarkupContent(69, "\n");
                footer.OpenElement(70, "button");
                footer.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(72, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        private object selectedSearchValue { get; set; }
        private void MySearchHandler(object newValue)
        {
            selectedSearchValue = newValue;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            if (App.Serv.cClients.ContainsKey(ClientName))
            {
                bUpdate = true;
                _client = App.Serv.cClients[ClientName];
                Description = _client.Description;
                sessioncount = Convert.ToInt32(_client.SessionCount);
                if (sessioncount == -1)
                {
                    sessioncount = 0;
                    bUnlimited = true;
                }
                this.StateHasChanged();
            }
        }

        private void AddClientData()
        {
            if (!string.IsNullOrEmpty(Password))
            {
                _client.Password = Password;
            }
            _client.Name = ClientName;
            _client.Description = Description;
            if (bUnlimited)
            {
                sessioncount = -1;
            }
            _client.SessionCount = sessioncount.ToString();
            if ((!bUpdate) && App.Serv.cClients.ContainsKey(_client.Name))
            {
                App.SimpYesNo(String.Format("Client {0} already exists.\nDo you want to overwrite the old data with this data?", _client.Name),
                        "Client Exists",
                        async () => { await this.UpdateData(false); }, false);
            }
            else
            {
                UpdateData(!bUpdate);
            }
        }

        private void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }

        internal void sessionValue(int value)
        {
            if (value < 0)
            {
                value = 0;
            }
            sessioncount = value;
        }

        internal async Task UpdateData(bool add)
        {
            var cmd = new ObtaLio.DxComMessage();
            cmd.Action = add ? "add-client" : "update-client";
		    cmd.Params.Add(_client.Name);
		    cmd.Params.Add(_client.Password);
		    cmd.Params.Add(_client.Description);
		    cmd.Params.Add(_client.SessionCount);

		    var result = await App.Serv.ExecuteCommandAsync(cmd);
		    if (result.Status == 0)
		    {
                HideModal();
                App.AddNotification(cmd.Action + " Successful", "Client  Maintenance", NotificationList.Severity.Success);
		    }
		    else
		    {
                App.AddNotification(cmd.Action + " Failed", "Client  Maintenance", NotificationList.Severity.Warning);
		    }
        }
    }
}
