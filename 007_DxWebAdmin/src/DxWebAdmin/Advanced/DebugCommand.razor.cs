/*
 * Runs a debug console page: the text box, with suggestions drawn from the shared command history,
 * feeds `command`, and Enter or the Submit button calls SubmitCommand. SubmitCommand splits the
 * line with CommandLineToArgs, stores the raw line in App.Serv.DebugCom and then takes one of two
 * paths. "get-alerts" is answered locally by writing the alert manager's alerts as XML; any other
 * line is sent to the server with the first word as the action and the rest as parameters. Either
 * reply goes through ParseXML to be indented, and the result is kept in last_result for display.
 */
using ObtaLio;
using DxWebAdmin.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace DxWebAdmin.Advanced
{
    [Route("/debug")]
    public class DebugCommand : ComponentBase
    {
        [Inject] private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Two-way bound to the input: the onchange binder writes the typed text here, and the
        /// value attribute shows it back.
        /// </summary>
        public string command = "";
        /// <summary>
        /// Stays null until the first submit, so the result block is not rendered before then; an
        /// empty command sets it to "", which renders an empty block.
        /// </summary>
        public string last_result;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "whiteBackground");
            __builder.AddMarkupContent(2, "<h3>Debug</h3><br>\r\n\r\n    ");
            __builder.OpenElement(3, "input");
            __builder.AddAttribute(4, "id", "TxtDebug");
            __builder.AddAttribute(5, "role", "search");
            // Bound as a plain Action rather than an EventCallback, so the page is only
            // re-rendered when SubmitCommand calls StateHasChanged itself.
            __builder.AddAttribute(6, "onkeypress", new Action<KeyboardEventArgs>(
# nullable restore
#line 16 "/local/devel/sdk/WebAdmin/DxWebAdmin/Advanced/DebugCommand.razor"
                                         keypress

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(7, "list", "pastcommands");
            __builder.AddAttribute(8, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
# nullable restore
#line 16 "/local/devel/sdk/WebAdmin/DxWebAdmin/Advanced/DebugCommand.razor"
                                                                       command

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(9, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(__value => 
# nullable restore
#line 16 "/local/devel/sdk/WebAdmin/DxWebAdmin/Advanced/DebugCommand.razor"
                                                                                                           command = __value

#line default
#line hidden
#nullable disable
            , 
# nullable restore
#line 16 "/local/devel/sdk/WebAdmin/DxWebAdmin/Advanced/DebugCommand.razor"
                                                                                                           command

#line default
#line hidden
#nullable disable
            ), null));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(10, "\r\n            ");
            __builder.OpenElement(11, "datalist");
            __builder.AddAttribute(12, "id", "pastcommands");
#nullable restore
#line 18 "/local/devel/sdk/WebAdmin/DxWebAdmin/Advanced/DebugCommand.razor"
                 // Each previously submitted command becomes an option of the "pastcommands"
                 // datalist that the input names in its list attribute.
                 foreach (var item in App.Serv.DebugCom)
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(13, "option");
            __builder.AddContent(14, 
#nullable restore
#line 20 "/local/devel/sdk/WebAdmin/DxWebAdmin/Advanced/DebugCommand.razor"
                      item

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
#nullable restore
#line 21 "/local/devel/sdk/WebAdmin/DxWebAdmin/Advanced/DebugCommand.razor"
                }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\r\n            ");
            __builder.OpenElement(16, "button");
            __builder.AddAttribute(17, "id", "BtnDebug");
            __builder.AddAttribute(18, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
# nullable restore
#line 22 "/local/devel/sdk/WebAdmin/DxWebAdmin/Advanced/DebugCommand.razor"
                             SubmitCommand

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(19, "type", "Submit");
            __builder.AddAttribute(20, "block", "true");
            __builder.AddContent(21, "Submit");
            __builder.CloseElement();
            if (last_result != null)
            {
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "id", "xml");
                __builder.AddContent(24, last_result);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        internal void keypress(KeyboardEventArgs s)
        {
            // Only the Enter key submits; other keys just type into the box.
            if (s.Key == "Enter")
            {
                SubmitCommand();
            }
        }

        internal async void SubmitCommand()
        {
            // An empty or whitespace-only line gives zero arguments, as do lines that hold nothing
            // but quote characters.
            string[] cmds = CommandLineToArgs(command);
            // if empty command, no action
            if (cmds.Length == 0) {
                last_result = "";
                return;
            }

            // add to past commands list
            if (!App.Serv.DebugCom.Contains(command)) { 
                App.Serv.DebugCom.Add(command);
            }

            DxComMessage message = new DxComMessage();
            message.Action = cmds[0];

            // argument from command
            for (int i = 1; i < cmds.Length; ++i) {
                // Every word after the first is passed on in order, with quote characters already
                // removed.
                message.Params.Add(cmds[i]);
            }

            try
            {

                // Matched case-insensitively, so "GET-ALERTS" also takes this local path and no
                // server call is made.
                if (cmds[0].Equals("get-alerts",StringComparison.OrdinalIgnoreCase))
                {
                    // Fallback text that stays only if the generated XML fails to parse.
                    last_result = "No active alerts.";
                    using (StringWriter stringWriter = new StringWriter())
                    {
                        using (XmlWriter writer = XmlWriter.Create(stringWriter))
                        {
                            writer.WriteStartElement("alerts");

                            foreach (DxComAlertInfo info in App.ServerConn.AlertManager.Alerts)
                            {
                                // Each alert element holds the alert text as a text node, followed
                                // by child elements for host, component, severity, info and
                                // timestamp.
                                writer.WriteStartElement("alert");
                                writer.WriteString(info.alert);
                                writer.WriteElementString("host", info.host);
                                writer.WriteElementString("component", info.component);
                                writer.WriteElementString("severity", info.severity.ToString());
                                writer.WriteElementString("info", info.info);
                                writer.WriteElementString("timestamp", info.timestamp.ToString());
                                writer.WriteEndElement();
                            }

                            writer.WriteEndElement();
                        }

                        // parse for xml
                        var t = ParseXML(new List<string> { stringWriter.ToString() });
                        // get rid of error message
                        if (!t.Equals("Error Parsing xml")) {
                            last_result = t;
                        }
                    }
                }
                else { 
                    // Send DxComMessage
                    DxComMessage result = await App.Serv.ExecuteCommandAsync(new DxComCommandContext(message));
                    // A null reply leaves the previous result on screen; the page is still
                    // re-rendered below.
                    if (result != null)
                    {
                        string s = ParseXML(result.Params);
                        // if not xml parseable, return message. else the parsed xml.
                        if (s.Equals("Error Parsing xml"))
                        {
                            // Non-XML replies are shown as the raw parameters, one per line.
                            last_result = string.Join(Environment.NewLine, result.Params); 
                        }
                        else
                        {
                            last_result = s;
                        }
                    }
                }

                this.StateHasChanged();
            }
            catch (Exception e)
            {
                // The exception is only logged, and last_result keeps its previous value because
                // StateHasChanged is skipped.
                App.WriteError(e, "Debug command caught exception:");
            }
        }


        // converts xml to a readable output
        protected string ParseXML(List<string> p)
        {
            string s1 = "";

            using (StringWriterWithEncoding sw = new StringWriterWithEncoding())
            {
                // start writer
                XmlDocument doc = new XmlDocument();
                // try to parse for xml, else return error
                try
                {
                    // All parameters are joined with newlines before parsing, so an XML reply
                    // spread over several parameters is read as one document; text with more than
                    // one root element, or with none, throws and ends in the error branch.
                    doc.LoadXml(string.Join(Environment.NewLine, p));
                    // Indentation is what turns a single-line reply into readable nested output.
                    var settings = new XmlWriterSettings { Indent = true };

                    using (XmlWriter xw = XmlWriter.Create(sw, settings))
                    {
                        // otherwise seralize xml
                        doc.WriteContentTo(xw);
                        // Flushing before the writer is disposed makes sure all buffered output is
                        // in sw before ToString reads it.
                        xw.Flush();
                    }

                    sw.Flush();
                    s1 = sw.ToString();
                }
                catch (Exception ex)
                {
                    // Sentinel string that callers compare against; it is returned instead of
                    // throwing.
                    s1 = "Error Parsing xml";
                    App.WriteError(ex, s1);
                }
            }

            return s1;
        }


        protected override void OnParametersSet() 
        {
            base.OnParametersSet();
        }

        /// <summary>
        /// Splits a line into arguments on spaces and tabs, with double quotes grouping words. For
        /// example, `get "a b"c d` gives ["get", "a bc", "d"]: the quotes are dropped, and quoted
        /// text joins onto whatever touches it.
        /// </summary>
        public string[] CommandLineToArgs(string cmdline)
        {
            // create a list to pass sequentially.
            
            List<string> arg_list = new List<string>();

            // saves builds thru loop, recompiled as string every loop after for whitespace, '', and tabs
            StringBuilder s1 = new StringBuilder();

            // current loop stop
            int l=0;

            // if its currently tracking between (" <stuff> ")
            bool quotation = false;

            while(l < cmdline.Length) { 
                // The index is advanced here, so every path through the switch moves on by exactly
                // one character.
                char c = cmdline[l++];

                switch (c)
                {
                    // if the character is currently tracking between " ", ignore for whitespace checking
                    case '\t':
                    case ' ':
                        // Inside quotes, whitespace is kept as part of the current argument.
                        if (quotation)
                        {
                            s1.Append(c);
                        }

                        // if character is not in string and whitespace or tab, save the string and clear for new command
                        else if (s1.Length > 0)
                        {
                            // Runs of whitespace outside quotes yield no empty arguments, because
                            // an argument is only emitted when the builder has text in it.
                            arg_list.Add(s1.ToString());
                            s1.Clear();
                        }
                        break;

                    // if double quote (") is found, toggle quotation.
                    case '"':
                        // A quote only toggles the mode and is never copied, so `""` adds nothing,
                        // and an unclosed quote keeps every space up to the end of the line.
                        quotation = !quotation;
                        break;

                    default:
                        s1.Append(c);
                        break;
                }
            }

            // if there is still a command saved, add it to the list.
            if (s1.Length > 0)
            {
                // Emits the last argument, because it has no trailing whitespace to trigger the
                // add inside the loop.
                arg_list.Add(s1.ToString());
            }

            // return list created
            return arg_list.ToArray();
        }
    }
}
