/*
 * Shows a drag-and-drop dialog for reordering one node's interface list and turns the result into
 * a "set-cluster-members" command. OrderedList is handed to a Dropzone that renders each item's
 * Titel. On OK, AcceptChanges joins the titles in their current order and writes an XML list of
 * every node in App.Serv.cNodes, with this node's addresses replaced. It then passes the command
 * and a warning to App.SimpYesNo. The dialog closes right after, whether or not that call throws.
 */
using DxWebAdmin.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Plk.Blazor.DragDrop;
using Plk.Blazor.DragDrop.Demo.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml;


namespace DxWebAdmin.Shared
{
    public class DlgSortList : ComponentBase
    {
        string title = "";
        [Parameter]
        public string Node { get; set; } = "";
        [Parameter]
        public List<Plk.Blazor.DragDrop.Demo.Data.TodoItem> OrderedList { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.AddMarkupContent(4, "<div class=\"title\">Drag items to order them</div><hr>");
                body.AddMarkupContent(5, "<div class=\"bg-light\">Selected Interface:</div>");
                body.OpenComponent<Dropzone<TodoItem>>(6);
                body.AddAttribute(7, "Items", (IList<TodoItem>)OrderedList);
                body.AddAttribute(8, "ChildContent", (RenderFragment<TodoItem>)(item => content =>
                {
                    content.OpenElement(9, "div");
                    content.AddAttribute(10, "class", "dropzoneDiv");
                    content.AddContent(11, item.Titel);
                    content.CloseElement();
                }));
                body.CloseComponent();
            }));
            builder.AddAttribute(12, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(13, "button");
                footer.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptChanges));
                footer.AddContent(15, "OK");
                footer.CloseElement();
                footer.OpenElement(17, "button");
                footer.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(19, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }



        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The title combines App.verbNode with the node name passed in Node.
            title = "Interface Order for " + App.verbNode + " " + Node;
        }

        void AcceptChanges()
        {
            string iplist = "";
            int i = 0;
            // Joins titles with commas, with no separator before the first: items "A" then "B"
            // give "A,B". An empty list gives "".
            foreach (var entry in OrderedList)
            {
                if (i == 0)
                    iplist = entry.Titel;
                else
                    iplist = iplist + "," + entry.Titel;
                i++;
            }
            string cmsg = "You are about to update the " + App.verbCluster +" membership. Committing invalid configuration can render your " + App.verbCluster + " inoperable. Do you want to continue?";


            var cmd = new DxComMessage();
            string retvalue;
            // Produces a <nodes> element with one <node name ip> per cluster node. The XmlWriter
            // is disposed before sw.ToString() is called, and disposal flushes its output into the
            // StringWriter.
            using (StringWriter sw = new StringWriter())
            {
                using (XmlWriter xw = XmlWriter.Create(sw))
                {
                    xw.WriteStartElement("nodes");
                    foreach (var entry in App.Serv.cNodes.Values)
                    {
                        // Case-sensitive name match. If no node matches Node, the reordered list
                        // appears nowhere in the XML and every node keeps its current IPadders.
                        if (entry.Name.Equals(Node))
                        {
                            xw.WriteStartElement("node");
                            xw.WriteAttributeString("name", entry.Name);
                            xw.WriteAttributeString("ip", iplist);
                            xw.WriteEndElement();
                        } else
                        {
                            xw.WriteStartElement("node");
                            xw.WriteAttributeString("name", entry.Name);
                            xw.WriteAttributeString("ip", entry.IPadders);
                            xw.WriteEndElement();

                        }
                    }
                    xw.WriteEndElement();
                }
                retvalue = sw.ToString();
            }
            try
            {
                cmd.Action = "set-cluster-members";
                cmd.Params.Add(retvalue);
                // The command goes to App.SimpYesNo together with the warning text instead of
                // being executed here. An exception from that call is logged through
                // App.WriteError.
                App.SimpYesNo(cmsg, "Update " + App.verbCluster + " " + App.verbNode, cmd, false, null);
            } catch (Exception e)
            {
                App.WriteError(e, "");

            }
            
            // Closes the dialog in every case.
            HideModal();



        }
    }
}
