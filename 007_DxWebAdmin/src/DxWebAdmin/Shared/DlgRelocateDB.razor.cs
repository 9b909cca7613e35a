/*
 * Builds a modal dialog that moves an SQL instance's system databases to new data and log roots.
 * On initialization it copies the instance's name, port, status, description, virtual host and
 * current data and log paths from the shared App.Serv.cInstances table into fields. The render
 * tree shows each current path read-only beside an editable target path, a dropdown of the host's
 * volumes that fills a target, and checkboxes for the optional system databases. OK checks both
 * targets, packs them with the instance and the chosen database list into a
 * relocate-systemdatabases message, and passes it to a yes/no confirmation before closing. Cancel
 * only closes the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ObtaLio;
using System;
using System.IO;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace DxWebAdmin.Shared
{
    /// <summary>
    /// Renders entirely through BuildRenderTree, and its public fields are written back by the
    /// bound inputs, so every re-render reads their current values.
    /// </summary>
    public class DlgRelocateDB : ComponentBase
    {
        /// <summary>
        /// Key looked up in App.Serv.cInstances. If it is absent, every displayed field stays
        /// empty.
        /// </summary>
        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string Instance { get; set; } = "";
        /// <summary>
        /// Names the entry in App.Serv.vHosts whose volumes fill the menus. LoadInstances
        /// overwrites it with the instance's own host when the instance is found.
        /// </summary>
        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string VHostName { get; set; } = "";

        public string title = "";
        public string newSQL = "";
        public string InstanceName = "";
        public string port = "";
        public string status = "";
        public string description = "";
        public string SQLDataPath = "";
        public string SQLLogPath = "";
        /// <summary>
        /// Target roots typed by the user or picked from a volume menu. RelocateDBCmd refuses to
        /// continue while either one is empty.
        /// </summary>
        public string SQLDataPath2 = "";
        public string SQLLogPath2 = "";
        public string SQLPort = "";
        public bool SQLNewVirtual = true;
        /// <summary>
        /// All three optional databases start checked, so each is included unless the user unticks
        /// it.
        /// </summary>
        public bool Tempdb = true;
        public bool Modeldb = true;
        public bool Msdb = true;
        /// <summary>
        /// While true, the OK button is marked Loading and disabled. Only the two validation exits
        /// in RelocateDBCmd set it back to false.
        /// </summary>
        public bool sqlActive;
        public object sqlAuto = new object();
        public List<string> existingPorts = new List<string>();
        public List<string> existingInstances = new List<string>();
        public List<string> NewSQLs = new List<string>();

        public object selectedSearchValue { get; set; }
        public void MySearchHandler(object newValue)
        {
            selectedSearchValue = newValue;
        }
        /// <summary>
        /// Comes from the instance's Tag, and its datapath and logpath seed the read-only
        /// existing-location inputs.
        /// </summary>
        public InstanceInfo _instanceInfo;

        /// <summary>
        /// Body and footer are built as RenderFragments and passed to Dialog with Show fixed to
        /// true. The dialog closes by removing this component in HideModal.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            RenderFragment body = b =>
            {
                // The helpers take a base sequence number and use offsets up to +5, so bases are
                // spaced 10 apart (10, 30, 50, …). This keeps each frame's sequence number
                // distinct and the same on every render.
                b.AddMarkupContent(0, "<div class=\"row\"><div class=\"col-2\"></div><div class=\"col-5\">Existing Location:</div><div class=\"col-5\">New Location:</div></div>");

                b.OpenElement(1, "div");
                b.AddAttribute(2, "class", "row");
                b.AddMarkupContent(3, "<div class=\"col-2\">Data Root:</div>");
                b.OpenElement(4, "div");
                b.AddAttribute(5, "class", "col-10");
                AddPathInput(b, 10, true, SQLDataPath, value => SQLDataPath = value);
                b.AddMarkupContent(20, " <i class=\"fas fa-arrow-right\"></i> ");
                AddPathInput(b, 30, false, SQLDataPath2, value => SQLDataPath2 = value);
                b.AddMarkupContent(40, " ");
                // Picking a volume replaces the whole data target with that volume's string. It
                // does not append anything to it.
                AddVolumeMenu(b, 50, volume => SQLDataPath2 = volume);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(60, "div");
                b.AddAttribute(61, "class", "row");
                b.AddMarkupContent(62, "<div class=\"col-2\">Log Root:</div>");
                b.OpenElement(63, "div");
                b.AddAttribute(64, "class", "col-10");
                AddPathInput(b, 70, true, SQLLogPath, value => SQLLogPath = value);
                b.AddMarkupContent(80, " <i class=\"fas fa-arrow-right\"></i>");
                AddPathInput(b, 90, false, SQLLogPath2, value => SQLLogPath2 = value);
                b.AddMarkupContent(100, " ");
                AddVolumeMenu(b, 110, volume => SQLLogPath2 = volume);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(120, "div");
                b.AddAttribute(121, "class", "row");
                b.AddMarkupContent(122, "<div class=\"col-2\">Include:</div>");
                b.OpenElement(123, "div");
                b.AddAttribute(124, "class", "col-10");
                // Master is given a constant true, so it always shows checked. RelocateDBCmd adds
                // no option entry for it.
                AddCheckbox(b, 130, true, "Master");
                b.AddMarkupContent(140, " ");
                AddCheckbox(b, 150, Msdb, "Msdb");
                b.AddMarkupContent(160, " ");
                AddCheckbox(b, 170, Modeldb, "Model");
                b.AddMarkupContent(180, " ");
                AddCheckbox(b, 190, Tempdb, "Tempdb");
                b.CloseElement();
                b.CloseElement();
            };

            RenderFragment footer = f =>
            {
                f.OpenElement(0, "button");
                // sqlActive feeds both Loading and disabled, so the button cannot be pressed again
                // once RelocateDBCmd has started.
                f.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RelocateDBCmd));
                f.AddAttribute(2, "Loading", sqlActive);
                f.AddAttribute(3, "disabled", sqlActive);
                f.AddContent(4, "OK");
                f.CloseElement();
                f.AddMarkupContent(5, " ");
                f.OpenElement(6, "button");
                f.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                f.AddContent(8, "Cancel");
                f.CloseElement();
            };

            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", body);
            builder.AddAttribute(4, "Footer", footer);
            builder.CloseComponent();
        }

        private void AddPathInput(RenderTreeBuilder b, int seq, bool readOnly, string value, Action<string> setter)
        {
            b.OpenElement(seq, "input");
            b.AddAttribute(seq + 1, "type", "text");
            b.AddAttribute(seq + 2, "role", "textbox");
            b.AddAttribute(seq + 3, "readonly", readOnly);
            b.AddAttribute(seq + 4, "value", BindConverter.FormatValue(value));
            b.AddAttribute(seq + 5, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
        }

        private void AddVolumeMenu(RenderTreeBuilder b, int seq, Action<string> select)
        {
            RenderFragment menu = m =>
            {
                // The volume list is read from App.Serv.vHosts each time the menu fragment
                // renders. A change to the host's volumes therefore shows up on the next render.
                foreach (var volume in App.Serv.vHosts[VHostName].Volumes)
                {
                    // Every button in the loop reuses seq+3 to seq+5. Each lambda captures its own
                    // loop variable, so a click selects that button's volume.
                    m.OpenElement(seq + 3, "button");
                    m.AddAttribute(seq + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => select(volume)));
                    m.AddContent(seq + 5, volume);
                    m.CloseElement();
                }
            };

            b.OpenComponent<Dropdown>(seq);
            b.AddAttribute(seq + 1, "Direction", "Direction.Down");
            b.AddAttribute(seq + 2, "Menu", menu);
            b.CloseComponent();
        }

        /// <summary>
        /// Maps the three known labels to their field, so the expression and ValueChanged setter
        /// read and write Msdb, Modeldb or Tempdb. Any other label falls back to the value
        /// parameter itself.
        /// </summary>
        private void AddCheckbox(RenderTreeBuilder b, int seq, bool value, string label)
        {
            RenderFragment content = c => c.AddContent(seq + 3, label);

            b.OpenComponent<InputCheckbox>(seq);
            Expression<Func<bool>> expr;
            Action<bool> setter;
            switch (label)
            {
                case "Msdb": expr = () => Msdb; setter = v => Msdb = v; break;
                case "Model": expr = () => Modeldb; setter = v => Modeldb = v; break;
                case "Tempdb": expr = () => Tempdb; setter = v => Tempdb = v; break;
                default: expr = () => value; setter = v => value = v; break;
            }

            b.AddAttribute(seq + 1, "Value", value);
            b.AddAttribute(seq + 2, "ChildContent", content);
            b.AddAttribute(seq + 4, "ValueChanged", EventCallback.Factory.Create<bool>(this, setter));
            // InputCheckbox, like other InputBase components, needs a ValueExpression in addition
            // to Value and ValueChanged.
            b.AddAttribute(seq + 5, "ValueExpression", expr);
            b.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The title is set before LoadInstances, so it uses the Instance parameter rather than
            // the looked-up name.
            title = "Relocate Databases for " + Instance;
            LoadInstances();
        }

        /// <summary>
        /// Fields are assigned in order, so an exception part-way through leaves the earlier ones
        /// filled. For example, a Tag that is not an InstanceInfo leaves _instanceInfo null and
        /// fails at datapath after VHostName is already set. The error is logged, and finally still
        /// requests a re-render.
        /// </summary>
        internal void LoadInstances()
        {
            try
            {
                if (App.Serv.cInstances.ContainsKey(Instance))
                {
                    var i = App.Serv.cInstances[Instance];
                    InstanceName = i.Name;
                    _instanceInfo = i.Tag as InstanceInfo;
                    port = i.Port;
                    status = i.Status.ToString();
                    description = i.Description;
                    VHostName = i.VHostName;
                    SQLDataPath = _instanceInfo.datapath;
                    SQLLogPath = _instanceInfo.logpath;
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
            }
            finally    
            {
                StateHasChanged();        
            }
        }

        internal void RelocateDBCmd()
        {
            sqlActive = true;

            try
            {
                // An empty target returns before any message is built and re-enables OK so the
                // user can correct it.
                if( SQLDataPath2.Equals(""))
                {
                    App.SimpMsg("Target master data path cannot be empty.", "Input Error", "sm");
                    sqlActive = false;
                    return;
                }
                if (SQLLogPath2.Equals(""))
                {
                    App.SimpMsg("Target master log path cannot be empty.", "Input Error", "sm");
                    sqlActive = false;
                    return;
                }

                // Builds the comma list from the checkboxes. Msdb and Tempdb checked with Model
                // cleared gives "Msdb,Tempdb", and nothing checked gives an empty string.
                List<string> options = new List<string>();
                if (Msdb)
                    options.Add("Msdb");
                if (Modeldb)
                    options.Add("Model");
                if (Tempdb)
                    options.Add("Tempdb");

                var m = new DxComMessage();
                m.Action = "relocate-systemdatabases";
                // The first parameter joins host and instance with a backslash, for example
                // "Host1\SQL01".
                m.Params.Add(VHostName + "\\" + InstanceName);
                m.Params.Add(SQLDataPath2);
                m.Params.Add(SQLLogPath2);
                m.Params.Add(String.Join(",", options));

                // The built message goes to App.SimpYesNo together with the warning text. The
                // dialog is then closed straight away, without waiting for the answer.
                App.SimpYesNo("This process will take the SQL instance offline. Please ensure all SSMS connections are closed before proceeding.\nDo you want to continue?", "Confirmation", m, false);
                
                HideModal();
            }
            catch (Exception e)
            {
                App.WriteError(e);
            }
        }

        private void HideModal()
        {
            // Closing works by asking App to remove the component registered under this
            // component's type.
            App.RemoveComponent(this.GetType());
        }
    }
}
