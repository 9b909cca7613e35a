/*
 * Shows a one-field text dialog and reports the entered text to the caller through the OnResult
 * delegate. OK runs cmdOK, which awaits OnResult while the button shows a spinner. It then sets
 * closing so that the Dialog renders hidden, and the Dialog's OnHidden callback removes the
 * component through RemoveSelf. Close removes the component directly, without calling OnResult.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DxWebAdmin.Shared;
using Microsoft.JSInterop;
using System.Security.Claims;

namespace DxWebAdmin.Shared
{
    public class DlgTextString : ComponentBase
    {
        [Parameter]
        public string TextString { get; set; } = "";
        [Parameter]
        public string dlgTitle { get; set; } = "";
        [Parameter]
        public Func<string, Task> OnResult { get; set; }

        /// <summary>
        /// Once true, the next render passes Show=false. That starts the hide, which ends in
        /// RemoveSelf.
        /// </summary>
        private bool closing = false;
        /// <summary>
        /// True while OnResult runs. It disables OK and adds the spinner.
        /// </summary>
        private bool bActive = false;
        ElementReference default_button;

        MarkupString msgRef;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", !closing);
            builder.AddAttribute(2, "Title", dlgTitle);
            builder.AddAttribute(3, "OnShown", new Action(DialogShown));
            builder.AddAttribute(4, "OnHidden", new Action(RemoveSelf));
            builder.AddAttribute(5, "Body", (RenderFragment)(body =>
            {
                body.OpenElement(6, "input");
                body.AddAttribute(7, "type", "text");
                body.AddAttribute(8, "value", BindConverter.FormatValue(TextString));
                body.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => TextString = value, TextString));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
            }));
            builder.AddAttribute(10, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(11, "button");
                footer.AddAttribute(12, "type", "button");
                footer.AddAttribute(13, "class", "btn btn-primary");
                footer.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => cmdOK(TextString)));
                footer.AddAttribute(15, "disabled", bActive);
                // Captures the OK button so that DialogShown can focus it.
                footer.AddElementReferenceCapture(16, value => default_button = value);
                if (bActive)
                {
                    footer.AddMarkupContent(17, "<span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>");
                }
                footer.AddMarkupContent(18, " OK ");
                footer.CloseElement();
                footer.OpenElement(20, "button");
                footer.AddAttribute(21, "class", "btn btn-secondary");
                footer.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveSelf));
                footer.AddContent(23, "Close");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Moves focus to the captured OK button when the dialog appears. Any exception thrown by
        /// the call is swallowed, so it cannot stop the dialog from showing.
        /// </summary>
        void DialogShown()
        {
            try
            {
                default_button.FocusAsync();
            }
            catch  { }
        }


        void RemoveSelf()
        {
            App.RemoveComponent(this.GetType());
        }

        /// <summary>
        /// A null OnResult skips straight to closing.
        /// </summary>
        async void cmdOK(string textchange)
        {
            if (OnResult != null)
            {
                bActive = true;
                try
                {
                    var task = OnResult(textchange);
                    // Renders the disabled, spinning button only while the task is still running.
                    // A task that finished synchronously needs no extra render.
                    if (!task.IsCompleted)
                    {
                        StateHasChanged();
                        await task;
                    }
                }
                catch (Exception e)
                {
                    // Errors from OnResult are written to the console, and the dialog still
                    // closes.
                    Console.WriteLine("Caught exception: {0}", e);
                }
                bActive = false;
            }

            closing = true;
            // Re-renders with Show=false. Removal happens later in RemoveSelf, once the Dialog
            // raises OnHidden.
            StateHasChanged();
        }
    }
}
