/*
 * Shows a dialog for editing the logical paths of one storage volume: an optional drive letter
 * plus a list of folder mount points. On initialization it collects the letters that must not be
 * offered, taken from root mounts in the DxStor XML document and from letters the server does not
 * report as unused for this volume. It then splits the volume's current mount points into its
 * drive letter and a grid of other paths. The toggle and select edit bDriveLetter and driveLetter,
 * and clicking a grid path drops it from mountData. OK joins the kept letter and paths with '|'
 * into a set-mountpoint command, reports the outcome as a notification, and closes the dialog.
 */
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ObtaLio;
using System;
using System.Collections.Generic;
using System.Xml;

namespace DxWebAdmin.Shared
{
    public class DlgSetDriveVolume : ComponentBase
    {
        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string VolumeID { get; set; }

        /// <summary>
        /// UsedPaths sets this to false, then back to true only if the volume already has a drive
        /// letter.
        /// </summary>
        public Boolean bDriveLetter = true;

        private GridRow SelectedRow;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            RenderFragment body = b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "row");
                b.AddMarkupContent(2, "<div class=\"col-3 popup-label\">Volume ID:</div>");
                b.OpenElement(3, "div");
                b.AddAttribute(4, "class", "col-9");
                b.OpenElement(5, "input");
                b.AddAttribute(6, "type", "text");
                b.AddAttribute(7, "role", "textbox");
                b.AddAttribute(8, "readonly", "true");
                b.AddAttribute(9, "value", BindConverter.FormatValue(VolumeID));
                b.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder(this, value => VolumeID = value, VolumeID));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(20, "div");
                b.AddAttribute(21, "class", "row");
                b.AddMarkupContent(22, "<div class=\"col-1\"></div>");
                b.OpenElement(23, "div");
                b.AddAttribute(24, "class", "col-2");
                b.OpenElement(25, "button");
                b.AddAttribute(26, "id", "BtnQuickFormat");
                b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // Flipping the flag changes which image is drawn and whether the select is
                    // disabled. driveLetter itself is left untouched.
                    bDriveLetter = !bDriveLetter;
                    StateHasChanged();
                }));
                b.AddAttribute(28, "class", "check-button");
                b.AddAttribute(29, "Color", "Color.None");
                // The two branches use different sequence numbers, 30 and 31, so the diff replaces
                // the image frame instead of patching it.
                if (bDriveLetter)
                    b.AddMarkupContent(30, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
                else
                    b.AddMarkupContent(31, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(32, "<div class=\"col-5\">Assign Drive Letter:</div>");
                b.OpenElement(33, "div");
                b.AddAttribute(34, "class", "col-3");
                b.OpenElement(35, "select");
                b.AddAttribute(36, "TValue", "string");
                b.AddAttribute(37, "value", driveLetter);
                // While the toggle is off the select is disabled, and SelectPaths ignores
                // driveLetter.
                b.AddAttribute(38, "disabled", !bDriveLetter);
                b.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateDriveLetter(e.Value?.ToString() ?? "")));
                // The blank option lets the user clear the letter. SelectPaths skips an empty
                // driveLetter.
                b.OpenElement(40, "option");
                b.AddAttribute(41, "value", "");
                b.CloseElement();
                // Offers every letter not in _usedDrives as a root such as "E:\". With _usedDrives
                // holding C and D, the options begin A:\, B:\, E:\.
                foreach (var drive in _drives)
                {
                    if (!_usedDrives.Contains(drive))
                    {
                        var root = drive + ":\\";
                        b.OpenElement(42, "option");
                        b.AddAttribute(43, "value", root);
                        b.AddContent(44, root);
                        b.CloseElement();
                    }
                }
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(45, "<div class=\"col-1\"></div>");
                b.CloseElement();

                b.AddMarkupContent(50, "<div class=\"divider\"></div>");

                b.OpenElement(51, "div");
                b.AddAttribute(52, "class", "row");
                b.AddMarkupContent(53, "<div class=\"col-1\"></div>");
                b.OpenElement(54, "div");
                b.AddAttribute(55, "class", "col-10");
                b.OpenComponent<DxDataGrid>(56);
                b.AddAttribute(57, "Contents", Contents);
                b.AddAttribute(58, "SelectedRow", SelectedRow);
                b.AddAttribute(59, "SubContents", SubContents);
                b.CloseComponent();
                b.CloseElement();
                b.AddMarkupContent(60, "<div class=\"col-1\"></div>");
                b.CloseElement();
            };

            RenderFragment footer = f =>
            {
                f.OpenElement(0, "button");
                f.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectPaths));
                f.AddContent(2, "OK");
                f.CloseElement();
                f.AddMarkupContent(3, " ");
                f.OpenElement(4, "button");
                f.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                f.AddContent(6, "Cancel");
                f.CloseElement();
            };

            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", "Logical Paths");
            builder.AddAttribute(3, "Body", body);
            builder.AddAttribute(4, "Footer", footer);
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            UsedPaths();

            base.OnInitialized();
        }

        private void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }

        public string _currentdrive = "";
        public string driveLetter = "";

        public class mounts
        {
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)] public string mount = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)] public string id = "";
        }
        public List<mounts> mountData = new List<mounts>();
        public mounts selectedMount = new mounts();
        public List<string> lstPaths = new List<string>();

        /// <summary>
        /// Rebuilds lstPaths on each call, with the drive letter first when it is enabled and
        /// non-empty, then every remaining mount. "E:\" plus one mount "D:\Data" gives
        /// "E:\|D:\Data", and an empty list sends an empty string. HideModal sits after the catch,
        /// so the dialog closes whether the command succeeds, fails or throws.
        /// </summary>
        async void SelectPaths()
        {
            try
            {
                // add the drive
                lstPaths.Clear();

                if (!String.IsNullOrEmpty(driveLetter) && bDriveLetter)
                    lstPaths.Add(driveLetter);

                foreach (var m in mountData)
                    lstPaths.Add(m.mount);
                
                var pathlst = String.Join("|", lstPaths);

                var m1 = new DxComMessage();
                m1.Action = "set-mountpoint";
                m1.Params.Add(VolumeID);
                m1.Params.Add($"{pathlst}");
                var resp = await App.Serv.ExecuteCommandAsync(m1);
                if(resp.Status == 0)
                {
                    App.AddNotification("Logical drive paths updated", "Storage Maintenance", NotificationList.Severity.Success);
                    // Parent refresh happens only on status 0. A failure instead shows the first
                    // response parameter as the reason.
                    App.Serv.UpdateParent();
                }
                else
                {
                    App.AddNotification("Logical drive paths failed to update\n" + resp.Params[0], "Storage Maintenance", NotificationList.Severity.Warning);
                }

            }
            catch (Exception exc)
            {
                AdminLog.Log("Caught exception: {0}", exc);
            }
            HideModal();
        }

        /// <summary>
        /// Single-letter strings compared directly against _usedDrives, which holds letters and not
        /// roots.
        /// </summary>
        public List<string> _drives = new List<string>() { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
        public List<string> _usedDrives = new List<string>();
        private GridData Contents = new GridData();
        private GridData SubContents = new GridData();

        /// <summary>
        /// Treats a path as a root when it splits into exactly one non-empty segment on
        /// Path.DirectorySeparatorChar. With '\' as separator, "E:\" gives ["E:"] and is a root,
        /// while "E:\Data" gives two segments and is not.
        /// </summary>
        private bool IsRoot(string path)
        {
            var s = path.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            if (s.Length == 1) // Path.GetPathRoot() will return '/' as a valid root, so just check aain root... 
                return true;

            return false;
        }

        /// <summary>
        /// UsedPaths is started from OnInitialized without being awaited. Everything after the
        /// awaited command, including mountData and the grid rows, therefore appears only once the
        /// server answers, and the closing StateHasChanged renders it.
        /// </summary>
        private async void UsedPaths()
        {
            _usedDrives.Clear();

            try
            {
                // Scans every volume's mount elements, whichever volume they belong to. A root
                // mount adds only its first character, for example "F:\" marks F as used.
                foreach (XmlElement node in App.ServerConn.DxStor.doc.DocumentElement.SelectNodes("./volumes/volume"))
                {
                    if (node.HasChildNodes)
                    {
                        foreach (var mount in node.GetElementsByTagName("mount"))
                        {
                            var p = ((XmlElement)mount).InnerText;
                            if (IsRoot(p) && !_usedDrives.Contains(p))
                                _usedDrives.Add(p[0].ToString());
                        }
                    }
                }

                var m = new DxComMessage();
                m.Action = "get-unused-driveletters";
                m.Params.Add(VolumeID);
                // The inner try lets a failed command still keep the letters found in the XML and
                // go on to load the mount points.
                try
                {
                    var resp = await App.Serv.ExecuteCommandAsync(m);

                    if (resp.Status == 0)
                    {
                        string _letters = resp.Params[0];
                        // Every letter missing from the server's reply is marked used. A reply of
                        // "EFG" leaves only E, F and G selectable, unless the XML scan already
                        // took one of them.
                        var subSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray().Except(_letters.ToCharArray());
                        foreach (var c in subSet)
                            if (!_usedDrives.Contains(c.ToString()))
                                _usedDrives.Add(c.ToString());
                    }
                }
                catch (Exception exc)
                {
                    App.WriteError(exc, "");
                }
            }
            catch (Exception exc)
            {
                App.WriteError(exc, "");
            }


            bDriveLetter = false;
            mountData.Clear();
            if (App.Serv._mountpoints.ContainsKey(VolumeID))
            {
                foreach (var mpnt in App.Serv._mountpoints[VolumeID])
                {
                    // A mount of exactly the form "X:\" is this volume's own letter. It is taken
                    // out of _usedDrives so the select can list it, then selected in upper case
                    // with the toggle on. If there are several, the last one wins.
                    if (mpnt.Contains(":\\") && mpnt.Length == 3)
                    {
                        var subdrv = mpnt.Substring(0, 1);
                        if (_usedDrives.Contains(subdrv))
                            _usedDrives.Remove(subdrv);
                        UpdateDriveLetter(mpnt.ToUpper());
                        bDriveLetter = true;
                    }
                    else
                        mountData.Add(new mounts() { mount = mpnt, id = mpnt });
                }
            }
            // the paths kept: a click on one takes it out of those OK sends
            Contents.Headers.Add(new GridHeader { HeaderText = "Paths", icon_class = "col-12" });
            foreach (var path in mountData)
            {
                var row = new GridRow();
                // The closure captures this iteration's path and row, so a click removes that
                // entry from mountData, keeping it out of SelectPaths, and removes the matching
                // row from the grid.
                row.CellValue.Add(new Entry { text = path.mount, icon_class = "col-12", onclick = () => { mountData.Remove(path); Contents.Rows.Remove(row); StateHasChanged(); } });
                Contents.Rows.Add(row);
            }
            StateHasChanged();
        }

        /// <summary>
        /// Stores the value unchanged. Callers pass either a root such as "E:\" from the select or
        /// an empty string.
        /// </summary>
        internal void  UpdateDriveLetter(string d)
        {
            driveLetter = d;
        }
    }
}
