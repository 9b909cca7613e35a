/*
 * Shows a modal dialog for shrinking one volume, chosen by VolumeID, and sends a "shrink-volume"
 * command with the chosen size. OnInitialized sets the title, picks a file-system default by
 * server OS, and derives the slider's upper bound in MB from App.Serv._volumes. The number box and
 * the range slider then keep VolumeSize, sliderValue and ReclaimedVolSize in step through
 * TextSlider and SliderChanged. OK runs CreateDisk, which converts sliderValue back to bytes,
 * reports the outcome as a notification, refreshes the parent on success and closes the dialog.
 * UpdateExecutingCommand builds a parameter string into _formatparameters, for non-Linux servers
 * only.
 */
using ObtaLio;
using DxWebAdmin.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DxWebAdmin.Shared

{
    public class DlgShrinkVolume : ComponentBase {
        public bool Compression = false;
        public FormatVolumeInfo fvi;

        string title = "";
        [Parameter]
        public string VolumeName { get; set; } = "";
        [Parameter]
        public string VolumeID { get; set; } = "";
        /// <summary>
        /// Slider position in MB. CreateDisk sends this value as the target size, not VolumeSize.
        /// </summary>
        public long sliderValue = 8;
        /// <summary>
        /// Upper slider bound in MB, replaced in OnInitialized by the volume's size. The 1000 and 8
        /// defaults stay when VolumeID is empty or unknown.
        /// </summary>
        public long maxSize = 1000;
        public long minSize = 8;



        public bool QuickFormat = true;
        public DxDisk _disk = new DxDisk();
        public bool frmtActive = false;

        /// <summary>
        /// Text shown as the freed space, recomputed by SliderChanged as maxSize minus sliderValue.
        /// </summary>
        public string ReclaimedVolSize = "0";
        public long MaxVolume = 1000;
        public long MinVolume = 8;
        public long VolumeSize = 1000;
        public string blockSize = "";

        public string Optional = "";
        public string VolumeLabel = "";
        public List<string> fileSystems = new List<string>();
        public string FileSystem = "";
        public List<string> _blocksize = new List<string>() { "512", "1024", "2048", "4096", "8192", "16K", "32K", "64K" };
        public string _formatparameters = string.Empty;
        public Dictionary<string, Tuple<string, bool, bool>> _fs = new Dictionary<string, Tuple<string, bool, bool>>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                body.AddMarkupContent(4, "<div class=\"bodyHeader\"><p>Specify Volume Size</p><p>Choose the disk space value to reclaim/shrink.</p></div><p></p>");

                body.OpenElement(5, "div");
                body.AddAttribute(6, "class", "row");
                body.AddMarkupContent(7, "<div class=\"col-7 popup-label\">Current disk space[MB]:</div>");
                body.OpenElement(8, "div");
                body.AddAttribute(9, "class", "col-3");
                body.OpenElement(10, "input");
                body.AddAttribute(11, "type", "text");
                body.AddAttribute(12, "role", "textbox");
                // Read-only display of the volume's full size in MB.
                body.AddAttribute(13, "value", MaxVolume.ToString());
                body.AddAttribute(14, "readonly", "readonly");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(15, "<div class=\"col-2\"></div>");
                body.CloseElement();

                body.OpenElement(17, "div");
                body.AddAttribute(18, "class", "row");
                body.AddMarkupContent(19, "<div class=\"col-7 popup-label\">After reclamed space[MB]:</div>");
                body.OpenElement(20, "div");
                body.AddAttribute(21, "class", "col-3");
                body.OpenElement(22, "input");
                body.AddAttribute(23, "type", "text");
                body.AddAttribute(24, "role", "textbox");
                body.AddAttribute(25, "readonly", "readonly");
                body.AddAttribute(26, "value", BindConverter.FormatValue(ReclaimedVolSize));
                body.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => ReclaimedVolSize = value, ReclaimedVolSize));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(28, "<div class=\"col-2\"></div>");
                body.CloseElement();

                body.OpenElement(30, "div");
                body.AddAttribute(31, "class", "row");
                body.AddMarkupContent(32, "<div class=\"col-7 popup-label\">Reclaimed disk space[MB]:</div>");
                body.OpenElement(33, "div");
                body.AddAttribute(34, "class", "col-3");
                body.OpenElement(35, "input");
                body.AddAttribute(36, "type", "number");
                body.AddAttribute(37, "role", "spinbutton");
                body.AddAttribute(38, "value", VolumeSize);
                // Typed values are parsed first. An unparseable entry leaves VolumeSize as it was.
                // TextSlider then clamps the value into range and moves the slider to match.
                body.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    if (long.TryParse(e.Value?.ToString(), out long size))
                        VolumeSize = size;
                    TextSlider();
                }));
                body.AddAttribute(40, "TValue", "long");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(41, "<div class=\"col-2\"></div>");
                body.CloseElement();

                body.OpenElement(43, "div");
                body.AddAttribute(44, "class", "row");
                body.OpenElement(45, "div");
                body.AddAttribute(46, "class", "col-2 popup-label");
                body.AddContent(47, MinVolume);
                body.CloseElement();
                body.OpenElement(49, "div");
                body.AddAttribute(50, "class", "col-8");
                body.OpenElement(51, "input");
                body.AddAttribute(52, "type", "range");
                body.AddAttribute(53, "value", sliderValue);
                body.AddAttribute(54, "max", maxSize);
                body.AddAttribute(55, "min", minSize);
                body.AddAttribute(56, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    if (long.TryParse(e.Value?.ToString(), out long size))
                        sliderValue = size;
                    SliderChanged();
                }));
                body.CloseElement();
                body.CloseElement();
                body.OpenElement(58, "div");
                body.AddAttribute(59, "class", "col-2");
                body.AddContent(60, MaxVolume);
                body.CloseElement();
                body.CloseElement();
            }));
            builder.AddAttribute(61, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(62, "button");
                footer.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateDisk));
                // frmtActive disables OK while a shrink is running. CreateDisk also checks it to
                // ignore repeated clicks.
                footer.AddAttribute(64, "Loading", frmtActive);
                footer.AddAttribute(65, "disabled", frmtActive);
                footer.AddContent(66, "OK");
                footer.CloseElement();
                footer.OpenElement(68, "button");
                footer.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(70, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            title = VolumeName + "(" + VolumeID + ")";
            blockSize = "4096";
            // The file-system default follows the server OS. _islinux also decides whether
            // UpdateExecutingCommand builds anything.
            _islinux = App.ServerConn.OS == DxOS.LINUX;
            if (_islinux)
            {
                FileSystem = "EXT4";
            }
            else
            {
                FileSystem = "NTFS";
            }


            // Without a VolumeID present in _volumes, the defaults stay: a range of 8 to 1000 MB.
            if (!String.IsNullOrEmpty(VolumeID))
            {
               if (App.Serv._volumes.ContainsKey(VolumeID))
                {
                    // The stored size is reduced by 2 and divided by 1024*1024, and the cast
                    // truncates. Example: 10737418240 gives (10737418240 - 2) / 1048576 =
                    // 10239.99..., which becomes 10239 MB for the maximum, the slider and the size
                    // box.
                    decimal data = (App.Serv._volumes[VolumeID] - 2);
                  sliderValue = maxSize = (int)(data / (1024 * 1024));
                    VolumeSize = MaxVolume = maxSize;

                }
            }


            // Runs after FileSystem and blockSize are set, because it reads them.
            UpdateExecutingCommand();

            base.OnInitialized();
        }
        /// <summary>
        /// Sends the shrink request once. frmtActive blocks a second call while the first is still
        /// awaiting.
        /// </summary>
        async void CreateDisk()
        {
            if (frmtActive)
                return;
            frmtActive = true;
            DxComMessage cmd = new DxComMessage();
            cmd.Action = "shrink-volume";

            // Converts MB back to bytes. A sliderValue of 2048 gives 2048 * 1048576 = 2147483648.
            // The multiplication is done in long before the cast to UInt64.
            UInt64 bytecount = (UInt64)(sliderValue * (1024 * 1024));

            cmd.Params.Add(VolumeID);
            cmd.Params.Add(bytecount.ToString());
            DxComMessage resp = await App.Serv.ExecuteCommandAsync(cmd);
            // On success the parent view is asked to refresh. On failure the first response
            // parameter is appended to the notification as the error detail.
            if (resp.Status == (int)ReturnCode.Success)
            {
                App.AddNotification("Volume shrink successfull", "Storage Maintenance", NotificationList.Severity.Success);
                App.Serv.UpdateParent();
            }
            else
                App.AddNotification("shrink Volume failed \n" + resp.Params[0], "Storage Maintenance", NotificationList.Severity.Warning);
            // Closes after either outcome, with frmtActive still true.
            HideModal();

        }


        public bool _islinux = false;
        /// <summary>
        /// Non-Linux only. Fills _formatparameters with the file system, block size, optional /Q
        /// and /C switches and the Optional text. With the defaults NTFS, 4096 and quick format,
        /// the result is "/FS:NTFS /Y /A:4096 /Q ". On Linux _formatparameters is left unchanged.
        /// </summary>
        void UpdateExecutingCommand()
        {
            if (!_islinux)
            {
                _formatparameters = string.Format("/FS:{0} /Y /A:{2}{3}{4} {5}", FileSystem, VolumeLabel, FormatBlockSize(blockSize), QuickFormat ? " /Q" : "", Compression ? " /C" : "", Optional);
            }
        }
        /// <summary>
        /// Maps a byte count to the notation used in the parameter string: 16384 gives "16K" and
        /// 65536 gives "64K". Values without a case, such as 4096, are returned as given. Text that
        /// does not parse, or parses to 0, yields "4096".
        /// </summary>
        string FormatBlockSize(string bs)
        {
            Int64 number;
            Int64.TryParse(bs, out number);
            switch (number)
            {
                case 0:
                    return "4096";
                case 16384:
                    return "16K";
                case 32768:
                    return "32K";
                case 65536:
                    return "64K";
                case 131072:
                    return "128K";
                case 262144:
                    return "256K";
                case 524288:
                    return "512K";
                default:
                    return bs;
            }
        }

        internal void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }
        /// <summary>
        /// Clamps the typed size into 8..maxSize and copies it to the slider. With maxSize 10239, 5
        /// becomes 8, 20000 becomes 10239 and 5000 stays. ReclaimedVolSize is not updated here.
        /// </summary>
        internal void TextSlider()
        {
            long data = VolumeSize;
            if (data >= 8 && data <= maxSize)
            {
                VolumeSize = data;
                sliderValue = data;
            }
            else
            {
                if (data <= 8)
                {
                    VolumeSize = 8;
                    sliderValue = 8;
                }
                else
                {
                    VolumeSize = maxSize;
                    sliderValue = maxSize;
                    
                }
            }
        }
        /// <summary>
        /// Freed space is the gap between the full size and the slider. With maxSize 10239 and the
        /// slider at 8000, it shows 2239, and the size box takes 8000.
        /// </summary>
        internal void SliderChanged()
        {
            long data = maxSize - sliderValue;
            ReclaimedVolSize = data.ToString();
            VolumeSize = sliderValue;
        }

    }
}
