/*
 * Shows a dialog for choosing and ordering the dependencies of one SQL instance, service or docker
 * entry on a virtual host, and for saving them to the server. On initialization,
 * RefreshDependencies splits EntityName into a type prefix, a vhost and an instance name. It then
 * reads that vhost's node from App.ServerConn.DxVhost.doc to fill the available list with the
 * other instances and services, and moves the entries named in the entity's "depends" attribute
 * into the selected list. Each multi-select writes its highlighted values into avail or sel, and
 * the arrow buttons and double-clicks act on those arrays to move or reorder entries, raising
 * SelectedChanged. OK sends a "set-depends" command with the selected entries in list order;
 * Cancel and a successful save both go through HideModal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DxWebAdmin.Shared;

public class DlgDependancies : ComponentBase
{
    /// <summary>
    /// Values highlighted in the Available select, written by its onchange binder; only
    /// AddSelection reads them.
    /// </summary>
    private string[] avail = Array.Empty<string>();

    /// <summary>
    /// Values highlighted in the Selected select; RemoveSelection, PromoteSelection and
    /// DemoteSelection read them.
    /// </summary>
    private string[] sel = Array.Empty<string>();

    /// <summary>
    /// Pool of candidate entries. The Available column shows only those not also in _selected.
    /// </summary>
    private List<string> _items = new List<string>();

    /// <summary>
    /// Ordered dependency list. Its order is what the Selected column shows and what AddSQLCmd
    /// sends.
    /// </summary>
    private List<string> _selected = new List<string>();

    /// <summary>
    /// The vhost and instance name are parsed from EntityName by RefreshDependencies. They are used
    /// in the XPath lookups and in the set-depends parameters.
    /// </summary>
    private string vHost = "";

    private string instancename = "";

    /// <summary>
    /// True while AddSQLCmd waits on the server; rendered into the OK button's Loading and Disabled
    /// attributes.
    /// </summary>
    private bool sqlActive;

    /// <summary>
    /// Expected shape: three type characters, one character that is skipped, the vhost, a
    /// backslash, then the instance name. For "SQL:host1\inst" the backslash is at index 9, which
    /// gives vHost "host1" (Substring(4, 5)) and instancename "inst" (Substring(10, 4)).
    /// </summary>
    [Parameter]
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public string EntityName { get; set; }

    /// <summary>
    /// Upper-cased first three characters of EntityName. They choose which element holds "depends"
    /// and prefix the entity in the save command.
    /// </summary>
    private string _apptype { get; set; }

    /// <summary>
    /// The setter keeps each distinct value once, in first-seen order, because HashSet.Remove
    /// succeeds only on the first occurrence: ["a","b","a"] becomes ["a","b"]. It then reassigns
    /// Selected so selected entries no longer in the pool are dropped. The getter returns the live
    /// list, so Items.Add elsewhere skips this de-duplication.
    /// </summary>
    [Parameter]
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public IList<string> Items
    {
        get
        {
            return _items;
        }
        set
        {
            _items.Clear();
            HashSet<string> hashSet = new HashSet<string>(value);
            foreach (string item in value)
            {
                if (hashSet.Remove(item))
                {
                    _items.Add(item);
                }
            }
            // The Selected setter builds a new list before iterating, so passing the old _selected
            // here is read as the previous contents.
            Selected = _selected;
        }
    }

    /// <summary>
    /// The setter keeps only values present in _items, each once, in the order given. With _items
    /// ["a","b"], the value ["b","x","b"] becomes ["b"]. The getter returns the live list, which
    /// AddSelection, RemoveSelection and RefreshDependencies change directly without this filter.
    /// </summary>
    [Parameter]
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public IList<string> Selected
    {
        get
        {
            return _selected;
        }
        set
        {
            _selected = new List<string>();
            HashSet<string> hashSet = new HashSet<string>(_items);
            foreach (string item in value)
            {
                if (hashSet.Remove(item))
                {
                    _selected.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Raised with the live selected list after each move or reorder; it pairs with Selected under
    /// Blazor's Name/NameChanged binding convention.
    /// </summary>
    [Parameter]
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public EventCallback<IList<string>> SelectedChanged { get; set; }

    /// <summary>
    /// Lays out the dialog as four columns: Available, add/remove arrows, Selected, and up/down
    /// arrows. The footer holds OK and Cancel.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Dialog>(0);
        __builder.AddAttribute(1, "Show", (object) RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddAttribute(2, "Title", (object) "Dependency Management");
        __builder.AddAttribute(3, "Body", (RenderFragment) ((RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(4, "div");
            __builder2.AddAttribute(5, "class", "container");
            __builder2.OpenElement(6, "div");
            __builder2.AddAttribute(7, "class", "row");
            // Built once per render, so each Available option is filtered with a hash lookup
            // instead of a list scan.
            HashSet<string> selectedSet = new HashSet<string>(_selected);
            __builder2.OpenElement(8, "div");
            __builder2.AddAttribute(9, "class", "col-5");
            __builder2.AddMarkupContent(10, "\r\n                            Available<br>\r\n                            ");
            __builder2.OpenElement(11, "select");
            __builder2.AddAttribute(12, "TValue", "string");
            __builder2.AddAttribute(13, "Multiple", "true");
            __builder2.AddAttribute(14, "value", BindConverter.FormatValue<string[]>(avail, null));
            // For a multiple select the binder receives a string array of the chosen option values
            // and stores it in avail.
            __builder2.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder<string[]>(this, (__value) => avail = __value, avail, (CultureInfo) null));
            __builder2.SetUpdatesAttributeName("value");
            foreach (string item in _items)
            {
                if (!selectedSet.Contains(item))
                {
                    __builder2.OpenElement(16, "option");
                    __builder2.AddAttribute(17, "TValue", "string");
                    __builder2.AddAttribute(18, "value", item);
                    // A double-click runs AddSelection, which moves everything currently in avail,
                    // not only the clicked option.
                    __builder2.AddAttribute(19, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSelection));
                    __builder2.AddContent(20, item);
                    __builder2.CloseElement();
                }
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(21, "\r\n                        ");
            __builder2.OpenElement(22, "div");
            __builder2.AddAttribute(23, "class", "col-1");
            __builder2.OpenElement(24, "button");
            __builder2.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSelection));
            __builder2.AddMarkupContent(26, "<i class=\"fas fa-chevron-right\"></i>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(27, "\r\n                            <br><br>\r\n                            ");
            __builder2.OpenElement(28, "button");
            __builder2.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveSelection));
            __builder2.AddMarkupContent(30, "<i class=\"fas fa-chevron-left\"></i>");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(31, "\r\n                        ");
            __builder2.OpenElement(32, "div");
            __builder2.AddAttribute(33, "class", "col-5");
            __builder2.AddMarkupContent(34, "\r\n                            Selected<br>\r\n                            ");
            __builder2.OpenElement(35, "select");
            __builder2.AddAttribute(36, "TValue", "string");
            __builder2.AddAttribute(37, "Multiple", "true");
            __builder2.AddAttribute(38, "value", BindConverter.FormatValue<string[]>(sel, null));
            __builder2.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder<string[]>(this, (__value) => sel = __value, sel, (CultureInfo) null));
            __builder2.SetUpdatesAttributeName("value");
            // Every entry in _selected is listed in order, including entries that were never in
            // _items.
            foreach (string item in _selected)
            {
                __builder2.OpenElement(40, "option");
                __builder2.AddAttribute(41, "TValue", "string");
                __builder2.AddAttribute(42, "value", item);
                __builder2.AddAttribute(43, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveSelection));
                __builder2.AddContent(44, item);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(45, "\r\n                        ");
            __builder2.OpenElement(46, "div");
            __builder2.AddAttribute(47, "class", "col-1");
            __builder2.OpenElement(48, "button");
            // Up and down move only the first highlighted entry, one position at a time.
            __builder2.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PromoteSelection));
            __builder2.AddMarkupContent(50, "<i class=\"fas fa-chevron-up\"></i>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(51, "\r\n                            <br><br>\r\n                            ");
            __builder2.OpenElement(52, "button");
            __builder2.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DemoteSelection));
            __builder2.AddMarkupContent(54, "<i class=\"fas fa-chevron-down\"></i>");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(55, "\r\n                            <br><br>");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(56, "Footer", (RenderFragment) ((RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(57, "button");
            __builder2.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSQLCmd));
            // While sqlActive is true the OK button gets Loading and Disabled, which stops a
            // second submit during the await.
            __builder2.AddAttribute(59, "Loading", sqlActive);
            __builder2.AddAttribute(60, "Disabled", sqlActive);
            __builder2.AddContent(61, "OK");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(62, "\r\n            ");
            __builder2.OpenElement(63, "button");
            __builder2.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
            __builder2.AddContent(65, "Cancel");
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Appends each highlighted entry that is not already selected to the end of Selected, in
    /// highlight order. The entry stays in Items; the next render hides it from Available through
    /// selectedSet. An empty highlight does nothing and raises no event.
    /// </summary>
    private async void AddSelection()
    {
        if (avail.Length > 0)
        {
            foreach (string item in avail)
            {
                if (!Selected.Contains(item))
                {
                    Selected.Add(item);
                }
            }
            await SelectedChanged.InvokeAsync(Selected);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Removes each highlighted entry from Selected and appends it to Items if missing. Entries
    /// loaded from "depends" were taken out of Items, so they return at the end of the Available
    /// list rather than at their first position.
    /// </summary>
    private async void RemoveSelection()
    {
        if (sel.Length > 0)
        {
            foreach (string item in sel)
            {
                Selected.Remove(item);
                if (!Items.Contains(item))
                {
                    Items.Add(item);
                }
            }
            await SelectedChanged.InvokeAsync(Selected);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Swaps the first highlighted entry with the one above it: ["a","b","c"] with "c" highlighted
    /// becomes ["a","c","b"]. An index of 0 or -1 changes nothing and raises no event. The swap
    /// happens before the await, so the re-render after the click already shows it.
    /// </summary>
    private async void PromoteSelection()
    {
        if (sel.Length <= 0)
        {
            return;
        }
        string s = sel[0];
        int num = _selected.IndexOf(s);
        if (num > 0)
        {
            _selected.RemoveAt(num);
            _selected.Insert(num - 1, s);
            await SelectedChanged.InvokeAsync(_selected);
        }
    }

    /// <summary>
    /// The bound num &lt; Count - 1 keeps the last entry in place, and num &gt;= 0 rejects unknown
    /// values. ["a","b","c"] with "a" highlighted becomes ["b","a","c"].
    /// </summary>
    private async void DemoteSelection()
    {
        if (sel.Length <= 0 || sel.Length <= 0)
        {
            return;
        }
        var s = sel[0];
        var num = _selected.IndexOf(s);
        if (num >= 0 && num < _selected.Count - 1)
        {
            _selected.RemoveAt(num);
            _selected.Insert(num + 1, s);
            await SelectedChanged.InvokeAsync(_selected);
        }
    }

    /// <summary>
    /// Runs once per dialog instance after the first parameters are set. Items or Selected passed
    /// in by a parent are cleared and replaced by what the vhost document holds.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        RefreshDependencies();
    }

    /// <summary>
    /// Fills the two lists from the in-memory vhost document. Any exception is logged and leaves
    /// the lists as far as they got. An EntityName shorter than expected or without a backslash is
    /// one example, because a negative length reaches Substring.
    /// </summary>
    private void RefreshDependencies()
    {
        Selected.Clear();
        Items.Clear();
        try
        {
            _apptype = EntityName.Substring(0, 3).ToUpper();
            int num = EntityName.IndexOf('\\');
            vHost = EntityName.Substring(4, num - 4);
            instancename = EntityName.Substring(num + 1, EntityName.Length - num - 1);
            XmlNode xmlNode = App.ServerConn.DxVhost.doc.DocumentElement.SelectSingleNode("vhosts/vhost[@name=\"" + vHost + "\"]");
            if (xmlNode != null)
            {
                // Every other SQL instance becomes "SQL:name" and every service "SVC:name". The
                // exclusion compares names only, case-insensitively, so an entry of either kind
                // with the edited entity's name is left out. Docker entries are not offered.
                foreach (object selectNode in xmlNode.SelectNodes("instance"))
                {
                    var value = (selectNode as XmlElement).GetAttribute("name");
                    if (!value.Equals(instancename, StringComparison.OrdinalIgnoreCase))
                    {
                        Items.Add($"SQL:{value}");
                    }
                }

                foreach (XmlElement service in xmlNode.SelectNodes("service"))
                {
                    var value = service.GetAttribute("name");
                    if (!value.Equals(instancename, StringComparison.OrdinalIgnoreCase))
                    {
                        Items.Add($"SVC:{value}");
                    }
                }

                var xpath = string.Empty;
                // Selects the element for the edited entity itself, whose "depends" attribute
                // holds the saved list.
                switch (_apptype)
                {
                    case "SQL":
                        xpath = "instance[@name=\"" + instancename + "\"]";
                        break;
                    case "SVC":
                        xpath = "service[@name=\"" + instancename + "\"]";
                        break;
                    case "DCK":
                        xpath = "docker[@name=\"" + instancename + "\"]";
                        break;
                }
                XmlNode xmlNode2 = xmlNode.SelectSingleNode(xpath);
                if (xmlNode2 != null)
                {
                    // "depends" is a comma-separated list such as "SQL:a,SVC:b". Each part is
                    // removed from Items and appended to Selected in attribute order, even when it
                    // was not in Items. StringSplitOptions.None keeps empty parts, so a trailing
                    // comma adds an empty entry.
                    var d = (xmlNode2 as XmlElement).GetAttribute("depends");
                    if (!string.IsNullOrEmpty(d))
                    {
                        foreach (var item in d.Split(',', StringSplitOptions.None))
                        {
                            Items.Remove(item);
                            Selected.Add(item);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            App.WriteError(e, "");
        }
    }

    /// <summary>
    /// Sends Action "set-depends" with three parameters: vHost, the type and instance, and the
    /// comma-joined selection in list order. For vhost "host1", entity SQL "inst" and selection
    /// ["SVC:b","SQL:a"], that is "host1", "SQL:inst" and "SVC:b,SQL:a"; an empty selection sends
    /// an empty string. A non-zero status alerts and leaves the dialog open. The finally block
    /// re-enables OK on every path.
    /// </summary>
    private async void AddSQLCmd()
    {
        // Set before the first await, so the re-render after the click shows OK disabled while the
        // command runs.
        sqlActive = true;
        try
        {
            var stringList = new List<string>();
            foreach (var item in Selected)
            {
                stringList.Add(item);
            }
            var e = new ObtaLio.DxComMessage();
            e.Action = "set-depends";
            e.Params.Add(vHost);
            e.Params.Add(string.Format("{0}:{1}", _apptype, instancename));
            e.Params.Add(string.Join(",", stringList));
            var returnObject = await App.Serv.ExecuteCommandAsync(e);
            if (returnObject.Status != 0)
            {
                App.ShowAlert("An error has occurred.\n\"" + string.Join(",", stringList) + "\"");
                return;
            }

            App.ShowAlert("Success! Dendencies updated for " + instancename);
            HideModal();
        }
        catch (Exception ex)
        {
            App.WriteError(ex, "");
        }
        finally
        {
            sqlActive = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Cancel and a successful save both end here, passing this dialog's runtime type to
    /// App.RemoveComponent.
    /// </summary>
    private void HideModal()
    {
        App.RemoveComponent(this.GetType());
    }
}
