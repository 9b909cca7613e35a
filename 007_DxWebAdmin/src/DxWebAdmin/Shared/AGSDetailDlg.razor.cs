/*
 * Shows a modal dialog with the settings and databases of the AGS entry named by AGSName. On
 * initialization it reads the port, description, host name and tunnel flag from App.Serv's cached
 * maps, then sends a "get-ags-detail" command to the server, which answers with an XML document.
 * GetAgsDetails turns each "instancedetail" element into a row of the AGSDetails grid and each
 * "databasedetail" element into a row of AGSDatabases, and returns the summary text. OnInitialized
 * does not await the request, so the first render shows "processing..." and StateHasChanged
 * repaints the dialog when the reply arrives.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Reflection;
using System.Xml;
using System.Linq;
using static ObtaLio.GridData;


namespace DxWebAdmin.Shared
{
    public class DlgAGSDetails : ComponentBase
    {
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter]
        public string AGSName { get; set; } = "";

        /// <summary>
        /// Text shown above the grids. It is replaced by the summary from GetAgsDetails, or by an
        /// error text, once the server replies.
        /// </summary>
        String details = "processing...";

        String title = "AGS Details";
        internal ObtaLio.DxEntity _ags = new ObtaLio.DxEntity();
        internal string _ags_listener = "";
        internal string desc = "";
        internal string lPort = "";
        internal string vHost = "";
        internal bool bTunnel = false;
        internal bool bVHostType = false;
        /// <summary>
        /// Grid models passed to DxDataGrid. GetAgsDetail clears and refills both grids, so the
        /// same objects are reused for every load.
        /// </summary>
        public ObtaLio.GridData AGSDatabases = new ObtaLio.GridData();
        public ObtaLio.GridData AGSDetails = new ObtaLio.GridData();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so that the render diff can match each frame to
            // the same place in the tree between renders.
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            // Dismissing the dialog and pressing the Close button both call closeDlg, so the
            // component is removed whichever way the user leaves.
            builder.AddAttribute(3, "OnHidden", new Action(closeDlg));
            builder.AddAttribute(4, "Dismissible", true);
            builder.AddAttribute(5, "Size", "xl");
            builder.AddAttribute(6, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(7, "div");
                body.AddAttribute(8, "class", "Configure-container-full");
                body.AddContent(9, details);
                body.CloseElement();
                body.OpenComponent<DxDataGrid>(11);
                body.AddAttribute(12, "Contents", AGSDetails);
                body.CloseComponent();
                // The databases grid and its spacing line appear only once at least one
                // databasedetail field has produced a header. Until the reply arrives, both grids
                // are empty.
                if (AGSDatabases.Headers.Count > 0)
                {
                    body.AddMarkupContent(13, "<br>");
                    body.OpenComponent<DxDataGrid>(14);
                    body.AddAttribute(15, "Contents", AGSDatabases);
                    body.CloseComponent();
                }
            }));
            builder.AddAttribute(16, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(17, "button");
                footer.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(closeDlg)));
                footer.AddContent(19, "Close");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The titles are built from AGSName, which the parent sets as a parameter before
            // OnInitialized runs.
            title = AGSName + " Details";
            AGSDetails.Title = AGSName + " Configuration";
            AGSDatabases.Title = AGSName + " Databases";
            // The chained assignment gives both grid titles the same cell class.
            AGSDatabases.Title_Cell_Class = AGSDetails.Title_Cell_Class = "col-12 text-center borderfull";
            // GetAgsDetail is async void and is not awaited, so OnInitialized returns at its first
            // await and the dialog renders with the placeholder text first.
            GetAgsDetail();
        }
        internal void closeDlg()
        {
            // Closes the dialog by passing this dialog's type to App.RemoveComponent.
            App.RemoveComponent(this.GetType());
        }

        public async void GetAgsDetail()
        {
            try
            {
                // Both grids are emptied first so that their header lists are rebuilt from this
                // reply alone; GetAgsDetails only adds headers whose names are not already
                // present.
                AGSDetails.Headers.Clear();
                AGSDetails.Rows.Clear();
                AGSDetails.Header_Style = AGSDetails.Row_Style = "";
                AGSDatabases.Headers.Clear();
                AGSDatabases.Rows.Clear();
                AGSDatabases.Header_Style = AGSDatabases.Row_Style = "";
                // When AGSName is not in the cache, vHost keeps its last value (empty on the first
                // load), and the command is still sent with it.
                if (App.Serv.cAGS.ContainsKey(AGSName))
                {
                    _ags = App.Serv.cAGS[AGSName];
                    vHost = _ags.VHostName;
                    lPort = _ags.Port;
                    desc = _ags.Description;
                    if( App.Serv.vHosts.ContainsKey(vHost))
                    {
                        // The tunnel flag is read from the virtual host's own AGS map, keyed again
                        // by AGSName.
                        bTunnel = App.Serv.vHosts[vHost].AGS[AGSName].Tunnel;
                    }
                } 
                var cmd = new ObtaLio.DxComMessage();
                cmd.Action = "get-ags-detail";
                cmd.Params.Add(vHost);
                cmd.Params.Add(AGSName);
                var resp = await App.Serv.ExecuteCommandAsync(cmd);
                // A reply counts only when it exists, has status 0 and carries at least one
                // parameter. Its first parameter is the XML document.
                if (resp != null && (resp.Status == 0) && (resp.Params.Count > 0))
                {
                    details = GetAgsDetails(resp.Params[0]);
                    return;
                }
                else
                {
                    details = "Error";
                    return;
                }
            }
            catch
            {
                // Any exception, from the cache lookups or from the call, ends here with a fixed
                // message. The finally block still repaints.
                details = "Error getting details";
                return;
            }
            finally
            {
                // Runs on every path, so the dialog redraws after the awaited call completes.
                StateHasChanged();
            }
        }
        /// <summary>
        /// Fills both grids from the XML reply and returns the summary text. If parsing throws, the
        /// error is logged and an empty string is returned, so details becomes empty.
        /// </summary>
        string GetAgsDetails(string entity)
        {
            string results = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(entity);
                // The headers are the union of child element names over all instancedetail
                // elements, in first-seen order. For example, nodes with children a,b and b,c give
                // the headers a, b, c.
                XmlNodeList aNodes = xmlDoc.DocumentElement.GetElementsByTagName("instancedetail");
                foreach(XmlNode node in aNodes)
                {                                        
                    if(node.HasChildNodes)
                    {
                        foreach(XmlNode xnode in node.ChildNodes)
                        {
                            Console.WriteLine(xnode.InnerText);
                            Console.WriteLine(xnode.Name);
                            if(AGSDetails.Headers.FindAll(h => h.HeaderText == xnode.Name).Count == 0)
                            {
                                AGSDetails.Headers.Add(new ObtaLio.GridHeader
                                {
                                    HeaderText = xnode.Name,
                                    icon_class = "col-2 borderfull",
                                    isSortable = true
                                });
                            }
                        }
                    }
                }
                //get column number
                if (6 < AGSDetails.Headers.Count() && AGSDetails.Headers.Count() < 13)
                {
                    //make sure it's not to small
                    double d = (12 / (double)AGSDetails.Headers.Count() / 12) * 100;
                    // For 7 to 12 headers, each column gets 100/n percent: with 8 headers, d =
                    // (12/8/12)*100 = 12.5. Outside that range the style stays empty, as reset in
                    // GetAgsDetail.
                    AGSDetails.Header_Style = AGSDetails.Row_Style = "width:" + ((double)d).ToString() + "%";
                }

                // Cells are added in each node's own child order, not looked up by header name. A
                // column therefore lines up only when every node lists its fields in the same
                // order.
                foreach (XmlNode node in aNodes)
                {
                    ObtaLio.GridRow r = new ObtaLio.GridRow();
                    foreach (XmlNode xnode in node.ChildNodes)
                    {
                        ObtaLio.Entry e = new ObtaLio.Entry();
                        e.text = xnode.InnerText;
                        e.icon_class = "col-2 borderfull";
                        if(r.CellValue.Count == 0)
                        {
                            e.icon_class = "col-2 borderfull";
                        }
                        r.CellValue.Add(e);
                    }
                    // A row that is shorter than the header list gets one empty cell appended.
                    if(r.CellValue.Count < AGSDetails.Headers.Count)
                    {
                        ObtaLio.Entry x = new ObtaLio.Entry();
                        x.text = "";
                        x.icon_class = "col-2 borderfull";
                        r.CellValue.Add(x);
                    }
                    AGSDetails.Rows.Add(r);
                }
                // The database section repeats the same two passes for databasedetail elements,
                // without setting a cell class on the filled cells.
                aNodes = xmlDoc.DocumentElement.GetElementsByTagName("databasedetail");
                foreach (XmlNode node in aNodes)
                {
                    if (node.HasChildNodes)
                    {
                        foreach (XmlNode xnode in node.ChildNodes)
                        {
                            if (AGSDatabases.Headers.FindAll(h => h.HeaderText == xnode.Name).Count == 0)
                            {
                                AGSDatabases.Headers.Add(new ObtaLio.GridHeader
                                {
                                    HeaderText = xnode.Name,
                                    icon_class = "col-2 borderfull",
                                    isSortable = true
                                });
                            }
                        }
                    }
                }

                foreach (XmlNode node in aNodes)
                {
                    ObtaLio.GridRow r = new ObtaLio.GridRow();
                    foreach (XmlNode xnode in node.ChildNodes)
                    {                       
                        ObtaLio.Entry e = new ObtaLio.Entry();
                        e.text = xnode.InnerText;                        
                        r.CellValue.Add(e);
                    }
                    if(r.CellValue.Count < AGSDatabases.Headers.Count)
                    {
                        ObtaLio.Entry x = new ObtaLio.Entry();
                        x.text = "";
                        x.icon_class = "col-2 borderfull";
                        r.CellValue.Add(x);
                    }
                    AGSDatabases.Rows.Add(r);
                }
                if (6 < AGSDatabases.Headers.Count() && AGSDatabases.Headers.Count() < 13)
                {
                    //make sure it's not to small
                    double d = (12 / (double)AGSDatabases.Headers.Count() / 12) * 100;
                    AGSDatabases.Header_Style = AGSDatabases.Row_Style = "width:" + ((double)d).ToString() + "%";
                }
                // With no database fields the title is blanked as well, and BuildRenderTree then
                // skips this grid entirely.
                if (AGSDatabases.Headers.Count == 0)
                {
                    AGSDatabases.Title = "";
                }
                aNodes = xmlDoc.DocumentElement.GetElementsByTagName("ags");

                // The summary uses the values cached by GetAgsDetail rather than the XML, one
                // field per line. The last line is labelled with App.verbVHost.
                results = "Description: " + desc  +"\n";
                results = results + "Listener Port: "+ lPort + "\n";
                results = results + "Uses Tunnels: " + bTunnel.ToString() + "\n";
                results = results + App.verbVHost + ": "+ vHost + "\n";
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. The grids keep whatever rows were added before
                // the failure.
                App.WriteError(ex, "");
            }
            return results;
        }
    }
}
