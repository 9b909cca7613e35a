/*
 * Wraps a Bootstrap modal. It renders the modal markup and opens or closes it by calling the
 * JavaScript function executeModal with the element id and "show", "hide" or "dispose". Show is
 * the state the parent wants, while visible is the state last reported by the browser through the
 * shown.bs.modal and hidden.bs.modal handlers. OnAfterRender compares the two and issues a call.
 * Only one call is in flight at a time; a conflicting request waits in showhide_next until the
 * modal event for the pending one arrives. The markup stays in the tree while it is wanted,
 * showing, or in transition, so a hide animation can finish before it disappears.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using System.Reflection;

namespace DxWebAdmin.Shared
{
    public class Dialog : ComponentBase, IDisposable
    {
        /// <summary>
        /// None means no call is outstanding, or nothing is queued.
        /// </summary>
        enum JsAction
        {
            None,
            Show,
            Hide
        }

        /// <summary>
        /// Changed only in Shown and Hidden, so it follows the browser rather than the Show
        /// parameter.
        /// </summary>
        bool visible;
        /// <summary>
        /// The action sent to JS and not yet confirmed by a modal event; showhide_next holds at
        /// most one follow-up.
        /// </summary>
        JsAction showhide_pending;
        JsAction showhide_next;
        /// <summary>
        /// Generated once per instance and reused, so the element id stays stable across parameter
        /// updates when no Id is given.
        /// </summary>
        string? random_id;
        Dictionary<string, object>? modal_attrs;
        string? modal_dialog_classes;

        [Inject]
        IJSRuntime jsr { get; set; }

        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public bool Show { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public bool Centered { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public bool StaticBackdrop { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public string? Size { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public string? Id { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public string? Title { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public RenderFragment? Header { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public RenderFragment? Body { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public RenderFragment? Footer { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public Action? OnShown { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public Action? OnHidden { get; set; }
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public bool Dismissible { get; set; } = true;
        [Parameter, Obfuscation(Feature = "renaming", Exclude = true)]
        public bool Scrollable { get; set; } = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Keeping the markup while visible or pending is what lets a hide started from Show =
            // false animate before the element is removed.
            if (Show || visible || showhide_pending != JsAction.None)
            {
                builder.OpenElement(0, "div");
                // Filled in OnParametersSet, which runs before every render, so the modal's class,
                // id and backdrop attributes are present here.
                builder.AddMultipleAttributes(1, modal_attrs);
                builder.AddAttribute(2, "onshown.bs.modal", EventCallback.Factory.Create<EventArgs>(this, new Action<EventArgs>(Shown)));
                builder.AddAttribute(3, "onhidden.bs.modal", EventCallback.Factory.Create<EventArgs>(this, new Action<EventArgs>(Hidden)));
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", modal_dialog_classes);
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "modal-content");
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "modal-header");
                if (!string.IsNullOrEmpty(Title))
                {
                    builder.OpenElement(10, "h5");
                    builder.AddAttribute(11, "class", "modal-title");
                    builder.AddContent(12, Title);
                    builder.CloseElement();
                }
                else if (Header != null)
                {
                    builder.AddContent(13, Header);
                }
                // The button carries both data-dismiss and data-bs-dismiss, so the Bootstrap 4 and
                // Bootstrap 5 dismiss conventions both close the modal.
                if (Dismissible)
                {
                    builder.AddMarkupContent(14, "<button class=\"close btn-close\" type=\"button\" aria-label=\"close\" data-dismiss=\"modal\" data-bs-dismiss=\"modal\"></button>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(15, "\r\n                ");
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "modal-body");
                if (Body != null)
                {
                    builder.AddContent(18, Body);
                }
                builder.CloseElement();
                builder.AddMarkupContent(19, "\r\n                ");
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "modal-footer");
                if (Footer != null)
                {
                    builder.AddContent(22, Footer);
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Rebuilds the attribute dictionary and dialog classes on every parameter update, so
        /// changes to Centered, Size and the like take effect on the next render.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            if (string.IsNullOrEmpty(Id))
            {
                if (random_id == null)
                {
                    // 12 random bytes give a 24-character hexadecimal id.
                    byte[] bytes = new byte[12];
                    Random.Shared.NextBytes(bytes);
                    random_id = Convert.ToHexString(bytes);
                }
                Id = random_id;
            }

            modal_attrs = new Dictionary<string, object>
            {
                { "class", "modal fade" },
                { "id", Id },
                { "tabindex", "-1" },
                { "role", "dialog" }
            };
            // Both attribute spellings are added, for the same Bootstrap 4/5 reason as the dismiss
            // button.
            if (StaticBackdrop)
            {
                modal_attrs.Add("data-backdrop", "static");
                modal_attrs.Add("data-bs-backdrop", "static");
            }

            List<string> classes = new List<string>();
            classes.Add("modal-dialog");
            if (Centered) classes.Add("modal-dialog-centered");
            if (Scrollable) classes.Add("modal-dialog-scrollable");
            // Example: Centered and Scrollable true with Size "lg" give "modal-dialog
            // modal-dialog-centered modal-dialog-scrollable modal-lg".
            if (!string.IsNullOrEmpty(Size)) classes.Add($"modal-{Size}");
            modal_dialog_classes = string.Join(" ", classes);
        }

        /// <summary>
        /// Runs after rendering, so on the first render with Show true the element with this Id
        /// already exists in the DOM when JS looks it up.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (Show && !visible)
                JsModalAction(JsAction.Show);
            else if (!Show && visible)
                JsModalAction(JsAction.Hide);
        }

        /// <summary>
        /// Called from both modal events. It clears the in-flight action first, so the queued
        /// action, if any, is sent immediately instead of being queued again.
        /// </summary>
        void JsComplete()
        {
            showhide_pending = JsAction.None;
            JsAction next = showhide_next;
            showhide_next = JsAction.None;
            if (next != JsAction.None) JsModalAction(next);
        }

        string? Action(JsAction act)
        {
            switch (act)
            {
                case JsAction.Show: return "show";
                case JsAction.Hide: return "hide";
                default: return null;
            }
        }

        /// <summary>
        /// Example: Show is pending and Hide arrives, so next becomes Hide. If Show is then
        /// requested again, it matches pending and clears next, which cancels the queued hide.
        /// </summary>
        void JsModalAction(JsAction action)
        {
            if (showhide_pending == JsAction.None)
            {
                showhide_pending = action;
                // The call is not awaited; completion is learned only through the shown or hidden
                // event.
                jsr.InvokeVoidAsync("executeModal", Id, Action(action));
            }
            else if (showhide_pending == action)
            {
                showhide_next = JsAction.None;
            }
            else
            {
                showhide_next = action;
            }
        }

        /// <summary>
        /// Lets a caller close the modal imperatively through the same single-flight queue.
        /// </summary>
        public void Hide()
        {
            JsModalAction(JsAction.Hide);
        }

        void Shown(EventArgs args)
        {
            JsComplete();
            visible = true;
            // Re-renders only when Show is false. OnAfterRender can then issue the hide, and once
            // hidden the render condition fails and the markup is dropped.
            if (!Show) StateHasChanged();
            if (OnShown != null) OnShown();
        }

        void Hidden(EventArgs args)
        {
            JsComplete();
            visible = false;
            if (!Show) StateHasChanged();
            // Raised after visible is updated and any queued action has been sent.
            if (OnHidden != null) OnHidden();
        }

        /// <summary>
        /// Asks JS to dispose the modal only when it may exist in the browser, either wanted or
        /// mid-transition.
        /// </summary>
        public void Dispose()
        {
            if (Show || showhide_pending != JsAction.None)
                jsr.InvokeVoidAsync("executeModal", Id, "dispose");
        }
    }
}
