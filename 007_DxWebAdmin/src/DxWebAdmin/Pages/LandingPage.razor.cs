/*
 * Shows the cluster's virtual hosts as a collapsible tree on the landing page, rebuilt from the
 * shared server model whenever that model reports a change. BuildTree reads App.Serv.vHosts and
 * turns each host into a plain view model: a Vhost with its Details rows and its Members groups,
 * and Member leaves inside each group. BuildRenderTree walks those view models to emit nested
 * Bootstrap-style rows. Plus/minus icons flip the Closed flags and re-render, single clicks pass
 * the selection to App.ActionBar.SetTree, and double-clicking a leaf navigates to its link.
 * OnInitialized builds the tree and subscribes to RaiseOnTreeUpdate, and Dispose removes the same
 * two handlers. Each rebuild creates fresh nodes, so every host and group goes back to expanded.
 */
#nullable enable
using System;
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;

namespace DxWebAdmin.Pages
{
    /// <summary>
    /// Routable component for "/landingpage" that builds its markup by hand in BuildRenderTree and
    /// unhooks from the server's tree-update event when it is disposed.
    /// </summary>
    [Route("/landingpage")]
    public class LandingPage : ComponentBase, IDisposable
    {
        /// <summary>
        /// Set by the framework's dependency injection before the component initializes. It is
        /// nullable, so the double-click handler dereferences it with the null-forgiving operator.
        /// </summary>
        [Inject] NavigationManager? NavigationManager { get; set; }
        /// <summary>
        /// Emptied at the start of every BuildTree call along with vHosts.
        /// </summary>
        public IList<Vhost> ExpandedNodes = new List<Vhost>();

        /// <summary>
        /// Emits the page as a 1-10-1 column row: a blank spacer, the tree, then a closing spacer.
        /// The sequence numbers are fixed per source position, and the loops reuse the same numbers
        /// for every item, which the render-tree diff accepts. Inside the middle column come a
        /// cluster header row, a "vHost" header row, and then for each host its header, an optional
        /// IP row, detail rows, group rows and leaf rows.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.AddMarkupContent(2, "<div class=\"col-1\"></div>\r\n    ");
            // The middle column opened here wraps all tree rows and is closed only after the host
            // loop finishes, before the trailing spacer is added.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-10");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "col-9 borderfull clickitem");
            // Clicking the cluster header selects the cluster itself, always reported to the
            // action bar as Active with type Cluster.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.ActionBar.SetTree(App.verbCluster, DxStatus.Active, DxType.Cluster)));
            builder.AddContent(10, App.verbCluster);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n            ");
            builder.AddMarkupContent(12, "<div class=\"col-3 borderfull\">Details</div>");
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "row ");
            builder.AddMarkupContent(15, "<div class=\"col-1\"></div>\r\n            ");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-11 borderfull clickitem");
            // The vHost heading row is indented one column and reports its label with status
            // Invalid and type vHost, no matter what the hosts' real statuses are.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.ActionBar.SetTree(App.verbVHost, DxStatus.Invalid, DxType.vHost)));
            builder.AddContent(19, App.verbVHost);
            builder.CloseElement();
            builder.CloseElement();

            // Each host's rows stay in the DOM while it is collapsed. They are only marked hidden
            // from vhost.Closed, so toggling changes an attribute and does not add or remove
            // elements.
            foreach (Vhost vhost in vHosts)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "row ");
                builder.AddMarkupContent(22, "<div class=\"col-1\"></div>\r\n                ");
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "col-8 borderfull clickitem");
                // Each foreach iteration gets its own vhost variable, so every closure passes its
                // own host's Text, Status and Type to SetTree.
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.ActionBar.SetTree(vhost.Text, vhost.Status, vhost.Type)));
                // A collapsed host shows a plus icon and an expanded one shows a minus. Both
                // handlers simply invert Closed. The icon sits inside the clickable div and
                // nothing stops the click from propagating, so toggling also fires the div's
                // onclick and selects the host.
                if (vhost.Closed)
                {
                    builder.OpenElement(26, "i");
                    builder.AddAttribute(27, "class", "fa fa-plus");
                    builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        vhost.Closed = !vhost.Closed;
                        // Re-renders so the icon switches and the hidden attributes on this host's
                        // rows pick up the new flag.
                        StateHasChanged();
                    }));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(29, "i");
                    builder.AddAttribute(30, "class", "fa fa-minus");
                    builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        vhost.Closed = !vhost.Closed;
                        StateHasChanged();
                    }));
                    builder.CloseElement();
                }
                // The two non-breaking spaces put a visible gap between the icon and the name.
                // Ordinary spaces before them collapse in HTML.
                builder.AddContent(32, "                    \u00A0\u00A0");
                builder.AddContent(33, vhost.Text);
                builder.CloseElement();
                builder.AddMarkupContent(34, "\r\n                ");
                builder.OpenElement(35, "div");
                // The status cell's colour class is built from the enum name in lower case. For
                // example, DxStatus.Frozen gives "dx-background-frozen" and DxStatus.Active gives
                // "dx-background-active".
                builder.AddAttribute(36, "class", "col-3 dx-background-" + vhost.Status.ToString().ToLower() + " borderfull ");
                // Casting to object selects the AddContent overload that renders the value's
                // string form, so the cell shows the status name, such as "Active".
                builder.AddContent(37, (object)vhost.Status);
                builder.CloseElement();
                builder.CloseElement();

                // The IP row is emitted only when the host has an address. IsNullOrEmpty covers
                // both a null value copied from the server model and the "" default.
                if (!string.IsNullOrEmpty(vhost.IPAddress))
                {
                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", "row ");
                    // A boolean attribute value is written as a bare hidden attribute when true
                    // and left out when false, so an expanded host's rows stay visible.
                    builder.AddAttribute(40, "hidden", vhost.Closed);
                    builder.AddMarkupContent(41, "<div class=\"col-3 \"></div>\r\n                    ");
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "col-6 borderfull clickitem");
                    builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.ActionBar.SetTree(vhost.Text, vhost.Status, vhost.Type)));
                    builder.AddMarkupContent(45, "\r\n                        IP Address\r\n                    ");
                    builder.CloseElement();
                    builder.AddMarkupContent(46, "\r\n                    ");
                    builder.OpenElement(47, "div");
                    builder.AddAttribute(48, "class", "col-3 borderfull ");
                    builder.AddContent(49, vhost.IPAddress);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Details with a null or empty Value produce no row. A host without a description
                // therefore shows Probe Port, Priority and Auto Failback but no Description line.
                foreach (Details detail in vhost.DetailValues)
                {
                    if (!string.IsNullOrEmpty(detail.Value))
                    {
                        // Detail rows are indented three columns, with the label in six and the
                        // value in three, so they line up under the host's name and status cells.
                        builder.OpenElement(50, "div");
                        builder.AddAttribute(51, "class", "row ");
                        builder.AddAttribute(52, "hidden", vhost.Closed);
                        builder.AddMarkupContent(53, "<div class=\"col-3 \"></div>\r\n                        ");
                        builder.OpenElement(54, "div");
                        builder.AddAttribute(55, "class", "col-6 borderfull clickitem");
                        // Clicking a detail row selects the owning host, not the detail.
                        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.ActionBar.SetTree(vhost.Text, vhost.Status, vhost.Type)));
                        builder.AddContent(57, detail.Text);
                        builder.CloseElement();
                        builder.AddMarkupContent(58, "\r\n                        ");
                        builder.OpenElement(59, "div");
                        builder.AddAttribute(60, "class", "col-3 borderfull ");
                        builder.AddContent(61, detail.Value);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                // One header row per group (Members, Instances, Docker and so on), followed by
                // that group's leaves.
                foreach (Members group in vhost.Members)
                {
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", "row ");
                    // A group header disappears with its host. Its own Closed flag controls only
                    // the leaves below it.
                    builder.AddAttribute(64, "hidden", vhost.Closed);
                    builder.AddMarkupContent(65, "<div class=\"col-3 \"></div>\r\n                    ");
                    builder.OpenElement(66, "div");
                    builder.AddAttribute(67, "class", "col-6 borderfull clickitem");
                    builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.ActionBar.SetTree(vhost.Text, vhost.Status, vhost.Type)));
                    // The same plus/minus toggle as for hosts, but it flips group.Closed. It hides
                    // only this group's leaves and leaves the host's other groups unchanged.
                    if (group.Closed)
                    {
                        builder.OpenElement(69, "i");
                        builder.AddAttribute(70, "class", "fa fa-plus");
                        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                        {
                            group.Closed = !group.Closed;
                            StateHasChanged();
                        }));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(72, "i");
                        builder.AddAttribute(73, "class", "fa fa-minus");
                        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                        {
                            group.Closed = !group.Closed;
                            StateHasChanged();
                        }));
                        builder.CloseElement();
                    }
                    builder.AddContent(75, "                        \u00A0\u00A0");
                    builder.AddContent(76, group.Text);
                    builder.CloseElement();
                    // An empty three-column cell where a host or leaf row has its status, so the
                    // borders stay aligned.
                    builder.AddMarkupContent(77, "\r\n                    <div class=\"col-3 borderfull\"></div>");
                    builder.CloseElement();

                    // Leaf rows are indented four columns, one more than group headers, to show
                    // the deeper level.
                    foreach (Member child in group.Children)
                    {
                        builder.OpenElement(78, "div");
                        builder.AddAttribute(79, "class", "row ");
                        // A leaf is hidden if either its group or its host is collapsed. Expanding
                        // a host therefore still keeps a collapsed group's leaves out of view.
                        builder.AddAttribute(80, "hidden", group.Closed || vhost.Closed);
                        builder.AddMarkupContent(81, "<div class=\"col-4 \"></div>\r\n                        ");
                        builder.OpenElement(82, "div");
                        builder.AddAttribute(83, "class", "col-5 borderfull clickitem");
                        // The double-click handler is a plain Action, not an EventCallback. It
                        // navigates to the leaf's link without forcing a full page load and
                        // without replacing the history entry. The browser fires click events
                        // before dblclick, so SetTree runs before the navigation.
                        builder.AddAttribute(84, "ondblclick", (Action)(() => NavigationManager!.NavigateTo(child.link, false, false)));
                        // Single-clicking a leaf selects both the host and the leaf, passing all
                        // six values to SetTree so the action bar knows the parent as well as the
                        // child.
                        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => App.ActionBar.SetTree(vhost.Text, vhost.Status, vhost.Type, child.Text, child.Status, child.Type)));
                        builder.AddContent(86, child.Text);
                        builder.CloseElement();
                        builder.AddMarkupContent(87, "\r\n                        ");
                        builder.OpenElement(88, "div");
                        // Uses the same lower-cased status class as the host row. A Members leaf
                        // that was Invalid was relabelled Available in BuildTree, so here it gets
                        // "dx-background-available".
                        builder.AddAttribute(89, "class", "col-3 dx-background-" + child.Status.ToString().ToLower() + " borderfull ");
                        builder.AddContent(90, (object)child.Status);
                        builder.CloseElement();
                        builder.AddMarkupContent(91, "\r\n                        ");
                        builder.OpenElement(92, "div");
                        builder.AddAttribute(93, "class", "col-3 ");
                        // Only leaves in the Members group have IPAdress set by BuildTree. Leaves
                        // in every other group render an empty cell here.
                        builder.AddContent(94, child.IPAdress);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
            }

            builder.CloseElement();
            // Trailing spacer column that balances the leading col-1, closing the outer row on the
            // next line.
            builder.AddMarkupContent(95, "\r\n\r\n    <div class=\"col-1\"></div>");
            builder.CloseElement();
        }

        /// <summary>
        /// Handler for App.Serv.RaiseOnTreeUpdate. An exception from BuildTree is logged via
        /// App.WriteError and not rethrown, and the page still re-renders. Because BuildTree clears
        /// vHosts first, a failure partway through leaves only the hosts built before the error.
        /// </summary>
        void ConnectionStatusChanged()
        {
            try
            {
                BuildTree();
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
            }
            StateHasChanged();
        }
        /// <summary>
        /// The list BuildRenderTree iterates. BuildTree refills it in place rather than replacing
        /// it.
        /// </summary>
        public IList<Vhost> vHosts = new List<Vhost>();
        /// <summary>
        /// Rebuilds the whole view model from App.Serv. Hosts are added in the order
        /// App.Serv.vHosts.Values enumerates them. Under each host, groups are added in a fixed
        /// order: Members, Instances, Docker, Services, Availability Group, Diskgroups, Tunnels. A
        /// group appears only when its source collection is non-empty.
        /// </summary>
        public void BuildTree()
        {
            this.vHosts.Clear();
            this.ExpandedNodes.Clear();
            // App.Serv is assumed non-null here. With no hosts, vHosts stays empty, and the page
            // shows only the cluster and vHost header rows.
            if (App.Serv!.vHosts.Count > 0)
            {
                foreach (ObtaLio.DxVhost vhost in App.Serv.vHosts.Values)
                {
                    Vhost vhostNode = new Vhost();
                    vhostNode.Text = vhost.Name;
                    vhostNode.IPAddress = vhost.IPadders;
                    vhostNode.IconName = "/images/enterprise_vhost.png";
                    vhostNode.link = "/vhostdetail/" + vhost.Name;
                    vhostNode.Status = vhost.Status;
                    // Four fixed detail rows per host. Probe Port and Description are copied as
                    // they come, and are dropped at render time when null or empty.
                    vhostNode.DetailValues.Add(new Details() { Text = "Probe Port", Value = vhost.ilbport });
                    vhostNode.DetailValues.Add(new Details() { Text = "Priority", Value = vhost.priority.ToString() });
                    vhostNode.DetailValues.Add(new Details() { Text = "Auto Failback", Value = vhost.autoFailback.ToString() });
                    vhostNode.DetailValues.Add(new Details() { Text = "Description", Value = vhost.Description });

                    // Maps the host status to a CSS class. Any status not listed keeps the Vhost
                    // default "dx-text-black tree-leaf".
                    switch (vhost.Status)
                    {
                        case DxStatus.Active:
                            vhostNode.ClassName = "dx-background-green tree-leaf";
                            break;
                        case DxStatus.Frozen:
                            vhostNode.ClassName = "dx-background-frozen tree-leaf";
                            break;
                        case DxStatus.Disabled:
                        case DxStatus.Down:
                            vhostNode.ClassName = "dx-background-orange tree-leaf";
                            break;
                        case DxStatus.Inactive:
                        case DxStatus.Unavailable:
                            vhostNode.ClassName = "dx-background-darkred tree-leaf";
                            break;

                    }
                    // Members group: one leaf per host node, carrying name, type, status and IP
                    // address, with a "/nodedetails/" link built from the node name.
                    if (vhost.vHostNodes.Count > 0)
                    {
                        Members members = new Members();
                        members.Text = "Members";
                        members.IconName = "/images/enterprise_nodes.png";
                        foreach (DxEntity member in vhost.vHostNodes.Values)
                        {
                            Member memberNode = new Member();
                            memberNode.Text = member.Name;
                            memberNode.IconName = "/images/enterprise_node.png";
                            memberNode.link = "/nodedetails/" + member.Name;
                            memberNode.Status = member.Status;
                            memberNode.Type = member.Type;
                            memberNode.IPAdress = member.IPadders;
                            // The status text is kept in its own variable so the Invalid case
                            // below can show "Available" instead of the enum name.
                            string status = member.Status.ToString();
                            // The IP detail is added only for nodes that have an address. It is
                            // also copied to IPAdress, which the leaf row displays.
                            if (!string.IsNullOrEmpty(member.IPadders))
                            {
                                memberNode.DetailValues.Add(new Details() { Text = "IP Address", Value = member.IPadders });
                            }
                            switch (member.Status)
                            {
                                case DxStatus.Active:
                                    memberNode.ClassName = "dx-background-green tree-leaf";
                                    break;
                                case DxStatus.Frozen:
                                    memberNode.ClassName = "dx-background-frozen tree-leaf";
                                    break;
                                case DxStatus.Disabled:
                                case DxStatus.Down:
                                    memberNode.ClassName = "dx-background-orange tree-leaf";
                                    break;
                                case DxStatus.Inactive:
                                case DxStatus.Unavailable:
                                    memberNode.ClassName = "dx-background-darkred tree-leaf";
                                    break;
                                // Invalid nodes are shown as Available. Both the stored Status and
                                // the "Status" detail change, so the row reads "Available" with
                                // the class "dx-background-available".
                                case DxStatus.Invalid:
                                    memberNode.ClassName = "dx-text-black tree-leaf";
                                    memberNode.Status = DxStatus.Available;
                                    status = "Available";
                                    break;
                                default:
                                    memberNode.ClassName = "dx-text-black tree-leaf";
                                    break;

                            }
                            // The Status detail is always added last, after the optional IP
                            // detail.
                            memberNode.DetailValues.Add(new Details() { Text = "Status", Value = status });
                            members.Children.Add(memberNode);
                        }
                        if (members.Children.Count > 0)
                        {
                            vhostNode.Members.Add(members);
                        }
                    }

                    // Instances group: its links use the entity ID rather than the name. This
                    // switch has no default branch, so statuses not listed keep the Member default
                    // class, which matches the default branch the other groups use.
                    if (vhost.Instances.Count > 0)
                    {
                        Members instances = new Members();
                        instances.Text = "Instances";
                        instances.IconName = "/images/enterprise_Instances.png";
                        foreach (DxEntity member in vhost.Instances.Values)
                        {
                            Member memberNode = new Member();
                            memberNode.Text = member.Name;
                            // The leaf is added to the group before its fields are filled in. The
                            // list holds the same object, so the later assignments still show up
                            // in the tree.
                            instances.Children.Add(memberNode);
                            memberNode.Status = member.Status;
                            memberNode.Type = member.Type;
                            memberNode.IconName = "/images/enterprise_Instance.png";
                            memberNode.link = "/instancedetails/" + member.ID;
                            // Status, description and IP details are all added. Any with an empty
                            // value are skipped when rendering.
                            memberNode.DetailValues.Add(new Details() { Text = "Status", Value = member.Status.ToString() });
                            memberNode.DetailValues.Add(new Details() { Text = "Descripion", Value = member.Description });
                            memberNode.DetailValues.Add(new Details() { Text = "IPAddress", Value = member.IPadders });
                            switch (member.Status)
                            {
                                case DxStatus.Active:
                                    memberNode.ClassName = "dx-background-green tree-leaf";
                                    break;
                                case DxStatus.Frozen:
                                    memberNode.ClassName = "dx-background-frozen tree-leaf";
                                    break;
                                case DxStatus.Disabled:
                                case DxStatus.Down:
                                    memberNode.ClassName = "dx-background-orange tree-leaf";
                                    break;
                                case DxStatus.Inactive:
                                case DxStatus.Unavailable:
                                    memberNode.ClassName = "dx-background-darkred tree-leaf";
                                    break;
                            }

                        }
                        vhostNode.Members.Add(instances);
                    }
                    // Docker group: leaves get name, type, status, icon and a "/dockerdetails/"
                    // link but no detail rows. The group reuses the Instances icon.
                    if (vhost.Docker.Count > 0)
                    {
                        Members docker = new Members();
                        docker.Text = "Docker";
                        docker.IconName = "/images/enterprise_Instances.png";

                        foreach (DxEntity member in vhost.Docker.Values)
                        {
                            Member memberNode = new Member();
                            memberNode.Text = member.Name;
                            memberNode.Status = member.Status;
                            memberNode.Type = member.Type;
                            memberNode.IconName = "/images/enterprise_Instance.png";
                            memberNode.link = "/dockerdetails/" + member.Name;
                            switch (member.Status)
                            {
                                case DxStatus.Active:
                                    memberNode.ClassName = "dx-background-green tree-leaf";
                                    break;
                                case DxStatus.Frozen:
                                    memberNode.ClassName = "dx-background-frozen tree-leaf";
                                    break;
                                case DxStatus.Disabled:
                                case DxStatus.Down:
                                    memberNode.ClassName = "dx-background-orange tree-leaf";
                                    break;
                                case DxStatus.Inactive:
                                case DxStatus.Unavailable:
                                    memberNode.ClassName = "dx-background-darkred tree-leaf";
                                    break;
                                default:
                                    memberNode.ClassName = "dx-text-black tree-leaf";
                                    break;
                            }
                            docker.Children.Add(memberNode);
                        }
                        vhostNode.Members.Add(docker);
                    }
                    // Services group: each leaf gets status, description and IP details and a
                    // "/servicedetails/" link built from the service name.
                    if (vhost.Services.Count > 0)
                    {
                        Members services = new Members();
                        services.Text = "Services";
                        services.IconName = "/images/enterprise_services.png";

                        foreach (DxEntity member in vhost.Services.Values)
                        {
                            Member memberNode = new Member();
                            memberNode.Text = member.Name;
                            memberNode.IconName = "/images/enterprise_service.png";
                            memberNode.link = "/servicedetails/" + member.Name;
                            memberNode.DetailValues.Add(new Details() { Text = "Status", Value = member.Status.ToString() });
                            memberNode.DetailValues.Add(new Details() { Text = "Descripion", Value = member.Description });
                            memberNode.DetailValues.Add(new Details() { Text = "IPAddress", Value = member.IPadders });
                            memberNode.Status = member.Status;
                            memberNode.Type = member.Type;
                            switch (member.Status)
                            {
                                case DxStatus.Active:
                                    memberNode.ClassName = "dx-background-green tree-leaf";
                                    break;
                                case DxStatus.Frozen:
                                    memberNode.ClassName = "dx-background-frozen tree-leaf";
                                    break;
                                case DxStatus.Disabled:
                                case DxStatus.Down:
                                    memberNode.ClassName = "dx-background-orange tree-leaf";
                                    break;
                                case DxStatus.Inactive:
                                case DxStatus.Unavailable:
                                    memberNode.ClassName = "dx-background-darkred tree-leaf";
                                    break;
                                default:
                                    memberNode.ClassName = "dx-text-black tree-leaf";
                                    break;
                            }
                            services.Children.Add(memberNode);
                        }
                        vhostNode.Members.Add(services);
                    }
                    // Availability Group group: leaves get description and IP details but no
                    // Status detail. Their status is still shown in the leaf row's status cell.
                    if (vhost.AGS.Count > 0)
                    {
                        Members ags = new Members();
                        ags.Text = "Availability Group";
                        ags.IconName = "/images/enterprise_AGS.png";
                        foreach (DxEntity member in vhost.AGS.Values)
                        {
                            Member memberNode = new Member();
                            memberNode.Text = member.Name;
                            memberNode.IconName = "/images/enterprise_ags.png";
                            memberNode.link = "/agsdetails/" + member.Name;
                            memberNode.DetailValues.Add(new Details() { Text = "Descripion", Value = member.Description });
                            memberNode.DetailValues.Add(new Details() { Text = "IPAddress", Value = member.IPadders });
                            memberNode.Status = member.Status;
                            memberNode.Type = member.Type;
                            switch (member.Status)
                            {
                                case DxStatus.Active:
                                    memberNode.ClassName = "dx-background-green tree-leaf";
                                    break;
                                case DxStatus.Frozen:
                                    memberNode.ClassName = "dx-background-frozen tree-leaf";
                                    break;
                                case DxStatus.Disabled:
                                case DxStatus.Down:
                                    memberNode.ClassName = "dx-background-orange tree-leaf";
                                    break;
                                case DxStatus.Inactive:
                                case DxStatus.Unavailable:
                                    memberNode.ClassName = "dx-background-darkred tree-leaf";
                                    break;
                                default:
                                    memberNode.ClassName = "dx-text-black tree-leaf";
                                    break;
                            }
                            ags.Children.Add(memberNode);
                        }
                        vhostNode.Members.Add(ags);
                    }

                    // Diskgroups group: the "Status" detail is always the literal "Online",
                    // regardless of member.Status. The row's status cell still shows the real
                    // status.
                    if (vhost.Diskgroups.Count > 0)
                    {
                        Members diskgroups = new Members();
                        diskgroups.Text = "Diskgroups";
                        diskgroups.IconName = "/images/enterprise_Diskgroups.png";
                        foreach (DxEntity member in vhost.Diskgroups.Values)
                        {
                            Member memberNode = new Member();
                            memberNode.Text = member.Name;
                            memberNode.Type = member.Type;
                            memberNode.Status = member.Status;
                            memberNode.IconName = "/images/enterprise-disk.png";
                            memberNode.link = "/diskdetails/" + member.Name;
                            string onlineString = "Online";
                            memberNode.DetailValues.Add(new Details() { Text = "Descripion", Value = member.Description });
                            memberNode.DetailValues.Add(new Details() { Text = "IPAddress", Value = member.IPadders });
                            switch (member.Status)
                            {
                                case DxStatus.Active:
                                    memberNode.ClassName = "dx-background-green tree-leaf";
                                    break;
                                case DxStatus.Frozen:
                                    memberNode.ClassName = "dx-background-frozen tree-leaf";
                                    break;
                                case DxStatus.Disabled:
                                case DxStatus.Down:
                                    memberNode.ClassName = "dx-background-orange tree-leaf";
                                    break;
                                case DxStatus.Inactive:
                                case DxStatus.Unavailable:
                                    memberNode.ClassName = "dx-background-darkred tree-leaf";
                                    break;
                                default:
                                    memberNode.ClassName = "dx-text-black tree-leaf";
                                    break;
                            }

                            memberNode.DetailValues.Add(new Details() { Text = "Status", Value = onlineString });

                            // Each volume name is looked up in App.Serv.cVolumes, and names not
                            // found there are skipped. Each match adds a detail labelled with the
                            // volume's description whose value is its mounts joined with commas;
                            // for example, mounts "E:" and "F:" give "E:,F:".
                            foreach (string volume in member.Volumes)
                            {
                                DxEntity volumeObject = new DxEntity();
                                if (App.Serv.cVolumes.ContainsKey(volume))
                                {
                                    volumeObject = App.Serv.cVolumes[volume];
                                    Details details = new Details();
                                    details.Text = volumeObject.Description;
                                    details.Value = string.Join(",", volumeObject.Mounts.ToArray());
                                    memberNode.DetailValues.Add(details);
                                }

                            }
                            diskgroups.Children.Add(memberNode);
                        }
                        if (diskgroups.Children.Count > 0)
                        {
                            vhostNode.Members.Add(diskgroups);
                        }

                    }

                    // Tunnels group: leaves carry only type, status and name. With no link set,
                    // they keep the Member default "/dashboard/", which is where double-clicking
                    // them goes.
                    if (vhost.vTunnels.Count > 0)
                    {
                        Members vtunnels = new Members();
                        vtunnels.Text = "Tunnels";
                        foreach (DxEntity member in vhost.vTunnels.Values)
                        {
                            Member memberNode = new Member();
                            memberNode.Type = member.Type;
                            memberNode.Status = member.Status;
                            memberNode.Text = member.Name;
                            vtunnels.Children.Add(memberNode);
                        }
                        if (vtunnels.Children.Count > 0)
                        {
                            vhostNode.Members.Add(vtunnels);
                        }
                    }
                    // The host is added only after all its groups are attached, so vHosts never
                    // contains a partly built host.
                    this.vHosts.Add(vhostNode);
                }
            }
        }

        /// <summary>
        /// View model for one host row. Closed starts false, so a freshly built host is expanded.
        /// Text is non-nullable but has no real default; BuildTree sets it from the server's host
        /// name.
        /// </summary>
        public class Vhost
        {
            public string Text { get; set; } = null!;
            public bool Closed { get; set; } = false;
            public string IPAddress { get; set; } = "";
            public IList<Members> Members { get; set; } = new List<Members>();
            public string IconName { get; set; } = "";
            public string link { get; set; } = "/dashboard/";
            public string ClassName { get; set; } = "dx-text-black tree-leaf";
            public DxStatus Status { get; set; } = DxStatus.Invalid;
            public DxType Type { get; set; } = DxType.vHost;
            public IList<Details> DetailValues { get; set; } = new List<Details>();
        }
        /// <summary>
        /// View model for a group header. Its Closed flag hides only its own Children, and also
        /// starts false.
        /// </summary>
        public class Members
        {
            public bool Closed { get; set; } = false;
            public string Text { get; set; } = "Members";
            public IList<Member> Children { get; set; } = new List<Member>();
            public string IconName { get; set; } = "";
        }
        /// <summary>
        /// View model for a leaf. link is used as the double-click target, and Status and Type go
        /// to the action bar on click. Members not set by BuildTree keep the defaults shown here.
        /// </summary>
        public class Member
        {
            public bool Closed { get; set; } = false;
            public string Text { get; set; } = null!;
            public string IPAdress { get; set; } = "";
            public string IconName { get; set; } = "";
            public string link { get; set; } = "/dashboard/";
            public string ClassName { get; set; } = "dx-text-black tree-leaf";
            public DxStatus Status { get; set; } = DxStatus.Invalid;
            public DxType Type { get; set; } = DxType.Invalid;
            public IList<Details> DetailValues { get; set; } = new List<Details>();
        }

        /// <summary>
        /// One label/value pair shown under a host or leaf. Value may be null, and the host
        /// rendering skips null or empty values.
        /// </summary>
        public class Details
        {
            public string Text { get; set; } = null!;
            public string? Value { get; set; }
        }
        /// <summary>
        /// Removes both handlers added in OnInitialized. Otherwise the delegates held by App.Serv
        /// would keep referencing this component and keep calling into it after disposal.
        /// </summary>
        public void Dispose()
        {
            App.Serv.RaiseOnTreeUpdate -= ConnectionStatusChanged;
            // Removing a method-group delegate matches on target and method, so this removes the
            // exact subscription added in OnInitialized.
            App.Serv.RaiseOnTreeUpdate -= this.OnParametersSet;
        }
        public Vhost? selectedNode;
        /// <summary>
        /// Builds the tree before subscribing, so the first render already has data and an update
        /// cannot arrive before the initial build.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            BuildTree();
            App.Serv.RaiseOnTreeUpdate += ConnectionStatusChanged;
            App.Serv.RaiseOnTreeUpdate += OnParametersSet;
        }
    }
}
