/*
 * Tracks conference calls whose caller-side leg dropped and, after a delay, asks the application
 * through RecoveryRequested to place them again. Observe feeds participant changes in: a
 * caller-side Disconnected creates or refreshes a pending entry keyed by call id, while Connected,
 * Removed, TimedOut and Failed cancel it. A one-second timer raises the request for each entry
 * that has come due and then parks it. The entry stays parked until CompleteAttempt reports the
 * outcome, which either clears it or schedules the next attempt, up to MaximumAttempts. All
 * pending state is guarded by syncRoot.
 */
using System;
using System.Collections.Generic;

namespace ObneBex.Services.Camera.Sipsorcery
{
    /// <summary>
    /// Turns a dropped primary conference leg into a recovery request.
    /// Only the caller schedules the new call.
    /// </summary>
    public sealed class ReapersConferenceRecoveryCoordinator : IDisposable
    {
        /// <summary>
        /// Pending recovery for one call: a private copy of the call snapshot, the time the next
        /// request is due, and the 1-based attempt number.
        /// </summary>
        private sealed class RecoveryEntry
        {
            public ReapersConferenceCallSnapshot Call;
            public DateTime DueUtc;
            public int Attempt;
        }

        private readonly object syncRoot = new object();
        private readonly System.Threading.Timer timer;
        /// <summary>
        /// Call ids are compared case-insensitively, so ids differing only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, RecoveryEntry> pending = new Dictionary<string, RecoveryEntry>(StringComparer.OrdinalIgnoreCase);
        private bool disposed;

        public TimeSpan RecoveryDelay { get; set; }
        public int MaximumAttempts { get; set; }

        public event EventHandler<ReapersConferenceRecoveryRequestedEventArgs> RecoveryRequested;

        public ReapersConferenceRecoveryCoordinator()
        {
            RecoveryDelay = TimeSpan.FromSeconds(5.0);
            MaximumAttempts = 2;
            // The timer ticks every second, so a request fires between RecoveryDelay and about one
            // second after it.
            timer = new System.Threading.Timer(Timer_Tick, null, TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(1.0));
        }

        public void Observe(ReapersConferenceParticipantChange change, ReapersConferenceCallSnapshot call)
        {
            if (call == null || string.IsNullOrWhiteSpace(call.CallId))
            {
                return;
            }

            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                switch (change)
                {
                    case ReapersConferenceParticipantChange.Connected:
                    case ReapersConferenceParticipantChange.Removed:
                    case ReapersConferenceParticipantChange.TimedOut:
                    case ReapersConferenceParticipantChange.Failed:
                        pending.Remove(call.CallId);
                        return;
                    case ReapersConferenceParticipantChange.Disconnected:
                        // Only the side that placed the call schedules recovery; a disconnect seen
                        // by the callee is ignored.
                        if (!call.IsCaller)
                        {
                            return;
                        }
                        if (!pending.TryGetValue(call.CallId, out RecoveryEntry entry))
                        {
                            entry = new RecoveryEntry { Call = Clone(call), DueUtc = DateTime.UtcNow.Add(RecoveryDelay), Attempt = 1 };
                            pending[call.CallId] = entry;
                        }
                        else
                        {
                            // A repeated disconnect refreshes the snapshot and restarts the delay
                            // but keeps the attempt count.
                            entry.Call = Clone(call);
                            entry.DueUtc = DateTime.UtcNow.Add(RecoveryDelay);
                        }
                        return;
                }
            }
        }

        public void CompleteAttempt(string oldCallId, bool succeeded)
        {
            lock (syncRoot)
            {
                if (!pending.TryGetValue(oldCallId ?? "", out RecoveryEntry entry))
                {
                    return;
                }

                // Example with the default MaximumAttempts of 2: attempt 1 fails, so attempt 2 is
                // scheduled RecoveryDelay from now; attempt 2 then fails and the entry is removed.
                // A success removes the entry at any attempt. A null id is looked up as empty,
                // which Observe never stores.
                if (succeeded || entry.Attempt >= MaximumAttempts)
                {
                    pending.Remove(oldCallId);
                    return;
                }

                entry.Attempt++;
                entry.DueUtc = DateTime.UtcNow.Add(RecoveryDelay);
            }
        }

        private void Timer_Tick(object state)
        {
            List<RecoveryEntry> ready = new List<RecoveryEntry>();
            DateTime now = DateTime.UtcNow;
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                foreach (KeyValuePair<string, RecoveryEntry> item in pending)
                {
                    if (item.Value.DueUtc <= now)
                    {
                        ready.Add(item.Value);
                        // Setting the due time to MaxValue keeps later ticks from raising the
                        // entry again while its attempt is in flight. Only CompleteAttempt or a
                        // new Disconnected reschedules it.
                        item.Value.DueUtc = DateTime.MaxValue;
                    }
                }
            }

            // Handlers run outside the lock and each gets a fresh clone. Handler code therefore
            // never runs while syncRoot is held, and handlers cannot change the stored snapshot.
            for (int i = 0; i < ready.Count; i++)
            {
                RecoveryRequested?.Invoke(this, new ReapersConferenceRecoveryRequestedEventArgs(Clone(ready[i].Call), ready[i].Attempt));
            }
        }

        /// <summary>
        /// Field-by-field copy so stored and handed-out snapshots are separate objects. A field
        /// added to the snapshot type is carried through recovery only if it is copied here too.
        /// </summary>
        private static ReapersConferenceCallSnapshot Clone(ReapersConferenceCallSnapshot source)
        {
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

        /// <summary>
        /// Stops the timer and drops all pending entries. Later Observe calls and timer ticks see
        /// disposed and do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            timer.Dispose();
            lock (syncRoot)
            {
                pending.Clear();
            }
        }
    }
}
