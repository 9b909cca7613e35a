/*
 * Shows a modal dialog for growing a volume by a chosen number of megabytes and sends the request
 * to the server. OnInitialized resolves the disk from DiskName, derives the largest allowed size
 * from the disk's free space and sets the title. BuildRenderTree shows the read-only maximum and
 * minimum and keeps a number box and a range slider in step through TextSlider and SliderChanged,
 * which both write sliderValue and VolumeSize. The OK button runs ExtendDisk, which sends
 * sliderValue converted to bytes, reports the outcome as a notification and closes the dialog
 * through HideModal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DxWebAdmin.Shared
{
    public class DlgExtendVolume : ComponentBase
    {
        private string title = "";
        /// <summary>
        /// sliderValue is the size ExtendDisk actually sends, in MiB; VolumeSize mirrors it for the
        /// number box. Both start at 8 and are replaced in OnInitialized when free space for the
        /// disk is known.
        /// </summary>
        public long sliderValue = 8;
        /// <summary>
        /// maxSize is the slider's upper bound and the clamp limit in TextSlider, while MaxVolume
        /// is only displayed; OnInitialized sets both to the same value.
        /// </summary>
        public long maxSize = 1000;
        public long minSize = 8;
        /// <summary>
        /// Stays a default DxDisk when DiskName is empty or not found among the disk groups, and
        /// its ID is then what the free-space lookup and the title use.
        /// </summary>
        public DxDisk _disk = new DxDisk();
        public long MinVolSize = 8;
        public long MaxVolume = 1000;
        public long VolumeSize = 1000;
        public string Optional = "";

        [Obfuscation(Feature = "renaming", Exclude = true)]   // To keep property name the same in release mode
        [Parameter] public string? DiskName { get; set; }

        [Obfuscation(Feature = "renaming", Exclude = true)]   // To keep property name the same in release mode
        [Parameter] public string? VolumeID { get; set; }

        public Dictionary<string, Tuple<string, bool, bool>> _fs = new Dictionary<string, Tuple<string, bool, bool>>();

        public bool frmtActive = false;

        public FormatVolumeInfo fvi;

        /// <summary>
        /// Sequence numbers mark fixed positions that Blazor uses to diff one render against the
        /// next, so each element must keep the same number across renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.AddMarkupContent(4, "<div class=\"bodyHeader\"><p>Specify Extend Size</p>\r\n<p>Choose extend-by size between minimum and maximum values.</p></div>\r\n<p></p>\r\n");

                // Maximum size row
                body.OpenElement(5, "div");
                body.AddAttribute(6, "class", "row");
                body.AddMarkupContent(7, "<div class=\"col-7 popup-label\">Maximum disk space[MB]:</div>\r\n");
                body.OpenElement(8, "div");
                body.AddAttribute(9, "class", "col-3");
                body.OpenElement(10, "input");
                body.AddAttribute(11, "type", "text");
                body.AddAttribute(12, "role", "textbox");
                body.AddAttribute(13, "Text", MaxVolume.ToString());
                body.AddAttribute(14, "ReadOnly", "readonly");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(15, "\r\n<div class=\"col-2\"></div>");
                body.CloseElement();

                // Minimum size row
                body.OpenElement(17, "div");
                body.AddAttribute(18, "class", "row");
                body.AddMarkupContent(19, "<div class=\"col-7 popup-label\">Minimum disk space[MB]:</div>\r\n");
                body.OpenElement(20, "div");
                body.AddAttribute(21, "class", "col-3");
                body.OpenElement(22, "input");
                body.AddAttribute(23, "type", "text");
                body.AddAttribute(24, "role", "textbox");
                body.AddAttribute(25, "Text", MinVolSize.ToString());
                body.AddAttribute(26, "ReadOnly", "readonly");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(27, "\r\n<div class=\"col-2\"></div>");
                body.CloseElement();

                // Selected size row
                body.OpenElement(29, "div");
                body.AddAttribute(30, "class", "row");
                body.AddMarkupContent(31, "<div class=\"col-7 popup-label\">Selected disk space[MB]:</div>\r\n");
                body.OpenElement(32, "div");
                body.AddAttribute(33, "class", "col-3");
                body.OpenElement(34, "input");
                body.AddAttribute(35, "type", "number");
                body.AddAttribute(36, "role", "spinbutton");
                body.AddAttribute(37, "value", VolumeSize);
                // Parsed input goes through TextSlider, which clamps it; text that does not parse
                // as a long is ignored and the previous size stays.
                body.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { if (long.TryParse(e.Value?.ToString(), out long v)) TextSlider(v); }));
                body.AddAttribute(39, "TValue", "long");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(40, "\r\n<div class=\"col-2\"></div>");
                body.CloseElement();

                // Slider row
                body.OpenElement(42, "div");
                body.AddAttribute(43, "class", "row");
                body.OpenElement(44, "div");
                body.AddAttribute(45, "class", "col-2 popup-label");
                body.AddContent(46, MinVolSize);
                body.CloseElement();
                body.OpenElement(48, "div");
                body.AddAttribute(49, "class", "col-8");
                body.OpenElement(50, "input");
                body.AddAttribute(51, "type", "range");
                body.AddAttribute(52, "role", "slider");
                body.AddAttribute(53, "TValue", "long");
                body.AddAttribute(54, "value", sliderValue);
                body.AddAttribute(55, "max", maxSize);
                body.AddAttribute(56, "min", minSize);
                // The if guards only the assignment: SliderChanged runs even when parsing fails,
                // copying the unchanged sliderValue back into VolumeSize.
                body.AddAttribute(57, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { if (long.TryParse(e.Value?.ToString(), out long v)) sliderValue = v; SliderChanged(); }));
                body.CloseElement();
                body.CloseElement();
                body.OpenElement(59, "div");
                body.AddAttribute(60, "class", "col-2");
                body.AddContent(61, maxSize);
                body.CloseElement();
                body.CloseElement();
            }));
            builder.AddAttribute(62, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(63, "button");
                // frmtActive disables this button once ExtendDisk has started, matching the guard
                // at the top of that method.
                footer.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExtendDisk));
                footer.AddAttribute(65, "Loading", frmtActive);
                footer.AddAttribute(66, "Disabled", frmtActive);
                footer.AddContent(67, "OK");
                footer.CloseElement();
                footer.AddMarkupContent(68, " ");
                footer.OpenElement(69, "button");
                footer.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(71, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Free space comes from App.Serv._freedisks in bytes and is reduced to whole MiB minus 2.
        /// Example: 10,737,418,240 bytes is 10,240 MiB, so 10,238 becomes maxSize, sliderValue,
        /// VolumeSize and MaxVolume. Without an entry for the disk the defaults of 1000 remain.
        /// </summary>
        protected override void OnInitialized()
        {
            if (!String.IsNullOrEmpty(DiskName))
            {
                if (App.Serv.cDiskgroups.ContainsKey(DiskName))
                {
                    _disk = (DxDisk)App.Serv.cDiskgroups[DiskName];
                }
                if (App.Serv._freedisks.ContainsKey(_disk.ID))
                {
                    maxSize = sliderValue = (long)(App.Serv._freedisks[_disk.ID] / (1024 * 1024) - 2);
                    VolumeSize = MaxVolume = maxSize;
                }
            }
            title = DiskName + "(" + _disk.ID + ")";
            base.OnInitialized();
        }

        /// <summary>
        /// The frmtActive guard makes a second click while the request is pending return at once;
        /// the flag is not cleared because the dialog closes afterwards in both outcomes.
        /// </summary>
        private async void ExtendDisk()
        {
            if (frmtActive)
            {
                return;
            }
            frmtActive = true;
            DxComMessage cmd = new DxComMessage();
            cmd.Action = "extend-volume";
            // Slider units are MiB, so 100 becomes 104,857,600 bytes. The second parameter joins
            // the disk ID and that byte count with a comma.
            ulong diskSize = (ulong)(sliderValue * (1024 * 1024));
            cmd.Params.Add(VolumeID);
            cmd.Params.Add(_disk.ID + "," + diskSize.ToString());

            DxComMessage msg = await App.Serv.ExecuteCommandAsync(cmd);
            if (msg.Status == 0)
            {
                App.AddNotification("Volume extended successfully", "Storage Maintenance", NotificationList.Severity.Success);
                App.Serv.UpdateParent();
            }
            else
            {
                // Indexing Params[0] means a reply with a non-zero status must carry at least one
                // parameter.
                App.AddNotification("Extend Volume failed \n" + msg.Params[0], "Storage Maintenance", NotificationList.Severity.Warning);
            }
            HideModal();
        }

        private void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }

        /// <summary>
        /// Clamps a typed size to the range 8..maxSize and writes it to both VolumeSize and
        /// sliderValue. With maxSize 10,238: 500 stays 500, 3 becomes 8, and 20,000 becomes 10,238.
        /// </summary>
        public void TextSlider(long val)
        {
            if (val >= 8 && val <= maxSize)
            {
                VolumeSize = val;
                sliderValue = val;
                return;
            }
            if (val <= 8)
            {
                VolumeSize = 8;
                sliderValue = 8;
                return;
            }
            VolumeSize = maxSize;
            sliderValue = maxSize;
        }

        /// <summary>
        /// Unlike TextSlider this does no clamping; it relies on the range input's min and max.
        /// </summary>
        public void SliderChanged()
        {
            VolumeSize = sliderValue;
        }
    }
}
