/*
 * Builds the action menu for whatever item is selected in the admin tree (a vhost, one of its
 * applications or members, or a cluster-wide object such as a tunnel, client or credential) and
 * carries out the action the user picks. SetTree stores the selection in private fields, fills a
 * list of CurtainMenu entries through AddVhostMenuItems and AddMenuItems, and hands the list to
 * MenuContentsChanged subscribers. Recompute rebuilds the same list later from those fields, so it
 * only repeats whatever selection SetTree or Clear stored last. Each entry's click handler either
 * opens a dialog component through App.AddComponent or calls ActionCall, which builds a
 * DxComMessage and passes it with a question to a SimpYesNo overload. A VHInfo snapshot of the
 * owning vhost travels with the entries, and a few actions, such as restarting a vhost or setting
 * a description, send their commands through App.Serv.ExecuteCommandAsync themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using System.Text;
using System.IO;
using System.Xml;
using System.Threading.Tasks;
using DxWebAdmin;
using DxWebAdmin.Shared;


namespace ObtaLio
{
    /// <summary>
    /// Provides a method of constructing the menu for Dx objects.
    /// Also contains the methods to perform these actions
    /// </summary>
    class ActionMenuBuilder
    {
        /// <summary>
        /// Vhost whose own entries Recompute puts at the top of the menu. SetTree stores the vhost
        /// name here when the selection belongs to a vhost and an empty string otherwise; an empty
        /// value makes Recompute use CanaryVhost as the context.
        /// </summary>
        private string vhname;
        /// <summary>
        /// Type and name of the selected item, kept together with vhname so Recompute can call
        /// AddMenuItems again without the caller repeating the selection.
        /// </summary>
        private DxType subj_type;
        private string subj_name;
        /// <summary>
        /// Title sent with each raise from SetTree, SetNotifications and Recompute. It keeps its
        /// last value until SetTree or SetNotifications replaces it, and Clear leaves it unchanged.
        /// </summary>
        private string subj_title = "Actions";
        /// <summary>
        /// Snapshot of the vhost that owns the selected item, filled from App.Serv.vHosts when the
        /// menu is built. The click lambdas capture the instance, so an action reads the name,
        /// status, external-vhost flag and active member as they were at build time, not when
        /// clicked. activenode is empty when no member had Active status.
        /// </summary>
        internal class VHInfo
        {
            public string name;
            public DxStatus status;
            public bool exvhost;
            public string activenode;
        }
        /// <summary>
        /// ActionCall switches on these values to pick the prompt, dialog or command for an entry;
        /// the comments inside group them by the kind of item they apply to.
        /// </summary>
        public enum ActionType
        {
            //Vhost
            VhostStart,
            VhostStop,
            VhostRemove,
            VhostRestart,
            VhostFreeze,
            VhostUnfreeze,
            VhostUpdate,
            VhostAddNewTunnel,
            VhostAddExistingTunnel,
            VHostAddMember,
            VHostAddAGSMember,

            //Member
            NodeDetail,
            NodeEnable,
            NodeDisable,
            NodeFreeze,
            NodeUnfreeze,
            MemberRemove,
            MemberStart,
            MemberAGSResync,
            MemberAGSChangeMode,

            //AGS
            AGSDetail,
            AGSUpdateListner,
            AGSDetach,
            AGSRemove,
            AGSUpdateDescription,
            AGSManageDatabses,
            AGSCredentials,

            //Docker
            DockerStart,
            DockerStop,
            DockerDepends,
            DockerMigrate,
            DockerRemove,
            DockerImage,
            DockerDescription,

            //Service
            ServiceStart,
            ServiceStop,
            ServiceDepends,
            ServiceMigrate,
            ServiceRemove,
            ServiceReggistry,
            ServiceDescripttion,
            ServiceAdvancedScripts,

            //SQL
            SQLStart,
            SQLStop,
            SQLDepends,
            SQLMigrate,
            SQLRemove,
            SQLRelocate,
            SQLDescription,
            SQLCredentials,
            SQLDetails,

            //Tunnel
            TunnelRemove,
            TunnelEnable,
            TunnelDisable,
            TunnelUpdate,
            TunnelUpdateClients,

            //Source Filter
            FilterRemove,
            FilterAdd,
            FilterUpdate,

            //Credentials
            CredentialsAdd,
            CredentialsUpdate,
            CredentialsRemove,

            //Volume
            VolumeLabel,
            VolumeDelete,
            VolumeShrink,
            VolumeFormat,
            VolumeExtend,
            VolumeSetLogicalDrive,

            //Disk
            DiskLabel,
            DickInfo,
            DiskClean,
            DiskManage,
            DiskUnmanage,
            DiskReservationDetail,
            DiskReservationClear,
            DiskRescan,

            undefined
        }

        /// <summary>
        /// Subscribers receive the finished list with a title; Clear raises the event without a
        /// title, so its subscribers get the default.
        /// </summary>
        public delegate void MenuContentsChangedDelegate(IEnumerable<CurtainMenu.Entry> entries, string title = "Actions");
        public event MenuContentsChangedDelegate MenuContentsChanged;

        /// <summary>
        /// Context used when the selection has no vhost or its vhost cannot be found: empty name
        /// and active member, Invalid status, and exvhost left false, so an AGS menu built with it
        /// still shows Detach. It is one shared static instance read by every lambda built from it,
        /// so it must not be changed.
        /// </summary>
        private static readonly VHInfo CanaryVhost = new VHInfo()
        {
            name = "",
            status = DxStatus.Invalid,
            activenode = "",
        };

        /// <summary>
        /// Forgets the selection and publishes an empty list. A later Recompute then sees an empty
        /// vhname and the Invalid type, which falls to the default branch of AddMenuItems and adds
        /// no entries.
        /// </summary>
        public void Clear()
        {
            vhname = "";
            subj_type = DxType.Invalid;
            subj_name = "";


            // The event field is null while nobody has subscribed, which is why every raise in
            // this class is preceded by the same null check.
            if (MenuContentsChanged != null)
                MenuContentsChanged(new List<CurtainMenu.Entry>());
        }

        /// <summary>
        /// Publishes the entries returned by App.Notifications.GetNew under the title Notifications
        /// instead of an action menu.
        /// </summary>
        public void SetNotifications()
        {
            subj_title = "Notifications";
            var entries = new List<CurtainMenu.Entry>();
            entries.AddRange(App.Notifications.GetNew().ToArray());

            if (MenuContentsChanged != null)
                MenuContentsChanged(entries, subj_title);


            // A new VHInfo has null name and activenode rather than the empty strings of
            // CanaryVhost; the cNotifications branch of AddMenuItems reads none of its fields.
            VHInfo info = new VHInfo();
            AddMenuItems(DxType.cNotifications, subj_name, info, entries);
        }
        /// <summary>
        /// Sets a list of menu for a given type and name
        /// </summary>
        /// <remarks>
        /// if the type is vhost, only it will be selected
        /// if not, the selected vhost and the element will 
        /// be returned
        /// </remarks>
        public void SetTree(string name, DxStatus dxstatus, DxType dxtype)
        {
            //this is vhosts, we can set minimum
            var entries = new List<CurtainMenu.Entry>();
            // Both branches store the selection before the event is raised, so a later Recompute
            // rebuilds the same menu from the fields.
            subj_title = name + " Actions";
            if (dxtype == DxType.vHost)
            {
                // A vhost name missing from App.Serv.vHosts leaves the list empty, because
                // AddVhostMenuItems returns before adding anything; the VHInfo it returns is not
                // used here.
                VHInfo vhinfo;
                AddVhostMenuItems(name, entries, out vhinfo);
                vhname = name;
                subj_type = dxtype;
                subj_name = name;
            }
            else
            {
                // An item without a vhost gets CanaryVhost as context, so any handler that reads
                // info.name sends or shows an empty vhost name.
                AddMenuItems(dxtype, name, CanaryVhost, entries);
                vhname = "";
                subj_type = dxtype;
                subj_name = name;
            }

            if (MenuContentsChanged != null)
                MenuContentsChanged(entries, subj_title);
        }
        /// <summary>
        /// Sets a list of menu for a given type and name, and a method
        /// to return to a vhost
        /// </summary>
        /// <remarks>
        /// if the type is vhost, the element is the vhost and the origin vhost
        /// and the selected element will both be returned.
        /// if not, the vhost and the element will be returned
        /// </remarks>
        public void SetTree(string name, DxStatus dxstatus, DxType dxtype, string name2, DxStatus dxstatus2, DxType dxtype2)
        {
            //name/type   = origin entity
            //name2/type2 = destination
            var entries = new List<CurtainMenu.Entry>();
            // Filled only when the origin is a vhost that still exists; otherwise the else branch
            // ignores name2 and dxtype2 and builds the menu for the origin item with the origin's
            // title.
            var info = new VHInfo();
            subj_title = name + " Actions";
            DxVhost vh;
            if (dxtype == DxType.vHost &&
                App.Serv.vHosts.TryGetValue(name, out vh))
            {
                subj_title = name2 + " Actions";
                // Same external-vhost test and active-member lookup as AddVhostMenuItems, repeated
                // here because this overload builds only the destination's entries and not the
                // vhost's own. Example: member keys VHOST:vh2 and node1 give exvhost true, which
                // hides Detach in an AGS menu.
                var exvhost = vh.vHostNodes.Keys.Any(n => n.StartsWith("VHOST:"));
                var stat = vh.Status;

                info.name = name;
                info.status = stat;
                info.exvhost = exvhost;
                DxEntity activenode = vh.vHostNodes.Values.FirstOrDefault(n => n.Status == DxStatus.Active); ;
                info.activenode = activenode == null ? "" : activenode.Name;

                // Only the destination's entries go into this first list, but vhname is set, so a
                // later Recompute also adds the vhost's own entries above them.
                AddMenuItems(dxtype2, name2, info, entries);
                vhname = name;
                subj_type = dxtype2;
                subj_name = name2;
            }
            else
            {
                AddMenuItems(dxtype, name, CanaryVhost, entries);
                vhname = "";
                subj_type = dxtype;
                subj_name = name;
            }
            if (MenuContentsChanged != null)
                MenuContentsChanged(entries, subj_title);
        }

        /// <summary>
        /// Rebuilds the menu from the stored selection against the current contents of App.Serv, so
        /// vhost status, members and feature flags are read again.
        /// </summary>
        public void Recompute()
        {
            var entries = new List<CurtainMenu.Entry>();
            // With no vhost table there is nothing to look up; returning before the raise leaves
            // subscribers showing the previous menu.
            if (App.Serv.vHosts == null) return;
            VHInfo info;
            // When vhname is set and the vhost still exists, its entries come first and its fresh
            // VHInfo becomes the context; when it has disappeared, AddVhostMenuItems adds nothing
            // and the selected item is built with CanaryVhost.
            if (string.IsNullOrEmpty(vhname) || !AddVhostMenuItems(vhname, entries, out info))
                info = CanaryVhost;

            AddMenuItems(subj_type, subj_name, info, entries);
            if (MenuContentsChanged != null)
                MenuContentsChanged(entries, subj_title);
        }
        /// <summary>
        /// add all items with the vhost as the selected menu
        /// </summary>
        private bool AddVhostMenuItems(string name, List<CurtainMenu.Entry> menu, out VHInfo info)
        {
            // Returns false with CanaryVhost and an untouched list when the name is not in
            // App.Serv.vHosts; otherwise fills the list and returns a fresh VHInfo that the caller
            // passes on to AddMenuItems.
            DxVhost vh;
            if (!App.Serv.vHosts.TryGetValue(name, out vh))
            {
                info = CanaryVhost;
                return false;
            }
            //add vhost
            menu.Add(new CurtainMenu.Entry()
            {
                text = "Add " + App.verbVHost,
                onclick = () => App.AddComponent(typeof(DlgVhostEditor))
            });
            // The scripts dialog receives the vhost name through its VHostName parameter, captured
            // by the lambda.
            menu.Add(new CurtainMenu.Entry()
            {
                text = $"Addvanced Scripts " + App.verbVHost,
                onclick = () => App.AddComponent(typeof(DlgAdvancedScripts), "VHostName", name),
            });
            // An entry with neither text nor onclick, placed between the general vhost entries and
            // the status-dependent ones; AddMenuItems uses the same blank entries between its
            // groups.
            menu.Add(new CurtainMenu.Entry());


            //determine if this is an external vhost
            bool exvhost = vh.vHostNodes.Keys.Any(n => n.StartsWith("VHOST:"));
            DxStatus stat = vh.Status;

            //build the info structure
            var vhi = new VHInfo();
            vhi.name = name;
            vhi.status = stat;
            vhi.exvhost = exvhost;
            DxEntity active = vh.vHostNodes.Values.FirstOrDefault(n => n.Status == DxStatus.Active);
            vhi.activenode = active == null ? "" : active.Name;

            //items available when running, stopped, or frozen
            menu.Add(new CurtainMenu.Entry()
            {
                text = $"Start {App.verbVHost.ToLower()}",
                onclick = () => ActionCall(ActionMenuBuilder.ActionType.VhostStart, name),
            });
            // Status rules: a frozen vhost loses Stop, Restart and Update and offers Unfreeze
            // instead of Freeze, while Remove appears in every status. Restart, Freeze and
            // Unfreeze also require the DxEnterprise product, and Freeze or Unfreeze are never
            // offered for an external vhost.
            if (stat != DxStatus.Frozen)
            {
                menu.Add(new CurtainMenu.Entry()
                {
                    text = $"Stop {App.verbVHost.ToLower()}",
                    onclick = () => ActionCall(ActionMenuBuilder.ActionType.VhostStop, name),
                });
                if (App.Product == ProductType.DxEnterprise)
                {
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Restart {App.verbVHost.ToLower()}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.VhostRestart, name),
                    });
                }
            }

            //items available when not hosting on an external vhost
            if (!exvhost && App.Product == ProductType.DxEnterprise)
            {
                // Exactly one of Freeze or Unfreeze is added, chosen by the status captured in
                // stat when the menu was built.
                if (stat != DxStatus.Frozen)
                {
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Freeze {App.verbVHost.ToLower()}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.VhostFreeze, name),
                    });
                }
                else
                {
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Unfreeze {App.verbVHost.ToLower()}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.VhostUnfreeze, name),
                    });
                }
            }

            //items available when not frozen
            if (stat != DxStatus.Frozen)
            {
                // Update opens DlgVhostEditor for this vhost through the VhostUpdate case of
                // ActionCall.
                menu.Add(new CurtainMenu.Entry()
                {
                    text = $"Update {App.verbVHost.ToLower()}",
                    onclick = () => ActionCall(ActionMenuBuilder.ActionType.VhostUpdate, name),
                });
            }
            // Remove sits outside every status check, so it appears even for a frozen vhost.
            menu.Add(
                new CurtainMenu.Entry()
                {
                    text = $"Remove {App.verbVHost.ToLower()} from the {App.verbCluster.ToLower()}",
                    onclick = () => ActionCall(ActionMenuBuilder.ActionType.VhostRemove, name),
                }
            );
            //items available when not frozen
            if (stat != DxStatus.Frozen)
            {
                // Application entries depend on whether the vhost already has an AGS. With none, a
                // normal vhost gets the add-application entries and, while it hosts no instance,
                // service, container or file share, the AGS entries; an external vhost gets only
                // Add New AGS. With one or more AGS, only Add AGS Member is offered.
                if (App.Product == ProductType.DxEnterprise)
                {
                    //add AGS 
                    if (vh.AGS.Count == 0)
                    {
                        if (!exvhost)
                        {
                            // App.Serv.Features gates optional entries: STO controls the diskgroup
                            // entry here and TUN controls the tunnel entries further down.
                            if (App.Serv.Features.Contains("STO"))
                            {
                                //add disk group
                                menu.Add(new CurtainMenu.Entry()
                                {
                                    text = $"Manage diskgroup",
                                    onclick = () => addDiskgroup(name),
                                });
                            }
                            //add sql
                            menu.Add(new CurtainMenu.Entry()
                            {
                                text = $"Add Instance",
                                onclick = () => addSQL(name),
                            });
                            //add docker
                            menu.Add(new CurtainMenu.Entry()
                            {
                                text = $"Add Docker",
                                onclick = () => addDocker(name),
                            });
                            //add service
                            menu.Add(new CurtainMenu.Entry()
                            {
                                text = $"Add Service",
                                onclick = () => addService(name),
                            });
                            // Fileshares are offered only when App.Serv.GetVhostType reports the
                            // DxEnterprise type for this vhost.
                            if (App.Serv.GetVhostType(name) == VhostType.DxEnterprise)
                            {
                                //add fileshare
                                menu.Add(new CurtainMenu.Entry()
                                {
                                    text = "Add Fileshare",
                                    onclick = () => addFileshare(name)
                                });
                            }
                            // Example: a vhost with one SQL instance and nothing else fails this
                            // test, so neither AGS entry appears; a rebuild after the instance is
                            // removed shows them again.
                            if (vh.Instances.Count == 0 && vh.Services.Count == 0 && vh.Docker.Count == 0 && vh.FileShares.Count == 0) //only AGS make sense
                            {
                                //add new ags
                                menu.Add(new CurtainMenu.Entry()
                                {
                                    text = $"Add New AGS",
                                    onclick = () => addNewAGS(name, vhi.activenode),
                                });
                                //import existing ags
                                menu.Add(new CurtainMenu.Entry()
                                {
                                    text = $"Attach AGS",
                                    onclick = () => importAGS(name),
                                });

                            }
                        }
                        else
                        {
                            //add new ags
                            menu.Add(new CurtainMenu.Entry()
                            {
                                text = $"Add New AGS",
                                onclick = () => addNewAGS(name, vhi.activenode),
                            });
                        }
                    }
                    else
                    {
                        // The AGS name is read from vh.AGS when the entry is clicked, not when the
                        // menu is built, and the first dictionary entry is the one used.
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Add AGS Member",
                            onclick = () => addAGSMember(name, vh.AGS.FirstOrDefault().Value.Name),
                        });
                    }
                }
                //items available when the tunnel feature is present
                if (App.Serv.Features.Contains("TUN"))
                {
                    //add new tunnel
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add New Tunnel",
                        onclick = () => addNewTunnel(name),
                    });
                    //add select tunnel
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Existing Tunnel",
                        onclick = () => addTunnel(name),
                    });
                }
            }
            // The out parameter is assigned on this path and on the not-found path above, as the
            // language requires before each return.
            info = vhi;
            return true;
        }

        /// <summary>
        /// Appends the entries for one selected item to menu, which may already hold the vhost's
        /// entries. info names the owning vhost: handlers that act within a vhost send info.name
        /// with their command, so with CanaryVhost they send an empty vhost name. Types without
        /// their own case, vHost among them, add nothing, which keeps a vhost selection from being
        /// listed twice by Recompute.
        /// </summary>
        private void AddMenuItems(DxType type, string name, VHInfo info, List<CurtainMenu.Entry> menu)
        {
            switch (type)
            {
                case DxType.vAgs:
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"AGS Details",
                        onclick = () => App.AddComponent(typeof(DlgAGSDetails), "AGSName", name),
                    });
                    menu.Add(new CurtainMenu.Entry());
                    // Detach is hidden for an external vhost using the exvhost flag from the
                    // snapshot; Remove and Manage Databases are offered either way.
                    if (!info.exvhost)
                    {
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Detach",
                            onclick = () => DetachAGS(name, info.name),
                        });
                    }
                    // Remove and Manage Databases pass the AGS name first and the vhost second to
                    // their helpers, which reverse that order in the command they build.
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Remove",
                        onclick = () => RemoveAGS(name, info.name),
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Manage Databases",
                        onclick = () => ManageAGS(name, info.name),
                    });
                    // The AGS description goes through ActionCall so it shares the text dialog and
                    // SetDescription path with services, containers and instances.
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Set description for {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.AGSUpdateDescription, name, info)
                    });
                    break;
                case DxType.cAddressFilter:
                    menu.Add(new CurtainMenu.Entry());
                    // Without a name only the generic Add Filter entry is shown; with a name the
                    // add dialog also receives FilterName, and removal goes through ActionCall.
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Filter",
                        onclick = () => App.AddComponent(typeof(DlgAddFilter)),
                    });
                    menu.Add(new CurtainMenu.Entry());
                    if (!string.IsNullOrEmpty(name))
                    {
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Add Filter {name}",
                            onclick = () => App.AddComponent(typeof(DlgAddFilter), "FilterName", name),
                        });
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Remove Filter {name}",
                            onclick = () => ActionCall(ActionMenuBuilder.ActionType.FilterRemove, name),
                        });
                    }
                    break;
                case DxType.cCredentials:
                    menu.Add(new CurtainMenu.Entry());
                    // Credentials follow the filter pattern: a plain add entry always, and edit
                    // and remove entries only when a credential name is selected.
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add New Credential",
                        onclick = () => App.AddComponent(typeof(DlgAddCredential)),
                    });
                    if (!string.IsNullOrEmpty(name))
                    {
                        menu.Add(new CurtainMenu.Entry());
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Edit Credential {name}",
                            onclick = () => App.AddComponent(typeof(DlgAddCredential), "Credential", name),
                        });
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Remove Credential {name}",
                            onclick = () => ActionCall(ActionMenuBuilder.ActionType.CredentialsRemove, name),
                        });
                    }
                    break;
                case DxType.cClient:
                    // Add Client is always present; the entries after the blank one need a
                    // selected client name.
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Client",
                        onclick = () => App.AddComponent(typeof(DlgAddClient)),
                    });
                    if (!string.IsNullOrEmpty(name))
                    {
                        menu.Add(new CurtainMenu.Entry());
                        // Client removal skips ActionCall: the remove-client message is built
                        // inline with the client name as its only parameter and passed to
                        // App.SimpYesNo with a prompt and a title.
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Remove {name}",
                            onclick = () => App.SimpYesNo($"Remove client {name}?", "Client Maintenance", new DxComMessage("remove-client") { Params = { name } }),
                        });
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Edit {name}",
                            onclick = () => App.AddComponent(typeof(DlgAddClient), "ClientName", name),
                        });
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Add {name} to Group",
                            onclick = () => App.AddComponent(typeof(DlgClientAddGroup), "ClientName", name),
                        });
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Add {name} to Tunnel",
                            onclick = () => App.AddComponent(typeof(DlgClientAddTunnel), "ClientName", name),
                        });
                    }
                    break;
                case DxType.cClientGroup:
                    // Group entries mirror the client entries, with group dialogs and the
                    // GroupName parameter.
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Group",
                        onclick = () => App.AddComponent(typeof(DlgAddGroup)),
                    });
                    if (!string.IsNullOrEmpty(name))
                    {
                        menu.Add(new CurtainMenu.Entry());
                        // Group removal builds remove-client-group inline with the group name as
                        // its single parameter, as client removal does.
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Remove {name}",
                            onclick = () => App.SimpYesNo($"Remove client group {name}?", "Client Group Maintenance", new DxComMessage("remove-client-group") { Params = { name } }),
                        });
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Edit {name}",
                            onclick = () => App.AddComponent(typeof(DlgAddGroup), "GroupName", name),
                        });
                        menu.Add(new CurtainMenu.Entry()
                        {
                            text = $"Add {name} to Tunnel",
                            onclick = () => App.AddComponent(typeof(DlgGroupAddTunnel), "GroupName", name),
                        });
                    }
                    break;
                case DxType.Cluster:
                    //cluster can always administer all vhosts it can see
                    menu.Add(new CurtainMenu.Entry());
                    // The cluster menu offers only dialogs opened without parameters, as no single
                    // object is selected.
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = "Add " + App.verbVHost,
                        onclick = () => App.AddComponent(typeof(DlgVhostEditor))
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Tunnel",
                        onclick = () => App.AddComponent(typeof(DlgAddTunnels))
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Source Filter",
                        onclick = () => App.AddComponent(typeof(DlgAddFilter))
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Client",
                        onclick = () => App.AddComponent(typeof(DlgAddClient))
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Client Group",
                        onclick = () => App.AddComponent(typeof(DlgAddGroup))
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Credentials",
                        onclick = () => App.AddComponent(typeof(DlgAddCredential))
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Manage Permissions",
                        onclick = () => App.AddComponent(typeof(DlgPermissions))
                    });
                    break;
                // Member of a vhost: info.name is the vhost, so MemberStart starts that vhost on
                // this member and MemberRemove removes this member from it. With CanaryVhost the
                // entry texts and commands carry an empty vhost name.
                case DxType.vNodes:
                    //node
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"{name} details",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.NodeDetail, name, info),
                    });
                    menu.Add(new CurtainMenu.Entry());
                    // The entry text reads the vhost name from the snapshot when the menu is
                    // built; the action reads it again from the same snapshot when clicked.
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Start {info.name} on {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.MemberStart, name, info),
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Remove {name} from {info.name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.MemberRemove, name, info),
                    });
                    break;
                // Service, instance and container menus share one pattern: each entry passes the
                // item name and the VHInfo to ActionCall, which combines info.name with the item
                // name in the command or dialog parameter.
                case DxType.vService:
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Start {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.ServiceStart, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Stop {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.ServiceStop, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Set dependencies for {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.ServiceDepends, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Set description for {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.ServiceDescripttion, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Migrate {name} to a new {App.verbVHost}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.ServiceMigrate, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Remove {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.ServiceRemove, name, info)
                    });
                    break;
                case DxType.vInstances:
                    menu.Add(new CurtainMenu.Entry());
                    // Details and Relocate System DBs appear only in the instance menu.
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"{name} details",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.SQLDetails, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Start {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.SQLStart, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Stop {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.SQLStop, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Relocate {name} System DBs",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.SQLRelocate, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Set dependencies for {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.SQLDepends, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Set description for {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.SQLDescription, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Migrate {name} to a new {App.verbVHost}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.SQLMigrate, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Remove {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.SQLRemove, name, info)
                    });
                    break;
                case DxType.vDocker:
                    // Container entries match the service entries one for one, with Docker
                    // actions.
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Start {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.DockerStart, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Stop {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.DockerStop, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Set dependencies for {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.DockerDepends, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Set description for {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.DockerDescription, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Migrate {name} to a new {App.verbVHost}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.DockerMigrate, name, info)
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Remove {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.DockerRemove, name, info)
                    });
                    break;
                // The add entry opens DlgAddFileshare with no vhost parameter, unlike
                // addFileshare; removal passes info.name as the vhost to RemoveFileshare.
                case DxType.vFileShare:
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Fileshare",
                        onclick = () => App.AddComponent(typeof(DlgAddFileshare)),
                    });
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Remove {name}",
                        onclick = () => RemoveFileshare(name, info.name),
                    });

                    break;
                // Tunnel entries use only the tunnel name. Enable and Disable both send
                // update-tunnel and differ only in the true or false parameter ActionCall adds.
                case DxType.cTunnel:
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Add Tunnel",
                        onclick = () => App.AddComponent(typeof(DlgAddTunnels)),
                    });
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Edit {name}",
                        onclick = () => App.AddComponent(typeof(DlgAddTunnels), "TunnelName", name),
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Enable {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.TunnelEnable, name),
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Disable {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.TunnelDisable, name),
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Remove {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.TunnelRemove, name),
                    });
                    break;

                // Cluster-level node menu. The enable, disable, freeze and unfreeze entries map to
                // the cluster-enable-node, cluster-disable-node, freeze-node and unfreeze-node
                // commands in ActionCall.
                case DxType.cNodes:
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"{name} details",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.NodeDetail, name, info),
                    });
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Enable {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.NodeEnable, name),
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Disable {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.NodeDisable, name),
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Freeze {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.NodeFreeze, name),
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Unfreeze {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.NodeUnfreeze, name),
                    });
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Edit Interfaces {name}",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.NodeUnfreeze, name),
                    });
                    menu.Add(new CurtainMenu.Entry());
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Resync Config",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.NodeEnable, name),
                    });
                    // DlgManualActivation receives a one-entry dictionary keyed by the node name
                    // with an empty value, and the node again as targetNode.
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Manage License",
                        onclick = () => App.AddComponent(typeof(DlgManualActivation), "ManualActivate", new Dictionary<string, string>() { [name] = "" }, "targetNode", name),
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Join New " + App.verbCluster,
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.NodeFreeze, name),
                    });
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = $"Manage OTPK",
                        onclick = () => ActionCall(ActionMenuBuilder.ActionType.NodeUnfreeze, name),
                    });
                    break;
                // A single fixed entry with no click handler.
                case DxType.cNotifications:
                    menu.Add(new CurtainMenu.Entry()
                    {
                        text = "test",

                    });
                    break;
                // These types fall through to default and add nothing; for vHost that matters
                // because AddVhostMenuItems already supplies its entries.
                case DxType.vHost:
                case DxType.vDiskgroup:
                case DxType.vVolumes:
                case DxType.cDiskgroup:
                case DxType.cVolumes:
                case DxType.sSearch:
                case DxType.sStatus:
                case DxType.cPolicies:
                default:
                    break;
            }
        }

        /// <summary>
        /// Carries out a menu action. Most cases fill m with an Action string and parameters and
        /// pass it with a prompt to a SimpYesNo overload; others open a dialog or fetch details
        /// first. Being async void, it can be called from click lambdas without awaiting, so the
        /// awaited detail lookups finish after the handler has returned and their exceptions cannot
        /// reach the caller. context is read by the member, application and AGS cases; the vhost,
        /// node, tunnel, filter and credential cases do not read it.
        /// </summary>
        internal async void ActionCall(ActionMenuBuilder.ActionType c, string obj, VHInfo context = null)
        {
            DxComMessage m = new DxComMessage();
            // Only VhostStart sets dl; the block after the switch shows it as a selection dialog,
            // and in every other case it stays null.
            App.dlgInfo dl = null;
            // Default title for the vhost cases; the other cases overwrite title before using it.
            string title = App.verbVHost + " Maintenance";
            string message = "";
            switch (c)
            {
                case ActionMenuBuilder.ActionType.VhostStart:
                    DxVhost vh;
                    // The vhost is looked up again when the action runs, because the menu may be
                    // older than the current state; a missing vhost ends the action with a
                    // message.
                    if (!App.Serv.vHosts.TryGetValue(obj, out vh))
                    {
                        App.SimpMsg("Unable to find vhost.", App.verbVHost + " Maintenance", "sm");
                        return;
                    }
                    dl = new App.dlgInfo();
                    message = $"Click on the member you want to start {App.verbVHost.ToLower()} {obj}.";
                    // Each member key becomes a choice. The completion receives the chosen key and
                    // calls StartNode only after checking that the vhost is still in
                    // App.Serv.vHosts and the key is among its members, so StartNode's direct
                    // index into vHosts finds it.
                    foreach (string n in vh.vHostNodes.Keys)
                    {
                        dl.Selection.Add(n);
                    }
                    dl.completion = (string s) =>
                    {
                        DxVhost v;
                        if (App.Serv.vHosts.TryGetValue(obj, out v) &&
                            vh.vHostNodes.ContainsKey(s))
                        {
                            StartNode(s, obj);
                        }
                    };
                    break;
                case ActionMenuBuilder.ActionType.VhostStop:
                    // The first member whose status is Active or Frozen becomes the node
                    // parameter; if none qualifies, cNode stays empty and is still sent. Example:
                    // vh1 running on node2 sends vhost-stop-node with vh1, node2 and disabled.
                    string cNode = "";
                    if (!App.Serv.vHosts.TryGetValue(obj, out vh))
                    {
                        App.SimpMsg("Unable to find vhost.", App.verbVHost + " Maintenance", "sm");
                        return;
                    }
                    foreach (DxEntity e in vh.vHostNodes.Values)
                    {
                        if (e.Status == DxStatus.Active || e.Status == DxStatus.Frozen)
                        {
                            cNode = e.Name;
                            break;
                        }
                    }
                    message = $"Stop {obj}. Are you sure?";
                    m.Action = "vhost-stop-node";
                    m.Params.Add(obj);
                    m.Params.Add(cNode);
                    m.Params.Add("disabled");
                    App.SimpYesNo(message, title, m, false);
                    break;
                case ActionMenuBuilder.ActionType.VhostRestart:
                    string cNode2 = "";
                    if (!App.Serv.vHosts.TryGetValue(obj, out vh))
                    {
                        App.SimpMsg("Unable to find vhost.", App.verbVHost + " Maintenance", "sm");
                        return;
                    }
                    foreach (DxEntity e in vh.vHostNodes.Values)
                    {
                        if (e.Status == DxStatus.Active || e.Status == DxStatus.Frozen)
                        {
                            cNode2 = e.Name;
                            break;
                        }
                    }
                    // Restart needs the member the vhost runs on; without one the user is told so
                    // and the VhostStart member selection opens instead.
                    if (string.IsNullOrEmpty(cNode2))
                    {
                        App.SimpMsg("No Active Member", App.verbVHost + " Maintenace", "sm");
                        // The nested call is not awaited; it runs the VhostStart case with its own
                        // message and dialog.
                        ActionCall(ActionMenuBuilder.ActionType.VhostStart, obj);
                        return;
                    }
                    // This overload takes a callback instead of a message, so once confirmed the
                    // restart runs as the two commands in RestartVhostAsync.
                    App.SimpYesNo($"Restart {App.verbVHost} {obj}",
                        title,
                        async () =>
                    {
                        await RestartVhostAsync(obj, cNode2);
                    }, 
                    false);
                    break;
                case ActionMenuBuilder.ActionType.VhostFreeze:
                    message = $"Freeze {obj}. Are you sure?";
                    // Freeze and unfreeze send the vhost name as their only parameter, with
                    // refresh passed as false.
                    m.Action = "freeze-vhost";
                    m.Params.Add(obj);
                    App.SimpYesNo(message, title, m, false);
                    break;
                case ActionMenuBuilder.ActionType.VhostUnfreeze:
                    message = $"Unfreeze {obj}. Are you sure?";
                    m.Action = "unfreeze-vhost";
                    m.Params.Add(obj);
                    App.SimpYesNo(message, title, m, false);
                    break;
                case ActionMenuBuilder.ActionType.VhostRemove:
                    message = $"You are about to remove the {App.verbVHost.ToLower()} {obj}, and all of its applications, from the {App.verbCluster}.\r\nDo you want to continue?";
                    m.Action = "cluster-remove-vhost";
                    m.Params.Add(obj);
                    // Removal uses this class's SimpYesNo wrapper, which passes refresh as true,
                    // whereas the start, stop and freeze cases pass false to App.SimpYesNo.
                    SimpYesNo(message, title, m);
                    break;
                case ActionMenuBuilder.ActionType.VhostUpdate:
                    App.AddComponent(typeof(DlgVhostEditor), "VhostName", obj);
                    break;
                case ActionMenuBuilder.ActionType.VHostAddAGSMember:
                    App.SimpMsg("NEEDED", App.verbVHost + " Maintenace", "sm");
                    break;
                case ActionMenuBuilder.ActionType.VhostAddExistingTunnel:
                    App.SimpMsg("NEEDED", App.verbVHost + " Maintenace", "sm");
                    break;
                case ActionMenuBuilder.ActionType.MemberStart:
                    // The vhost comes from the snapshot and the member from obj. Example: vhost
                    // vh1 and member node2 send vhost-start-node with vh1 and node2; unlike
                    // StartNode, this path makes no AGS replica checks.
                    message = $"Start {context.name} on {obj}. Are you sure?";
                    m.Action = "vhost-start-node";
                    m.Params.Add(context.name);
                    m.Params.Add(obj);
                    App.SimpYesNo(message, title, m, false);
                    break;
                case ActionMenuBuilder.ActionType.MemberRemove:
                    if (!App.Serv.vHosts.TryGetValue(context.name, out vh))
                    {
                        App.SimpMsg("Unable to find vhost.", App.verbVHost + " Maintenance", "sm");
                        return;
                    }
                    // The member list is checked again because the menu may have been built before
                    // the member left the vhost.
                    if (!vh.vHostNodes.ContainsKey(obj))
                    {
                        App.SimpMsg("Target member is no longer part of that vhost.", App.verbVHost + " Maintenance", "sm");
                        return;
                    }
                    // Removing the only member removes the whole vhost: with a count of one or
                    // less the action becomes VhostRemove, with its own prompt, instead of
                    // remove-node.
                    if (vh.vHostNodes.Count <= 1)
                    {
                        ActionCall(ActionMenuBuilder.ActionType.VhostRemove, context.name);
                    }
                    else
                    {
                        message = $"You are about to remove {obj} from the {App.verbVHost.ToLower()} {context.name}.\r\nDo you want to continue?";
                        m.Action = "remove-node";
                        m.Params.Add(context.name);
                        m.Params.Add(obj);
                        SimpYesNo(message, title, m);
                    }
                    break;
                case ActionMenuBuilder.ActionType.NodeDetail:
                    title = obj + " Details";
                    // Details arrive as markup from App.Serv before the MessageBox opens at size
                    // xl; instance details use lg.
                    MarkupString str = await App.Serv.GetNodeDetails(obj);
                    App.AddComponent(typeof(DxWebAdmin.Shared.MessageBox), "Title", title, "MessageMarkup", str, "DlgSize", "xl");
                    break;
                case ActionMenuBuilder.ActionType.NodeEnable:
                    // Node cases switch to the node wording for the title and send one parameter,
                    // the node name.
                    title = App.verbNode + " Maintenance";
                    message = $"Enable {obj}";
                    m.Action = "cluster-enable-node";
                    m.Params.Add(obj);
                    SimpYesNo(message, title, m);
                    break;
                case ActionMenuBuilder.ActionType.NodeDisable:
                    title = App.verbNode + " Maintenance";
                    message = $"Disable {obj}";
                    m.Action = "cluster-disable-node";
                    m.Params.Add(obj);
                    SimpYesNo(message, title, m);
                    break;
                case ActionMenuBuilder.ActionType.NodeFreeze:
                    title = App.verbNode + " Maintenance";
                    message = $"Freeze {obj}";
                    m.Action = "freeze-node";
                    m.Params.Add(obj);
                    SimpYesNo(message, title, m);
                    break;
                case ActionMenuBuilder.ActionType.NodeUnfreeze:
                    title = App.verbNode + " Maintenance";
                    message = $"Unfreeze {obj}";
                    m.Action = "unfreeze-node";
                    m.Params.Add(obj);
                    SimpYesNo(message, title, m);
                    break;
                // Container, service and instance commands identify the application by vhost plus
                // name: container and service commands send context.name and obj as two
                // parameters, while instance commands join them into one vhost\instance parameter.
                // The container and service stop commands add disabled as a third parameter.
                case ActionType.DockerStart:
                    title = "Docker Maintenance";
                    message = $"Start Docker {obj}?";
                    m.Action = "start-docker";
                    m.Params.Add(context.name);
                    m.Params.Add(obj);
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.DockerStop:
                    title = "Docker Maintenance";
                    message = $"Stop Docker {obj}?";
                    m.Action = "stop-docker";
                    m.Params.Add(context.name);
                    m.Params.Add(obj);
                    m.Params.Add("disabled");
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.DockerDepends:
                    // Dependency dialogs receive a prefixed entity name, the vhost and item joined
                    // by a backslash. Example: container web in vh1 gives dck:vh1\web, and the
                    // service and instance cases use svc and sql.
                    App.AddComponent(typeof(DlgDependancies), "EntityName", $"dck:{context.name}\\{obj}");
                    break;
                case ActionType.DockerMigrate:
                    // Migration needs the active member recorded in the snapshot; Migrate shows an
                    // error when it cannot be resolved.
                    Migrate(obj, context, DxType.vDocker);
                    break;
                case ActionType.DockerRemove:
                    title = "Docker Maintenance";
                    message = $"Remove Docker {obj}?";
                    m.Action = "remove-docker";
                    m.Params.Add(context.name);
                    m.Params.Add(obj);
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.ServiceStart:
                    title = "Service Maintenance";
                    message = $"Start Service {obj}?";
                    m.Action = "start-service";
                    m.Params.Add(context.name);
                    m.Params.Add(obj);
                    App.SimpYesNo(message, title, m, false);
                    break;
                case ActionType.ServiceStop:
                    title = "Service Maintenance";
                    message = $"Stop Service {obj}?";
                    m.Action = "stop-service";
                    m.Params.Add(context.name);
                    m.Params.Add(obj);
                    m.Params.Add("disabled");
                    App.SimpYesNo(message, title, m, false);
                    break;
                case ActionType.ServiceMigrate:
                    Migrate(obj, context, DxType.vService);
                    break;
                case ActionType.ServiceDepends:
                    App.AddComponent(typeof(DlgDependancies), "EntityName", $"svc:{context.name}\\{obj}");
                    break;
                case ActionType.ServiceRemove:
                    title = "Service Maintenance";
                    message = $"Remove Service {obj}?";
                    m.Action = "remove-service";
                    m.Params.Add(context.name);
                    m.Params.Add(obj);
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.SQLStart:
                    title = "Instance Maintenance";
                    // Example: instance inst1 in vhost vh1 is shown and sent as the single
                    // parameter vh1\inst1.
                    message = $"Start Instance {context.name}\\{obj}?";
                    m.Action = "start-instance";
                    m.Params.Add($"{context.name}\\{obj}");
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.SQLStop:
                    title = "Instance Maintenance";
                    message = $"Stop Instance {context.name}\\{obj}?";
                    m.Action = "stop-instance";
                    m.Params.Add($"{context.name}\\{obj}");
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.SQLMigrate:
                    Migrate(obj, context, DxType.vInstances);
                    break;
                case ActionType.SQLDepends:
                    App.AddComponent(typeof(DlgDependancies), "EntityName", $"sql:{context.name}\\{obj}");
                    break;
                case ActionType.SQLDetails:
                    title = obj + " Details";
                    // GetSQLDetails receives the instance name and the vhost name as separate
                    // arguments.
                    MarkupString markup = await App.Serv.GetSQLDetails(obj, context.name);
                    App.AddComponent(
                        typeof(DxWebAdmin.Shared.MessageBox),
                        "Title", title,
                        "MessageMarkup", markup,
                        "DlgSize", "lg"
                        );
                    break;
                case ActionType.SQLRelocate:
                    // The relocation dialog receives the joined vhost\instance name, like the
                    // instance commands.
                    App.AddComponent(typeof(DlgRelocateDB),"Instance", context.name + "\\" + obj);
                    break;
                case ActionType.DockerDescription:
                case ActionType.ServiceDescripttion:
                case ActionType.SQLDescription:
                case ActionType.AGSUpdateDescription:
                    // Maps the action to the type prefix SetDescription places before the item
                    // name; AGSUpdateDescription, the only other value reaching this case, maps to
                    // AGS. Example: DockerDescription for web in vh1 sends set-description with
                    // vh1, DCK:web and the entered text.
                    string apptype = c == ActionType.DockerDescription ? "DCK" : c == ActionType.ServiceDescripttion ? "SVC" : c == ActionType.SQLDescription ? "SQL" : "AGS";
                    // The dialog calls OnResult with the entered text; the lambda captures
                    // context, apptype and obj, so the command is built only after the user
                    // submits.
                    App.AddComponent(typeof(DlgTextString), "dlgTitle", $"Set {obj} Description", "OnResult", new Func<string, Task>(text => SetDescription(context.name, text, apptype, obj)));
                    break;
                case ActionType.SQLRemove:
                    title = "Instance Maintenance";
                    message = $"Remove Instance {context.name}\\{obj}?";
                    m.Action = "remove-instance";
                    m.Params.Add($"{context.name}\\{obj}");
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.TunnelEnable:
                    title = "Tunnel Maintenance";
                    message = $"Enable Tunnel {obj}?";
                    // Enable and disable share the update-tunnel command; the second parameter
                    // carries the new state as the text true or false.
                    m.Action = "update-tunnel";
                    m.Params.Add(obj);
                    m.Params.Add("true");
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.TunnelDisable:
                    title = "Tunnel Maintenance";
                    message = $"Disable Tunnel {obj}?";
                    m.Action = "update-tunnel";
                    m.Params.Add(obj);
                    m.Params.Add("false");
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.TunnelRemove:
                    title = "Tunnel Maintenance";
                    message = $"Remove Tunnel {obj} from {App.verbCluster}?";
                    m.Action = "remove-tunnel";
                    m.Params.Add(obj);
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.CredentialsRemove:
                    title = "Credential Maintenance";
                    message = $"Remove Credential {obj} from {App.verbCluster}?";
                    m.Action = "remove-cred";
                    m.Params.Add(obj);
                    SimpYesNo(message, title, m);
                    break;
                case ActionType.FilterRemove:
                    title = "Source Filter";
                    message = $"Remove Source Filter {obj} from {App.verbCluster}?";
                    // Filter removal is sent as an update-addressfilter command whose single
                    // parameter is XML: an addressfilters element holding one filter element whose
                    // name attribute is the item name.
                    StringBuilder sb;
                    using (StringWriter sw = new StringWriter())
                    {
                        // The XmlWriter is disposed, and so flushed, before the StringBuilder is
                        // read; reading it inside the inner block could return incomplete XML.
                        using (XmlWriter w = XmlWriter.Create(sw))
                        {
                            w.WriteStartElement("addressfilters");
                            w.WriteStartElement("filter");
                            w.WriteAttributeString("name", obj);
                            w.WriteEndElement();
                            w.WriteEndElement();
                        }
                        sb = sw.GetStringBuilder();
                    }
                    m.Action = "update-addressfilter";
                    m.Params.Add(sb.ToString());
                    SimpYesNo(message, title, m);
                    break;
            }
            // Finishing step for the selection dialog built by VhostStart: the case's message and
            // title are copied in, Cancel is always added, and OK is added first only when the
            // vhost has no members to choose.
            if (dl != null)
            {
                dl.Message = message;
                dl.Title = title;
                dl.iconsrc = "";

                //if there are no selections, bump it down one
                if (dl.Selection.Count < 1)
                    dl.btns.Add("OK");

                dl.btns.Add("Cancel");
                dl.isCentered = false;
                dl.maxHeight = 200;
                // On a choice, the dialog runs the completion set in the VhostStart case with the
                // chosen member.
                App.ShowModal(dl);
            }
        }

        /// <summary>
        /// Restarts by sending vhost-stop-node and then vhost-start-node for the same vhost and
        /// member through one reused message. Each result becomes a notification, Success for
        /// Status 0 and Warning otherwise, and the start is sent whether or not the stop succeeded.
        /// </summary>
        private async Task RestartVhostAsync(string vhname, string node)
        {
            DxComMessage msg = new DxComMessage();
            msg.Action = "vhost-stop-node";
            msg.Params.Add(vhname);
            msg.Params.Add(node); // the member it runs on, as VhostStop and dxcli's "vhost stop" send it

            if (( await App.Serv.ExecuteCommandAsync(msg)).Status == 0)
            {
                App.AddNotification(msg.Action + " Successful", App.verbVHost + " Maintenance", NotificationList.Severity.Success);
            }
            else
            {
                App.AddNotification(msg.Action + " Failed", App.verbVHost + " Maintenance", NotificationList.Severity.Warning);
            }
            // Params is cleared before reuse so the start command carries exactly the vhost and
            // the node instead of four values.
            msg.Params.Clear();
            msg.Action = "vhost-start-node";
            msg.Params.Add(vhname);
            msg.Params.Add(node);

            if ((await App.Serv.ExecuteCommandAsync(msg)).Status == 0)
            {
                App.AddNotification(msg.Action + " Successful", App.verbVHost + " Maintenance", NotificationList.Severity.Success);
            }
            else
            {
                App.AddNotification(msg.Action + " Failed", App.verbVHost + " Maintenance", NotificationList.Severity.Warning);
            }
        }

        /// <summary>
        /// Like the other small add helpers below, opens a dialog with the vhost name as its
        /// VhostName parameter.
        /// </summary>
        internal static void addSQL(string vhname)
        {
            App.AddComponent(typeof(DlgAddSQL), "VhostName", vhname);
        }
        private static void addDiskgroup(string vhost)
        {
            App.AddComponent(typeof(DlgAddDiskgroup), "VhostName", vhost);
        }
        private static void addDocker(string vhost)
        {
            App.AddComponent(typeof(DlgAddDocker), "VhostName", vhost);
        }
        /// <summary>
        /// Sends remove-ags with the vhost first and the AGS name second, after the prompt, passing
        /// refresh as false.
        /// </summary>
        private static void RemoveAGS(string agsName, string vhost)
        {
            DxComMessage msg = new DxComMessage();
            msg.Action = "remove-ags";
            msg.Params.Add(vhost);
            msg.Params.Add(agsName);
            App.SimpYesNo(
                "Remove AGS " + agsName + "?",
                "AGS Maintenance",
                msg,
                false);
        }
        /// <summary>
        /// Detach sends the same two parameters as removal plus disabled as a third.
        /// </summary>
        private static void DetachAGS(string agsName, string vhost)
        {
            DxComMessage msg = new DxComMessage();
            msg.Action = "detach-ags";
            msg.Params.Add(vhost);
            msg.Params.Add(agsName);
            msg.Params.Add("disabled");

            App.SimpYesNo(
                "You are about to detach this AGS instance " + agsName + ".\r\nDo you want to continue?",
                "AGS Maintenance",
                msg,
                false);
        }
        /// <summary>
        /// The database dialog receives both the AGS name and its vhost.
        /// </summary>
        private static void ManageAGS(string agsName, string vhost)
        {
            App.AddComponent(typeof(DlgAGSManageDB), "AGSName", agsName, "VhostName", vhost);
        }
        private static void importAGS(string vhost)
        {
            App.AddComponent(typeof(DlgImportAGS), "VhostName", vhost);
        }
        /// <summary>
        /// The active member recorded when the menu was built is passed as ActiveNode; it is empty
        /// when no member had Active status.
        /// </summary>
        private static void addNewAGS(string vhost, string activenode)
        {
            App.AddComponent(
                typeof(DlgAddAGS),
                "VhostName", 
                vhost, 
                "ActiveNode", 
                activenode);
        }
        /// <summary>
        /// The AGS name here comes from the first entry of the vhost's AGS dictionary, read when
        /// the menu entry is clicked.
        /// </summary>
        private static void addAGSMember(string vhost, string ags)
        {
            App.AddComponent(typeof(DlgAGSAddMember), "VhostName", vhost, "AGSName", ags);
        }
        private static void addFileshare(string vhost)
        {
            App.AddComponent(typeof(DlgAddFileshare), "VhostName", vhost);
        }
        /// <summary>
        /// Sends remove-share with the vhost first and the share name second after the prompt,
        /// passing refresh as false.
        /// </summary>
        internal void RemoveFileshare(string fileShareName, string vhost)
        {
            DxComMessage msg = new DxComMessage();
            msg.Action = "remove-share";
            msg.Params.Add(vhost);
            msg.Params.Add(fileShareName);
            App.SimpYesNo(
                "Are you sure you want to remove the file share " + fileShareName + "?",
                "File Share Maintenance",
                msg,
                false);

        }
        /// <summary>
        /// Offers only tunnels whose GroupName is empty. Example: t1 with no group and t2 in a
        /// group yield a choice of t1 alone; with none available an alert is shown instead of the
        /// dialog.
        /// </summary>
        private static void addTunnel(string vhost)
        {
            var info = new App.dlgInfo();
            var l = new List<string>();
            foreach (DxTun t in App.Serv.cTunnels.Values)
                if (string.IsNullOrEmpty(t.GroupName))
                    l.Add(t.Name);

            if (l.Count > 0)
            {
                info.Header = "select Tunnel to add";
                info.isCentered = true;
                info.showIcon = false;
                info.Selection = l;
                info.btns.Add("Cancel");
                // The tunnel list can change while the dialog is open, so the choice is checked
                // against cTunnels again before UpdateTunnelLink links it with true.
                info.completion = (string s) =>
                {
                    if (App.Serv.cTunnels.ContainsKey(s))
                        App.Serv.UpdateTunnelLink(vhost, s, true);
                };
                App.ShowModal(info);
            }
            else
                App.ShowAlert("no available tunnels to select");
        }
        /// <summary>
        /// Sends the same remove-tunnel command as the TunnelRemove case of ActionCall, with
        /// refresh passed as false.
        /// </summary>
        private static void DeleteTunnel(string tunnelName)
        {
            DxComMessage msg = new DxComMessage();
            msg.Action = "remove-tunnel";
            msg.Params.Add(tunnelName);
            App.SimpYesNo(
                "Remove tunnel " + tunnelName + " from " + App.verbCluster + "?",
                "Tunnel Maintenance",
                msg,
                false);
        }
        /// <summary>
        /// Unlinks the tunnel from the vhost by calling UpdateTunnelLink with false, the reverse of
        /// addTunnel's completion.
        /// </summary>
        private static void RemoveTunnel(string tunnelName, string vhost)
        {
            App.Serv.UpdateTunnelLink(vhost, tunnelName, false);
        }
        private static void addNewTunnel(string vhost)
        {
            App.AddComponent(typeof(DlgAddTunnels), "VhostName", vhost);
        }

        /// <summary>
        /// Passes refresh as true unless the caller says otherwise, and null as the last
        /// App.SimpYesNo argument.
        /// </summary>
        public void SimpYesNo(string msg, string title, DxComMessage cmd, bool refresh = true)
        {
            App.SimpYesNo(msg, title, cmd, refresh, null);
        }

        /// <summary>
        /// Asks to start vhost on node and sends vhost-start-node with the vhost and the node. For
        /// a vhost with AGS, each AgsParams string is split on '|'; an entry with more than five
        /// fields whose first field equals the node, ignoring case, is judged by its sixth field:
        /// CONFIGURATION_ONLY refuses the start with a message, and ASYNCHRONOUS_COMMIT swaps in a
        /// data-loss warning and appends true as a third parameter.
        /// </summary>
        internal void StartNode(string node, string vhost)
        {
            var info = new App.dlgInfo();
            string title = "";
            string message = "";
            title = App.verbVHost + " Maintenance";
            message = $"You are about to start {App.verbVHost} {vhost} on {node}.\nDo you want to continue?";
            DxComMessage msg = new DxComMessage();
            msg.Action = "vhost-start-node";
            msg.Params.Add(vhost);
            msg.Params.Add(node);
            // The indexer throws if the vhost is gone; the VhostStart completion checks
            // TryGetValue before calling here.
            if (App.Serv.vHosts[vhost].AGS.Any())
            {
                foreach (DxAG ag in App.Serv.vHosts[vhost].AGS.Values)
                {
                    foreach (string v in ag.AgsParams)
                    {
                        string[] replicas = v.Split('|');
                        // Example: NODE2|a|b|c|d|ASYNCHRONOUS_COMMIT has six fields and matches
                        // node node2, so the force-failover prompt is used and the message gains
                        // the true parameter; an entry with five or fewer fields is skipped
                        // without error.
                        if (replicas.Length > 5 && node.Equals(replicas[0], StringComparison.OrdinalIgnoreCase))
                        {
                            if (replicas[5].Equals("CONFIGURATION_ONLY", StringComparison.OrdinalIgnoreCase))
                            {
                                App.SimpMsg($"Cannot start {vhost} on replica that is Configuration only", App.verbVHost + " Maintenance", "sm");
                                return;
                            }
                            if (replicas[5].Equals("ASYNCHRONOUS_COMMIT", StringComparison.OrdinalIgnoreCase))
                            {
                                message = $"Hosting on an asynchronous_commit node is not recommended. Data loss may occur. Do you want to force failover with data loss?";
                                msg.Params.Add("true");
                            }
                        }
                    }
                }
            }
            App.SimpYesNo(message, title, msg, false);
        }

        /// <summary>
        /// Opens the service dialog with the vhost name as VhostName, like the static add helpers.
        /// </summary>
        private void addService(string vhost)
        {
            App.AddComponent(typeof(DlgAddService), "VhostName", vhost);
        }

        /// <summary>
        /// Looks up the snapshot's active member in App.Serv.cNodes to learn its OS, which
        /// DlgMigrate needs together with the item name, source vhost and type. When the lookup
        /// fails, as with CanaryVhost or a vhost that had no Active member, only an error message
        /// is shown.
        /// </summary>
        private void Migrate(string obj, VHInfo context, DxType AppType)
        {
            DxEntity e;
            if (App.Serv.cNodes.TryGetValue(context.activenode, out e))
            {
                App.AddComponent(typeof(DlgMigrate), "ServiceName", obj, "SourceVhost", context.name, "SourceType", AppType, "SourceOS", e.OS);
            }
            else
            {
                App.SimpMsg("No active member, cannot determine OS", "Migrate " + App.verbVHost + " Error", "sm");
            }
        }

        /// <summary>
        /// Sends set-script with entity name, script key and file name and returns the server's
        /// reply. The type is appended as a fourth parameter for every type except instance;
        /// example: type service gives four parameters, instance gives three.
        /// </summary>
        public async Task<DxComMessage> SetScriptFile(string EntityName, string ScriptKey, string EntityType, string Filename)
        {
            DxComMessage message = new DxComMessage();
            message.Action = "set-script";
            message.Params.Add(EntityName);
            message.Params.Add(ScriptKey);
            message.Params.Add(Filename);
            if (EntityType != "instance")
            {
                message.Params.Add(EntityType);
            }
            return await App.Serv.ExecuteCommandAsync(message);
        }

        /// <summary>
        /// Sends set-description with the vhost, TYPE:name and the text, then writes the first
        /// reply parameter to the console in both outcomes. An empty appname sends an empty second
        /// parameter instead of a prefixed name.
        /// </summary>
        private async Task SetDescription(string vhost, string description, string apptype, string appname)
        {
            DxComMessage msg = new DxComMessage();
            msg.Action = "set-description";
            msg.Params.Add(vhost);
            msg.Params.Add(string.IsNullOrEmpty(appname) ? "" : string.Format("{0}:{1}", apptype, appname));
            msg.Params.Add(description);

            DxComMessage response = await App.Serv.ExecuteCommandAsync(msg);
            if (response.Status == 0)
            {
                Console.WriteLine(response.Params[0]);

            }
            else
            {
                Console.WriteLine(response.Params[0]);
            }
        }
    }
}
