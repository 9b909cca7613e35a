/*
 * Asks for a filename and, on OK, awaits the GetData delegate for the content. It then calls the
 * browser function "saveAsFile" through JS interop with the filename and content. The dialog
 * closes after a successful save. On failure the error is logged and the dialog stays open with OK
 * enabled again.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace DxWebAdmin.Shared
{
   public class DlgExportFile : ComponentBase
    {
        internal static int maxHeight;

        internal static bool isCentered = true;

        /// <summary>
        /// True while RunExportFile is working; rendered into the OK button's Loading and Disabled
        /// attributes.
        /// </summary>
        internal bool CmdAction = false;

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        /// <summary>
        /// Default name. The text box below overwrites it through its onchange binder when the edit
        /// is committed.
        /// </summary>
        [Parameter]
        public string ExportFileName { get; set; } = "ExportFile.obtalio";

        private string title = "Save File as";

        /// <summary>
        /// Supplies the file content. If no delegate is given, the call throws and the catch in
        /// RunExportFile logs it.
        /// </summary>
        [Parameter]
        public Func<Task<string>> GetData { get; set; }

        internal void HideModalModalExportFile()
        {
            App.RemoveComponent(this.GetType());
        }

        /// <summary>
        /// Order matters: the content is produced first, then "saveAsFile" runs, and only then does
        /// the dialog close, so a failure in either step keeps it open. The string the JS call
        /// returns is not used. The catch resets CmdAction and re-renders so OK can be pressed
        /// again.
        /// </summary>
        internal async void RunExportFile()
        {
            // Set before the first await, so the re-render after the click shows OK disabled
            // during the export.
            CmdAction = true;
            try
            {
                string str = await this.GetData();
                await this.JSRuntime.InvokeAsync<string>("saveAsFile", (object) this.ExportFileName, (object) str);
                this.HideModalModalExportFile();
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
                CmdAction = false;
                this.StateHasChanged();
            }
            finally
            {
                CmdAction = false;
            }
        }

        /// <summary>
        /// The dialog title comes from the title field, and OK and Cancel map to RunExportFile and
        /// HideModalModalExportFile.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
        __builder.OpenComponent<Dialog>(0);
        __builder.AddAttribute(1, "Show", (object) RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddAttribute(2, "Title", (object) RuntimeHelpers.TypeCheck<string>(this.title));
        __builder.AddAttribute(3, "Body", (RenderFragment) ((RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(4, "div");
            __builder2.AddAttribute(5, "class", "row");
            __builder2.AddMarkupContent(6, "<div class=\"col-3\">Export Filename:</div>\r\n                ");
            __builder2.OpenElement(7, "div");
            __builder2.AddAttribute(8, "class", "col-9");
            __builder2.OpenElement(9, "input");
            __builder2.AddAttribute(10, "type", "text");
            __builder2.AddAttribute(11, "role", "textbox");
            __builder2.AddAttribute(12, "value", BindConverter.FormatValue<string>(ExportFileName, null));
            // Writes the typed filename back into ExportFileName, which RunExportFile passes to
            // "saveAsFile".
            __builder2.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, (__value) => ExportFileName = __value, ExportFileName, (CultureInfo) null));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(14, "Footer", (RenderFragment) ((RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(15, "button");
            __builder2.AddAttribute<MouseEventArgs>(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object) this, ((Action) (() =>
            {
                RunExportFile();
            }))));
            __builder2.AddAttribute(17, "Loading", CmdAction);
            __builder2.AddAttribute(18, "Disabled", CmdAction);
            __builder2.AddContent(19, "OK");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(20, "\r\n            ");
            __builder2.OpenElement(21, "button");
            __builder2.AddAttribute<MouseEventArgs>(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>((object) this, ((Action) (() => HideModalModalExportFile()))));
            __builder2.AddContent(23, "Cancel");
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        }
    }
}
