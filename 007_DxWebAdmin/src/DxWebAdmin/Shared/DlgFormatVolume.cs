/*
 * Shows a modal dialog that collects format settings for a volume and prepares the matching server
 * command. OnInitialized sets defaults from the server OS and asks the server, without awaiting,
 * for the supported file systems; the XML reply fills _fs and fileSystems and triggers a
 * re-render. Picking a file system in the select runs updateFileSystem, which swaps the block-size
 * list and enables or disables the quick-format and compression toggles. OK runs formatDisk, which
 * builds a FormatVolumeInfo, picks the newest format command the cluster supports and hands it to
 * a yes/no confirmation before closing the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Xml;

namespace DxWebAdmin.Shared
{
    public class DlgFormatVolume : ComponentBase
    {
        /// <summary>
        /// True enables the matching control: updateFileSystem sets NoComp and NoQF from the
        /// selected file system's compression and quick-format flags, and each button is disabled
        /// while its flag is false.
        /// </summary>
        private bool NoComp = true;
        private bool NoQF = true;
        private bool Compression = false;
        private bool QuickFormat = true;
        private string blockSize = "";
        private string Optional = "";
        private List<string> fileSystems = new List<string>();
        private string FileSystem = "";
        /// <summary>
        /// These are the choices shown in the block-size select. updateFileSystem replaces them
        /// with the selected file system's comma-separated list, and formatDisk turns entries with
        /// a K suffix into numbers.
        /// </summary>
        private List<string> _blocksize = new List<string> { "512", "1024", "2048", "4096", "8192", "16K", "32K", "64K" };
        /// <summary>
        /// UpdateExecutingCommand builds this switch string. It stays empty on Linux servers and is
        /// sent as a command parameter only by format-volume-ex.
        /// </summary>
        private string _formatparameters = string.Empty;
        /// <summary>
        /// Keyed by the upper-cased file-system type; each value holds the comma-separated block
        /// sizes, whether compression is allowed and whether quick format is allowed, in that
        /// order.
        /// </summary>
        private Dictionary<string, Tuple<string, bool, bool>> _fs = new Dictionary<string, Tuple<string, bool, bool>>();
        private bool frmtActive = false;
        /// <summary>
        /// OnInitialized sets this once from the connected server's OS; it picks the default file
        /// system and decides whether UpdateExecutingCommand builds a switch string.
        /// </summary>
        bool _islinux;
        public FormatVolumeInfo fvi;

        [Obfuscation(Feature = "renaming", Exclude = true)]   // To keep property name the same in release mode
        [Parameter] public string? VolumeID { get; set; }

        [Obfuscation(Feature = "renaming", Exclude = true)]   // To keep property name the same in release mode
        [Parameter] public string? VolumeLabel { get; set; }

        /// <summary>
        /// The two branches of the file-system row and of each checkbox row use different sequence
        /// numbers so Blazor's diffing can tell which branch was rendered.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", "Format Volume");
            builder.AddAttribute(3, "Body", (RenderFragment)(body =>
            {
                // Volume ID row
                body.OpenElement(4, "div");
                body.AddAttribute(5, "class", "row");
                body.AddMarkupContent(6, "<div class=\"col-4 popup-label\">VolumeID:</div>\r\n");
                body.OpenElement(7, "div");
                body.AddAttribute(8, "class", "col-7");
                body.OpenElement(9, "input");
                body.AddAttribute(10, "type", "text");
                body.AddAttribute(11, "role", "textbox");
                body.AddAttribute(12, "readonly", "readonly");
                body.AddAttribute(13, "value", BindConverter.FormatValue(VolumeID));
                body.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, value => VolumeID = value, VolumeID));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(15, "\r\n<div class=\"col-1\"></div>");
                body.CloseElement();

                // Volume label row
                body.OpenElement(17, "div");
                body.AddAttribute(18, "class", "row");
                body.AddMarkupContent(19, "<div class=\"col-4 popup-label\">Volume Label:</div>\r\n");
                body.OpenElement(20, "div");
                body.AddAttribute(21, "class", "col-7");
                body.OpenElement(22, "input");
                body.AddAttribute(23, "type", "text");
                body.AddAttribute(24, "role", "textbox");
                body.AddAttribute(25, "value", BindConverter.FormatValue(VolumeLabel));
                body.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => VolumeLabel = value, VolumeLabel));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(27, "\r\n<div class=\"col-1\"></div>");
                body.CloseElement();

                // File system row
                body.OpenElement(29, "div");
                body.AddAttribute(30, "class", "row");
                body.AddMarkupContent(31, "<div class=\"col-4 popup-label\">File System:</div>\r\n");
                body.OpenElement(32, "div");
                body.AddAttribute(33, "class", "col-7");
                // A select appears only when the server reported more than one file system.
                // Otherwise a read-only box shows FileSystem, which until a selection is the OS
                // default from OnInitialized.
                if (fileSystems.Count > 1)
                {
                    body.OpenElement(34, "select");
                    body.AddAttribute(35, "TValue", "string");
                    body.AddAttribute(36, "value", BindConverter.FormatValue(FileSystem));
                    body.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, value => updateFileSystem(value), FileSystem));
                    body.SetUpdatesAttributeName("value");
                    // GetFormatOptions fills the options' source, _fs.Keys, together with
                    // fileSystems, so the count test above and the option list agree.
                    foreach (string fs in _fs.Keys)
                    {
                        body.OpenElement(38, "option");
                        body.AddAttribute(39, "value", fs);
                        // C# gives the foreach variable a fresh instance per iteration, so each
                        // option's callback passes its own file-system name.
                        body.AddAttribute(40, "onselect", EventCallback.Factory.Create<EventArgs>(this, args => updateFileSystem(fs)));
                        body.AddContent(41, fs);
                        body.CloseElement();
                    }
                    body.CloseElement();
                }
                else
                {
                    body.OpenElement(42, "input");
                    body.AddAttribute(43, "type", "text");
                    body.AddAttribute(44, "role", "textbox");
                    body.AddAttribute(45, "ReadOnly", "true");
                    body.AddAttribute(46, "value", BindConverter.FormatValue(FileSystem));
                    body.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, value => FileSystem = value, FileSystem));
                    body.SetUpdatesAttributeName("value");
                    body.CloseElement();
                }
                body.CloseElement();
                body.AddMarkupContent(48, "\r\n<div class=\"col-1\"></div>");
                body.CloseElement();

                // Block size row
                body.OpenElement(50, "div");
                body.AddAttribute(51, "class", "row");
                body.AddMarkupContent(52, "<div class=\"col-4 popup-label\">Block Size:</div>\r\n");
                body.OpenElement(53, "div");
                body.AddAttribute(54, "class", "col-7");
                body.OpenElement(55, "select");
                // This binds the raw string, so blockSize may hold forms like "16K" that
                // formatDisk and FormatBlockSize convert later.
                body.AddAttribute(56, "value", BindConverter.FormatValue(blockSize));
                body.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, value => blockSize = value, blockSize));
                body.SetUpdatesAttributeName("value");
                foreach (string size in _blocksize)
                {
                    body.OpenElement(58, "option");
                    body.AddAttribute(59, "value", size);
                    body.AddContent(60, size);
                    body.CloseElement();
                }
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(61, "\r\n<div class=\"col-1\"></div>");
                body.CloseElement();

                // Optional parameters row
                body.OpenElement(63, "div");
                body.AddAttribute(64, "class", "row");
                body.AddMarkupContent(65, "<div class=\"col-4 popup-label\">Optional:</div>\r\n");
                body.OpenElement(66, "div");
                body.AddAttribute(67, "class", "col-7");
                body.OpenElement(68, "input");
                body.AddAttribute(69, "type", "text");
                body.AddAttribute(70, "role", "textbox");
                body.AddAttribute(71, "value", BindConverter.FormatValue(Optional));
                body.AddAttribute(72, "onchange", EventCallback.Factory.CreateBinder(this, value => Optional = value, Optional));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(73, "\r\n<div class=\"col-1\"></div>");
                body.CloseElement();

                // Quick format row
                body.OpenElement(75, "div");
                body.AddAttribute(76, "class", "row");
                body.AddMarkupContent(77, "<div class=\"col-4 popup-label\"></div>\r\n");
                body.OpenElement(78, "div");
                body.AddAttribute(79, "class", "col-7");
                body.OpenElement(80, "button");
                body.AddAttribute(81, "id", "BtnQuickFormat");
                body.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QuickFormat = !QuickFormat));
                body.AddAttribute(83, "class", "check-button");
                // Disabled when the selected file system does not allow quick format. The toggle
                // itself does not check NoQF, so QuickFormat keeps whatever value it had when the
                // file system changed.
                body.AddAttribute(84, "disabled", !NoQF);
                if (QuickFormat)
                {
                    body.AddMarkupContent(85, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
                }
                else
                {
                    body.AddMarkupContent(86, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
                }
                body.AddMarkupContent(87, "&nbsp;&nbsp;Quick Format");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(88, "\r\n<div class=\"col-1\"></div>");
                body.CloseElement();

                // Compression row
                body.OpenElement(90, "div");
                body.AddAttribute(91, "class", "row");
                body.AddMarkupContent(92, "<div class=\"col-4 popup-label\"></div>\r\n");
                body.OpenElement(93, "div");
                body.AddAttribute(94, "class", "col-7");
                body.OpenElement(95, "button");
                body.AddAttribute(96, "id", "BtnCompression");
                body.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Compression = !Compression));
                body.AddAttribute(98, "class", "check-button");
                body.AddAttribute(99, "Color", "Color.None");
                body.AddAttribute(100, "Disabled", !NoComp);
                if (Compression)
                {
                    body.AddMarkupContent(101, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
                }
                else
                {
                    body.AddMarkupContent(102, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
                }
                body.AddMarkupContent(103, "&nbsp;&nbsp;Enable Compression");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(104, "\r\n<div class=\"col-1\"></div>");
                body.CloseElement();
            }));
            builder.AddAttribute(105, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(106, "button");
                footer.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, formatDisk));
                footer.AddAttribute(108, "Loading", frmtActive);
                footer.AddAttribute(109, "Disabled", frmtActive);
                footer.AddContent(110, "OK");
                footer.CloseElement();
                footer.AddMarkupContent(111, " ");
                footer.OpenElement(112, "button");
                footer.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
                footer.AddContent(114, "Cancel");
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// GetFormatOptions is async void and not awaited, so OnInitialized and
        /// UpdateExecutingCommand finish with the defaults set here; the reply later fills _fs and
        /// re-renders through StateHasChanged. The defaults are block size 4096, the label New Dx
        /// Volume when none is given, and EXT4 on Linux servers or NTFS otherwise.
        /// </summary>
        protected override void OnInitialized()
        {
            blockSize = "4096";
            if (String.IsNullOrEmpty(VolumeLabel))
            {
                VolumeLabel = "New Dx Volume";
            }
            _islinux = App.ServerConn.OS == DxOS.LINUX;
            if (_islinux)
            {
                FileSystem = "EXT4";
            }
            else
            {
                FileSystem = "NTFS";
            }
            GetFormatOptions();
            UpdateExecutingCommand();
            base.OnInitialized();
        }

        /// <summary>
        /// Expects XML whose document element contains fs elements with a type attribute and a
        /// format child carrying blocksizes, compression and quickformat attributes. A repeated
        /// type keeps its first entry, an fs without format is skipped, and a non-zero status
        /// leaves _fs empty. Any exception, including bool.Parse on a missing or non-boolean flag,
        /// is caught and logged; entries added before it stay in _fs, but fileSystems is not
        /// refreshed.
        /// </summary>
        private async void GetFormatOptions()
        {
            try
            {
                DxComMessage cmd = new DxComMessage();
                cmd.Action = "volume-get-format-options";
                cmd.Params.Add(VolumeID);
                DxComMessage msg = await App.Serv.ExecuteCommandAsync(cmd);

                if (msg.Status == 0)
                {
                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(msg.Params[0]);

                    // Get any FileSystem with a blocksize - key is the file system
                    foreach (XmlElement el in xml.DocumentElement.GetElementsByTagName("fs"))
                    {
                        string fs = el.GetAttribute("type").ToUpper();
                        if (!_fs.ContainsKey(fs))
                        {
                            XmlNode? node = el.SelectSingleNode("format");
                            if (node != null)
                            {
                                XmlElement n = (XmlElement)node;
                                string blocksizes = n.GetAttribute("blocksizes");
                                bool compress = bool.Parse(n.GetAttribute("compression"));
                                bool quickformat = bool.Parse(n.GetAttribute("quickformat"));
                                _fs.Add(fs, new Tuple<string, bool, bool>(blocksizes, compress, quickformat));
                            }
                        }
                    }
                    // Only fileSystems changes here. _blocksize and the two toggle flags keep
                    // their values until the user picks a file system and updateFileSystem runs.
                    fileSystems = _fs.Keys.ToList();
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
            }
        }

        /// <summary>
        /// This runs only on non-Linux servers. Example: NTFS, block size 4096, quick format on,
        /// compression off and no options give "/FS:NTFS /Y /A:4096 /Q " with a trailing space from
        /// the empty last argument. VolumeLabel fills no placeholder; format-volume-ex sends the
        /// label as its own parameter.
        /// </summary>
        private void UpdateExecutingCommand()
        {
            if (_islinux == false)
            {
                _formatparameters = String.Format("/FS:{0} /Y /A:{2}{3}{4} {5}",
                                                        FileSystem,
                                                        VolumeLabel,
                                                        FormatBlockSize(blockSize), // this should be cluster_size value
                                                        QuickFormat ? " /Q" : "",
                                                        Compression ? " /C" : "",
                                                        Optional );
            }
        }

        /// <summary>
        /// Turns a block size into the text used after /A:. Byte counts 16384 through 524288 become
        /// K forms, so 65536 gives 64K. A value of 0, which is also what a failed parse such as
        /// "16K" leaves, gives 4096, and other numbers such as 4096 come back unchanged.
        /// </summary>
        private string FormatBlockSize(string bs)
        {
            long i;
            long.TryParse(bs, out i);
            switch (i)
            {
                case 0:
                    return "4096";
                case 524288:
                    return "512K";
                case 262144:
                    return "256K";
                case 131072:
                    return "128K";
                case 65536:
                    return "64K";
                case 32768:
                    return "32K";
                case 16384:
                    return "16K";
                default:
                    return bs;
            }
        }

        private void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }

        /// <summary>
        /// Sets frmtActive, rebuilds the switch string from the current choices and collects
        /// everything in a FormatVolumeInfo. Both capability checks run before the choice:
        /// format-volume-ex2 is preferred, then format-volume-ex, then plain format-volume. The
        /// command is not sent here; it goes to App.SimpYesNo with the data-loss warning, and the
        /// dialog closes straight after.
        /// </summary>
        private async void formatDisk()
        {
            frmtActive = true;
            UpdateExecutingCommand();
            FormatVolumeInfo fvi = new FormatVolumeInfo();
            fvi.VolumeId = VolumeID;
            fvi.FileSystem = FileSystem;
            fvi.VolumeLabel = VolumeLabel;
            // Only 64K, 32K and 16K are mapped here; any other choice must be plain digits such as
            // "4096", or int.Parse throws.
            fvi.BlockSize = blockSize switch
            {
                "64K" => 65536,
                "32K" => 32768,
                "16K" => 16384,
                _ => int.Parse(blockSize),
            };
            fvi.QuickFormat = QuickFormat;
            fvi.Compression = Compression;
            fvi.Optional = Optional;
            fvi.Parameters = _formatparameters;

            DxComMessage cmd = new DxComMessage();

            bool ex2 = await App.Serv.CanSupportClusterCommand("format-volume-ex2");

            bool ex1 = await App.Serv.CanSupportClusterCommand("format-volume-ex");

            if (ex2 == true)
            {
                // Sends seven parameters: ID, file system, label, block size in bytes, the two
                // flags as True/False text, and the optional text.
                cmd.Action = "format-volume-ex2";
                cmd.Params.Add(fvi.VolumeId);
                cmd.Params.Add(fvi.FileSystem);
                cmd.Params.Add(fvi.VolumeLabel);
                cmd.Params.Add(fvi.BlockSize.ToString());
                cmd.Params.Add(fvi.QuickFormat.ToString());
                cmd.Params.Add(fvi.Compression.ToString());
                cmd.Params.Add(fvi.Optional);
            }
            else if (ex1 == true)
            {
                // Sends the prebuilt switch string in place of separate fields, and that string is
                // empty on Linux servers.
                cmd.Action = "format-volume-ex";
                cmd.Params.Add(fvi.VolumeId);
                cmd.Params.Add(_formatparameters);
                cmd.Params.Add(fvi.VolumeLabel);
            }
            else
            {
                // Sends the same fields as format-volume-ex2 minus the optional text.
                cmd.Action = "format-volume";
                cmd.Params.Add(fvi.VolumeId);
                cmd.Params.Add(fvi.FileSystem);
                cmd.Params.Add(fvi.VolumeLabel);
                cmd.Params.Add(fvi.BlockSize.ToString());
                cmd.Params.Add(fvi.QuickFormat.ToString());
                cmd.Params.Add(fvi.Compression.ToString());
            }

            App.SimpYesNo("Formatting this volume will erase all data on it. Do you want to continue?", "Format-Volume Warning", cmd, true);

            HideModal();
        }

        /// <summary>
        /// The select calls this when the user picks a file system, and newVal must be a key of _fs
        /// or the indexer throws. Example: an entry ("512,4096", true, false) gives block-size
        /// choices 512 and 4096, enables compression and disables quick format. blockSize is not
        /// reset, so it may keep a value missing from the new list.
        /// </summary>
        internal void updateFileSystem(string newVal)
        {
            FileSystem = newVal;
            _blocksize.Clear();
            _blocksize = _fs[newVal].Item1.Split(',').ToList();
            NoComp = _fs[newVal].Item2;
            NoQF = _fs[newVal].Item3;
            StateHasChanged();
        }
    }
}
