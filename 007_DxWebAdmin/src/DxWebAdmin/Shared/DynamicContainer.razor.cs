/*
 * Hosts a changing set of child components created at run time from a component type and a list of
 * named parameters. Each entry is a DynamicComponent descriptor held in ActiveComponents. Adding
 * or removing an entry changes that list and calls StateHasChanged, and the next render emits each
 * descriptor in list order as a keyed component. Descriptors capture their live component
 * instance, so callers can remove an entry by instance as well as by type. ShowAlert builds an
 * entry that removes itself when its Clicked callback fires.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;

namespace DxWebAdmin.Shared
{
    //============================================================================
    public class DynamicContainer : ComponentBase
    {
        /// <summary>
        /// Render order follows insertion order, so new entries appear after existing ones.
        /// </summary>
        private List<DynamicComponent> ActiveComponents = new List<DynamicComponent>();
        //----------------------------------------------------------------
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            foreach (DynamicComponent dc in ActiveComponents)
            {
                dc.Render(__builder); // keyed: a component removed before another does not make that one anew
            }
        }
        //----------------------------------------------------------------
        private void AddComponent(DynamicComponent comp)
        {
            ActiveComponents.Add(comp);
            StateHasChanged();
        }
        //----------------------------------------------------------------
        private void RemoveComponent(DynamicComponent dc)
        {
            // Re-renders only if the descriptor was still present, so dismissing the same alert a
            // second time does nothing.
            if (ActiveComponents.Remove(dc))
            {
                StateHasChanged();
            }
        }
        //----------------------------------------------------------------
        public void RemoveComponent(Type cls)
        {
            bool remex = false;
            // Removes every entry of this component type. The loop walks a copy because removing
            // from a List during its own enumeration throws.
            foreach (DynamicComponent dc in ActiveComponents.ToArray())
            {
                if (dc.cls == cls)
                {
                    ActiveComponents.Remove(dc);
                    remex = true;
                }
            }
            if (remex)
            {
                StateHasChanged();
            }
        }
        //----------------------------------------------------------------
        public void RemoveComponent(object instance)
        {
            bool remex = false;
            foreach (DynamicComponent dc in ActiveComponents.ToArray())
            {
                // Only the first entry whose captured instance matches is removed. The instance is
                // set only once the component exists, so an entry not yet rendered still holds
                // null.
                if (dc.instance == instance)
                {
                    ActiveComponents.Remove(dc);
                    remex = true;
                    break;
                }
            }
            if (remex)
            {
                StateHasChanged();
            }
        }
        //----------------------------------------------------------------
        public void AddComponent(Type dlg, params object[] parms)
        {
            List <KeyValuePair<string, object>> parm = new List<KeyValuePair<string, object>>();
            // Arguments alternate name and value: AddComponent(t, "Title", "Hi", "Width", 300)
            // yields two pairs. An odd count, or a name slot holding a non-string, throws
            // ArgumentException with the pair number, so a bad name at parms[2] reports #1.
            if (parms.Length % 2 != 0)
                throw new ArgumentException("Invalid parameter list");
            for (int i = 0; i < parms.Length; i += 2)
            {
                object lhs = parms[i];
                if (!(lhs is string))
                    throw new ArgumentException(string.Format("Invalid parameter name @ #{0}", i / 2));
                parm.Add(new KeyValuePair<string, object>((string)lhs, parms[i + 1]));
            }
            DynamicComponent dc = new DynamicComponent(dlg, parm.ToArray());
            AddComponent(dc);
        }
        public void ShowAlert(string markup)
        {
            DynamicComponent? dc= new DynamicComponent(typeof(string), null);
            // Parameters are set after construction so the Clicked lambda can capture dc and
            // remove this very entry.
            dc.parms = new KeyValuePair<string, object>[] {
                    new KeyValuePair<string, object>("Dismisable", true),
                    new KeyValuePair<string, object>("Visible", true),
                    new KeyValuePair<string, object>("Clicked", EventCallback.Factory.Create(this, () => {
                            RemoveComponent(dc);
                        })),
                    new KeyValuePair<string, object>("ChildContent", (RenderFragment)((builder) => {
                        // The markup is inserted raw, without HTML encoding.
                        builder.AddMarkupContent(0,markup);
                    }))
                };
            AddComponent(dc);
        }

        private class DynamicComponent
        {
            public Type cls;
            public object instance = null;
            public KeyValuePair<string, object>[] parms;
            public DynamicComponent(Type cls, KeyValuePair<string, object>[] parms)
            {
                this.cls = cls;
                this.parms = parms;
            }
            public void Render(RenderTreeBuilder builder)
            {
                builder.OpenComponent(0, cls);
                // Keying by the descriptor object ties each rendered component to its own entry
                // across renders.
                builder.SetKey(this);
                builder.AddMultipleAttributes(1, parms);
                // Stores the live component so that RemoveComponent(object) can find this entry.
                builder.AddComponentReferenceCapture(2, (obj) => { instance = obj; });
                builder.CloseComponent();
            }
        }
    }
}
