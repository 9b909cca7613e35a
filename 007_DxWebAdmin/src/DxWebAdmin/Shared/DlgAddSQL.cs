/*
 * Renders a modal dialog for adding a SQL instance to the virtual host named by VHostName, and
 * submits it through the app's command service. On initialization, LoadInstances asks the server
 * which instances the host can take. It drops any name already registered on a vhost that shares a
 * node with this one, and records the ports those instances use. AddSQLCmd checks the bound form
 * fields against those names and ports, sends an add-instance command through an AddInstance
 * overload, and can then set a description with a second update command. While a submission runs,
 * sqlActive disables most inputs and the OK button; HideModal asks App to remove the dialog.
 */
#pragma warning disable 1591

namespace DxWebAdmin.Shared
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Web;
using ObtaLio;
    /// <summary>
    /// Form state lives in public fields that the render tree binds two-way, so each field holds
    /// the last value committed by an input's change event.
    /// </summary>
    public class DlgAddSQL : ComponentBase
    {
        /// <summary>
        /// Ports of instances on every vhost that shares a node with this host, as strings;
        /// AddSQLCmd rejects a typed port found here, comparing text rather than numbers.
        /// </summary>
        public List<string> existingPorts = new List<string>();
        /// <summary>
        /// Names of instances on vhosts sharing a node with this host; LoadInstances replaces the
        /// list, and AddSQLCmd compares against it ignoring case.
        /// </summary>
        public List<string> existingInstances = new List<string>();
        /// <summary>
        /// The selected instance name; an empty string matches the blank first option and is
        /// rejected on submit.
        /// </summary>
        public string newSQL = "";


        /// <summary>
        /// Names offered in the dropdown; LoadInstances clears it, refills it, then swaps in a
        /// sorted copy.
        /// </summary>
        public List<string> NewSQLs = new List<string>();

        public string SQLDescription = "";
        public string SQLLogin = "";
        public string SQLPassword = "";
        public string SQLDataPath = "";
        public string SQLLogPath = "";
        public string SQLPort = "";
        /// <summary>
        /// True from the moment OK is pressed until AddSQLCmd finishes; it disables the bound
        /// inputs and sets the OK button's Loading and Disabled attributes.
        /// </summary>
        public bool sqlActive = false;
        public object sqlAuto = new();
        /// <summary>
        /// When true, the add-instance command is sent without the trailing "keep" parameter; when
        /// false, "keep" is appended.
        /// </summary>
        public bool SQLNewVirtual = true;

        /// <summary>
        /// Builds a Dialog component with Body and Footer fragments. Each input writes back through
        /// a binder on onchange, so a field updates when the control commits a change, not on every
        /// keystroke. Sequence numbers are fixed per markup position, so loops reuse the same
        /// numbers for every item they emit.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Dialog>(0);
            __builder.AddAttribute(1, "Show", true);
            __builder.AddAttribute(2, "Title", "Add SQL Instance");
            __builder.AddAttribute(3, "Size", "lg");
            __builder.AddAttribute(4, "Body", new Microsoft.AspNetCore.Components.RenderFragment((__builder2) => {
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", "row");
                __builder2.AddMarkupContent(7, "<div class=\"col-2\">Instance Name:</div>\r\n            ");
                __builder2.OpenElement(8, "div");
                __builder2.AddAttribute(9, "class", "col-10");
                __builder2.OpenElement(10, "select");
                __builder2.AddAttribute(11, "TValue", "string");
                // Every input whose disabled attribute is tied to sqlActive locks while a
                // submission is in flight.
                __builder2.AddAttribute(12, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(sqlActive));
                __builder2.AddAttribute(13, "value", newSQL);
                __builder2.AddAttribute(14, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => newSQL = __value, newSQL));
                __builder2.SetUpdatesAttributeName("value");
                // A blank option comes first, so the initial empty newSQL shows as "no selection"
                // instead of silently picking the first name.
                __builder2.OpenElement(15, "option");
                __builder2.AddAttribute(16, "value", "");
                __builder2.CloseElement();
                // Each remaining option uses the instance name as both its value and its text;
                // with an empty list only the blank option appears.
                foreach (var ddata in NewSQLs)
                {
                    __builder2.OpenElement(17, "option");
                    __builder2.AddAttribute(18, "value", ddata);
                    __builder2.AddContent(19, ddata);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(20, "\r\n        ");
                __builder2.OpenElement(21, "div");
                __builder2.AddAttribute(22, "class", "row");
                __builder2.AddMarkupContent(23, "<div class=\"col-2\">Description:</div>\r\n            ");
                __builder2.OpenElement(24, "div");
                __builder2.AddAttribute(25, "class", "col-10");
                __builder2.OpenElement(26, "input");
                __builder2.AddAttribute(27, "type", "text");
                __builder2.AddAttribute(28, "role", "textbox");
                __builder2.AddAttribute(29, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(sqlActive));
                __builder2.AddAttribute(30, "value", SQLDescription);
                __builder2.AddAttribute(31, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => SQLDescription = __value, SQLDescription));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(32, "\r\n        ");
                __builder2.OpenElement(33, "div");
                __builder2.AddAttribute(34, "class", "row");
                __builder2.AddMarkupContent(35, "<div class=\"col-2\">TCP Port:</div>\r\n            ");
                __builder2.OpenElement(36, "div");
                __builder2.AddAttribute(37, "class", "col-10");
                __builder2.OpenElement(38, "input");
                __builder2.AddAttribute(39, "type", "text");
                __builder2.AddAttribute(40, "role", "textbox");
                __builder2.AddAttribute(41, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(sqlActive));
                __builder2.AddAttribute(42, "value", SQLPort);
                __builder2.AddAttribute(43, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => SQLPort = __value, SQLPort));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(44, "\r\n\r\n        ");
                __builder2.OpenElement(45, "div");
                __builder2.AddAttribute(46, "class", "row");
                __builder2.AddMarkupContent(47, "<div class=\"col-2\">Data Path:</div>\r\n            ");
                __builder2.OpenElement(48, "div");
                __builder2.AddAttribute(49, "class", "col-10");
                __builder2.OpenElement(50, "input");
                __builder2.AddAttribute(51, "type", "text");
                __builder2.AddAttribute(52, "role", "textbox");
                __builder2.AddAttribute(53, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(sqlActive));
                // Both path inputs point at the element with id "datalist", rendered after the log
                // path input; the browser offers its options as suggestions but still accepts any
                // typed text.
                __builder2.AddAttribute(54, "list", "datalist");
                __builder2.AddAttribute(55, "value", SQLDataPath);
                __builder2.AddAttribute(56, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => SQLDataPath = __value, SQLDataPath));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(57, "\r\n        ");
                __builder2.OpenElement(58, "div");
                __builder2.AddAttribute(59, "class", "row");
                __builder2.AddMarkupContent(60, "<div class=\"col-2\">Log Path:</div>\r\n            ");
                __builder2.OpenElement(61, "div");
                __builder2.AddAttribute(62, "class", "col-10");
                __builder2.OpenElement(63, "input");
                __builder2.AddAttribute(64, "type", "text");
                __builder2.AddAttribute(65, "role", "textbox");
                __builder2.AddAttribute(66, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(sqlActive));
                __builder2.AddAttribute(67, "list", "datalist");
                __builder2.AddAttribute(68, "value", SQLLogPath);
                __builder2.AddAttribute(69, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => SQLLogPath = __value, SQLLogPath));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(70, "\r\n                ");
                __builder2.OpenElement(71, "datalist");
                __builder2.AddAttribute(72, "id", "datalist");
                // The volumes of this vhost become the path suggestions; the host is looked up by
                // VHostName on every render.
                foreach (string vol in App.Serv.vHosts[VHostName].Volumes)
                {
                    __builder2.OpenElement(73, "option");
                    __builder2.AddContent(74, vol);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(75, "\r\n        ");
                __builder2.OpenElement(76, "div");
                __builder2.AddAttribute(77, "class", "row");
                __builder2.AddMarkupContent(78, "<div class=\"col-2\">New virtualization:</div>\r\n            ");
                __builder2.OpenElement(79, "div");
                __builder2.AddAttribute(80, "class", "col-10");
                __builder2.OpenElement(81, "input");
                __builder2.AddAttribute(82, "class", "form-check-input");
                __builder2.AddAttribute(83, "type", "checkbox");
                __builder2.AddAttribute(84, "name", "SQLNewVirtual");
                // The checkbox binds its checked attribute instead of value, so the binder
                // converts the change event to a bool.
                __builder2.AddAttribute(85, "checked", SQLNewVirtual);
                __builder2.AddAttribute(86, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => SQLNewVirtual = __value, SQLNewVirtual));
                __builder2.SetUpdatesAttributeName("checked");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(87, "\r\n\r\n        ");
                __builder2.OpenElement(88, "div");
                __builder2.AddAttribute(89, "class", "row");
                __builder2.AddMarkupContent(90, "<div class=\"col-2\">Login:</div>\r\n            ");
                __builder2.OpenElement(91, "div");
                __builder2.AddAttribute(92, "class", "col-10");
                __builder2.OpenElement(93, "input");
                __builder2.AddAttribute(94, "type", "text");
                __builder2.AddAttribute(95, "role", "textbox");
                // autocomplete="off" asks the browser not to fill this field from saved entries;
                // this input has no disabled binding, so it stays editable during a submission.
                __builder2.AddAttribute(96, "autocomplete", "off");
                __builder2.AddAttribute(97, "class", "textNoautocomplete");
                __builder2.AddAttribute(98, "value", SQLLogin);
                __builder2.AddAttribute(99, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => SQLLogin = __value, SQLLogin));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(100, "\r\n\r\n\r\n        ");
                __builder2.OpenElement(101, "div");
                __builder2.AddAttribute(102, "class", "row");
                __builder2.AddMarkupContent(103, "<div class=\"col-2\">Password:</div>\r\n            ");
                __builder2.OpenElement(104, "div");
                __builder2.AddAttribute(105, "class", "col-10");
                __builder2.OpenElement(106, "input");
                __builder2.AddAttribute(107, "type", "password");
                __builder2.AddAttribute(108, "role", "textbox");
                __builder2.AddAttribute(109, "disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(sqlActive));
                // "new-password" keeps the browser from filling a stored password into this field.
                __builder2.AddAttribute(110, "autocomplete", "new-password");
                __builder2.AddAttribute(111, "value", SQLPassword);
                __builder2.AddAttribute(112, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => SQLPassword = __value, SQLPassword));
                __builder2.SetUpdatesAttributeName("value");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.AddAttribute(113, "Footer", new Microsoft.AspNetCore.Components.RenderFragment((__builder2) => {
                __builder2.OpenElement(114, "button");
                // The click callback is created with this component as receiver, so Blazor
                // re-renders after the handler's synchronous part. That part ends at the first
                // await, so sqlActive=true is shown before the server call completes.
                __builder2.AddAttribute(115, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
AddSQLCmd
                ));
                __builder2.AddAttribute(116, "Loading", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(sqlActive));
                __builder2.AddAttribute(117, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(sqlActive));
                __builder2.AddContent(118, "OK");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(119, "\r\n        ");
                // Cancel closes the dialog without touching any form state or sending a command.
                __builder2.OpenElement(120, "button");
                __builder2.AddAttribute(121, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
HideModal
                ));
                __builder2.AddContent(122, "Cancel");
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
       
    /// <summary>
    /// Copies a chosen value into the log path field.
    /// </summary>
    public void OnSelectedValueChanged(string value)
    {
        SQLLogPath = value;
    }

        [global::System.Reflection.Obfuscation(Exclude=true, Feature="renaming")]
       [Parameter]
    public string VHostName { get; set; }

       
    public object selectedSearchValue { get; set; }

    /// <summary>
    /// Stores the value passed in as the current search selection.
    /// </summary>
    void MySearchHandler(object newValue)
    {
        selectedSearchValue = newValue;
    }

    /// <summary>
    /// Pairs a 1-based position with a node name of this vhost.
    /// </summary>
    public class MySelectModel
    {
        public int MyValueField { get; set; }
        public string MyTextField { get; set; }
    }

    public IEnumerable<MySelectModel> myDdlData;

    /// <summary>
    /// LoadInstances is async void, so it returns at its first await and myDdlData is built before
    /// the instance list arrives.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        LoadInstances();

        // Builds one entry per node of this vhost, numbered from 1 in key order; for nodes "A" and
        // "B" this gives (1,"A") and (2,"B"). The query is deferred, so each enumeration reads the
        // node keys again.
        myDdlData = Enumerable.Range(1, App.Serv.vHosts[VHostName].vHostNodes.Count)
    .Select(x => new MySelectModel { MyTextField = App.Serv.vHosts[VHostName].vHostNodes.Keys.ToArray()[x - 1], MyValueField = x });
    }

    /// <summary>
    /// Fills NewSQLs, existingInstances and existingPorts. NewSQLs is cleared first, so a failed or
    /// refused call leaves only the blank option in the dropdown.
    /// </summary>
    internal async void LoadInstances()
    {
        NewSQLs.Clear();
        List<string> availSQL = new List<string>();
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        DxComMessage dx;
        var getMessage = new DxComMessage
        {
            Action = "vhost-get-sql-instances"
        };
        getMessage.Params.Add(VHostName);
        try
        {
            dx = await App.Serv.ExecuteCommandAsync(getMessage);
            // A non-zero Status means the server refused; the alert shows its message from
            // Params[0], and the finally block still re-renders.
            if (dx.Status != 0)
            {
                App.ShowAlert("Error: " + dx.Params[0] + ".\r\nOne or more nodes is unavailable. Please ensure all nodes are up before adding an instance.");
                return;
            }
            // The reply's first parameter is XML; every element named "instance" contributes its
            // name attribute as an available instance.
            doc.LoadXml(dx.Params[0]);
            foreach (System.Xml.XmlNode node in doc.DocumentElement.GetElementsByTagName("instance"))
            {
                availSQL.Add(node.Attributes.GetNamedItem("name").InnerText);
            }

            List<string> sqls = new List<string>();
            existingPorts.Clear();

            List<string> currNodes = new List<string>();
            // Collects the node names of this vhost, to find which other vhosts run on the same
            // machines.
            foreach (string nn in App.Serv.vHosts[VHostName].vHostNodes.Keys)
            {
                currNodes.Add(nn);
            }


            // Any vhost holding one of these nodes adds all its instance names and ports. A vhost
            // that shares two nodes adds them twice, which is harmless for the later Contains
            // checks. For example, if this host has nodes N1 and N2 and another vhost on N2 runs
            // SQL1 on 1433, SQL1 is withheld from the dropdown and 1433 is treated as taken.
            foreach (var vhost in App.Serv.vHosts.Values)
            {

                foreach (var nd in currNodes)
                {
                    if (vhost.vHostNodes.ContainsKey(nd))
                    {
                        foreach (var sql in vhost.Instances.Values)
                        {
                            sqls.Add(sql.Name);
                            existingPorts.Add(sql.Port);
                        }
                    }
                }
            }
            existingInstances = sqls;
            // This filter uses the default case-sensitive Contains, while AddSQLCmd later checks
            // the same list ignoring case.
            foreach (var avsql in availSQL)
            {
                if (!sqls.Contains(avsql))
                {
                    NewSQLs.Add(avsql);
                }
            }
            NewSQLs = NewSQLs.OrderBy(q => (q))
              .ToList();
        }
        catch (Exception ex)
        {
            // Any exception, such as malformed XML or a missing name attribute, is logged, and the
            // lists keep whatever was filled so far.
            App.WriteError(ex, "");
        }
        finally
        {
            // Blazor does not await an async void method, so this explicit re-render is what shows
            // the loaded names once the reply arrives.
            StateHasChanged();
        }
    }
    /// <summary>
    /// Runs the checks in order and stops at the first failure with a message; the finally block
    /// then clears sqlActive again.
    /// </summary>
    internal async void AddSQLCmd()
    {
        sqlActive = true;
        try
        {
            // Hosts of any type other than DxEnterprise need a login and password, and their log
            // path is forced to the data path, replacing whatever was typed.
            if (App.Serv.GetVhostType(VHostName) != VhostType.DxEnterprise)
            {
                if (string.IsNullOrEmpty(SQLLogin))
                {
                    App.SimpMsg("The login cannot be empty.", "Input Error", "sm");
                    return;
                }
                if (string.IsNullOrEmpty(SQLPassword))
                {
                    App.SimpMsg("The password cannot be empty.", "Input Error", "sm");
                    return;
                }
                SQLLogPath = SQLDataPath;
            }
            if (string.IsNullOrEmpty(newSQL))
            {
                App.SimpMsg("Instance Name cannot be empty.", "Input Error", "sm");
                return;
            }
            // Case-insensitive, so "sql1" is rejected when "SQL1" already exists on a host sharing
            // a node.
            if (existingInstances.Contains(newSQL, StringComparer.OrdinalIgnoreCase))
            {
                App.SimpMsg("Instance Name must be unique.", "Input Error", "sm");
                return;
            }
            if (string.IsNullOrEmpty(SQLPort))
            {
                App.SimpMsg("TCP Port cannot be empty.", "Input Error", "sm");
                return;
            }
            // This is a text match done before parsing, so "01433" passes even when "1433" is
            // taken, then parses to 1433.
            if (existingPorts.Contains(SQLPort, StringComparer.OrdinalIgnoreCase))
            {
                App.SimpMsg("TCP Port must be unique.", "Input Error", "sm");
                return;
            }

            int num_port;
            // The port must parse as an int in the TCP range; "0", "70000" and "abc" all fail
            // here.
            if (!int.TryParse(SQLPort, out num_port) || (num_port < 1 || num_port > 65535))
            {
                App.SimpMsg("TCP Port must be an integer between 1 and 65535.", "Input Error", "sm");
                return;
            }

            if (string.IsNullOrEmpty(SQLDataPath))
            {
                App.SimpMsg("Data Path cannot be empty.", "Input Error", "sm");
                return;
            }
            if (string.IsNullOrEmpty(SQLLogPath))
            {
                App.SimpMsg("Log Path cannot be empty.", "Input Error", "sm");
                return;
            }

            // Ensures Encrypt receives a non-null string when no password was given.
            if (string.IsNullOrEmpty(SQLPassword))
            {
                SQLPassword = "";
            }

            // Both paths are trimmed of surrounding whitespace; the password is sent only in its
            // encrypted form.
            InstanceInfo newinstance = new InstanceInfo() {
                vhost = VHostName,
                instancename = newSQL,
                tcpport = SQLPort,
                datapath = SQLDataPath.Trim(),
                logpath = SQLLogPath.Trim(),
                overwritetarget = SQLNewVirtual,
                description = SQLDescription,
                login = SQLLogin,
                password = await App.Encrypt(SQLPassword)
                };

            // The overload is picked by whether a login was given.
            DxComMessage result = await AddInstance(newinstance);

            if (result.Status == 0)
            {
                // With a description, a second command sets it as an attribute on the new
                // instance's element. The vhost and instance are selected by name, and the
                // description value is XML-escaped.
                if (!newinstance.description.Equals(""))
                {
                    var updateattribs = new List<string>();

                    // Placeholders: {0} is the instance name, {1} the escaped description, {2} the
                    // vhost name; &quot; keeps the inner quotes from ending the select attribute.
                    string updateattribute = string.Format("<set-attribute select=\"vhosts/vhost[@name = &quot;{2}&quot;]/instance[@name = &quot;{0}&quot;]\" name=\"description\" value=\"{1}\" />", newinstance.instancename, System.Security.SecurityElement.Escape(newinstance.description), newinstance.vhost);

                    updateattribs.Add(updateattribute);

                    // The single set-attribute element is wrapped in an XML declaration and an rss
                    // root before being sent as the only parameter.
                    string modify_manifest = "<?xml version=\"1.0\"  ?><rss version=\"2.0\">" + string.Join("", updateattribs) + "</rss>";
                    string update_action = "update-dxvhost";
                    var comMessage = new DxComMessage
                    {
                        Action = update_action
                    };

                    comMessage.Params.Add(modify_manifest);
                    var update_result = await App.Serv.ExecuteCommandAsync(comMessage);
                    App.AddNotification(newSQL+ "Added Successfully", "SQL Maintenance", NotificationList.Severity.Success);
                    HideModal();
                }
            }
            else
            {
                // The server's reason is read from Params[0] and shown as a warning.
                App.AddNotification("Error Adding Instance:\n" + result.Params[0], "SQL Maintenance", NotificationList.Severity.Warning);
                sqlActive = false;
            }
            // Closes the dialog after either outcome, as long as no exception was thrown.
            HideModal();
        }
        catch (Exception ex)
        {
            // On an exception the dialog stays open, and the finally block re-enables the form so
            // the user can retry.
            App.ShowAlert("Error Adding Instance " + newSQL);
            App.WriteError(ex, "");
        }
        finally
        {
            sqlActive = false;
        }
    }



    /// <summary>
    /// A non-empty login chooses the overload that also sends login and password; otherwise the
    /// shorter form is used.
    /// </summary>
    public async Task<DxComMessage> AddInstance(InstanceInfo _info)
    {
        if (!string.IsNullOrEmpty(_info.login))
            return await AddInstance(_info.vhost, _info.instancename, _info.tcpport, _info.datapath, _info.logpath, _info.login, _info.password, _info.overwritetarget);
        else
            return await AddInstance(_info.vhost, _info.instancename, _info.tcpport, _info.datapath, _info.logpath, _info.overwritetarget);
    }

    /// <summary>
    /// Sends parameters in this order: "vhost\instance", port, data path, log path, then "keep"
    /// only when overwritetarget is false. For vhost "VH1" and instance "SQL2" the first parameter
    /// is "VH1\SQL2".
    /// </summary>
    public async Task<DxComMessage> AddInstance(string vhost,
               string instancename,
               string tcpport,
               string datapath,
               string logpath,
               bool overwritetarget)
    {
        string action = "add-instance";

        var comMessage = new DxComMessage
        {
            Action = action
        };

        comMessage.Params.Add(vhost + "\\" + instancename);
        comMessage.Params.Add(tcpport);
        comMessage.Params.Add(datapath);
        comMessage.Params.Add(logpath);
        if (overwritetarget)
        {
            return await App.Serv.ExecuteCommandAsync(comMessage);
        }
        comMessage.Params.Add("keep");
        return await App.Serv.ExecuteCommandAsync(comMessage);

    }

    /// <summary>
    /// Same as the shorter overload but with login and password after the log path, so an optional
    /// "keep" lands seventh instead of fifth.
    /// </summary>
    public async Task<DxComMessage> AddInstance(string vhost,
                   string instancename,
                   string tcpport,
                   string datapath,
                   string logpath,
                   string login,
                   string password,
                   bool overwritetarget)
    {
        string action = "add-instance";

        var comMessage = new DxComMessage
        {
            Action = action
        };

        comMessage.Params.Add(vhost + "\\" + instancename);
        comMessage.Params.Add(tcpport);
        comMessage.Params.Add(datapath);
        comMessage.Params.Add(logpath);
        comMessage.Params.Add(login);
        comMessage.Params.Add(password);
        if (overwritetarget)
        {
            return await App.Serv.ExecuteCommandAsync(comMessage);
        }
        comMessage.Params.Add("keep");
        return await App.Serv.ExecuteCommandAsync(comMessage);

    }



    /// <summary>
    /// Passes this component's runtime type to App.RemoveComponent to close the dialog.
    /// </summary>
    private void HideModal()
    {
        App.RemoveComponent(this.GetType());
    }
    }
}
#pragma warning restore 1591
