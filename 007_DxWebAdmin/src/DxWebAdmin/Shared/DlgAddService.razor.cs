/*
 * Code-behind for a Blazor dialog that adds a service to a vhost. If the parent passes no service
 * list, it sends "vhost-get-services" to the server, reads the distinct name attributes from the
 * reply XML and stores them sorted in NewServices. AddServiceCmd builds an "add-service" command
 * from the bound fields and closes the dialog through Hide when the server reports success.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;

namespace DxWebAdmin.Shared
{
    public partial class DlgAddService : ComponentBase
    {
        [Parameter]
        public IEnumerable<string> NewServices { get; set; }
        [Parameter]
        public string VhostName { get; set; }
#pragma warning disable

        public string newService;
        public string ServiceDescription;
        /// <summary>
        /// Set while an add request is in flight and cleared in the finally block.
        /// </summary>
        public bool serActive;
        public bool serviceAssumeVHost;
        public string serviceRegKey;
        public string serviceRegPath;

#pragma warning restore

        protected override async Task OnParametersSetAsync()
        {
            // A list supplied by the parent is used as is, so the server is only queried when none
            // was passed.
            if (NewServices == null)
            {
                try
                {
                    List<string> new_services = new List<string>();
                    DxComMessage msg = new DxComMessage();
                    msg.Action = "vhost-get-services";
                    msg.Params.Add(VhostName);
                    DxComMessage rc = await App.Serv.ExecuteCommandAsync(msg);
                    if (rc.Status == 0)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(rc.Params[0]);
                        // The set drops duplicates, so two service elements both named "a" give a
                        // single entry.
                        HashSet<string> set = new HashSet<string>();
                        var nodeList = doc.DocumentElement.SelectNodes("service");
                        foreach (XmlNode node in nodeList)
                        {
                            if (node is XmlElement elem && elem.HasAttribute("name"))
                            {
                                set.Add(elem.GetAttribute("name"));
                            }
                        }
                        new_services.AddRange(set);
                        new_services.Sort();
                        // NewServices stays null if the status is nonzero or an exception is
                        // thrown.
                        NewServices = new_services;
                    }
                }
                catch (Exception ex)
                {
                    App.WriteError(ex, "AddService");
                }

            }
        }
        /// <summary>
        /// Because this is async void, callers cannot await it, and every exception is caught
        /// inside.
        /// </summary>
        internal async void AddServiceCmd()
        {
            serActive = true;
            try
            {
                DxComMessage msg = new DxComMessage();
                msg.Action = "add-service";
                msg.Params.Add(VhostName);
                msg.Params.Add(newService ?? "");
                msg.Params.Add(ServiceDescription ?? "");
                msg.Params.Add(serviceAssumeVHost ? "true" : "false");
                // The key and path are sent only as a pair, and only when the key is non-empty, so
                // the message has either four or six parameters.
                if (String.IsNullOrEmpty(serviceRegKey) == false)
                {
                    msg.Params.Add(serviceRegKey);
                    msg.Params.Add(serviceRegPath ?? "");
                }
                DxComMessage rc = await App.Serv.ExecuteCommandAsync(msg);
                if (rc.Status == 0)
                {
                    Hide();
                    App.AddNotification(newService + " addded Successfully", "Service Management", NotificationList.Severity.Success);
                    newService = "";
                }
                else
                {
                    // On failure, the server's first reply parameter is appended to the
                    // notification as the reason.
                    App.AddNotification(newService + " addd Failed\r\n" + rc.Params[0], "Service Management", NotificationList.Severity.Warning);
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "AddService");
            }
            finally
            {
                // This runs on success, failure and exception alike, so the busy flag is always
                // reset and the view re-rendered.
                serActive = false;
                StateHasChanged();
            }
        }

        public void Hide()
        {
            App.RemoveComponent(this.GetType());
            return;
        }


    }
}
