/*
 * Backs a dialog that creates or edits a tunnel. When TunnelName matches a key in
 * App.Serv.cTunnels, OnInitialized loads that tunnel and splits its destination and origin strings
 * into editable fields. Otherwise it may preset the group from VHostName. The user's edits live in
 * these fields and in xtun, and the group is chosen through AddGroup's modal or updateVHost.
 * OKClick checks the fields, joins them back into the same string formats and sends an
 * "add-tunnel" or "update-tunnel" command. On success it posts a notification and removes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.Json;
using ObtaLio;
using Microsoft.AspNetCore.Components;

namespace DxWebAdmin.Shared
{
    public partial class DlgAddTunnels
    {
        public enum ActionType
        {
            sync,
            detach,
            manage,
            remove,
            listner,
            addGroup,
            undefined
        };

        /// <summary>
        /// One origin row with name, IP, port and optional filter, all kept as text; OKClick parses
        /// and checks the port before sending.
        /// </summary>
        public class OriginElement
        {
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string Name = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string IP = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string Port = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string Filter = "";
        }


        /// <summary>
        /// Static, so these two flags are shared by every instance of the dialog rather than held
        /// per dialog.
        /// </summary>
        public static bool EditVisibility = true;
        public static bool newVisibility = false;

        /// <summary>
        /// Set true only when an existing tunnel was loaded; it picks "update-tunnel" over
        /// "add-tunnel" and the wording of the result notification.
        /// </summary>
        public bool update = false;
        [Parameter, System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)] public string VHostName { get; set; } = "";
        [Parameter, System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)] public string TunnelName { get; set; } = "";
        /// <summary>
        /// Destination host and port, split from DestinationAddress when editing and rejoined by
        /// OKClick.
        /// </summary>
        public string Daddr = "";
        public string port = "";
        public string selectedGateway = "";
        public bool enabled = true;
        public List<OriginElement> dataOrigins = new();

        GridData ContentsOrigin = new();
        GridData SubContentsOrigin = new();
        GridRow? SelectedOrigin;
        public OriginElement? selectedOrigin;

        /// <summary>
        /// Tunnel being edited; OKClick reads its Name and GroupName.
        /// </summary>
        public DxTun xtun = new();
        string title = "";

        protected override void OnInitialized()
        {
            if (!string.IsNullOrEmpty(TunnelName))
            {
                if (App.Serv.cTunnels.ContainsKey(TunnelName))
                {
                    update = true;
                    xtun = App.Serv.cTunnels[TunnelName];
                    selectedGateway = xtun.DestinationGateway;
                    int i = xtun.DestinationAddress.LastIndexOf(":");
                    Daddr = xtun.DestinationAddress.Substring(0, i);
                    port = xtun.DestinationAddress.Substring(i + 1);
                    enabled = xtun.Status.Equals(DxStatus.Active);
                    foreach (string l in xtun.OriginAddress.Split('|'))
                    {
                        string[] rec = l.Split('/');
                        string Origin = rec[0];
                        DxCluster.TryParseIPEndPoint(rec[1], out IPEndPoint retval, 0);
                        OriginElement el = new()
                        {
                            Name = Origin
                        };
                        string ip = retval.Address.ToString();
                        string port = retval.Port.ToString();
                        // The filter is an optional third field; a record with only two fields
                        // gets an empty filter.
                        string filter = rec.Length > 2 ? rec[2] : "";
                        el.IP = ip;
                        el.Port = port;
                        el.Filter = filter;
                        dataOrigins.Add(new OriginElement() { Name = Origin, IP = ip, Port = port, Filter = filter });
                    }

                    StateHasChanged();
                }
            }
            else
                    if (!string.IsNullOrEmpty(VHostName))
            {
                xtun.GroupName = VHostName;
                StateHasChanged();
            }

            base.OnInitialized();
        }

        internal void ChangeItem(string s)
        {
            xtun.DestinationGateway = s;
            StateHasChanged();
        }
        internal void MyDropValueChangedHandler(object newValue)
        {

        }

        internal void RemoveTunnelGroup()
        {
            xtun.GroupName = "";
            StateHasChanged();
        }

        /// <summary>
        /// Offers every key of App.Serv.vHosts in a modal. The completion sets GroupName unless
        /// "Cancel" is returned. With no keys, an alert is shown instead of the modal.
        /// </summary>
        internal void AddGroup()
        {
            App.dlgInfo di = new();
            List<string> choices = new();
            foreach (string node in App.Serv.vHosts.Keys)
            {
                choices.Add(node);
            }
            if (choices.Count > 0)
            {
                di.Header = "select Tunnel to add";
                di.isCentered = true;
                di.showIcon = false;
                di.Selection = choices;
                di.btns.Add("Cancel");
                di.completion = (string s) =>
                {
                    if (!s.Equals("Cancel"))
                    {
                        xtun.GroupName = s;
                    }
                };
                App.ShowModal(di);
            }
            else
                App.ShowAlert("no available " + App.verbNode + " to select");
        }

        void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }

        /// <summary>
        /// Checks run in order, and the first failure shows an alert and returns before anything is
        /// sent.
        /// </summary>
        internal async void OKClick()
        {
            if (xtun.Name.Equals(""))
            {
                App.ShowAlert("Tunnel Name cannot be empty.");
                return;
            }

            if (selectedGateway.Equals(""))
            {
                App.ShowAlert("Destination Gateway cannot be empty.");
                return;
            }

            if (Daddr.Equals(""))
            {
                App.ShowAlert("Target Host/IP cannot be empty.");
                return;
            }

            // The port must parse as an int and pass Common.IsValidSQLPort; "abc" fails the parse
            // and never reaches the range check.
            if (!int.TryParse(port, out int destPort) || !Common.IsValidSQLPort(destPort))
            {
                App.ShowAlert("Invalid Destination Target Port.");
                return;
            }

            if (dataOrigins.Count < 1)
            {
                App.ShowAlert("There must be at least one Origin record.");
                return;
            }

            DxComMessage msg = new()
            {
                Action = "add-tunnel"
            };
            if (update)
            {
                msg.Action = "update-tunnel";
            }
            // Params are added in a fixed order: name, "true"/"false" for enabled, gateway,
            // destination, origins, then the group if one is set.
            msg.Params.Add(xtun.Name);
            msg.Params.Add(enabled ? "true" : "false");


            msg.Params.Add(selectedGateway);
            // A literal IP goes through Common.ParseIPEndPoint; a host name is joined as text, so
            // "db.local" with port "1433" becomes "db.local:1433".
            if (IPAddress.TryParse(Daddr, out _))
            {
                msg.Params.Add(Common.ParseIPEndPoint(Daddr, int.Parse(port)).ToString());
            }
            else
            {
                msg.Params.Add(System.String.Format("{0}:{1}", Daddr, port));
            }

            List<string> temp = new();
            foreach (OriginElement el in dataOrigins)
            {
                // One incomplete origin row aborts the whole save, even after earlier rows were
                // formatted.
                if (string.IsNullOrEmpty(el.Name) ||
                    string.IsNullOrEmpty(el.IP) ||
                    string.IsNullOrEmpty(el.Port))
                {
                    App.ShowAlert("Origin record(s) cannot be empty.");
                    return;
                }
                else
                {
                    int p = 0;
                    if (!int.TryParse(el.Port, out p) || (!Common.IsValidSQLPort(int.Parse(el.Port))))
                    {
                        App.ShowAlert("Origin port is invalid.");
                        return;
                    }

                    // The filter segment is added only when non-empty, which matches the optional
                    // third field read in OnInitialized.
                    if (string.IsNullOrEmpty(el.Filter))
                    {
                        temp.Add(System.String.Format("{0}/{1}", el.Name, Common.ParseIPEndPoint(el.IP, p)));
                    }
                    else
                    {
                        temp.Add(System.String.Format("{0}/{1}/{2}", el.Name, Common.ParseIPEndPoint(el.IP, p), el.Filter));
                    }
                }

            }
            msg.Params.Add(string.Join("|", temp));


            // The group is appended only when set, so Params holds five or six entries.
            if (!string.IsNullOrEmpty(xtun.GroupName))
            {
                msg.Params.Add(xtun.GroupName);
            }
            DxComMessage retval = await App.Serv.ExecuteCommandAsync(msg);
            // Status 0 counts as success. On any other status a warning is posted and the dialog
            // stays open with its fields intact.
            if (retval.Status == 0)
            {
                if (update)
                {
                    App.AddNotification(xtun.Name + " Tunnel Update Successfully.", "Tunnel Mainteneance", NotificationList.Severity.Success);
                }
                else
                {
                    App.AddNotification(xtun.Name + " Tunnel Added Successfully.", "Tunnel Mainteneance", NotificationList.Severity.Success);
                }
                HideModal();
            }
            else
            {
                if (update)
                {
                    App.AddNotification(xtun.Name + " Tunnel Update Failed.", "Tunnel Mainteneance", NotificationList.Severity.Warning);
                }
                else
                {
                    App.AddNotification(xtun.Name + " Tunnel add Failed.", "Tunnel Mainteneance", NotificationList.Severity.Warning);
                }

            }
        }
        /// <summary>
        /// Lets other code set the group and re-render this dialog.
        /// </summary>
        public void updateVHost(string vh)
        {
            if (xtun != null)
            {
                xtun.GroupName = vh;
                StateHasChanged();
            }
        }

    }
}
