// Stand-in for the blazor-dragdrop package (Plk.Blazor.DragDrop), which no registry here serves:
// the Dropzone that DlgSortList and DlgAddFilter use, a list its items are reordered in by HTML5 drag and drop,
// and the package's demo item type that both dialogs hold.
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Plk.Blazor.DragDrop
{
    public class Dropzone<TItem> : ComponentBase
    {
        [Parameter] public IList<TItem> Items { get; set; }
        [Parameter] public RenderFragment<TItem> ChildContent { get; set; }
        int dragged = -1;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "plk-dd-dropzone");
            for (int i = 0; i < Items.Count; i++)
            {
                int index = i;
                builder.OpenElement(2, "div");
                builder.SetKey(Items[i]);
                builder.AddAttribute(3, "class", "plk-dd-draggable");
                builder.AddAttribute(4, "draggable", "true");
                builder.AddAttribute(5, "ondragstart", EventCallback.Factory.Create(this, () => dragged = index));
                builder.AddAttribute(6, "ondragover", EventCallback.Factory.Create(this, () => { }));
                builder.AddEventPreventDefaultAttribute(7, "ondragover", true);
                builder.AddAttribute(8, "ondrop", EventCallback.Factory.Create(this, () => Drop(index)));
                builder.AddEventPreventDefaultAttribute(9, "ondrop", true);
                builder.AddContent(10, ChildContent(Items[i]));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        void Drop(int target)
        {
            if (dragged < 0 || dragged == target || dragged >= Items.Count)
                return;
            TItem item = Items[dragged];
            Items.RemoveAt(dragged);
            Items.Insert(target, item);
            dragged = -1;
        }
    }
}

namespace Plk.Blazor.DragDrop.Demo.Data
{
    public class TodoItem
    {
        public string Titel { get; set; }
        public bool IsNew { get; set; }
    }
}
