/*
 * Shows and edits the four lifecycle script slots (pre-start, post-start, pre-stop, post-stop) of
 * one server entity, chosen by EntityType and EntityName. LoadScripts rebuilds the slots and fills
 * them from the XML that a server command returns. It runs at initialization, on every parameter
 * set and on each tree-update event. SetScript or SetFile picks a slot into ScriptKey and sets
 * IsScriptFile. btnSaveScript then either stores a file name or builds an embedded script that
 * SetScriptEmbedded sends. For SetFile, the text dialog hands its result to SetScriptFile.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using ObtaLio;
using System.Xml.Linq;

namespace DxWebAdmin.Shared;

public partial class AdvancedScript
{
    public bool advanceToggle;
    public static DlgTextString fileDlg;

    /// <summary>
    /// Keyed by the slot ids "prestart", "poststart", "prestop" and "poststop", which LoadScripts
    /// recreates on each run; Name holds only the display label.
    /// </summary>
    public Dictionary<String, scripItem> ScriptItems = new Dictionary<string, scripItem>();
    public scripItem currentItem = new scripItem();
    /// <summary>
    /// Key of the slot being edited, set by SetScript or SetFile and read by the save and clear
    /// paths.
    /// </summary>
    public String ScriptKey = "";
    public String checkedValue = "File";

    [Obfuscation(Feature = "renaming", Exclude = true)]
    [Parameter]
    public string VhostName { get; set; } = null;

    [Obfuscation(Feature = "renaming", Exclude = true)]
    [Parameter]
    public string EntityType { get; set; } = null;

    [Obfuscation(Feature = "renaming", Exclude = true)]
    [Parameter]
    public string EntityName { get; set; } = null;

    /// <summary>
    /// Because these fields are static, every AdvancedScript instance shares the same edit text,
    /// extension, title and mode.
    /// </summary>
    public static List<String> btns = new List<string>();
    public static int maxHeight = 50;
    public static bool isCentered = false;
    public static bool IsScriptFile = false;
    public static String ModelTitle = "";
    public static String ScriptText = "";
    public static String ScriptFile = "";
    public static String ScriptExt = "";
    public static String iconSrc = "/images/icon1.png";

    protected override void OnInitialized()
    {
        // Subscribing here means any tree update reloads the slots from the server.
        App.Serv.RaiseOnTreeUpdate += ConnectionChanged;
        LoadScripts();
        base.OnInitialized();
    }

    internal void ConnectionChanged() { LoadScripts(); }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        LoadScripts();
    }
    internal static void HideModal()
    {

    }

    internal void btnSaveScript()
    {
        // IsScriptFile is true after SetFile and false after SetScript, so it picks which edit the
        // save applies.
        if (IsScriptFile)
        {
            if (ScriptItems.ContainsKey(ScriptKey))
            {
                // This branch only updates the local FileName from ScriptFile; it sends no server
                // command.
                ScriptItems[ScriptKey].FileName = ScriptFile;

            }
        }
        else
        {
            // An empty extension stops the save before any slot or server state changes.
            if (String.IsNullOrEmpty(ScriptExt))
            {
                App.ShowAlert("Extension cannot be empty");
                return;
            }
            if (ScriptItems.ContainsKey(ScriptKey))
            {
                // A new ScriptItem replaces the slot's script, and a null ScriptText is stored as
                // "".
                ScriptItem sc = new ScriptItem();
                sc.ScriptContent = ScriptText ?? "";
                sc.ScriptExtension = ScriptExt;
                ScriptItems[ScriptKey].Script = sc;
            }
            // SetScriptEmbedded sends the script just stored in the slot, so the assignment above
            // must come first.
            SetScriptEmbedded();
        }
        
    }

    /// <summary>
    /// The catch logs errors and still re-renders, but the vhost case's early return on an empty
    /// reply skips StateHasChanged.
    /// </summary>
    internal async void LoadScripts()
    {
        try
        {
            // Clearing and re-adding the four slots first means any slot the server does not
            // describe ends up blank.
            ScriptItems.Clear();
            ScriptItems.Add("prestart", new scripItem { Name = "Pre-Start" });
            ScriptItems.Add("poststart", new scripItem { Name = "Post-Start" });
            ScriptItems.Add("prestop", new scripItem { Name = "Pre-Stop" });
            ScriptItems.Add("poststop", new scripItem { Name = "Post-Stop" });
            DxComMessage msg = new DxComMessage();
            XmlDocument doc = new XmlDocument();

            // EntityType picks both the command and where the script elements sit in the reply;
            // "ags" and unknown types leave all four slots blank.
            switch (EntityType)
            {
                case "vhost":
                    msg.Action = "get-vhost";
                    msg.Params.Add(EntityName);
                    DxComMessage returnmsg = await App.Serv.ExecuteCommandAsync(msg);
                    if (returnmsg != null && returnmsg.Params != null && returnmsg.Params.Count > 0)
                        doc.LoadXml(returnmsg.Params[0]);
                    else { return; }

                    // The relative "script" path matches only direct children of the root element.
                    foreach (XmlNode Node in doc.DocumentElement.SelectNodes("script"))
                    {
                        XmlAttribute fname = Node.Attributes["filename"];
                        XmlAttribute content = Node.Attributes["content"];
                        XmlAttribute ext = Node.Attributes["extension"];
                        // Script nodes whose name is not one of the four keys are ignored.
                        // FileName becomes "" when there is no filename attribute. The embedded
                        // script is set only when both content and extension exist.
                        if (ScriptItems.ContainsKey(Node.Attributes["name"].InnerText))
                        {
                            ScriptItems[Node.Attributes["name"].InnerText].FileName = fname == null ? "" : fname.InnerText;
                            if (content != null && ext != null)
                                ScriptItems[Node.Attributes["name"].InnerText].Script = new ScriptItem(content.InnerText, ext.InnerText);
                        }
                    }
                    break;
                case "service":
                    // get-vhosts returns every service, and the first whose name matches
                    // EntityName ignoring case is used; for example, "MySvc" matches "mysvc".
                    msg.Action = "get-vhosts";
                    returnmsg = await App.Serv.ExecuteCommandAsync(msg);
                        XDocument xmlDoc = XDocument.Parse(returnmsg.Params[0]);
                        XElement vhostParams = xmlDoc.Descendants("service").Where(item => item.Attribute("name").Value.Equals(EntityName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (vhostParams != null)
                        {
                            // Unlike the vhost case, script elements are collected at any depth
                            // below the matched service element.
                            foreach (XmlNode Node in vhostParams.GetXmlElement().GetElementsByTagName("script"))
                            {
                                XmlAttribute fname = Node.Attributes["filename"];
                                XmlAttribute content = Node.Attributes["content"];
                                XmlAttribute ext = Node.Attributes["extension"];
                                if (ScriptItems.ContainsKey(Node.Attributes["name"].InnerText))
                                {
                                    ScriptItems[Node.Attributes["name"].InnerText].FileName = fname == null ? "" : fname.InnerText;
                                    if (content != null && ext != null)
                                        ScriptItems[Node.Attributes["name"].InnerText].Script = new ScriptItem(content.InnerText, ext.InnerText);
                                }
                            }
                        }
                    break;
                case "docker":
                    msg.Action = "get-docker-detail";
                    // The docker detail needs both the vhost name and the entity name as separate
                    // parameters.
                    msg.Params.Add(this.VhostName);
                    msg.Params.Add(EntityName);
                    DxComMessage response = await App.Serv.ExecuteCommandAsync(msg);
                    doc.LoadXml(response.Params[0]);
                    foreach (XmlNode Node in doc.GetElementsByTagName("script"))
                    {
                        XmlAttribute fname = Node.Attributes["filename"];
                        XmlAttribute content = Node.Attributes["content"];
                        XmlAttribute ext = Node.Attributes["extension"];
                        if (ScriptItems.ContainsKey(Node.Attributes["name"].InnerText))
                        {
                            ScriptItems[Node.Attributes["name"].InnerText].FileName = fname == null ? "" : fname.InnerText;
                            if (content != null && ext != null)
                                ScriptItems[Node.Attributes["name"].InnerText].Script = new ScriptItem(content.InnerText, ext.InnerText);
                        }
                    }
                    break;
                case "instance":
                    msg.Action = "get-instance-detail";
                    // Instances are addressed by one joined parameter; for example, VhostName
                    // "web" and EntityName "a1" give "web\a1".
                    msg.Params.Add(this.VhostName + "\\" + EntityName);
                    response = await App.Serv.ExecuteCommandAsync(msg);
                    doc.LoadXml(response.Params[0]);
                    foreach (XmlNode Node in doc.GetElementsByTagName("script"))
                    {
                        XmlAttribute fname = Node.Attributes["filename"];
                        XmlAttribute content = Node.Attributes["content"];
                        XmlAttribute ext = Node.Attributes["extension"];
                        if (ScriptItems.ContainsKey(Node.Attributes["name"].InnerText))
                        {
                            ScriptItems[Node.Attributes["name"].InnerText].FileName = fname == null ? "" : fname.InnerText;
                            if (content != null && ext != null)
                                ScriptItems[Node.Attributes["name"].InnerText].Script = new ScriptItem(content.InnerText, ext.InnerText);
                        }
                    }
                    break;
                case "ags":
                    break;
            }
        }
        catch (Exception e)
        {
            App.WriteError(e);
        }
        StateHasChanged();
    }

    /// <summary>
    /// Sends the entity name and the slot key, plus the entity type for every type except
    /// "instance", the same layout SetScriptEmbedded uses. Status 0 counts as success and blanks
    /// the slot locally.
    /// </summary>
    internal async void ClearScripts(String s)
    {
        DxComMessage msg = new DxComMessage();
        msg.Action = "remove-script";
        msg.Params.Add(EntityName);
        msg.Params.Add(s);

        if (EntityType != "instance") { 
            msg.Params.Add(EntityType);
        }
        DxComMessage bMsg = await App.Serv.ExecuteCommandAsync(msg);
        
        if(bMsg.Status == 0) 
        {
            ScriptItems[s].FileName = "";
            ScriptItems[s].Script = new ScriptItem();
            App.AddNotification("Script removed", "Script Maintenance", NotificationList.Severity.Success);

        }
        else
        {
            App.AddNotification("Error removing Script", "Script Maintenance", NotificationList.Severity.Warning);
            ScriptItems[ScriptKey].Script = new ObtaLio.ScriptItem();
        }
           
        StateHasChanged();
    }

    /// <summary>
    /// Loads the slot into the shared edit fields and switches to embedded mode without contacting
    /// the server; for example, "poststop" gives the title "Post-Stop Set Script".
    /// </summary>
    internal void SetScript(String s)
    {
        currentItem = ScriptItems[s];
        ScriptKey = s;
        ScriptExt = currentItem.Script.ScriptExtension;
        ScriptText = currentItem.Script.ScriptContent;
        ModelTitle = ScriptItems[s].Name + " Set Script";
        IsScriptFile = false;
    }

    internal void SetFile(String s)
    {
        ScriptKey = s;
        IsScriptFile = true;
        // The dialog starts with the slot's current file name, and its result is passed to
        // SetScriptFile.
        App.AddComponent(typeof(DlgTextString), "dlgTitle", "Set " + ScriptItems[s].Name + " File Name", "TextString", ScriptItems[s].FileName, "OnResult", new Func<string, Task>(SetScriptFile));
    }

    /// <summary>
    /// Sends the entity name, key, content and extension, then the entity type unless it is
    /// "instance". On a nonzero status, the slot's script is reset to empty so the unsaved text no
    /// longer shows.
    /// </summary>
    public async void SetScriptEmbedded()
    {
        DxComMessage msg = new DxComMessage();
        msg.Action = "set-script-embedded";
        msg.Params.Add(EntityName);
        msg.Params.Add(ScriptKey);
        msg.Params.Add(ScriptItems[ScriptKey].Script.ScriptContent);
        msg.Params.Add(ScriptItems[ScriptKey].Script.ScriptExtension);

        if (EntityType != "instance") { 
            msg.Params.Add(EntityType);
        }
        DxComMessage bMsg = await App.Serv.ExecuteCommandAsync(msg);
        if(bMsg.Status == 0) 
        {
            App.AddNotification("Script saved", "Script Maintenance", NotificationList.Severity.Success);
        }
        else
        {
            App.AddNotification("Error saving Script", "Script Maintenance", NotificationList.Severity.Warning);
            ScriptItems[ScriptKey].Script = new ObtaLio.ScriptItem();
        }
            
        StateHasChanged();
    }

    private async Task SetScriptFile(String TextString)
    {
        // The file name is saved through the action bar, and only a notification depends on the
        // status.
        DxComMessage bMsg = await App.ActionBar.SetScriptFile(EntityName, ScriptKey, EntityType, TextString);
        if(bMsg.Status == 0) 
        {
            App.AddNotification("Script saved", "Script Maintenance", NotificationList.Severity.Success);
        }
        else
        {
            App.AddNotification("Error saving Script", "Script Maintenance", NotificationList.Severity.Warning);
            // On failure, the slot's embedded script, not its file name, is reset.
            ScriptItems[ScriptKey].Script = new ObtaLio.ScriptItem();
        }
            
        StateHasChanged();
    }
}
