/*
 * Grants named locks in several modes to owner objects and queues conflicting requests in arrival
 * order per resource. When hierarchy is on, ':'-separated names form a hierarchy in which each
 * ancestor receives an intent lock. Each resource keeps a linked list of buckets from head to
 * tail: head grants are held or ready, and a pending request's waitCount counts its grants that
 * are not yet in a head bucket. CreateRequest runs a deadlock check and places a request's grants
 * in buckets. When waitCount reaches zero the request is queued for ProcessQueue, which turns its
 * grants into held ones and runs its callback with m_locker released. TryAcquire reports later
 * success through a callback, Acquire blocks on a private monitor until that callback fires or the
 * timeout passes, and releasing grants removes empty buckets so later buckets move up to the head.
 */
namespace App.Persistence
{
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// Every public member takes m_locker, so one instance can be shared between threads; owner keys
/// are matched with the default equality of the Dictionary they are stored in.
/// </summary>
internal class LockManager
{
    #region Construction

    /// <summary>
    /// With hierarchy off, names are used as given and no ancestor intent locks are added; the
    /// separator is fixed to ':'.
    /// </summary>
    public LockManager(bool bUseHierarchy = true)
    {
        m_locker = new object();
        m_bUseHierarchy = bUseHierarchy;
        m_chHierarchySeparator = ':';
        m_resources = new Dictionary<string, Resource>();
        m_queuedReqs = new Queue<PendingRequest>();
        m_owners = new Dictionary<object, LockOwner>();
    }

    #endregion Construction

    #region Interface

    /// <summary>
    /// Returns true when nothing new was needed or the request had no waiting grants. False means
    /// the request is queued, and afterFunction will later run with (kOwner, callbackArg) on
    /// whichever thread's ProcessQueue grants it. bypassCallback runs only in the queued case,
    /// still under m_locker; if it throws, the request is cancelled and the exception passes on.
    /// </summary>
    public bool TryAcquire(object kOwner, IEnumerable<LockRequest> locks, bool bBlock, LockCallback bypassCallback, LockCallback afterFunction, object callbackArg)
    {
        lock (m_locker)
        {
            // When not blocking, locks the owner already holds in exactly that mode are dropped,
            // and an empty remainder succeeds without creating any request.
            if (!bBlock)
            {
                LockOwner qOwner;
                if (m_owners.TryGetValue(kOwner, out qOwner))
                {
                    locks = FilterHeldLocks(qOwner, locks);
                    if (!locks.Any())
                        return true;
                }
            }

            // A null result means the deadlock check failed; no owner, resource or grant was
            // registered in that case.
            PendingRequest qReq = CreateRequest(kOwner, locks);
            if (qReq == null)
                throw new DeadlockException();

            // CreateRequest already queued a request with waitCount 0, and this ProcessQueue call
            // grants it with no callback attached.
            if (qReq.waitCount == 0)
            {
                ProcessQueue();
                return true;
            }

            if (bypassCallback != null)
            {
                try
                {
                    bypassCallback(kOwner, callbackArg);
                }
                catch
                {
                    CancelRequest(qReq);
                    throw;
                }
            }

            // The callback is attached only after the bypass call succeeded, and ProcessQueue here
            // handles anything queued in the meantime.
            qReq.callback = afterFunction;
            qReq.callbackState = callbackArg;

            ProcessQueue();
        }

        return false;
    }

    public bool TryAcquire(object kOwner, LockRequest lockObject, bool bBlock, LockCallback bypassCallback, LockCallback afterFunction, object callbackArg)
    {
        return TryAcquire(kOwner, new LockRequest[] { lockObject }, bBlock, bypassCallback, afterFunction, callbackArg);
    }

    /// <summary>
    /// Blocking form whose callback is WaitState.Signal: the thread waits on x.gate outside
    /// m_locker for up to timeoutMs, where -1 waits forever. Returns true when the locks were
    /// granted. Returns false on timeout, with the request cancelled, or when timeoutMs is 0 and
    /// the deadlock check fails; any other deadlock throws.
    /// </summary>
    public bool Acquire(object kOwner, IEnumerable<LockRequest> locks, bool bBlock = true, int timeoutMs = -1)
    {
        // The gate is separate from m_locker so Signal never needs the manager's lock.
        WaitState x = new WaitState();
        x.gate = new object();
        x.signaled = false;

        LockCallback waiter = new LockCallback(x.Signal);
        PendingRequest qReq;

        lock (m_locker)
        {
            if (!bBlock)
            {
                LockOwner qOwner;
                if (m_owners.TryGetValue(kOwner, out qOwner))
                {
                    locks = FilterHeldLocks(qOwner, locks);
                    if (!locks.Any())
                        return true;
                }
            }

            // With timeoutMs 0 a deadlock is reported as plain failure instead of
            // DeadlockException.
            qReq = CreateRequest(kOwner, locks);
            if (qReq == null)
            {
                if (timeoutMs == 0)
                    return false;

                throw new DeadlockException();
            }

            qReq.callback = waiter;

            // A grantable request gets its Signal from this call, so signaled may already be true
            // when the wait below starts.
            ProcessQueue();
        }

        // Testing signaled under gate before Monitor.Wait catches a Signal that fired before this
        // thread began waiting.
        lock (x.gate)
        {
            if (!x.signaled)
                Monitor.Wait(x.gate, timeoutMs);

            if (x.signaled)
                return true;
        }

        // After a timeout the grant may still have happened in between. ProcessQueue marks granted
        // requests cancelled and clears every grant's request, so a cancelled request whose grants
        // all have a null request was in fact granted. A still-pending request is cancelled, and
        // the queue is rerun because removing its grants can free other waiters.
        lock (m_locker)
        {
            if (!qReq.cancelled)
            {
                CancelRequest(qReq);
                ProcessQueue();
            }
            else if (qReq.grants.All(g => g.request == null))
                return true;
        }

        return false;
    }

    public bool Acquire(object kOwner, LockRequest lockObject, bool bBlock = true, int timeoutMs = -1)
    {
        return Acquire(kOwner, new LockRequest[] { lockObject }, bBlock, timeoutMs);
    }

    /// <summary>
    /// True only if the owner has a held grant on each named resource that covers the mode, either
    /// directly or through a stronger held mode. An unknown owner gives false, a known owner with
    /// an empty list gives true, and names are looked up as given, without trimming separators.
    /// </summary>
    public bool IsLockHeld(object kOwner, IEnumerable<LockRequest> locks)
    {
        lock (m_locker)
        {
            LockOwner qOwner;
            if (!m_owners.TryGetValue(kOwner, out qOwner))
                return false;

            foreach (LockRequest li in locks)
            {
                LockGrant qLock;
                if (!qOwner.grantsByResource.TryGetValue(li.GetName(), out qLock))
                    return false;

                if (!Covers(qLock, li.GetMode()))
                    return false;
            }
        }

        return true;
    }

    public bool IsLockHeld(object kOwner, params LockRequest[] locks)
    {
        return IsLockHeld(kOwner, (IEnumerable<LockRequest>)locks);
    }

    /// <summary>
    /// Counts only the exact mode asked for, not modes that would cover it; the result is 0 for an
    /// unknown owner or resource.
    /// </summary>
    public int GetLockCount(object kOwner, LockRequest lockObject)
    {
        lock (m_locker)
        {
            LockOwner qOwner;
            LockGrant qLock;
            if (m_owners.TryGetValue(kOwner, out qOwner) && qOwner.grantsByResource.TryGetValue(lockObject.GetName(), out qLock))
                return qLock.counts[(Int32)lockObject.GetMode()];
        }

        return 0;
    }

    /// <summary>
    /// Releases one count per lock and is all-or-nothing: every entry is checked first, and a
    /// missing grant or a zero count returns false with nothing released.
    /// </summary>
    public bool TryUnlock(object kOwner, IEnumerable<LockRequest> locks)
    {
        lock (m_locker)
        {
            LockOwner qOwner;
            if (!m_owners.TryGetValue(kOwner, out qOwner))
                return false;

            // Expansion adds each ancestor at its intent mode, e.g. 'a:b' becomes 'a' (intent)
            // plus 'a:b', matching what CreateRequest granted.
            if (m_bUseHierarchy)
                locks = ExpandLocks(locks, m_chHierarchySeparator);

            List<LockHold> qReleases = new List<LockHold>();

            foreach (LockRequest li in locks)
            {
                LockGrant qLock;
                if (!qOwner.grantsByResource.TryGetValue(li.GetName(), out qLock))
                    return false;

                if (qLock.counts[(Byte)li.GetMode()] == 0)
                    return false;

                qReleases.Add(new LockHold(qLock, li.GetMode()));
            }

            foreach (LockHold qR in qReleases)
                ReleaseHold(qR);

            // A release can empty a head bucket and thereby make waiting requests grantable.
            ProcessQueue();
        }

        return true;
    }

    public void VerifyLockHeld(object owner, IEnumerable<LockRequest> locks)
    {
        // Same check as IsLockHeld, raised as a plain Exception instead of a false result.
        if (!IsLockHeld(owner, locks))
            throw new Exception("Lock is not held");
    }

    /// <summary>
    /// Unlike TryUnlock, drops every count of the given mode in one step and silently skips unknown
    /// owners or resources. The same number of counts is then subtracted from each ancestor's
    /// grant, in the intent mode that GetParentLocks lists it with.
    /// </summary>
    public void Release(object kOwner, IEnumerable<LockRequest> locks)
    {
        lock (m_locker)
        {
            LockOwner qOwner;
            if (!m_owners.TryGetValue(kOwner, out qOwner))
                return;

            foreach (LockRequest li in locks)
            {
                LockGrant qLock;
                LockRequest lock1 = NormalizeLock(li);
                if (!qOwner.grantsByResource.TryGetValue(lock1.GetName(), out qLock))
                    continue;

                // E.g. a lock taken three times in one mode has count 3; all 3 are released, and 3
                // are taken from each ancestor's intent count.
                Int32 count = qLock.counts[(Int32)lock1.GetMode()];
                ReleaseHold(new LockHold(qLock, lock1.GetMode()), count);

                if (m_bUseHierarchy)
                {
                    LockRequest[] qSubLocks = GetParentLocks(lock1, m_chHierarchySeparator);
                    foreach (LockRequest liSub in qSubLocks)
                    {
                        LockGrant qSubLock;
                        if (qOwner.grantsByResource.TryGetValue(liSub.GetName(), out qSubLock))
                            ReleaseHold(new LockHold(qSubLock, liSub.GetMode()), count);
                    }
                }
            }

            ProcessQueue();
        }
    }

    /// <summary>
    /// Cancels every pending request of the owner and drops every grant it holds. With bBlock set,
    /// a thread other than the one running a callback then waits, releasing m_locker while it
    /// waits, for as long as the running callback belongs to one of the captured requests.
    /// </summary>
    public void RemoveOwner(object kOwner, bool bBlock = true)
    {
        lock (m_locker)
        {
            LockOwner qOwner;
            if (m_owners.TryGetValue(kOwner, out qOwner))
            {
                // The snapshot is taken before cancellation empties qOwner.requests, so the wait
                // below still knows which requests were the owner's.
                PendingRequest[] requests = qOwner.requests.ToArray();

                //
                // Remove all resource requests by this owner to close
                // down possible paths.
                //
                foreach (PendingRequest req in qOwner.requests.ToArray())
                    CancelRequest(req);


                //
                // Release all locks owned by this owner.
                //

                foreach (LockGrant qLock in qOwner.grantsByResource.Values.ToArray())
                    RemoveGrant(qLock);

                // CancelRequest and RemoveGrant drop the owner from m_owners once it has neither
                // grants nor requests, so both asserts hold here.
                Trace.Assert(!qOwner.grantsByResource.Any());
                Trace.Assert(!m_owners.ContainsKey(kOwner));

                //
                // Wait for all request callbacks to complete
                // on other threads.
                //

                if (bBlock && (m_queueThread != null) && (m_queueThread != Thread.CurrentThread))
                {
                    foreach (PendingRequest req in requests)
                    {
                        while (m_queueRequest == req)
                            Monitor.Wait(m_locker);
                    }
                }

                // Released grants may have moved other owners' requests to the head.
                ProcessQueue();
            }
        }
    }

    /// <summary>
    /// Removes owners one at a time, always taking the first remaining, until none is left; each
    /// RemoveOwner call blocks for callbacks by default. A caller that is not the callback thread
    /// then waits until no callback is running.
    /// </summary>
    public void RemoveAllOwners()
    {
        lock (m_locker)
        {
            while (m_owners.Any())
            {
                LockOwner qOwner = m_owners.First().Value;
                RemoveOwner(qOwner.owner);
            }

            if (m_queueThread != Thread.CurrentThread)
            {
                while (m_queueRequest != null)
                    Monitor.Wait(m_locker);
            }
        }
    }

    /// <summary>
    /// Text dump of every owner under an 'Owner ...:' header, with tab-indented grants and
    /// requests. An owner without grants or requests is never kept, which the assert relies on.
    /// </summary>
    public string DescribeLocks()
    {
        StringBuilder qSb = new StringBuilder();

        lock (m_locker)
        {
            foreach (LockOwner qOwner in m_owners.Values)
            {
                Trace.Assert(qOwner.grantsByResource.Any() || qOwner.requests.Any());
                qSb.AppendLine(string.Format("Owner {0}:", qOwner.owner));
                AppendOwnerText(qOwner, qSb, "\t");
            }
        }

        return qSb.ToString();
    }

    /// <summary>
    /// Appends the text form for one owner and returns false if the owner is unknown.
    /// </summary>
    public bool DescribeOwner(object kOwner, StringBuilder sb, string indent = "")
    {
        lock (m_locker)
        {
            LockOwner qOwner;
            if (!m_owners.TryGetValue(kOwner, out qOwner))
                return false;

            AppendOwnerText(qOwner, sb, indent);
        }

        return true;
    }

    /// <summary>
    /// An unknown owner yields a fixed placeholder string instead of an empty one.
    /// </summary>
    public string DescribeOwner(object kOwner)
    {
        StringBuilder sb = new StringBuilder();
        if (!DescribeOwner(kOwner, sb, ""))
            return "(Unknown lock owner)";

        return sb.ToString();
    }

    /// <summary>
    /// Writes the XML form. A call with only an owner and a StringBuilder binds here rather than to
    /// the text overload, because C# prefers a candidate that needs no default arguments.
    /// </summary>
    public bool DescribeOwner(object kOwner, StringBuilder sb)
    {
        lock (m_locker)
        {
            LockOwner qOwner;
            if (!m_owners.TryGetValue(kOwner, out qOwner))
                return false;

            AppendOwnerXml(qOwner, sb);
        }

        return true;
    }

    #endregion Interface

    #region Implementation Help

    /// <summary>
    /// True if the grant has a positive count in the requested mode or in any mode that
    /// LockRequest.Satisfies accepts for it; counts are indexed by the LockMode value.
    /// </summary>
    private static bool Covers(LockGrant qLock, LockMode lt)
    {
        //
        // See if there are any matching locks at this level.
        //

        if (qLock.counts[(Byte)lt] > 0)
            return true;

        //
        // Check the other held modes in descending order for one
        // that satisfies the request.
        //

        for (Int32 nt = qLock.counts.Length - 1; nt >= 0; --nt)
        {
            if (qLock.counts[nt] > 0
                && LockRequest.Satisfies((LockMode)nt, lt)
            )
                return true;
        }

        //
        // No matching lock found.
        //
        return false;
    }

    /// <summary>
    /// Check whether there are locks to satisfy any lock requirements.
    /// </summary>
    /// <param name="qLock">the lock info being held</param>
    /// <param name="counts">the lock info required</param>
    /// <returns>whether enough locks are held and available</returns>
    private static bool CoversAll(LockGrant qLock, int[] counts)
    {
        // Only modes with a positive count are checked, so an all-zero array is covered trivially.
        for (int nt = 0; nt < counts.Length; ++nt)
        {
            if (counts[nt] <= 0)
                continue;

            if (!Covers(qLock, (LockMode)nt))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Removes every trailing separator: 'a:b::' becomes 'a:b'.
    /// </summary>
    private static string TrimSeparator(string sArg, char chSep)
    {
        return sArg.TrimEnd(chSep);
    }

    /// <summary>
    /// With hierarchy off the request passes through unchanged, trailing separators included.
    /// </summary>
    private LockRequest NormalizeLock(LockRequest lockObject)
    {
        if (!m_bUseHierarchy)
            return lockObject;

        return new LockRequest(TrimSeparator(lockObject.GetName(), m_chHierarchySeparator), lockObject.GetMode());
    }

    /// <summary>
    /// Returns only the ancestors, outermost first: 'a:b:c' gives 'a' and 'a:b' at the intent mode.
    /// A name with no separator gives an empty array; ExpandLock always appends the full name last,
    /// so removing the final entry is safe.
    /// </summary>
    private static LockRequest[] GetParentLocks(LockRequest lockObject, char chSep)
    {
        List<LockRequest> locks = new List<LockRequest>();
        ExpandLock(lockObject, chSep, locks);

        //
        // Remove the full lock object name at the end.
        //

        locks.RemoveAt(locks.Count - 1);

        return locks.ToArray();
    }

    /// <summary>
    /// Appends each prefix that ends before a separator, at LockRequest.IntentMode of the mode,
    /// then the full trimmed name at the original mode. Trace for 'a:b:c': separators at 1 and 3
    /// add 'a' and 'a:b', and then 'a:b:c' is added.
    /// </summary>
    private static void ExpandLock(LockRequest lockObject, char chSep, List<LockRequest> locks)
    {
        String sName = TrimSeparator(lockObject.GetName(), chSep);
        Int32 nPos = 0;
        Int32 nPrev = -1;
        LockMode lt = LockRequest.IntentMode(lockObject.GetMode());

        for (; ; )
        {
            nPos = sName.IndexOf(chSep, nPos);
            if (nPos < 0 || nPos >= sName.Length)
                break;

            // A separator at position 0, or right after the previous one, means an empty
            // component, so ':a' and 'a::b' throw.
            if (nPos <= nPrev + 1)
                throw new ArgumentException("Hierarchical lock component name cannot be empty");

            locks.Add(new LockRequest(sName.Substring(0, nPos), lt));
            nPrev = nPos;

            ++nPos;
        }

        //
        // Finally add full name.
        //
        locks.Add(new LockRequest(sName, lockObject.GetMode()));
    }

    /// <summary>
    /// All expansions go into one list, and a shared ancestor appears once per lock, so releasing
    /// 'a:b' and 'a:c' takes two counts from 'a'.
    /// </summary>
    private static List<LockRequest> ExpandLocks(IEnumerable<LockRequest> locks, char chSep)
    {
        List<LockRequest> sflLocks = new List<LockRequest>();

        foreach (LockRequest li in locks)
        {
            ExpandLock(li, chSep, sflLocks);
        }

        return sflLocks;
    }

    /// <summary>
    /// Drops only locks already held in exactly that mode; a stronger held mode does not count. The
    /// locks that remain are returned normalized.
    /// </summary>
    private List<LockRequest> FilterHeldLocks(LockOwner qOwner, IEnumerable<LockRequest> locks)
    {
        List<LockRequest> qReqLocks = new List<LockRequest>();
        foreach (LockRequest li in locks)
        {
            LockRequest li2 = NormalizeLock(li);

            LockGrant qqEntry;
            //
            // See if this owner already holds the specified
            // resource in this mode.
            //

            if (qOwner.grantsByResource.TryGetValue(li2.GetName(), out qqEntry)
                && qqEntry.request == null
                && qqEntry.counts[(Int32)li2.GetMode()] != 0)
                continue; // Already granted by owner.

            qReqLocks.Add(li2);
        }

        return qReqLocks;
    }

    private static void ValidateMode(LockMode lt)
    {
        if ((int)lt < 0 || (int)lt > 4)
            throw new ArgumentException("Invalid lock mode");
    }

    /// <summary>
    /// Add the 'additions' to the 'counts'
    /// </summary>
    private static void AddCounts(int[] counts, int[] additions)
    {
        for (int nt = 0; nt < counts.Length; ++nt)
            counts[nt] += additions[nt];
    }

    /// <summary>
    /// Folds one LockRequest into the per-name ResourceDemand for the request being built. On first
    /// sight of a name it records the owner's held grant there (existingGrant) and the Resource,
    /// taken from that grant or from m_resources, or null if the resource does not exist yet.
    /// isDirect starts as bParentHigh and is cleared by any later demand on the same name without
    /// it.
    /// </summary>
    private ResourceDemand AddDemand(Dictionary<string, ResourceDemand> dependencies, LockRequest li, LockOwner qOwner, bool bParentHigh)
    {
        ResourceDemand qDep;
        if (!dependencies.TryGetValue(li.GetName(), out qDep))
        {
            qDep = new ResourceDemand(li.GetName());
            dependencies.Add(qDep.resourceName, qDep);
            qDep.isDirect = bParentHigh;

            if (qOwner.grantsByResource.TryGetValue(li.GetName(), out qDep.existingGrant))
            {
                qDep.resourceHead = qDep.existingGrant.resource;
            }
            else if (!m_resources.TryGetValue(qDep.resourceName, out qDep.resourceHead))
            {
                qDep.resourceHead = null;
            }
        }
        else if (!bParentHigh)
        {
            qDep.isDirect = false;
        }

        Int32 nt = (Int32)li.GetMode();
        // Only the first demand for a mode looks for a grant to join; later demands just add to
        // requestCounts. A held grant is reused when CanShare allows it. Otherwise the owner's
        // pending grants on the same resource are searched for one that has this mode or covers
        // it.
        if (qDep.requestCounts[nt] == 0)
        {
            if ((qDep.existingGrant != null)
                && CanShare(qDep.resourceHead, qDep.existingGrant, li.GetMode()))
            {
                qDep.existingGrants[nt] = qDep.existingGrant;
            }
            else if (qOwner.requests.Any())
            {
                Boolean bFound = false;
                foreach (PendingRequest qq in qOwner.requests)
                {
                    foreach (LockGrant qLock in qq.grants)
                    {
                        if (qLock.resource.Name != li.GetName())
                            continue;

                        if (qLock.counts[nt] > 0)
                        {
                            qDep.existingGrants[nt] = qLock;
                            break;
                        }

                        if (!bFound && Covers(qLock, li.GetMode()))
                        {
                            qDep.existingGrants[nt] = qLock;
                            bFound = true;
                        }
                    }
                }
            }
        }

        ++qDep.requestCounts[nt];
        return qDep;
    }

    /// <summary>
    /// With an owner, the new bucket becomes the head and takes over that owner's grants and every
    /// held grant from the old head, so the head still contains all held grants. The pending grants
    /// left behind now sit outside the head, so their requests' waitCount rises. Without an owner,
    /// the bucket is appended at the tail behind every other bucket.
    /// </summary>
    private LockBucket CreateBucket(Resource qResource, LockOwner qOwner)
    {
        LockBucket qq = new LockBucket();
        qq.grants = new List<LockGrant>();

        if (qOwner != null)
        {
            //
            // A bucket for the owner is inserted at the head
            // of the resource.
            //

            if (qResource.head == null)
            {
                qResource.tail = qq;
            }
            else
            {
                qResource.head.previous = qq;
                //
                // Move the locks of the specified owner and the granted
                // locks from the old head into the new bucket.
                //
                foreach (LockGrant qGrant in qResource.head.grants)
                    if (qGrant.owner == qOwner || qGrant.request == null)
                    {
                        qq.grants.Add(qGrant);
                        qGrant.bucket = qq;
                    }

                // Moved grants are removed in a second pass because the first loop is still
                // enumerating head.grants.
                foreach (LockGrant qGrant in qq.grants)
                    qResource.head.grants.Remove(qGrant);


                //
                // The requests left in the old head now wait
                // one step longer.
                //
                IncrementWaitCounts(qResource, qResource.head);
            }

            qq.next = qResource.head;
            qResource.head = qq;
        }
        else
        {
            //
            // Otherwise the bucket is appended at the tail
            // of the resource.
            //

            qq.previous = qResource.tail;
            if (qq.previous == null)
            {
                qResource.head = qq;
            }
            else
            {
                qq.previous.next = qq;
            }

            qResource.tail = qq;
        }

        return qq;
    }

    /// <summary>
    /// Builds a PendingRequest with one LockGrant per resource and bucket used, or returns null
    /// when the deadlock check fails. It first folds all locks, plus their ancestors in hierarchy
    /// mode, into ResourceDemand entries keyed by name, and then places the grants. The owner is
    /// added to m_owners only on success, so a null result or an exception leaves no new owner
    /// behind.
    /// </summary>
    private PendingRequest CreateRequest(object kOwner, IEnumerable<LockRequest> locks)
    {
        Boolean bPresent = true;
        LockOwner qOwner;
        Dictionary<string, ResourceDemand> dependencies = new Dictionary<string, ResourceDemand>();

        if (!m_owners.TryGetValue(kOwner, out qOwner))
        {
            qOwner = new LockOwner();
            qOwner.owner = kOwner;
            qOwner.requests = new HashSet<PendingRequest>();
            qOwner.grantsByResource = new Dictionary<string, LockGrant>();
            bPresent = false;
        }

        PendingRequest qReq;
        List<LockGrant> locksGranted;

        foreach (LockRequest oLock in locks)
        {
            LockRequest li = NormalizeLock(oLock);
            ValidateMode(li.GetMode());
            Boolean bParentHigh = false;

            //
            // Fill out the dependency information.
            //
            if (m_bUseHierarchy)
            {
                // Ancestors are walked from the outermost. Once one of them is already held by
                // this owner in a mode covering the requested mode, every deeper level, including
                // the lock itself, is demanded as direct and placed at the head instead of the
                // tail.
                foreach (LockRequest li2 in GetParentLocks(li, m_chHierarchySeparator))
                {
                    ResourceDemand qq2 = AddDemand(dependencies, li2, qOwner, bParentHigh);
                    if (qq2.existingGrant != null && Covers(qq2.existingGrant, li.GetMode()))
                        bParentHigh = true;
                }
            }
            ResourceDemand qq = AddDemand(dependencies, li, qOwner, bParentHigh);
        }

        //
        // See if all parents are locked properly.
        //

        List<Resource> qResourcesToPlace = new List<Resource>();
        // Collects existing resources where a non-direct demand has a mode with no grant to join.
        // Those resources get a new tail bucket, which is what the deadlock check has to consider.
        foreach (ResourceDemand qqDep in dependencies.Values)
        {
            if (qqDep.resourceHead == null)
                continue;

            if (qqDep.isDirect)
                continue;

            for (Int32 nt = 0; nt < qqDep.requestCounts.Length; ++nt)
            {
                if (qqDep.requestCounts[nt] > 0 && qqDep.existingGrants[nt] == null)
                {
                    qResourcesToPlace.Add(qqDep.resourceHead);
                    break;
                }
            }
        }

        if (qResourcesToPlace.Any() && WouldDeadlock(qOwner, qResourcesToPlace))
        {
            //
            // Would have resulted in a deadlock.
            //

            return null;
        }

        qReq = new PendingRequest();
        qReq.owner = qOwner;

        locksGranted = new List<LockGrant>();

        try
        {
            // Resources are created here on first use, after the deadlock check has passed.
            foreach (ResourceDemand qDep in dependencies.Values)
            {
                Resource pResource = qDep.resourceHead;
                if (pResource == null
                    && !m_resources.TryGetValue(qDep.resourceName, out pResource))
                {
                    pResource = new Resource();
                    pResource.Name = qDep.resourceName;
                    m_resources.Add(pResource.Name, pResource);
                }

                LockBucket pLevel = null;
                LockGrant qLockParent = null;
                List<LockGrant> locksCreated = new List<LockGrant>();

                // For each mode with a count, the bucket is chosen in this order: the bucket of
                // the grant to join; else the bucket already chosen for this demand; else the head
                // (direct) or tail (otherwise). That last choice is replaced by a new bucket if it
                // is missing or holds another owner's grant in a conflicting mode.
                Int32 index = 0;
                while (index < qDep.requestCounts.Length)
                {
                    if (qDep.requestCounts[index] <= 0)
                    {
                        ++index;
                        continue;
                    }

                    LockGrant pLock = null;
                    LockBucket pLevelParent0;
                    if (!qDep.isDirect && qDep.existingGrants[index] != null)
                        pLevelParent0 = qDep.existingGrants[index].bucket;
                    else if (pLevel != null)
                    {
                        pLevelParent0 = pLevel;
                        pLock = qLockParent;
                    }
                    else
                    {
                        pLevelParent0 = qDep.isDirect ? pResource.head : pResource.tail;
                        // nlt is the OR of ConflictMask over every mode of this demand that has no
                        // grant to join, so one bucket is tested against all of those modes at
                        // once.
                        Int32 nlt = 0;
                        for (Int32 nt = 0; nt < qDep.requestCounts.Length; ++nt)
                            if (qDep.requestCounts[nt] > 0 && qDep.existingGrants[nt] == null)
                                nlt |= LockRequest.ConflictMask((LockMode)nt);

                        if (pLevelParent0 == null || !IsBucketCompatible(pLevelParent0, qOwner, nlt))
                            pLevelParent0 = CreateBucket(pResource, qDep.isDirect ? qOwner : null);

                        pLevel = pLevelParent0;
                    }

                    if (pLock == null)
                    {
                        // A demand keeps at most one grant per bucket, so a second mode landing in
                        // the same bucket adds to that grant's counts.
                        foreach (LockGrant qq in locksCreated)
                            if (qq.bucket == pLevelParent0)
                            {
                                pLock = qq;
                                break;
                            }

                        if (pLock == null)
                        {
                            pLock = new LockGrant();
                            pLock.request = qReq;
                            pLock.owner = qOwner;
                            pLock.resource = pResource;
                            pLock.bucket = pLevelParent0;
                            pLock.counts = new Int32[4];
                            pLevelParent0.grants.Add(pLock);
                            locksGranted.Add(pLock);

                            // This keeps waitCount equal to the number of the request's grants
                            // that lie outside their resource's head bucket.
                            if (pLock.bucket != pResource.head)
                                ++qReq.waitCount;

                            locksCreated.Add(pLock);
                        }

                        if (pLevelParent0 == pLevel)
                            qLockParent = pLock;
                    }

                    // E.g. two demands for mode 1 on one resource put 2 in counts[1] of the same
                    // grant.
                    pLock.counts[index] += qDep.requestCounts[index];

                    ++index;
                }
            }
        }
        catch
        {
            // Marking the request cancelled first makes RemoveGrant skip DecrementWait, so the
            // half-built request is never queued.
            qReq.cancelled = true;

            foreach (LockGrant qLock in locksGranted)
                RemoveGrant(qLock);

            throw;
        }


        if (!bPresent)
            m_owners.Add(kOwner, qOwner);

        qReq.grants = locksGranted.ToArray();
        qOwner.requests.Add(qReq);

        // Nothing to wait for, so the request is queued now and granted by the next ProcessQueue
        // run.
        if (qReq.waitCount == 0)
            m_queuedReqs.Enqueue(qReq);

        return qReq;
    }

    /// <summary>
    /// A held grant can be joined if it already covers the mode. Otherwise it can be joined only if
    /// its bucket is the last one and no other owner there holds a conflicting mode.
    /// </summary>
    private static bool CanShare(Resource qResource, LockGrant qLock, LockMode lt)
    {
        if (Covers(qLock, lt))
            return true;

        if (qLock.bucket.next != null)
            return false;

        return IsBucketCompatible(qLock.bucket, qLock.owner, lt);
    }

    private static bool IsBucketCompatible(LockBucket qLevel, LockOwner qOwner, LockMode lockmode)
    {
        return IsBucketCompatible(qLevel, qOwner, LockRequest.ConflictMask(lockmode));
    }

    /// <summary>
    /// bits has bit i set for each mode index i that conflicts, and the owner's own grants never
    /// conflict. E.g. bits 0b0110 fails if another owner holds mode 1 or 2 in this bucket.
    /// </summary>
    private static bool IsBucketCompatible(LockBucket qLevel, LockOwner qOwner, int bits)
    {
        foreach (LockGrant qLock in qLevel.grants)
        {
            if (qLock.owner == qOwner)
            {
                continue;
            }
            for (Int32 index = 0; index < qLock.counts.Length; ++index)
            {
                if ((bits & (1 << index)) != 0
                    && qLock.counts[index] != 0
                )
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Owners of every grant in the buckets ahead of each given grant, whether pending or held;
    /// only the WAITINGFOR output uses this.
    /// </summary>
    private List<LockOwner> GetBlockingOwners(IEnumerable<LockGrant> iLocks)
    {
        HashSet<LockOwner> affected = new HashSet<LockOwner>();
        foreach (LockGrant pRel in iLocks)
        {
            for (LockBucket pLevel = pRel.bucket.previous; pLevel != null; pLevel = pLevel.previous)
            {
                foreach (LockGrant qLock in pLevel.grants)
                    if (!affected.Contains(qLock.owner))
                        affected.Add(qLock.owner);
            }
        }

        return new List<LockOwner>(affected);
    }

    /// <summary>
    /// Owners with a grant in any bucket ahead of one of this owner's pending grants, that is, the
    /// owners it may be waiting on.
    /// </summary>
    private static HashSet<LockOwner> GetAncestorOwners(LockOwner qOwner)
    {
        HashSet<LockOwner> hsParentOwners = new HashSet<LockOwner>();

        foreach (PendingRequest qReq in qOwner.requests)
        {
            foreach (LockGrant qLock in qReq.grants)
            {
                for (LockBucket pLevel = qLock.bucket.previous; pLevel != null; pLevel = pLevel.previous)
                {
                    foreach (LockGrant qOwningLock in pLevel.grants)
                        if (!hsParentOwners.Contains(qOwningLock.owner))
                            hsParentOwners.Add(qOwningLock.owner);
                }
            }
        }

        return hsParentOwners;
    }

    /// <summary>
    /// Depth-first search over who waits on whom, starting from startOwner. The starting set also
    /// includes every owner with a grant on a resource that will get a new tail bucket, since the
    /// new grant would wait behind all of them. Reaching an owner already on the current path, or
    /// the owner being expanded, counts as a cycle.
    /// </summary>
    private bool WouldDeadlock(LockOwner startOwner, List<Resource> iResources)
    {
        HashSet<LockOwner> visited = new HashSet<LockOwner>();
        Stack<LockOwner> stackOwner = new Stack<LockOwner>();
        Stack<Queue<LockOwner>> stackAncestors = new Stack<Queue<LockOwner>>();
        HashSet<LockOwner> hsRoute = new HashSet<LockOwner>();

        // An owner with no held grants is treated as unable to close a cycle.
        if (startOwner.grantsByResource.Count == 0)
            return false;

        LockOwner qOwner = startOwner;

        HashSet<LockOwner> hsAncestors = GetAncestorOwners(startOwner);
        foreach (Resource pRes in iResources)
        {
            for (LockBucket pLevel = pRes.tail; pLevel != null; pLevel = pLevel.previous)
            {
                foreach (LockGrant qLock in pLevel.grants)
                    if (!hsAncestors.Contains(qLock.owner))
                        hsAncestors.Add(qLock.owner);
            }
        }

        Queue<LockOwner> ancestors = new Queue<LockOwner>(hsAncestors);

        // ancestors holds the owners still to try from qOwner. stackOwner and stackAncestors save
        // the parent's place when the search descends, hsRoute holds the owners on the current
        // path, and visited holds fully explored owners, which are skipped.
        for (;;)
        {
            if (!ancestors.Any())
            {
                visited.Add(qOwner);

                if (!stackOwner.Any())
                    break;

                qOwner = stackOwner.Pop();
                hsRoute.Remove(qOwner);
                ancestors = stackAncestors.Pop();

                continue;
            }

            LockOwner qAncestor = ancestors.Dequeue();

            //
            // Check ancestor owners list, first for them being a route element,
            // in which case there will have been created a cycle and a deadlock.
            //
            if (hsRoute.Contains(qAncestor) || qAncestor == qOwner)
                return true;


            //
            // Check for them already being visited, in which case they cannot
            // possibly create a cycle.
            //
            if (visited.Contains(qAncestor))
                continue;

            //
            // Now add the owner's ancestors to the list of ancestors to check.
            //

            HashSet<LockOwner> hsOwnerAncestors = GetAncestorOwners(qAncestor);

            stackAncestors.Push(ancestors);
            stackOwner.Push(qOwner);

            hsRoute.Add(qOwner);

            ancestors = new Queue<LockOwner>(hsOwnerAncestors);

            qOwner = qAncestor;
        }

        return false;
    }

    /// <summary>
    /// Grants queued requests in FIFO order, and only one loop runs at a time. While a callback
    /// executes, m_queueThread is set and every other call returns at once; requests queued in the
    /// meantime are handled by the running loop after the callback returns.
    /// </summary>
    private void ProcessQueue()
    {
        if (m_queueThread != null)
            return;

        while (m_queuedReqs.Any())
        {
            PendingRequest qReq = m_queuedReqs.Dequeue();

            // Cancelled requests can still be in the queue, and they are skipped here.
            if (qReq.cancelled)
                continue;

            Trace.Assert(qReq.waitCount == 0);
            qReq.owner.requests.Remove(qReq);
            // Setting cancelled also marks a granted request as no longer pending; CancelRequest
            // and Acquire rely on this.
            qReq.cancelled = true;

            foreach (LockGrant qLock in qReq.grants)
            {
                // A null request marks the grant as held.
                qLock.request = null;

                LockGrant qOwnerLock;
                if (!qReq.owner.grantsByResource.TryGetValue(qLock.resource.Name, out qOwnerLock))
                {
                    qReq.owner.grantsByResource.Add(qLock.resource.Name, qLock);
                    qOwnerLock = qLock;
                }
                else
                {
                    // An owner keeps one held grant per resource, so the new grant's counts are
                    // merged into the existing one and the new grant leaves its bucket.
                    AddCounts(qOwnerLock.counts, qLock.counts);
                    qLock.bucket.grants.Remove(qLock);
                }

                // A newly held ancestor may now cover the same owner's pending grants on its
                // sub-resources.
                if (m_bUseHierarchy)
                    PromoteDependents(qLock);
            }

            if (!qReq.owner.grantsByResource.Any() && !qReq.owner.requests.Any())
                m_owners.Remove(qReq.owner.owner);

            if (qReq.callback != null)
            {
                // The callback runs without m_locker so it can call back into the manager.
                // Monitor.Exit drops only one level, so a thread holding m_locker more than once
                // (RemoveAllOwners through RemoveOwner, for example) keeps it during the callback.
                m_queueRequest = qReq;
                m_queueThread = Thread.CurrentThread;
                Monitor.Exit(m_locker);
                try
                {
                    qReq.callback(qReq.owner.owner, qReq.callbackState);
                }
                finally
                {
                    Monitor.Enter(m_locker);
                    m_queueRequest = null;
                    m_queueThread = null;
                    // Wakes RemoveOwner and RemoveAllOwners, which wait for the callback to
                    // finish.
                    Monitor.PulseAll(m_locker);
                }
            }
        }
    }

    private void IncrementWaitCounts(Resource qRes, LockBucket qLevel)
    {
        // Every grant left in the old head belongs to a pending request, and each now sits outside
        // the head, so its request's waitCount rises by one.
        foreach (LockGrant qLock in qLevel.grants)
        {
            Trace.Assert(qLock.request != null);
            Trace.Assert(qLock.request.waitCount > 0);
            ++qLock.request.waitCount;
        }
    }

    /// <summary>
    /// Queues the request once its last grant has reached a head bucket.
    /// </summary>
    private void DecrementWait(LockGrant qLock)
    {
        qLock.request.waitCount--;
        if (qLock.request.waitCount == 0)
            m_queuedReqs.Enqueue(qLock.request);
    }

    /// <summary>
    /// After qRelLock becomes held, moves the same owner's pending grants on sub-resources up to
    /// the head of their resources when qRelLock covers all their modes. The separator is appended
    /// to the name so a grant on 'a' promotes 'a:b' but not 'ab'. A grant goes into the current
    /// head if no other owner there conflicts with any of its modes, otherwise into a new head
    /// bucket for the owner; either way its request waits on one grant fewer.
    /// </summary>
    private void PromoteDependents(LockGrant qRelLock)
    {
        string relInitial = qRelLock.resource.Name + m_chHierarchySeparator.ToString();
        foreach (PendingRequest qReq in qRelLock.owner.requests.ToArray())
        {
            foreach (LockGrant qLock in qReq.grants)
            {
                LockBucket pLevel = qLock.bucket;
                LockBucket pParentLevel = qLock.resource.head;
                //
                // Only waiting locks on sub-resources that are covered
                // by the granted lock are considered.
                //
                if (qLock.request == null
                    || qLock.bucket == qLock.resource.head
                    || !(qLock.resource.Name.StartsWith(relInitial))
                    || !(CoversAll(qRelLock, qLock.counts))
                )
                    continue;

                // This is a dependent lock that must be moved up.

                Trace.Assert(pParentLevel != null);
                pLevel.grants.Remove(qLock);

                pLevel = null;

                bool bOneHigher = false;
                for (int nt = 0; nt < qLock.counts.Length; ++nt)
                {
                    if (qLock.counts[nt] == 0)
                        continue;

                    if (!IsBucketCompatible(pParentLevel, qLock.owner, (LockMode)nt))
                    {
                        bOneHigher = true;
                        break;
                    }
                }

                if (!bOneHigher)
                    pLevel = pParentLevel;
                else
                    pLevel = CreateBucket(qLock.resource, qRelLock.owner);

                pLevel.grants.Add(qLock);
                qLock.bucket = pLevel;

                DecrementWait(qLock);
            }
        }
    }

    /// <summary>
    /// Marks the request as no longer pending before removing its grants, so RemoveGrant neither
    /// decrements waitCount nor queues it. The owner is dropped from m_owners if it is left with
    /// nothing.
    /// </summary>
    private void CancelRequest(PendingRequest qReq)
    {
        if (!qReq.cancelled)
        {
            qReq.owner.requests.Remove(qReq);
            qReq.cancelled = true;

            if (!qReq.owner.grantsByResource.Any() && !qReq.owner.requests.Any())
                m_owners.Remove(qReq.owner.owner);
        }

        foreach (LockGrant qLock in qReq.grants)
            RemoveGrant(qLock);
    }

    /// <summary>
    /// Takes one count; the grant is removed only when every mode count has reached zero.
    /// </summary>
    private void ReleaseHold(LockHold qRel)
    {
        LockGrant qLock = qRel.grant;
        Trace.Assert(qLock.counts[(Byte)qRel.mode] > 0);

        if (--qLock.counts[(Byte)qRel.mode] > 0)
            return;

        foreach (Int32 nt in qLock.counts)
        {
            if (nt > 0)
                return;
        }

        RemoveGrant(qLock);
    }

    /// <summary>
    /// Takes count at once; removal follows the same all-zero rule.
    /// </summary>
    private void ReleaseHold(LockHold qRel, Int32 count)
    {
        LockGrant qLock = qRel.grant;
        qLock.counts[(Byte)qRel.mode] -= count;

        foreach (Int32 nt in qLock.counts)
        {
            if (nt > 0)
                return;
        }

        RemoveGrant(qLock);
    }

    /// <summary>
    /// Detaches a grant from its owner (if held) and from its bucket, and unlinks the bucket once
    /// it is empty. If that bucket was the head, the next bucket becomes the head and each of its
    /// grants' requests waits on one grant fewer; if no bucket remains, the resource is dropped
    /// from m_resources.
    /// </summary>
    private void RemoveGrant(LockGrant qLock)
    {
        LockBucket qLevel = qLock.bucket;

        if (qLock.request == null)
        {
            qLock.owner.grantsByResource.Remove(qLock.resource.Name);
            if (!qLock.owner.grantsByResource.Any() && !qLock.owner.requests.Any())
                m_owners.Remove(qLock.owner.owner);
        }
        else if (!qLock.request.cancelled)
        {
            //
            // The lock was not granted yet, so it is cleared before
            // it is taken out of its bucket.
            //
            for (Int32 index = 0; index < qLock.counts.Length; ++index)
                qLock.counts[index] = 0;


            // A pending grant outside the head was counted in waitCount, so removing it uncounts
            // it, which may make the request grantable.
            if (qLevel != qLock.resource.head)
                DecrementWait(qLock);
        }

        qLevel.grants.Remove(qLock);

        if (!qLevel.grants.Any())
        {
            if (qLevel.next == null)
            {
                qLock.resource.tail = qLevel.previous;

            }
            else
                qLevel.next.previous = qLevel.previous;

            if (qLevel.previous == null)
            {
                LockBucket qLevelNew = qLevel.next;

                qLock.resource.head = qLevelNew;
                if (qLevelNew == null)
                {
                    m_resources.Remove(qLock.resource.Name);
                }
                else
                {
                    foreach (LockGrant qLockNew in qLevelNew.grants)
                        DecrementWait(qLockNew);
                }
            }
            else
                qLevel.previous.next = qLevel.next;
        }
    }

    /// <summary>
    /// Comma-separated names of the modes with a nonzero count; used for held grants.
    /// </summary>
    private static String FormatModes(LockGrant qLock)
    {
        List<String> modes = new List<string>();
        for (Int32 nt = 0; nt < qLock.counts.Length; ++nt)
        {
            if (qLock.counts[nt] != 0)
                modes.Add(LockRequest.ModeName((LockMode)nt));
        }

        return String.Join(",", modes);
    }

    /// <summary>
    /// Mode names joined with no separator, or '(None)' when no count is positive; used for pending
    /// grants.
    /// </summary>
    private string FormatCounts(Int32[] counts)
    {
        string s = string.Empty;
        for (int nt = 0; nt < counts.Length; ++nt)
            if (counts[nt] > 0)
                s += LockRequest.ModeName((LockMode)nt);

        if (String.IsNullOrEmpty(s))
            return "(None)";

        return s;
    }

    /// <summary>
    /// One GRANTED line per held grant, then a numbered REQ line per pending request, marked
    /// GRANTABLE when its waitCount is 0. Each grant of a request gets its own line listing the
    /// owners in earlier buckets. HashSet enumeration order sets the REQ numbering.
    /// </summary>
    private void AppendOwnerText(LockOwner qOwner, StringBuilder sb, String indent)
    {
        Int32 n;

        foreach (LockGrant qLock in qOwner.grantsByResource.Values)
            sb.AppendLine(string.Format("{0}GRANTED: {1} [{2}]", indent, FormatModes(qLock), qLock.resource.Name));

        n = 0;
        foreach (PendingRequest qReq in qOwner.requests)
        {
            n++;
            sb.AppendLine(string.Format("{0}REQ{1} {2}", indent, n, (qReq.waitCount == 0) ? "GRANTABLE" : "WAITING"));
            foreach (LockGrant qLock in qReq.grants)
            {
                Trace.Assert(qLock.request == qReq);
                List<LockOwner> waitfors = GetBlockingOwners(new LockGrant[] { qLock });
                if (waitfors.Any())
                {
                    List<Object> names = new List<Object>();
                    foreach (LockOwner qWaitFor in waitfors)
                        names.Add(qWaitFor.owner);
                    sb.AppendLine(string.Format("{0}\t{1} [{2}] WAITINGFOR {3}", indent,
                        FormatCounts(qLock.counts), qLock.resource.Name, String.Join(", ", names)));
                }
                else
                    sb.AppendLine(string.Format("{0}\t{1} [{2}] GRANTABLE", indent,
                        FormatCounts(qLock.counts), qLock.resource.Name));
            }
        }
    }

    /// <summary>
    /// Same content as the text form, written as grant, req and lock elements, with names and
    /// owners inserted as given.
    /// </summary>
    private void AppendOwnerXml(LockOwner qOwner, StringBuilder sb)
    {
        foreach (LockGrant qLock in qOwner.grantsByResource.Values)
            sb.AppendFormat("<grant name=\"{0}\" mode =\"{1}\"/>", qLock.resource.Name, FormatModes(qLock));

        foreach (PendingRequest qReq in qOwner.requests)
        {
            if (qReq.waitCount == 0)
                sb.Append("<req grantable=\"true\">");
            else
                sb.Append("<req>");
            foreach (LockGrant qLock in qReq.grants)
            {
                Trace.Assert(qLock.request == qReq);
                List<LockOwner> waitfors = GetBlockingOwners(new LockGrant[] { qLock });
                if (waitfors.Any())
                {
                    List<Object> names = new List<Object>();
                    foreach (LockOwner qWaitFor in waitfors)
                        names.Add(qWaitFor.owner);
                    sb.AppendFormat("<lock name=\"{0}\" mode=\"{1}\" waitingfor=\"{2}\"/>", qLock.resource.Name,
                        FormatCounts(qLock.counts), String.Join(", ", names));
                }
                else
                    sb.AppendFormat("<lock name=\"{0}\" mode=\"{1}\"/>",
                        qLock.resource.Name, FormatCounts(qLock.counts));
            }

            sb.Append("</req>");
        }
    }

    #endregion Implementation Help

    #region Implementation

    /// <summary>
    /// Queue for one resource name, running from head (held and grantable grants) to tail (latest
    /// waiters); it is removed from m_resources when it has no buckets.
    /// </summary>
    private class Resource
    {
        #region Attributes

        public String Name;
        public LockBucket head;
        public LockBucket tail;

        #endregion Attributes
    }

    /// <summary>
    /// One position in a resource's queue; the grants in it wait behind the same buckets ahead.
    /// </summary>
    private class LockBucket
    {
        #region Attributes

        public LockBucket previous;
        public LockBucket next;
        public List<LockGrant> grants;

        #endregion Attributes

    }

    /// <summary>
    /// One owner's share of one resource at one bucket. counts has one entry per mode index from 0
    /// to 3, and request is null once the grant is held.
    /// </summary>
    private class LockGrant
    {
        #region Attributes

        public Resource resource;
        public LockBucket bucket;
        public LockOwner owner;
        public PendingRequest request;
        public Int32[] counts;

        #endregion Attributes

    }

    /// <summary>
    /// A grant paired with the mode to release from it.
    /// </summary>
    private struct LockHold
    {
        public LockGrant grant;
        public LockMode mode;

        public LockHold(LockGrant pRel, LockMode mode)
        {
            grant = pRel;
            this.mode = mode;
        }
    }

    /// <summary>
    /// State for one owner key: held grants by resource name and pending requests. It is removed
    /// from m_owners when both are empty.
    /// </summary>
    private class LockOwner
    {
        #region Attributes

        public Object owner;
        public Dictionary<String, LockGrant> grantsByResource;
        public HashSet<PendingRequest> requests;

        #endregion Attributes
    }

    /// <summary>
    /// waitCount is the number of its grants outside their resource's head bucket. cancelled is set
    /// both on cancellation and once the request is granted, so true means no longer pending.
    /// </summary>
    private class PendingRequest
    {
        #region Attributes

        public LockOwner owner;
        public LockGrant[] grants;
        public Int32 waitCount;
        public Boolean cancelled;
        public LockCallback callback;
        public Object callbackState;

        #endregion Attributes
    }

    /// <summary>
    /// Working totals for one resource while CreateRequest builds a request: requestCounts per
    /// mode, existingGrants[mode] as the grant to join for that mode, resourceHead as the Resource
    /// or null, existingGrant as the owner's held grant, and isDirect for head placement.
    /// </summary>
    private class ResourceDemand
    {
        #region Attributes

        public String resourceName;
        public Int32[] requestCounts;
        public LockGrant[] existingGrants;
        public Resource resourceHead;
        public LockGrant existingGrant;
        public Boolean isDirect;

        #endregion Attributes

        #region Construction

        public ResourceDemand(String sResourceName)
        {
            resourceName = sResourceName;
            requestCounts = new Int32[4];
            existingGrants = new LockGrant[4];
        }

        #endregion Construction
    }

    /// <summary>
    /// Signal matches LockCallback and serves as Acquire's callback. Setting signaled under gate
    /// lets the waiter notice a signal that was sent before it started waiting.
    /// </summary>
    private sealed class WaitState
    {
        public object gate;
        public bool signaled;

        internal void Signal(object s, object e)
        {
            lock (gate)
            {
                signaled = true;
                Monitor.PulseAll(gate);
            }
        }
    }

    #endregion Implementation

    private bool m_bUseHierarchy;
    private object m_locker;
    private char m_chHierarchySeparator;
    /// <summary>
    /// Only resources that currently have buckets are kept, keyed by normalized name.
    /// </summary>
    private Dictionary<string, Resource> m_resources;
    /// <summary>
    /// Holds requests whose waitCount reached 0, in the order they became grantable.
    /// </summary>
    private Queue<PendingRequest> m_queuedReqs;
    private Dictionary<object, LockOwner> m_owners;
    /// <summary>
    /// Both fields are set only while ProcessQueue runs a callback: the request being called back
    /// and the thread running it.
    /// </summary>
    private PendingRequest m_queueRequest;
    private Thread m_queueThread;

    /// <summary>
    /// Invoked with the owner key and the callback state supplied when the request was made.
    /// </summary>
    public delegate void LockCallback(Object s, Object e);
}
}
