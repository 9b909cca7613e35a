/*
 * Runs a dialog that creates or edits one performance alert policy: the object kind and object, a
 * counter, a threshold with its unit, and the actions (email list, script, load balance with
 * priority, enabled flag), which it sends to the server as one command message. OnInitialized
 * calls PolicyLoad, which either gives a new policy a GUID id or copies an existing entry from
 * App.Serv.PolicyData into the form fields. Picking a kind calls GetCounters, which fetches the
 * server's counter list and keeps the matching group; picking a counter calls CounterChanged,
 * which sets the threshold unit and unlocks the right inputs. SavePolicy checks the fields in a
 * fixed order, builds an add-policy or update-policy message, and closes the dialog only when the
 * server reports success. All form state lives in public fields that the render tree reads on each
 * render and the event handlers write.
 */
using System;
using System.Linq;
using ObtaLio;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;
using System.Threading;
using System.Xml;

namespace DxWebAdmin.Shared
{
	/// <summary>
	/// Has no constructor and no injected services; it reaches the server and the shared object
	/// collections through App and App.Serv.
	/// </summary>
	public class DlgPolicyPerformance : ComponentBase
	{
		[System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
		[Parameter]
		public string PolicyID { get; set; } = "";

		/// <summary>
		/// Counter names shown in the Counters select; GetCounters replaces the whole list once the
		/// server replies, so it stays empty until the first reply arrives.
		/// </summary>
		public List<string> Counters = new();
		public PolicyInfo _pInfo = new PolicyInfo();
		/// <summary>
		/// True for a new policy and false once PolicyLoad finds the id; it chooses add-policy or
		/// update-policy and whether Type, For and Counters render as controls or as plain text.
		/// </summary>
		public bool bNew = true;
		/// <summary>
		/// When true the Priority select is disabled; ClickedLoadBalance clears it when load
		/// balance is switched on and sets it again when switched off.
		/// </summary>
		public bool bPriority = true;
		public bool ThreshPer = true;
		public bool ThreshMB = true;
		public bool ThreshKB = true;
		/// <summary>
		/// When true the threshold box is disabled and SavePolicy skips all threshold checks;
		/// CounterChanged clears it for every counter except System-Down.
		/// </summary>
		public bool ThreshInpt = true;
		/// <summary>
		/// When true the Execute Script box is disabled; it starts true, so the box stays locked
		/// until a counter is picked.
		/// </summary>
		public bool bScript = true;
		/// <summary>
		/// Selected object kind, holding the radio value System, Instance, Service or Docker; it is
		/// empty until a radio is picked or PolicyLoad matches the stored object to a collection.
		/// </summary>
		public string type = "";
		/// <summary>
		/// Key of the chosen object in the collection for type; for an instance, SavePolicy swaps
		/// it for the instance's Name before building the message.
		/// </summary>
		public string typeItem = "";
		/// <summary>
		/// Priority as text, matching the select options 0 to 5; it goes into the message
		/// unchanged.
		/// </summary>
		public string Priority = "0";
		/// <summary>
		/// Filled by SavePolicy from the chosen object's VHostName, cleared for System, and sent as
		/// the last message parameter.
		/// </summary>
		public string Vhost = "";
		/// <summary>
		/// Threshold unit, one of the radio values Per, MB or KB, or empty for System-Down; Per
		/// enables the 0 to 100 check and appends a percent sign to the value that is sent.
		/// </summary>
		public string ThreshType = "Per";
		/// <summary>
		/// Raw threshold text as typed; for example "80" with unit Per is sent as "80%".
		/// </summary>
		public string ThreshVal = "";
		public string totalPer = "";
		public string totalMem = "";
		/// <summary>
		/// Operator addresses separated by commas or semicolons; SavePolicy turns semicolons into
		/// commas before it checks and sends them.
		/// </summary>
		public string emailOperators = "";
		public string exeScript = "";
		public string Description = "";
		/// <summary>
		/// Set only through CounterChanged, so the unit and the locked inputs stay in step with the
		/// chosen counter.
		/// </summary>
		public string counterItem = "";
		/// <summary>
		/// Read by the OK button for both its Loading and disabled attributes.
		/// </summary>
		public bool frmtActive = false;
		/// <summary>
		/// Flipped by the Enabled button and sent as bool.ToString text, that is "True" or "False".
		/// </summary>
		public bool bEnabled = false;
		/// <summary>
		/// State of the Load Balance checkbox; PolicyLoad sets it when the stored priority is above
		/// zero.
		/// </summary>
		public bool bLoadBal = false;
		/// <summary>
		/// Disables the Load Balance button; CounterChanged sets it only for the System-Down
		/// counter and clears it for every other counter.
		/// </summary>
		public bool DisbleLoadBal = false;

		/// <summary>
		/// Builds the dialog directly into the render tree as a Dialog component whose Body and
		/// Footer parameters are render fragments. The first integer of each call is a fixed
		/// sequence number that the renderer uses to match frames between renders, so each call
		/// site keeps its own number, and loops reuse a single number for each repeated option.
		/// </summary>
		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			__builder.OpenComponent<DxWebAdmin.Shared.Dialog>(0);
			__builder.AddAttribute(1, "Show", true);
			__builder.AddAttribute(2, "Title", "Policy Detail");
			// The fragment closes over this component, so it reads the current field values each
			// time the Dialog renders it.
			__builder.AddAttribute(3, "Body", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
				__builder2.OpenElement(4, "div");
				__builder2.AddAttribute(5, "class", "row");
				__builder2.OpenElement(6, "div");
				__builder2.AddAttribute(7, "class", "col-12");
				__builder2.OpenElement(8, "div");
				__builder2.AddAttribute(9, "class", "row");
				__builder2.AddMarkupContent(10, "<div class=\"col-3\">Policy ID:</div>\r\n                    ");
				__builder2.OpenElement(11, "div");
				__builder2.AddAttribute(12, "class", "col-6");
				__builder2.OpenElement(13, "input");
				__builder2.AddAttribute(14, "type", "text");
				__builder2.AddAttribute(15, "role", "textbox");
				__builder2.AddAttribute(16, "ReadOnly", "true");
				__builder2.AddAttribute(17, "value", PolicyID);
				// A value attribute plus a binder on onchange, with SetUpdatesAttributeName, forms
				// a two-way binding: the browser's text is written back into the field using
				// invariant culture, and the renderer knows that the browser can change value
				// itself.
				__builder2.AddAttribute(18, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => PolicyID = __value, PolicyID, global::System.Globalization.CultureInfo.InvariantCulture));
				__builder2.SetUpdatesAttributeName("value");
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(19, "\r\n                    ");
				__builder2.OpenElement(20, "div");
				__builder2.AddAttribute(21, "class", "col-2");
				__builder2.OpenElement(22, "button");
				// Because the callback's receiver is this component, the component re-renders
				// after the click, and the image choice below picks up the new bEnabled.
				__builder2.AddAttribute(23, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => {bEnabled = !bEnabled;}));
				__builder2.AddAttribute(24, "class", "check-button");
				if(bEnabled) {
					__builder2.AddMarkupContent(25, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
				}else{
					__builder2.AddMarkupContent(26, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
				}
				__builder2.AddMarkupContent(27, "                            &nbsp;Enabled\r\n                        ");
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(28, "\r\n                ");
				__builder2.OpenElement(29, "div");
				__builder2.AddAttribute(30, "class", "row");
				__builder2.AddMarkupContent(31, "<div class=\"col-3\">Description:</div>\r\n                    ");
				__builder2.OpenElement(32, "div");
				__builder2.AddAttribute(33, "class", "col-9");
				__builder2.OpenElement(34, "input");
				__builder2.AddAttribute(35, "type", "text");
				__builder2.AddAttribute(36, "role", "textbox");
				__builder2.AddAttribute(37, "value", Description);
				__builder2.AddAttribute(38, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Description = __value, Description, global::System.Globalization.CultureInfo.InvariantCulture));
				__builder2.SetUpdatesAttributeName("value");
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(39, "\r\n                ");
				__builder2.OpenElement(40, "div");
				__builder2.AddAttribute(41, "class", "row");
				__builder2.AddMarkupContent(42, "<div class=\"col-3\">Type:</div>\r\n                    ");
				__builder2.OpenElement(43, "div");
				__builder2.AddAttribute(44, "class", "col-9 d-flex");
				// The radios appear only for a new policy; an existing policy shows type as text,
				// so its kind cannot be changed in this dialog.
				if(bNew) {
					__builder2.OpenElement(45, "div");
					__builder2.AddAttribute(46, "class", "d-inline-flex");
					__builder2.AddAttribute(47, "readonly", bNew.Equals(false));
					__builder2.OpenElement(48, "input");
					__builder2.AddAttribute(49, "type", "radio");
					__builder2.AddAttribute(50, "name", "EntityType");
					__builder2.AddAttribute(51, "id", "System");
					__builder2.AddAttribute(52, "value", "System");
					__builder2.AddAttribute(53, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, TypeChanged));
					// The checked test ignores case, so a type of "system" still ticks the System
					// radio.
					__builder2.AddAttribute(54, "checked", type.Equals("System", StringComparison.OrdinalIgnoreCase));
					__builder2.CloseElement();
					__builder2.AddMarkupContent(55, "\r\n                                ");
					__builder2.AddMarkupContent(56, "<label for=\"System\">System</label>");
					__builder2.CloseElement();
					__builder2.AddMarkupContent(57, "\r\n                            ");
					__builder2.OpenElement(58, "div");
					__builder2.AddAttribute(59, "class", "d-inline-flex");
					__builder2.AddAttribute(60, "readonly", bNew.Equals(false));
					__builder2.OpenElement(61, "input");
					__builder2.AddAttribute(62, "type", "radio");
					// The Instance radio is disabled while App.Serv.cInstances is empty, and the
					// Service and Docker radios below follow the same rule for their collections;
					// the System radio has no such check.
					__builder2.AddAttribute(63, "disabled", App.Serv.cInstances.Count == 0);
					__builder2.AddAttribute(64, "name", "EntityType");
					__builder2.AddAttribute(65, "id", "Instance");
					__builder2.AddAttribute(66, "value", "Instance");
					__builder2.AddAttribute(67, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, TypeChanged));
					__builder2.AddAttribute(68, "checked", type.Equals("Instance", StringComparison.OrdinalIgnoreCase));
					__builder2.CloseElement();
					__builder2.AddMarkupContent(69, "\r\n                                ");
					__builder2.AddMarkupContent(70, "<label for=\"Instance\">Instance</label>");
					__builder2.CloseElement();
					__builder2.AddMarkupContent(71, "\r\n                            ");
					__builder2.OpenElement(72, "div");
					__builder2.AddAttribute(73, "class", "d-inline-flex");
					__builder2.AddAttribute(74, "readonly", bNew.Equals(false));
					__builder2.OpenElement(75, "input");
					__builder2.AddAttribute(76, "type", "radio");
					__builder2.AddAttribute(77, "disabled", App.Serv.cServices.Count == 0);
					__builder2.AddAttribute(78, "name", "EntityType");
					__builder2.AddAttribute(79, "id", "Service");
					__builder2.AddAttribute(80, "value", "Service");
					__builder2.AddAttribute(81, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, TypeChanged));
					__builder2.AddAttribute(82, "checked", type.Equals("Service", StringComparison.OrdinalIgnoreCase));
					__builder2.CloseElement();
					__builder2.AddMarkupContent(83, "\r\n                                ");
					__builder2.AddMarkupContent(84, "<label for=\"Service\">Service</label>");
					__builder2.CloseElement();
					__builder2.AddMarkupContent(85, "\r\n                            ");
					__builder2.OpenElement(86, "div");
					__builder2.AddAttribute(87, "class", "d-inline-flex");
					__builder2.AddAttribute(88, "readonly", bNew.Equals(false));
					__builder2.OpenElement(89, "input");
					__builder2.AddAttribute(90, "type", "radio");
					__builder2.AddAttribute(91, "disabled", App.Serv.cDocker.Count == 0);
					__builder2.AddAttribute(92, "name", "EntityType");
					__builder2.AddAttribute(93, "id", "Docker");
					__builder2.AddAttribute(94, "value", "Docker");
					__builder2.AddAttribute(95, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, TypeChanged));
					__builder2.AddAttribute(96, "checked", type.Equals("Docker", StringComparison.OrdinalIgnoreCase));
					__builder2.CloseElement();
					__builder2.AddMarkupContent(97, "\r\n                                ");
					__builder2.AddMarkupContent(98, "<label for=\"Docker\">Docker</label>");
					__builder2.CloseElement();
				}else{
					__builder2.AddContent(99, type);
				}
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(100, "\r\n                ");
				__builder2.OpenElement(101, "div");
				__builder2.AddAttribute(102, "class", "row");
				__builder2.AddMarkupContent(103, "<div class=\"col-3\">For:</div>\r\n                    ");
				__builder2.OpenElement(104, "div");
				__builder2.AddAttribute(105, "class", "col-9");
				// The first option has an empty value, so typeItem stays "" until an object is
				// picked, and SavePolicy then stops with an alert.
				if(bNew) {
					__builder2.OpenElement(106, "select");
					__builder2.AddAttribute(107, "TValue", "string");
					__builder2.AddAttribute(108, "value", typeItem);
					__builder2.AddAttribute(109, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => typeItem = __value, typeItem, global::System.Globalization.CultureInfo.InvariantCulture));
					__builder2.SetUpdatesAttributeName("value");
					__builder2.OpenElement(110, "option");
					__builder2.AddAttribute(111, "value", "");
					__builder2.CloseElement();
					// Options are the keys of the collection matching type; a type that matches no
					// case, such as the initial empty string, leaves only the blank option.
					switch(type)
					{
						case "Instance":
							foreach (var _item in App.Serv.cInstances.Keys)
							{
								__builder2.OpenElement(112, "option");
								__builder2.AddAttribute(113, "value", _item);
								__builder2.AddContent(114, _item);
								__builder2.CloseElement();
							}
							break;
						case "Service":
							foreach (var _item in App.Serv.cServices.Keys)
							{
								__builder2.OpenElement(115, "option");
								__builder2.AddAttribute(116, "value", _item);
								__builder2.AddContent(117, _item);
								__builder2.CloseElement();
							}
							break;
						case "System":
							foreach (var _item in App.Serv.cNodes.Keys)
							{
								__builder2.OpenElement(118, "option");
								__builder2.AddAttribute(119, "value", _item);
								__builder2.AddContent(120, _item);
								__builder2.CloseElement();
							}
							break;
						case "Docker":
							foreach (var _item in App.Serv.cDocker.Keys)
							{
								__builder2.OpenElement(121, "option");
								__builder2.AddAttribute(122, "value", _item);
								__builder2.AddContent(123, _item);
								__builder2.CloseElement();
							}
							break;
					}
					__builder2.CloseElement();
				}else{
					__builder2.AddContent(124, typeItem);
				}
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(125, "\r\n                ");
				__builder2.OpenElement(126, "div");
				__builder2.AddAttribute(127, "class", "row");
				__builder2.AddMarkupContent(128, "<div class=\"col-3\">Counters:</div>\r\n                    ");
				__builder2.OpenElement(129, "div");
				__builder2.AddAttribute(130, "class", "col-9");
				if(bNew) {
					__builder2.OpenElement(131, "select");
					__builder2.AddAttribute(132, "TValue", "string");
					__builder2.AddAttribute(133, "value", counterItem);
					// A plain change callback is used instead of a binder so that CounterChanged
					// also resets the unit and the locked inputs; a null event value becomes "".
					__builder2.AddAttribute(134, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => CounterChanged(e.Value?.ToString() ?? "")));
					__builder2.OpenElement(135, "option");
					__builder2.AddAttribute(136, "value", "");
					__builder2.CloseElement();
					foreach (var item in Counters)
					{
						__builder2.OpenElement(137, "option");
						__builder2.AddAttribute(138, "value", item);
						__builder2.AddContent(139, item);
						__builder2.CloseElement();
					}
					__builder2.CloseElement();
				}else{
					__builder2.AddContent(140, counterItem);
				}
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(141, "\r\n                ");
				__builder2.OpenElement(142, "div");
				__builder2.AddAttribute(143, "class", "row");
				__builder2.AddMarkupContent(144, "<div class=\"col-3\">Threshold:</div>\r\n                    ");
				__builder2.OpenElement(145, "div");
				__builder2.AddAttribute(146, "class", "col-5");
				__builder2.OpenElement(147, "input");
				__builder2.AddAttribute(148, "type", "text");
				__builder2.AddAttribute(149, "role", "textbox");
				// Boolean attribute values render the attribute when true and omit it when false,
				// so ThreshInpt directly toggles whether the box is disabled.
				__builder2.AddAttribute(150, "Disabled", ThreshInpt);
				__builder2.AddAttribute(151, "value", ThreshVal);
				__builder2.AddAttribute(152, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => ThreshVal = __value, ThreshVal, global::System.Globalization.CultureInfo.InvariantCulture));
				__builder2.SetUpdatesAttributeName("value");
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(153, "\r\n                    ");
				__builder2.OpenElement(154, "div");
				__builder2.AddAttribute(155, "class", "col-4");
				__builder2.OpenElement(156, "div");
				__builder2.AddAttribute(157, "class", "d-inline-flex");
				__builder2.AddAttribute(158, "readonly", bNew.Equals(false));
				__builder2.OpenElement(159, "input");
				__builder2.AddAttribute(160, "type", "radio");
				__builder2.AddAttribute(161, "name", "ThresholdType");
				__builder2.AddAttribute(162, "id", "Per");
				__builder2.AddAttribute(163, "value", "Per");
				// ThreshChanged stores the radio value, and the checked tests read ThreshType, so
				// when CounterChanged sets ThreshType the ticked radio moves with it.
				__builder2.AddAttribute(164, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ThreshChanged));
				__builder2.AddAttribute(165, "checked", ThreshType.Equals("Per", StringComparison.OrdinalIgnoreCase));
				__builder2.CloseElement();
				__builder2.AddMarkupContent(166, "\r\n                            ");
				__builder2.AddMarkupContent(167, "<label for=\"Per\">[%]</label>");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(168, "\r\n                        ");
				__builder2.OpenElement(169, "div");
				__builder2.AddAttribute(170, "class", "d-inline-flex");
				__builder2.AddAttribute(171, "readonly", bNew.Equals(false));
				__builder2.OpenElement(172, "input");
				__builder2.AddAttribute(173, "type", "radio");
				__builder2.AddAttribute(174, "name", "ThresholdType");
				__builder2.AddAttribute(175, "id", "MB");
				__builder2.AddAttribute(176, "value", "MB");
				__builder2.AddAttribute(177, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ThreshChanged));
				__builder2.AddAttribute(178, "checked", ThreshType.Equals("MB", StringComparison.OrdinalIgnoreCase));
				__builder2.CloseElement();
				__builder2.AddMarkupContent(179, "\r\n                            ");
				__builder2.AddMarkupContent(180, "<label for=\"MB\">[MB]</label>");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(181, "\r\n                        ");
				__builder2.OpenElement(182, "div");
				__builder2.AddAttribute(183, "class", "d-inline-flex");
				__builder2.AddAttribute(184, "readonly", bNew.Equals(false));
				__builder2.OpenElement(185, "input");
				__builder2.AddAttribute(186, "type", "radio");
				__builder2.AddAttribute(187, "name", "ThresholdType");
				__builder2.AddAttribute(188, "id", "KB");
				__builder2.AddAttribute(189, "value", "KB");
				__builder2.AddAttribute(190, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ThreshChanged));
				__builder2.AddAttribute(191, "checked", ThreshType.Equals("KB", StringComparison.OrdinalIgnoreCase));
				__builder2.CloseElement();
				__builder2.AddMarkupContent(192, "\r\n                            ");
				__builder2.AddMarkupContent(193, "<label for=\"KB\">[KB/s]</label>");
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(194, "\r\n        ");
				__builder2.OpenElement(195, "div");
				__builder2.AddAttribute(196, "class", "row");
				__builder2.OpenElement(197, "div");
				__builder2.AddAttribute(198, "class", "col-12");
				__builder2.AddMarkupContent(199, "\r\n                Action\r\n\r\n                ");
				__builder2.OpenElement(200, "div");
				__builder2.AddAttribute(201, "class", "row");
				__builder2.AddMarkupContent(202, "<div class=\"col-3\">Email Operator(s):</div>\r\n                    ");
				__builder2.OpenElement(203, "div");
				__builder2.AddAttribute(204, "class", "col-9");
				__builder2.OpenElement(205, "input");
				__builder2.AddAttribute(206, "type", "text");
				__builder2.AddAttribute(207, "role", "textbox");
				__builder2.AddAttribute(208, "value", emailOperators);
				__builder2.AddAttribute(209, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => emailOperators = __value, emailOperators, global::System.Globalization.CultureInfo.InvariantCulture));
				__builder2.SetUpdatesAttributeName("value");
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(210, "\r\n                ");
				__builder2.OpenElement(211, "div");
				__builder2.AddAttribute(212, "class", "row");
				__builder2.AddMarkupContent(213, "<div class=\"col-3\">Execute Script:</div>\r\n                    ");
				__builder2.OpenElement(214, "div");
				__builder2.AddAttribute(215, "class", "col-9");
				__builder2.OpenElement(216, "input");
				__builder2.AddAttribute(217, "type", "text");
				__builder2.AddAttribute(218, "role", "textbox");
				// Locked while bScript is true, which CounterChanged keeps only for System-Down.
				__builder2.AddAttribute(219, "disabled", bScript);
				__builder2.AddAttribute(220, "value", exeScript);
				__builder2.AddAttribute(221, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => exeScript = __value, exeScript, global::System.Globalization.CultureInfo.InvariantCulture));
				__builder2.SetUpdatesAttributeName("value");
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(222, "\r\n                ");
				__builder2.OpenElement(223, "div");
				__builder2.AddAttribute(224, "class", "row");
				__builder2.AddMarkupContent(225, "<div class=\"col-3\"></div>\r\n                    ");
				__builder2.OpenElement(226, "div");
				__builder2.AddAttribute(227, "class", "col-9");
				__builder2.OpenElement(228, "button");
				// ClickedLoadBalance flips bLoadBal together with the Priority lock; the button
				// itself is disabled while DisbleLoadBal is set.
				__builder2.AddAttribute(229, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ClickedLoadBalance()));
				__builder2.AddAttribute(230, "class", "check-button");
				__builder2.AddAttribute(231, "disabled", DisbleLoadBal);
				if(bLoadBal) {
					__builder2.AddMarkupContent(232, "<img src=\"/images/dxodyssey_checkbox_checked.png\">");
				}else{
					__builder2.AddMarkupContent(233, "<img src=\"/images/dxodyssey_checkbox_empty.png\">");
				}
				__builder2.AddMarkupContent(234, "                            Load Balance\r\n                        ");
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(235, "\r\n                ");
				__builder2.OpenElement(236, "div");
				__builder2.AddAttribute(237, "class", "row");
				__builder2.AddMarkupContent(238, "<div class=\"col-3\">Priority:</div>\r\n                    ");
				__builder2.OpenElement(239, "div");
				__builder2.AddAttribute(240, "class", "col-3");
				__builder2.OpenElement(241, "select");
				__builder2.AddAttribute(242, "TValue", "string");
				// The select stays locked while bPriority is true; its option values "0" to "5"
				// are the strings that Priority holds.
				__builder2.AddAttribute(243, "disabled", bPriority);
				__builder2.AddAttribute(244, "value", Priority);
				__builder2.AddAttribute(245, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Priority = __value, Priority, global::System.Globalization.CultureInfo.InvariantCulture));
				__builder2.SetUpdatesAttributeName("value");
				__builder2.OpenElement(246, "option");
				__builder2.AddAttribute(247, "value", "0");
				__builder2.AddContent(248, "0");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(249, "\r\n                            ");
				__builder2.OpenElement(250, "option");
				__builder2.AddAttribute(251, "value", "1");
				__builder2.AddContent(252, "1");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(253, "\r\n                            ");
				__builder2.OpenElement(254, "option");
				__builder2.AddAttribute(255, "value", "2");
				__builder2.AddContent(256, "2");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(257, "\r\n                            ");
				__builder2.OpenElement(258, "option");
				__builder2.AddAttribute(259, "value", "3");
				__builder2.AddContent(260, "3");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(261, "\r\n                            ");
				__builder2.OpenElement(262, "option");
				__builder2.AddAttribute(263, "value", "4");
				__builder2.AddContent(264, "4");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(265, "\r\n                            ");
				__builder2.OpenElement(266, "option");
				__builder2.AddAttribute(267, "value", "5");
				__builder2.AddContent(268, "5");
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.AddMarkupContent(269, "\r\n                    <div ColumnSize=\"ColumnSize.Is6\"></div>");
				__builder2.CloseElement();
				__builder2.CloseElement();
				__builder2.CloseElement();
			}));
			__builder.AddAttribute(270, "Footer", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
				__builder2.OpenElement(271, "button");
				// SavePolicy returns at its first await, so the re-render that follows the click
				// runs before the server reply comes back.
				__builder2.AddAttribute(272, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SavePolicy));
				__builder2.AddAttribute(273, "Loading", frmtActive);
				__builder2.AddAttribute(274, "disabled", frmtActive);
				__builder2.AddContent(275, "OK");
				__builder2.CloseElement();
				__builder2.AddMarkupContent(276, "\r\n        ");
				__builder2.OpenElement(277, "button");
				// Cancel closes the dialog without sending anything.
				__builder2.AddAttribute(278, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, HideModal));
				__builder2.AddContent(279, "Cancel");
				__builder2.CloseElement();
			}));
			__builder.CloseComponent();
		}

	protected override void OnInitialized()
	{
		// OnInitialized runs after parameters are assigned, so PolicyID already holds the caller's
		// value when PolicyLoad reads it.
		PolicyLoad();
	}

	// Method to close the panel
	internal void HideModal()
	{
		// Removal is keyed by this component's runtime type rather than by the instance.
		App.RemoveComponent(this.GetType());
	}

	#region Save

	/// <summary>
	/// The checks run in this order: object, counter, threshold and emails; the first failure shows
	/// an alert and returns before any message is built. After that it resolves Vhost, sends the
	/// command, and on success closes the dialog and calls App.Serv.UpdateParent.
	/// </summary>
	internal async void SavePolicy()
	{
		if(string.IsNullOrEmpty(typeItem)) {
			App.ShowAlert("Please enter a valid object.");
			return;
		}
		if(string.IsNullOrEmpty(counterItem)) {
            App.ShowAlert("Please enter a valid counter.");
			return;
		}

        // When the key is not found, Vhost keeps whatever value it had before; System always
        // clears it, and Instance also swaps typeItem for the entry's Name.
        switch (type) {
		case "Instance": if (App.Serv.cInstances.ContainsKey(typeItem)) {
				Vhost = App.Serv.cInstances[typeItem].VHostName;
				typeItem = App.Serv.cInstances[typeItem].Name;
			}
			break;
		case "Service": if (App.Serv.cServices.ContainsKey(typeItem)) {
				Vhost = App.Serv.cServices[typeItem].VHostName;
			}
			break;
		case "System": Vhost = "";
			break;
		case "Docker": if (App.Serv.cDocker.ContainsKey(typeItem)) {
				Vhost = App.Serv.cDocker[typeItem].VHostName;
			}
			break;
		}
		// The threshold is checked only while its box is enabled. For example, "abc" fails
		// TryParse, "150" with Per hits the over-100 alert, and "-5" parses but hits the below-0
		// alert; MB and KB accept any integer.
		if(!ThreshInpt) {
			int output;
			if(string.IsNullOrEmpty(ThreshVal) || !int.TryParse(ThreshVal, out output)) {
                App.ShowAlert("Threshold is required to have a numeric value");
				return;
			}

			if (ThreshType.Equals("Per") && Convert.ToInt32(ThreshVal) > 100)
			{
                App.ShowAlert("Percentage can not be greater than 100%");
				return;
			}

			if (ThreshType.Equals("Per") && Convert.ToInt32(ThreshVal) < 0)
			{
                App.ShowAlert("Percentage must be greater than or equal to 0%");
				return;
			}
		}

		// A blank or whitespace-only list skips the check and is sent as it is. Otherwise a list
		// separated by semicolons is rewritten with commas, and each piece between commas must
		// pass Common.IsValidEmail.
		if (!string.IsNullOrWhiteSpace(emailOperators))
		{
			emailOperators = emailOperators.Replace(";", ",");
			string[] emailList = emailOperators.Split(',');
			foreach (string email in emailList)
			{
				if (!ObtaLio.Common.IsValidEmail(email))
				{
					App.ShowAlert("Please enter valid email(s). Delimted by comma.");
					return;
				}
			}
		}

        // The message is created outside the try block so that the catch can name msg.Action in
        // the log and in the notification.
        var msg = new DxComMessage();
		try {
			// The Params added below form the message layout: kind, id, description, counter,
			// object, threshold, emails, script, priority, enabled and vhost, eleven entries in
			// all; reordering them changes what each position carries.
			msg.Action = bNew ? "add-policy" : "update-policy";
			// System-Down goes out as kind SYSTEM with the object name in the id slot instead of
			// PolicyID; every other counter goes out as PERF with PolicyID.
			if (counterItem.Equals("System-Down"))
			{
				msg.Params.Add("SYSTEM");
			}
			else
			{
				msg.Params.Add("PERF");
			}

			msg.Params.Add(counterItem.Equals("System-Down") ? typeItem : PolicyID);
			msg.Params.Add(Description);
			msg.Params.Add(counterItem);
			msg.Params.Add(typeItem);
			// The percent sign added here is what PolicyLoad strips again on edit, so "80" is
			// stored as "80%" and comes back as "80" with unit Per.
			if (ThreshType.Equals("Per"))
			{
				msg.Params.Add(ThreshVal + "%");
			}
			else
			{
				msg.Params.Add(ThreshVal);
			}
			msg.Params.Add(emailOperators);
			msg.Params.Add(exeScript);
			msg.Params.Add(Priority);
			msg.Params.Add(bEnabled.ToString());
			msg.Params.Add(Vhost);

			var ret = await App.Serv.ExecuteCommandAsync(msg);
			// A status above zero counts as failure and leaves the dialog open with its fields; on
			// success the dialog closes first and then the parent is refreshed.
			if (ret.Status > 0) {
				App.AddNotification($"An error has occurred for {msg.Action}.", "Policy Maintenance", NotificationList.Severity.Warning);
			} else {
				App.AddNotification($"{msg.Action} completed successfully.", "Policy Maintenance", NotificationList.Severity.Success);
				HideModal();
				App.Serv.UpdateParent();
			}
		}catch(Exception e) {
			// Exceptions from the send or from handling the reply are logged with the action name
			// and reported; the dialog stays open.
			App.WriteError(e, msg.Action);
			App.AddNotification($"An error has occurred for {msg.Action}.", "Policy Maintenance", NotificationList.Severity.Warning);
		}
	}

	#endregion

	#region Get Counters
	/// <summary>
	/// Requests every counter from the server with get-counters and reads the XML in the first
	/// reply parameter. It splits each counter element's title-cased text into Instance, Service,
	/// Docker or System groups, keeps the group or groups named by objecttype, sorts them with the
	/// default string comparer, and swaps the result into Counters.
	/// </summary>
	internal async void GetCounters(string objecttype)
	{
		List<string> ret = new List<string>();
		List<string> instances = new List<string>();
		List<string> services = new List<string>();
		List<string> systems = new List<string>();
		List<string> dockers = new List<string>();
		// Title-casing uses the current thread culture; for example "instance-working-set" becomes
		// "Instance-Working-Set", the form that the case labels in CounterChanged match.
		var myTIinfo = Thread.CurrentThread.CurrentCulture.TextInfo;

		var cmd = new DxComMessage { Action = "get-counters" };
		var reply = await App.Serv.ExecuteCommandAsync(cmd);

		var xdoc = new XmlDocument();
		// LoadXml throws on malformed text; GetElementsByTagName finds counter elements at any
		// depth below the root.
		xdoc.LoadXml(reply.Params[0]);
		foreach (XmlNode node in xdoc.DocumentElement.GetElementsByTagName("counter"))
		{
			var tmode = myTIinfo.ToTitleCase(node.InnerText);
			// Matching is by prefix, so any name not starting with Instance, Service or Docker,
			// such as Processor-Consumption, falls into the System group.
			if (tmode.StartsWith("Instance"))
			{
				instances.Add(tmode);
			}
			else if (tmode.StartsWith("Service"))
			{
				services.Add(tmode);
			}else if (tmode.StartsWith("Docker"))
			{
				dockers.Add(tmode);
			}
			else
			{
				systems.Add(tmode);
			}
		}

		// "all" merges the instance, system and service groups in that order before sorting; an
		// objecttype matching no case leaves the list empty.
		switch (objecttype)
		{
			case "Instance":
				ret.AddRange(instances);
				break;
			case "Service":
				ret.AddRange(services);
				break;
			case "System":
				ret.AddRange(systems);
				break;
			case "Docker":
				ret.AddRange(dockers);
				break;
			case "all":
				ret.AddRange(instances);
				ret.AddRange(systems);
				ret.AddRange(services);
				break;
		}

		ret.Sort();

		Counters = ret;

		// Needed because this code resumes after an await, outside the automatic re-render that
		// follows an event callback.
		StateHasChanged();
	}

	#endregion

	#region Events

	/// <summary>
	/// Stores the radio value and starts the counter fetch without waiting for it, so Counters
	/// shows the old list until the reply lands; typeItem and counterItem are not cleared here.
	/// </summary>
	internal void TypeChanged(ChangeEventArgs val)
	{
		type = val.Value.ToString();
		GetCounters(type);
	}

	internal void ThreshChanged(ChangeEventArgs val)
	{
		// Only the unit changes; ThreshVal keeps its text.
		ThreshType = val.Value.ToString();
	}

	/// <summary>
	/// First unlocks the script box, the threshold box and load balance, then narrows them for each
	/// counter group; a counter outside the switch keeps those unlocks and the previous ThreshType.
	/// For example, Instance-Working-Set sets the unit to MB, while System-Down clears the unit,
	/// locks the threshold and script boxes, and disables load balance.
	/// </summary>
	internal void CounterChanged(string value)
	{
		counterItem = value;
		DisbleLoadBal = false;
		bScript = false;
		ThreshInpt = false;

		switch (value)
		{
			case "Instance-Processor":
			case "Service-Processor":
			case "Processor-Consumption":
				ThreshPer = false; ThreshMB = true; ThreshKB = true; ThreshType = "Per"; ThreshInpt = false;
				break;
			case "System-Free-Memory":
			case "System-Working-Set":
			case "Instance-Working-Set":
			case "Service-Working-Set":
				ThreshPer = false; ThreshMB = false; ThreshKB = true; ThreshType = "MB"; ThreshInpt = false;
				break;
			case "Service-Networking":
			case "System-Networking":
			case "Instance-Networking":
			case "System-Disk-Io":
			case "Instance-Disk-Io":
			case "Service-Disk-Io":
				ThreshPer = true; ThreshMB = true; ThreshKB = false; ThreshType = "KB"; ThreshInpt = false; bScript = false;
				break;
			case "System-Down":
				// With the threshold box locked, SavePolicy skips the numeric checks, and because
				// the unit is no longer Per, ThreshVal is sent without a percent sign.
				ThreshPer = true; ThreshMB = true; ThreshKB = true; ThreshType = ""; ThreshInpt = true;DisbleLoadBal = true;
				bScript = true;
				break;
		}
		StateHasChanged();
	}

	/// <summary>
	/// Switching load balance off locks the select again and resets Priority to "0", so the message
	/// then carries priority 0.
	/// </summary>
	internal void ClickedLoadBalance() {
		bLoadBal = !bLoadBal;
		if (bLoadBal) {
			bPriority = false;
		} else {
			bPriority = true;
			Priority = "0";
		}
	}
	#endregion

	#region Form Processing

	/// <summary>
	/// Has three outcomes: an empty id creates a new policy and returns early; a known id fills the
	/// form from PolicyData; an unknown id only shows an alert.
	/// </summary>
	internal void PolicyLoad()
	{
		if (string.IsNullOrWhiteSpace(PolicyID))
		{
			PolicyID = Guid.NewGuid().ToString();
			bNew = true;
			return;
		}else if (App.Serv.PolicyData.ContainsKey(PolicyID))
		{
			bNew = false;
            PolicyGrid currentPolicy = App.Serv.PolicyData[PolicyID];
            Description = currentPolicy.Description;
            // CounterChanged runs before the threshold is parsed, so it first sets ThreshType for
            // the counter group, and a percent sign in the stored threshold then forces Per.
            CounterChanged(currentPolicy.Countername);
            typeItem = currentPolicy.Objectname;
            emailOperators = currentPolicy.Email;
            exeScript = currentPolicy.Script;
            Priority = currentPolicy.Priority.ToString();
			// The Load Balance box shows as checked whenever the stored priority is above zero.
			bLoadBal = currentPolicy.Priority > 0;
			bEnabled = currentPolicy.Enabled;

			// The kind is taken from the first collection that contains the object name, checked
			// in the order System, Service, Docker, Instance; if none contains it, type stays
			// empty and no counters are fetched.
			if (App.Serv.cNodes.ContainsKey(currentPolicy.Objectname))
			{
				type = "System";
				GetCounters("System");
			}
			else if (App.Serv.cServices.ContainsKey(currentPolicy.Objectname))
			{
                type = "Service";
                GetCounters("Service");
            }
			else if (App.Serv.cDocker.ContainsKey(currentPolicy.Objectname))
			{
                type = "Docker";
                GetCounters("Docker");
            }
			else if (App.Serv.cInstances.ContainsKey(currentPolicy.Objectname))
			{
                type = "Instance";
                GetCounters("Instance");
            }

            string _strThreshVal = currentPolicy.Threshold;
			// For example, "75%" gives unit Per and value "75" by dropping the last character; a
			// value without a percent sign is kept as is, with the unit that CounterChanged chose.
			if(_strThreshVal.Contains("%"))
			{
				ThreshType = "Per";
				ThreshVal = _strThreshVal.Substring(0, _strThreshVal.Length - 1);
			}
			else
			{
				ThreshVal = _strThreshVal;
			}

			// Repeats the unlock that CounterChanged already applied for every counter except
			// System-Down.
			if (counterItem != "System-Down")
			{
				bScript = false;
				ThreshInpt = false;
			}
		}
        else
		{
			// bNew keeps its default of true here, so pressing OK sends add-policy using the
			// unknown id.
			App.ShowAlert("Error getting policy information on Policy ID[" + PolicyID + "]");
		}

		// Triggers a re-render so the form shows the loaded fields.
		StateHasChanged();
	}
	#endregion
	}
}
