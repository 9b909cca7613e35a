/*
 * Backs the "Advanced Scripts" dialog. cmdOK sets the busy flag and hands the Task from TestThis,
 * which only increments x, to ConnectionComplete. ConnectionComplete clears the flag, shows the
 * inner exception message if the task faulted and otherwise sets closing, then re-renders.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using ObtaLio;
using Microsoft.AspNetCore.Components;

namespace DxWebAdmin.Shared
{
    public partial class DlgAdvancedScripts
    {
        public static DlgAbout? bob;

        bool closing = false;
        
        bool bActive;

        ElementReference default_button;
        ElementReference default_button2;

        string title = "Advanced Scripts";
        MarkupString msgRef;
        [Parameter, System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)] public string VHostName { get; set; } = "";
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

        }

        /// <summary>
        /// Focus is requested without awaiting, and any exception thrown synchronously is ignored.
        /// </summary>
        void DialogShown()
        {
            try
            {
                default_button.FocusAsync();
            }
            catch
            {

            }
        }

        void RemoveSelf()
        {
            App.RemoveComponent(GetType());
        }

        int x = 0;

        async void cmdOK()
        {
            bActive = true;
            ConnectionComplete(TestThis());
        }
        async Task TestThis()
        {
            x++;
        }
        /// <summary>
        /// A non-null t.Exception marks a faulted task; the innermost message is preferred when
        /// present.
        /// </summary>
        async void ConnectionComplete(Task t)
        {
            bActive = false;
            if (t.Exception != null)
            {
                AggregateException? ae = t.Exception;
                if (ae != null)
                {
                    App.SimpMsg((ae.InnerException != null ? ae.InnerException.Message : ae.Message), "", "sm");
                }
                else
                {
                    App.SimpMsg(t.Exception.Message, "", "sm");
                }
            }
            else
            {
                closing = true;
            }
            StateHasChanged();
        }
    }
}
