/*
 * Routed Blazor page that edits a cluster's global settings and its witness, SMTP and admin
 * authenticator setup through five tabs, all drawn by hand in BuildRenderTree. Setting edits pass
 * from the inputs through NewValue into _changedValues, which controls the Apply button through
 * formInvalid. SubmitClicked then turns each pending entry into a server command, while
 * ConnectionChanged, subscribed to App.Serv.RaiseOnTreeUpdate, merges fresh server values into
 * those edits and flags conflicts. The witness, SMTP and authenticator tabs keep their own form
 * fields, send commands straight from their buttons and reload through resetWitness and
 * RefreshAuth. OnParametersSet loads everything through settings_Load, and Dispose must run to
 * drop the event subscription.
 */
using ObtaLio;

using DxWebAdmin.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using static DxWebAdmin.App;

namespace DxWebAdmin.Advanced
{

    [Route("/settings")]
    public class Settings : ComponentBase, IDisposable
    {
        /// <summary>
        /// Adds a spinner to the Apply button while true.
        /// </summary>
        private bool processing;
        public EditContext editContext;
        /// <summary>
        /// Set to true after a successful add-smtp and by the SMTP Cancel button.
        /// </summary>
        public bool isSMTPOpen;
        public bool isWitnessOpen;
        /// <summary>
        /// Passed as the loading attribute of the SMTP Delete and Set buttons; SetSMTP and
        /// DeleteSMTP raise them while a command is in flight and lower them when the reply
        /// arrives.
        /// </summary>
        public bool deleteSMTP;
        public bool setSMTP;
        /// <summary>
        /// Cleared after each successful settings command in SubmitClicked.
        /// </summary>
        public bool passEdit;
        /// <summary>
        /// Selected tab. Alphabetical is the enum's first member and so the field's default, which
        /// makes the page open on the alphabetical list.
        /// </summary>
        public TabType tabtype;
        /// <summary>
        /// NewAuthType sets it to false for the None type and true otherwise, and RefreshAuth
        /// clears it.
        /// </summary>
        public bool IsNone;
        /// <summary>
        /// Loading attribute of the authenticator Set button.
        /// </summary>
        public bool setAuth;
        /// <summary>
        /// Loading attribute of both the authenticator Delete and Cancel buttons.
        /// </summary>
        public bool deleteAuth;
        public bool refreshAuth;
        /// <summary>
        /// True when RefreshAuth found an existing LDAP authenticator; it makes SetAuth send
        /// update-authenticator instead of removing the old one and adding a new one.
        /// </summary>
        public bool IsAuthUpdate;

        /// <summary>
        /// Built by GetSettings from the server's XML definitions and current values and listed
        /// only by the Alphabetical tab; edits made there are recorded against the matching
        /// _settings entry through NewValue.
        /// </summary>
        Dictionary<string, GlobalItem> settings = new Dictionary<string, GlobalItem>();
        /// <summary>
        /// Disables the Apply button while true. It starts true and goes back to true whenever no
        /// pending change remains.
        /// </summary>
        public bool formInvalid = true;

        /// <summary>
        /// Passkey text and its confirmation from the Categories tab; SubmitClicked sends pass1
        /// only when the two match.
        /// </summary>
        public string pass1 = "";
        public string pass2 = "";

        /// <summary>
        /// Pending edits, keyed by setting id, with the new value. NewValue adds and removes
        /// entries, ConnectionChanged drops entries the server now matches, and SubmitClicked walks
        /// the dictionary to send commands.
        /// </summary>
        public Dictionary<string, string> _changedValues = new Dictionary<string, string>();
        /// <summary>
        /// Working copies of App.Serv.Settings keyed by id: Value is the edited text and OrigValue
        /// the last server value seen, and comparing the two tells whether an item is changed.
        /// </summary>
        public Dictionary<string, GlobalItem> _settings = new Dictionary<string, GlobalItem>();
        /// <summary>
        /// New dictionary over the item objects of App.Serv.SettingSMTP, so SMTP inputs write into
        /// those same items. The render code indexes it by six fixed keys and throws if one is
        /// absent.
        /// </summary>
        public Dictionary<string, GlobalItem> _settingSMTP = new Dictionary<string, GlobalItem>();
        /// <summary>
        /// The same dictionary object as App.Serv.Catagories; each Category lists setting ids that
        /// are looked up in _settings.
        /// </summary>
        public Dictionary<string, Category> _categories = new Dictionary<string, Category>();
        //witness
        public string AddWitnessPath = "";
        /// <summary>
        /// Either Azure or Share, set from the type select; Testwitness chooses the path format
        /// from it.
        /// </summary>
        public string WitnessType = "Azure";
        /// <summary>
        /// Raw text from the witness path textarea; Testwitness rewrites it and builds the command
        /// path from it.
        /// </summary>
        public string WitnessBlob = "";
        public string WitnessPass = "";
        public string WitnessUser = "";
        /// <summary>
        /// Help text beside the path box; NewType and resetWitness switch it to match WitnessType.
        /// </summary>
        public string statusText = "Witness path can be an Azure Blob Storage connection string or an Azure SAS URL";
        /// <summary>
        /// Hides the add-witness form while true; the Add Witness button flips it and resetWitness
        /// sets it back.
        /// </summary>
        public bool HideAdd = true;
        /// <summary>
        /// Hides the user and password rows while true, because only a Share witness uses them.
        /// </summary>
        public bool isAzure = true;
        /// <summary>
        /// Keeps Accept disabled until a Test succeeds; Testwitness clears it and resetWitness sets
        /// it again.
        /// </summary>
        public bool WitnessTest = true;
        /// <summary>
        /// Witness entries from the last get-witness reply; Addwitness and deleteAreYouSure build
        /// their set-witness lists from the FullPath values here.
        /// </summary>
        public List<OriginElement> dataBlobs = new List<OriginElement>();


        //authenticator
        public string ErrorAuth = "";
        /// <summary>
        /// Authenticator form state bound to the inputs; RefreshAuth fills it from the server and
        /// SetAuth reads it.
        /// </summary>
        public AuthenticatorData CurrentAuth = new AuthenticatorData();
        /// <summary>
        /// Last authenticator state read from the server. A non-empty AuthPassword here is how
        /// SetAuth decides that an authenticator already exists and must be removed first.
        /// </summary>
        internal AuthenticatorData OriginalAuth = new AuthenticatorData();
        /// <summary>
        /// Hide flags for the authenticator rows, where true hides. IsLDAPCred hides the credential
        /// picker and IsLDAPPass the distinguished-name row. Server, filter and credential type
        /// show when either flag is false, and the password row shows when IsObserverPass or
        /// IsLDAPPass is false.
        /// </summary>
        public bool IsLDAPCred = true;
        public bool IsLDAPPass = true;
        public bool IsObserverPass = true;

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        //layout__________________________
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The tab strip comes first, then the body of the tab chosen by tabtype, then the
            // error box. Sequence numbers stay fixed for each source position so the diff can
            // match frames between renders.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            RenderTab(builder, 2, TabType.Alphabetical, "Alphabetical");
            RenderTab(builder, 3, TabType.Categories, "Categories");
            RenderTab(builder, 4, TabType.Witness, "Witness");
            RenderTab(builder, 5, TabType.SMTP, "SMTP");
            RenderTab(builder, 6, TabType.Authenticator, "Authenticator");
            builder.CloseElement();
            builder.AddMarkupContent(7, "<br>\r\n<br>");

            if (tabtype == TabType.Alphabetical)
            {
                // Loop items share sequence 8, which works because each RenderSettingItem call
                // opens its own region. Sorting by Name keeps the order stable between renders.
                foreach (var gi in settings.Values.OrderBy(key => key.Name))
                {
                    RenderSettingItem(builder, 8, gi, false);
                }
                RenderApplyButton(builder, 9);
            }
            else if (tabtype == TabType.Categories)
            {
                // Categories are sorted by name, and RenderCategory lists the items in each
                // category's own order.
                foreach (var c in _categories.Values.OrderBy(key => key.Name))
                {
                    RenderCategory(builder, 10, c);
                }
                RenderApplyButton(builder, 11);
            }
            else if (tabtype == TabType.Witness)
            {
                RenderWitnessTab(builder, 12);
            }
            else if (tabtype == TabType.SMTP)
            {
                RenderSmtpTab(builder, 13);
            }
            else if (tabtype == TabType.Authenticator)
            {
                RenderAuthenticatorTab(builder, 14);
            }

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "detail-container");
            // The box is hidden while ErrorAuth is null or empty; GetSettings, RefreshAuth and
            // SetAuth write messages into it.
            builder.AddAttribute(17, "hidden", string.IsNullOrEmpty(ErrorAuth));
            builder.AddContent(18, ErrorAuth);
            builder.CloseElement();
        }

        private void RenderTab(RenderTreeBuilder builder, int sequence, TabType tab, string title)
        {
            // The region lets the inner sequence numbers restart at 0, so all five tabs share this
            // helper while each keeps a distinct outer number.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            // Only the label of the current tab gets tablabelselected; with tabtype SMTP, for
            // example, only the SMTP label has it.
            builder.AddAttribute(1, "class", (tabtype == tab ? "tablabelselected" : "tablabel") + " clickitem col-2");
            // The lambda captures tab, so each label's click switches to its own tab through
            // UpdateView.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UpdateView(tab)));
            builder.AddContent(3, title);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Two-way binding written by hand: the formatted value attribute goes at sequence and an
        /// onchange binder at sequence+1, so callers skip the next number (a call at 11 is followed
        /// by 13). The setter receives the parsed string, and culture controls both formatting and
        /// parsing.
        /// </summary>
        private void AddBoundValue(RenderTreeBuilder builder, int sequence, string value, Action<string> setter, CultureInfo culture = null)
        {
            builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value, culture));
            builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, culture));
            // Tells the renderer that the onchange handler updates the value attribute, so the
            // renderer tracks the element's live DOM value instead of pushing the old value back.
            builder.SetUpdatesAttributeName("value");
        }

        /// <summary>
        /// Renders one option inside its own region. Blazor leaves a false boolean attribute and a
        /// null attribute out of the DOM, so only the option passed selected=true carries the
        /// attribute, and a null id produces no id.
        /// </summary>
        private static void RenderOption(RenderTreeBuilder builder, int sequence, string id, string value, string text, bool selected = false)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "id", id);
            builder.AddAttribute(2, "value", value);
            builder.AddAttribute(3, "selected", selected);
            builder.AddContent(4, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Name cell with optional markers: a red warning icon when ConnectionChanged flagged a
        /// conflict, and an info icon for items whose Hidden flag is set.
        /// </summary>
        private static void RenderNameCell(RenderTreeBuilder builder, int sequence, GlobalItem gi)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-3");
            builder.OpenElement(2, "label");
            builder.AddContent(3, gi.Name);
            builder.CloseElement();
            if (gi.Conflict)
            {
                builder.AddMarkupContent(4, "<i class=\"fas fa-exclamation-triangle text-danger\" style=\"float: right;\"></i>");
            }
            if (gi.Hidden)
            {
                builder.AddMarkupContent(5, "<span title=\"Debug Only\" data-bs-toggle=\"tooltip\"><i class=\"fas fa-info-circle text-warning\" style=\"float: right;\"></i></span>");
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Read-only name/value row, used for the clusterid type, which has no editable input.
        /// </summary>
        private static void RenderValueRow(RenderTreeBuilder builder, int sequence, GlobalItem gi, string nameClass, string valueClass)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row borderfull");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", nameClass);
            builder.OpenElement(4, "label");
            builder.AddContent(5, gi.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", valueClass);
            builder.OpenElement(8, "label");
            builder.AddContent(9, gi.Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void RenderDescription(RenderTreeBuilder builder, int sequence, string description)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-6");
            builder.OpenElement(2, "per");
            builder.AddContent(3, description);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Reset button for one item. It is disabled when Value already equals DefaultValue
        /// ignoring case, so a Value of True against a default of true also counts as default. With
        /// hideForClusterId set, it is also hidden for the item named ClusterID.
        /// </summary>
        private void RenderResetButton(RenderTreeBuilder builder, int sequence, GlobalItem gi, bool hideForClusterId)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-group-append");
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn btn-primary");
            // Reset uses OrigValue instead of DefaultValue when the item is in conflict.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reset(gi)));
            if (hideForClusterId)
            {
                builder.AddAttribute(5, "hidden", gi.Name.Equals("ClusterID"));
            }
            builder.AddAttribute(6, "disabled", gi.Value.Equals(gi.DefaultValue, StringComparison.OrdinalIgnoreCase));
            builder.AddContent(7, "Reset");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Draws one setting by its Type inside a region: a bool as a true/false select, a pass as
        /// two password boxes (only inside a category), a clusterid as a read-only row, and a
        /// string or int as an input. Each branch uses its own range of sequence numbers, so no two
        /// branches share one.
        /// </summary>
        private void RenderSettingItem(RenderTreeBuilder builder, int sequence, GlobalItem gi, bool inCategory)
        {
            builder.OpenRegion(sequence);
            if (gi.Type == "bool")
            {
                builder.OpenElement(0, "div");
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", inCategory ? "row borderfull" : "row");
                RenderNameCell(builder, 3, gi);
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "col-3");
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "input-group");
                builder.OpenElement(8, "select");
                builder.AddAttribute(9, "class", "form-control form-select");
                builder.AddAttribute(10, "id", "Sel" + gi.Name);
                // Writes the choice into this gi and then records it through NewValue, which looks
                // the id up in _settings. In the Alphabetical tab gi comes from settings, so both
                // copies receive the value.
                AddBoundValue(builder, 11, gi.Value, v => { gi.Value = v; NewValue(gi.ID, v); });
                RenderOption(builder, 13, "Itm" + gi.Name + "true", "true", "true");
                RenderOption(builder, 14, "Itm" + gi.Name + "false", "false", "false");
                builder.CloseElement();
                RenderResetButton(builder, 15, gi, false);
                builder.CloseElement();
                builder.CloseElement();
                RenderDescription(builder, 16, gi.Description);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (inCategory && gi.Type == "pass")
            {
                // Only the Categories tab reaches this branch. In the alphabetical list a pass
                // item falls through to the last branch, which draws no input for it because that
                // branch handles only string and int.
                builder.OpenElement(17, "div");
                // new-password on the wrapper asks browsers not to fill a saved password into the
                // passkey boxes.
                builder.AddAttribute(18, "autocomplete", "new-password");
                builder.OpenRegion(19); // the passkey and its confirmation, which SubmitClicked sends when they match
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "row borderfull");
                RenderNameCell(builder, 2, gi);
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "col-3");
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "input-group");
                builder.OpenElement(7, "input");
                builder.AddAttribute(8, "type", "password");
                builder.AddAttribute(9, "class", "form-control");
                builder.AddAttribute(10, "id", "TxtPass1");
                builder.AddAttribute(11, "placeholder", "Passkey");
                // Both boxes feed the same setting value through changePass1 and changePass2, so
                // the item's Value holds whichever box changed last.
                AddBoundValue(builder, 12, pass1, changePass1);
                builder.CloseElement();
                builder.OpenElement(14, "input");
                builder.AddAttribute(15, "type", "password");
                builder.AddAttribute(16, "class", "form-control");
                builder.AddAttribute(17, "id", "TxtPass2");
                builder.AddAttribute(18, "placeholder", "Confirm");
                AddBoundValue(builder, 19, pass2, changePass2);
                builder.CloseElement();
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "class", "btn btn-primary");
                // Clears both boxes and sets the value to empty through resetPasskey instead of
                // the generic Reset.
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, resetPasskey));
                builder.AddContent(24, "Reset");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                RenderDescription(builder, 25, gi.Description);
                builder.CloseElement();
                builder.CloseRegion();
                builder.CloseElement();
            }
            else if (gi.Type == "clusterid")
            {
                // Inside a category the value gets a wide column; the alphabetical list uses the
                // same widths as the other rows.
                if (inCategory)
                {
                    RenderValueRow(builder, 20, gi, "col-2", "col-10");
                }
                else
                {
                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "autocomplete", "new-password");
                    RenderValueRow(builder, 23, gi, "col-3", "col-3");
                    builder.CloseElement();
                }
            }
            else
            {
                // Shared layout for string and int. Any other type gets the row, the reset button
                // and the description, but no input.
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "autocomplete", "off");
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "row borderfull");
                RenderNameCell(builder, 28, gi);
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "col-3");
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "input-group");
                if (gi.Type == "string")
                {
                    builder.OpenElement(33, "input");
                    builder.AddAttribute(34, "type", "text");
                    builder.AddAttribute(35, "class", "form-control textNoautocomplete");
                    builder.AddAttribute(36, "id", "Txt" + gi.Name);
                    builder.AddAttribute(37, "autocomplete", "off");
                    // ClusterID shows as text that can't be edited, and RenderResetButton hides
                    // its reset button.
                    builder.AddAttribute(38, "readonly", gi.Name.Equals("ClusterID"));
                    AddBoundValue(builder, 39, gi.Value, v => { gi.Value = v; NewValue(gi.ID, v); });
                    builder.CloseElement();
                }
                if (gi.Type == "int")
                {
                    builder.OpenElement(41, "input");
                    builder.AddAttribute(42, "type", "number");
                    builder.AddAttribute(43, "class", "form-control");
                    // The pattern is only a browser hint; SubmitClicked still rejects int values
                    // with non-digit characters before sending.
                    builder.AddAttribute(44, "pattern", "[0-9]+");
                    builder.AddAttribute(45, "id", "Txt" + gi.Name);
                    // Invariant culture keeps numbers formatted and parsed the same way whatever
                    // the server culture is.
                    AddBoundValue(builder, 46, gi.Value, v => { gi.Value = v; NewValue(gi.ID, v); }, CultureInfo.InvariantCulture);
                    builder.CloseElement();
                }
                RenderResetButton(builder, 48, gi, true);
                builder.CloseElement();
                builder.CloseElement();
                RenderDescription(builder, 49, gi.Description);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseRegion();
        }

        /// <summary>
        /// Apply section shared by the Alphabetical and Categories tabs; a click runs SubmitClicked
        /// over all pending edits from both tabs.
        /// </summary>
        private void RenderApplyButton(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.AddMarkupContent(0, "<hr class=\"divider divider-solid\">");
            builder.OpenElement(1, "center");
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn btn-primary");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitClicked));
            builder.AddAttribute(5, "disabled", formInvalid); // NewValue clears it for a change in either tab
            if (processing)
            {
                builder.AddMarkupContent(6, "<span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>");
            }
            builder.AddContent(7, " Apply");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(8, "<hr class=\"divider divider-solid\">");
            builder.CloseRegion();
        }

        /// <summary>
        /// Collapsible category: a click on the header flips c.Expand and re-renders. The body is
        /// hidden rather than left out, so its inputs keep their DOM state while collapsed.
        /// </summary>
        private void RenderCategory(RenderTreeBuilder builder, int sequence, Category c)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "clickitem col-12 borderfull dx-background-lightgray");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                c.Expand = !c.Expand;
                StateHasChanged();
            }));
            builder.OpenElement(5, "b");
            builder.AddMarkupContent(6, c.Expand ? "<i class=\"fas fa-angle-up\"></i>" : "<i class=\"fas fa-angle-down\"></i>");
            builder.AddContent(7, " " + c.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "row");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col-12");
            builder.AddAttribute(12, "hidden", !c.Expand);
            foreach (string id in c.Items)
            {
                // Ids with no entry in _settings are skipped, so a category can list ids the
                // server didn't send.
                if (_settings.ContainsKey(id))
                {
                    RenderSettingItem(builder, 13, _settings[id], true);
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Witness tab: the current witnesses with Delete buttons, then an add form hidden by
        /// HideAdd, in which Test must succeed before Accept is enabled.
        /// </summary>
        private void RenderWitnessTab(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "whiteBackground");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "row");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col-3");
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { HideAdd = !HideAdd; }));
            builder.AddContent(8, "Add Witness");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(9, "<div class=\"col-9\"> Witnesses</div>");
            builder.CloseElement();

            foreach (var oe in dataBlobs)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "row");
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "col-3");
                builder.OpenElement(14, "button");
                // Delete sends nothing at once; deleteAreYouSure builds the remaining list and
                // hands it to a yes/no prompt.
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => deleteAreYouSure(oe)));
                builder.AddContent(16, "Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "col-9");
                // Share entries show only their path part, because resetWitness strips the user
                // and encrypted password for display.
                builder.AddContent(19, oe.DisplayPath);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "hidden", HideAdd);

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "row");
            builder.AddMarkupContent(24, "<div class=\"col-3\">Witness Type:</div>");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "col-6");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "input-group");
            builder.OpenElement(29, "select");
            builder.AddAttribute(30, "class", "form-control form-select");
            // Set directly instead of bound; NewType reads the choice from the change event.
            builder.AddAttribute(31, "value", WitnessType);
            builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, NewType));
            RenderOption(builder, 33, null, "Azure", "Azure Blob Storage");
            RenderOption(builder, 34, null, "Share", "Network Share (SMB)");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(35, "<div class=\"col-3\"></div>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "row");
            builder.AddMarkupContent(38, "<div class=\"col-3\">Witness Path:</div>");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "col-6");
            builder.OpenElement(41, "textarea");
            builder.AddAttribute(42, "id", "blobValue");
            builder.AddAttribute(43, "name", "blobValue");
            builder.AddAttribute(44, "rows", "5");
            builder.AddAttribute(45, "cols", "50");
            // Stores the raw text only; Testwitness does the rewriting.
            AddBoundValue(builder, 46, WitnessBlob, v => WitnessBlob = v);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "col-3");
            builder.AddContent(50, statusText);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "hidden", isAzure);
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "row");
            builder.AddMarkupContent(55, "<div class=\"col-3\">User:</div>");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "col-6");
            builder.OpenElement(58, "input");
            builder.AddAttribute(59, "type", "text");
            builder.AddAttribute(60, "autocomplete", "off");
            AddBoundValue(builder, 61, WitnessUser, v => WitnessUser = v);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "<div class=\"col-3\"></div>");
            builder.CloseElement();
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "row");
            builder.AddMarkupContent(66, "<div class=\"col-3\">Password:</div>");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "col-6");
            builder.OpenElement(69, "input");
            builder.AddAttribute(70, "role", "textbox");
            builder.AddAttribute(71, "autocomplete", "new-password");
            builder.AddAttribute(72, "class", "textNoautocomplete");
            AddBoundValue(builder, 73, WitnessPass, v => WitnessPass = v);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(75, "<div class=\"col-3\"></div>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "row");
            builder.AddMarkupContent(78, "<div class=\"col-3\"></div>");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "col-6");
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Testwitness));
            builder.AddContent(83, "Test");
            builder.CloseElement();
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Addwitness));
            // Accept stays disabled until Testwitness succeeds, so only a tested path reaches
            // Addwitness.
            builder.AddAttribute(86, "disabled", WitnessTest);
            builder.AddContent(87, "Accept");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(88, "<div class=\"col-3\"></div>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds an input fragment for one SMTP key, and the item is looked up when the fragment
        /// renders. The binding writes straight to the item's Value without NewValue, so SMTP edits
        /// never touch _changedValues or the Apply button.
        /// </summary>
        private RenderFragment SmtpInput(string key, Dictionary<string, object> attributes, CultureInfo culture = null) => b =>
        {
            b.OpenElement(0, "input");
            b.AddMultipleAttributes(1, attributes);
            AddBoundValue(b, 2, _settingSMTP[key].Value, v => _settingSMTP[key].Value = v, culture);
            b.CloseElement();
        };

        private void RenderSmtpRow(RenderTreeBuilder builder, int sequence, string key, RenderFragment input)
        {
            // Indexing throws KeyNotFoundException if App.Serv.SettingSMTP lacked the key at the
            // last load.
            var item = _settingSMTP[key];
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.AddMarkupContent(2, "<div class=\"col-1\"></div>");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-2");
            builder.AddContent(5, item.Name);
            builder.CloseElement();
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col-3");
            builder.AddContent(8, input);
            builder.CloseElement();
            RenderDescription(builder, 9, item.Description);
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void RenderSmtpTab(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);
            // Six rows, each in its own region numbered 0 to 5; the button row continues from 6.
            RenderSmtpRow(builder, 0, "SMTPServer", SmtpInput("SMTPServer", new Dictionary<string, object>
            {
                { "type", "text" },
                { "role", "textbox" }
            }));
            RenderSmtpRow(builder, 1, "SMTPPort", SmtpInput("SMTPPort", new Dictionary<string, object>
            {
                { "type", "number" },
                { "role", "spinbutton" }
            }, CultureInfo.InvariantCulture));
            // The protocol select offers none, TLS and SSL, and SetSMTP sends the chosen value
            // unchanged.
            RenderSmtpRow(builder, 2, "SMTPProtocol", b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "input-group");
                b.OpenElement(2, "select");
                b.AddAttribute(3, "id", "SelSMTPProtocol");
                b.AddAttribute(4, "autocomplete", "off");
                b.AddAttribute(5, "class", "textNoautocomplete form-control form-select");
                AddBoundValue(b, 6, _settingSMTP["SMTPProtocol"].Value, v => _settingSMTP["SMTPProtocol"].Value = v);
                RenderOption(b, 8, "ItmSMTPProtocolnone", "none", "None");
                RenderOption(b, 9, "ItmSMTPProtocolTLS", "TLS", "TLS");
                RenderOption(b, 10, "ItmSMTPProtocolSSL", "SSL", "SSL");
                b.CloseElement();
                b.CloseElement();
            });
            RenderSmtpRow(builder, 3, "SMTPName", SmtpInput("SMTPName", new Dictionary<string, object>
            {
                { "id", "SMTPName" },
                { "type", "text" },
                { "role", "textbox" },
                { "autocomplete", "off" },
                { "class", "textNoautocomplete" }
            }));
            RenderSmtpRow(builder, 4, "SMTPEmail", SmtpInput("SMTPEmail", new Dictionary<string, object>
            {
                { "type", "email" },
                { "role", "textbox" },
                { "id", "TxtSMTPEmail" },
                { "autocomplete", "off" },
                { "class", "textNoautocomplete" }
            }));
            RenderSmtpRow(builder, 5, "SMTPUserPassword", SmtpInput("SMTPUserPassword", new Dictionary<string, object>
            {
                { "id", "TxtSMTPUserPassword" },
                { "type", "password" },
                { "role", "textbox" },
                { "autocomplete", "off" },
                { "class", "textNoautocomplete" }
            }));

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "row");
            builder.AddMarkupContent(8, "<div class=\"col-3\"></div>");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-6");
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetSMTP));
            // loading follows setSMTP, which both SetSMTP and DeleteSMTP raise.
            builder.AddAttribute(13, "loading", setSMTP);
            builder.AddContent(14, "Set");
            builder.CloseElement();
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSMTP));
            builder.AddAttribute(17, "loading", deleteSMTP);
            builder.AddContent(18, "Delete");
            builder.CloseElement();
            builder.OpenElement(19, "button");
            // Cancel only sets isSMTPOpen; it does not restore edited values.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { isSMTPOpen = true; }));
            builder.AddContent(21, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "<div class=\"col-3\"></div>");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Label fragment in a col-2 cell; a null forId leaves out the for attribute.
        /// </summary>
        private static RenderFragment AuthLabel(string forId, string text) => b =>
        {
            b.OpenElement(0, "label");
            b.AddAttribute(1, "class", "col-2");
            b.AddAttribute(2, "for", forId);
            b.AddContent(3, text);
            b.CloseElement();
        };

        /// <summary>
        /// Authenticator row inside a region. hidden only hides the row, which stays in the render
        /// tree, so changing the flags shows or hides rows without rebuilding their inputs.
        /// </summary>
        private static void RenderAuthRow(RenderTreeBuilder builder, int sequence, bool hidden, RenderFragment label, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.AddAttribute(2, "hidden", hidden);
            builder.AddMarkupContent(3, "<div class=\"col-1\"></div>");
            builder.AddContent(4, label);
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-6");
            builder.AddContent(7, content);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void RenderAuthButton(RenderTreeBuilder builder, int sequence, EventCallback<MouseEventArgs> onclick, bool loading, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-2");
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "form-control");
            builder.AddAttribute(4, "onclick", onclick);
            builder.AddAttribute(5, "loading", loading);
            builder.AddContent(6, text);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Rows show by the hide flags. For LDAP with Password, IsLDAPPass is false, so server,
        /// filter, credential type, distinguished name and password show and the credential picker
        /// stays hidden. For Observer only the password row shows, labelled Observer Password.
        /// </summary>
        private void RenderAuthenticatorTab(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenRegion(sequence);

            RenderAuthRow(builder, 0, false, AuthLabel("AuthType", "Authenticator Type"), b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "input-group");
                b.OpenElement(2, "select");
                b.AddAttribute(3, "id", "AuthType");
                b.AddAttribute(4, "name", "AuthType");
                // Only onchange is wired, with no value binding: each option's selected flag
                // reflects CurrentAuth.AuthType, and NewAuthType stores the choice.
                b.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, NewAuthType));
                b.AddAttribute(6, "autocomplete", "off");
                b.AddAttribute(7, "class", "textNoautocomplete form-control form-select");
                // The type comparisons here ignore case.
                RenderOption(b, 8, "None", "None", "None", CurrentAuth.AuthType.Equals("None", StringComparison.OrdinalIgnoreCase));
                RenderOption(b, 9, "Observer", "Observer", "Observer Password", CurrentAuth.AuthType.Equals("Observer", StringComparison.OrdinalIgnoreCase));
                RenderOption(b, 10, "LDAP", "LDAP", "LDAP", CurrentAuth.AuthType.Equals("LDAP", StringComparison.OrdinalIgnoreCase));
                b.CloseElement();
                b.CloseElement();
            });

            RenderAuthRow(builder, 1, IsLDAPCred && IsLDAPPass, AuthLabel(null, "Server"), b =>
            {
                b.OpenElement(0, "input");
                b.AddAttribute(1, "id", "AuthenticatorServer");
                b.AddAttribute(2, "name", "AuthenticatorServer");
                b.AddAttribute(3, "type", "text");
                b.AddAttribute(4, "role", "textbox");
                AddBoundValue(b, 5, CurrentAuth.AuthenticatorServer, v => CurrentAuth.AuthenticatorServer = v);
                b.CloseElement();
            });

            RenderAuthRow(builder, 2, IsLDAPCred && IsLDAPPass, AuthLabel("AuthFilter", "Filter"), b =>
            {
                b.OpenElement(0, "input");
                b.AddAttribute(1, "autocomplete", "off");
                b.AddAttribute(2, "class", "textNoautocomplete");
                b.AddAttribute(3, "type", "text");
                b.AddAttribute(4, "name", "AuthFilter");
                b.AddAttribute(5, "id", "AuthFilter");
                b.AddAttribute(6, "role", "textbox");
                AddBoundValue(b, 7, CurrentAuth.AuthFilter, v => CurrentAuth.AuthFilter = v);
                b.CloseElement();
            });

            RenderAuthRow(builder, 3, IsLDAPCred && IsLDAPPass, AuthLabel("AuthCredentialType", "Credential Type"), b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "input-group");
                b.OpenElement(2, "select");
                b.AddAttribute(3, "id", "AuthCredentialType");
                b.AddAttribute(4, "name", "AuthCredentialType");
                b.AddAttribute(5, "autocomplete", "off");
                b.AddAttribute(6, "class", "textNoautocomplete form-control form-select");
                b.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, NewTypeCredentials));
                // The credential type comparisons are case-sensitive, unlike the authenticator
                // type comparisons above.
                RenderOption(b, 8, "Password", "Password", "Password", CurrentAuth.AuthCredentialType.Equals("Password"));
                RenderOption(b, 9, "Credential", "Credential", "Credential", CurrentAuth.AuthCredentialType.Equals("Credential"));
                b.CloseElement();
                b.CloseElement();
            });

            RenderAuthRow(builder, 4, IsLDAPPass, AuthLabel("AuthLogin", "Distinquished Name"), b =>
            {
                b.OpenElement(0, "input");
                b.AddAttribute(1, "type", "text");
                b.AddAttribute(2, "role", "textbox");
                b.AddAttribute(3, "name", "AuthLogin");
                b.AddAttribute(4, "id", "AuthLogin");
                b.AddAttribute(5, "autocomplete", "off");
                b.AddAttribute(6, "class", "textNoautocomplete");
                AddBoundValue(b, 7, CurrentAuth.AuthLogin, v => CurrentAuth.AuthLogin = v);
                b.CloseElement();
            });

            // The label follows IsLDAPPass: Observer Password while it is true, Password once LDAP
            // password mode has cleared it.
            RenderAuthRow(builder, 5, IsObserverPass && IsLDAPPass, AuthLabel("AuthPassword", IsLDAPPass ? "Observer Password" : "Password"), b =>
            {
                b.OpenElement(0, "input");
                b.AddAttribute(1, "id", "AuthPassword");
                b.AddAttribute(2, "name", "AuthPassword");
                b.AddAttribute(3, "type", "password");
                b.AddAttribute(4, "role", "textbox");
                b.AddAttribute(5, "autocomplete", "off");
                b.AddAttribute(6, "class", "textNoautocomplete");
                AddBoundValue(b, 7, CurrentAuth.AuthPassword, v => CurrentAuth.AuthPassword = v);
                b.CloseElement();
            });

            RenderAuthRow(builder, 6, IsLDAPCred, AuthLabel("AuthCredential", "Credential"), b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "input-group");
                b.OpenElement(2, "select");
                b.AddAttribute(3, "id", "AuthCredential");
                b.AddAttribute(4, "name", "AuthCredential");
                b.AddAttribute(5, "autocomplete", "off");
                b.AddAttribute(6, "class", "textNoautocomplete form-control form-select");
                AddBoundValue(b, 7, CurrentAuth.AuthCredential, v => CurrentAuth.AuthCredential = v);
                // Options come from the keys of App.Serv.cCredentials, and each option uses the
                // name as its id, value and text.
                foreach (string r in App.Serv.cCredentials.Keys)
                {
                    RenderOption(b, 9, r, r, r, r.Equals(CurrentAuth.AuthCredential));
                }
                b.CloseElement();
                b.CloseElement();
            });

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "row");
            builder.AddMarkupContent(9, "<div class=\"col-3\"></div>");
            // Set and Delete call SetAuth and DeleteAuth; Cancel reloads from the server through
            // RefreshAuth, dropping unsaved edits.
            RenderAuthButton(builder, 10, EventCallback.Factory.Create<MouseEventArgs>(this, SetAuth), setAuth, "Set");
            RenderAuthButton(builder, 11, EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAuth), deleteAuth, "Delete");
            RenderAuthButton(builder, 12, EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAuth), deleteAuth, "Cancel");
            builder.CloseElement();

            builder.CloseRegion();
        }

        /// <summary>
        /// Subscribes so server updates reach ConnectionChanged. Dispose removes the handler; while
        /// it stays attached, App.Serv keeps a reference to this page.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            App.Serv.RaiseOnTreeUpdate += ConnectionChanged;
        }
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Runs each time parameters are set, so every navigation to the page replaces
            // _settings with fresh copies from App.Serv.
            settings_Load();

        }
        internal void ConnectionChanged()
        {

            // A new dictionary, so items the server no longer lists drop out. Existing objects are
            // reused, so bound inputs keep their edits.
            var s = new Dictionary<string, GlobalItem>();
            foreach (var i in App.Serv.Settings.Values)
            {
                GlobalItem gi;
                if (!_settings.TryGetValue(i.ID, out gi))
                {
                    // copy rather than using Clone since we need OrigValue
                    gi = new GlobalItem
                    {
                        Category = i.Category,
                        DefaultValue = i.DefaultValue,
                        Description = i.Description,
                        Hidden = i.Hidden,
                        ID = i.ID,
                        Name = i.Name,
                        Readonly = i.Readonly,
                        Type = i.Type,
                        Value = i.Value,
                        OrigValue = i.Value
                    };
                }
                else
                {
                    // Conflict is worked out again on each update.
                    gi.Conflict = false;
                    // Only a server-side change matters. Say OrigValue is 5 and the server now
                    // holds 7: an unedited item (Value 5) takes 7, an item edited to 7 already
                    // matches and leaves _changedValues, and an item edited to 9 is flagged as a
                    // conflict and keeps 9. In each case OrigValue then becomes 7.
                    if (gi.OrigValue != i.Value)
                    {
                        if (gi.OrigValue != gi.Value)
                        {
                            if (gi.Value == i.Value)
                            {
                                _changedValues.Remove(gi.ID);
                            }
                            else
                            {
                                gi.Conflict = true;
                            }
                        }
                        else
                        {
                            gi.Value = i.Value;
                        }
                        gi.OrigValue = i.Value;
                    }
                }
                s.Add(gi.ID, gi);
            }
            _settings = s;
            _categories = App.Serv.Catagories;
            _settingSMTP = new Dictionary<string, GlobalItem>(App.Serv.SettingSMTP);

            // Apply is disabled only when no edit is pending; otherwise formInvalid keeps its
            // value.
            if (_changedValues.Count == 0)
            {
                formInvalid = true;
            }
            // The witness and authenticator tabs reload from the server, discarding their unsaved
            // form input.
            resetWitness();
            //authenticator 
            RefreshAuth();
            StateHasChanged();
        }

        /// <summary>
        /// Clears formInvalid, which enables the Apply button.
        /// </summary>
        void HandleValidSubmit()
        {

            formInvalid = false;

        }


        void HandleFieldChanged(object sender, FieldChangedEventArgs e)
        {
            formInvalid = false;
            StateHasChanged();
        }


        public void Dispose()
        {
            App.Serv.RaiseOnTreeUpdate -= ConnectionChanged;
        }
        /// <summary>
        /// Sends one command per pending edit and updates the cached values when a command
        /// succeeds. An entry whose value is back at OrigValue is skipped, and a value equal to the
        /// default (except the passkey) is removed on the server instead of set. The passkey goes
        /// as cluster-set-secret, and other frontEnd keys are not sent. As async void, it logs
        /// exceptions in the catch instead of passing them to the caller.
        /// </summary>
        internal async void SubmitClicked()
        {
            try
            {
                // With no pending edits it only shows the alert, and the loop below has nothing to
                // do.
                if (_changedValues.Count == 0)
                {
                    App.ShowAlert("No changes made.");
                }
                // Apply is disabled before sending; a failed command turns it back on so the user
                // can retry.
                formInvalid = true;
                foreach (var i in _changedValues)
                {
                    var msg = new DxComMessage();

                    string newp = _settings[i.Key].Value;
                    string originalp = _settings[i.Key].OrigValue;
                    if (newp != originalp)
                    {
                        var Default = _settings[i.Key].DefaultValue;
                        // Example: with a default of 30 and an edit back to 30, it sends
                        // remove-globalsetting with only the key, and both caches are set to 30
                        // before the command goes out.
                        if (Default == i.Value && !i.Key.Equals("frontEnd.passkey"))
                        {
                            msg.Action = "remove-globalsetting";
                            msg.Params.Add(i.Key);
                            App.Serv.Settings[i.Key].Value = Default;
                            _settings[i.Key].OrigValue = Default;
                        }
                        else
                        {
                            string val;
                            msg.Action = "set-globalsetting";
                            val = i.Value;

                            // pass1 and pass2 are compared here instead of the setting value,
                            // because both boxes write into the same item.
                            if (i.Key.Equals("frontEnd.passkey"))
                            {
                                if (pass1 != pass2)
                                {
                                    App.ShowAlert("Passkeys must match");
                                    continue;
                                }
                                msg.Action = "cluster-set-secret";
                                // Only the encrypted pass1 is sent, as the single parameter.
                                var snew = await Encrypt(this.pass1);
                                msg.Params.Add(snew);
                            }
                            else if (i.Key.Contains("frontEnd"))
                            {
                                continue;
                            }
                            else
                            {
                                // Digits only: 12a or -5 is rejected and the item reverts to
                                // OrigValue, while an empty value passes because All is true on an
                                // empty string.
                                if ((_settings.ContainsKey(i.Key)) && (_settings[i.Key].Type == "int") && (!val.All(char.IsDigit)))
                                {
                                    App.SimpMsg(_settings[i.Key].Name + " the integer value contains non-numeric characters", "Error setting value", "sm");
                                    _settings[i.Key].Value = _settings[i.Key].OrigValue;
                                    continue;
                                }
                                else
                                {
                                    msg.Params.Add(i.Key);
                                    msg.Params.Add(val);
                                }
                            }
                        }
                        var responseM = await App.Serv.ExecuteCommandAsync(msg);
                        if (responseM.Status == 0)
                        {
                            // Only set-globalsetting carries two parameters, key and value.
                            // remove-globalsetting and cluster-set-secret carry one, so their
                            // caches are not touched here; the remove path already updated its
                            // caches above.
                            if (App.Serv.Settings.ContainsKey(i.Key) && msg.Params.Count > 1)
                            {
                                App.Serv.Settings[i.Key].Value = msg.Params[1];
                            }
                            if (_settings.ContainsKey(i.Key) && msg.Params.Count > 1)
                            {
                                _settings[i.Key].OrigValue = msg.Params[1];
                            }
                            App.AddNotification(msg.Action + " Successful", $"{App.verbCluster} Settings", DxWebAdmin.Shared.NotificationList.Severity.Success);
                            passEdit = false;

                        }
                        else
                        {
                            App.AddNotification($"error updating {i.Key}", $"{App.verbCluster} Settings", DxWebAdmin.Shared.NotificationList.Severity.Warning);
                            formInvalid = false;
                        }

                    }


                }
                StateHasChanged();
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
            }
        }

        /// <summary>
        /// Starts GetSettings without awaiting it, so settings fills in later and GetSettings
        /// re-renders when done. The rest rebuilds _settings from App.Serv.Settings with OrigValue
        /// equal to Value, so no item starts out as changed.
        /// </summary>
        internal void settings_Load()
        {
            GetSettings();

            _settings.Clear();
            foreach (var o in App.Serv.Settings.Values)
            {
                var gi = new GlobalItem
                {
                    Category = o.Category,
                    DefaultValue = o.DefaultValue,
                    Description = o.Description,
                    Hidden = o.Hidden,
                    ID = o.ID,
                    Name = o.Name,
                    Readonly = o.Readonly,
                    Type = o.Type,
                    Value = o.Value,
                    OrigValue = o.Value
                };
                _settings.Add(o.ID, gi);
            }
            _categories = App.Serv.Catagories;
            _settingSMTP = new Dictionary<string, GlobalItem>(App.Serv.SettingSMTP);
            // The witness and authenticator state reload here too; both run as async void and
            // re-render when their replies arrive.
            resetWitness();
            RefreshAuth();

            StateHasChanged();

        }
        /// <summary>
        /// Reads the definitions from list-globalsettings-xml and the current values from
        /// get-globalsettings, then merges them into settings. Each definition starts at its
        /// default and takes the current value when the second reply lists one.
        /// </summary>
        private async void GetSettings()
        {
            Dictionary<string, string> current_settings = new Dictionary<string, string>();

            var responseM = await App.ServerConn.ExecuteCommandAsync("list-globalsettings-xml");
            if (responseM == null)
            {
                // A null reply puts the message in the error box under the tabs.
                ErrorAuth = $"Error Getting Global Settings List";
                return;
            }
            if (responseM.Status == 0)
            {
                var doc = new XmlDocument();
                // Expects the first parameter to be an XML document whose root contains setting
                // elements.
                doc.LoadXml(responseM.Params[0]);
                var xsettings = doc.DocumentElement.GetElementsByTagName("setting");

                responseM = await App.ServerConn.ExecuteCommandAsync("get-globalsettings");

                // If the values request fails, each item keeps its default as its current value.
                if (responseM != null && responseM.Status == 0)
                {
                    doc.LoadXml(responseM.Params[0]);
                    foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("setting"))
                    {
                        // A name listed twice keeps its first value.
                        if (!current_settings.ContainsKey(e.GetAttribute("name")))
                        {
                            current_settings.Add(e.GetAttribute("name"), e.GetAttribute("value"));
                        }
                    }
                }

                foreach (XmlElement n in xsettings)
                {
                    var gi = new GlobalItem();
                    gi.ID = n.GetAttribute("id");
                    gi.Name = n.GetAttribute("name");
                    gi.Category = n.GetAttribute("category");
                    gi.Value = gi.DefaultValue = n.GetAttribute("default");
                    // Values are keyed by the name attribute of the values reply but looked up by
                    // each definition's id attribute.
                    if (current_settings.ContainsKey(gi.ID))
                    {
                        gi.OrigValue = gi.Value = current_settings[gi.ID];
                    }
                    else
                    {
                        gi.OrigValue = gi.Value = gi.DefaultValue;
                    }
                    gi.Type = n.GetAttribute("type");
                    // Only the exact text true marks an item hidden; GetAttribute returns an empty
                    // string for a missing attribute, which gives false.
                    gi.Hidden = n.GetAttribute("internal").Equals("true");
                    // A definition without a desc element gets a null description.
                    gi.Description = n.SelectSingleNode("desc")?.InnerText;
                    // An id already present keeps its earlier object, so a later load doesn't
                    // replace items that are already listed.
                    if (!settings.ContainsKey(gi.ID))
                    {
                        settings.Add(gi.ID, gi);
                    }
                }
                StateHasChanged();
            }
        }
        /// <summary>
        /// Runs NewValue again with the item's current Value, for callers that have already written
        /// the value into _settings.
        /// </summary>
        protected void ItemChanged(string s)
        {
            if (_settings.TryGetValue(s, out var gi))
            {
                NewValue(s, gi.Value);
            }
        }

        /// <summary>
        /// Records one edit. A null value becomes the default, a value equal to OrigValue clears
        /// the item's pending entry and conflict, and any other value is stored in _changedValues.
        /// Example: with OrigValue 10, typing 12 adds 12; typing 10 again removes it, and if that
        /// was the last pending edit, Apply is disabled again.
        /// </summary>
        internal void NewValue(string id, string v)
        {

            // Apply is enabled first, even when the id is unknown.
            formInvalid = false;

            if (_settings.TryGetValue(id, out var gi))
            {
                if (null == v) v = gi.DefaultValue;
                gi.Value = v;
                //if not changed then revert
                if (v == gi.OrigValue)
                {
                    gi.Conflict = false;
                    if (_changedValues.Remove(gi.ID) && _changedValues.Count == 0)
                    {
                        formInvalid = true;
                    }
                }
                else
                {
                    _changedValues[gi.ID] = v;
                    formInvalid = false;
                }
                StateHasChanged();
            }
        }
        /// <summary>
        /// Checks four required fields, then sends add-smtp with its parameters in a fixed order:
        /// server, port, sender email, encrypted password, protocol, the literal false, and the
        /// display name only when one was entered.
        /// </summary>
        internal async void SetSMTP()
        {
            setSMTP = true;
            try
            {
                // check required SMTP fields
                if (string.IsNullOrEmpty(_settingSMTP["SMTPServer"].Value))
                {
                    App.ShowAlert("Server field cannot be empty.");
                    return;
                }
                if (string.IsNullOrEmpty(_settingSMTP["SMTPPort"].Value))
                {
                    App.ShowAlert("Port field cannot be empty.");
                    return;
                }
                if (string.IsNullOrEmpty(_settingSMTP["SMTPEmail"].Value))
                {
                    App.ShowAlert("Sender email field cannot be empty.");
                    return;
                }
                if (string.IsNullOrEmpty(_settingSMTP["SMTPUserPassword"].Value))
                {
                    App.ShowAlert("Password field cannot be empty.");
                    return;
                }
                var msg = new DxComMessage();
                msg.Action = "add-smtp";
                msg.Params.Add(_settingSMTP["SMTPServer"].Value);
                msg.Params.Add(_settingSMTP["SMTPPort"].Value);
                msg.Params.Add(_settingSMTP["SMTPEmail"].Value);
                //encrypt password
                msg.Params.Add(await Encrypt(_settingSMTP["SMTPUserPassword"].Value));
                // getting the protocol selected from dropdown
                msg.Params.Add(_settingSMTP["SMTPProtocol"].Value);
                // A fixed sixth parameter; the optional name has to follow it, which is why the
                // name can only be left off the end.
                msg.Params.Add("false");
                if (!string.IsNullOrEmpty(_settingSMTP["SMTPName"].Value))
                    msg.Params.Add(_settingSMTP["SMTPName"].Value);

                var responseM = await App.Serv.ExecuteCommandAsync(msg);
                setSMTP = false;
                // The first reply parameter becomes the notification text whether the command
                // succeeds or fails.
                if (responseM.Status == 0)
                {
                    App.AddNotification(responseM.Params[0], $"{App.verbCluster} Settings", DxWebAdmin.Shared.NotificationList.Severity.Success);
                    isSMTPOpen = true;
                }
                else
                {
                    App.AddNotification(responseM.Params[0], $"{App.verbCluster} Settings", DxWebAdmin.Shared.NotificationList.Severity.Warning);
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
                setSMTP = false;
                App.AddNotification($"Failed to add SMTP", $"{App.verbCluster} Settings", DxWebAdmin.Shared.NotificationList.Severity.Warning);
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Asks before removing. Both loading flags go up now and come down when the confirmed
        /// command returns. The current SMTPServer field identifies the entry to remove.
        /// </summary>
        internal void DeleteSMTP()
        {
            deleteSMTP = true;
            setSMTP = true;
            var di = new App.dlgInfo
            {
                Message = $"You are about to delete the SMTP. Are you sure you want to continue?",
                Title = $"Delete SMTP",
                showIcon = false,
                btns = { "Yes", "No" },
                isCentered = false,
                mdSize = "sm",
                maxHeight = 200,
                completion = async (s) =>
                {
                    // The completion receives the text of the clicked button; only Yes goes on.
                    if (s != "Yes")
                        return;

                    var msg = new DxComMessage();
                    msg.Action = "remove-smtp";
                    msg.Params.Add(_settingSMTP["SMTPServer"].Value);

                    var tmp = await App.Serv.ExecuteCommandAsync(msg);
                    if (tmp.Status == 0)
                    {
                        // On success the SMTP items go back to their defaults, which also changes
                        // the items held in App.Serv.SettingSMTP, since both dictionaries share
                        // them.
                        foreach (var r in _settingSMTP.Values)
                            r.Value = r.DefaultValue;
                        App.AddNotification(tmp.Params[0], $"{App.verbCluster} Settings", DxWebAdmin.Shared.NotificationList.Severity.Success);
                    }
                    else
                    {
                        App.AddNotification(tmp.Params[0], $"{App.verbCluster} Settings", DxWebAdmin.Shared.NotificationList.Severity.Warning);
                    }

                    deleteSMTP = false;
                    setSMTP = false;
                    StateHasChanged();
                }
            };
            App.ShowModal(di);
        }
        /// <summary>
        /// For an item in conflict, OrigValue holds the server's latest value, so Reset takes the
        /// server's side; otherwise it returns to the default. Example: default 5, server 7, local
        /// edit 9 in conflict: Reset sets 7, and NewValue then drops the pending edit because 7
        /// equals OrigValue.
        /// </summary>
        internal void Reset(GlobalItem gi)
        {
            var s = gi.Conflict ? gi.OrigValue : gi.DefaultValue;
            gi.Conflict = false;
            // Nothing is recorded when the value already matches, but the conflict flag is still
            // cleared.
            if (s != gi.Value)
            {
                gi.Value = s;
                NewValue(gi.ID, s);
            }
        }

        /// <summary>
        /// Clears both boxes and the passkey value. If OrigValue was empty, this removes the
        /// pending passkey edit; otherwise an empty passkey becomes a pending change.
        /// </summary>
        internal void resetPasskey()
        {
            _settings["frontEnd.passkey"].Value = this.pass2 = this.pass1 = "";
            ItemChanged("frontEnd.passkey");
        }
        /// <summary>
        /// Each change copies the text into the passkey item and checks again whether the item is
        /// pending.
        /// </summary>
        internal void changePass1(string p)
        {
            pass1 = p;
            _settings["frontEnd.passkey"].Value = p;
            ItemChanged("frontEnd.passkey");
        }
        internal void changePass2(string p)
        {
            pass2 = p;
            _settings["frontEnd.passkey"].Value = p;
            ItemChanged("frontEnd.passkey");
        }


        /// <summary>
        /// Enter in an SMTP field submits the same way as the Set button.
        /// </summary>
        internal void SMTPkeypress(KeyboardEventArgs s)
        {
            if (s.Key == ("Enter"))
            {
                SetSMTP();
            }
        }

        //witness
        internal async void Testwitness()
        {
            // Checks the add form, builds the witness path and sends test-witness-ex. On success
            // it stores the path in AddWitnessPath and enables Accept.
            string path = "";
            if (string.IsNullOrWhiteSpace(WitnessBlob))
            {
                App.ShowAlert("Witness Path is a required field");
                return;
            }
            // Pipes are escaped because share entries use | to separate the path, user and
            // password, and resetWitness splits entries on it. The escaped text is also written
            // back into the textarea.
            WitnessBlob = WitnessBlob.Replace("|", "%7C");
            //replace line breaks with spaces
            path = WitnessBlob.Replace('\n', ' ');
            //if prefix
            if (WitnessType == "Azure")
            {
                // Example: a connection string pasted over two lines becomes one line with a space
                // at the break, then is trimmed and prefixed with az:.
                path = "az:" + path.Trim();
            }
            else if (WitnessType == "Share")
            {
                if (string.IsNullOrWhiteSpace(WitnessUser))
                {
                    App.ShowAlert("Witness User is a required field");
                    return;
                }
                if (string.IsNullOrWhiteSpace(WitnessPass))
                {
                    App.ShowAlert("Witness Password is a required field");
                    return;
                }
                WitnessUser.Trim();
                WitnessPass.Trim();
                // Share format is path|user|encrypted password, each part trimmed. For the path
                // \\server1\share1 and the user u, the command gets \\server1\share1|u| followed
                // by the encrypted text.
                path = $"{path.Trim()}|{WitnessUser.Trim()}|{await Encrypt(WitnessPass.Trim())}";
            }
            var msg = new DxComMessage();
            msg.Action = "test-witness-ex";
            msg.Params.Add(path);

            var response = await App.Serv.ExecuteCommandAsync(msg);

            if (response.Status == 0)
            {
                // Accept sends this tested path instead of the textarea text, so edits made after
                // the test don't reach Addwitness.
                AddWitnessPath = path;
                WitnessTest = false;
                App.ShowAlert("Test Successful");
                StateHasChanged();
            }
            else
            {
                App.ShowAlert("Test Failed\n" + response.Params[0]);
                return;
            }

        }

        /// <summary>
        /// Switches the form between Azure and Share by setting the help text and whether the user
        /// and password rows show. Any other value changes only WitnessType.
        /// </summary>
        internal void NewType(ChangeEventArgs e)
        {
            WitnessType = e.Value.ToString();
            if (WitnessType == "Azure")
            {
                statusText = $"Witness path can be an Azure Blob Storage connection string or an Azure SAS URL";
                isAzure = true;
            }
            else if (WitnessType == "Share")
            {
                isAzure = false;
                statusText = "The primary network share used as cluster witness.\r\n" +
                                               "\te.g. \\\\server1\\share1";
            }
            StateHasChanged();
        }

        /// <summary>
        /// Sends set-witness with the tested path first, followed by the FullPath of each current
        /// witness, so the command carries the full intended list. resetWitness then clears the
        /// form and reloads the list from the server whether or not the command succeeded.
        /// </summary>
        internal async void Addwitness()
        {
            var newPaths = new List<string>();
            // add the selected blob to list
            var dm = new DxComMessage();
            dm.Action = "set-witness";
            dm.Params.Add(AddWitnessPath);
            foreach (OriginElement datablob in dataBlobs)
            {
                var path2 = datablob.FullPath;
                newPaths.Add(path2);
                dm.Params.Add(path2);
            }
            //send set-witness
            var responseM = await App.Serv.ExecuteCommandAsync(dm);
            if (responseM.Status == 0)
            {
                // resetWitness below clears dataBlobs before it reloads, so this entry lasts only
                // until that call.
                dataBlobs.Add(new OriginElement { DisplayPath = AddWitnessPath, FullPath = AddWitnessPath, valid = true });
                App.AddNotification(responseM.Params[0], $"{App.verbCluster} Settings", DxWebAdmin.Shared.NotificationList.Severity.Success);
            }
            else
            {
                App.AddNotification(responseM.Params[0], $"{App.verbCluster} Settings", DxWebAdmin.Shared.NotificationList.Severity.Warning);
            }
            resetWitness();
        }
        /// <summary>
        /// Returns the add form to its defaults, then reads get-witness and rebuilds dataBlobs. The
        /// reply's first parameter is a space-separated list: entries starting with az: are shown
        /// whole, and the others are split on | and show only their first part. Example: az:abc
        /// stays az:abc, while \\s\share|u|x shows \\s\share and FullPath keeps the whole entry.
        /// </summary>
        internal async void resetWitness()
        {
            try
            {

                HideAdd = true;
                WitnessType = "Azure";
                WitnessBlob = "";
                WitnessPass = "";
                WitnessUser = "";
                isAzure = true;
                WitnessTest = true;
                statusText = $"Witness path can be an Azure Blob Storage connection string or an Azure SAS URL";
                Settings.EditVisibility = true;
                Settings.newVisibility = false;
                AddWitnessPath = "";
                // Cleared before the await, so the list is empty until the reply arrives.
                dataBlobs.Clear();

                var status_request = new DxComMessage();
                status_request.Action = "get-witness";
                var response_message = await App.Serv.ExecuteCommandAsync(status_request);
                // A null reply leaves the list empty.
                if (response_message == null)
                {
                    return;
                }
                if (response_message.Status == 0)
                {

                    // Splitting on single spaces yields empty pieces where spaces are doubled; the
                    // check below skips them.
                    var path = response_message.Params[0].Split(' ');

                    foreach (var p in path)
                    {
                        if (!string.IsNullOrWhiteSpace(p))
                        {
                            if (("az:" == p.Substring(0, 3)))
                            {
                                dataBlobs.Add(new OriginElement() { DisplayPath = p, FullPath = p, valid = true });
                            }
                            else
                            {
                                // The first piece is the share path; FullPath keeps the user and
                                // encrypted password so that set-witness can send them back
                                // unchanged.
                                var tmp = p.Split('|');
                                dataBlobs.Add(new OriginElement() { DisplayPath = tmp[0], FullPath = p, valid = true });
                            }
                        }
                    }
                    StateHasChanged();

                }

            }
            catch (Exception ex)
            {
                App.WriteError(ex);

            }
        }
        /// <summary>
        /// Builds a set-witness message that lists every witness except the chosen one and passes
        /// it with the prompt to App.SimpYesNo; this method sends nothing itself. Entries are
        /// matched by FullPath, so duplicates of the chosen path are all left out.
        /// </summary>
        internal void deleteAreYouSure(OriginElement selectedBlob)
        {
            var responseM = new DxComMessage();
            responseM.Action = "set-witness";

            foreach (OriginElement datablob in dataBlobs)
            {
                var path = datablob.FullPath;
                if (path == selectedBlob.FullPath)
                    continue;
                responseM.Params.Add(path);
            }
            App.SimpYesNo($"Delete witness path {selectedBlob.DisplayPath}", "Witness Confirmation", responseM);

        }
        /// <summary>
        /// Any key in a text box enables Apply.
        /// </summary>
        internal void KeyPressText(KeyboardEventArgs s)
        {
            formInvalid = false;
        }

        //tabs__________________________
        public enum TabType
        {
            Alphabetical,
            Categories,
            Witness,
            SMTP,
            Authenticator
        }
        /// <summary>
        /// Switching tabs keeps all unsaved state, because the fields of every tab live on this
        /// component.
        /// </summary>
        private void UpdateView(TabType apptype)
        {
            tabtype = apptype;
            StateHasChanged();
        }
        /// <summary>
        /// Password shows the distinguished-name and password rows and hides the credential picker,
        /// and any other value does the reverse. IsObserverPass is left as it is.
        /// </summary>
        internal void NewTypeCredentials(ChangeEventArgs e)
        {
            CurrentAuth.AuthCredentialType = e.Value.ToString();
            if (CurrentAuth.AuthCredentialType.Equals("Password"))
            {
                IsLDAPCred = true;
                IsLDAPPass = false;
            }
            else
            {
                IsLDAPCred = false;
                IsLDAPPass = true;
            }
            StateHasChanged();
        }

        //auth tab___________________________________________
        internal void NewAuthType(ChangeEventArgs e)
        {
            // All rows are hidden first and only the set for the chosen type is revealed, so
            // switching types never leaves rows from the previous type visible. For LDAP, the
            // current credential type decides between the password rows and the credential rows.
            IsLDAPCred = IsObserverPass = IsLDAPPass = IsNone = true;

            CurrentAuth.AuthType = e.Value.ToString();
            if (CurrentAuth.AuthType == "Observer")
            {
                IsObserverPass = false;
            }
            else if (CurrentAuth.AuthType == "LDAP")
            {
                if (CurrentAuth.AuthCredentialType.Equals("Password"))
                {
                    IsLDAPPass = false;
                }
                else
                {
                    IsLDAPCred = false;
                }
            }
            else
            {
                // None, and any value not handled above, ends here with every field row hidden.
                IsNone = false;
            }
            StateHasChanged();
        }
        /// <summary>
        /// Applies the chosen authenticator type. None removes the existing authenticator. Observer
        /// requires a password, removes any existing authenticator, then sends
        /// set-observer-password with the encrypted password. LDAP requires a server and sends
        /// update-authenticator or add-authenticator with admin, ldap, server, login, password and
        /// an optional filter. An exception only sets ErrorAuth.
        /// </summary>
        public async void SetAuth()
        {
            try
            {
                if (CurrentAuth.AuthType.Equals("None", StringComparison.OrdinalIgnoreCase))
                {
                    await DeleteAuth();
                    return;
                }

                if (CurrentAuth.AuthType.Equals("Observer", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(CurrentAuth.AuthPassword))
                    {
                        App.SimpMsg("Observer password is required.", "Warning", "sm");
                        return;
                    }
                    // OriginalAuth.AuthPassword is non-empty when RefreshAuth found an
                    // authenticator, so this removes that one before setting the new one.
                    if (!string.IsNullOrEmpty(OriginalAuth.AuthPassword))
                    {
                        await DeleteAuth();
                    }
                    var cmd = new DxComMessage();
                    cmd.Action = "set-observer-password";
                    if (!string.IsNullOrEmpty(CurrentAuth.AuthPassword))
                    {
                        cmd.Params.Add(await Encrypt(CurrentAuth.AuthPassword));
                    }

                    var responseD = await App.Serv.ExecuteCommandAsync(cmd);
                    if (responseD.Status == 0)
                    {
                        App.AddNotification(responseD.Params[0], "Authenticator Manager", DxWebAdmin.Shared.NotificationList.Severity.Success);
                    }
                    else
                    {
                        App.AddNotification(responseD.Params[0], "Authenticator Manager", DxWebAdmin.Shared.NotificationList.Severity.Warning);
                    }

                }
                else if (CurrentAuth.AuthType.Equals("LDAP", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(CurrentAuth.AuthenticatorServer))
                    {
                        App.SimpMsg("The Server cannot be empty.", "Warning", "sm");
                        return;
                    }

                    var server = CurrentAuth.AuthenticatorServer;
                    var login = CurrentAuth.AuthLogin;
                    var password = CurrentAuth.AuthPassword;
                    var type = "ldap";
                    if (CurrentAuth.AuthCredentialType.Equals("Password", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrEmpty(CurrentAuth.AuthPassword))
                        {
                            password = await Encrypt(CurrentAuth.AuthPassword);
                        }
                    }
                    else if (CurrentAuth.AuthCredentialType.Equals("Credential", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrEmpty(CurrentAuth.AuthCredential))
                        {
                            App.SimpMsg("The Credential cannot be empty.", "Warning", "sm");
                            return;
                        }
                        // Credential mode sends no login and passes the credential name as
                        // cred:name in the password slot; RefreshAuth recognises that prefix when
                        // it reads the entry back.
                        login = "";
                        password = $"cred:{CurrentAuth.AuthCredential}";
                    }

                    string filter = CurrentAuth.AuthFilter;

                    var cmd = new DxComMessage();
                    // Update when RefreshAuth found an LDAP authenticator; otherwise any existing
                    // authenticator is removed and a new one is added.
                    if (IsAuthUpdate)
                    {
                        cmd.Action = "update-authenticator";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(OriginalAuth.AuthPassword))
                        {
                            await DeleteAuth();
                        }
                        cmd.Action = "add-authenticator";
                    }
                    cmd.Params.Add("admin");
                    cmd.Params.Add(type);
                    cmd.Params.Add(server);
                    cmd.Params.Add(login);
                    cmd.Params.Add(password);
                    // The filter goes last and only when set, so the command has five or six
                    // parameters.
                    if (!string.IsNullOrEmpty(filter))
                    {
                        cmd.Params.Add(filter);
                    }

                    var response = await App.Serv.ExecuteCommandAsync(cmd);
                    if (response.Status == 0)
                    {
                        App.AddNotification(response.Params[0], "Authenticator Manager", DxWebAdmin.Shared.NotificationList.Severity.Success);
                        // CopyData copies every field except the password, which it leaves empty
                        // in OriginalAuth.
                        OriginalAuth.CopyData(CurrentAuth);
                    }
                    else
                    {
                        App.AddNotification(response.Params[0], "Authenticator Manager", DxWebAdmin.Shared.NotificationList.Severity.Warning);
                    }
                }
            }
            catch
            {
                ErrorAuth = $"In SetAuth";
            }
        }
        /// <summary>
        /// Sends remove-authenticator for admin and reports the result. It returns a Task so
        /// SetAuth can await the removal before adding; a null reply is reported with the last
        /// known server name.
        /// </summary>
        public async Task DeleteAuth()
        {
            if (string.IsNullOrEmpty(OriginalAuth.AuthPassword))
            {
                App.SimpMsg($"Nothing to remove", "Authenticator Manager", "sm");
            }
            var cmd = new DxComMessage();
            cmd.Action = $"remove-authenticator";
            cmd.Params.Add("admin");
            var response = await App.Serv.ExecuteCommandAsync(cmd);

            if (response != null && response.Status == 0)
            {
                App.AddNotification(response.Params[0], "Authenticator Manager", DxWebAdmin.Shared.NotificationList.Severity.Success);
            }
            else if (response != null && response.Status != 0)
            {
                App.AddNotification(response.Params[0], "Authenticator Manager", DxWebAdmin.Shared.NotificationList.Severity.Warning);
            }
            else
            {
                App.AddNotification($"Error trying to remove server {OriginalAuth.AuthenticatorServer}", "Authenticator Manager", DxWebAdmin.Shared.NotificationList.Severity.Warning);
            }
        }

        /// <summary>
        /// Resets the flags and both data objects, then reads get-authenticators and fills
        /// CurrentAuth and OriginalAuth from each authenticator element. An ldap entry gives the
        /// server, bind DN, bind password or cred: reference and an optional filter, and a simple
        /// entry makes the type Observer. When several elements match, later ones overwrite earlier
        /// ones.
        /// </summary>
        public async void RefreshAuth()
        {
            ErrorAuth = "";
            try
            {
                IsAuthUpdate = false;
                // All rows start hidden; the branches below reveal the ones that match what was
                // found.
                IsLDAPCred = IsObserverPass = IsLDAPPass = true;
                CurrentAuth.Clean();
                OriginalAuth.Clean();
                IsNone = false;

                var cmd = new DxComMessage();
                cmd.Action = $"get-authenticators";
                var bs = await App.Serv.ExecuteCommandAsync(cmd);
                // A null reply is reported and also shown in the error box under the tabs.
                if (bs == null)
                {
                    App.AddNotification("Error getting Authenticator", "Authentictor Manager", DxWebAdmin.Shared.NotificationList.Severity.Error);
                    ErrorAuth = "Error getting Authenticator";
                }
                // Only a successful reply with at least one parameter is parsed; a failure status
                // leaves the form cleaned to None.
                if (bs != null && (bs.Status == 0) && bs.Params.Count > 0)
                {
                    var answer = new XmlDocument(); // the get-authenticators answer, not the vhosts read before it
                    answer.LoadXml(bs.Params[0]);
                    foreach (XmlNode n in answer.SelectNodes("//authenticator"))
                    {
                        // For a missing required attribute the indexer returns null and InnerText
                        // throws; the catch logs it, and the form keeps whatever was filled in
                        // before.
                        var name = n.Attributes["name"].InnerText;
                        var type = n.Attributes["type"].InnerText;
                        // ldap matches ignoring case; simple below is case-sensitive.
                        if (type.Equals("ldap", StringComparison.OrdinalIgnoreCase))
                        {
                            IsAuthUpdate = true;
                            CurrentAuth.AuthType = OriginalAuth.AuthType = "LDAP";
                            var server = n.Attributes["server"].InnerText;
                            CurrentAuth.AuthenticatorServer = OriginalAuth.AuthenticatorServer = server;
                            var login = n.Attributes["binddn"].InnerText;
                            CurrentAuth.AuthLogin = OriginalAuth.AuthLogin = login;
                            var check = (n.Attributes["bindpassword"].InnerText);
                            string filter = "";
                            if (n.Attributes["usersearchfilter"] != null)
                            {
                                filter = n.Attributes["usersearchfilter"].InnerText;
                            }
                            // Example: a bindpassword of cred:svc gives the credential type
                            // Credential with AuthCredential svc, the text after the
                            // five-character prefix.
                            if (check.StartsWith("cred:"))
                            {
                                CurrentAuth.AuthCredentialType = OriginalAuth.AuthCredentialType = "Credential";
                                IsLDAPCred = false;
                                CurrentAuth.AuthCredential = OriginalAuth.AuthCredential = check.Substring(5);
                            }
                            else
                            {
                                CurrentAuth.AuthCredentialType = OriginalAuth.AuthCredentialType = "Password";
                                IsLDAPPass = false;
                                CurrentAuth.AuthLogin = OriginalAuth.AuthLogin = login;
                                // The stored password is kept only in OriginalAuth.
                                // CurrentAuth.AuthPassword stays empty, so the password box starts
                                // blank and SetAuth sends whatever is typed.
                                OriginalAuth.AuthPassword = check;
                            }
                            CurrentAuth.AuthFilter = OriginalAuth.AuthFilter = filter;
                        }
                        else if (type.Equals("simple"))
                        {
                            var password = n.Attributes["password"].InnerText;

                            CurrentAuth.AuthType = OriginalAuth.AuthType = "Observer";
                            // As with LDAP, the stored observer password is kept only in
                            // OriginalAuth, and the box starts empty.
                            OriginalAuth.AuthPassword = password;
                            IsObserverPass = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
            }
            StateHasChanged();
        }

        /// <summary>
        /// Static, so shared by every instance of this page; resetWitness sets them to true and
        /// false.
        /// </summary>
        public static bool EditVisibility = true;
        public static bool newVisibility = false;

        /// <summary>
        /// One witness entry: DisplayPath is what the list shows, and FullPath is what set-witness
        /// sends.
        /// </summary>
        public class OriginElement
        {
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string DisplayPath = "";

            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string FullPath = "";

            [Obfuscation(Feature = "renaming", Exclude = true)]
            public bool valid = true;
        }
        /// <summary>
        /// Authenticator form values. The fields start non-null, and Clean keeps them that way;
        /// rendering and SetAuth call Equals on AuthType and AuthCredentialType directly.
        /// </summary>
        public class AuthenticatorData
        {
            public string AuthenticatorServer;

            /// <summary>
            /// Resets to the None type with Password credentials and empty strings, including the
            /// single-space defaults of AuthFilter and AuthCredential.
            /// </summary>
            public void Clean()
            {
                AuthPassword = AuthLogin = AuthCredential = AuthenticatorServer = AuthFilter = "";
                AuthType = "None";
                AuthCredentialType = "Password";
            }

            /// <summary>
            /// Copies every field except AuthPassword, which it empties.
            /// </summary>
            public void CopyData(AuthenticatorData newAuth)
            {
                AuthenticatorServer = newAuth.AuthenticatorServer;
                AuthType = newAuth.AuthType;
                AuthFilter = newAuth.AuthFilter;
                AuthCredentialType = newAuth.AuthCredentialType;
                AuthCredential = newAuth.AuthCredential;
                AuthLogin = newAuth.AuthLogin;
                AuthPassword = "";
            }
            public string AuthType = "None";
            /// <summary>
            /// Starts as a single space, not empty, until Clean runs; the same holds for
            /// AuthCredential.
            /// </summary>
            public string AuthFilter = " ";
            public string AuthCredentialType = "Password";
            public string AuthCredential = " ";
            public string AuthLogin = "";
            public string AuthPassword = "";
        }
    }
}
