/*
 * Shows a dialog that lets an operator choose which disks belong to a virtual host's disk group,
 * then sends that choice to the server. On initialization GetDisks reads the cached storage XML,
 * loading it first if it is empty. It then maps volume ids to mount points, asks the server for
 * its current disk list, and builds one grid row per stored disk, with a checkbox preset from the
 * disk's group. The checkbox handlers and ClickAll change only the row cells, and ManageDisk later
 * reads those same cells back by position, so header order, row cell order and these index reads
 * must stay aligned. OK sends the checked disk ids, and both OK and Cancel end by removing the
 * dialog.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace DxWebAdmin.Shared
{
    /// <summary>
    /// All dialog state lives in dataList, which the rendered grid and every click handler read and
    /// mutate in place.
    /// </summary>
    public class DlgAddDiskgroup : ComponentBase
    {
        /// <summary>
        /// Per-disk record mirroring the nine grid columns; GetDisks and ManageDisk fill instances
        /// from the same values as the row cells, but only DiskID feeds the request sent to the
        /// server.
        /// </summary>
        internal class disks
        {
            [System.Reflection.Obfuscation (Feature = "renaming", Exclude = true)]
            public bool Selected;
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string DiskID = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string Label = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string SCSI = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string Size = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string DiskNum = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string Group = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string VolID = "";
            [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
            public string Volumes = "";
        }

        string title = App.verbVHost + " Diskgroup Management";
        /// <summary>
        /// CSS class names passed through icon_class; in each row the id and label cells get col3
        /// and every other cell gets col1.
        /// </summary>
        string col3 = "col-3";
        string col1 = "col-1";
        /// <summary>
        /// While true, the OK button renders disabled.
        /// </summary>
        internal bool frmtActive = false;
        /// <summary>
        /// Starts true and is cleared by any row checkbox click or select-all click.
        /// </summary>
        internal bool NoChange = true;
        /// <summary>
        /// Remembers the last select-all action: false means the next ClickAll checks rows, true
        /// means it clears them; its value is also copied to the header checkbox.
        /// </summary>
        internal bool clickall = false;

        /// <summary>
        /// Maps each volume id to its mount paths; it is filled from the stored storage document
        /// before any rows are built, so each row can list the mounts of its volumes.
        /// </summary>
        private Dictionary<string, List<string>> _volumes = new Dictionary<string, List<string>>();
        private DataTable _dt;
        /// <summary>
        /// Grid model shared with DxDataGrid; cell 0 of every row is the checkbox and cells 1 to 8
        /// follow the header order, which ManageDisk relies on when reading values back.
        /// </summary>
        private GridData dataList = new GridData();
        private GridRow OnSelectedRow;

        /// <summary>
        /// Used to preselect rows, compared as "VHOST:" plus this value, and sent as the first
        /// parameter of vhost-set-diskgroup.
        /// </summary>
        [Parameter]
        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        public string VhostName { get; set; }
        [Parameter]
        [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
        public string Vhost { get; set; }

        /// <summary>
        /// The dialog is shown for as long as the component exists; the body renders the grid bound
        /// to dataList and the footer holds OK and Cancel. Because dataList is changed in place,
        /// StateHasChanged is enough to refresh the grid after clicks or loading.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.OpenComponent<DxDataGrid>(4);
                body.AddAttribute(5, "Contents", dataList);
                body.AddAttribute(6, "SelectedRow", OnSelectedRow);
                body.CloseComponent();
            }));
            builder.AddAttribute(7, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(8, "button");
                // OK runs ManageDisk, which posts the selection and then closes the dialog.
                footer.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(ManageDisk)));
                footer.AddAttribute(10, "Loading", frmtActive);
                footer.AddAttribute(11, "disabled", frmtActive);
                footer.AddContent(12, "OK");
                footer.CloseElement();
                footer.OpenElement(14, "button");
                footer.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(HideModal)));
                footer.AddContent(16, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // GetDisks is async void and is not awaited, so the first render happens with an empty
            // grid; GetDisks calls StateHasChanged itself once rows are built or loading fails.
            GetDisks();
        }

        /// <summary>
        /// Builds the grid in three passes: the volume mount map from the stored document, then the
        /// column headers, then one row per stored disk enriched with live details from the
        /// get-disks reply. Any exception, from a missing document to an unparsable size, is
        /// logged, and whatever was added so far is rendered.
        /// </summary>
        private async void GetDisks()
        {
            try
            {
                if (App.ServerConn.DxStor.doc.DocumentElement == null) // the storage page loads it; this dialog opens from a vhost
                    await DxWebAdmin.Pages.StorTree.Load();
                //Map volume ids to mount points
                foreach (XmlElement volume in App.ServerConn.DxStor.doc.DocumentElement.SelectNodes("./volumes/volume"))
                {
                    string vid = volume.GetAttribute("id");
                    List<string> mounts = new List<string>();
                    if (volume.HasChildNodes)
                    {
                        // All mount elements are collected first, then the mount-linux ones, into
                        // a single list.
                        foreach (XmlElement mount in volume.GetElementsByTagName("mount"))
                        {
                            mounts.Add(mount.InnerText);
                        }
                        foreach (XmlElement mount in volume.GetElementsByTagName("mount-linux"))
                        {
                            mounts.Add(mount.InnerText);
                        }
                    }
                    // A repeated volume id makes Add throw, which ends loading through the catch
                    // below before any header or row is added.
                    _volumes.Add(vid, mounts);
                }

                List<string> disks = new List<string>();

                //Build Header
                foreach (XmlElement disk in App.ServerConn.DxStor.doc.DocumentElement.SelectNodes("./disks/disk"))
                {
                    string diskid = disk.GetAttribute("id");
                    string diskgroup = disk.GetAttribute("group");
                    if (!String.IsNullOrEmpty(diskgroup) && diskgroup == VhostName)
                    {
                        disks.Add(diskid);
                    }
                }
                // The first header is the select-all checkbox wired to ClickAll; the remaining
                // eight headers must stay in the same order as the cells added to each row.
                dataList.Headers.Add(new GridHeader { isCheckbox = true, onclick = ClickAll, icon_class = col1 });
                dataList.Headers.Add(new GridHeader { HeaderText = "DiskID", isSortable = true, icon_class = col1 });
                dataList.Headers.Add(new GridHeader { HeaderText = "Label", isSortable = true, icon_class = col1 });
                dataList.Headers.Add(new GridHeader { HeaderText = "ScsiPath", isSortable = true, icon_class = col1 });
                dataList.Headers.Add(new GridHeader { HeaderText = "Size [GB]", isSortable = true, icon_class = col1 });
                dataList.Headers.Add(new GridHeader { HeaderText = "DiskNumber", isSortable = true, icon_class = col1 });
                dataList.Headers.Add(new GridHeader { HeaderText = "Group", isSortable = true, icon_class = col1 });
                dataList.Headers.Add(new GridHeader { HeaderText = "VolumeIDs", isSortable = true, icon_class = col1 });
                dataList.Headers.Add(new GridHeader { HeaderText = "Volumes", isSortable = true, icon_class = col1 });

                DxComMessage msg = new DxComMessage();
                msg.Action = "get-disks";
                // Live disk details come from the server; the disk elements in reply.Params[0] are
                // read for id, scsipath, size, number, label, group and parts.
                DxComMessage reply = await App.Serv.ExecuteCommandAsync(msg);
                var doc = System.Xml.Linq.XDocument.Parse(reply.Params[0]);  //returns available parts
                
                // Rows follow the stored document's disk order, so a disk that appears only in the
                // live reply gets no row.
                foreach (XmlElement disk in App.ServerConn.DxStor.doc.DocumentElement.SelectNodes("./disks/disk"))
                {
                    string diskid = disk.GetAttribute("id");
                    string label = disk.GetAttribute("label");
                    string diskgroup = disk.GetAttribute("group");
                    // Stored and live ids are matched case-insensitively, and the first match is
                    // used.
                    var result = doc.Descendants("disk").Where(disk => disk.Attribute("id").Value.Equals(diskid, StringComparison.OrdinalIgnoreCase));
                    if (result != null && result.Count() > 0)
                    {
                        var candidate_disk = result.First().GetXmlElement();
                        string id = candidate_disk.GetAttribute("id");
                        string scsipath = candidate_disk.GetAttribute("scsipath");
                        // Size is read in bytes and shown in GiB rounded to two decimals; for
                        // example "1610612736" becomes 1.5. A missing or non-numeric size throws
                        // and stops loading.
                        decimal size = Math.Round(Convert.ToDecimal(candidate_disk.GetAttribute("size")) / (1024 * 1024 * 1024), 2);
                        string number = candidate_disk.GetAttribute("number");
                        // The live label and group replace the stored ones for this row.
                        label = candidate_disk.GetAttribute("label");
                        diskgroup = candidate_disk.GetAttribute("group");
                        List<string> volids = new List<string>();
                        List<string> volumes = new List<string>();
                        XmlNode partlist = candidate_disk.SelectSingleNode("parts");
                        // Each distinct volid is added once, and its mount paths are appended from
                        // _volumes when known. For example, parts with volid v1, v1, v2, where
                        // only v1 maps to /data, give VolumeIDs "v1,v2" and Volumes "/data".
                        if (partlist != null && partlist.HasChildNodes)
                        {
                            foreach (XmlElement part in partlist.ChildNodes)
                            {
                                string volid = part.GetAttribute("volid");
                                if (!String.IsNullOrEmpty(volid))
                                {
                                    if (!volids.Contains(volid))
                                    {
                                        volids.Add(volid);
                                        if (_volumes.ContainsKey(volid))
                                        {
                                            foreach (string volume in _volumes[volid])
                                            {
                                                volumes.Add(volume);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        //Build Row Data
                        GridRow row = new GridRow();
                        Entry diskidStruct = new Entry();
                        Entry diskllabel = new Entry();
                        Entry scsi = new Entry();
                        Entry disksize = new Entry();
                        Entry disknumber = new Entry();
                        Entry diskgrp = new Entry();
                        Entry diskids = new Entry();
                        Entry volnames = new Entry();
                        Entry defaultbox = new Entry();
                        defaultbox.isCheckbox = true;
                        defaultbox.isChecked = CheckState.TRUE;
                        diskidStruct.text = id;
                        diskllabel.text = label;
                        scsi.text = scsipath;
                        disksize.text = size.ToString();
                        disknumber.text = number;
                        diskgrp.text = diskgroup;
                        diskids.text = String.Join(",", volids);
                        volnames.text = String.Join(", ", volumes);
                        diskidStruct.icon_class = diskllabel.icon_class = col3;
                        scsi.icon_class = disksize.icon_class = disknumber.icon_class = diskgrp.icon_class = diskids.icon_class = volnames.icon_class = col1;
                        // Preselection rules: no group leaves the box clear; "VHOST:" plus
                        // VhostName, in any letter case, checks it; any other group marks it
                        // INVALID so that ClickAll skips it. For VhostName web1, group vhost:WEB1
                        // is checked and VHOST:db is INVALID.
                        if (String.IsNullOrEmpty(diskgroup))
                        {
                            defaultbox.isChecked = CheckState.FALSE;
                        }
                        else
                        {
                            if (diskgroup.Equals("VHOST:" + VhostName, StringComparison.OrdinalIgnoreCase))
                            {
                                defaultbox.isChecked = CheckState.TRUE;
                            }
                            else
                            {
                                defaultbox.isChecked = CheckState.INVALID; // in another vhost's group
                            }
                        }
                        defaultbox.icon_class = col1;
                        // A click flips TRUE to FALSE and any other state, INVALID included, to
                        // TRUE, then marks the dialog as changed and re-renders; the closure
                        // captures this row's own Entry.
                        defaultbox.onclick = () =>
                        {
                            defaultbox.isChecked = defaultbox.isChecked == CheckState.TRUE ? CheckState.FALSE : CheckState.TRUE;
                            this.NoChange = false;
                            StateHasChanged();
                        };

                        row.CellValue.Add(defaultbox);
                        row.CellValue.Add(diskidStruct);
                        row.CellValue.Add(diskllabel);
                        row.CellValue.Add(scsi);
                        row.CellValue.Add(disksize);
                        row.CellValue.Add(disknumber);
                        row.CellValue.Add(diskgrp);
                        row.CellValue.Add(diskids);
                        row.CellValue.Add(volnames);
                        dataList.Rows.Add(row);
                        DlgAddDiskgroup.disks diskm = new DlgAddDiskgroup.disks
                        {
                            DiskID = id,
                            Label = label,
                            SCSI = scsipath,
                            Size = size.ToString(),
                            DiskNum = number,
                            Group = diskgroup,
                            VolID = String.Join(",", volids),
                            Volumes = String.Join(", ", volumes)
                        };
                    }
                    else
                    {
                        // The disk is known only from the stored document, so the details the live
                        // reply would give are shown as UNKNOWN and the size as 0, while the label
                        // and group come from the stored attributes.
                        GridRow row = new GridRow();
                        Entry diskidStruct = new Entry();
                        Entry diskllabel = new Entry();
                        Entry scsi = new Entry();
                        Entry disksize = new Entry();
                        Entry disknumber = new Entry();
                        Entry diskgrp = new Entry();
                        Entry diskids = new Entry();
                        Entry volids = new Entry();
                        Entry defaultbox = new Entry();
                        defaultbox.isCheckbox = true;
                        // Same preselection rule as the matched branch, written as a single
                        // expression.
                        defaultbox.isChecked = String.IsNullOrEmpty(diskgroup) ? CheckState.FALSE : diskgroup.Equals("VHOST:" + VhostName, StringComparison.OrdinalIgnoreCase) ? CheckState.TRUE : CheckState.INVALID;
                        defaultbox.onclick = () =>
                        {
                            defaultbox.isChecked = defaultbox.isChecked == CheckState.TRUE ? CheckState.FALSE : CheckState.TRUE;
                            this.NoChange = false;
                            StateHasChanged();
                        };
                        diskidStruct.text = diskid;
                        diskllabel.text = label;
                        scsi.text = "UNKNOWN";
                        disksize.text = "0";
                        disknumber.text = "UNKNOWN";
                        diskgrp.text = diskgroup;
                        diskids.text = "UNKNOWN";
                        volids.text = "UNKNOWN";

                        row.CellValue.Add(defaultbox);
                        row.CellValue.Add(diskidStruct);
                        row.CellValue.Add(diskllabel);
                        row.CellValue.Add(scsi);
                        row.CellValue.Add(disksize);
                        row.CellValue.Add(disknumber);
                        row.CellValue.Add(diskgrp);
                        row.CellValue.Add(diskids);
                        row.CellValue.Add(volids);
                        dataList.Rows.Add(row);
                        DlgAddDiskgroup.disks diskm = new DlgAddDiskgroup.disks
                        {
                            DiskID = diskid,
                            Label = label,
                            SCSI = "UNKNOWN",
                            Size = "0",
                            DiskNum = "UNKNOWN",
                            Group = diskgroup,
                            VolID = "UNKNOWN",
                            Volumes = "UNKNOWN",
                            Selected = true
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "");
            }
            // Runs after success and after a logged failure, so the grid always shows whatever was
            // built.
            StateHasChanged();
        }

        /// <summary>
        /// Toggles every row whose checkbox is not INVALID, so rows belonging to another group keep
        /// their state. The first call checks all eligible rows and the next one clears them,
        /// regardless of any single-row clicks made in between.
        /// </summary>
        internal void ClickAll()
        {
            if (clickall)
            {
                foreach (GridRow row in dataList.Rows.Where(r => r.CellValue[0].isChecked != CheckState.INVALID))
                {
                    row.CellValue[0].isChecked = CheckState.FALSE;
                }
            }
            else
            {
                foreach (GridRow row in dataList.Rows.Where(r => r.CellValue[0].isChecked != CheckState.INVALID))
                {
                    row.CellValue[0].isChecked = CheckState.TRUE;
                }
            }
            clickall = !clickall;
            // Keeps the header checkbox in step with the bulk state.
            dataList.Headers[0].isChecked = clickall;
            this.NoChange = false;
            StateHasChanged();
        }

        /// <summary>
        /// Sends the full set of rows left checked, not a difference from the starting state.
        /// </summary>
        internal async void ManageDisk()
        {
            try
            {
                List<string> partitiondisks = new List<string>();
                foreach (GridRow row in dataList.Rows)
                {
                    // Only TRUE counts; FALSE and INVALID rows are left out.
                    if (row.CellValue[0].isChecked == CheckState.TRUE)
                    {
                        var thedisk = new disks
                        {
                            DiskID = row.CellValue[1].text,
                            Label = row.CellValue[2].text,
                            SCSI = row.CellValue[3].text,
                            Size = row.CellValue[4].text,
                            DiskNum = row.CellValue[5].text,
                            Group = row.CellValue[6].text,
                            VolID = row.CellValue[7].text,
                            Volumes = row.CellValue[8].text,
                            Selected = true
                        };
                        partitiondisks.Add(thedisk.DiskID);
                    }
                }
                DxComMessage msg = new DxComMessage();
                msg.Action = "vhost-set-diskgroup";
                msg.Params.Add(VhostName);
                // Ids are joined with a pipe, so checked d1 and d3 give "d1|d3"; with nothing
                // checked, an empty string is sent.
                msg.Params.Add(String.Join("|", partitiondisks));
                DxComMessage reply = await App.Serv.ExecuteCommandAsync(msg);
                // Any nonzero status is shown as a warning and zero as a success, both using
                // reply.Params[0] as the message text.
                if (reply.Status != 0)
                {
                    App.AddNotification(reply.Params[0], "Storage Managment", NotificationList.Severity.Warning);
                }
                else
                {
                    App.AddNotification(reply.Params[0], "Storage Managment", NotificationList.Severity.Success);
                }
                // Closing happens inside the try, so a failed send or a reply without a message
                // logs the error and leaves the dialog open.
                HideModal();
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "");
            }
        }

        /// <summary>
        /// Closes the dialog by asking App to remove the component registered under this type; used
        /// by Cancel and after a send.
        /// </summary>
        private void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }
    }
}
