/*
 * Shows a dialog titled "Permission Maintenance" with an empty body and a single footer button
 * that closes it through App.RemoveComponent.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Reflection;

namespace DxWebAdmin.Shared
{
    public class DlgPermissions : ComponentBase
    {
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string Permission { get; set; } = "";

        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string UserName { get; set; } = "";
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string StringPath { get; set; } = "/";

        internal string title = "Permission Maintenance";

        /// <summary>
        /// Sequence numbers are fixed per call site so the renderer can diff the dialog, body and
        /// footer consistently on each render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            // The body fragment renders nothing, so only the title and footer appear.
            builder.AddAttribute(3, "Body", (RenderFragment)(body => { }));
            builder.AddAttribute(4, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(5, "button");
                // The footer button's click handler is closeDlg, so pressing it removes the
                // dialog.
                footer.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, closeDlg));
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized(); 
        }

        

        /// <summary>
        /// Passes GetType() rather than the instance, so removal is keyed on the dialog's type.
        /// </summary>
        internal void closeDlg()
        {
            App.RemoveComponent((GetType()));
        }
    }
}
