/*
 * Lets the user choose which databases belong to one AGS entry and sends the changes to the
 * server. OnInitialized starts GetAgsDatabases, which parses the "detail" elements of a
 * "get-ags-databases" reply into AvailableDBs. Entries whose group equals AGSName are marked both
 * selected and initially selected. FillGrid turns the list into a checkbox grid and is rerun after
 * every click. AcceptChanges compares each entry's current selection with its initial one, sends
 * an add command and a remove command as needed, closes the dialog and calls
 * App.Serv.UpdateParent.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using static ObtaLio.GridData;

namespace DxWebAdmin.Shared
{
    public class DlgAGSManageDB: ComponentBase
    {
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string AGSName { get; set; }
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string VhostName { get; set; }

        [Inject] IJSRuntime JSRuntime { get; set; }

        /// <summary>
        /// Main grid model, rebuilt by FillGrid. SubContents and SelectedRow are passed to the grid
        /// unchanged.
        /// </summary>
        GridData Contents = new GridData();

        GridData SubContents = new GridData();

        /// <summary>
        /// State of the header checkbox. Only ClickAll changes it, so clicks on single rows leave
        /// it as it was.
        /// </summary>
        public bool clickall = false;
        /// <summary>
        /// Set while AcceptChanges runs. It disables the OK button so that the changes are not sent
        /// twice.
        /// </summary>
        public bool activeLive = false;
        public IList<AvailDB> AvailableDBs = new List<AvailDB>();
        /// <summary>
        /// One database row. The selected field follows the checkbox, and initSel records
        /// membership at load time; AcceptChanges acts on the difference between them.
        /// </summary>
        public class AvailDB
        {
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public bool selected = false;
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public bool initSel = false;
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public String Name = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public String ID = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public String State = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public String Group = "";

        }
        public AvailDB selectedDB = new AvailDB();
        ObtaLio.GridRow SelectedRow = null;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", "AGS Database Management");
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.OpenComponent<DxDataGrid>(4);
                body.AddAttribute(5, "Contents", Contents);
                body.AddAttribute(6, "SubContents", SubContents);
                body.AddAttribute(7, "SelectedRow", SelectedRow);
                body.CloseComponent();
            }));
            builder.AddAttribute(8, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(9, "button");
                footer.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(AcceptChanges)));
                footer.AddAttribute(11, "Loading", activeLive);
                footer.AddAttribute(12, "disabled", activeLive);
                footer.AddContent(13, "OK");
                footer.CloseElement();
                footer.OpenElement(15, "button");
                footer.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(HideModal)));
                footer.AddContent(17, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Not awaited, so the grid renders empty until the reply has been parsed.
            GetAgsDatabases();        
        }
        internal async void GetAgsDatabases()
        {
            try
            {
                var cmd = new ObtaLio.DxComMessage();
                cmd.Action = "get-ags-databases";
                cmd.Params.Add("dummyvhost");
                cmd.Params.Add(AGSName);
                var resp = await App.Serv.ExecuteCommandAsync(cmd);
                // On a non-zero status nothing is loaded and the grid stays empty. Exceptions,
                // including XML parse errors, are logged.
                if (resp.Status == 0)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(resp.Params[0]);
                    XmlNodeList Nodes = xmlDoc.DocumentElement.GetElementsByTagName("detail");
                    foreach (XmlNode node in Nodes)
                    {
                        AvailDB availableDB = new AvailDB();
                        foreach (XmlNode detail in node.ChildNodes)
                        {
                            switch (detail.Name)
                            {
                                case "name":
                                    availableDB.Name = detail.InnerText;
                                    break;
                                case "database_id":
                                    availableDB.ID = detail.InnerText;
                                    break;
                                case "state_desc":
                                    availableDB.State = detail.InnerText;
                                    break;
                                case "agsname":
                                    availableDB.Group = detail.InnerText;
                                    // Databases already in this AGS start checked. Their initSel
                                    // flag turns a later uncheck into a removal.
                                    if(availableDB.Group.Equals(AGSName))
                                    {
                                        availableDB.initSel = true;
                                        availableDB.selected = true;
                                    }
                                    break;

                            }

                        }
                        // Entries are appended, so AvailableDBs keeps the order of the detail
                        // elements.
                        AvailableDBs.Add(availableDB);
                    }
                    FillGrid();
                }
            }
            catch (Exception e)
            {
                App.WriteError(e, "");
            }
            // Repaints after the await whether or not the load succeeded.
            StateHasChanged();
        }

        // a row a database, its box showing and flipping whether it is to be in the group; the header's box picks all or none
        void FillGrid()
        {
            Contents.Headers.Clear();
            Contents.Rows.Clear();
            // Column 0 is the select-all checkbox bound to clickall. The other four columns follow
            // the field order used for each row below.
            Contents.Headers.Add(new GridHeader { isCheckbox = true, isChecked = clickall, onclick = ClickAll, icon_class = "col-1" });
            foreach (var header in new[] { "Name", "ID", "State", "Group" })
                Contents.Headers.Add(new GridHeader { HeaderText = header, isSortable = true, icon_class = "col-2" });
            foreach (AvailDB availDB in AvailableDBs)
            {
                GridRow row = new GridRow();
                row.CellValue.Add(new Entry { isCheckbox = true, isChecked = availDB.selected ? CheckState.TRUE : CheckState.FALSE, icon_class = "col-1",
                    onclick = () => { availDB.selected = !availDB.selected; FillGrid(); } });
                foreach (var text in new[] { availDB.Name, availDB.ID, availDB.State, availDB.Group })
                    row.CellValue.Add(new Entry { text = text, icon_class = "col-2" });
                Contents.Rows.Add(row);
            }
            StateHasChanged();
        }

        internal void ClickAll()
        {
            // Toggles clickall and sets every entry to the new value, discarding individual
            // choices. With clickall false, one click checks every database.
            if (clickall)
            {
                clickall = false;
                foreach (AvailDB availDB in AvailableDBs)
                {
                    availDB.selected = false;
                }
            }
            else
            {
                clickall = true;
                foreach (AvailDB availDB in AvailableDBs)
                {
                    availDB.selected = true;
                }
            }
            FillGrid();
        }

         /// <summary>
         /// Add/Remove DBs to AGS
         /// </summary>         
        internal async void AcceptChanges()
        {            
            try
            {
                // Disables OK, through the attributes in BuildRenderTree, before the first await.
                activeLive = true;
                List<String> dbs = new List<string>();
                foreach (AvailDB availDB in AvailableDBs)
                {
                    // Newly checked databases are those selected now but not in the group at load
                    // time. For example, if A was in the group and is now unchecked, and B is
                    // newly checked, this pass collects B and the next pass collects A.
                    if (availDB.selected && !availDB.initSel)
                        dbs.Add(availDB.Name);
                }
                ObtaLio.DxComMessage cmd = new ObtaLio.DxComMessage();
                if (dbs.Count > 0)
                {
                    // The names are sent as one comma-separated parameter after the host and AGS
                    // names.
                    String stringDBs = String.Join(',', dbs.ToArray());
                    cmd.Action = "add-ags-databases";
                    cmd.Params.Add(VhostName);
                    cmd.Params.Add(AGSName);
                    cmd.Params.Add(stringDBs);
                    ObtaLio.DxComMessage rsp = await App.Serv.ExecuteCommandAsync(cmd);
                    if (rsp.Status == 0)
                    {
                        App.AddNotification(stringDBs + " added", "AGS Maintenance", NotificationList.Severity.Success);
                    }
                    else
                    {
                        App.AddNotification("Error adding " + stringDBs, "AGS Maintenance", NotificationList.Severity.Warning);
                    }
                }
                
                dbs.Clear();
                foreach (AvailDB availDB in AvailableDBs)
                {
                    if (!availDB.selected && availDB.initSel)
                        dbs.Add(availDB.Name);
                }
                if (dbs.Count > 0)
                {
                    String stringDBs = String.Join(",", dbs);
                    cmd.Action = "remove-ags-databases";
                    // The message object is reused, so its parameters are cleared before the
                    // remove request is built.
                    cmd.Params.Clear();
                    cmd.Params.Add(VhostName);
                    cmd.Params.Add(AGSName);
                    cmd.Params.Add(stringDBs);
                    ObtaLio.DxComMessage rsp = await App.Serv.ExecuteCommandAsync(cmd);
                    if (rsp.Status == 0)
                    {
                        App.AddNotification(stringDBs + " removed", "AGS Maintenance", NotificationList.Severity.Success);
                    }
                    else
                    {
                        App.AddNotification("Error removing " + stringDBs, "AGS Maintenance", NotificationList.Severity.Warning);
                    }
                }

                // The dialog closes only after both requests. If either one throws, the error is
                // logged and the dialog stays open.
                HideModal();
                return;
            }
            catch(Exception e)            
            {
                App.WriteError(e, "");
            }
            finally
            {
                // Runs on every path, including after an exception, so the parent view refreshes.
                App.Serv.UpdateParent();
            }
        }

        internal void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }        
    }
}
