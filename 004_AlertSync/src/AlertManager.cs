/*
 * Keeps the set of active alerts reported by several sources and decides whose copy is shown when
 * sources report the same alert. It also relays every change to connected peer endpoints. Alerts
 * from peers (OnPeerMessage) and from local callers (LowerAlert) all pass through SetAlert under
 * syncRoot. SetAlert updates the per-source tables, the owner map and the sharing lists, then
 * broadcasts to synced peers. DisconnectPeer and HandleSourceLost drop a source's alerts through
 * RemoveSource, and listeners are called only after the lock is released. A peer gets broadcasts
 * only after SyncPeer has sent it the current set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AlertSync
{
    #region Alert Collection

    public class AlertManager
    {
        /// <summary>
        /// Guards all the dictionaries below. Every entry point that reads or changes them takes
        /// this lock, and the private helpers run with it already held.
        /// </summary>
        private object syncRoot;

        /// <summary>
        /// The one alert shown for each key built by MakeKey, whichever source supplied it.
        /// </summary>
        private readonly Dictionary<string, DxComMessage> activeAlerts;

        /// <summary>
        /// Each source's own copy of every alert it has raised, with the same keys. The table stays
        /// in place, possibly empty, until RemoveSource drops it.
        /// </summary>
        private readonly Dictionary<object, Dictionary<string, DxComMessage>> alertsBySource;

        /// <summary>
        /// Only for keys raised by more than one source: every holder, owner included. The entry is
        /// dropped when one holder remains, so a missing entry means the owner is the sole holder.
        /// </summary>
        private readonly Dictionary<string, List<object>> sharingSources;

        /// <summary>
        /// Which source's copy is currently in activeAlerts for each key.
        /// </summary>
        private readonly Dictionary<string, object> alertOwners;

        /// <summary>
        /// Registered endpoints, each with its owner group and sync flag.
        /// </summary>
        private readonly Dictionary<DxComEndpoint, PeerState> peers;

        /// <summary>
        /// The three listener fields are changed only through the compare-exchange loops below, so
        /// handlers can be added or removed without taking syncRoot.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AlertHandler alertRaised;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AlertChangeHandler alertChanged;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private LogHandler logListener;

        /// <summary>
        /// HTML-encoding turns any '&lt;' inside a part into "&amp;lt;", so the separator cannot be
        /// forged. Name "a&lt;b", source "c", status "d" gives "a&amp;lt;b&lt;c&lt;d". Name "a",
        /// source "b&lt;c", status "d" gives "a&lt;b&amp;lt;c&lt;d", a different key.
        /// </summary>
        private string MakeKey(string name, string source, string status)
        {
            return WebUtility.HtmlEncode(name) + "<" + WebUtility.HtmlEncode(source) + "<" + WebUtility.HtmlEncode(status);
        }

        /// <summary>
        /// Copies the alerts into a new array under the lock, so callers can enumerate the result
        /// while other threads keep changing the tables.
        /// </summary>
        public IEnumerable<AlertMessage> GetAlerts()
        {
            lock (syncRoot)
            {
                AlertMessage[] alerts = new AlertMessage[activeAlerts.Count];
                int index = 0;
                foreach (DxComMessage alert in activeAlerts.Values) alerts[index++] = new AlertMessage(alert);

                return alerts;
            }
        }

        /// <summary>
        /// Combines the handler with the list read earlier and swaps the result in only if the
        /// field still holds that list. If another thread changed the field in between,
        /// CompareExchange returns the newer list and the loop retries against it.
        /// </summary>
        public void AddAlertRaised(AlertHandler handler)
        {
            AlertHandler current = alertRaised;
            AlertHandler previous;
            do
            {
                previous = current;
                AlertHandler combined = (AlertHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref alertRaised, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Same loop with Delegate.Remove; removing the last handler leaves the field null.
        /// </summary>
        public void RemoveAlertRaised(AlertHandler handler)
        {
            AlertHandler current = alertRaised;
            AlertHandler previous;
            do
            {
                previous = current;
                AlertHandler remaining = (AlertHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref alertRaised, remaining, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Same compare-exchange loop as AddAlertRaised, for change listeners.
        /// </summary>
        public void AddAlertChanged(AlertChangeHandler handler)
        {
            AlertChangeHandler current = alertChanged;
            AlertChangeHandler previous;
            do
            {
                previous = current;
                AlertChangeHandler combined = (AlertChangeHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref alertChanged, combined, previous);
            }
            while (current != previous);
        }

        public void RemoveAlertChanged(AlertChangeHandler handler)
        {
            AlertChangeHandler current = alertChanged;
            AlertChangeHandler previous;
            do
            {
                previous = current;
                AlertChangeHandler remaining = (AlertChangeHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref alertChanged, remaining, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Same compare-exchange loop, for log listeners.
        /// </summary>
        public void AddLogListener(LogHandler handler)
        {
            LogHandler current = logListener;
            LogHandler previous;
            do
            {
                previous = current;
                LogHandler combined = (LogHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref logListener, combined, previous);
            }
            while (current != previous);
        }

        public void RemoveLogListener(LogHandler handler)
        {
            LogHandler current = logListener;
            LogHandler previous;
            do
            {
                previous = current;
                LogHandler remaining = (LogHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref logListener, remaining, previous);
            }
            while (current != previous);
        }

        public AlertManager()
        {
            syncRoot = new object();
            activeAlerts = new Dictionary<string, DxComMessage>();
            alertsBySource = new Dictionary<object, Dictionary<string, DxComMessage>>();
            sharingSources = new Dictionary<string, List<object>>();
            alertOwners = new Dictionary<string, object>();
            peers = new Dictionary<DxComEndpoint, PeerState>();
        }

        public void Flush()
        {
        }

        /// <summary>
        /// Does nothing when no log listener is attached.
        /// </summary>
        private void WriteLog(string text)
        {
            if (logListener != null) logListener(text);
        }

        /// <summary>
        /// Acts only on status messages with action "alert" from a registered peer. If applying the
        /// alert throws, for example on a non-numeric severity, the exception is logged and the
        /// peer closed, and no change is raised.
        /// </summary>
        private void OnPeerMessage(DxComMessage message, DxComEndpoint peer)
        {
            AlertChange change = null;
            if (message.IsStatus && message.Action == "alert")
            {
                try
                {
                    lock (syncRoot)
                        if (peers.ContainsKey(peer)) change = SetAlert(message, peer);
                }
                catch (Exception ex)
                {
                    WriteLog(ex.ToString());
                    peer.Close();
                    return;
                }

                if (change != null) RaiseChange(change);
            }
        }

        /// <summary>
        /// A dropped connection is handled like an explicit disconnect, so the peer's alerts are
        /// removed and the other peers are told.
        /// </summary>
        private void OnPeerLost(DxComEndpoint peer)
        {
            WriteLog("Lost connection from " + peer.ToString());
            DisconnectPeer(peer);
        }

        /// <summary>
        /// Each listener list gets freshly built AlertMessage objects. Previous is null when the
        /// key was new, which gives change listeners a null second argument.
        /// </summary>
        private void RaiseChange(AlertChange change)
        {
            if (alertRaised != null) alertRaised(new AlertMessage(change.Current));
            if (alertChanged != null) alertChanged(new AlertMessage(change.Current), change.Previous == null ? null : new AlertMessage(change.Previous));
        }

        /// <summary>
        /// A new peer starts unsynced and gets the message and connection-lost handlers.
        /// Registering it again only moves it to the new owner, so the handlers are never attached
        /// twice.
        /// </summary>
        private void AddPeer(DxComEndpoint peer, object owner)
        {
            PeerState state;
            if (!peers.ContainsKey(peer))
            {
                state = new PeerState();
                state.Owner = owner;
                state.IsBusy = false;
                peers.Add(peer, state);
                peer.StatusMessageReceived += OnPeerMessage;
                peer.ConnectionLost += OnPeerLost;
            }
            else
            {
                state = peers[peer];
                state.Owner = owner;
            }
        }

        /// <summary>
        /// Sends the current alerts once and marks the peer busy, which makes Broadcast include it
        /// from then on; a second call returns at once. Alerts the peer raised itself are skipped,
        /// as are alerts owned by a peer in the same owner group. Alerts from non-peer sources are
        /// always sent. Any failure unregisters the peer and rethrows.
        /// </summary>
        private void SendAlertsToPeer(DxComEndpoint peer)
        {
            // An unregistered peer is treated as disconnected.
            if (!peers.ContainsKey(peer)) DxComEndpoint.ThrowDisconnect();
            if (peers[peer].IsBusy) return;

            peers[peer].IsBusy = true;

            try
            {
                PeerState state = peers[peer];
                foreach (KeyValuePair<string, DxComMessage> entry in activeAlerts)
                {
                    object alertOwner = alertOwners[entry.Key];
                    // The peer raised this alert itself, so it is not sent back.
                    if (alertOwner == peer)
                    {
                    }
                    else if (alertOwner is DxComEndpoint && peers.ContainsKey((DxComEndpoint)alertOwner))
                    {
                        PeerState ownerState = peers[(DxComEndpoint)alertOwner];

                        if (ownerState.Owner != state.Owner) peer.Submit(entry.Value);
                    }
                    else peer.Submit(entry.Value);
                }
            }
            catch
            {
                RemovePeer(peer);
                throw;
            }
        }

        /// <summary>
        /// Detaches the handlers attached in AddPeer; unknown peers are ignored.
        /// </summary>
        private void RemovePeer(DxComEndpoint peer)
        {
            if (peers.ContainsKey(peer))
            {
                peers.Remove(peer);
                peer.StatusMessageReceived -= OnPeerMessage;
                peer.ConnectionLost -= OnPeerLost;
            }
        }

        /// <summary>
        /// Sends to every synced peer except the sender and peers in the sender's owner group. For
        /// a registered peer the group is its Owner; any other sender is its own group. Peers that
        /// throw SocketException are removed only after the loop, because the dictionary cannot
        /// change while it is enumerated. Other exceptions reach the caller.
        /// </summary>
        private void Broadcast(DxComMessage alert, object sender)
        {
            object owner = sender;
            if (sender is DxComEndpoint && peers.ContainsKey((DxComEndpoint)sender)) owner = peers[(DxComEndpoint)sender].Owner;

            List<DxComEndpoint> failed = new List<DxComEndpoint>();

            foreach (KeyValuePair<DxComEndpoint, PeerState> entry in peers)
            {
                DxComEndpoint peer = entry.Key;
                if (!entry.Value.IsBusy || owner == entry.Value.Owner || sender == peer)
                {
                }
                else
                {
                    try
                    {
                        WriteLog("Sending alert to peer: " + peer.ToString());
                        peer.Submit(alert);
                    }
                    catch (SocketException)
                    {
                        failed.Add(peer);
                    }
                }
            }

            foreach (DxComEndpoint peer in failed) peers.Remove(peer);
        }

        /// <summary>
        /// Drops every alert the source holds and returns the changes, or null when it holds none.
        /// A key owned by someone else only loses this source from its sharing list. A shared key
        /// it owns passes to the earliest remaining holder, whose copy is shown and broadcast. A
        /// key it alone held is removed, and a lowered copy is broadcast. sender only decides which
        /// peers skip those lowered copies.
        /// </summary>
        private IEnumerable<AlertChange> RemoveSource(object source, object sender)
        {
            List<AlertChange> changes = new List<AlertChange>();
            if (!alertsBySource.ContainsKey(source)) return null;
            foreach (KeyValuePair<string, DxComMessage> entry in alertsBySource[source])
            {
                string key = entry.Key;
                if (alertOwners[key] != source)
                {
                    List<object> sources = sharingSources[key];
                    sources.Remove(source);

                    // The one remaining source is the owner, so the sharing entry is no longer
                    // needed.
                    if (sources.Count == 1)
                    {
                        sharingSources.Remove(key);
                    }
                }
                else if (sharingSources.ContainsKey(key))
                {
                    List<object> sources = sharingSources[key];
                    sources.Remove(source);

                    // The list keeps insertion order, so the earliest-added remaining holder takes
                    // over.
                    object nextOwner = sources.First();

                    if (sources.Count == 1) sharingSources.Remove(key);

                    DxComMessage nextAlert = alertsBySource[nextOwner][key];

                    activeAlerts[key] = nextAlert;

                    alertOwners[key] = nextOwner;

                    Broadcast(nextAlert, nextOwner);

                    changes.Add(new AlertChange(nextAlert, entry.Value));
                }
                else
                {
                    // Cloned so the stored message stays unchanged. Severity 0 is how SetAlert and
                    // listeners recognise a lowered alert.
                    DxComMessage lowered = entry.Value.Clone();

                    lowered.Params[3] = "0";

                    lowered.Params[4] = "Source lost";

                    // Stored as file time, matching AlertMessage. It is appended when the message
                    // carries only the five parameters at indexes 0 to 4.
                    string timestamp = DateTime.Now.ToFileTime().ToString();

                    if (lowered.Params.Count <= 5) lowered.Params.Add(timestamp);
                    else lowered.Params[5] = timestamp;

                    activeAlerts.Remove(key);

                    alertOwners.Remove(key);

                    Broadcast(lowered, sender);

                    changes.Add(new AlertChange(lowered, entry.Value));
                }
            }

            // Removed only after the loop, which enumerates this table.
            alertsBySource.Remove(source);

            return changes;
        }

        /// <summary>
        /// Applies one alert from a source and returns the change to report, or null when nothing
        /// is to be reported. Params 0 to 2 form the key, and param 3 is the severity, where 0
        /// means lowering. Raising makes the raiser the owner, so the latest raiser's copy is
        /// shown. An owner lowering hands the key to the earliest remaining sharer or removes it.
        /// Every path that returns a change also broadcasts.
        /// </summary>
        private AlertChange SetAlert(DxComMessage alert, object source)
        {
            WriteLog("Set alert: " + alert.ToString());

            DxComMessage previous = null;

            string key = MakeKey(alert.Params[0], alert.Params[1], alert.Params[2]);

            // Convert.ToInt32 throws on non-numeric text; OnPeerMessage then closes the peer.
            int severity = Convert.ToInt32(alert.Params[3]);

            Dictionary<string, DxComMessage> sourceAlerts;

            if (alertsBySource.ContainsKey(source)) sourceAlerts = alertsBySource[source];
            else
            {
                // A source with no table has nothing to lower.
                if (severity == 0)
                {
                    WriteLog("No existing record for removed alert, skipping");
                    return null;
                }

                sourceAlerts = new Dictionary<string, DxComMessage>();
                alertsBySource.Add(source, sourceAlerts);
            }

            if (severity != 0)
            {
                if (!sourceAlerts.ContainsKey(key))
                {
                    sourceAlerts.Add(key, alert);

                    // First holder of the key: it becomes owner, and previous stays null, so
                    // listeners see a new alert.
                    if (!activeAlerts.TryGetValue(key, out previous))
                    {
                        activeAlerts.Add(key, alert);
                        alertOwners.Add(key, source);
                    }
                    else
                    {
                        // Another source already shows this key, so the sharing list starts with
                        // that owner and adds this source, whose copy replaces the shown one. If A
                        // raises X and then B does, the list is [A, B], B is owner, and previous
                        // is A's copy.
                        List<object> sources;

                        if (!sharingSources.ContainsKey(key))
                        {
                            sources = new List<object>();
                            sources.Add(alertOwners[key]);
                            sharingSources.Add(key, sources);
                        }
                        else
                            sources = sharingSources[key];

                        sources.Add(source);
                        activeAlerts[key] = alert;
                        alertOwners[key] = source;
                    }
                }
                else
                {
                    // Cloned before the update below can edit the stored object, so previous keeps
                    // the old detail.
                    previous = sourceAlerts[key].Clone();

                    int previousSeverity = Convert.ToInt32(previous.Params[3]);

                    // Same severity and detail is a repeat: nothing is broadcast or raised.
                    if (previousSeverity == severity && previous.Params[4] == alert.Params[4])
                    {
                        WriteLog("Alert did not change, skipping");
                        return null;
                    }

                    // Only the detail changed, so it is edited in place on this source's stored
                    // message, and activeAlerts is not reassigned.
                    if (previousSeverity == severity)
                        sourceAlerts[key].Params[4] = alert.Params[4];
                    else
                    {
                        sourceAlerts[key] = alert;
                        activeAlerts[key] = alert;
                    }

                    // Ownership moves to this source whenever it updates the alert.
                    if (alertOwners[key] != source)
                    {
                        alertOwners[key] = source;
                    }
                }
            }
            else
            {
                // Lowering an alert this source never raised is ignored.
                if (!sourceAlerts.TryGetValue(key, out previous))
                {
                    WriteLog("No existing record for removed alert, skipping");
                    return null;
                }
                sourceAlerts.Remove(key);

                if (alertOwners[key] == source)
                {
                    // The owner is lowering a shared key. The earliest remaining sharer becomes
                    // owner and its stored copy replaces the shown one. alert and source now refer
                    // to that sharer, so the final broadcast and change carry the promoted alert.
                    if (sharingSources.ContainsKey(key))
                    {
                        List<object> sources = sharingSources[key];

                        sources.Remove(source);

                        if (sources.Count == 1) sharingSources.Remove(key);

                        source = sources.First();

                        alert = alertsBySource[source][key];

                        DxComMessage shownAlert = activeAlerts[key];

                        activeAlerts[key] = alert;

                        alertOwners[key] = source;

                        int shownSeverity = Convert.ToInt32(shownAlert.Params[3]);
                        if (shownSeverity == severity && shownAlert.Params[4] == alert.Params[4])
                        {
                            WriteLog("Alert lowered, but unmasked alert raised by alternate source is identical");
                            return null;
                        }
                    }
                    else
                    {
                        // Sole holder: the key leaves both tables, and the lowered message itself
                        // is broadcast and reported.
                        alertOwners.Remove(key);
                        activeAlerts.Remove(key);
                    }
                }
                else
                {
                    // A non-owner that lowers the alert only leaves the sharing list, and the
                    // shown alert stays. The incoming lowered message is still broadcast and
                    // returned.
                    List<object> sources = sharingSources[key];
                    sources.Remove(source);
                    if (sources.Count == 1) sharingSources.Remove(key);
                }
            }

            // After a promotion this is the new owner, so that owner's peer group is skipped.
            Broadcast(alert, source);

            return new AlertChange(alert, previous);
        }

        /// <summary>
        /// Under the lock; a peer already inactive is unregistered again at once, so it keeps no
        /// handlers.
        /// </summary>
        public void RegisterPeer(DxComEndpoint peer, object owner)
        {
            lock (syncRoot)
            {
                AddPeer(peer, owner);
                if (!peer.IsActive) RemovePeer(peer);
            }
        }

        /// <summary>
        /// The peer forms its own owner group, so only the peer itself is skipped when relaying its
        /// alerts.
        /// </summary>
        public void RegisterOwnPeer(DxComEndpoint peer)
        {
            RegisterPeer(peer, peer);
        }

        /// <summary>
        /// A peer receives no broadcasts until this has run. Throws if the peer is unregistered or
        /// a send fails.
        /// </summary>
        public void SyncPeer(DxComEndpoint peer)
        {
            lock (syncRoot)
            {
                SendAlertsToPeer(peer);
            }
        }

        /// <summary>
        /// Reads the owner before unregistering, so lowered copies skip that peer's group. Changes
        /// are raised after the lock is released.
        /// </summary>
        public void DisconnectPeer(DxComEndpoint peer)
        {
            IEnumerable<AlertChange> changes;

            lock (syncRoot)
            {
                object owner = peer;
                if (peers.ContainsKey(peer)) owner = peers[peer].Owner;

                RemovePeer(peer);
                changes = RemoveSource(peer, owner);
            }

            if (changes != null)
            {
                foreach (AlertChange change in changes) RaiseChange(change);
            }
        }

        /// <summary>
        /// The source is also the sender, so lowered copies skip only peers whose owner is that
        /// source.
        /// </summary>
        public void HandleSourceLost(object source)
        {
            IEnumerable<AlertChange> changes;

            lock (syncRoot) changes = RemoveSource(source, source);

            if (changes != null)
            {
                foreach (AlertChange change in changes) RaiseChange(change);
            }
        }

        /// <summary>
        /// Works on a clone with ClusterPulse cleared, leaving the caller's message unchanged.
        /// SetAlert chooses by severity, so a nonzero severity raises instead.
        /// </summary>
        public void LowerAlert(DxComMessage alert, object source)
        {
            AlertChange change = null;

            DxComMessage copy = alert.Clone();

            copy.ClusterPulse = false;

            lock (syncRoot) change = SetAlert(copy, source);

            if (change != null) RaiseChange(change);
        }

        private class PeerState
        {
            /// <summary>
            /// Peers with the same Owner form one group, and alerts are not relayed between them.
            /// </summary>
            public object Owner;

            /// <summary>
            /// Set once the full alert set has been sent; Broadcast sends only to busy peers, and
            /// nothing clears it while the peer stays registered.
            /// </summary>
            public bool IsBusy;

        }

        /// <summary>
        /// Current is the alert now shown or sent; Previous is the copy it replaced, or null for a
        /// new key.
        /// </summary>
        private class AlertChange
        {
            public DxComMessage Current;

            public DxComMessage Previous;

            public AlertChange(DxComMessage current, DxComMessage previous)
            {
                Current = current;
                this.Previous = previous;
            }
        }

        public delegate void AlertHandler(AlertMessage alert);

        public delegate void LogHandler(string text);

        public delegate void AlertChangeHandler(AlertMessage current, AlertMessage previous);
    }

    #endregion
}
