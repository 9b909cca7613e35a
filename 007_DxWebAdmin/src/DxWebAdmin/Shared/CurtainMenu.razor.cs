/*
 * Builds a vertical menu from a sequence of Entry records, writing the render tree by hand in one
 * of two layouts: Bootstrap nav pills or a list group. In both layouts an entry with empty text
 * acts as a separator, an entry with an href becomes a NavLink, and any other entry becomes a
 * plain row. Clicks go through EntryClicked, which runs the entry's own callback and then the
 * component-wide OnSelected. The Style and Light parameters choose the layout and the colour
 * classes. Assigning Contents asks for a repaint.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace DxWebAdmin.Shared
{
    using System.Reflection;

    public class CurtainMenu : ComponentBase
    {
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public DisplayStyle Style { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public bool Light { get; set; }
        /// <summary>
        /// Picks which branch of BuildRenderTree runs; the switch has no default, so a value
        /// outside these two renders nothing.
        /// </summary>
        public enum DisplayStyle
        {
            NavPills,
            ListGroup
        }

        /// <summary>
        /// Mutable menu item. A null or empty text marks a separator in both layouts. A non-empty
        /// href makes the item a navigation link. onclick is optional and is run by EntryClicked.
        /// </summary>
        public class Entry
        {
            public bool hidden;
            public string? icon_class;
            public string? text;
            public string? href;
            public Action? onclick;
        }

        /// <summary>
        /// Enumerated on every render, by foreach in NavPills and by ToArray in ListGroup, so it
        /// must be non-null whenever the component renders.
        /// </summary>
        IEnumerable<Entry> _contents;
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public IEnumerable<Entry> Contents
        {
            get { return _contents; }
            // Calling StateHasChanged here makes a newly assigned sequence repaint without the
            // parent having to trigger a render.
            set { _contents = value; StateHasChanged(); }
        }

        /// <summary>
        /// Raised after the clicked entry's own onclick, for every click that reaches EntryClicked,
        /// including clicks on separators in the NavPills layout.
        /// </summary>
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public Action? OnSelected { get; set; }
        /// <summary>
        /// Used only by the NavPills layout. Light true gives "bg-light text-dark"; otherwise the
        /// bar gets "bg-dark text-light".
        /// </summary>
        string? bar_classes()
        {
            if (Light) return "bg-light text-dark";
            return "bg-dark text-light";
        }
        /// <summary>
        /// Tolerates a null entry or a missing callback. Running the entry's action before
        /// OnSelected means a listener for OnSelected sees the action's effects already applied.
        /// </summary>
        void EntryClicked(Entry ent)
        {
            if (ent != null && ent.onclick != null) ent.onclick();
            if (OnSelected != null) OnSelected();
        }

        /// <summary>
        /// Each sequence number is a fixed literal tied to its position in the code, and the two
        /// layouts use disjoint ranges (0–33 and 34–71). This lets Blazor's diff match frames
        /// across renders, so new elements must get new unique constants rather than computed
        /// values.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            switch (Style)
            {
                case DisplayStyle.NavPills:
                    // The ul carries the Light-dependent colours. Each entry becomes one li inside
                    // it, in enumeration order.
                    builder.OpenElement(0, "ul");
                    builder.AddAttribute(1, "class", "nav nav-pills flex-column flex-start w-100 h-100 " + bar_classes());
                    foreach (Entry entry in Contents)
                    {
                        builder.OpenElement(2, "li");
                        builder.AddAttribute(3, "class", "nav-item");
                        // The handler sits on the whole li and captures that iteration's own
                        // entry, since the foreach variable is fresh on each pass. For a separator
                        // whose onclick is null, a click only raises OnSelected.
                        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EntryClicked(entry)));
                        // Text decides first: an entry with empty text becomes an hr even if it
                        // has an href or icon.
                        if (string.IsNullOrEmpty(entry.text))
                        {
                            builder.AddMarkupContent(5, "<hr>");
                        }
                        else if (!string.IsNullOrEmpty(entry.href))
                        {
                            // Linked entries render inside a NavLink. Its ChildContent builds a
                            // three-column row: a col-2 icon, col-8 text and an empty col-2 badge
                            // slot.
                            builder.OpenComponent<NavLink>(6);
                            builder.AddAttribute(7, "href", entry.href);
                            builder.AddAttribute(8, "class", "nav-link text-light");
                            builder.AddAttribute(9, "ChildContent", new RenderFragment(child =>
                            {
                                child.OpenElement(10, "div");
                                child.AddAttribute(11, "class", "row");
                                child.OpenElement(12, "div");
                                child.AddAttribute(13, "class", "col-2");
                                // The col-2 div is emitted even without an icon, so the text
                                // column stays aligned with entries that have one.
                                if (!string.IsNullOrEmpty(entry.icon_class))
                                {
                                    child.OpenElement(14, "i");
                                    child.AddAttribute(15, "class", "dx-text-outline " + entry.icon_class);
                                    child.CloseElement();
                                }
                                child.CloseElement();
                                child.AddMarkupContent(16, "\r\n                ");
                                child.OpenElement(17, "div");
                                child.AddAttribute(18, "class", "col-8 text-nowrap");
                                child.AddContent(19, entry.text);
                                child.CloseElement();
                                child.AddMarkupContent(20, "\r\n                ");
                                child.AddMarkupContent(21, "<div class=\"col-2\"><span class=\"badge\"></span></div>");
                                child.CloseElement();
                            }));
                            builder.CloseComponent();
                        }
                        else
                        {
                            // Same three-column row as the linked case, but placed directly in the
                            // li with no link, so only the li click handler reacts.
                            builder.OpenElement(22, "div");
                            builder.AddAttribute(23, "class", "row");
                            builder.OpenElement(24, "div");
                            builder.AddAttribute(25, "class", "col-2");
                            if (!string.IsNullOrEmpty(entry.icon_class))
                            {
                                builder.OpenElement(26, "i");
                                builder.AddAttribute(27, "class", "dx-text-outline " + entry.icon_class);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(28, "\r\n            ");
                            builder.OpenElement(29, "div");
                            builder.AddAttribute(30, "class", "col-8 text-nowrap");
                            builder.AddContent(31, entry.text);
                            builder.CloseElement();
                            builder.AddMarkupContent(32, "\r\n            ");
                            builder.AddMarkupContent(33, "<div class=\"col-2\"><span class=\"badge\"></span></div>");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    break;

                // Unlike NavPills, this layout ignores Light and emits no element for separators.
                // A separator instead shows as the bottom border of the item before it.
                case DisplayStyle.ListGroup:
                    builder.OpenElement(34, "div");
                    builder.AddAttribute(35, "class", "list-group w-100 h-100");
                    // Copied to an array so the loop can peek at the next entry by index.
                    Entry[] entries = Contents.ToArray();
                    for (int idx = 0; idx < entries.Length; idx++)
                    {
                        Entry entry = entries[idx];
                        // True when the next entry is a separator. For entries [A, "", B]: at idx
                        // 0, 1 < 3 and entries[1].text is empty, so A gets border-bottom. At idx
                        // 2, 3 < 3 fails, so B gets border-bottom-0. Two separators in a row still
                        // give one border.
                        bool separator_follows = idx + 1 < entries.Length && string.IsNullOrEmpty(entries[idx + 1].text);
                        if (!string.IsNullOrEmpty(entry.text))
                        {
                            builder.OpenElement(36, "a");
                            builder.AddAttribute(37, "class", "list-group-item list-group-item-action " + (separator_follows ? "border-top-0 border-bottom" : "border-top-0 border-bottom-0"));
                            // Only unlinked items act on the anchor click. A click on the nested
                            // NavLink bubbles up here as well, but its own handler has already
                            // called EntryClicked, so each click runs it once.
                            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (string.IsNullOrEmpty(entry.href)) EntryClicked(entry); }));
                            if (!string.IsNullOrEmpty(entry.href))
                            {
                                builder.OpenComponent<NavLink>(39);
                                builder.AddAttribute(40, "href", entry.href);
                                builder.AddAttribute(41, "class", "nav-link text-light");
                                // For linked items this handler is the one that calls
                                // EntryClicked.
                                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EntryClicked(entry)));
                                builder.AddAttribute(43, "ChildContent", new RenderFragment(child =>
                                {
                                    child.OpenElement(44, "div");
                                    child.AddAttribute(45, "class", "row");
                                    child.OpenElement(46, "div");
                                    child.AddAttribute(47, "class", "col-2");
                                    if (!string.IsNullOrEmpty(entry.icon_class))
                                    {
                                        child.OpenElement(48, "i");
                                        child.AddAttribute(49, "class", "dx-text-outline " + entry.icon_class);
                                        child.CloseElement();
                                    }
                                    child.CloseElement();
                                    child.AddMarkupContent(50, "\r\n                        ");
                                    child.OpenElement(51, "div");
                                    child.AddAttribute(52, "class", "col-8 text-nowrap");
                                    // In this layout the text sits in a span with role="button",
                                    // unlike the bare text in NavPills.
                                    child.OpenElement(53, "span");
                                    child.AddAttribute(54, "role", "button");
                                    child.AddContent(55, entry.text);
                                    child.CloseElement();
                                    child.CloseElement();
                                    child.AddMarkupContent(56, "\r\n                        ");
                                    child.AddMarkupContent(57, "<div class=\"col-2\"><span class=\"badge\"></span></div>");
                                    child.CloseElement();
                                }));
                                builder.CloseComponent();
                            }
                            else
                            {
                                // Unlinked item: the same row structure as the NavLink content,
                                // written straight into the anchor.
                                builder.OpenElement(58, "div");
                                builder.AddAttribute(59, "class", "row");
                                builder.OpenElement(60, "div");
                                builder.AddAttribute(61, "class", "col-2");
                                if (!string.IsNullOrEmpty(entry.icon_class))
                                {
                                    builder.OpenElement(62, "i");
                                    builder.AddAttribute(63, "class", "dx-text-outline " + entry.icon_class);
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                                builder.AddMarkupContent(64, "\r\n                    ");
                                builder.OpenElement(65, "div");
                                builder.AddAttribute(66, "class", "col-8 text-nowrap");
                                builder.OpenElement(67, "span");
                                builder.AddAttribute(68, "role", "button");
                                builder.AddContent(69, entry.text);
                                builder.CloseElement();
                                builder.CloseElement();
                                builder.AddMarkupContent(70, "\r\n                    ");
                                builder.AddMarkupContent(71, "<div class=\"col-2\"><span class=\"badge\"></span></div>");
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                    break;
            }
        }
    }
}
