/*
 * Serializes push-to-talk release attempts. Each call gets a sequence number for its log lines. A
 * call that arrives while another is running returns null at once instead of waiting. The running
 * call executes the caller's release action, checks the invariant, runs recovery once if the check
 * failed, checks again, and returns whether the cold state was reached. All behaviour beyond
 * logging comes from the delegates passed in.
 */
using System;
using System.Threading;

namespace ObneBex.Services.Voice
{
    internal sealed class RoomPushToTalkReleaseCoordinator
    {
        /// <summary>
        /// Set to 1 while a release runs. It is swapped atomically, so only one caller at a time
        /// gets past the gate.
        /// </summary>
        private int releaseInProgress;
        private long releaseSequence;

        /// <summary>
        /// Returns null when coalesced. Returns true when releaseInvariant holds or is null, and
        /// false when it still fails after recovery. Exceptions from releaseCore and recovery are
        /// logged and do not skip the invariant check. Example: the invariant is false, recovery
        /// runs, the invariant is then true, so the call returns true.
        /// </summary>
        internal bool? Release(string reason, Func<bool> wasActive, Action releaseCore, Func<bool> releaseInvariant, Action invariantRecovery, Func<string> stateSnapshot)
        {
            long sequence = Interlocked.Increment(ref releaseSequence);
            string safeReason = string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason.Trim();

            if (Interlocked.Exchange(ref releaseInProgress, 1) == 1)
            {
                AppLogger.Info("PTT release #" + sequence + " coalesced while another release is active (" + safeReason + ") " + Snapshot(stateSnapshot));
                return null;
            }

            bool wasPressed = false;
            bool released = false;
            try
            {
                wasPressed = wasActive != null && wasActive();
                AppLogger.Info("PTT release #" + sequence + " requested (" + safeReason + ") active=" + wasPressed + " " + Snapshot(stateSnapshot));

                try
                {
                    if (releaseCore != null)
                    {
                        releaseCore();
                    }
                }
                catch (Exception exception)
                {
                    AppLogger.Error("PTT release #" + sequence + " core failed (" + safeReason + ")", exception);
                }

                released = releaseInvariant == null || releaseInvariant();
                if (!released)
                {
                    AppLogger.Error("PTT release #" + sequence + " invariant failed (" + safeReason + ") " + Snapshot(stateSnapshot));
                    try
                    {
                        if (invariantRecovery != null)
                        {
                            invariantRecovery();
                        }
                    }
                    catch (Exception exception)
                    {
                        AppLogger.Error("PTT release #" + sequence + " invariant recovery failed (" + safeReason + ")", exception);
                    }

                    released = releaseInvariant == null || releaseInvariant();
                }

                if (released)
                {
                    AppLogger.Info("PTT release #" + sequence + " complete/cold (" + safeReason + ") active=" + wasPressed + " " + Snapshot(stateSnapshot));
                }
                else
                {
                    AppLogger.Error("PTT release #" + sequence + " FAILED TO REACH COLD STATE (" + safeReason + ") " + Snapshot(stateSnapshot));
                }
            }
            finally
            {
                // Runs in finally, so an exception thrown by wasActive still reopens the gate for
                // later releases.
                Interlocked.Exchange(ref releaseInProgress, 0);
            }

            return released;
        }

        /// <summary>
        /// A failing snapshot delegate is logged and replaced by a marker string, so building a log
        /// line never throws.
        /// </summary>
        private static string Snapshot(Func<string> stateSnapshot)
        {
            if (stateSnapshot == null)
            {
                return string.Empty;
            }

            try
            {
                return stateSnapshot() ?? string.Empty;
            }
            catch (Exception exception)
            {
                AppLogger.Error("PTT state snapshot failed.", exception);
                return "snapshot=unavailable";
            }
        }
    }
}
