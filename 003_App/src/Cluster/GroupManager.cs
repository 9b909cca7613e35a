/*
 * Binds the local cluster endpoints as DTLS listeners, keeps the table of configured peer members
 * and their public-key hashes, and sends status traffic to those members. Configure creates the
 * local member and then calls ApplyLocalBindings, which compares the requested local addresses
 * with the current bindings array, reuses, opens or retires channel sessions, joins IPv6 multicast
 * groups and rebinds the local candidates to the new array. SetGroupMembers rebuilds the peer
 * member table, and UpdateKeys keeps associationsByKey in step with it; VerifyPeerKey looks up
 * that index when a DTLS handshake presents a certificate. The shared tables are guarded by
 * stateLock, and several private helpers expect the caller to hold it already. Readiness is true
 * only while every member, the local one included, is at SecurityLevel 3.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Cluster {
	public sealed partial class GroupManager : IDisposable {
			/// <summary>
			/// Reconfigure the local bindings.
			/// </summary>
			private void ApplyLocalBindings( IEnumerable<ClusterNode> nodes, Guid protocolId, DxComCipherConfig encryption ) {
				// Endpoints that got a new session in this pass, so two nodes cannot open two
				// listeners on the same endpoint. This matters most for a wildcard endpoint that
				// several nodes share.
				HashSet<System.Net.IPEndPoint> added = new HashSet<System.Net.IPEndPoint>();
				// Local endpoints of old bindings that are no longer in use. They decide which old
				// servers are retired and whether the primary link lost its endpoint.
				HashSet<System.Net.IPEndPoint> removed = new HashSet<System.Net.IPEndPoint>();
				// New sessions. The finally block disposes any server still listed here, so
				// listeners opened before an exception are released. The success path empties the
				// list once the sessions are in use.
				List<ChannelSession> created = new List<ChannelSession>();
				List<ChannelSession> active = new List<ChannelSession>();
				// Channels to dispose in the finally block, after stateLock has been released.
				List<Channel> obsolete = new List<Channel>();
				
				// Configure must have created the local member before this runs.
				Trace.Assert( localMember != null );
				try {
					// The first pass flattens nodes and their one level of aliases into localNodes
					// and keeps only the first entry for each endpoint. For example, a node A with
					// aliases B and A yields A and B, and the second A is logged with 6201.
					HashSet<System.Net.IPEndPoint> seen = new HashSet<System.Net.IPEndPoint>();
					List<ClusterNode> localNodes = new List<ClusterNode>();
					foreach( ClusterNode node in nodes ) {
						if( seen.Contains( node.EndPoint ) )
							LogWarning( 6201, "Local address {0} specified multiple times", node.EndPoint ); else {
							seen.Add( node.EndPoint );
							localNodes.Add( node );
						}
						// Aliases are examined even when their parent node was a duplicate. An
						// alias that has its own aliases is skipped and logged with 6246.
						if( node.Members != null ) {
							foreach( ClusterNode alias in node.Members ) {
								if( alias.Members != null && alias.Members.Length != 0 )
									LogWarning( 6246, "Local address {0} alias {1} has nested aliases", node.EndPoint, alias.EndPoint ); else if( seen.Contains( alias.EndPoint ) )
									LogWarning( 6201, "Local address {0} specified multiple times", alias.EndPoint ); else {
									seen.Add( alias.EndPoint );
									localNodes.Add( alias );
								}
							}
						}
					}
					// The second pass reuses an existing session bound to the node's endpoint, or
					// creates an unbound unicast session for it. It also makes sure a multicast
					// session exists for the node's wildcard endpoint.
					foreach( ClusterNode node in localNodes ) {
						System.Net.IPEndPoint wildcard;
						bool found = false;
						if( bindings != null ) {
							foreach( ChannelSession existing in bindings ) {
								// A session whose Server is null, for example one whose earlier
								// bind failed, is not reused. A fresh session is created instead,
								// so the bind is tried again.
								if( existing.LocalEndPoint.Equals( node.EndPoint ) && existing.Server != null ) {
									if( !active.Contains( existing ) ) active.Add( existing );
									existing.GroupAddress = node.ForwardAddress;
									existing.IsEnabled = node.IsEnabled;
									found = true;
									break;
								}
							}
						}
						// The check on added stops a second new session for an endpoint that
						// another node already claimed in this pass.
						if( !found && !added.Contains( node.EndPoint ) ) {
							added.Add( node.EndPoint );
							ChannelSession newSession = new ChannelSession( this );
							newSession.LocalEndPoint = node.EndPoint;
							newSession.BindAddress = node.BindAddress;
							newSession.GroupAddress = node.ForwardAddress;
							newSession.IsMulticast = false;
							newSession.IsEnabled = node.IsEnabled;
							created.Add( newSession );
							active.Add( newSession );
						}
						// When GetWildcardEndPoint returns an endpoint, one multicast session is
						// shared by every node that maps to it. An existing multicast session with
						// that endpoint is kept rather than replaced.
						wildcard = GetWildcardEndPoint( node.EndPoint );
						// A reused multicast session is not put into added, so later nodes search
						// the bindings again. The active.Contains check keeps that session from
						// being listed twice.
						if( wildcard != null && !added.Contains( wildcard ) ) {
							bool create = true;
							if( bindings != null ) {
								foreach( ChannelSession existingMulticast in bindings ) {
									if( existingMulticast.IsMulticast && existingMulticast.LocalEndPoint.Equals( wildcard ) ) {
										if( !active.Contains( existingMulticast ) ) active.Add( existingMulticast );
										create = false;
										break;
									}
								}
							}
							if( create ) {
								added.Add( wildcard );
								ChannelSession multicastSession = new ChannelSession( this );
								multicastSession.LocalEndPoint = wildcard;
								multicastSession.BindAddress = wildcard.Address;
								multicastSession.IsMulticast = true;
								created.Add( multicastSession );
								active.Add( multicastSession );
							}
						}
					}
					// The third pass links each alias session to the first active session on its
					// node's endpoint. It sets the alias's Parent, and it sets the parent's
					// Aliases to an array, or to null when the node has no bound aliases.
					foreach( ClusterNode node in localNodes ) {
						ChannelSession parent = null;
						foreach( ChannelSession candidate in active ) {
							if( candidate.LocalEndPoint.Equals( node.EndPoint ) ) {
								parent = candidate;
								break;
							}
						}
						if( parent != null ) {
							List<ChannelSession> aliases = new List<ChannelSession>();
							if( node.Members != null ) {
								foreach( ClusterNode alias in node.Members ) {
									foreach( ChannelSession aliasSession in active ) {
										if( aliasSession.LocalEndPoint.Equals( alias.EndPoint ) ) {
											aliasSession.Parent = parent;
											aliases.Add( aliasSession );
											break;
										}
									}
								}
							}
							parent.Aliases = aliases.Count == 0 ? null : aliases.ToArray();
						}
					}
					// primaryLost is set when a dropped unicast binding, or a new one that fails
					// to bind, is the local endpoint of the active candidate's primary link. This
					// forces the restart path further down.
					bool primaryLost = false;
					if( bindings != null ) {
						foreach( ChannelSession old in bindings ) {
							// removed deduplicates by endpoint, so several old sessions on one
							// endpoint are counted once.
							if( !active.Contains( old ) && !removed.Contains( old.LocalEndPoint ) ) {
								removed.Add( old.LocalEndPoint );
								if( !old.IsMulticast && localMember.ActiveCandidate != null && localMember.ActiveCandidate.Links != null &&
									localMember.ActiveCandidate.PrimaryLink != null && localMember.ActiveCandidate.PrimaryLink.Session.LocalEndPoint.Equals( old.LocalEndPoint ) ) primaryLost = true;
							}
						}
					}
					foreach( ChannelSession session in created ) {
						try {
							DxComDtlsEndpoint server;
							if( !session.IsMulticast ) {
								System.Net.IPEndPoint normalized = NormalizeEndPoint( session.LocalEndPoint );
								if( normalized.Address.Equals( System.Net.IPAddress.Any ) || normalized.Address.Equals( System.Net.IPAddress.IPv6Any ) )
									throw new Exception( "Refusing to use generic address for group communication" );
							}
							server = DxComDtlsEndpoint.CreateListener( session.LocalEndPoint.Address, session.LocalEndPoint.Port, session.BindAddress, false, encryption, true );
							if( !session.IsMulticast ) {
								// Buffer sizes apply only to unicast listeners, and a failure to
								// set them is ignored. Multicast listeners keep their default
								// sizes.
								try {
									server.RxBufferSize = receiveBufferSize;
								} catch {
								}
								try {
									server.TxBufferSize = sendBufferSize;
								} catch {
								}
							}
							server.ReceiveBufferOverrun += OnReceiveOverrun;
							server.StatusPacketHandler += ProcessInbound;
							server.DebugLogger = LogDtls;
							server.EncapPacketIntercept = logHandler;
							// Only unicast listeners report lost connections and create
							// associations, so a multicast listener never starts a DTLS
							// association.
							if( !session.IsMulticast ) {
								server.ConnectionLost += OnEndpointClosed;
								server.CreateAssociation = CreateConnection;
							}
							// Server is assigned only after setup completes. Later passes treat a
							// session with a null Server as unbound.
							session.Server = server;
						} catch( Exception error ) {
							LogDebug( 6202, "Failed to bind local address {0}: {1}", session.LocalEndPoint.ToString(), error.Message );
							if( !session.IsMulticast && localMember.ActiveCandidate != null && localMember.ActiveCandidate.Links != null &&
								localMember.ActiveCandidate.PrimaryLink != null && localMember.ActiveCandidate.PrimaryLink.Session.LocalEndPoint.Equals( session.LocalEndPoint ) ) primaryLost = true;
							session.LastError = error;
						}
					}
					// Reused sessions get the new cipher configuration. If that fails, the server
					// is disposed at once and the session becomes unbound, with the error kept in
					// LastError.
					foreach( ChannelSession session in active ) {
						if( !created.Contains( session ) && session.Server != null ) {
							try {
								session.Server.SetCipherConfig( encryption );
							} catch( Exception error ) {
								LogDebug( 6253, "Failed to reconfigure DTLS keys on {0}: {1}", session.LocalEndPoint.ToString(), error.Message );
								session.Server.Dispose();
								session.Server = null;
								session.LastError = error;
							}
						}
					}
					// Collects, per port, the multicast groups wanted by bound IPv6 unicast
					// sessions that have a group address. The multicast session on that same port
					// joins these groups further down.
					Dictionary<int,HashSet<System.Net.IPAddress>> groupsByPort = new Dictionary<int,HashSet<System.Net.IPAddress>>();
					foreach( ChannelSession session in active ) {
						if( session.Server == null || session.IsMulticast || session.LocalEndPoint.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 || session.GroupAddress == null ) continue;
						HashSet<System.Net.IPAddress> groups;
						// A group without a scope id takes the scope of the local address. For
						// example, group ff02::1 on local address fe80::1%3 becomes ff02::1%3 when
						// GetScopeId returns 3. If the scope cannot be found, the group address is
						// cleared.
						if( session.GroupAddress != null && session.LocalEndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !AppFiles.HasScopeId( session.GroupAddress ) ) {
							long scopeId = AppFiles.GetScopeId( session.LocalEndPoint.Address, true );
							if( scopeId >= 0 ) session.GroupAddress = new System.Net.IPAddress( session.GroupAddress.GetAddressBytes(), scopeId ); else {
								LogDebug( 6252, "Failed to configure multicast on {0} using group {1}: {2}", session.LocalEndPoint, session.GroupAddress, "unable to determin scope" );
								session.GroupAddress = null;
							}
						}
						if( !groupsByPort.TryGetValue( session.LocalEndPoint.Port, out groups ) ) {
							groups = new HashSet<System.Net.IPAddress>();
							groupsByPort.Add( session.LocalEndPoint.Port, groups );
						}
						groups.Add( session.GroupAddress );
					}
					// Compares the groups each bound IPv6 multicast session has joined with the
					// groups wanted on its port. For example, with joined {G1,G2} and wanted
					// {G2,G3}: G2 is kept without a call, G3 is joined and G1 is left.
					foreach( ChannelSession session in active ) {
						if( session.Server == null || !session.IsMulticast || session.LocalEndPoint.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 ) continue;
						HashSet<System.Net.IPAddress> wanted;
						if( !groupsByPort.TryGetValue( session.LocalEndPoint.Port, out wanted ) ) wanted = new HashSet<System.Net.IPAddress>();
						HashSet<System.Net.IPAddress> stale = new HashSet<System.Net.IPAddress>();
						if( session.JoinedGroups != null ) stale.UnionWith( session.JoinedGroups );
						List<System.Net.IPAddress> joined = new List<System.Net.IPAddress>();
						foreach( System.Net.IPAddress group in wanted ) {
							// A group that fails to join is left out of joined. It is therefore
							// not counted as joined and is tried again on the next pass.
							if( !stale.Remove( group ) ) {
								try {
									session.Server.SetIPv6Multicast( group, true );
								} catch( Exception error ) {
									LogDebug( 6252, "Failed to configure multicast on {0} using group {1}: {2}", session.LocalEndPoint, group, error.Message );
									continue;
								}
							}
							joined.Add( group );
						}
						foreach( System.Net.IPAddress group in stale ) {
							try {
								session.Server.SetIPv6Multicast( group, false );
							} catch( Exception error ) {
								LogException( error );
							}
						}
						// JoinedGroups is null, not an empty array, when nothing is joined.
						session.JoinedGroups = null;
						if( joined.Count > 0 ) session.JoinedGroups = joined.ToArray();
					}
					// A restart is needed when the protocol id changed, the local member has no
					// active candidate or links, or the primary endpoint was lost. The worker is
					// stopped here and started again further down.
					bool restart = false;
					if( clientId != protocolId || localMember.ActiveCandidate == null ||
						localMember.ActiveCandidate.Links == null || primaryLost ) {
						restart = true;
						if( worker != null ) ShutdownWorker();
					}
					// Old servers on removed endpoints are detached from their sessions and queued
					// for disposal in the finally block, so they are never disposed while
					// stateLock is held.
					if( bindings != null ) {
						foreach( ChannelSession old in bindings ) {
							if( !removed.Contains( old.LocalEndPoint ) || old.Server == null ) continue;
							obsolete.Add( ( Channel )old.Server );
							old.Server = null;
						}
					}
					// Rebuilds the map from each bound channel to its session from the active set
					// only.
					channelByTransport.Clear();
					if( active.Count > 0 ) {
						foreach( ChannelSession session in active ) if( session.Server != null ) channelByTransport.Add( ( Channel )session.Server, session );
						// Once the new sessions are stored in the active set, they must not be
						// disposed by the finally block. Every created session is also in active,
						// so when active is empty, created is empty too.
						created.Clear();
					}
					// Builds the new bindings order. Top-level sessions come first, in localNodes
					// order, each adding one normalized address to advertise. Then come the bound
					// sessions that no listed session Covers. Candidate binding relies on this
					// order.
					List<ChannelSession> ordered = new List<ChannelSession>();
					List<AddressEntry> addresses = new List<AddressEntry>();
					HashSet<System.Net.IPEndPoint> listed = new HashSet<System.Net.IPEndPoint>();
					foreach( ClusterNode node in localNodes ) {
						foreach( ChannelSession session in active ) {
							// Alias sessions are skipped here. They reach the list below only if
							// no top-level session Covers them.
							if( session.Parent == null && session.LocalEndPoint.Equals( node.EndPoint ) && !ordered.Contains( session ) ) {
								System.Net.IPEndPoint normalized = NormalizeEndPoint( session.LocalEndPoint );
								if( !listed.Contains( normalized ) ) {
									listed.Add( normalized );
									AddressEntry entry = new AddressEntry();
									entry.EndPoint = NormalizeEndPoint( normalized );
									addresses.Add( entry );
								}
								ordered.Add( session );
								break;
							}
						}
					}
					foreach( ChannelSession session in channelByTransport.Values ) {
						bool covered = false;
						foreach( ChannelSession known in ordered ) {
							if( known.Covers( session ) ) {
								covered = true;
								break;
							}
						}
						if( !covered ) ordered.Add( session );
					}
					// When nothing could be bound, a placeholder session on IPAddress.Any port 0
					// stands in. This way bindings and the advertised address list are never
					// empty.
					if( ordered.Count == 0 ) {
						ChannelSession placeholder = new ChannelSession( this );
						placeholder.LocalEndPoint = new System.Net.IPEndPoint( System.Net.IPAddress.Any, 0 );
						placeholder.BindAddress = System.Net.IPAddress.Broadcast;
						placeholder.IsPlaceholder = true;
						AddressEntry placeholderEntry = new AddressEntry();
						placeholderEntry.EndPoint = placeholder.LocalEndPoint;
						ordered.Add( placeholder );
						addresses.Add( placeholderEntry );
					}
					// The old bindings array is replaced here. Its retired servers live on only in
					// obsolete.
					bindings = ordered.ToArray();
					// When the advertised addresses change, the local member is reconciled and
					// every other member's entry is marked dirty.
					if( !localMember.MatchesAddresses( addresses ) ) {
						ReconcileAddresses( localMember, addresses, true );
						foreach( Member member in membersByName.Values ) if( member != localMember ) MarkEntryDirty( member );
					}
					// Every Index is reset to -1. Each local candidate then binds to the new
					// array, and its single link's session takes the candidate's position as its
					// Index.
					if( bindings != null ) {
						foreach( ChannelSession session in bindings ) session.Index = -1;
					}
					if( localMember.Candidates != null ) {
						for( int index = 0; index < localMember.Candidates.Length; index++ ) {
							( ( Attachable )localMember.Candidates[index] ).Bind( bindings );
							if( localMember.Candidates[index].Links != null ) {
								Trace.Assert( localMember.Candidates[index].Links.Length == 1 );
								localMember.Candidates[index].Links[0].Session.Index = index;
							}
						}
					}
					// For bound unicast sessions, a top-level session's Index must equal its
					// position in bindings. An alias session takes its parent's Index.
					if( bindings != null ) {
						for( int index = 0; index < bindings.Length; index++ ) {
							ChannelSession session = bindings[index];
							if( session.IsMulticast || session.Server == null ) continue;
							if( session.Parent == null )
								Trace.Assert( bindings[index].Index == index ); else {
								Trace.Assert( session.Index == -1 );
								session.Index = session.Parent.Index;
							}
						}
					}
					// The local key set is the public-key hash of the configured certificate, or
					// null when there is no certificate.
					byte[][] keys = null;
					if( encryption != null && encryption.Certificate != null ) keys = new byte[][] {DxComSecurityContext.GetPublicKeyHash( encryption.Certificate ) };
					localMember.Keys = keys;
					// A member moves to level 3 when both it and the local member have keys. For a
					// remote member, idle links are then reset, and a reset of its primary link
					// forces a restart. A member at level 3 that loses keys drops to 2 if local or
					// 1 if remote, and forces a restart if it had a primary link.
					foreach( Member member in membersByName.Values ) {
						if( member.Keys != null && keys != null ) {
							if( member.SecurityLevel < 3 ) {
								member.SecurityLevel = 3;
								if( member != localMember ) restart |= ActivateChannels( member );
							}
						} else if( member.SecurityLevel == 3 ) {
							member.SecurityLevel = ( member == localMember ) ? 2 : 1;
							restart |= ( member.ActiveCandidate != null && member.ActiveCandidate.PrimaryLink != null );
						}
					}
					UpdateReadiness();
					hasActiveChannels = false;
					if( bindings != null ) {
						foreach( ChannelSession session in bindings ) if( session.IsActive() ) hasActiveChannels = true;
					}
					// DetachAll can also ask for a restart. The candidates are then bound to the
					// final bindings array.
					restart |= DetachAll();
					if( localMember.Candidates != null ) {
						foreach( Candidate candidate in localMember.Candidates ) ( ( Attachable )candidate ).Bind( bindings );
					}
					// clientId changes only here, so the restart check above compared against the
					// previous protocol id.
					clientId = protocolId;
					allowsForeignGroups = ( clientId != GetProtocolId() );
					// The scheduler is refilled with every bound server. The polling thread is
					// created only once and then reused. A restart resets the formation timers and
					// probes at once; otherwise formation is simply scheduled.
					if( addresses.Count > 0 ) {
						scheduler.Clear();
						if( bindings != null )
							foreach( ChannelSession session in bindings )
								if( session.Server != null ) scheduler.AddEndpoint( session.Server );
						if( worker == null ) {
							System.Threading.Thread thread = new System.Threading.Thread( PollTransport );
							thread.Start();
							worker = thread;
						}
						if( restart ) {
							ResetFormationTimers();
							ResetFormationRound();
							StartProbeTimer( 0 );
						} else ScheduleFormation( 0 );
					}
					// Discovery and heartbeat state restart against the new bindings when those
					// components exist.
					if( bindings != null ) {
						if( natAgents != null ) {
							ResetNatAgents( true );
							StartNatDiscovery();
						}
						if( discovery != null || heartbeat != null ) SchedulePoll();
					}
					NotifyEndpointStatus();
					OnStateChanged();
				} finally {
					// On an exception, the new sessions are still in created, and their servers
					// are disposed with the retired ones. stateLock is released during disposal,
					// so other threads may change state before this method returns. The caller
					// must hold the lock, or Monitor.Exit throws.
					foreach( ChannelSession unused in created ) if( unused.Server != null ) obsolete.Add( ( Channel )unused.Server );
					if( obsolete.Count > 0 ) {
						System.Threading.Monitor.Exit( stateLock );
						try {
							foreach( Channel channel in obsolete ) channel.Dispose();
						} finally {
							System.Threading.Monitor.Enter( stateLock );
						}
					}
				}
			}
			/// <summary>
			/// Start reconfiguration
			/// </summary>
			public void BeginReconfig( string identifier ) {
				// Open reconfiguration identifiers form a set. Adding one that is already open is
				// logged and fails an assertion.
				lock( stateLock ) {
					if( !excludedNames.Add( identifier ) ) {
						LogException( new Exception( string.Format( "StartReconfig() called with preexisting identifier {0}", identifier ) ) );
						Trace.Assert( false );
					}
				}
			}
			/// <summary>
			/// Finish reconfiguration
			/// </summary>
			public void EndReconfig( string identifier ) {
				lock( stateLock ) {
					// Removing an identifier that is not open is logged and fails an assertion.
					// When the last one closes and a local member exists, reevaluation is
					// requested.
					if( !excludedNames.Remove( identifier ) ) {
						LogException( new Exception( string.Format( "FinishReconfig() called with missing identifier {0}", identifier ) ) );
						Trace.Assert( false );
					}
					if( excludedNames.Count == 0 && localMember != null ) RequestReevaluation();
				}
			}
			/// <summary>
			/// The default empty Guid means the default protocol id.
			/// </summary>
			public void Configure( string name, IEnumerable<ClusterNode> nodes, Guid protocolId = new Guid(), DxComCipherConfig encryption = null ) {
				if( protocolId.Equals( System.Guid.Empty ) ) protocolId = GetProtocolId();
				lock( stateLock ) {
					// A change of local name or protocol id stops the group first. Formation is
					// restarted only when a local member already exists.
					if( ( localMember != null && localMember.Name != name ) || protocolId != clientId ) {
						TryStop( false, false );
						if( localMember != null ) BeginFormation();
					}
					// The local member starts configured, in the group and acknowledged at
					// SecurityLevel 2. ApplyLocalBindings raises it to 3 if a certificate is
					// supplied.
					if( localMember == null ) {
						localMember = new Member( name, this );
						localMember.Name = name;
						localMember.IsConfigured = true;
						localMember.InGroup = true;
						localMember.Acknowledged = true;
						localMember.SecurityLevel = 2;
						localMember.IsJoined = false;
						membersByName.Add( localMember.Name, localMember );
						UpdateMemberIndex();
					}
					// Reconfiguring after disposal clears counters, flags and routes, and unblocks
					// context creation on servers that are still bound.
					if( isDisposed ) {
						isDisposed = false;
						retryAttempts = 0;
						IncrementSequence();
						ResetMemberCounters();
						ClearActiveFlags();
						ClearStateFlags();
						ClearRoutes();
						if( bindings != null ) {
							foreach( ChannelSession session in bindings ) if( session.Server != null ) session.Server.ContextCreationBlocked = false;
						}
					}
					stopRequested = false;
					// Clears stopRequested, then wakes any thread waiting on stateLock before the
					// bindings are applied.
					System.Threading.Monitor.PulseAll( stateLock );
					ApplyLocalBindings( nodes, protocolId, encryption );
				}
			}
			/// <summary>
			/// The member's keys are cleared and then passed back to UpdateKeys, so every key
			/// counts as newly added and is entered into associationsByKey.
			/// </summary>
			private void AddMember( Member member ) {
				membersByName.Add( member.Name, member );
				RemoveEntry( member );
				byte[][] keys = member.Keys;
				member.Keys = null;
				UpdateKeys( member, keys, false );
				RegisterEntry( member );
				UpdateReadiness();
			}
			/// <summary>
			/// Drops the member from the table and clears the leader and pending form if they point
			/// to it. UpdateKeys runs with removing set, so the member's keys leave the index and
			/// readiness is not lowered.
			/// </summary>
			private void RemoveMember( Member member ) {
				Trace.Assert( member != localMember );
				Trace.Assert( membersByName[member.Name] == member );
				membersByName.Remove( member.Name );
				UnlinkEntry( member );
				member.Form = null;
				if( currentLeader == member ) {
					currentLeader = null;
					currentForm = null;
				}
				if( pendingForm == member ) {
					pendingForm = null;
					pendingFormPacket = null;
				}
				UpdateKeys( member, null, true );
				clusterContext.UpdateMember( member );
			}
			/// <summary>
			/// Resets each idle link that has no peer and targets its own candidate. Returns true
			/// when one of those links was the primary link of the member's active candidate.
			/// </summary>
			private bool ActivateChannels( Member member ) {
				bool primaryReset = false;
				if( member.Candidates != null ) {
					foreach( Candidate candidate in member.Candidates ) {
						if( candidate.Links != null ) {
							foreach( Link link in candidate.Links ) {
								if( link.Target == candidate && link.IsIdle() && link.Peer == null ) {
									link.Reset();
									if( link == candidate.PrimaryLink && candidate == member.ActiveCandidate ) primaryReset = true;
								}
							}
						}
					}
				}
				return primaryReset;
			}
			private void CloseSession( DtlsPeer peer, bool abort ) {
				// The member's Session is cleared only when it is this peer, so a newer session is
				// left in place.
				if( abort ) peer.Abort(); else peer.Close();
				if( peer.Member != null ) {
					if( peer.Member.Session == peer ) {
						peer.Member.Session = null;
						clusterContext.UpdateMember( peer.Member );
					}
					peer.Member = null;
				}
			}
			/// <summary>
			/// Configure member to use the given pubkey set.
			/// Must hold object lock.
			/// </summary>
			private void UpdateKeys( Member member, byte[][] keys, bool removing ) {
				// Keys are compared by content through ByteComparer, and an empty array counts as
				// null. For example, old {K1,K2} and new {K2,K3} give removed K1 and added K3.
				Trace.Assert( member != localMember );
				List<byte[]> addedKeys = new List<byte[]>();
				List<byte[]> removedKeys = new List<byte[]>();
				if( keys != null && keys.Length == 0 ) keys = null;
				if( keys == null && member.Keys == null ) return;
				HashSet<byte[]> newKeys,oldKeys;
				if( member.Keys != null ) oldKeys = new HashSet<byte[]>(member.Keys, ByteComparer); else oldKeys = new HashSet<byte[]>(ByteComparer);
				if( keys != null ) newKeys = new HashSet<byte[]>(keys, ByteComparer); else newKeys = new HashSet<byte[]>(ByteComparer);
				foreach( byte[] key in oldKeys ) if( !newKeys.Contains( key ) ) removedKeys.Add( key );
				foreach( byte[] key in newKeys ) if( !oldKeys.Contains( key ) ) addedKeys.Add( key );
				member.Keys = keys;
				// Keys present with an existing session raise the member to level 3, and readiness
				// becomes true once no member is below level 3. Losing keys outside removal lowers
				// the level and clears readiness.
				if( keys != null && HasSession() ) {
					member.SecurityLevel = 3;
					if( ActivateChannels( member ) ) StartProbeTimer( 0 );
					bool pending = false;
					foreach( Member other in membersByName.Values ) if( other.SecurityLevel < 3 ) {
						pending = true;
						break;
					}
					if( !pending ) SetReady( true );
				} else if( !removing ) {
					if( member.SecurityLevel == 3 ) member.SecurityLevel = ( member == localMember ) ? 2 : 1;
					SetReady( false );
				}
				List<DtlsPeer> closing = new List<DtlsPeer>();
				// The member is removed from each dropped key's record. If the record is now
				// empty, it leaves the index and all its peers close; otherwise only this member's
				// peers close. Links whose peer used the record are invalidated.
				foreach( byte[] key in removedKeys ) {
					KeyRecord record;
					bool known = associationsByKey.TryGetValue( key, out record );
					if( known ) {
						record.Members.Remove( member );
						if( record.IsEmpty() ) associationsByKey.Remove( key );
						foreach( DtlsPeer peer in record.Peers ) if( peer.Member == member || record.IsEmpty() ) {
							closing.Add( peer );
							if( peer.Link != null ) peer.Link.Invalidate();
						}
						if( !record.IsEmpty() && !removing && member.Candidates != null ) {
							foreach( Candidate candidate in member.Candidates ) if( candidate.Links != null ) {
								foreach( Link link in candidate.Links ) if( link.Peer != null && link.Peer.KeyInfo == record ) link.Invalidate();
							}
						}
					}
				}
				foreach( byte[] key in addedKeys ) {
					KeyRecord record;
					if( !associationsByKey.TryGetValue( key, out record ) ) {
						record = new KeyRecord( key );
						associationsByKey.Add( key, record );
					}
					record.Members.Add( member );
				}
				// Peers are aborted only after the key bookkeeping is done.
				foreach( DtlsPeer peer in closing ) CloseSession( peer, true );
			}
			/// <summary>
			/// Configure group membership
			/// </summary>
			public void SetGroupMembers( IEnumerable<ClusterDefinition> definitions ) {
				// Takes stateLock around the whole rebuild.
				lock( stateLock ) {
					SetGroupMembersCore( definitions );
				}
			}
			/// <summary>
			/// Prepare group membership array
			/// </summary>
			private void SetGroupMembersCore( IEnumerable<ClusterDefinition> definitions ) {
				// The local name is skipped. A repeated name throws before any state changes.
				// Endpoints are normalized and deduplicated, and ports from 1 to 65535 are
				// collected for beaconPorts.
				if( localMember == null ) throw new Exception( "Must set identity before configuring group members" );
				HashSet<int> ports = new HashSet<int>();
				Dictionary<string,ClusterDefinition> byName = new Dictionary<string,ClusterDefinition>();
				foreach( ClusterDefinition definition in definitions ) {
					if( definition.Name == localMember.Name ) continue;
					if( byName.ContainsKey( definition.Name ) ) throw new Exception( "Group member specified multiple times: " + definition.Name );
					List<System.Net.IPEndPoint> endPoints = new List<System.Net.IPEndPoint>();
					foreach( System.Net.IPEndPoint endPoint in definition.Endpoints ) {
						System.Net.IPEndPoint normalized = NormalizeEndPoint( endPoint );
						if( endPoints.Contains( normalized ) )
							LogWarning( 6203, "Address {0}/{1} specified multiple times", definition.Name, normalized.ToString() ); else endPoints.Add( normalized );
						if( endPoint != null && endPoint.Port > 0 && endPoint.Port < 65536 ) ports.Add( endPoint.Port );
					}
					if( definition.Ports != null ) {
						foreach( int port in definition.Ports ) if( port > 0 && port < 65536 ) ports.Add( port );
					}
					ClusterDefinition copy = new ClusterDefinition( definition.Name, endPoints, definition.Keys );
					byName.Add( copy.Name, copy );
				}
				bool changed = false;
				List<Member> dropped = new List<Member>();
				// A configured member missing from the new set is removed. A member whose active
				// endpoint is no longer configured is reset when pruneStale is set and it is
				// removable, which forces a probe.
				foreach( Member member in membersByName.Values ) {
					if( member == localMember ) continue;
					ClusterDefinition configured;
					if( !byName.TryGetValue( member.Name, out configured ) ) {
						if( member.IsConfigured ) dropped.Add( member );
					} else {
						if( member.ActiveCandidate != null && !configured.Endpoints.Contains( member.ActiveCandidate.EndPoint ) && pruneStale && member.IsRemovable() ) {
							changed = true;
							UnlinkEntry( member );
							member.Candidates = null;
							member.Addresses = null;
							member.Form = null;
							member.ActiveCandidate = null;
							member.IsJoined = false;
							member.InGroup = false;
							member.NeedsReferral = false;
							member.PendingMessages.Clear();
							if( currentLeader == member ) {
								currentLeader = null;
								currentForm = null;
							}
							if( pendingForm == member ) {
								pendingForm = null;
								pendingFormPacket = null;
							}
						}
					}
				}
				// Removal happens after the loop, because RemoveMember changes membersByName while
				// it is being enumerated.
				foreach( Member member in dropped ) RemoveMember( member );
				beaconPorts = ports.ToArray();
				// Members are created as needed. Addresses become null when none are given, and
				// disconnected members are finalized. A member left in the group without an active
				// candidate forces a probe.
				foreach( KeyValuePair<string,ClusterDefinition> entry in byName ) {
					Member member;
					if( !membersByName.TryGetValue( entry.Key, out member ) ) {
						member = new Member( entry.Key, this );
						member.InGroup = false;
						membersByName.Add( member.Name, member );
					}
					member.IsConfigured = true;
					List<AddressEntry> addresses = new List<AddressEntry>();
					foreach( System.Net.IPEndPoint endPoint in entry.Value.Endpoints ) addresses.Add( new AddressEntry( endPoint ) );
					member.Addresses = null;
					if( addresses.Count > 0 ) member.Addresses = addresses.ToArray();
					if( !member.IsConnected() ) {
						FinalizeMember( member );
						if( member.InGroup && member.ActiveCandidate == null ) changed = true;
					}
					member.ConfiguredKeys = entry.Value.Keys;
					UpdateKeys( member, entry.Value.Keys, false );
					ClearEndPoints( member );
				}
				UpdateReadiness();
				changed |= DetachAll();
				if( localMember != null ) {
					UpdateMemberIndex();
					// Any change or removal probes at once. Otherwise the probe timer is cancelled
					// and reevaluation is requested instead.
					if( changed || dropped.Count > 0 ) StartProbeTimer( 0 ); else {
						CancelProbeTimer();
						RequestReevaluation();
					}
					OnStateChanged();
				}
			}
			/// <summary>
			/// Notifies links on bound unicast sessions that are neither connected nor closed,
			/// skipping those whose target is associated with the local member.
			/// </summary>
			public void NotifyChannels( int value ) {
				Stopwatch timer = Stopwatch.StartNew();
				lock( stateLock ) {
					if( bindings != null ) {
						foreach( ChannelSession session in bindings ) {
							if( session.IsMulticast || session.Server == null ) continue;
							foreach( Link link in session.Links.Values ) {
								if( link.IsConnected() || link.IsClosed() ) continue;
								if( link.Target != null && IsAssociatedWith( link.Target, localMember ) ) continue;
								link.Notify( value );
							}
						}
					}
				}
			}
			/// <summary>
			/// Reconnect peers
			/// </summary>
			public void RestartChannels() {
				// Resets and reconnects each link that is not idle, and schedules formation once
				// for each such link.
				lock( stateLock ) {
					if( bindings != null ) {
						foreach( ChannelSession session in bindings ) {
							if( session.IsMulticast || session.Server == null ) continue;
							foreach( Link link in session.Links.Values ) {
								if( link.IsIdle() ) continue;
								link.Reset();
								link.Reconnect();
								ScheduleFormation( 0 );
							}
						}
					}
				}
			}
			/// <summary>
			/// Update readiness status
			/// </summary>
			private void UpdateReadiness() {
				// True only when every member is at level 3. With just the local member at level
				// 2, readiness is false.
				bool pending = false;
				foreach( Member member in membersByName.Values )
					if( member.SecurityLevel < 3 ) {
						pending = true;
						break;
					}
				SetReady( !pending );
			}
			/// <summary>
			/// Update readiness status, call with lock
			/// </summary>
			private void SetReady( bool ready ) {
				// The ready event fires only on a change of state.
				if( allReady != ready ) {
					allReady = ready;
					RaiseReadyChanged();
				}
			}
			/// <summary>
			/// Stores the receive buffer size for later listeners and applies it to the bound
			/// unicast servers. Failures go to Channel.UnhandledExceptionHandler when one is set.
			/// </summary>
			private void SetReceiveTimeout( int value ) {
				lock( stateLock ) {
					if( receiveBufferSize == value ) return;
					receiveBufferSize = value;
					if( bindings != null ) {
						foreach( ChannelSession session in bindings ) if( session.Server != null && !session.IsMulticast ) {
								try {
									session.Server.RxBufferSize = value;
								} catch( Exception error ) {
									if( Channel.UnhandledExceptionHandler != null ) Channel.UnhandledExceptionHandler( error );
								}
							}
					}
				}
			}
			/// <summary>
			/// Stores the send buffer size for later listeners and applies it to the bound unicast
			/// servers, with the same failure handling.
			/// </summary>
			private void DtlsSocket( int value ) {
				lock( stateLock ) {
					if( sendBufferSize == value ) return;
					sendBufferSize = value;
					if( bindings != null ) {
						foreach( ChannelSession session in bindings ) if( session.Server != null && !session.IsMulticast ) {
								try {
									session.Server.TxBufferSize = value;
								} catch( Exception error ) {
									if( Channel.UnhandledExceptionHandler != null ) Channel.UnhandledExceptionHandler( error );
								}
							}
					}
				}
			}
			public void SetPeerFlag( string name, bool flag ) {
				lock( stateLock ) {
					Member member;
					if( membersByName.TryGetValue( name, out member ) ) {
						// Unknown names are ignored, and the local member's flag is never set.
						if( member != localMember ) member.PeerFlag = flag;
					}
				}
			}
			/// <summary>
			/// Returns the first member found that is connected or is the local member. If none
			/// exists, an assertion fails and null is returned.
			/// </summary>
			private Member FindConnectedMember() {
				foreach( IEnumerable<Member> members in membersByAddress.Values ) {
					foreach( Member member in members ) if( member.IsConnected() || member == localMember ) return member;
				}
				Trace.Assert( false );
				return null;
			}
			/// <summary>
			/// Gives -1 when there are no links. Otherwise it checks links that are untargeted or
			/// target this attachable, skipping closed ones: the first connected link gives 1 and
			/// the first non-pending link gives 0. For example, [closed, pending, idle] gives 0,
			/// and when all are pending or closed the result is -1.
			/// </summary>
			private static int GetReadyState( Attachable attachable ) {
				if( !attachable.HasLinks() ) return -1;
				foreach( Link link in attachable.Links ) {
					if( link.Target != null && link.Target != attachable ) continue;
					if( link.IsClosed() ) continue;
					if( link.IsConnected() ) return 1;
					if( !link.IsPending() ) return 0;
				}
				return -1;
			}
			private int CountPendingMembers() {
				int count = 0;
				foreach( Member member in membersByName.Values ) if( member.InGroup && !member.Acknowledged ) count++;
				return count;
			}
			/// <summary>
			/// A member can be listed under several addresses, so Contains keeps each in-group
			/// member once.
			/// </summary>
			private List<Member> GetMembers() {
				List<Member> result = new List<Member>();
				foreach( IEnumerable<Member> members in membersByAddress.Values ) {
					foreach( Member member in members ) if( member.InGroup && !result.Contains( member ) ) result.Add( member );
				}
				return result;
			}
			private string GetMemberNames() {
				List<string> names = new List<string>();
				foreach( Member member in GetMembers() ) names.Add( member.Name );
				return string.Join( ",", names );
			}
			private void SendPresence( MembershipPacket packet, Member member ) {
				// The payload is built once and cached on the packet. Its parameters are the
				// generation, then the sequence (only for "form2", empty otherwise), then each
				// record formatted.
				if( packet.Payload == null ) {
					DxComMessage message = new DxComMessage(DxComMessageType.Status);
					message.Action = packet.GroupName;
					message.Params.Add( packet.Generation.ToString() );
					message.Params.Add( packet.GroupName == "form2" ? packet.Sequence.ToString() : "" );
					foreach( AddressCandidate record in packet.Records ) message.Params.Add( record.ToFormattedString( 3 ) );
					packet.Payload = message;
					packet.Source = MessageSender.Create( message, null, 900 );
				}
				BroadcastMessage( member, packet.Payload, packet.Source );
			}
			/// <summary>
			/// Send on an individual element
			/// </summary>
			private void SendToChannel( Member member, DxComMessage message, Link link, bool flag ) {
				// Below level 3, the message is wrapped by BuildOutgoingPacket and sent
				// unencrypted. A null result sends nothing.
				if( member.SecurityLevel < 3 ) {
					message = BuildOutgoingPacket( message, member, member.SecurityLevel );
					if( message != null ) link.SendPlain( message );
				} else link.Send( message, flag );
			}
			private void DeliverMessage( DxComMessage message, Candidate candidate, bool flag ) {
				// The primary link is preferred; without one, every link gets a copy.
				if( candidate.PrimaryLink != null ) candidate.PrimaryLink.Send( message, flag );
				else if( candidate.Links != null ) {
					foreach( Link link in candidate.Links ) link.Send( message, flag );
				}
			}
			private void DeliverMessageToRoute( DxComMessage message, Candidate candidate ) {
				if( candidate.PrimaryLink != null ) candidate.PrimaryLink.SendPlain( message );
				else if( candidate.Links != null ) {
					foreach( Link link in candidate.Links ) link.SendPlain( message );
				}
			}
			/// <summary>
			/// Send on an individual element
			/// </summary>
			private void BroadcastMessage( Member member, DxComMessage message, MessageSender batch = null ) {
				// At level 3, the member's DTLS session is preferred and send errors are
				// swallowed. The fallbacks are the active candidate, then every candidate. A batch
				// sends its messages instead of the single message.
				if( member.SecurityLevel == 3 ) {
					if( member.Session != null ) {
						try {
							if( batch == null ) member.Session.Send( message, true, 0 ); else {
								foreach( DxComMessage part in batch.Messages ) member.Session.Send( part, true, 0 );
							}
						} catch {
						}
					} else if( member.ActiveCandidate != null ) {
						if( batch == null ) DeliverMessage( message, member.ActiveCandidate, false );
						else {
							foreach( DxComMessage part in batch.Messages ) DeliverMessage( part, member.ActiveCandidate, false );
						}
					} else if( member.Candidates != null ) {
						foreach( Candidate candidate in member.Candidates ) {
							if( batch == null ) DeliverMessage( message, candidate, false );
							else {
								foreach( DxComMessage part in batch.Messages ) DeliverMessage( part, candidate, false );
							}
						}
					}
				} else {
					// Below level 3, the batch is ignored and only the wrapped message is sent
					// unencrypted.
					message = BuildOutgoingPacket( message, member, member.SecurityLevel );
					if( message == null ) return;
					if( member.ActiveCandidate != null ) DeliverMessageToRoute( message, member.ActiveCandidate ); else if( member.Candidates != null ) {
						foreach( Candidate candidate in member.Candidates ) DeliverMessageToRoute( message, candidate );
					}
				}
			}
			private void OnReceiveOverrun( DxComDatagramEndpoint socket, int received, int capacity ) {
				DateTime now = DateTime.Now;
				// Logs at most once per second. Overruns in between are dropped, not counted.
				if( ( now - lastOverrunLog ).TotalMilliseconds >= 1000 ) {
					LogWarning( 6247, "UDP receive overrun on {0}, {1}/{2} bytes", socket, received, capacity );
					lastOverrunLog = now;
				}
			}
			private void OnSlowOperation( DxComEventHandler source, string operation, object target, int elapsed, string detail ) {
				DateTime now = DateTime.Now;
				// Logs at most once per second, like overruns.
				if( ( now - lastSlowLog ).TotalMilliseconds >= 1000 ) {
					LogWarning( 6248, "Excessively long {0} on {1}: {2}ms {3}", operation, target, elapsed, !string.IsNullOrEmpty( detail ) ? detail : "" );
					lastSlowLog = now;
				}
			}
			private void OnSocketClosed( DxComEventHandler source, Channel channel, Exception error ) {
				LogInfo( "Socket closed on {0}: {1}", channel, error );
			}
			private void LogDtls( string text ) {
				// DTLS messages are logged only when Verbose is set.
				if( Verbose ) LogInfo( "DTLS: {0}", text );
			}
			private bool VerifyPeerKey( DtlsPeer peer, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, bool isClient ) {
				byte[] key = certificate != null ? DxComSecurityContext.GetPublicKeyHash( certificate ) : null;
				bool accepted = false;
				// After disposal, nothing is accepted. A peer that has no session and cannot be
				// attached is rejected without a log entry.
				lock( stateLock ) {
					if( !isDisposed ) {
						if( peer.Session == null && !AttachDtlsPeer( peer ) ) return false;
						KeyRecord record;
						// A known key hash is accepted. An unknown or missing key is accepted only
						// on the server side, when the peer's link targets a NatAgent.
						if( key != null && associationsByKey.TryGetValue( key, out record ) ) accepted = true;
						else {
							record = null;
							if( !isClient && peer.Link != null ) {
								foreach( Attachable attachable in peer.Link.GetTargets() ) if( attachable is NatAgent ) {
										accepted = true;
										break;
									}
							}
						}
						// A rejected peer marks its link failed. SetSubnet receives the key
						// record, or null when the key is unknown.
						if( !accepted && peer.Link != null ) peer.Link.MarkFailed();
						SetSubnet( peer, record );
					}
				}
				// Logging happens outside stateLock. The key hash is shown in Base64, or "(none)".
				if( !accepted ) LogWarning( 6242, "Rejected unknown peer pubkey {0} on {1}", key == null ? "(none)" : Convert.ToBase64String( key ), peer ); else LogInfo( "Accepted {0} pubkey {1} on {2}", isClient ? "client" : "server", key == null ? "(none)" : Convert.ToBase64String( key ), peer );
				return accepted;
			}
	}
}
