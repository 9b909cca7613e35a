/*
 * Lets the user pick a docker image for one docker entry on a vhost. Whenever parameters are set,
 * it asks the server for that vhost's images with "vhost-get-docker-images", parses the XML reply
 * into DockerImage records, and rebuilds a GridData table. Each cell's click handler stores that
 * row's image in selectedDocker and the row in SelectedRow. DxDataGrid renders the table. Yes
 * calls SaveImage, which sends "vhost-set-docker-image", reports the outcome as a notification and
 * closes the dialog; No only closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DxWebAdmin.Shared
{
    public class DlgDockerImage : ComponentBase
    {
        [Parameter]
        [Obfuscation(Feature = "renaming", Exclude = true)]
        public string VhostName { get; set; }

        [Parameter]
        [Obfuscation(Feature = "renaming", Exclude = true)]
        public string DockerName { get; set; }

        /// <summary>
        /// True while SaveImage waits on the server; rendered into the Yes button's Loading and
        /// disabled attributes.
        /// </summary>
        private  bool CmdActive = false;
        /// <summary>
        /// Keyed by "id name:tag", so a repeated id, name and tag pair keeps only the last element
        /// read. Cleared on every parameter set.
        /// </summary>
        private Dictionary<string, DockerImage> DockerImages = new Dictionary<string, DockerImage>();

        /// <summary>
        /// Null until a grid cell is clicked; SaveImage refuses to continue while it is null or has
        /// no name.
        /// </summary>
        private DockerImage selectedDocker;

        private GridData Contents = new GridData();

        private GridData SubContents = new GridData();

        private GridRow SelectedRow;

        /// <summary>
        /// Runs on the first render and each time the parent supplies parameters, so the image list
        /// is fetched again each time. Until the reply arrives, the grid shows the previous
        /// Contents, which is empty at first.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            try
            {
                DockerImages.Clear();
                ObtaLio.DxComMessage msg = new ObtaLio.DxComMessage();
                msg.Action = "vhost-get-docker-images";
                msg.Params.Add(VhostName);
                ObtaLio.DxComMessage msgRet = await App.Serv.ExecuteCommandAsync(msg);
                if (msgRet.Status == 0)
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.LoadXml(msgRet.Params[0]);

                    foreach (System.Xml.XmlElement el in doc.DocumentElement.GetElementsByTagName("docker"))
                    {
                        DockerImage image = new DockerImage();
                        // Keeps the 12 characters that follow the first 7 of the id attribute. An
                        // id shorter than 19 characters throws, and the catch below logs it and
                        // stops the loop.
                        image.ID = el.GetAttribute("id").Substring(7, 12);
                        image.Name = el.GetAttribute("name");
                        image.Tag = el.GetAttribute("tag");
                        image.Created = el.GetAttribute("created");
                        DockerImages[image.ID + " " + image.Name + ":" + image.Tag] = image;
                    }
                    // the images to choose from; a click on one selects it
                    Contents = new GridData() { Header_Row_Class = "row" };
                    // Header order matches the per-row cell order of name, tag, id and created.
                    foreach (var h in new[] { "Image", "Tag", "ID", "Created" })
                        Contents.Headers.Add(new GridHeader() { HeaderText = h, icon_class = "col borderfull" });
                    foreach (var image in DockerImages.Values)
                    {
                        var row = new GridRow() { icon_class = "row" };
                        foreach (var text in new[] { image.Name, image.Tag, image.ID, image.Created })
                            row.CellValue.Add(new Entry() { text = text, icon_class = "col borderfull", onclick = () => { selectedDocker = image; SelectedRow = row; StateHasChanged(); } });
                        Contents.Rows.Add(row);
                    }
                }
                else
                {
                    // On a non-zero status the server's first parameter is shown in the warning,
                    // and Contents keeps its previous value.
                    App.AddNotification("Error getting results from \nVhost-get-docker-images\n" + msgRet.Params[0], "Docker Maintenance", NotificationList.Severity.Warning);
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "");
            }
        }

        /// <summary>
        /// Passes Contents, SubContents and SelectedRow to DxDataGrid, so a cell click that changes
        /// SelectedRow reaches the grid on the next render. The footer holds the warning text and
        /// the Yes and No buttons.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
        __builder.OpenComponent<Dialog>(0);
        __builder.AddAttribute(1, "Show", (object) RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddAttribute(2, "Title", (object) "Docker Maintenance");
        __builder.AddAttribute(3, "Size", (object) "sm");
        __builder.AddAttribute(4, "Body", (RenderFragment) ((RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<DxDataGrid>(5);
            __builder2.AddAttribute(6, "Contents", (object) RuntimeHelpers.TypeCheck<GridData>(this.Contents));
            __builder2.AddAttribute(7, "SubContents", (object) RuntimeHelpers.TypeCheck<GridData>(this.SubContents));
            __builder2.AddAttribute(8, "SelectedRow", (object) RuntimeHelpers.TypeCheck<GridRow>(this.SelectedRow));
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(9, "Footer", (RenderFragment) ((RenderTreeBuilder __builder2) =>
        {
            __builder2.AddMarkupContent(10, "<label> Changing docker image will cause all applications and services to stop and restart. Do you want to continue?</label>\r\n            ");
            __builder2.OpenElement(11, "button");
            __builder2.AddAttribute<MouseEventArgs>(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object) this, ((Action) (() =>
            {
                SaveImage();
            }))));
            __builder2.AddAttribute(13, "Loading", this.CmdActive);
            __builder2.AddAttribute(14, "disabled", this.CmdActive);
            __builder2.AddContent(15, "Yes");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(16, "\r\n            ");
            __builder2.OpenElement(17, "button");
            __builder2.AddAttribute<MouseEventArgs>(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object) this, ((Action) (() => HideModal()))));
            __builder2.AddContent(19, "No");
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        }

        private void HideModal()
        {
          App.RemoveComponent(this.GetType());
        }

        /// <summary>
        /// Sends the vhost, the docker entry name and "name@id", for example "web@0123456789ab";
        /// the tag is not sent. Success notifies and calls App.Serv.UpdateParent, and failure shows
        /// the server's first parameter. Both paths reset CmdActive and close the dialog.
        /// </summary>
        public async void SaveImage()
        {
            if (selectedDocker == null || string.IsNullOrEmpty(selectedDocker.Name))
            {
                App.ShowAlert("select an Image to continue.");
                return;
            }

            // Set before the await, so the re-render that follows the click shows Yes as loading
            // and disabled.
            CmdActive = true;
            ObtaLio.DxComMessage msg = new ObtaLio.DxComMessage();
            msg.Action = "vhost-set-docker-image";
            msg.Params.Add(VhostName);
            msg.Params.Add(DockerName);
            msg.Params.Add(selectedDocker.Name + "@" + selectedDocker.ID);
            ObtaLio.DxComMessage msgRet = await App.Serv.ExecuteCommandAsync(msg);
            if (msgRet.Status == 0)
            {
                App.AddNotification("Docker image updated successfully", "Docker Maintenance", NotificationList.Severity.Success);
                App.Serv.UpdateParent();
            }
            else
            {
                App.AddNotification("Error updating docker image \n" + selectedDocker.Name + "\n" + msgRet.Params[0], "Docker Maintenance", NotificationList.Severity.Warning);
            }
            CmdActive = false;
            HideModal();
        }

        /// <summary>
        /// Per-image values read from the server's XML; each defaults to an empty string.
        /// </summary>
        private class DockerImage
        {
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string ID = "";

            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Name = "";

            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Tag = "";

            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Created = "";
        }
    }
}
