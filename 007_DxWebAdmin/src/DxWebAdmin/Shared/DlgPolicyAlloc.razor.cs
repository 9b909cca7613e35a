/*
 * Renders a modal dialog for editing the processor, memory, disk I/O and network allocation
 * policies of the node named by NodeName, and turns the user's edits into policy commands.
 * OnInitialized loads that node's entry from App.Serv.gridAllocInstance into the dialog's string
 * fields, keeping the entry as the baseline and a shallow copy as the working record. The OK
 * button runs SavePolicy, which copies the fields into the working record and asks each Check
 * method whether its resource needs an add, an update, a delete, nothing, or an abort. For each
 * needed change it builds one DxComMessage through AddEditPolicy or DeletePolicy, sends the
 * messages one at a time, and folds any failures into one notification before the dialog removes
 * itself through App.RemoveComponent.
 */
#nullable enable

using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Reflection;
   
namespace DxWebAdmin.Shared
{
    /// <summary>
    /// Builds its render tree in code. The fields below are state shared by the render methods, the
    /// Check methods and SavePolicy, so what the inputs show and what gets saved are the same
    /// values.
    /// </summary>
    public class DlgPolicyAlloc: ComponentBase
    {
        /// <summary>
        /// Supplied by the parent. It is the key into gridAllocInstance and the instance, service
        /// and docker dictionaries, and the default host name sent in add and update messages.
        /// </summary>
        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string NodeName { get; set; }

        /// <summary>
        /// Built once in OnInitialized, so a later change to NodeName does not change the title.
        /// </summary>
        private string title = "";
        /// <summary>
        /// Shown read-only. LoadAlloc never assigns it, so the processor total always reads 100.
        /// </summary>
        public string totalPer = "100";
        /// <summary>
        /// Replaced by the policy's TotalMemory in LoadAlloc and shown read-only.
        /// </summary>
        public string totalMem = "0";
        /// <summary>
        /// Read-only "Current" values. LoadAlloc gives each the same value as its "New" twin, so an
        /// untouched dialog starts with no difference to detect.
        /// </summary>
        public string allocPer = "";
        public string allocMem = "";
        public string allocDisk = "";
        public string allocNet = "";

        /// <summary>
        /// Editable "New Value" inputs. SavePolicy writes them into dtPolicy. The Check methods
        /// compare them with dtPolicyInit, and a blank value makes that resource a Delete.
        /// </summary>
        public string allocPerNew = "";
        public string allocMemNew = "";
        public string allocDiskNew = "";
        public string allocNetNew = "";

        /// <summary>
        /// Comma-separated email lists. Each non-blank entry is checked with Common.IsValidEmail,
        /// but only when the list differs from the baseline.
        /// </summary>
        public string emailPer = "";
        public string emailMem = "";
        public string emailDisk = "";
        public string emailNet = "";

        /// <summary>
        /// Script values. They only take part in change detection and are passed through unchanged
        /// in add and update messages.
        /// </summary>
        public string scriptPer = "";
        public string scriptMem = "";
        public string scriptDisk = "";
        public string scriptNet = "";

        /// <summary>
        /// Existing policy IDs per resource. A blank ID makes a changed resource an Add, and
        /// SavePolicy then gives dtPolicy a fresh GUID for it.
        /// </summary>
        public string IDPer = "";
        public string IDMem = "";
        public string IDDisk = "";
        public string IDNet = "";

        /// <summary>
        /// Sent as the last parameter of add and update messages. LoadAlloc sets it from the policy
        /// type, and AddEditPolicy may overwrite it for instance counters.
        /// </summary>
        public string Vhost = "";
        /// <summary>
        /// Lower-case type used to build counter names, for example "alloc-docker-memory" for a
        /// Docker policy's memory limit.
        /// </summary>
        public string allocType = "";
        /// <summary>
        /// Working record. SavePolicy overwrites its fields from the inputs, and AddEditPolicy
        /// arguments are read from it.
        /// </summary>
        public allocData dtPolicy = new allocData();

        /// <summary>
        /// Baseline for change detection, assigned directly from the gridAllocInstance entry in
        /// LoadAlloc.
        /// </summary>
        public allocData dtPolicyInit = new allocData();

        /// <summary>
        /// True while a save is in progress. It disables the OK button and is cleared again when a
        /// Check method aborts.
        /// </summary>
        public bool frmtActive = false;

        /// <summary>
        /// Result of each Check method. "abort" means a validation alert was already shown, and
        /// SavePolicy stops without sending anything.
        /// </summary>
        public enum changeStaus
        {
            None,
            Add,
            Update,
            Delete,
            abort
        }

        #region Layout
        /// <summary>
        /// Show is always true. The dialog is closed by removing the component through HideModal
        /// rather than by toggling Show.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Dialog>(0);
            builder.AddAttribute(1, "Show", true);
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "Body", (RenderFragment)BuildBody);
            builder.AddAttribute(4, "Footer", (RenderFragment)BuildFooter);
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out two rows of two columns. Disk and network have no Total field. Each BuildField
        /// call gets its own fixed outer sequence number so the diff can match fields between
        /// renders.
        /// </summary>
        private void BuildBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-6");
            builder.AddMarkupContent(4, "<div>Processor [%]</div>");
            // Arguments after the setter are readOnly and numeric. Total and Current are
            // read-only, and only New Value is marked numeric.
            BuildField(builder, 5, "Total:", totalPer, v => totalPer = v, true, false);
            BuildField(builder, 6, "Current:", allocPer, v => allocPer = v, true, false);
            BuildField(builder, 7, "New Value:", allocPerNew, v => allocPerNew = v, false, true);
            BuildField(builder, 8, "Email:", emailPer, v => emailPer = v, false, false);
            BuildField(builder, 9, "Script:", scriptPer, v => scriptPer = v, false, false);
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col-6");
            builder.AddMarkupContent(12, "<div>Memory [MB]</div>");
            BuildField(builder, 13, "Total:", totalMem, v => totalMem = v, true, false);
            BuildField(builder, 14, "Current:", allocMem, v => allocMem = v, true, false);
            BuildField(builder, 15, "New Value:", allocMemNew, v => allocMemNew = v, false, true);
            BuildField(builder, 16, "Email:", emailMem, v => emailMem = v, false, false);
            BuildField(builder, 17, "Script:", scriptMem, v => scriptMem = v, false, false);
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "row");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "col-6");
            builder.AddMarkupContent(22, "<div>Disk I/O [KB/s]</div>");
            BuildField(builder, 23, "Current:", allocDisk, v => allocDisk = v, true, false);
            BuildField(builder, 24, "New Value:", allocDiskNew, v => allocDiskNew = v, false, true);
            BuildField(builder, 25, "Email:", emailDisk, v => emailDisk = v, false, false);
            BuildField(builder, 26, "Script:", scriptDisk, v => scriptDisk = v, false, false);
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col-6");
            builder.AddMarkupContent(29, "<div>Network [KB/s]</div>");
            BuildField(builder, 30, "Current:", allocNet, v => allocNet = v, true, false);
            BuildField(builder, 31, "New Value:", allocNetNew, v => allocNetNew = v, false, true);
            BuildField(builder, 32, "Email:", emailNet, v => emailNet = v, false, false);
            BuildField(builder, 33, "Script:", scriptNet, v => scriptNet = v, false, false);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Wrapping the field in a region restarts the inner sequence numbers at 0, so every caller
        /// can reuse the same 0 to 11 block under one outer number. The value is formatted for
        /// display, and the onchange binder writes the committed text back through setValue.
        /// </summary>
        private void BuildField(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> setValue, bool readOnly, bool numeric)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.AddMarkupContent(2, "<div class=\"col-4\">" + label + "</div>");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-8");
            builder.OpenElement(5, "input");
            builder.AddAttribute(6, "type", "text");
            builder.AddAttribute(7, "role", "textbox");
            // readonly is an HTML boolean attribute, so it is added only for read-only fields. Any
            // presence of the attribute would lock the input.
            if (readOnly)
            {
                builder.AddAttribute(8, "readonly", "true");
            }
            if (numeric)
            {
                builder.AddAttribute(9, "pattern", "[0-9]");
            }
            builder.AddAttribute(10, "value", BindConverter.FormatValue(value));
            builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
            // Tells the renderer that the browser changes "value" itself, so the rendered value is
            // kept in step with what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// OK starts SavePolicy, and Cancel only removes the dialog without touching any data.
        /// </summary>
        private void BuildFooter(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePolicy));
            builder.AddAttribute(2, "Loading", frmtActive);
            // Blocks repeated clicks while frmtActive is set during a save.
            builder.AddAttribute(3, "disabled", frmtActive);
            builder.AddContent(4, "OK");
            builder.CloseElement();

            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
            builder.AddContent(7, "Cancel");
            builder.CloseElement();
        }
        #endregion

        #region Startup
        /// <summary>
        /// Builds the title before loading. When LoadAlloc cannot find or recognise the policy, it
        /// removes the dialog during initialisation and shows an alert.
        /// </summary>
        protected override void OnInitialized()
        {
            title = "Allocation Policies for " + NodeName;
            LoadAlloc();
        }
        #endregion 

        #region Local Programs
        /// <summary>
        /// Removes the dialog by its component type through App.RemoveComponent.
        /// </summary>
        internal void HideModal()
        {
            App.RemoveComponent(this.GetType());
        }

        /// <summary>
        /// Decides what to do with the processor policy. A blank new value gives Delete at once. A
        /// changed field sets bDataChanged, and bChangeMatch stays true only when every changed
        /// field equals the same field of a new allocData. Example: baseline "50", new "70", email
        /// and script unchanged, IDPer equal to the loaded ID, and a new allocData whose Processor
        /// is not "70": bChangeMatch becomes false, IDPer is not blank, and the IDs match, so the
        /// result is Update.
        /// </summary>
        internal changeStaus CheckProcessor()
        {
            bool bDataChanged = false;
            bool bChangeMatch = true;
            // A newly constructed instance. Its field values are the reference that bChangeMatch
            // is measured against.
            allocData appAlloc = new allocData();
            changeStaus retVal = changeStaus.None;


            // This check comes before any comparison or email validation. Clearing the field
            // therefore yields Delete even when no policy ID was loaded.
            if (String.IsNullOrWhiteSpace(allocPerNew))
                return changeStaus.Delete;

            if (dtPolicyInit.Processor != allocPerNew)
            {
                bDataChanged = true;
                if (appAlloc.Processor != allocPerNew)
                {
                    bChangeMatch = false;
                }
                else if (allocPerNew.Equals("0"))
                {

                    return changeStaus.Delete;
                }
            }

            if (dtPolicyInit.ProcessorEmail != emailPer)
            {
                bDataChanged = true;
                if (appAlloc.ProcessorEmail != emailPer)
                {
                    bChangeMatch = false;
                }
                {
                    var emailsplit = emailPer.Split(',');
                    foreach (var email in emailsplit)
                    {
                        if (!String.IsNullOrWhiteSpace(email) && !Common.IsValidEmail(email))
                        {
                            App.ShowAlert("Please enter valid email(s). Delimted by comma.");
                            return changeStaus.abort;
                        }
                    }
                }
            }

            if (dtPolicyInit.ProcessorScript != scriptPer)
            {
                bDataChanged = true;
                if (appAlloc.ProcessorScript != scriptPer)
                {
                    bChangeMatch = false;
                }
            }

            // The order matters. Delete comes first when every change matches the reference, then
            // Add when there is no ID, then Update when the ID equals the baseline ID. An
            // unchanged resource falls through to None.
            if (bDataChanged && bChangeMatch)
            {
                retVal = changeStaus.Delete;
            }
            else if (bDataChanged && String.IsNullOrWhiteSpace(IDPer))
            {
                retVal = changeStaus.Add;
            }
            else if (bDataChanged && dtPolicyInit.ProcessorID == IDPer)
            {
                retVal = changeStaus.Update;
            }

            return retVal;
        }

        /// <summary>
        /// Same decision rules as CheckProcessor, applied to the memory new value, email list,
        /// script and ID.
        /// </summary>
        internal changeStaus CheckMemory()
        {
            bool bDataChanged = false;
            bool bChangeMatch = true;
            allocData appAlloc = new allocData();
            changeStaus retVal = changeStaus.None;

            // Blank new memory value means Delete before any validation, as for the processor.
            if (String.IsNullOrWhiteSpace(allocMemNew))
                return changeStaus.Delete;

            if (dtPolicyInit.Memory != allocMemNew)
            {
                bDataChanged = true;
                if (appAlloc.Memory != allocMemNew)
                {
                    bChangeMatch = false;
                }
                else if (allocMemNew.Equals("0"))
                {

                    return changeStaus.Delete;
                }
            }

            if (dtPolicyInit.MemoryEmail != emailMem)
            {
                bDataChanged = true;
                if (appAlloc.MemoryEmail != emailMem)
                {
                    bChangeMatch = false;
                }
                {
                    // Runs whenever the memory email list changed, and stops the whole save on the
                    // first invalid entry.
                    var emailsplit = emailMem.Split(',');
                    foreach (var email in emailsplit)
                    {
                        if (!String.IsNullOrWhiteSpace(email) && !Common.IsValidEmail(email))
                        {
                            App.ShowAlert("Please enter valid email(s). Delimted by comma.");
                            return changeStaus.abort;
                        }
                    }
                }
            }

            if (dtPolicyInit.MemoryScript != scriptMem)
            {
                bDataChanged = true;
                if (appAlloc.MemoryScript != scriptMem)
                {
                    bChangeMatch = false;
                }
            }

            // Same Delete, Add, Update, None order as the processor check.
            if (bDataChanged && bChangeMatch)
            {
                retVal = changeStaus.Delete;
            }
            else if (bDataChanged && String.IsNullOrWhiteSpace(IDMem))
            {
                retVal = changeStaus.Add;
            }
            else if (bDataChanged && dtPolicyInit.MemoryID == IDMem)
            {
                retVal = changeStaus.Update;
            }

            return retVal;
        }

        /// <summary>
        /// Same decision rules as CheckProcessor, applied to the disk I/O fields.
        /// </summary>
        internal changeStaus CheckDisk()
        {
            bool bDataChanged = false;
            bool bChangeMatch = true;
            allocData appAlloc = new allocData();
            changeStaus retVal = changeStaus.None;

            if (String.IsNullOrWhiteSpace(allocDiskNew))
                return changeStaus.Delete;

            if (dtPolicyInit.Disk != allocDiskNew)
            {
                bDataChanged = true;
                if (appAlloc.Disk != allocDiskNew)
                {
                    bChangeMatch = false;
                }
                else if (allocDiskNew.Equals("0"))
                {
                    return changeStaus.Delete;
                }
            }

            if (dtPolicyInit.DiskEmail != emailDisk)
            {
                bDataChanged = true;
                if (appAlloc.DiskEmail != emailDisk)
                {
                    bChangeMatch = false;
                }
                {
                    // Runs whenever the disk email list changed, and aborts on the first invalid
                    // entry.
                    var emailsplit = emailDisk.Split(',');
                    foreach (var email in emailsplit)
                    {
                        if (!String.IsNullOrWhiteSpace(email) && !Common.IsValidEmail(email))
                        {
                            App.ShowAlert("Please enter valid email(s). Delimted by comma.");
                            return changeStaus.abort;
                        }
                    }
                }
            }

            if (dtPolicyInit.DiskScript != scriptDisk)
            {
                bDataChanged = true;
                if (appAlloc.DiskScript != scriptDisk)
                {
                    bChangeMatch = false;
                }
            }

            if (bDataChanged && bChangeMatch)
            {
                retVal = changeStaus.Delete;
            }
            else if (bDataChanged && String.IsNullOrWhiteSpace(IDDisk))
            {
                retVal = changeStaus.Add;
            }
            else if (bDataChanged && dtPolicyInit.DiskID == IDDisk)
            {
                retVal = changeStaus.Update;
            }

            return retVal;
        }

        /// <summary>
        /// Same decision rules as CheckProcessor, applied to the network fields. It is the last
        /// check SavePolicy runs.
        /// </summary>
        internal changeStaus CheckNetwork()
        {
            bool bDataChanged = false;
            bool bChangeMatch = true;
            allocData appAlloc = new allocData();
            changeStaus retVal = changeStaus.None;

            if (String.IsNullOrWhiteSpace(allocNetNew))
                return changeStaus.Delete;

            if (dtPolicyInit.Network != allocNetNew)
            {
                bDataChanged = true;
                if (appAlloc.Network != allocNetNew)
                {
                    bChangeMatch = false; 
                }
                else if (allocNetNew.Equals("0"))
                {
                    return changeStaus.Delete;
                }
            }

            if (dtPolicyInit.NetworkEmail != emailNet)
            {
                bDataChanged = true;
                if (appAlloc.NetworkEmail != emailNet)
                {
                    bChangeMatch = false;
                }
                {
                    // Runs whenever the network email list changed, and aborts on the first
                    // invalid entry.
                    var emailsplit = emailNet.Split(',');
                    foreach (var email in emailsplit)
                    {
                        if (!String.IsNullOrWhiteSpace(email) && !Common.IsValidEmail(email))
                        {
                            App.ShowAlert("Please enter valid email(s). Delimted by comma.");
                            return changeStaus.abort;
                        }
                    }
                }
            }

            if (dtPolicyInit.NetworkScript != scriptNet)
            {
                bDataChanged = true;
                if (appAlloc.NetworkScript != scriptNet)
                {
                    bChangeMatch = false;
                }
            }

            if (bDataChanged && bChangeMatch)
            {
                retVal = changeStaus.Delete;
            }
            else if (bDataChanged && String.IsNullOrWhiteSpace(IDNet))
            {
                retVal = changeStaus.Add;
            }
            else if (bDataChanged && dtPolicyInit.NetworkID == IDNet)
            {
                retVal = changeStaus.Update;
            }

            return retVal;
        }
        #endregion

        #region Data-Binding
        /// <summary>
        /// Copies the cached policy for NodeName into the dialog fields. When no entry exists, the
        /// dialog is removed and an alert names the node.
        /// </summary>
        internal void LoadAlloc()
        {
            if (App.Serv.gridAllocInstance.ContainsKey(NodeName) == true)
            {
                dtPolicyInit = App.Serv.gridAllocInstance[NodeName];
                // Edits go to the copy, leaving dtPolicyInit as the comparison baseline.
                dtPolicy = dtPolicyInit.ShallowCopy();
                // The chained assignment starts Current and New Value equal, so only a user edit
                // makes the processor count as changed.
                this.allocPer = this.allocPerNew = dtPolicy.Processor;
                this.allocMem = this.allocMemNew = dtPolicy.Memory;
                this.allocDisk = this.allocDiskNew = dtPolicy.Disk;
                this.allocNet = this.allocNetNew = dtPolicy.Network;

                emailPer = dtPolicy.ProcessorEmail;
                emailMem = dtPolicy.MemoryEmail;
                emailDisk = dtPolicy.DiskEmail;
                emailNet = dtPolicy.NetworkEmail;

                scriptPer = dtPolicy.ProcessorScript;
                scriptMem = dtPolicy.MemoryScript;
                scriptDisk = dtPolicy.DiskScript;
                scriptNet = dtPolicy.NetworkScript;

                IDPer = dtPolicy.ProcessorID;
                IDMem = dtPolicy.MemoryID;
                IDNet = dtPolicy.NetworkID;
                IDDisk = dtPolicy.DiskID;

                totalMem = dtPolicy.TotalMemory;

                // Maps the policy type to the counter-name prefix. For instances, services and
                // Docker it takes the host name from the matching dictionary when present,
                // otherwise Vhost stays as it was. Node policies always send an empty Vhost.
                switch (dtPolicy.Type)
                {
                    case "Instance":
                        {
                            if (App.Serv.cInstances.ContainsKey(NodeName) == true)
                            {
                                Vhost = App.Serv.cInstances[NodeName].VHostName;
                            }
                            allocType = "instance";
                        }
                        break;
                    case "Service":
                        {
                            if (App.Serv.cServices.ContainsKey(NodeName) == true)
                            {
                                Vhost = App.Serv.cServices[NodeName].VHostName;
                            }
                            allocType = "service";
                        }
                        break;
                    case "Docker":
                        {
                            if (App.Serv.cDocker.ContainsKey(NodeName) == true)
                            {
                                Vhost = App.Serv.cDocker[NodeName].VHostName;
                            }
                            allocType = "docker";
                        }
                        break;
                    case "Node":
                        {
                            allocType = "node";
                            Vhost = "";
                        }
                        break;
                    // An unrecognised type gets the same treatment as a missing policy: the dialog
                    // is removed and an alert is shown.
                    default:
                        {
                            HideModal();
                            App.ShowAlert("Error loading policy[" + NodeName + "]");
                        }
                        break;
                }
                // Re-renders so the inputs show the loaded values.
                StateHasChanged();
            }
            else
            {
                HideModal();
                App.ShowAlert("Error loading policy[" + NodeName + "]");
            }
        }
        #endregion

        #region Button Events
        /// <summary>
        /// Runs when OK is clicked. All four checks run before any command is sent, so an abort in
        /// a later check discards messages already queued for earlier resources.
        /// </summary>
        internal async void SavePolicy()
        {
            frmtActive = true;
            List<DxComMessage> ExecuteList = new List<DxComMessage>();
            changeStaus chgType = changeStaus.None;
            // Copies every input into dtPolicy first, because the messages are built from
            // dtPolicy's fields.
            dtPolicy.ProcessorID = IDPer;
            dtPolicy.Processor = allocPerNew;
            dtPolicy.ProcessorEmail = emailPer;
            dtPolicy.ProcessorScript = scriptPer;

            dtPolicy.MemoryID = IDMem;
            dtPolicy.Memory = allocMemNew;
            dtPolicy.MemoryEmail = emailMem;
            dtPolicy.MemoryScript = scriptMem;

            dtPolicy.DiskID = IDDisk;
            dtPolicy.Disk = allocDiskNew;
            dtPolicy.DiskEmail = emailDisk;
            dtPolicy.DiskScript = scriptDisk;

            dtPolicy.NetworkID = IDNet;
            dtPolicy.Network = allocNetNew;
            dtPolicy.NetworkEmail = emailNet;
            dtPolicy.NetworkScript = scriptNet;

            // Processor is checked first, then memory, disk and network, and the queued messages
            // keep that order.
            chgType = CheckProcessor();
            if (chgType == changeStaus.Add)
            {
                // A new policy gets a fresh GUID, stored only in dtPolicy and sent with the add
                // message.
                dtPolicy.ProcessorID = Guid.NewGuid().ToString();
                ExecuteList.Add(AddEditPolicy(true, dtPolicy.ProcessorID, "alloc-"+ allocType + "-processor", dtPolicy.Processor, dtPolicy.ProcessorEmail, dtPolicy.ProcessorScript));
            }
            else if (chgType == changeStaus.Update)
            {
                ExecuteList.Add(AddEditPolicy(false, dtPolicy.ProcessorID, "alloc-" + allocType + "-processor", dtPolicy.Processor, dtPolicy.ProcessorEmail, dtPolicy.ProcessorScript));
            }
            else if (chgType == changeStaus.Delete)
            {
                // A delete sends the ID loaded for this resource.
                ExecuteList.Add(DeletePolicy(dtPolicy.ProcessorID));
            }
            else if (chgType == changeStaus.abort)
            {
                // Clears the busy flag and leaves the dialog open so the user can correct the
                // emails shown in the alert.
                frmtActive = false;
                return;
            }

            chgType = CheckMemory();
            if (chgType == changeStaus.Add)
            {
                dtPolicy.MemoryID = Guid.NewGuid().ToString();
                ExecuteList.Add(AddEditPolicy(true, dtPolicy.MemoryID, "alloc-" + allocType + "-memory", dtPolicy.Memory, dtPolicy.MemoryEmail, dtPolicy.MemoryScript));
            }
            else if (chgType == changeStaus.Update)
            {
                ExecuteList.Add(AddEditPolicy(false, dtPolicy.MemoryID, "alloc-" + allocType + "-memory", dtPolicy.Memory, dtPolicy.MemoryEmail, dtPolicy.MemoryScript));
            }
            else if (chgType == changeStaus.Delete)
            {
                ExecuteList.Add(DeletePolicy(dtPolicy.MemoryID));
            }
            else if (chgType == changeStaus.abort)
            {
                frmtActive = false;
                return;
            }

            chgType = CheckDisk();
            if (chgType == changeStaus.Add)
            {
                dtPolicy.DiskID = Guid.NewGuid().ToString();
                ExecuteList.Add(AddEditPolicy(true, dtPolicy.DiskID, "alloc-" + allocType + "-disk", dtPolicy.Disk, dtPolicy.DiskEmail, dtPolicy.DiskScript));
            }
            else if (chgType == changeStaus.Update)
            {
                ExecuteList.Add(AddEditPolicy(false, dtPolicy.DiskID, "alloc-" + allocType + "-disk", dtPolicy.Disk, dtPolicy.DiskEmail, dtPolicy.DiskScript));
            }
            else if (chgType == changeStaus.Delete)
            {
                ExecuteList.Add(DeletePolicy(dtPolicy.DiskID));
            }
            else if (chgType == changeStaus.abort)
            {
                frmtActive = false;
                return;
            }

            chgType = CheckNetwork();
            if (chgType == changeStaus.Add)
            {
                dtPolicy.NetworkID = Guid.NewGuid().ToString();
                ExecuteList.Add(AddEditPolicy(true, dtPolicy.NetworkID, "alloc-" + allocType + "-network", dtPolicy.Network, dtPolicy.NetworkEmail, dtPolicy.NetworkScript));
            }
            else if (chgType == changeStaus.Update)
            {
                ExecuteList.Add(AddEditPolicy(false, dtPolicy.NetworkID, "alloc-" + allocType + "-network", dtPolicy.Network, dtPolicy.NetworkEmail, dtPolicy.NetworkScript));
            }
            else if (chgType == changeStaus.Delete)
            {
                ExecuteList.Add(DeletePolicy(dtPolicy.NetworkID));
            }
            else if (chgType == changeStaus.abort)
            {
                frmtActive = false;
                return;
            }


            // With every resource at None, nothing is sent, and the dialog closes with "No changes
            // made".
            if (ExecuteList.Count == 0)
            {
                HideModal();
                App.ShowAlert("No changes made");
                return ;
            }


            // Used as a marker. statusMessage still equals it at the end only when every command
            // returned Status 0.
            string statusMessage = "Command completed successfully";
            foreach (var ExecuteCommand in ExecuteList)
            {
                var statusReport = new DxComMessage();
                // Commands are awaited one by one, and a failure does not stop the remaining
                // commands.
                statusReport = await App.Serv.ExecuteCommandAsync(ExecuteCommand);
                if (statusReport.Status != 0)
                {
                    // The first failure replaces the marker, and later failures are added on new
                    // lines. Failures "A" then "B" give "A\nB".
                    if (statusMessage.Equals("Command completed successfully"))
                    {
                        statusMessage = statusReport.Params[0];
                    }
                    else
                    {
                        statusMessage = statusMessage + "\n" + statusReport.Params[0];
                    }

                }
            }

            // The dialog closes either way. Only full success calls App.Serv.UpdateParent, and
            // partial failure is shown as a warning.
            if (statusMessage.Equals("Command completed successfully"))
            {
                HideModal();
                App.AddNotification(statusMessage, "Policy Maintenance", NotificationList.Severity.Success);
                App.Serv.UpdateParent();
            }
            else
            {
                HideModal();
                App.AddNotification(statusMessage, "Policy Maintenance", NotificationList.Severity.Warning);
            }

        }

        #endregion

        /// <summary>
        /// Builds an add-policy or update-policy message without sending it. For counter names
        /// containing "instance" that exist in cInstances, the host parameter becomes the
        /// instance's Name and Vhost is refreshed from it.
        /// </summary>
        internal DxComMessage AddEditPolicy(bool isAdd, string policyid, string countername, string threshold, string email, string script)
        {
            var vhostname = NodeName;
            if ((countername.Contains("instance", StringComparison.OrdinalIgnoreCase) == true))
            {
                if (App.Serv.cInstances.ContainsKey(NodeName) == true)
                {
                    vhostname = App.Serv.cInstances[NodeName].Name;
                    Vhost = App.Serv.cInstances[NodeName].VHostName;
                }
            }

            // Processor thresholds get a percent sign, so "75" becomes "75%", while "75%" is left
            // as it is.
            if ((countername.Contains("processor", StringComparison.OrdinalIgnoreCase) == true) && (!threshold.Contains('%')))
            {
                threshold = threshold + "%";
            }

            // The parameters are positional, in the order tag, ID, empty string, counter, host,
            // threshold, email, script, "0", "true", Vhost, so their order must be kept.
            var statusReport = new DxComMessage
            {
                Action = (isAdd ? "add-policy" : "update-policy"),
                Params = { "ALLOC", policyid, string.Empty, countername, vhostname, threshold, email, script, "0", "true", Vhost }
            };
            return statusReport;
        }

        /// <summary>
        /// Builds a remove-policy message that carries only the "ALLOC" tag and the policy ID.
        /// </summary>
        internal DxComMessage DeletePolicy(string policyid)
        {
            var statusReport = new DxComMessage
            {
                Action = "remove-policy",
                Params = { "ALLOC", policyid }
            };
            return statusReport;
        }

    }
}
