/*
 * Tracks which cluster nodes belong to each service group and keeps queued relay commands
 * consistent when that membership changes. A membership announcement is parsed into a pending
 * member set for the group. A later commit with the same sync ID runs UpdateRelayQueue to rewrite
 * relay commands in commandLog against the new set, then PromotePendingMembership makes it
 * current. Peer sync requests are gathered per service in syncSessions; TryCommitSync tallies them
 * as votes per sync ID and picks a winner, and FinalizeSyncEntries pushes the chosen configuration
 * onto processed peers. ResetClusterState and SetClusterMembers rebuild the cluster setup under
 * stateLock and configLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Cluster {
	public partial class ClusterCoordinator : IDisposable {
		/// <summary>
		/// Moves a command whose origin was the coordinator onto a new source. It first fails the
		/// command's current request with ReassignedCode, then looks for a replacement. The
		/// replacement is either an awaiter already held in pending for this command ID, which is
		/// removed so it is used once, or, when the new source is this node, a new request built
		/// from a cloned message and submitted on the service channel. If neither yields a request,
		/// nothing else on the command changes.
		/// </summary>
		void RerouteCommand(ClusterJoinParams command, string source, Channel serviceChannel, Dictionary<Guid, RequestAwaiter> pending) {
			string current = command.Source;

			// An unchanged, non-empty source means the command already comes from the right place,
			// so it is neither failed nor resubmitted.
			if (!string.IsNullOrEmpty(current) && current == source) {
				Log("Not rerouting command {0}, already routed to correct source", command.Id);
				return;
			}

			FailCommand(command, ReassignedCode, "Service coordinator reassigned");

			RequestAwaiter request = null;

			if (pending != null && pending.TryGetValue(command.Id, out request)) {
				Log("Rerouting coordinator command {0} to come from peer {1}", command.Id, source);
				pending.Remove(command.Id);
			}
			else if (source == localName && serviceChannel != null) {
				Log("Rerouting coordinator command {0} to come from local origin", command.Id);

				DxComMessage message = command.Message.Clone();
				request = new RequestAwaiter(message);

				try {
					serviceChannel.SubmitCommand(request);
				}
				catch (SocketException) {
					// A socket failure while submitting leaves request null, so the command is not
					// bound to a request that never went out.
					request = null;
				}
			}

			if (request != null) {
				command.Request = request;

				//Update origin of command:
				command.Source = source;
				// Clearing IsSent marks the command as not yet sent from its new source.
				command.IsSent = false;

				bool isLocal = (source != null && source == localName);
				// Origin flags change only when locality flips. For example, a remote command
				// rerouted to localName becomes local with Source set to localName, while a local
				// command moved to a peer loses its Callback.
				if (command.IsLocal != isLocal) {
					Log("Updating origin of command {0}: {1}", command.Id, isLocal ? "local" : "remote");
					command.IsLocal = isLocal;

					if (isLocal)
						command.Source = localName;
					else {
						command.Callback = null;

						if (source == null)
							command.Source = null;
					}
				}

				// Targets are updated only after Source and IsLocal are settled, so UpdateTarget
				// sees the final origin.
				foreach (ClusterHooks target in command.Targets())
					UpdateTarget(command, target);
			}
		}

		/// <summary>
		/// Adjusts a command addressed to the coordinator after membership changed. On the
		/// coordinator node, every target other than the named coordinator is blocked; if any was
		/// blocked, the command is marked changed and unsent and then refreshed. On other nodes the
		/// command is retargeted at the new coordinator and dispatched to it.
		/// </summary>
		void ApplyCommandChange(ClusterJoinParams command, string coordinator)
		{
			if (isCoordinator) {
				bool removed = false;

				foreach (ClusterHooks target in command.Targets()) {
					if (target.Target != coordinator) {
						Log("Removing coordinator command {0} target {1}", command.Id, target.Target);
						target.IsBlocked = true;
						removed = true;
					}
				}

				if (removed) {
					command.TargetsChanged = true;
					command.IsSent = false;
					RefreshCommand(command);
				}
			}
			else {
				RetargetCommand(command, coordinator);
				DispatchCommand(command, coordinator);
			}
		}

		/// <summary>
		/// Compares Members (current) with PendingMembers (new) and returns true when a member was
		/// added or removed. retained gets old members still present with relays allowed, and
		/// members gets every new member whatever its relay flag. sameCoordinator is set when a
		/// retained node is coordinator in both sets. A relay-blocked newcomer does not count as
		/// added. Example: old {A/0,B/0} and new {A/0,B/0,C/1} returns false, with retained {A,B}
		/// and members {A,B,C}.
		/// </summary>
		static bool ComputeMembershipDelta(ServiceRecord record, out HashSet<string> retained, out HashSet<string> members, out bool sameCoordinator)
		{
			Dictionary<string, Member> pendingMembers = record.PendingMembers;

			retained = new HashSet<string>();
			members = new HashSet<string>();
			sameCoordinator = false;

			bool removed = false;
			bool added = false;

			// With no previous Members, removed stays false and every new member with relays
			// allowed counts as added.
			if (record.Members != null) {
				// Index all the nodes that are currently members in the old group:
				foreach (Member oldMember in record.Members.Values) {
					if (!oldMember.IsMember)
						continue;
					// Read corresponding config from the new group:
					Member newMember;
					if (pendingMembers.TryGetValue(oldMember.Name, out newMember) && newMember.IsMember) {
						// An old member that stays but becomes relay-blocked is neither retained
						// nor counted as removed.
						if (!newMember.RelayBlocked) {
							retained.Add(oldMember.Name);
							if (newMember.IsCoordinator && oldMember.IsCoordinator)
								sameCoordinator = true;
						}
					}
					else removed = true;
				}
			}

			// Index all the nodes that should be in the new group:
			foreach (Member member in pendingMembers.Values) {
				if (!member.IsMember)
					continue;

				members.Add(member.Name);

				if (!member.RelayBlocked) {
					Member previous;
					if (record.Members == null || !record.Members.TryGetValue(member.Name, out previous) || !previous.IsMember)
						added = true;
				}
			}

			return added || removed;
		}

		/// <summary>
		/// Rewrites each queued relay command of this service from the old sync ID to
		/// PendingSyncId. The source and destinations are checked against the membership the
		/// command uses, and ends that can no longer be reached become ".LOST". Hooks to departed
		/// nodes are blocked, and commands this node can no longer oversee are released, failed or
		/// completed. PendingSyncId and PendingMembers must be set. The method returns early when
		/// there is no previous SyncId, or when membership and sync ID are both unchanged.
		/// </summary>
		void UpdateRelayQueue(ServiceRecord record, Dictionary<Guid, RequestAwaiter> pending = null) {
			string newSyncId = record.PendingSyncId;
			Trace.Assert(!string.IsNullOrEmpty(newSyncId));

			string oldSyncId = record.SyncId;

			// With no previous sync ID there is no old configuration to convert relays from.
			if (string.IsNullOrEmpty(oldSyncId))
				return;

			Channel serviceChannel = null;

			// Only a RouteTable with a Service carries a channel. Other records, such as per-peer
			// states from FinalizeSyncEntries, leave serviceChannel null, so RerouteCommand cannot
			// resubmit locally for them.
			if (record != null && record is RouteTable && ((RouteTable)record).Service != null)
				serviceChannel = ((RouteTable)record).Service.Channel;

			Log("Updating relay queue for service {0} from sync_id \"{1}\" to \"{2}\"", record.Name, record.SyncId, record.PendingSyncId);

			HashSet<string> oldRelays = new HashSet<string>();
			HashSet<string> newMembers = new HashSet<string>();
			bool sameCoordinator = false;

			bool changed = ComputeMembershipDelta(record, out oldRelays, out newMembers, out sameCoordinator);

			// Determine the coordinator of the new group configuration:
			string coordinator = null;
			bool isLocalCoordinator = false;

			// The coordinator is taken from the pending set, because relays are being moved onto
			// that configuration.
			Member coordinatorMember = FindCoordinator(record.PendingMembers.Values);
			if (coordinatorMember != null) {
				coordinator = coordinatorMember.Name;
				isLocalCoordinator = (coordinatorMember.Name == localName);
			}

			// An unchanged membership under a new sync ID still goes through the loop, so relay
			// commands get the new ID stamped.
			if (!changed && oldSyncId == newSyncId) {
				// No nodes added or removed; no need to update any relay queue.
				Trace.Assert(sameCoordinator);
				return;
			}

			// These joined lists replace "*" destinations below; HashSet order means the names
			// come out in no fixed order.
			string newList = string.Join(",", newMembers);
			string oldList = string.Join(",", oldRelays);

			// Determine whether the local node stays in the group:
			bool localInNew = newMembers.Contains(localName);
			bool localInOld = oldRelays.Contains(localName);

			// Detect whether all currently known nodes are in the group:
			bool allKnown = newMembers.SetEquals(record.Members.Keys);

			// Get the group object:
			RouteTable group = null;
			// group stays null for records that are not registered service groups, and then no
			// tracking slot is freed when a command is abandoned.
			serviceGroups.TryGetValue(record.Name, out group);

			// next is captured before the body runs, so the walk can continue after calls in the
			// body such as CompleteCommand act on the current command.
			for (ClusterJoinParams command = commandLog.First, next = command == null ? null : command.Next;
				command != null;
				command = next, next = command == null ? null : command.Next)
			{
				DxComMessage message = command.Message;

				// Only relay commands for this service with at least seven parameters are
				// converted. Parameters 1, 2 and 5 hold the source, destination and sync ID.
				if (message.Action != "relay" || message.Params.Count < 7 || message.Params[0] != record.Name)
					continue;

				string from = message.Params[1];
				string to = message.Params[2];
				string relaySyncId = message.Params[5];

				// Already converted to new group configuration or otherwise not in an expected state for conversion.
				if (relaySyncId != oldSyncId || (from.StartsWith(".PEER") && to == ".COORD"))
					continue;

				// Names beginning with "." are markers rather than node names; ".COORD", ".LOST"
				// and the ".PEER" prefix are the ones tested here.
				bool fromSpecial = from.StartsWith(".");
				bool fromCoordinator = from == ".COORD";
				bool fromLost = from == ".LOST";
				// A multicast command never counts as addressed to the coordinator, even if its
				// destination reads ".COORD".
				bool toCoordinator = (!command.IsMulticast && to == ".COORD");
				bool invalidate = false;
				bool abandon = false;

				// Get the membership from the right configuration:
				HashSet<string> membership = (command.UsesOldGroup) ? oldRelays : newMembers;

				// A real source name is checked against the chosen membership. For example, source
				// "B" after B left the group sets fromLost and rewrites parameter 1 to ".LOST".
				// Marker sources other than ".LOST" are kept.
				if (!fromSpecial)
					fromLost = !membership.Contains(from);

				if (fromLost) {
					from = ".LOST";
					message.Params[1] = from;
				}

				// A "*" multicast is pinned to an explicit list. Old-group commands get the
				// retained old relays when membership changed. New-group commands get the new
				// members only when that set equals every known node; otherwise "*" stays.
				if (command.IsMulticast && to == "*") {
					if (command.UsesOldGroup && changed)
						message.Params[2] = oldList;
					else if (!command.UsesOldGroup && allKnown)
						message.Params[2] = newList;
				}
				else if (!toCoordinator && to != ".LOST") {
					// Destinations are filtered to nodes still in the membership. For example, a
					// multicast to "A,B" with membership {A} becomes "A", and if nothing remains
					// the destination becomes ".LOST".
					List<string> retainedTargets = new List<string>();

					// Only destinations that would also be staying in the service group configuration can be retained:
					string[] targets = (command.IsMulticast) ? to.Split(',') : new string[1] { to };

					foreach (string target in targets)
						if (!target.StartsWith(".") && membership.Contains(target))
							retainedTargets.Add(target);

					to = (retainedTargets.Any()) ? string.Join(",", retainedTargets) : ".LOST";
					message.Params[2] = to;
				}

				// Because the new sync ID is stamped here, a later pass skips this command at the
				// sync ID check above.
				message.Params[5] = newSyncId;

				if (isTracing && (command.Source != null || from != ".LOST"))
					Log("Updated relay command {0} from {1}: {2}", command.Id,
											!string.IsNullOrEmpty(command.Source) ? command.Source : from, message);

				// When the local node leaves the old relays, the source is lost, or the coordinator changed,
				// the command can no longer be overseen here:
				if (!localInOld || fromLost || (toCoordinator && !(sameCoordinator && isLocalCoordinator)))
					abandon = true;

				// Block individual relays to destinations that are no longer participating in the service:
				foreach (ClusterHooks hook in command.Targets()) {
					// Blocking a hook to a departed node also marks the command for refresh and
					// resend below.
					if (!membership.Contains(hook.Target)) {
						hook.IsBlocked = true;
						invalidate = true;
					}
				}

				// A command sourced from the coordinator is moved to the new coordinator, using
				// awaiters from pending when the caller prepared them.
				if (fromCoordinator)
					RerouteCommand(command, coordinator, serviceChannel, pending);

				if (toCoordinator)
					ApplyCommandChange(command, coordinator);

				// If we now aren't able to oversee the command, abort it:
				if (command.LocalTarget != null && abandon) {
					// Abandoning removes the local target's tracking key from the service so the
					// slot can be reused, then releases the command and blocks its local target.
					ClusterHooks localTarget = command.LocalTarget;

					Log("Abandoning local service command for {0}", command.Id);

					// Free the tracking slot so that it can be re-used, and release the command:
					if (localTarget.TrackingKey != null && group != null && group.Service != null && group.Service.TrackedRequests.Contains(localTarget.TrackingKey))
						group.Service.TrackedRequests.Remove(localTarget.TrackingKey);

					ReleaseCommand(command);

					if (command.LocalTarget != null)
						command.LocalTarget.IsBlocked = true;

					invalidate = true;
				}

				// When this node is not in the new membership, its own commands fail with
				// RemovedCode. Unless it is the coordinator, every hook of every matching relay is
				// also blocked.
				if (!localInNew) {
					// When self being removed from the service group, all locally originating commands must abort:
					if (command.IsLocal) {
						Log("Aborting locally originating command {0} due to self being removed from group", command.Id);
						FailCommand(command, RemovedCode, "Service has been removed from group");
					}

					if (!isCoordinator) {
						// If this node is being removed from the group, all relayed commands must abort:
						Log("Invalidating command {0} due to self being removed from group", command.Id);

						foreach (ClusterHooks hook in command.Targets())
							hook.IsBlocked = true;

						invalidate = true;
					}
				}

				if (invalidate) {
					RefreshCommand(command);
					command.IsSent = false;
				}

				// After blocking and rerouting, a command whose IsDone reports true is completed
				// in the same pass.
				if (command.IsDone())
					CompleteCommand(command);
			}
		}

		/// <summary>
		/// Walks the targets of one command, counting those that timed out and those that were
		/// redirected; "set-tunnel" commands are skipped.
		/// </summary>
		void ProcessCommand(ClusterJoinParams command) {
			int redirected = 0;
			int timedOut = 0;

			if (command.Message.Action == "set-tunnel")
				return;

			foreach (ClusterHooks target in command.Targets()) {
				if (target.IsTimedOut()) //Has the command, whether directly or indirectly, timed out?
					timedOut++;

				if (target.IsRedirected()) //Has the command, whether directly or indirectly been redirected?
					redirected++;
			}
		}

		/// <summary>
		/// Applies ProcessCommand to each command in commandLog, in queue order.
		/// </summary>
		void ProcessAllCommands() {
			// Sweep the command queue:
			for (ClusterJoinParams command = commandLog.First; command != null; command = command.Next) {
				ProcessCommand(command);
			}
		}

		/// <summary>
		/// Parses a comma list of "name/flag" entries into members keyed by name. Flag 0 is a
		/// member with relays allowed, 1 a member with relays blocked, and anything else a
		/// non-member. An entry without a flag throws unless lenient is set, in which case it
		/// counts as flag 1; for example, "A/0,B" in lenient mode gives A allowed and B blocked. A
		/// duplicate name throws, and so does a named coordinator that is absent or not a member.
		/// The coordinator is matched case-insensitively, while duplicate checks use the
		/// dictionary's default case-sensitive comparison.
		/// </summary>
		Dictionary<string, Member> ParseMembers(string service, string list, string coordinator, bool lenient)
		{
			bool coordinatorFound = false;
			Dictionary<string, Member> members = new Dictionary<string, Member>();

			// An empty or null list yields an empty dictionary, which is accepted only when no
			// coordinator is named.
			if (!string.IsNullOrEmpty(list))
			{
				foreach (string item in list.Split(','))
				{
					string[] parts = item.Split('/');
					string flag;

					if (parts.Length < 2)
					{
						if (!lenient)
							throw new Exception(string.Format("Received {0} service membership with malformed member {1}", service, item));

						flag = "1";
					}
					else flag = parts[1];

					string name = parts[0];

					Member member = new Member();
					member.Name = name;

					switch (flag)
					{
						case "0": // Group member, relays allowed:
							member.IsMember = true;
							member.RelayBlocked = false;
							break;
						case "1": // Group member, relays blocked:
							member.IsMember = true;
							member.RelayBlocked = true;
							break;
						default:
							member.IsMember = false;
							break;
					}

					if (members.ContainsKey(member.Name))
						throw new Exception(string.Format("Received {0} service membership with duplicated member {1}", service, name));

					if (!string.IsNullOrEmpty(coordinator) && member.Name.Equals(coordinator, StringComparison.OrdinalIgnoreCase)) {
						if (!member.IsMember) throw new Exception(string.Format("Received {0} service membership with coordinator {1} not a group member", service, name));

						member.IsCoordinator = true;
						coordinatorFound = true;
					}

					members.Add(member.Name, member);
				}
			}

			if (!string.IsNullOrEmpty(coordinator) && !coordinatorFound)
				throw new Exception(string.Format("Received {0} service membership with missing coordinator {1}", service, coordinator));

			return members;
		}

		/// <summary>
		/// Reads an announcement laid out as service, sync ID, flagged member list, coordinator and
		/// a comma list of non-members. An empty member list skips ParseMembers, so the coordinator
		/// is not checked then. The result is stored as the group's pending set, the group is
		/// marked unsynced, and ProcessGroup runs. The pending set becomes current only in
		/// ApplyMembershipCommit.
		/// </summary>
		void ApplyMembershipMessage(DxComMessage message) { // Processes a group membership announcement
			// Make sure it's a valid service membership message:
			if (message.Params.Count < 5)
				throw new Exception(string.Format("Received invalid service membership message: {0}", message.ToString()));

			string service = message.Params[0];
			string syncId = message.Params[1];
			string memberList = message.Params[2];
			string coordinator = message.Params[3];
			string others = message.Params[4];

			Dictionary<string, Member> members = new Dictionary<string, Member>();

			if (!string.IsNullOrEmpty(memberList))
				members = ParseMembers(service, memberList, coordinator, false);

			// Add non-member nodes:
			if (!string.IsNullOrEmpty(others))
			{
				foreach (string name in others.Split(','))
				{
					// Non-member names share the key space with members, so a name that appears in
					// both lists throws.
					if (members.ContainsKey(name))
						throw new Exception(string.Format("Received {0} service membership with duplicated member {1}", service, name));

					Member other = new Member();
					other.Name = name;
					other.IsMember = false;
					other.IsCoordinator = false;

					members.Add(other.Name, other);
				}
			}

			RouteTable group;
			serviceGroups.TryGetValue(service, out group);

			// An unknown service is tracked only when this node is a member of the announced set;
			// existing groups accept every announcement.
			if (group == null) {
				// Do we care about this service group?
				if (!members.TryGetValue(localName, out Member self) || !self.IsMember)
					return;

				group = new RouteTable(service);
				group.Members = new Dictionary<string, Member>();
				serviceGroups.Add(service, group);
			}

			group.PendingSyncId = syncId;
			group.PendingMembers = members;
			group.IsSynced = false;

			ProcessGroup(group);
		}

		/// <summary>
		/// Returns the first entry that is both a member and coordinator, or null; a coordinator
		/// flag on a non-member is ignored.
		/// </summary>
		Member FindCoordinator(IEnumerable<Member> members) {
			foreach (Member member in members) {
				if (member.IsMember && member.IsCoordinator)
					return member;
			}

			return null;
		}

		/// <summary>
		/// Commits the pending membership whose sync ID matches. A commit with no pending set or a
		/// different sync ID throws. Members that stay in the group keep any relay block they
		/// already had. ConfigChanged is raised when no node was coordinator in both sets. The
		/// pending set is then promoted, marked synced, broadcast and processed.
		/// </summary>
		void ApplyMembershipCommit(DxComMessage message) { // Processes coordinator-generated group settings
			// Is this service commit message well-formed?
			if (message.Params.Count < 2)
				throw new Exception(string.Format("Received invalid service membership commit message: {0}", message.ToString()));

			string service = message.Params[0];
			string syncId = message.Params[1];

			// If we don't know the service, never mind:
			if (!serviceGroups.TryGetValue(service, out RouteTable group)) {
				// For an unknown service, a status report goes out on channel when one exists, and
				// the commit is otherwise dropped.
				if (channel != null)
					SendServiceStatus(channel, null, service, false, false, false);
				return;
			}

			if (group.PendingMembers == null)
				throw new Exception(string.Format("Received {0} service membership commit with no prior membership", service));

			if (syncId != group.PendingSyncId)
				throw new Exception(string.Format("Received {0} service membership commit with unexpected sync ID {1}", service, syncId));

			Dictionary<string, Member> pendingMembers = group.PendingMembers;

			// UpdateRelayQueue must run before PromotePendingMembership, because it compares
			// Members with PendingMembers.
			UpdateRelayQueue(group);

			// Carry over relay states of members that stay in the group:
			bool sameCoordinator = false;
			if (group.Members != null) {
				foreach (Member member in pendingMembers.Values) {
					if (member.IsMember && group.Members.TryGetValue(member.Name, out Member previous) && previous.IsMember) {
						// The OR keeps an earlier block. For example, a member blocked in the old
						// set and announced as "/0" stays blocked.
						member.RelayBlocked |= previous.RelayBlocked;

						if (member.IsCoordinator && previous.IsCoordinator)
							sameCoordinator = true;
					}
				}
			}

			if (group.Service != null) {
				group.Service.IsSyncing = false;
				// The |= keeps a change flagged by an earlier step.
				group.Service.ConfigChanged |= !sameCoordinator;
			}

			PromotePendingMembership(group);
			group.IsSynced = true;    // We are now ready to answer sync queries

			BroadcastMembers(group, false);

			ProcessGroup(group);
		}

		/// <summary>
		/// Removes a peer's sync reply from every session and drops it from each session's groups,
		/// so it no longer counts in later tallies.
		/// </summary>
		void DropPeerFromSyncs(ClusterOptions peer) {
			foreach (ClusterTable session in syncSessions.Values) {
				if (session.Responses != null && session.Responses.ContainsKey(peer.Name))
					session.Responses.Remove(peer.Name);

				foreach (ClusterGroup group in session.Groups.Values)
					RemovePeer(group, peer.Name);
			}
		}

		/// <summary>
		/// Appends three parameters: the sync ID (empty if none), a comma list of names, and the
		/// coordinator name (empty if none). With flags, each name gets "/0", "/1" or "/2" for
		/// allowed, blocked or non-member, matching what ParseMembers reads. Without flags,
		/// non-members are listed too and cannot be told apart from members.
		/// </summary>
		void WriteMembers(DxComMessage message, string syncId, Dictionary<string, Member> members, bool withFlags) {
			List<string> entries = new List<string>();

			foreach (Member member in members.Values)
				if (withFlags) {
					string flag = (!member.IsMember) ? "/2" : (member.RelayBlocked) ? "/1" : "/0";
					entries.Add(member.Name + flag);
				}
				else entries.Add(member.Name);

			string id = (!string.IsNullOrEmpty(syncId)) ? syncId : "";
			string list = string.Join(",", entries);
			string coordinator = "";

			Member coordinatorMember = FindCoordinator(members.Values);
			if (coordinatorMember != null)
				coordinator = coordinatorMember.Name;

			message.Params.Add(id);
			message.Params.Add(list);
			message.Params.Add(coordinator);
		}

		/// <summary>
		/// Builds a "sync-svc" request containing the service name, instance ID and generation.
		/// These are followed by the pending triple when one exists, then the current triple.
		/// ApplySyncRequest reads positions 3 to 5 first, and when positions 6 to 8 carry a sync ID
		/// it swaps them. As a result, the sender's pending and current sets land in the receiver's
		/// PendingMembers and Members.
		/// </summary>
		DxComMessage BuildSyncMessage(RouteTable group, ClusterOptions peer = null) { // Builds synchronization requests
			bool withFlags = true;  // Older peers get member names without flags

			if (peer != null && !SupportsVersion(peer, new Version(14, 0, 440)))
				withFlags = false;

			Trace.Assert(group.Service != null);
			Trace.Assert(group.Service.IsClustered);
			DxComMessage message = new DxComMessage();
			message.Action = "sync-svc";
			message.Params.Add(group.Name);
			message.Params.Add(group.Service.InstanceId);
			message.Params.Add(group.Service.Generation.ToString());

			if (group.PendingMembers != null)
				WriteMembers(message, group.PendingSyncId, group.PendingMembers, withFlags);

			WriteMembers(message, group.SyncId, group.Members, withFlags);
			return message;
		}

		/// <summary>
		/// Records one peer's sync request as an unprocessed SyncEntry in the service's session,
		/// creating the session and its response table on first use. A repeat request from the same
		/// peer overwrites its entry. At least six parameters are required, and parameter 2 must
		/// parse as the generation. Member lists are parsed leniently, so unflagged names from
		/// older peers become relay-blocked members.
		/// </summary>
		void ApplySyncRequest(DxComMessage message, ClusterOptions peer) { // Processes incoming sync queries
			int generation;
			if (message.Params.Count < 6 || !int.TryParse(message.Params[2], out generation))
				throw new Exception("Invalid sync-svc request");

			string service = message.Params[0];

			ClusterTable session = null;
			if (!syncSessions.TryGetValue(service, out session))
			{
				session = new ClusterTable(service);
				syncSessions.Add(service, session);
			}

			// A null Responses table, as left by TryCommitSync or FinalizeSyncEntries, is
			// recreated and the session marked unsynced.
			if (session.Responses == null) {
				session.Responses = new Dictionary<string, SyncEntry>();
				session.IsSynced = false;
			}

			SyncEntry entry = null;

			if (!session.Responses.TryGetValue(peer.Name, out entry))
			{
				entry = new SyncEntry();
				session.Responses.Add(peer.Name, entry);
			}

			ServiceRecord state = new ServiceRecord(message.Params[0]);

			string syncId = message.Params[3];
			string members = message.Params[4];
			string coordinator = message.Params[5];

			// An empty sync ID leaves the state without members, so TryCommitSync casts no vote
			// for it.
			if (!string.IsNullOrEmpty(syncId)) {
				state.SyncId = syncId;
				state.Members = ParseMembers(state.Name, members, coordinator, true);
			}

			if (message.Params.Count >= 9) { //Does packet contain update fields?
				string newSyncId = message.Params[6];
				string newMembers = message.Params[7];
				string newCoordinator = message.Params[8];

				if (!string.IsNullOrEmpty(newSyncId)) {
					state.PendingSyncId = state.SyncId;
					state.PendingMembers = state.Members;

					state.SyncId = newSyncId;
					state.Members = ParseMembers(state.Name, newMembers, newCoordinator, true);
				}
			}

			// Token and Generation keep the sender's instance ID and generation. IsProcessed is
			// set false so that the next TryCommitSync tallies this entry.
			entry.State = state;
			entry.IsProcessed = false;
			entry.Token = message.Params[1];
			entry.Generation = generation;
			entry.Reply = null;
		}

		/// <summary>
		/// Adds voter to the row for syncId, creating the row on first use. Every listed name that
		/// has not voted is added to Ignored, and a later vote from an ignored name moves it to
		/// Members. Digest holds the coordinator named by the first voter who names one. A
		/// different coordinator from a later voter clears Digest and sets IsDirty, after which the
		/// row is never chosen; for example, A naming C and B naming D for one ID makes the row
		/// dirty.
		/// </summary>
		void RecordSyncVote(string service, Dictionary<string, SyncState> votes, string voter, string syncId, IEnumerable<Member> members) {
			SyncState vote;

			if (!votes.TryGetValue(syncId, out vote)) {
				vote = new SyncState();
				vote.Key = syncId;
				vote.Members = new HashSet<string>();
				vote.Ignored = new HashSet<string>();

				votes.Add(vote.Key, vote);
			}

			vote.Members.Add(voter);

			if (vote.Ignored.Contains(voter))
				vote.Ignored.Remove(voter);

			string coordinator = null;

			foreach (Member member in members) {
				if (!vote.Members.Contains(member.Name) && !vote.Ignored.Contains(member.Name))
					vote.Ignored.Add(member.Name);

				if (member.IsCoordinator)
					coordinator = member.Name;
			}

			// Potential coordinator disagreement:
			if (!vote.IsDirty && !string.IsNullOrEmpty(coordinator))
			{
				if (string.IsNullOrEmpty(vote.Digest))
					vote.Digest = coordinator;
				else if (vote.Digest != coordinator) { // Coordinator disagreement:
					LogEvent(6040, "Members of service {0} sync_id {1} disagree over coordinator", service, syncId);
					vote.Digest = null;
					vote.IsDirty = true;
				}
			}
		}

		/// <summary>
		/// Tallies unprocessed responses into one vote row per sync ID and picks a winner. The
		/// session's previous configuration seeds a row from members whose responses are processed
		/// or absent, and each response votes for its current and pending IDs. The winning row has
		/// an agreed coordinator and the most voters. Members outside it are demoted and
		/// relay-blocked, ApplySyncState applies the result, and every response is marked
		/// processed. committed lists the hosts whose pending ID equals the winner.
		/// </summary>
		bool TryCommitSync(ClusterTable session, out List<string> committed) { // Updates sync statuses and returns true when ready to update local service states
			committed = new List<string>();

			// An empty table is reset to null; FinalizeSyncEntries then has nothing to do, and
			// ApplySyncRequest recreates the table on the next request.
			if (session.Responses == null || !session.Responses.Any()) {
				session.Responses = null;
				return false;
			}

			bool hasNew = false;

			// Tallying runs only when at least one response is unprocessed, so a repeat call
			// returns false without touching the session.
			foreach (KeyValuePair<string, SyncEntry> response in session.Responses)
				if (!response.Value.IsProcessed) {
					hasNew = true;
					break;
				}

			if (!hasNew)
				return false; // All responses already processed

			// Now build dictionary of sync IDs and tabulate memberships:
			Dictionary<string, SyncState> votes = new Dictionary<string, SyncState>();

			// Previous configuration of the service, if any:
			if (!string.IsNullOrEmpty(session.SyncId)) {
				SyncState previous = new SyncState();
				previous.Key = session.SyncId;
				previous.Members = new HashSet<string>();
				previous.Ignored = new HashSet<string>();

				foreach (Member member in session.Members.Values) {
					if (session.Responses.TryGetValue(member.Name, out SyncEntry pendingEntry) && !pendingEntry.IsProcessed) {
						// Not synced: ignore:
					}
					else if (member.IsMember) {
						// If any members are known to be in the group, create the row:
						previous.Members.Add(member.Name);

						if (member.IsCoordinator)
							previous.Digest = member.Name;
					}
					else
						previous.Ignored.Add(member.Name);
				}

				// The previous configuration becomes a candidate only when at least one of its
				// members counts toward it.
				if (previous.Members.Any())
					votes.Add(previous.Key, previous);
			}

			foreach (KeyValuePair<string, SyncEntry> response in session.Responses) {
				// Check individual service states:
				string host = response.Key;
				SyncEntry entry = response.Value;
				ServiceRecord state = entry.State;

				if (entry.IsProcessed || state == null) {
					// Already updated or nothing received; ignore:
					continue;
				}

				// Each responding host is recorded as a session member, added if unknown, and
				// takes the generation from its request.
				if (!session.Members.TryGetValue(host, out Member hostMember)) {
					hostMember = new Member();
					hostMember.Name = host;
					hostMember.IsMember = true;
					session.Members.Add(hostMember.Name, hostMember);
				}
				else {
					hostMember.IsMember = true;
				}

				hostMember.Generation = entry.Generation;

				// Tabulate group members for this host:
				if (state.Members != null && !string.IsNullOrEmpty(state.SyncId))
					RecordSyncVote(session.Name, votes, hostMember.Name, state.SyncId, state.Members.Values);

				if (state.PendingMembers != null && !string.IsNullOrEmpty(state.PendingSyncId)) {
					RecordSyncVote(session.Name, votes, hostMember.Name, state.PendingSyncId, state.PendingMembers.Values);
				}
			}

			SyncState best = null;

			// Build candidate group:
			foreach (SyncState vote in votes.Values) {
				// Example: rows X with 3 voters and Y with 5, both with agreed coordinators, give
				// Y. If Y is dirty, X wins. With no eligible row, best stays null and every member
				// is demoted below. On equal counts the row met earlier in enumeration is kept.
				if (string.IsNullOrEmpty(vote.Digest) || vote.IsDirty)
					; // Not enough information for coordinator or there is a disagreement, so don't use this one.
				else if (best == null || best.Members.Count < vote.Members.Count)
					best = vote; // If first candidate or larger than current one
			}

			votes.Clear();

			if (best != null)
				session.SyncId = best.Key;

			// Names listed in the winning row without voting are added as session entries, so the
			// table covers every node that configuration names.
			if (best != null && best.Ignored.Any()) {
				foreach (string name in best.Ignored) {
					if (!session.Members.TryGetValue(name, out Member ignored)) {
						ignored = new Member();
						ignored.Name = name;
						session.Members.Add(ignored.Name, ignored);
					}
				}
			}

			// Non-winners lose coordinator status and are blocked from relaying. Winners have only
			// their coordinator flag recomputed from Digest and keep their relay flag.
			foreach (Member member in session.Members.Values) {
				if (best == null || !best.Members.Contains(member.Name)) {
					member.IsCoordinator = false;
					member.RelayBlocked = true; // Forbid non-members from relaying at this time
				}
				else
					member.IsCoordinator = (member.Name == best.Digest); // Update coordinator
			}

			ApplySyncState(session, best);

			committed = new List<string>();

			// Confirm which instances have been synced for commit:
			foreach (KeyValuePair<string, SyncEntry> response in session.Responses) {
				SyncEntry entry = response.Value;

				if (entry.IsProcessed)
					continue; // Already synced

				entry.IsProcessed = true;

				// Only hosts whose pending ID is the chosen one are committed; for example, a host
				// reporting pending "s2" is committed when s2 wins.
				if (entry.State != null && !string.IsNullOrEmpty(entry.State.PendingSyncId) && entry.State.PendingSyncId == session.SyncId)
					committed.Add(response.Key);
			}

			return true; // Update succeeded, notify all synced group members
		}

		/// <summary>
		/// Brings processed peers onto the session's pending configuration. Each processed response
		/// whose sync ID differs from PendingSyncId has its state rewritten through
		/// UpdateRelayQueue and then promoted. Unprocessed responses are kept in a new table for a
		/// later attempt, and Responses becomes null when none remain.
		/// </summary>
		void FinalizeSyncEntries(ClusterTable session) {
			// Report service status to group members, assuming this instance knows the service configuration.
			if (session.Responses == null || !session.Responses.Any())
				return; // No synchronizing instances

			Dictionary<string, SyncEntry> remaining = null;
			HashSet<string> reported = new HashSet<string>();
			// Seeding with the session's own pending ID, and adding each handled ID, limits the
			// rewrite to one response per distinct outdated sync ID.
			reported.Add(session.PendingSyncId);

			foreach (KeyValuePair<string, SyncEntry> response in session.Responses) {
				SyncEntry entry = response.Value;

				if (!entry.IsProcessed) {
					if (remaining == null)
						remaining = new Dictionary<string, SyncEntry>();

					remaining.Add(response.Key, entry);
					continue; // Nothing to send.
				}

				ServiceRecord state = entry.State;
				if (state == null || state.SyncId == session.PendingSyncId || reported.Contains(state.SyncId))
					continue; // No config received, or sync ID not changed, or already processed this configuration.

				reported.Add(state.SyncId);

				// Change queried membership status to current sync ID memberships:
				state.PendingSyncId = session.PendingSyncId;
				state.PendingMembers = session.PendingMembers;
				UpdateRelayQueue(state);

				PromotePendingMembership(state);
			}

			session.Responses.Clear();
			session.Responses = remaining; // Save remainder in case this is attempted again.
		}

		/// <summary>
		/// After the move, Members refers to the dictionary that was pending. The pending fields
		/// are nulled so the next announcement starts from an empty slot.
		/// </summary>
		void PromotePendingMembership(ServiceRecord record) {
			// Move new configuration to old location
			record.SyncId = record.PendingSyncId;
			record.Members = record.PendingMembers;

			// Clear new group memberships:
			record.PendingSyncId = null;
			record.PendingMembers = null;
		}

		/// <summary>
		/// Builds a "members" message in the layout ApplyMembershipMessage reads: service, sync ID,
		/// flagged member list, coordinator and non-member list. Members are sorted with
		/// MemberComparer. More than one coordinator throws, and so does a non-empty member list
		/// with no coordinator. An empty member list gives an empty coordinator.
		/// </summary>
		DxComMessage BuildMembersMessage(ServiceRecord record, bool pending) {
			string syncId = (pending) ? record.PendingSyncId : record.SyncId;
			Trace.Assert(!string.IsNullOrEmpty(syncId));

			string coordinator = null;
			DxComMessage message = new DxComMessage();
			message.Action = "members";
			message.Params.Add(record.Name);
			message.Params.Add(syncId);

			// Sorting a copied list leaves the stored dictionary untouched.
			var members = new List<Member>((pending) ? record.PendingMembers.Values : record.Members.Values);
			members.Sort(new MemberComparer());

			List<string> names = new List<string>();
			foreach (Member member in members) {
				if (member.IsMember) {
					names.Add(member.Name + "/" + ((member.RelayBlocked) ? "1" : "0"));
					if (member.IsCoordinator) {
						if (coordinator != null)
							throw new Exception("Multiple coordinators specified");
						coordinator = member.Name;
					}
				}
			}

			if (coordinator == null && names.Any())
				throw new Exception("No coordinator specified");

			message.Params.Add(string.Join(",", names));
			message.Params.Add((coordinator != null) ? coordinator : "");

			names.Clear();
			foreach (Member member in members)
				if (!member.IsMember)
					names.Add(member.Name);

			message.Params.Add(string.Join(",", names));
			return message;
		}

		/// <summary>
		/// Runs under stateLock with isResetting set. For every group whose service has a channel,
		/// it sends a "reset" command and replaces the membership with a new sync ID holding only
		/// this node, as a relay-blocked coordinator. The group's commands are failed with
		/// ReassignedCode, the membership is broadcast, and the group is suspended.
		/// ResetMemberships runs after the lock is released.
		/// </summary>
		void ResetClusterState() {
			lock (stateLock) {
				isResetting = true;

				// Avoid any kind of coordinator election, and forbid all relays until the group membership is complete again.
				foreach (RouteTable group in serviceGroups.Values) {
					if (group.Service != null && group.Service.Channel != null) {
						DxComMessage reset = new DxComMessage();
						reset.Action = "reset";
						reset.Params.Add(group.Name);

						RequestAwaiter request = new RequestAwaiter(reset);
						try {
							group.Service.Channel.SubmitCommand(request);
						}
						catch
						{
							// Ignored: the channel may no longer be connected.
						}

						Member self = new Member();
						self.Name = localName;
						self.IsMember = true;
						// The resulting set {localName/1}, with localName as coordinator, also
						// satisfies the single-coordinator rule of BuildMembersMessage.
						self.RelayBlocked = true;
						self.IsCoordinator = true;

						Dictionary<string, Member> members = new Dictionary<string, Member>();
						members.Add(self.Name, self);

						group.PendingSyncId = NewSyncId();
						group.PendingMembers = members;

						// Relays are converted against the one-node set before it is promoted,
						// because promotion would erase the old Members that UpdateRelayQueue
						// compares against.
						UpdateRelayQueue(group);

						PromotePendingMembership(group);
						group.IsSynced = false;

						if (group.Service != null) {
							// Let external config know about the sync_id because of the pending cluster change:
							group.Service.ConfigChanged = true;
							FailGroupCommands(group, ReassignedCode, "Cluster configuration reset");
						}

						BroadcastMembers(group, true);

						ProcessGroup(group);

						SuspendGroup(group, true);
					}
				}
			}

			ResetMemberships();
		}

		// Applies a new cluster member list requested over the network.
		internal void SetClusterMembers(RequestAwaiter request) {
			// Params[0] holds the requested configuration. The optional Params[1] is a flag word:
			// bit 1 suppresses saving and bit 2 turns address validation on. For example, flags 3
			// applies without saving and validates, and with no flags the change is saved and not
			// validated.
			ClusterConfig requested = ParseConfig(request.msg.Params[0]);
			ClusterConfig current;

			bool save = true;
			bool skipValidation = true;
			HashSet<IPEndPoint> newEndpoints = new HashSet<IPEndPoint>();

			if (request.msg.Params.Count > 1 && int.TryParse(request.msg.Params[1], out int flags)) {
				save = ((flags & 1) == 0);
				skipValidation = ((flags & 2) == 0);
			}

			lock (configLock) { // Prevent multiple calls to change configuration
				bool removed = true;
				bool wasOwner = ownsCluster;

				// The local node counts as removed when no requested node carries its exact name.
				foreach (ClusterConfig.NodeEntry node in requested.Nodes)
					if (node.Name == localName)
						removed = false;

				if (removed) {// The local node was removed from the cluster.
					// lastRequestId holds the correlation ID handled last, so the same removal
					// arriving again returns before anything is torn down.
					if (!lastRequestId.Equals(Guid.Empty) && lastRequestId.Equals(request.msg.CorrelationId))
						return; // Avoid feedback due to 'redundant' events from broadcast

					lastRequestId = request.msg.CorrelationId;
					// isRebuilding is raised under stateLock and lowered in the finally block with
					// PulseAll, so threads waiting on stateLock resume even if teardown throws.
					lock (stateLock) {
						isRebuilding = true;
					}

					try {
						if (wasOwner)
							StopCluster(true, true);
						ResetClusterState();
						LeaveCluster();

						// The standalone configuration gets a new cluster ID and the same port.
						// When the current configuration has a coordinator with addresses, it
						// holds one node named after that coordinator and using its addresses. The
						// secret is kept unless resetSecret is set.
						ClusterConfig standalone = new ClusterConfig();
						standalone.ClusterId = Guid.NewGuid();
						standalone.Port = clusterPort;

						current = LoadConfig();

						ClusterConfig.NodeEntry coordinatorNode = FindCoordinatorNode(current);
						if (coordinatorNode != null && coordinatorNode.Addresses != null) {
							ClusterConfig.NodeEntry localNode = new ClusterConfig.NodeEntry(coordinatorNode.Name);
							standalone.Nodes.Add(localNode);

							// Keeps the existing coordinator's addresses:
							localNode.SetAddresses(coordinatorNode.Addresses, standalone, current);
						}

						if (!resetSecret)
							standalone.Secret = current.Secret;

						using (ConfigSession session = OpenConfigSession()) {
							session.Save(standalone, true, true);
						}

						try {
							request.Complete(0, "Local node removed from cluster");
						}
						catch (SocketException) {
							// Client's process/machine went down in the middle of the response.
						}
					}
					finally {
						// When this node owned the cluster and no longer owns it after teardown,
						// the cluster is started again; a start failure is only logged, so the
						// rebuild flag is still cleared.
						if (wasOwner && !ownsCluster) {
							try {
								StartCluster();
							}
							catch (Exception ex) {
								LogException(ex);
							}
						}

						lock (stateLock) {
							isRebuilding = false;
							Monitor.PulseAll(stateLock);
						}
					}

					return;
				}
				else {
					// Update configuration keeping existing addresses at the local node:
					HashSet<string> previousInterfaces;

					using (ConfigSession session = OpenConfigSession()) {
						current = LoadConfig();

						// A duplicate node name in the stored configuration makes Add throw here.
						var existing = new Dictionary<string, ClusterConfig.NodeEntry>();

						foreach (ClusterConfig.NodeEntry node in current.Nodes)
							existing.Add(node.Name, node);

						ClusterConfig.NodeEntry localNode = null;
						List<ClusterConfig.NodeEntry> nodes = new List<ClusterConfig.NodeEntry>();

						foreach (ClusterConfig.NodeEntry requestedNode in requested.Nodes) {
							ClusterConfig.NodeEntry entry;

							// Known nodes keep their stored settings but take the requested
							// addresses, and the public key hashes when given. New nodes start
							// inactive, not coordinator, and without an endpoint.
							if (existing.TryGetValue(requestedNode.Name, out entry)) {
								// Copy old config but as a new object (no object references across independent configurations)
								entry = entry.Clone();
								entry.Addresses = requestedNode.Addresses;

								if (requestedNode.PubKeyHashes != null)
									entry.PubKeyHashes = requestedNode.PubKeyHashes;
							}
							else {
								entry = requestedNode;
								entry.IsActive = false;
								entry.IsCoordinator = false;
								entry.Endpoint = null;
							}

							nodes.Add(entry);

							if (entry.Name == localName)
								localNode = entry;
						}

						// localNode is set here because the removed branch has already returned.
						// Only hostname addresses newly added to the local node are rejected;
						// addresses it already had are exempt.
						if (!skipValidation) {
							ClusterConfig.NodeEntry previousLocal;

							// Validate the local node's newly added addresses:
							HashSet<ClusterConfig.NodeAddress> addedAddresses = new HashSet<ClusterConfig.NodeAddress>(localNode.Addresses);

							if (existing.TryGetValue(localName, out previousLocal) && previousLocal.Addresses != null) {
								foreach (ClusterConfig.NodeAddress known in previousLocal.Addresses)
									addedAddresses.Remove(known);
							}

							foreach (ClusterConfig.NodeAddress added in addedAddresses)
								if (added.Kind == ClusterConfig.AddressKind.Hostname)
									throw new ClusterException("Unrecognized address entry \"{0}\"", added.Host);
						}

						// The applied configuration is a copy of the stored one with only the node
						// list replaced, so other settings in the request are not taken.
						requested = current.Clone();
						requested.Nodes = nodes;

						// Listener endpoints not already in interfaces are collected, so a later
						// bind failure can be traced to this change.
						List<ClusterNode> listeners = GetListeners(requested, localNode, null);

						// Determine which endpoints are not yet in use:
						foreach (ClusterNode listener in listeners) {
							bool known = false;
							foreach (ClusterNode existingListener in interfaces)
								if (existingListener.EndPoint.Equals(listener.EndPoint)) {
									known = true;
									break;
								}

							if (!known)
								newEndpoints.Add(listener.EndPoint);
						}

						if (save) {
							requested.Sequence++;
							session.Save(requested, true, true);
						}

						lock (stateLock) {
							// Interface names are captured under the same lock as ApplyConfig, so
							// the comparison below sees only what this change added.
							previousInterfaces = new HashSet<string>(interfaceNames);
							ApplyConfig(requested);
						}
					}

					if (ownsCluster)
						PublishConfig(requested, current);

					// A failure is any interface name absent before, or a failed endpoint from
					// addressSource that is one of the new ones. On failure, the saved and applied
					// configuration is rolled back, the old one is republished when owning the
					// cluster, and a ClusterException lists the failures.
					if (!skipValidation) {
						List<string> failures = new List<string>();

						lock (stateLock) {
							foreach (string name in interfaceNames) {
								if (!previousInterfaces.Contains(name))
									failures.Add("interface " + name);
							}
						}

						foreach (IPEndPoint endpoint in addressSource.GetFailedEndpoints()) {
							if (newEndpoints.Contains(endpoint))
								failures.Add("address " + endpoint.ToString());
						}

						if (failures.Count > 0) {
							// Restore the previous configuration:
							if (save) {
								using (ConfigSession restore = OpenConfigSession()) {
									restore.Save(current, false, true);
								}
							}

							lock (stateLock) {
								ApplyConfig(current);
							}

							if (ownsCluster)
								PublishConfig(current, requested);

							throw new ClusterException("Failed to bind: {0}", string.Join(", ", failures));
						}
					}
				}
			}

			// Reached only when the node stays in the cluster and validation passed or was
			// skipped.
			request.Complete(0, "Cluster members set");
		}
	}
}
