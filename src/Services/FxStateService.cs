/*
 * Keeps the current visual-effects state as one snapshot behind a lock and returns copies, so a
 * caller cannot change the stored state through a returned object. ApplyProfile replaces the
 * snapshot, while SetManualOverride and ClearManualOverride edit it in place.
 * CanAutomaticLowFxOverride reads the manual-override flag to decide whether automatic low-FX mode
 * may act.
 */
using System;

namespace ObneBex.Services
{
    /// <summary>
    /// A plain mutable record; the service hands out only copies, so edits to a returned instance
    /// do not reach the stored state.
    /// </summary>
    internal sealed class FxStateSnapshot
    {
        public FxProfile Profile { get; set; }

        public bool MasterEnabled { get; set; }

        public bool AutoLowFxEnabled { get; set; }

        public bool ManualOverride { get; set; }

        public DateTime ChangedUtc { get; set; }

        public string ChangeReason { get; set; }
    }

    internal sealed class FxStateService
    {
        private readonly object syncRoot = new object();
        private FxStateSnapshot current;

        public FxStateService()
        {
            // The starting profile is Off, so MasterEnabled starts false, with no manual override.
            current = CreateSnapshot(FxProfile.Off, false, false, "Initial state");
        }

        public FxStateSnapshot Current
        {
            get
            {
                lock (syncRoot)
                {
                    return Clone(current);
                }
            }
        }

        public FxStateSnapshot ApplyProfile(FxProfile profile, bool autoLowFxEnabled, bool causedByAutomaticMode, string reason)
        {
            lock (syncRoot)
            {
                // An automatic change keeps the existing override flag, and a user-driven change
                // sets it only for Custom. Example: override on, automatic switch to another
                // profile, flag stays true; user picks a non-Custom profile, flag becomes false.
                var manualOverride = causedByAutomaticMode
                    ? current.ManualOverride
                    : profile == FxProfile.Custom;
                current = CreateSnapshot(profile, autoLowFxEnabled, manualOverride, reason);
                return Clone(current);
            }
        }

        /// <summary>
        /// Changes the stored snapshot in place; MasterEnabled is set to true to match the
        /// Custom profile.
        /// </summary>
        public void SetManualOverride(string reason)
        {
            lock (syncRoot)
            {
                current.ManualOverride = true;
                current.Profile = FxProfile.Custom;
                current.MasterEnabled = true;
                current.ChangedUtc = DateTime.UtcNow;
                current.ChangeReason = reason ?? "Manual FX change";
            }
        }

        /// <summary>
        /// Only the flag is cleared; Profile and MasterEnabled keep their values until the next
        /// ApplyProfile.
        /// </summary>
        public void ClearManualOverride(string reason)
        {
            lock (syncRoot)
            {
                current.ManualOverride = false;
                current.ChangedUtc = DateTime.UtcNow;
                current.ChangeReason = reason ?? "Automatic FX mode restored";
            }
        }

        /// <summary>
        /// Uses the passed flag, not the stored AutoLowFxEnabled, and is true only when it is on
        /// and no manual override is recorded.
        /// </summary>
        public bool CanAutomaticLowFxOverride(bool autoLowFxEnabled)
        {
            lock (syncRoot)
            {
                return autoLowFxEnabled && !current.ManualOverride;
            }
        }

        private static FxStateSnapshot CreateSnapshot(
            FxProfile profile,
            bool autoLowFxEnabled,
            bool manualOverride,
            string reason)
        {
            // MasterEnabled is false for Off and true for every other profile; a null reason is
            // stored as an empty string.
            return new FxStateSnapshot
            {
                Profile = profile,
                MasterEnabled = profile != FxProfile.Off,
                AutoLowFxEnabled = autoLowFxEnabled,
                ManualOverride = manualOverride,
                ChangedUtc = DateTime.UtcNow,
                ChangeReason = reason ?? string.Empty
            };
        }

        /// <summary>
        /// Field-by-field copy, giving each caller a separate instance.
        /// </summary>
        private static FxStateSnapshot Clone(FxStateSnapshot source)
        {
            return new FxStateSnapshot
            {
                Profile = source.Profile,
                MasterEnabled = source.MasterEnabled,
                AutoLowFxEnabled = source.AutoLowFxEnabled,
                ManualOverride = source.ManualOverride,
                ChangedUtc = source.ChangedUtc,
                ChangeReason = source.ChangeReason
            };
        }
    }
}
