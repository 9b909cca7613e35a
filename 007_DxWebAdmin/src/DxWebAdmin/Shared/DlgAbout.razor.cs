/*
 * Shows an about box through Dialog, with Show fixed to true so it opens as soon as this component
 * renders. OnParametersSet composes the title and a status message from the frontend assembly
 * version and the server connection state. When the modal is shown, focus moves to the Close
 * button; when it is hidden, the component removes itself through App.RemoveComponent, so
 * reopening means rendering it anew.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DxWebAdmin.Shared
{
    public class DlgAbout : ComponentBase
    {
        /// <summary>
        /// Set by the element reference capture in the footer, so it is only usable after
        /// rendering, once the modal is shown.
        /// </summary>
        ElementReference default_button;
        /// <summary>
        /// A MarkupString is written as raw HTML, which makes the &lt;br/&gt; tags in the composed
        /// message render as line breaks.
        /// </summary>
        MarkupString msgRef;
        /// <summary>
        /// Default text, replaced in OnParametersSet whenever Product is non-empty.
        /// </summary>
        string title = "About";
        [Parameter, System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        public string Product { get; set; } = "DxEnterprise";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            // Show is always true. Closing comes from the dismiss buttons, and the resulting
            // OnHidden removes the component.
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "OnShown", new Action(DialogShown));
            builder.AddAttribute(4, "OnHidden", new Action(RemoveSelf));
            builder.AddAttribute(5, "Body", new RenderFragment(body =>
            {
                body.OpenElement(6, "div");
                body.AddAttribute(7, "class", "row");
                body.AddMarkupContent(8, "<div class=\"col-4 d-none d-md-inline\"><a href=\"https://obtalio.example\" target=\"_blank\"><img src=\"/images/enterprise_logo_vertical_131x259.png\"></a></div>\r\n                    ");
                body.OpenElement(9, "div");
                body.AddAttribute(10, "class", "col-7");
                body.AddMarkupContent(11, "<label>ObtaLio Company</label>\r\n                        ");
                body.AddMarkupContent(12, "<p>\r\n                            Support: +1 (800) 555-0100 ext 2<br>\r\n                            Fax: +1 555-555-0101<br>\r\n                            Email: <a href=\"mailto:support@obtalio.example\">support@obtalio.example</a><br>\r\n                            Web: <a href=\"https://support.obtalio.example\" target=\"_blank\">support.obtalio.example</a></p>\r\n                        ");
                body.OpenElement(13, "p");
                // Holds the message composed in OnParametersSet; it is empty until that method has
                // run.
                body.AddContent(14, msgRef);
                body.CloseElement();
                body.AddMarkupContent(15, "\r\n                        ");
                body.AddMarkupContent(16, "<p> &copy; 2010-2022</p>");
                body.CloseElement();
                body.CloseElement();
            }));
            builder.AddAttribute(17, "Footer", new RenderFragment(footer =>
            {
                footer.OpenElement(18, "button");
                footer.AddAttribute(19, "class", "btn btn-secondary");
                footer.AddAttribute(20, "type", "button");
                footer.AddAttribute(21, "aria-label", "close");
                footer.AddAttribute(22, "data-dismiss", "modal");
                footer.AddAttribute(23, "data-bs-dismiss", "modal");
                // Captures the Close button so DialogShown can focus it.
                footer.AddElementReferenceCapture(24, value => default_button = value);
                footer.AddContent(25, "Close");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Perform OnParametersSet work.
        /// 
        /// Compose a message to display with this dialog.
        /// </summary>
        protected override void OnParametersSet()
        {
            // Only the Connected state yields the server's version and name. Any other state gives
            // "Service: Unavailable".
            string msg = $"Frontend Version: {typeof(App).Assembly.GetName().Version.ToString()}<br/>";
            if (App.ServerConn.ConnState == ObtaLio.DxAdminConnection.ConnectionState.Connected)
                msg += $"Service: Healthy<br/>Version: {App.ServerConn.Version}<br/>Server: {App.ServerConn.Server}";
            else
                msg += $"Service: Unavailable<br/>";

            msgRef = new MarkupString(msg);

            // With an empty Product, the title stays plain "About".
            if (!string.IsNullOrEmpty(Product))
                title = $"About {Product}";
        }

        /// <summary>
        /// Called when the dialog has been shown.
        /// 
        /// Give focus to the Close button.
        /// </summary>
        void DialogShown()
        {
            try { default_button.FocusAsync(); } catch { } // it's possible that it's too soon
        }

        /// <summary>
        /// Remove this component from the active components.
        /// </summary>
        void RemoveSelf()
        {
            // Passes this component's runtime type, so removal is keyed by type rather than by
            // instance.
            App.RemoveComponent(GetType());
        }
    }
}
