/*
 * Tracks one local endpoint's membership in a peer group that is negotiated with a remote agent
 * through status messages. Members built with equal keys share one reference-counted
 * SharedGroupState, which holds the group names, up to three key blobs and a generation counter.
 * Members that join the same group id also share a GroupRecord, which holds registration state and
 * the peer list. Incoming messages enter through HandleMessage, update the record and raise
 * events, and every request goes out through the OutgoingMessage delegate. Generation numbers from
 * the shared counter tag each request so that replies can be matched and stale ones dropped.
 */
using Cluster;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace App.Persistence
{
	/// <summary>
	/// OutgoingMessage must be set before Refresh, any name or blob setter, or a handled message
	/// can trigger a send, because every sender except Disconnect invokes it without a null check.
	/// </summary>
	public class PeerGroupMember : IDisposable
	{
		/// <summary>
		/// RaiseStatusChanged reports only Idle, Registered or Direct.
		/// </summary>
		public enum GroupStatus
		{
			None,
			Starting,
			Idle,
			Registered,
			Direct
		}

		/// <summary>
		/// Equals the 16-character cap that HandleStatus applies to the reported group address.
		/// </summary>
		public const int MaxNameLength = 16;

		/// <summary>
		/// These name slots of SharedGroupState.Blobs, which the code indexes with the literals 0,
		/// 1 and 2.
		/// </summary>
		private const int PrimaryBlobIndex = 0;

		private const int SecondaryBlobIndex = 1;

		private const int TertiaryBlobIndex = 2;

		/// <summary>
		/// Serializes lookups and insertions in sharedStates performed by the constructor.
		/// </summary>
		private static object syncRoot = new();

		/// <summary>
		/// Maps each caller-supplied key to its shared state, so every member constructed with an
		/// equal key sees the same names, blobs and records. An entry is removed when its RefCount
		/// drops to zero.
		/// </summary>
		private static Dictionary<object, SharedGroupState> sharedStates = new();

		/// <summary>
		/// Set to null by Dispose, after which members that touch shared state must not be used.
		/// </summary>
		private SharedGroupState sharedState;

		/// <summary>
		/// The group this member currently belongs to, or null when it is not joined. The same
		/// instance is referenced by every member in Members.
		/// </summary>
		private GroupRecord record;

		/// <summary>
		/// Per-member key for personal invitations; it is not shared through sharedState.
		/// </summary>
		private BlobCipher invitationCipher;

		private static Random random = new();

		/// <summary>
		/// Returned by Peers when there is no record, so that property never yields null.
		/// </summary>
		private static Dictionary<string, string> emptyPeers = new();

		private int localIndex;

		private IPEndPoint remoteEndPoint;

		/// <summary>
		/// Set once a status or na-peers reply confirms the current registration, and cleared again
		/// by each join. While it is false, Refresh and HandleStatus send address-only registers.
		/// </summary>
		private bool confirmed;

		/// <summary>
		/// While a report is pending, SendReport and SendUnregister reuse reportGeneration instead
		/// of drawing a new number, so any retry is answered by the same reply. HandleStatus clears
		/// the flag on a valid status.
		/// </summary>
		private bool reportPending;

		private SequenceNumber reportGeneration;

		public OutgoingMessageHandler OutgoingMessage;

		/// <summary>
		/// Group address assigned by the last join status; Leave clears it. A non-null value
		/// implies that record is non-null.
		/// </summary>
		private string address;

		/// <summary>
		/// While false, LogDebug and Log drop every Debug entry.
		/// </summary>
		private static bool debugLogging = false;

		public PeersChangedHandler PeersChanged;

		/// <summary>
		/// Drawn from the shared counter when a new invitation key is set, sent with each
		/// invitation, and required to match in HandleInvitation.
		/// </summary>
		private SequenceNumber invitationGeneration;

		public LogHandler LogSink;

		/// <summary>
		/// Sent as the third parameter of every na-register.
		/// </summary>
		public int RegistrationTag;

		public InvitationReceivedHandler InvitationReceived;

		public StatusChangedHandler StatusChanged;

		/// <summary>
		/// The setter normalizes an empty string to null and affects every member that shares this
		/// state.
		/// </summary>
		public string GroupName
		{
			get => sharedState.Name;
			set => UpdateGroupName(value);
		}

		public string SecondaryName
		{
			get => sharedState.SecondaryName;
			set => UpdateSecondaryName(value);
		}

		public bool HasAddress => address != null;

		public bool IsRegistered => record != null && record.IsRegistered;

		public bool IsDirect => record != null && record.IsDirect;

		/// <summary>
		/// True when the member is not in a group or is the record's active member; otherwise true
		/// only if it is the leader while a peer list is still pending.
		/// </summary>
		public bool IsPreferredOwner
		{
			get
			{
				if (record != null && record.ActiveMember != this)
				{
					return record.PendingPeers != null && record.Leader == this;
				}
				return true;
			}
		}

		public IPEndPoint RemoteEndPoint => remoteEndPoint;

		public bool HasPendingPeers => record != null && record.PendingPeers != null;

		/// <summary>
		/// Returns the record's live dictionary. A caller's reference is replaced rather than
		/// updated when a na-peers list completes or ResetPeers runs, and is cleared in place when
		/// Reset runs.
		/// </summary>
		public IDictionary<string, string> Peers => (record == null) ? emptyPeers : record.Peers;

		/// <summary>
		/// Slot 0 is the primary key. It decrypts peer values and must match the group id in
		/// na-notify messages.
		/// </summary>
		public void SetLocalBlob(byte[] blob)
		{
			SetBlob(blob, 0);
		}

		/// <summary>
		/// Requires a primary blob; an empty slot throws here.
		/// </summary>
		public Guid LocalId => sharedState.Blobs[0].KeyId;

		public void SetSecondaryBlob(byte[] blob)
		{
			SetBlob(blob, 1);
		}

		public Guid SecondaryId => sharedState.Blobs[1].KeyId;

		public void SetTertiaryBlob(byte[] blob)
		{
			SetBlob(blob, 2);
		}

		/// <summary>
		/// The lookup and the RefCount increment happen under the lock, so concurrent constructors
		/// with the same key end up with one shared state.
		/// </summary>
		public PeerGroupMember(object key, int index, int registrationTag)
		{
			RegistrationTag = registrationTag;
			localIndex = index;
			lock (syncRoot)
			{
				if (!sharedStates.TryGetValue(key, out sharedState))
				{
					sharedState = new SharedGroupState(key);
					sharedStates.Add(sharedState.Key, sharedState);
				}
				sharedState.RefCount++;
			}
		}

		~PeerGroupMember() => Dispose(false);

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Leave runs first, while sharedState is still set, because the last member to leave
		/// removes its record from sharedState.Records. Only the last reference removes the
		/// registry entry and disposes the shared blobs.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			Leave();
			if (sharedState != null)
			{
				lock (sharedStates)
				{
					// Checked again inside the lock, so a concurrent dispose cannot decrement the
					// count twice.
					if (sharedState != null)
					{
						int remaining = --sharedState.RefCount;
						if (remaining == 0)
						{
							sharedStates.Remove(sharedState.Key);
							sharedState.Dispose();
						}
						sharedState = null;
					}
				}
			}
			if (invitationCipher != null)
			{
				invitationCipher.Dispose();
				invitationCipher = null;
			}
			OutgoingMessage = null;
			StatusChanged = null;
			InvitationReceived = null;
		}

		/// <summary>
		/// Detaches only locally and sends nothing to the agent. If this member was the last one,
		/// removal events are raised for the current peers, and then the record is dropped and
		/// reset.
		/// </summary>
		public void Leave()
		{
			address = null;
			if (record != null)
			{
				record.Members.Remove(this);
				if (record.Leader == this)
				{
					record.Leader = null;
				}
				if (record.ActiveMember == this)
				{
					record.ActiveMember = null;
				}
				if (record.Members.Count == 0)
				{
					// Must run before Reset, because it reads record.Peers.
					RaisePeersCleared();
					sharedState.Records.Remove(record.GroupId);
					record.Reset();
				}
				record = null;
			}
		}

		/// <summary>
		/// Records are created on first join with IsSynced true, because the GroupRecord
		/// constructor sets it.
		/// </summary>
		private void JoinRecord(Guid groupId)
		{
			if (!sharedState.Records.TryGetValue(groupId, out record))
			{
				record = new GroupRecord();
				record.GroupId = groupId;
				sharedState.Records.Add(record.GroupId, record);
			}
			record.Members.Add(this);
		}

		/// <summary>
		/// Returns false for unknown actions and also for malformed or stale messages; each handler
		/// returns true once it has consumed a message.
		/// </summary>
		public bool HandleMessage(DxComMessage message)
		{
			return message.Action switch
			{
				"na-status" => HandleStatus(message),
				"na-peers" => HandlePeers(message),
				"na-notify" => HandleNotify(message),
				"na-invitation" => HandleInvitation(message),
				_ => false,
			};
		}

		/// <summary>
		/// At most one registration-type message is sent: a full register when the state is
		/// available and the record is unsynced or has a pending list; otherwise an address-only
		/// register while unconfirmed; otherwise an unregister when the record is registered but
		/// unsynced. If nothing is sent, including when there is no record, a report goes out
		/// instead.
		/// </summary>
		public void Refresh()
		{
			bool sent = false;
			if (record != null)
			{
				// Releasing the active role first lets the SendRegister(false) below claim it
				// again.
				if (record.ActiveMember == this)
				{
					record.ActiveMember = null;
				}
				if (sharedState.IsAvailable && (!record.IsSynced || record.PendingPeers != null))
				{
					// SendRegister returns false for direct groups or when another member is
					// active, and the code then falls back to SendReport.
					sent = SendRegister(false);
				}
				else if (!confirmed)
				{
					sent = SendRegister(true);
				}
				else if (!record.IsSynced && record.IsRegistered)
				{
					SendUnregister(null);
					sent = true;
				}
			}
			if (!sent)
			{
				SendReport();
			}
			if (invitationCipher != null && address != null)
			{
				SendInvitation();
			}
		}

		public void Disconnect()
		{
			OutgoingMessageHandler handler = OutgoingMessage;
			if (handler != null)
			{
				DxComMessage message = new DxComMessage(DxComMessageType.Status);
				message.Action = "disconnect";
				handler(message);
			}
		}

		/// <summary>
		/// The shared counter advances only for the first report of a pending round. For example,
		/// with the counter at 7, the first call sends 8 and repeat calls keep sending 8 until
		/// HandleStatus clears reportPending.
		/// </summary>
		private void SendReport()
		{
			if (!reportPending)
			{
				sharedState.Generation.Value++;
				reportGeneration = sharedState.Generation;
				reportPending = true;
			}
			DxComMessage message = new DxComMessage(DxComMessageType.Status);
			message.Action = "na-report";
			message.Params.Add(reportGeneration.Value.ToString());
			OutgoingMessage(message);
		}

		/// <summary>
		/// Parameters are [0] generation, [1] endpoint or empty, [2] group address of 1 to 16
		/// characters, [3] comma-separated flags where D means direct, and [4] an optional list of
		/// blob generations, which is accepted only when CorrelationId is empty. A non-empty
		/// CorrelationId carries the group id of a join.
		/// </summary>
		private bool HandleStatus(DxComMessage message)
		{
			SequenceNumber generation = default(SequenceNumber);
			SequenceNumber peerGeneration = default(SequenceNumber);
			IPEndPoint endPoint = null;
			if ((message.Params.Count >= 4 && uint.TryParse(message.Params[0], out generation.Value) && (string.IsNullOrEmpty(message.Params[1]) || Common.TryParseIPEndPoint(message.Params[1], out endPoint, 0))) && (!string.IsNullOrEmpty(message.Params[2]) && message.Params[2].Length <= 16) && (message.CorrelationId.Equals(Guid.Empty) || message.Params.Count <= 4 || string.IsNullOrEmpty(message.Params[4])))
			{
				string groupAddress = message.Params[2];
				string[] flags = message.Params[3].Split(',');
				List<SequenceNumber> generations = new List<SequenceNumber>();
				bool statusChanged = false;
				bool groupChanged = false;
				bool peersOutdated = false;
				bool joined = false;
				bool direct = flags.Contains("D");
				if (message.Params.Count > 4 && !string.IsNullOrEmpty(message.Params[4]))
				{
					string[] values = message.Params[4].Split(',');
					foreach (string value in values)
					{
						if (!uint.TryParse(value, out peerGeneration.Value))
						{
							LogError(6500, "NAT agent sent malformed message: {0}", message.ToString());
							return false;
						}
						generations.Add(peerGeneration);
					}
				}
				// Only replies to the outstanding report or to the record's last register or
				// unregister are accepted; any other generation is ignored as stale.
				if (generation != reportGeneration && (record == null || generation != record.ReportedGeneration))
				{
					return false;
				}
				// The address belongs neither to this member nor to its group's leader or active
				// path. An uncorrelated status for it is answered with an unregister, while a join
				// first leaves the current group.
				if (groupAddress != address && (record == null || (groupAddress != record.LeaderAddress && (record.ActiveMember == null || groupAddress != record.ActiveMember.address))))
				{
					if (message.CorrelationId.Equals(Guid.Empty))
					{
						SendUnregister(groupAddress);
						LogInfo(6501, "NAT agent reported registered, unregistering");
						return true;
					}
					if (record != null)
					{
						Leave();
						statusChanged = false;
					}
				}
				// This is the join branch: it switches records if the group id differs, and the
				// registration stays unconfirmed until a later uncorrelated reply.
				if (!message.CorrelationId.Equals(Guid.Empty))
				{
					if (record == null)
					{
						JoinRecord(message.CorrelationId);
					}
					else if (!record.GroupId.Equals(message.CorrelationId))
					{
						Leave();
						JoinRecord(message.CorrelationId);
					}
					confirmed = false;
					statusChanged = true;
					address = groupAddress;
					joined = true;
					if (record.IsDirect != direct)
					{
						record.IsDirect = direct;
						groupChanged = true;
					}
				}
				else
				{
					if (direct)
					{
						LogError(6500, "NAT agent sent malformed message: {0}", message.ToString());
					}
					else if (record.IsDirect)
					{
						record.IsDirect = false;
						groupChanged = true;
					}
					if (!confirmed && record.IsSynced)
					{
						statusChanged = true;
					}
					confirmed = true;
					if (record.ActiveMember == this)
					{
						groupChanged |= TakeLeadership();
					}
					// An empty generation list means the agent holds no blobs for this member, so
					// a registered group is left.
					if (generations.Count == 0)
					{
						if (record.IsRegistered)
						{
							Leave();
							statusChanged = true;
						}
					}
					else if (!sharedState.IsAvailable)
					{
						LogError(6501, "NAT agent unexpectedly reported registered");
						Leave();
						statusChanged = true;
					}
					else
					{
						if (groupChanged)
						{
							record.IsRegistered = true;
						}
						// The expected count is the primary blob plus one for each other filled
						// slot. For example, primary and tertiary blobs give 2, so a reply listing
						// 3 generations marks the record unsynced.
						int primaryCount = 1;
						int secondaryCount;
						if (sharedState.Blobs[1] == null)
						{
							secondaryCount = 0;
						}
						else
						{
							secondaryCount = 1;
						}
						int partialCount = primaryCount + secondaryCount;
						int tertiaryCount;
						if (sharedState.Blobs[2] == null)
						{
							tertiaryCount = 0;
						}
						else
						{
							tertiaryCount = 1;
						}
						int blobCount = partialCount + tertiaryCount;
						if (generations.Count != blobCount)
						{
							record.IsSynced = false;
						}
						// The primary generation is compared with the peer list. A newer value
						// starts an empty pending list with generation 0, which forces a fresh
						// na-peers list. An equal value confirms sync when the counts match, or
						// flags a pending list for re-requesting.
						int comparison = record.CompareGeneration(generations[0]);
						if (comparison > 0)
						{
							LogDebug("Status message suggests peer list is outdated, clearing (gseq0: {0}, pg: {1}, pg_i {2})", generations[0].Value, record.CommittedGeneration.Value, record.PendingGeneration.Value);
							record.PendingPeers = new Dictionary<string, string>();
							record.PendingGeneration = new SequenceNumber(0u);
							peersOutdated = true;
						}
						else if (comparison == 0)
						{
							if (generations.Count == blobCount)
							{
								record.IsSynced = true;
							}
							if (record.PendingPeers != null)
							{
								peersOutdated = true;
							}
						}
					}
				}
				reportPending = false;
				endPoint = AppFiles.NormalizeEndPoint(endPoint);
				if (record != null)
				{
					// The member whose status was accepted last becomes the leader that SyncRecord
					// sends through.
					record.Leader = this;
				}
				if (remoteEndPoint == null || !remoteEndPoint.Equals(endPoint))
				{
					remoteEndPoint = endPoint;
					statusChanged = true;
				}
				RaiseStatusChanged(statusChanged, groupChanged);
				// SyncRecord gets the first chance to send. Only when it sends nothing does this
				// member re-register, with a full register if the list is outdated or an
				// address-only one if it is unconfirmed.
				if (record != null && !SyncRecord(sharedState, record))
				{
					if (peersOutdated)
					{
						SendRegister(false);
					}
					else if (!confirmed)
					{
						SendRegister(true);
					}
				}
				// An invitation set before joining is sent as soon as an address is known.
				if (joined && invitationCipher != null)
				{
					SendInvitation();
				}
				return true;
			}
			LogError(6500, "NAT agent sent malformed message: {0}", message.ToString());
			return false;
		}

		/// <summary>
		/// Group-level changes are also passed to the other confirmed members of the record, but
		/// only once it is synced. Members are copied to an array because a handler may call Leave
		/// and change the set.
		/// </summary>
		private void RaiseStatusChanged(bool statusChanged, bool groupChanged)
		{
			statusChanged |= groupChanged;
			GroupStatus status = (record == null ? GroupStatus.Idle : (record.IsDirect ? GroupStatus.Direct : (record.IsRegistered ? GroupStatus.Registered : GroupStatus.Idle)));
			if (statusChanged && this.StatusChanged != null)
			{
				this.StatusChanged(this, status);
			}
			if (!groupChanged || record == null || !record.IsSynced)
			{
				return;
			}
			PeerGroupMember[] members = record.Members.ToArray();
			foreach (PeerGroupMember member in members)
			{
				if (member != this && member.confirmed && member.StatusChanged != null)
				{
					member.StatusChanged(member, status);
				}
			}
		}

		/// <summary>
		/// The state is available only with both a group name and a primary blob. Each record is
		/// re-synced only when that answer flips.
		/// </summary>
		private static void UpdateAvailability(SharedGroupState state)
		{
			bool available = state.Name != null && state.Blobs[0] != null;
			if (available != state.IsAvailable)
			{
				state.IsAvailable = available;
				foreach (GroupRecord value in state.Records.Values)
				{
					SyncRecord(state, value);
				}
			}
		}

		/// <summary>
		/// Returns true when a message was sent. Direct groups are never registered. An unavailable
		/// state unregisters a registered or unsynced record, drawing a new generation only if it
		/// was registered. An available state registers an unregistered or unsynced record under a
		/// new generation.
		/// </summary>
		private static bool SyncRecord(SharedGroupState state, GroupRecord groupRecord)
		{
			PeerGroupMember leader = groupRecord.Leader ?? (groupRecord.Leader = groupRecord.Members.First()); // the leader left: another member syncs
			if (groupRecord.IsDirect)
			{
				groupRecord.IsRegistered = false;
				groupRecord.IsSynced = true;
				return false;
			}
			if (!state.IsAvailable && (groupRecord.IsRegistered || !groupRecord.IsSynced))
			{
				if (groupRecord.IsRegistered)
				{
					state.Generation.Value++;
					groupRecord.ReportedGeneration = state.Generation;
				}
				// Marking the leader's report as pending stops SendUnregister from drawing another
				// generation.
				leader.reportPending = true;
				groupRecord.IsSynced = false;
				leader.SendUnregister(null);
				return true;
			}
			if (state.IsAvailable && (!groupRecord.IsRegistered || !groupRecord.IsSynced))
			{
				state.Generation.Value++;
				groupRecord.ReportedGeneration = state.Generation;
				groupRecord.IsSynced = false;
				leader.SendRegister(false);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The first confirmed active member fixes LeaderAddress and prompts unconfirmed members to
		/// register. Since ActiveMember was just cleared, the first of them claims that role. A
		/// placeholder pending list with generation 0 is discarded, and the return value is true
		/// only if the record was newly marked synced.
		/// </summary>
		private bool TakeLeadership()
		{
			record.ActiveMember = null;
			if (record.LeaderAddress == null)
			{
				record.LeaderAddress = address;
				PeerGroupMember[] members = record.Members.ToArray();
				foreach (PeerGroupMember member in members)
				{
					if (member != this && !member.confirmed)
					{
						member.SendRegister(false);
					}
				}
			}
			if (record.PendingPeers != null && record.PendingGeneration.Value == 0)
			{
				record.PendingPeers = null;
				record.PendingGeneration = new SequenceNumber(0u);
			}
			if (!record.IsSynced)
			{
				record.IsSynced = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Bit values are changed 1, primary 2, invitable 4, requestPeers 8 and secondary 16. For
		/// example, an unsynced primary entry that requests peers gives 1+2+8 = 11, formatted as
		/// the key id followed by "|11".
		/// </summary>
		private string FormatBlobEntry(Guid keyId, bool changed, bool primary, bool invitable, bool requestPeers, bool secondary)
		{
			int bits = (changed ? 1 : 0) | (primary ? 2 : 0) | (invitable ? 4 : 0) | (requestPeers ? 8 : 0) | (secondary ? 16 : 0);
			return keyId.ToString() + "|" + bits;
		}

		/// <summary>
		/// A full register first claims ActiveMember and fails if another member holds it. An
		/// address-only register needs a known LeaderAddress. Blob entries follow the id, target
		/// and tag, and encrypted names are attached only while the record is unsynced.
		/// </summary>
		private bool SendRegister(bool addressOnly)
		{
			if (record.IsDirect)
			{
				return false;
			}
			if (!addressOnly)
			{
				if (record.ActiveMember != null)
				{
					if (record.ActiveMember != this)
					{
						LogDebug("Group update required but active on another path");
					}
					return false;
				}
				record.ActiveMember = this;
			}
			else if (record.LeaderAddress == null)
			{
				return false;
			}
			// When LeaderAddress is null, this is a full register, so ActiveMember is this member
			// and its own address is used.
			string target = ((record.LeaderAddress != null) ? record.LeaderAddress : record.ActiveMember.address);
			bool requestPeers = !record.HasPeerList || record.PendingPeers != null;
			DxComMessage message = new DxComMessage(DxComMessageType.Status);
			message.Action = "na-register";
			message.Params.Add(record.ReportedGeneration.Value.ToString());
			message.Params.Add(target!);
			message.Params.Add(RegistrationTag.ToString());
			if (!addressOnly && sharedState.Blobs[0] != null)
			{
				message.Params.Add(FormatBlobEntry(sharedState.Blobs[0].KeyId, !record.IsSynced, true, false, requestPeers, false));
				if (sharedState.Blobs[1] != null && sharedState.SecondaryName != null)
				{
					message.Params.Add(FormatBlobEntry(sharedState.Blobs[1].KeyId, !record.IsSynced, false, true, false, true));
				}
				if (sharedState.Blobs[2] != null)
				{
					message.Params.Add(FormatBlobEntry(sharedState.Blobs[2].KeyId, !record.IsSynced, false, true, false, false));
				}
				if (!record.IsSynced)
				{
					message.Attachments = new List<byte[]>();
					// Attachments follow slot order 0, 1, 2. Slot 1 is skipped without a secondary
					// name, matching the entries above. Each encrypted name is cached in Payload
					// until a name change clears it.
					for (int i = 0; i < sharedState.Blobs.Length; i++)
					{
						BlobCipher cipher = sharedState.Blobs[i];
						if (cipher == null)
						{
							continue;
						}
						string name = sharedState.Name;
						if (i == 1)
						{
							name = sharedState.SecondaryName;
							if (name == null)
							{
								continue;
							}
						}
						if (cipher.Payload == null)
						{
							cipher.Payload = cipher.Encrypt(name);
						}
						message.Attachments.Add(cipher.Payload);
					}
				}
			}
			OutgoingMessage(message);
			return true;
		}

		/// <summary>
		/// With no explicit target, the group's leader address is used. The generation is shared
		/// with SendReport's pending round.
		/// </summary>
		private void SendUnregister(string target = null)
		{
			if (target == null)
			{
				target = record.LeaderAddress;
			}
			if (!reportPending)
			{
				sharedState.Generation.Value++;
				reportGeneration = sharedState.Generation;
				if (record != null)
				{
					record.ReportedGeneration = sharedState.Generation;
				}
				reportPending = true;
			}
			DxComMessage message = new DxComMessage(DxComMessageType.Status);
			message.Action = "na-unregister";
			message.Params.Add(reportGeneration.Value.ToString());
			message.Params.Add(target);
			OutgoingMessage(message);
		}

		/// <summary>
		/// A blob with the same derived key id changes nothing. Any change marks every record
		/// unsynced and re-syncs it. Replacing an existing key in any slot, rather than first
		/// setting or clearing it, also discards each record's peer list.
		/// </summary>
		public void SetBlob(byte[] blob, int index = 0)
		{
			bool changed = false;
			bool replaced = false;
			if (blob != null)
			{
				Guid keyId = BlobCipher.DeriveKeyId(blob);
				if (sharedState.Blobs[index] == null || !sharedState.Blobs[index].KeyId.Equals(keyId))
				{
					if (sharedState.Blobs[index] != null)
					{
						replaced = true;
						sharedState.Blobs[index].Dispose();
						sharedState.Blobs[index] = null;
					}
					sharedState.Blobs[index] = new BlobCipher(blob);
					if (record != null)
					{
						record.IsSynced = false;
					}
					changed = true;
				}
			}
			else if (sharedState.Blobs[index] != null)
			{
				sharedState.Blobs[index].Dispose();
				sharedState.Blobs[index] = null;
				if (record != null)
				{
					record.IsSynced = false;
				}
				changed = true;
			}
			if (!changed)
			{
				return;
			}
			foreach (GroupRecord value in sharedState.Records.Values)
			{
				value.IsSynced = false;
				if (replaced)
				{
					value.ResetPeers();
				}
				SyncRecord(sharedState, value);
			}
		}

		/// <summary>
		/// Slots 0 and 2 and the invitation key encrypt Name, so their cached payloads are cleared;
		/// slot 1 encrypts SecondaryName instead.
		/// </summary>
		private void UpdateGroupName(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				name = null;
			}
			if (!(name == sharedState.Name))
			{
				sharedState.Name = name;
				if (sharedState.Blobs[0] != null)
				{
					sharedState.Blobs[0].Payload = null;
				}
				if (sharedState.Blobs[2] != null)
				{
					sharedState.Blobs[2].Payload = null;
				}
				if (invitationCipher != null)
				{
					invitationCipher.Payload = null;
				}
				UpdateAvailability(sharedState);
			}
		}

		private void UpdateSecondaryName(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				name = null;
			}
			if (!(name == sharedState.SecondaryName))
			{
				sharedState.SecondaryName = name;
				if (sharedState.Blobs[1] != null)
				{
					sharedState.Blobs[1].Payload = null;
				}
				UpdateAvailability(sharedState);
			}
		}

		/// <summary>
		/// Returns true when the key was created, replaced or removed. Passing the same key id
		/// again returns false and keeps the existing cipher.
		/// </summary>
		private bool ReplaceInvitationCipher(byte[] blob)
		{
			if (blob != null)
			{
				System.Guid keyId = BlobCipher.DeriveKeyId(blob);
				if (invitationCipher == null || !invitationCipher.KeyId.Equals(keyId))
				{
					if (invitationCipher != null)
					{
						invitationCipher.Dispose();
						invitationCipher = null;
					}
					invitationCipher = new BlobCipher(blob);
					return true;
				}
			}
			else if (invitationCipher != null)
			{
				invitationCipher.Dispose();
				invitationCipher = null;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Parameters are the invitation generation, this member's address and the key id. The
		/// encrypted group name is attached only when a name is set.
		/// </summary>
		private void SendInvitation()
		{
			DxComMessage message = new DxComMessage(DxComMessageType.Status);
			message.Action = "";
			message.Params.Add(invitationGeneration.Value.ToString());
			message.Params.Add(address!);
			message.Params.Add(invitationCipher.KeyId.ToString());
			if (sharedState.Name != null)
			{
				message.Attachments = new List<byte[]>();
				if (invitationCipher.Payload == null)
				{
					invitationCipher.Payload = invitationCipher.Encrypt(sharedState.Name);
				}
				message.Attachments.Add(invitationCipher.Payload);
			}
			OutgoingMessage(message);
		}

		/// <summary>
		/// Clearing the key neither bumps the generation nor sends anything. A new key gets a new
		/// generation, so replies to older invitations fail the check in HandleInvitation.
		/// </summary>
		public void SetInvitationBlob(byte[] blob)
		{
			if (ReplaceInvitationCipher(blob) && blob != null)
			{
				sharedState.Generation.Value++;
				invitationGeneration = sharedState.Generation;
				if (address != null)
				{
					SendInvitation();
				}
			}
		}

		/// <summary>
		/// Parameters are [0] status generation, [1] registered flag, [2] nonzero list generation,
		/// [3] total count and [4] offset, followed by one peer name per attachment. For example,
		/// total 5 and offset 3 with 2 attachments needs exactly 7 parameters, and offset 4 would
		/// be rejected.
		/// </summary>
		private bool HandlePeers(DxComMessage message)
		{
			SequenceNumber statusGeneration = default(SequenceNumber);
			SequenceNumber peerGeneration = default(SequenceNumber);
			if (message.Params.Count < 5 || !uint.TryParse(message.Params[0], out statusGeneration.Value) || !int.TryParse(message.Params[1], out var registeredFlag) || !uint.TryParse(message.Params[2], out peerGeneration.Value) || !int.TryParse(message.Params[3], out var totalCount) || !int.TryParse(message.Params[4], out var offset) || registeredFlag < 0 || totalCount < 0 || offset < 0 || peerGeneration.Value == 0 || (totalCount > 0 && (message.Attachments == null || message.Attachments.Count <= 0 || offset + message.Attachments.Count > totalCount || message.Params.Count != message.Attachments.Count + 5)))
			{
				LogError(6500, "NAT agent sent malformed message: {0}", message.ToString());
				return false;
			}
			if (record == null)
			{
				return false;
			}
			int comparison = record.CompareGeneration(peerGeneration);
			if (comparison < 0)
			{
				LogDebug("Received outdated na-peers message, peer_gen {0}, message gen {1}", record.CommittedGeneration.Value, peerGeneration.Value);
				return false;
			}
			record.Leader = this;
			LogDebug("Processing na-peers {0}", message);
			bool statusChanged = false;
			bool groupChanged = false;
			bool startList = false;
			// A list starts fresh when none exists yet or when this generation is newer, which
			// includes the generation-0 placeholder. Pages of an equal generation extend the
			// current list.
			if (!record.HasPeerList && record.PendingPeers == null)
			{
				LogDebug("Creating initial peer list");
				startList = true;
			}
			else if (comparison > 0)
			{
				LogDebug("Received newer peer list generation, flushing existing list");
				startList = true;
			}
			if (startList)
			{
				record.PendingPeers = new Dictionary<string, string>();
				record.PendingGeneration = peerGeneration;
				record.PendingCount = totalCount;
				statusChanged = true;
			}
			// Only a page carrying the record's reported generation counts as a reply to our
			// register, so it alone confirms registration and reports a registered-flag change.
			if (statusGeneration == record.ReportedGeneration)
			{
				if (!confirmed && record.IsSynced)
				{
					statusChanged = true;
				}
				confirmed = true;
				if (record.ActiveMember == this)
				{
					groupChanged = TakeLeadership();
					statusChanged |= groupChanged;
				}
				bool registered = registeredFlag != 0;
				if ((registered && !record.IsRegistered) || (!registered && record.IsRegistered))
				{
					record.IsRegistered = registered;
					// A synced record whose registration disagrees with availability is left.
					// record is then null, which the checks below allow for.
					if (record.IsSynced && sharedState.IsAvailable != record.IsRegistered)
					{
						if (record.IsRegistered)
						{
							LogError(6501, "NAT agent unexpectedly reported registered");
						}
						else
						{
							LogError(1001, "NAT agent refused to add us to group");
						}
						Leave();
					}
					groupChanged = true;
					statusChanged = true;
				}
			}
			int parameterIndex = 5;
			bool completed = false;
			Dictionary<string, string> previousPeers = null;
			if (record != null && record.PendingPeers != null)
			{
				if (message.Attachments != null)
				{
					foreach (byte[] attachment in message.Attachments)
					{
						// Values are decrypted with the primary key, and a decode failure stores
						// null. A repeated name overwrites its entry instead of adding a new one.
						record.PendingPeers[message.Params[parameterIndex++]] = DecodeBlob(attachment);
					}
				}
				// The list is committed once it holds PendingCount names. For example, a total of
				// 5 arriving in pages of 3 and 2 commits on the second page.
				if (record.PendingPeers.Count == record.PendingCount)
				{
					previousPeers = record.Peers;
					record.Peers = record.PendingPeers;
					record.CommittedGeneration = record.PendingGeneration;
					record.HasPeerList = true;
					record.PendingPeers = null;
					record.PendingGeneration = new SequenceNumber(0u);
					completed = true;
				}
			}
			RaiseStatusChanged(statusChanged, groupChanged);
			// Added, changed and removed entries are computed against the list that was just
			// replaced. When there was no earlier list, every entry counts as added.
			if (completed && PeersChanged != null)
			{
				List<Tuple<string, string>> added = new List<Tuple<string, string>>();
				List<Tuple<string, string>> removed = new List<Tuple<string, string>>();
				List<Tuple<string, string>> changed = new List<Tuple<string, string>>();
				foreach (KeyValuePair<string, string> peer in record.Peers)
				{
					if (previousPeers == null || !previousPeers.TryGetValue(peer.Key, out var value))
					{
						added.Add(new Tuple<string, string>(peer.Key, peer.Value));
					}
					else if (value != peer.Value)
					{
						changed.Add(new Tuple<string, string>(peer.Key, peer.Value));
					}
				}
				if (previousPeers != null)
				{
					foreach (KeyValuePair<string, string> previous in previousPeers)
					{
						if (!record.Peers.ContainsKey(previous.Key))
						{
							removed.Add(new Tuple<string, string>(previous.Key, previous.Value));
						}
					}
				}
				PeersChanged(this, added, removed, changed);
			}
			return true;
		}

		/// <summary>
		/// Parameters are [0] group id, which must equal the primary key id, [1] previous
		/// generation and [2] new generation, followed by pairs of name and kind. Kind 0 removes, 1
		/// adds and 2 changes. Attachments are indexed by event position, and removals ignore
		/// theirs.
		/// </summary>
		private bool HandleNotify(DxComMessage message)
		{
			SequenceNumber previousGeneration = default(SequenceNumber);
			SequenceNumber newGeneration = default(SequenceNumber);
			if (message.Params.Count < 3 || !System.Guid.TryParse(message.Params[0], out var groupId) || !uint.TryParse(message.Params[1], out previousGeneration.Value) || !uint.TryParse(message.Params[2], out newGeneration.Value))
			{
				LogError(6500, "NAT agent sent malformed message: {0}", message.ToString());
				return false;
			}
			int extraCount = message.Params.Count - 3;
			int eventCount = extraCount / 2;
			// Pairs must be complete. Events require differing generations and one attachment per
			// event, while an empty notice requires equal generations.
			if (extraCount % 2 != 0 || (eventCount > 0 && (previousGeneration == newGeneration || message.Attachments == null || message.Attachments.Count < eventCount)) || (eventCount == 0 && previousGeneration != newGeneration))
			{
				LogError(6500, "NAT agent sent malformed message: {0}", message.ToString());
				return false;
			}
			if (!(sharedState.Blobs[0] != null && sharedState.Blobs[0].KeyId.Equals(groupId) && record != null))
			{
				return false;
			}
			if (previousGeneration < record.CommittedGeneration)
			{
				return false;
			}
			// Changes are applied incrementally only to a complete list with nothing pending,
			// whose committed generation is not behind the notice's previous generation. Anything
			// else triggers a rebuild.
			if (record.PendingPeers == null && record.HasPeerList && previousGeneration <= record.CommittedGeneration)
			{
				List<Tuple<string, int, string>> events = new List<Tuple<string, int, string>>();
				int eventIndex = 0;
				int parameterIndex = 3;
				while (eventIndex < eventCount)
				{
					int eventKind;
					string peerName = message.Params[parameterIndex];
					// An unknown kind is logged and skipped, and the remaining events are still
					// applied.
					if (!int.TryParse(message.Params[parameterIndex + 1], out eventKind) || eventKind < 0 || eventKind > 2)
					{
						LogError(6500, "NAT agent sent malformed message: {0}", message.ToString());
					}
					else
					{
						// A removal or change for an unknown peer discards the whole notice. It
						// marks a placeholder pending list and sends a report, so a full list is
						// fetched.
						if (eventKind != 1 && !record.Peers.ContainsKey(peerName))
						{
							LogError(6502, "NAT agent sent {0} event for nonexistant member {1} of group {2}", eventKind, peerName, sharedState.Blobs[0].KeyId);
							if (record.PendingPeers == null)
							{
								record.PendingPeers = new Dictionary<string, string>();
								record.PendingGeneration = new SequenceNumber(0u);
							}
							SendReport();
							return true;
						}
						byte[] blob = ((eventKind != 0) ? message.Attachments[eventIndex] : null);
						events.Add(new Tuple<string, int, string>(peerName, eventKind, (blob == null) ? null : DecodeBlob(blob)));
					}
					eventIndex++;
					parameterIndex += 2;
				}
				List<Tuple<string, string>> added = new List<Tuple<string, string>>();
				List<Tuple<string, string>> removed = new List<Tuple<string, string>>();
				List<Tuple<string, string>> changed = new List<Tuple<string, string>>();
				foreach (Tuple<string, int, string> peerEvent in events)
				{
					string name = peerEvent.Item1;
					int kind = peerEvent.Item2;
					string value = peerEvent.Item3;
					switch (kind)
					{
					case 0:
						if (record.Peers.TryGetValue(name, out value))
						{
							removed.Add(new Tuple<string, string>(name, value));
						}
						record.Peers.Remove(name);
						break;
					case 1:
						record.Peers.Add(name, value);
						added.Add(new Tuple<string, string>(name, value));
						break;
					case 2:
						record.Peers[name] = value;
						changed.Add(new Tuple<string, string>(name, value));
						break;
					}
				}
				// The committed generation jumps to the notice's new value once every event is
				// applied.
				record.CommittedGeneration = newGeneration;
				if (PeersChanged != null)
				{
					PeersChanged(this, added, removed, changed);
				}
				return true;
			}
			// The generation-0 placeholder makes CompareGeneration return 1, so the next na-peers
			// page restarts the list.
			LogDebug("Received peer list notification with skipped sequence number or with incomplete local list, rebuilding peer list");
			if (record.PendingPeers == null)
			{
				record.PendingPeers = new Dictionary<string, string>();
				record.PendingGeneration = new SequenceNumber(0u);
			}
			SendRegister(false);
			return true;
		}

		private void RaisePeersCleared()
		{
			if (PeersChanged != null && record != null && record.Peers != null && record.Peers.Count > 0)
			{
				List<Tuple<string, string>> removed = new List<Tuple<string, string>>();
				foreach (KeyValuePair<string, string> peer in record.Peers)
				{
					removed.Add(new Tuple<string, string>(peer.Key, peer.Value));
				}
				PeersChanged(this, new Tuple<string, string>[0], removed, new Tuple<string, string>[0]);
			}
		}

		/// <summary>
		/// Every peer value is decrypted with the primary key. Errors are logged at debug level and
		/// yield null.
		/// </summary>
		private string DecodeBlob(byte[] blob)
		{
			try
			{
				return sharedState.Blobs[0].Decrypt(blob);
			}
			catch (Exception ex)
			{
				LogDebug("Error decoding NAT agent blob: {0}", ex);
				return null;
			}
		}

		/// <summary>
		/// Parameters are [0] invitation generation or empty, and [1] key id, with the encrypted
		/// invitation in the first attachment. A generation means a personal invitation, which is
		/// checked against the per-member key. Without one, the key id is matched against slot 2
		/// first and then slot 1. Unmatched keys are consumed silently.
		/// </summary>
		private bool HandleInvitation(DxComMessage message)
		{
			SequenceNumber generation = new SequenceNumber(0u);
			if (message.Params.Count < 2 || (!string.IsNullOrEmpty(message.Params[0]) && !uint.TryParse(message.Params[0], out generation.Value)) || !System.Guid.TryParse(message.Params[1], out var keyId) || message.Attachments == null || message.Attachments.Count < 1)
			{
				LogError(6500, "NAT agent sent malformed message: {0}", message.ToString());
				return false;
			}
			bool secondary = false;
			bool personal;
			BlobCipher cipher;
			if (!string.IsNullOrEmpty(message.Params[0]))
			{
				if (invitationCipher == null || !keyId.Equals(invitationCipher.KeyId) || invitationGeneration != generation)
				{
					return true;
				}
				secondary = false;
				personal = true;
				cipher = invitationCipher;
			}
			else
			{
				if (sharedState.Blobs[2] != null && keyId.Equals(sharedState.Blobs[2].KeyId))
				{
					cipher = sharedState.Blobs[2];
					secondary = false;
				}
				else
				{
					if (sharedState.Blobs[1] == null || !keyId.Equals(sharedState.Blobs[1].KeyId))
					{
						return true;
					}
					cipher = sharedState.Blobs[1];
					secondary = true;
				}
				personal = false;
			}
			string invitation = null;
			try
			{
				invitation = cipher.Decrypt(message.Attachments[0]);
			}
			catch (Exception ex)
			{
				LogError(6503, "Error decoding NAT invitation blob: {0}", ex);
			}
			// A personal key is single-use: it is cleared even when decryption failed.
			if (personal)
			{
				SetInvitationBlob(null);
			}
			if (invitation != null && InvitationReceived != null)
			{
				InvitationReceived(this, secondary, personal, invitation);
			}
			return true;
		}

		/// <summary>
		/// Debug entries always use event id 10000.
		/// </summary>
		private void LogDebug(string format, params object[] args)
		{
			if (debugLogging && LogSink != null)
			{
				LogSink(10000, DxComLogSeverity.Debug, format, args);
			}
		}

		private void LogInfo(int eventId, string format, params object[] args)
		{
			if (LogSink != null)
			{
				LogSink(eventId, DxComLogSeverity.Information, format, args);
			}
		}

		private void LogWarning(int eventId, string format, params object[] args)
		{
			if (LogSink != null)
			{
				LogSink(eventId, DxComLogSeverity.Warning, format, args);
			}
		}

		private void LogError(int eventId, string format, params object[] args)
		{
			if (LogSink != null)
			{
				LogSink(eventId, DxComLogSeverity.Error, format, args);
			}
		}

		/// <summary>
		/// This combines the gates of the per-severity helpers, so Debug entries are dropped while
		/// debugLogging is false.
		/// </summary>
		private void Log(int eventId, DxComLogSeverity severity, string format, object[] args)
		{
			if (severity != DxComLogSeverity.Debug || debugLogging)
			{
				if (LogSink != null)
				{
					LogSink(eventId, severity, format, args);
				}
			}
		}

		private void LogException(Exception exception)
		{
			LogError(1001, "Caught exception: {0}", exception.ToString());
		}

		/// <summary>
		/// Key is the registry key, RefCount counts the live members using this state, and
		/// Generation is the one counter that stamps every request and invitation from those
		/// members.
		/// </summary>
		private sealed class SharedGroupState : IDisposable
		{
			public object Key;
			public int RefCount;
			public bool IsAvailable;
			public string Name;
			public string SecondaryName;
			public BlobCipher[] Blobs;
			public SequenceNumber Generation;
			public Dictionary<Guid, GroupRecord> Records;

			public SharedGroupState(object key) {
				Key = key;
				Records = new();
				Blobs = new BlobCipher[3];
			}

			~SharedGroupState() => Dispose(false);

			public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

			private void Dispose(bool disposing) {
				Key = null;
				for (int i = 0; i < Blobs.Length; i++) {
					if (Blobs[i] != null) { Blobs[i].Dispose(); Blobs[i] = null; }
				}
			}
		}

		/// <summary>
		/// LeaderAddress is fixed by the first member to take leadership. ActiveMember is the
		/// member allowed to send a full register. Peers and CommittedGeneration hold the accepted
		/// list, while PendingPeers, PendingGeneration and PendingCount hold a list still being
		/// assembled.
		/// </summary>
		private class GroupRecord
		{
			public System.Guid GroupId;

			public string LeaderAddress;

			public bool IsDirect;

			public bool IsRegistered;

			public bool IsSynced;

			public SequenceNumber ReportedGeneration;

			public PeerGroupMember ActiveMember;

			public bool HasPeerList;

			public SequenceNumber CommittedGeneration;

			public Dictionary<string, string> Peers;

			public SequenceNumber PendingGeneration;

			public Dictionary<string, string> PendingPeers;

			public int PendingCount;

			public HashSet<PeerGroupMember> Members;

			public PeerGroupMember Leader;

			public GroupRecord()
			{
				Peers = new Dictionary<string, string>();
				Members = new HashSet<PeerGroupMember>();
				IsSynced = true;
			}

			/// <summary>
			/// Clears the peer dictionary in place, unlike ResetPeers, which swaps in a new one.
			/// </summary>
			public void Reset()
			{
				HasPeerList = false;
				CommittedGeneration = new SequenceNumber(0u);
				Peers.Clear();
				PendingGeneration = new SequenceNumber(0u);
				PendingPeers = null;
				PendingCount = 0;
			}

			/// <summary>
			/// A pending placeholder with generation 0 makes every generation look newer and
			/// returns 1. A pending list or a committed list compares against its own generation.
			/// With neither, any generation counts as current and returns 0.
			/// </summary>
			public int CompareGeneration(SequenceNumber generation)
			{
				if (PendingPeers != null)
				{
					if (PendingGeneration.Value == 0) { return 1; }
					return generation.CompareTo(PendingGeneration);
				}
				if (HasPeerList) { return generation.CompareTo(CommittedGeneration); }
				return 0;
			}

			public void ResetPeers()
			{
				HasPeerList = false;
				CommittedGeneration = new SequenceNumber(0u);
				Peers = new Dictionary<string, string>();
				PendingPeers = null;
				PendingGeneration = new SequenceNumber(0u);
				PendingCount = 0;
			}
		}

		public delegate void StatusChangedHandler(PeerGroupMember member, PeerGroupMember.GroupStatus status);

		public delegate void InvitationReceivedHandler(PeerGroupMember member, bool secondary, bool personal, string invitation);

		public delegate void OutgoingMessageHandler(DxComMessage message);

		/// <summary>
		/// Each tuple is a peer name and its decrypted value, which may be null when decoding
		/// failed. Removals from na-notify carry the value that was removed.
		/// </summary>
		public delegate void PeersChangedHandler(PeerGroupMember member, IEnumerable<Tuple<string, string>> added, IEnumerable<Tuple<string, string>> removed, IEnumerable<Tuple<string, string>> changed);

		public delegate void LogHandler(int eventId, DxComLogSeverity severity, string format, params object[] args);
	}
}
