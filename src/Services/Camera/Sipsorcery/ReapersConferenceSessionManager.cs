/*
 * Tracks conference calls by call ID in one dictionary guarded by a single lock, and reports adds,
 * state changes and removals through ParticipantChanged. Register creates or reuses an entry,
 * UpdateState records the latest WebRTC peer state and maps it to a change kind, and Remove drops
 * an entry with a caller-chosen change kind. A five-second timer sweeps entries whose state has
 * sat unchanged past a per-state limit and removes them through Remove. Callers and event handlers
 * only ever receive clones, and events are raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ObneBex.Services.Camera.Sipsorcery
{
    /// <summary>
    /// Mutable record of one call; the manager keeps one instance per call ID internally and hands
    /// out copies made by Clone, so editing a returned instance never changes the stored one.
    /// </summary>
    public sealed class ReapersConferenceCallSnapshot
    {
        public string CallId { get; set; }
        public string LocalUser { get; set; }
        public string RemoteUser { get; set; }
        public string Room { get; set; }
        public bool IsCaller { get; set; }
        public ReapersWebRtcPeerState State { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime LastStateChangeUtc { get; set; }
        public string LastDetail { get; set; }

        /// <summary>
        /// Every string starts empty so readers need no null checks, and both timestamps start at
        /// construction time.
        /// </summary>
        public ReapersConferenceCallSnapshot()
        {
            CallId = "";
            LocalUser = "";
            RemoteUser = "";
            Room = "";
            LastDetail = "";
            CreatedUtc = DateTime.UtcNow;
            LastStateChangeUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Pairs the kind of change with a copy of the call as it stood when the change was made.
    /// </summary>
    public sealed class ReapersConferenceParticipantChangedEventArgs : EventArgs
    {
        public ReapersConferenceParticipantChange Change { get; private set; }
        public ReapersConferenceCallSnapshot Call { get; private set; }

        public ReapersConferenceParticipantChangedEventArgs(
            ReapersConferenceParticipantChange change,
            ReapersConferenceCallSnapshot call)
        {
            Change = change;
            Call = call;
        }
    }

    public sealed class ReapersConferenceSessionManager : IDisposable
    {
        private readonly object syncRoot = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "Call-A" and "call-a" name the same entry in
        /// Register, UpdateState, Remove and ContainsCall.
        /// </summary>
        private readonly Dictionary<string, ReapersConferenceCallSnapshot> calls =
            new Dictionary<string, ReapersConferenceCallSnapshot>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Runs CleanupTimer_Tick on a thread-pool thread every five seconds, starting five seconds
        /// after construction.
        /// </summary>
        private readonly Timer cleanupTimer;
        private bool disposed;

        /// <summary>
        /// These three limits are measured from LastStateChangeUtc by the sweep; because the sweep
        /// runs every five seconds, an entry can outlive its limit by up to about five seconds, so
        /// with FailedRetention at 8 s a failed call disappears between 8 and roughly 13 s after it
        /// failed.
        /// </summary>
        public TimeSpan ConnectingTimeout { get; set; }
        public TimeSpan DisconnectedTimeout { get; set; }
        public TimeSpan FailedRetention { get; set; }

        public event EventHandler<ReapersConferenceParticipantChangedEventArgs> ParticipantChanged;

        public ReapersConferenceSessionManager()
        {
            ConnectingTimeout = TimeSpan.FromSeconds(45);
            DisconnectedTimeout = TimeSpan.FromSeconds(20);
            FailedRetention = TimeSpan.FromSeconds(8);
            cleanupTimer = new Timer(CleanupTimer_Tick, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        public ReapersConferenceCallSnapshot Register(
            string callId,
            string localUser,
            string remoteUser,
            string room,
            bool isCaller)
        {
            // Whitespace or null IDs are rejected before the lock, unlike UpdateState and Remove,
            // which quietly ignore unknown IDs.
            if (string.IsNullOrWhiteSpace(callId))
            {
                throw new ArgumentException("Call ID is required.", "callId");
            }

            ReapersConferenceCallSnapshot snapshot;
            bool isNew = false;

            lock (syncRoot)
            {
                // Register throws after disposal, while the other methods just return.
                ThrowIfDisposed();

                // For an ID already present, the stored entry is kept as is: the user, room and
                // caller arguments are ignored and an Updated event is raised instead of Added.
                if (!calls.TryGetValue(callId, out snapshot))
                {
                    snapshot = new ReapersConferenceCallSnapshot
                    {
                        CallId = callId,
                        LocalUser = localUser ?? "",
                        RemoteUser = remoteUser ?? "",
                        Room = room ?? "",
                        IsCaller = isCaller,
                        State = ReapersWebRtcPeerState.New,
                        CreatedUtc = DateTime.UtcNow,
                        LastStateChangeUtc = DateTime.UtcNow
                    };

                    calls[callId] = snapshot;
                    isNew = true;
                }
            }

            // The event and the return value each get their own clone, so a handler and the caller
            // never share one instance.
            RaiseChanged(isNew ? ReapersConferenceParticipantChange.Added : ReapersConferenceParticipantChange.Updated, Clone(snapshot));
            return Clone(snapshot);
        }

        public void UpdateState(string callId, ReapersWebRtcPeerState state, string detail)
        {
            ReapersConferenceCallSnapshot snapshot = null;
            ReapersConferenceParticipantChange change = ReapersConferenceParticipantChange.Updated;

            lock (syncRoot)
            {
                // A null ID is swapped for an empty string because the dictionary cannot look up a
                // null key; a missing call or a disposed manager returns without raising anything.
                if (disposed || !calls.TryGetValue(callId ?? "", out snapshot))
                {
                    return;
                }

                snapshot.State = state;
                snapshot.LastDetail = detail ?? "";
                // Resetting the timestamp restarts the sweep's clock, even when the state is the
                // same; a call still Connecting at 40 s that is updated to Connecting again gets a
                // fresh 45 s window.
                snapshot.LastStateChangeUtc = DateTime.UtcNow;

                // Only Connected, Disconnected and Failed have their own change kind; every other
                // state, Closed included, is reported as Updated.
                if (state == ReapersWebRtcPeerState.Connected)
                {
                    change = ReapersConferenceParticipantChange.Connected;
                }
                else if (state == ReapersWebRtcPeerState.Disconnected)
                {
                    change = ReapersConferenceParticipantChange.Disconnected;
                }
                else if (state == ReapersWebRtcPeerState.Failed)
                {
                    change = ReapersConferenceParticipantChange.Failed;
                }

                // The copy is taken inside the lock so the event shows a consistent entry even if
                // another thread updates it right after the lock is released.
                snapshot = Clone(snapshot);
            }

            RaiseChanged(change, snapshot);
        }

        /// <summary>
        /// Returns false, raising nothing, when the ID is null, unknown or the manager is disposed;
        /// otherwise removes the entry and raises the given change with a final copy.
        /// </summary>
        public bool Remove(string callId, ReapersConferenceParticipantChange change, string detail)
        {
            ReapersConferenceCallSnapshot snapshot = null;

            lock (syncRoot)
            {
                if (disposed || !calls.TryGetValue(callId ?? "", out snapshot))
                {
                    return false;
                }

                calls.Remove(callId);
                // A null detail keeps the last recorded detail, which is how the sweep passes
                // through a failed call's reason.
                snapshot.LastDetail = detail ?? snapshot.LastDetail;
                snapshot.LastStateChangeUtc = DateTime.UtcNow;
                snapshot = Clone(snapshot);
            }

            RaiseChanged(change, snapshot);
            return true;
        }

        public bool ContainsCall(string callId)
        {
            lock (syncRoot)
            {
                return !disposed && calls.ContainsKey(callId ?? "");
            }
        }

        /// <summary>
        /// Matches the remote user case-insensitively and skips Closed and Failed entries, which
        /// may still sit in the table until the sweep removes them; a blank name returns false
        /// without scanning.
        /// </summary>
        public bool HasCallWithUser(string remoteUser)
        {
            if (string.IsNullOrWhiteSpace(remoteUser))
            {
                return false;
            }

            lock (syncRoot)
            {
                foreach (KeyValuePair<string, ReapersConferenceCallSnapshot> pair in calls)
                {
                    if (string.Equals(pair.Value.RemoteUser, remoteUser, StringComparison.OrdinalIgnoreCase) &&
                        pair.Value.State != ReapersWebRtcPeerState.Closed &&
                        pair.Value.State != ReapersWebRtcPeerState.Failed)
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Returns independent copies in dictionary enumeration order, which is not a guaranteed
        /// order.
        /// </summary>
        public IList<ReapersConferenceCallSnapshot> GetSnapshots()
        {
            List<ReapersConferenceCallSnapshot> result =
                new List<ReapersConferenceCallSnapshot>();

            lock (syncRoot)
            {
                foreach (KeyValuePair<string, ReapersConferenceCallSnapshot> pair in calls)
                {
                    result.Add(Clone(pair.Value));
                }
            }

            return result;
        }

        /// <summary>
        /// Decides removals under the lock but performs them afterwards, because the dictionary
        /// cannot be changed while it is enumerated and because Remove takes the lock itself and
        /// raises events, which should happen outside it.
        /// </summary>
        private void CleanupTimer_Tick(object state)
        {
            List<Tuple<string, ReapersConferenceParticipantChange, string>> removals =
                new List<Tuple<string, ReapersConferenceParticipantChange, string>>();

            DateTime now = DateTime.UtcNow;

            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                foreach (KeyValuePair<string, ReapersConferenceCallSnapshot> pair in calls)
                {
                    ReapersConferenceCallSnapshot snapshot = pair.Value;
                    TimeSpan age = now - snapshot.LastStateChangeUtc;

                    // States before a connection is established share ConnectingTimeout; a call
                    // left in New for 45 s is reported as TimedOut.
                    if ((snapshot.State == ReapersWebRtcPeerState.New ||
                        snapshot.State == ReapersWebRtcPeerState.Initializing ||
                        snapshot.State == ReapersWebRtcPeerState.Gathering ||
                        snapshot.State == ReapersWebRtcPeerState.Connecting) &&
                        age >= ConnectingTimeout)
                    {
                        // States not listed in any branch, such as Connected, are never removed by
                        // the sweep.
                        removals.Add(Tuple.Create(pair.Key, ReapersConferenceParticipantChange.TimedOut, "Conference connection timed out."));
                    }
                    else if (snapshot.State == ReapersWebRtcPeerState.Disconnected &&
                        age >= DisconnectedTimeout)
                    {
                        removals.Add(Tuple.Create(pair.Key, ReapersConferenceParticipantChange.TimedOut, "Disconnected conference peer expired."));
                    }
                    else if ((snapshot.State == ReapersWebRtcPeerState.Failed ||
                        snapshot.State == ReapersWebRtcPeerState.Closed) &&
                        age >= FailedRetention)
                    {
                        // Failed and Closed calls are kept briefly so they can still be read, then
                        // reported as Removed with their last detail.
                        removals.Add(Tuple.Create(pair.Key, ReapersConferenceParticipantChange.Removed, snapshot.LastDetail));
                    }
                }
            }

            for (int index = 0; index < removals.Count; index++)
            {
                // Remove looks the ID up again and returns false without an event if the entry has
                // already gone.
                Remove(removals[index].Item1, removals[index].Item2, removals[index].Item3);
            }
        }

        /// <summary>
        /// The handler is copied to a local first so an unsubscription between the null check and
        /// the call cannot leave it null; it runs on the calling thread, which for the sweep is the
        /// timer thread.
        /// </summary>
        private void RaiseChanged(ReapersConferenceParticipantChange change, ReapersConferenceCallSnapshot snapshot)
        {
            EventHandler<ReapersConferenceParticipantChangedEventArgs> handler = ParticipantChanged;
            if (handler != null)
            {
                handler(this, new ReapersConferenceParticipantChangedEventArgs(change, snapshot));
            }
        }

        /// <summary>
        /// Copies all nine properties; the strings are immutable, so the copy shares nothing
        /// mutable with the source.
        /// </summary>
        private static ReapersConferenceCallSnapshot Clone(ReapersConferenceCallSnapshot source)
        {
            if (source == null)
            {
                return null;
            }

            return new ReapersConferenceCallSnapshot
            {
                CallId = source.CallId,
                LocalUser = source.LocalUser,
                RemoteUser = source.RemoteUser,
                Room = source.Room,
                IsCaller = source.IsCaller,
                State = source.State,
                CreatedUtc = source.CreatedUtc,
                LastStateChangeUtc = source.LastStateChangeUtc,
                LastDetail = source.LastDetail
            };
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("ReapersConferenceSessionManager");
            }
        }

        /// <summary>
        /// Stops the sweep timer and empties the table without raising events for the cleared
        /// calls; afterwards Register throws, UpdateState and Remove do nothing, and ContainsCall
        /// returns false.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            cleanupTimer.Dispose();

            lock (syncRoot)
            {
                calls.Clear();
            }
        }
    }
}
