/*
 * Shows a dialog that activates licenses by hand, one node at a time, working through the
 * node-to-code entries in ManualActivate. Each time parameters are set, LoadNextLic takes the
 * first entry and removes it. If that entry has a code, a "get-license-request" command is sent,
 * and the reply fills LicenseRequest and sets valid. The user copies the request to the clipboard
 * through JS interop, pastes the answer into License, and presses OK to send "set-license";
 * success loads the next entry. When no entries are left, App.RemoveComponent is called with this
 * type. targetNode, LicCode, valid and LicenseRequest are shared between the render tree and these
 * server round trips.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Reflection;
using Microsoft.JSInterop;

namespace DxWebAdmin.Shared
{
    public class DlgManualActivation : ComponentBase
    {
        /// <summary>
        /// Dialog header text, built in OnParametersSet.
        /// </summary>
        private string title = "";
        /// <summary>
        /// License answer pasted by the user; LoadNextLic clears it for each new entry and
        /// AcceptChanges refuses to send it empty.
        /// </summary>
        public string License = "";
        /// <summary>
        /// Code for the current entry, taken from the dictionary value or typed into the input.
        /// </summary>
        public string LicCode = "";
        /// <summary>
        /// Pending activations keyed by node name with the license code as value; LoadNextLic reads
        /// Count directly, so this must be non-null, and it removes entries from the very instance
        /// the parent passed in.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public Dictionary<string, string> ManualActivate { get; set; }

        /// <summary>
        /// Node name; LoadNextLic overwrites it with the current key, and it is added as an extra
        /// command parameter only when non-empty.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string targetNode { get; set; } = "";
        [Inject] private IJSRuntime JSRuntime { get; set; }

        public bool updating = false;
        /// <summary>
        /// Request text returned by the server, shown in the first textarea and copied by
        /// CopyRequest.
        /// </summary>
        public string LicenseRequest;
        /// <summary>
        /// True only when the last "get-license-request" returned status 0; it picks the green or
        /// red icon and gates OK.
        /// </summary>
        public bool valid;
        public string _targetnode = "";

        /// <summary>
        /// Sequence numbers are constants tied to each call site, so the renderer can match
        /// elements across renders; the two icon branches use the distinct numbers 15 and 16.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(4, "div");
                body.AddAttribute(5, "class", "row");
                body.AddMarkupContent(6, "<div class=\"col-2\">License code:</div>\r\n                ");
                body.OpenElement(7, "div");
                body.AddAttribute(8, "class", "col-10");
                body.OpenElement(9, "input");
                body.AddAttribute(10, "type", "text");
                body.AddAttribute(11, "role", "textbox");
                body.AddAttribute(12, "value", LicCode);
                // The binder calls changeText instead of assigning LicCode directly, so typing a
                // new code also fetches a new request.
                body.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, changeText, LicCode));
                body.CloseElement();
                body.AddMarkupContent(14, "\r\n                            &nbsp; &nbsp;\r\n");
                if (valid)
                {
                    body.AddMarkupContent(15, "<img class=\"iconSize\" src=\"/images/enterprise_ball_green.png\">");
                }
                else
                {
                    body.AddMarkupContent(16, "<img class=\"iconSize\" src=\"/images/enterprise_ball_red.png\">");
                }
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(17, "\r\n            ");
                body.AddMarkupContent(18, "<ol><li>Enter a license code</li>\r\n                <li>\r\n                    Copy the license request to clipboard\r\n                </li>\r\n                <li>\r\n                    Go to https://clients.example/Data/Activation.aspx and activate with the license request\r\n                </li>\r\n                <li>\r\n                    Paste the license answer to the License field\r\n                </li>\r\n                <li>\r\n                    Click OK to complete the process\r\n                </li>\r\n                <li>Click Cancel to close the manual activation process</li></ol>\r\n            ");
                body.AddMarkupContent(19, "<div class=\"col-2\">License request:</div>\r\n            ");
                body.OpenElement(20, "div");
                body.AddAttribute(21, "class", "row");
                body.OpenElement(22, "div");
                body.AddAttribute(23, "class", "col-2");
                body.OpenElement(24, "textarea");
                body.AddAttribute(25, "rows", "5");
                body.AddAttribute(26, "cols", "5");
                body.AddAttribute(27, "value", BindConverter.FormatValue(LicenseRequest));
                body.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, value => LicenseRequest = value, LicenseRequest));
                // Marks "value" as updated by the onchange handler, so the renderer keeps its copy
                // of the text in step with what the user typed.
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(29, "\r\n            ");
                body.OpenElement(30, "div");
                body.AddAttribute(31, "class", "col-11");
                body.OpenElement(32, "button");
                body.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyRequest));
                body.AddContent(34, "Copy");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(35, " \r\n            ");
                body.AddMarkupContent(36, "<div class=\"col-2\">License:</div>\r\n            ");
                body.OpenElement(37, "div");
                body.AddAttribute(38, "class", "row");
                body.OpenElement(39, "div");
                body.AddAttribute(40, "class", "col-2");
                body.OpenElement(41, "textarea");
                body.AddAttribute(42, "rows", "5");
                body.AddAttribute(43, "cols", "5");
                body.AddAttribute(44, "value", BindConverter.FormatValue(License));
                body.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, value => License = value, License));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
            }));
            builder.AddAttribute(46, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(47, "button");
                // OK goes through AcceptChanges' checks, while Cancel closes the dialog and drops
                // any entries still queued.
                footer.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptChanges));
                footer.AddContent(49, "OK");
                footer.CloseElement();
                footer.AddMarkupContent(50, "\r\n            ");
                footer.OpenElement(51, "button");
                footer.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(53, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // The title is built before LoadNextLic replaces targetNode, so it shows the value the
            // parent passed rather than the first queued key.
            title = targetNode + " Manual Activation";
            LoadNextLic();

        }

        /// <summary>
        /// Example: {"NodeA":"code1","NodeB":""} first sets NodeA and fetches a request for code1;
        /// after a successful OK, NodeB is loaded with an empty code, so no request is fetched
        /// until the user types one.
        /// </summary>
        internal void LoadNextLic()
        {
            if (ManualActivate.Count > 0)
            {
                targetNode = ManualActivate.Keys.First();
                LicCode = ManualActivate[targetNode];
                if (!String.IsNullOrEmpty(LicCode))
                {
                    GetLicenseRequest(LicCode);
                }
                // The entry is removed as soon as it is displayed rather than on success, so a
                // failed or cancelled activation does not stay in the dictionary.
                ManualActivate.Remove(targetNode);
                License = "";
                StateHasChanged();
            }
            else
            {
                HideModal();
            }
        }
        /// <summary>
        /// Checks run in order: an empty License is rejected first, then an invalid code/request.
        /// Only then is "set-license" sent with [LicCode, License] plus targetNode when it is set.
        /// </summary>
        internal async void AcceptChanges()
        {
            if (String.IsNullOrEmpty(License))
            {
                App.ShowAlert("Invalid license info. Please obtain valid license answer from https://clients.example");
                return;
            }
            if (!valid)
            {
                App.ShowAlert("Invalid license code/request. Please enter a valid license code/request.");
                return;
            }
            var msg = new DxComMessage();
            msg.Action = "set-license";
            msg.Params.Add(LicCode);
            msg.Params.Add(License);
            if (!String.IsNullOrEmpty(targetNode))
            {
                msg.Params.Add(targetNode);
            }
            var context = new DxComCommandContext((msg));
            var results = await App.ServerConn.ExecuteCommandAsync(context);
            // Status 0 means success: App.Serv.UpdateParent is called and the next entry is
            // loaded; otherwise Params[0] is shown and the current fields stay for a retry.
            if (results.Status == 0)
            {
                App.ShowAlert("Activation completed successfully");
                App.Serv.UpdateParent();
                LoadNextLic();
            }
            else { 
                App.ShowAlert("Activaton failed. " + results.Params[0]);
            }

        }
        internal void HideModal()
        {
            App.RemoveComponent((GetType()));
        }
        /// <summary>
        /// LicenseRequest is cleared first, so Copy does nothing until the new request arrives;
        /// codes that are not 19 characters leave it empty.
        /// </summary>
        internal void changeText(string newText)
        {
            LicCode = newText;
            LicenseRequest = "";
            GetLicenseRequest(LicCode);
        }
        internal async void GetLicenseRequest(string licensecode)
        {
            if (String.IsNullOrEmpty(licensecode))
            {
                return;
            }
            // Only a code of exactly 19 characters is sent; anything shorter or longer is ignored
            // silently.
            if (licensecode.Length == 19)
            {
                var retval = new List<string>();
                var dxcommessage = new DxComMessage();
                dxcommessage.Action = "get-license-request";
                dxcommessage.Params.Add(licensecode);
                if (!String.IsNullOrEmpty(targetNode))
                {
                    dxcommessage.Params.Add(targetNode);
                }

                var context = new DxComCommandContext(dxcommessage);
                var results = await App.ServerConn.ExecuteCommandAsync(context);
                // Params[0] becomes the request text whatever the status, and valid is status == 0
                // passed through the strings "True"/"False" and back to bool.
                retval.Add(results.Params[0]);
                retval.Add(results.Status.Equals(0).ToString());
                valid = Convert.ToBoolean(retval[1]);
                LicenseRequest = retval[0];
                // Needed because this async void method finishes after the triggering event has
                // already re-rendered, so the result would otherwise not appear.
                StateHasChanged();
            }
        }


        /// <summary>
        /// Calls the page's JavaScript function clipboardCopy.copyText; it does nothing while no
        /// request is loaded.
        /// </summary>
        internal async void CopyRequest()
        {
            if (!String.IsNullOrEmpty(LicenseRequest))
            {
                var clipboardtext = LicenseRequest;
                await JSRuntime.InvokeVoidAsync("clipboardCopy.copyText", clipboardtext);
            }
        }
    }
}
