using System;
using System.Threading.Tasks;
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace DxWebAdmin.Shared
{
    public class DlgAddCredential : ComponentBase
    {
        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string Credential { get; set; } = "";
        internal string _name = "";
        internal string _login = "";
        internal string _type = "Kerberos";
        internal string _kerberos = "";
        internal string _password = "";
        internal string Password = "";
        internal string ErrorMsg = "";
        internal DxCred _cred = new DxCred();
        internal bool IsKerberos = true;
        internal bool IsChangePass = true;
        internal string title = "Credential Maintenance";
        internal bool IsUpdate = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "OnHidden", new Action(closeDlg));
            builder.AddAttribute(4, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(5, "div");
                body.AddAttribute(6, "class", "row");
                body.AddMarkupContent(7, "<label for=\"CredName\" class=\"col-2\">Credential</label>\n");
                body.OpenElement(8, "input");
                body.AddAttribute(9, "class", "col-10");
                body.AddAttribute(10, "name", "CredName");
                body.AddAttribute(11, "id", "CredName");
                body.AddAttribute(12, "type", "text");
                body.AddAttribute(13, "role", "textbox");
                body.AddAttribute(14, "placeholder", "Credential Name");
                body.AddAttribute(15, "disabled", IsUpdate);
                body.AddAttribute(16, "autocomplete", "off");
                body.AddAttribute(17, "value", BindConverter.FormatValue(_name));
                body.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _name = value, _name));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(19, "\n");

                body.OpenElement(20, "div");
                body.AddAttribute(21, "class", "row");
                body.AddMarkupContent(22, "<label for=\"CredType\" class=\"col-2\">Type</label>\n");
                body.OpenElement(23, "select");
                body.AddAttribute(24, "name", "CredType");
                body.AddAttribute(25, "id", "CredType");
                body.AddAttribute(26, "class", "col-10");
                body.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, UpdateLayout));
                body.OpenElement(28, "option");
                body.AddAttribute(29, "id", "Kerberos");
                body.AddAttribute(30, "value", "Kerberos");
                body.AddAttribute(31, "selected", _type.Equals("Kerberos"));
                body.AddContent(32, "Kerberos Credential Cache");
                body.CloseElement();
                body.AddMarkupContent(33, "\n");
                body.OpenElement(34, "option");
                body.AddAttribute(35, "id", "Password");
                body.AddAttribute(36, "value", "Password");
                body.AddAttribute(37, "selected", _type.Equals("Password"));
                body.AddContent(38, "Password");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(39, "\n");

                body.OpenElement(40, "div");
                body.AddAttribute(41, "class", "row");
                body.AddAttribute(42, "hidden", !IsKerberos);
                body.AddMarkupContent(43, "<label class=\"col-2\" for=\"KerberosValue\">Kerberos Value</label>\n");
                body.OpenElement(44, "textarea");
                body.AddAttribute(45, "name", "KerberosValue");
                body.AddAttribute(46, "class", "col-10");
                body.AddAttribute(47, "rows", "5");
                body.AddAttribute(48, "cols", "12");
                body.AddAttribute(49, "value", BindConverter.FormatValue(_kerberos));
                body.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _kerberos = value, _kerberos));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(51, "\n");

                body.OpenElement(52, "div");
                body.AddAttribute(53, "hidden", IsKerberos);
                body.OpenElement(54, "div");
                body.AddAttribute(55, "class", "row");
                body.AddMarkupContent(56, "<label for=\"Login\" class=\"col-2\">Login</label>\n");
                body.OpenElement(57, "input");
                body.AddAttribute(58, "class", "col-10");
                body.AddAttribute(59, "name", "Login");
                body.AddAttribute(60, "id", "Login");
                body.AddAttribute(61, "type", "text");
                body.AddAttribute(62, "role", "textbox");
                body.AddAttribute(63, "placeholder", "Login");
                body.AddAttribute(64, "autocomplete", "off");
                body.AddAttribute(65, "value", BindConverter.FormatValue(_login));
                body.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _login = value, _login));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(67, "\n");
                body.OpenElement(68, "div");
                body.AddAttribute(69, "class", "row");
                body.OpenElement(70, "label");
                body.AddAttribute(71, "for", "Pass");
                body.AddAttribute(72, "class", "col-2");
                body.AddAttribute(73, "hidden", !IsChangePass);
                body.AddContent(74, "Password");
                body.CloseElement();
                body.AddMarkupContent(75, "\n");
                body.OpenElement(76, "input");
                body.AddAttribute(77, "class", "col-10");
                body.AddAttribute(78, "name", "Pass");
                body.AddAttribute(79, "id", "Pass");
                body.AddAttribute(80, "type", "password");
                body.AddAttribute(81, "role", "textbox");
                body.AddAttribute(82, "placeholder", "Password");
                body.AddAttribute(83, "autocomplete", "off");
                body.AddAttribute(84, "hidden", !IsChangePass);
                body.AddAttribute(85, "value", BindConverter.FormatValue(_password));
                body.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _password = value, _password));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.AddMarkupContent(87, "\n");
                body.OpenElement(88, "label");
                body.AddAttribute(89, "for", "PassButton");
                body.AddAttribute(90, "class", "col-2");
                body.AddAttribute(91, "hidden", IsChangePass);
                body.AddContent(92, "Password");
                body.CloseElement();
                body.AddMarkupContent(93, "\n");
                body.OpenElement(94, "button");
                body.AddAttribute(95, "class", "col-10");
                body.AddAttribute(96, "name", "PassButton");
                body.AddAttribute(97, "id", "PassButton");
                body.AddAttribute(98, "onclick", new Action(() =>
                {
                    IsChangePass = true;
                    StateHasChanged();
                }));
                body.AddAttribute(99, "hidden", IsChangePass);
                body.AddContent(100, "Change Password");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(101, "\n");

                body.OpenElement(102, "div");
                body.AddAttribute(103, "class", "row");
                body.AddAttribute(104, "hidden", string.IsNullOrEmpty(ErrorMsg));
                body.OpenElement(105, "label");
                body.AddAttribute(106, "class", "col-12 alert-warning");
                body.AddContent(107, ErrorMsg);
                body.CloseElement();
                body.CloseElement();
            }));
            builder.AddAttribute(108, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(109, "button");
                footer.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Accept));
                footer.AddContent(111, "Ok");
                footer.CloseElement();
                footer.AddMarkupContent(112, "\n");
                footer.OpenElement(113, "button");
                footer.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, closeDlg));
                footer.AddContent(115, "Close");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            if(!string.IsNullOrEmpty(Credential))
            {
                IsUpdate = true;
                if (App.Serv.cCredentials.ContainsKey(Credential.ToUpper()))
                {
                    IsChangePass = false;
                    _cred = App.Serv.cCredentials[Credential.ToUpper()];
                    this._name = _cred.Name;
                    this._login = _cred.Login;
                    this._kerberos = Convert.ToBase64String(_cred.Krbtgt);

                    if (string.IsNullOrEmpty(_cred.Password))
                    {
                        this._type = "Kerberos";
                        IsKerberos = true;
                    }
                    else
                    {
                        this._type = "Password";
                        IsKerberos = false;
                    }
                }
            }
        }

        internal void UpdateLayout(ChangeEventArgs e)
        {
            this._type = e.Value.ToString();
            this.IsKerberos = false;
            if (this._type == "Kerberos")
                this.IsKerberos = true;
            StateHasChanged();
        }
        internal void closeDlg()
        {
            App.RemoveComponent(this.GetType());
        }

        internal async void Accept()
        {
            if (string.IsNullOrEmpty(_name))
            {
                ErrorMsg = "Credenial Name can not be empty.";
                return;
            }

            if (!IsUpdate && App.Serv.cCredentials.ContainsKey(_name.ToUpper()))
            {
                ErrorMsg = "Credenial named " + App.Serv.cCredentials[_name.ToUpper()].Name + " already exists.";
                return;
            }

            _cred.Name = _name;

            if (IsKerberos)
            {
                if (string.IsNullOrEmpty(_kerberos))
                {
                    ErrorMsg = "Kerberos Value can not be empty.";
                    return;
                }
                try
                {
                    _cred.Krbtgt = Convert.FromBase64String(_kerberos);
                    _cred.CredType = "Kerberos";
                }
                catch(Exception)
                {
                    ErrorMsg = "Kerberos Credential Cache is not valid";
                    return;
                }
            }
            else
            {
                _cred.CredType = "password";
                if (string.IsNullOrEmpty(_login))
                {
                    ErrorMsg = "Login can not be empty.";
                    return;
                }
                else
                    _cred.Login = _login;

                if(string.IsNullOrEmpty(_password) && !IsUpdate)
                {
                    ErrorMsg = "Password can not be empty.";
                    return;
                }
                else
                    _cred.Password = await App.Encrypt(_password);
            }

            if (IsUpdate)
            {
                DxComMessage result = await CredentialUpdate(_cred);
                if (result.Status != 0)
                    App.AddNotification("Error updating credential.", "Credential Manager", NotificationList.Severity.Warning);
                else
                {
                    App.Serv.UpdateParent();
                    App.AddNotification("Credential " + _name + " Updated", "Credential Manager", NotificationList.Severity.Success);
                }
            }
            else
            {
                DxComMessage result = await CredentialAdd(_cred);
                if (result.Status != 0)
                    App.AddNotification("Error adding credential", "Credential Manager", NotificationList.Severity.Warning);
                else
                {
                    App.Serv.UpdateParent();
                    App.AddNotification("Credential " + _name + " Added", "Credential Manager", NotificationList.Severity.Success);
                }
            }
            closeDlg();
        }

        internal async Task<DxComMessage> CredentialAdd(DxCred credential)
        {
            var cmd = new DxComMessage();
            cmd.Action = "add-cred";
            cmd.Params.Add(credential.Name);
            if (credential.CredType.Equals("Kerberos"))
            {
                cmd.Params.Add("krbtgt");
                cmd.Params.Add(Convert.ToBase64String(credential.Krbtgt));
            }
            else if (credential.CredType.Equals("password"))
            {
                cmd.Params.Add("password");
                cmd.Params.Add(credential.Login);
                cmd.Params.Add(credential.Password); // encrypted once, when read from the dialog
            }

            return await App.Serv.ExecuteCommandAsync(cmd);
        }

        internal async Task<DxComMessage> CredentialUpdate(DxCred credential)
        {
            var cmd = new DxComMessage();
            cmd.Action = "update-cred";
            cmd.Params.Add(credential.Name);
            if (string.IsNullOrWhiteSpace(credential.Password))
            {
                cmd.Params.Add("krbtgt");
                cmd.Params.Add(Convert.ToBase64String(credential.Krbtgt));
            }
            else
            {
                cmd.Params.Add("password");
                cmd.Params.Add(credential.Login);
                cmd.Params.Add(credential.Password); // encrypted once, when read from the dialog
            }

            return await App.Serv.ExecuteCommandAsync(cmd);
        }
    }
}
