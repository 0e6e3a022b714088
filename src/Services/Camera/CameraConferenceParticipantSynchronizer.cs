/*
 * Keeps the participant row list and the video tiles in step with the media service's
 * participants, and turns incoming signal payloads into participant updates. UpsertFromSignal
 * parses camera, microphone and screen flags and upserts the participant. It then calls
 * RefreshRows, which rebuilds the rows on the UI dispatcher and afterwards invokes the tile
 * refresh callback. Calls from other threads are coalesced through refreshQueued, so a burst
 * schedules a single rebuild. Failures on either path go to the failure logger instead of being
 * thrown.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceParticipantSynchronizer
    {
        private readonly CameraConferenceController controller;
        private readonly Dispatcher dispatcher;
        private readonly Func<string, string> cleanUser;
        private readonly Func<string, string> cleanDisplay;
        private readonly Action refreshVideoTiles;
        private readonly Action<string, Exception> logFailure;
        /// <summary>
        /// 0 or 1, changed only through Interlocked; 1 means a DataBind-priority rebuild has been
        /// posted but has not started yet.
        /// </summary>
        private int refreshQueued;

        internal CameraConferenceParticipantSynchronizer(
            CameraConferenceController conferenceController,
            Dispatcher uiDispatcher,
            Func<string, string> cleanUserName,
            Func<string, string> cleanDisplayText,
            Action refreshTiles,
            Action<string, Exception> failureLogger)
        {
            this.controller = conferenceController ?? throw new ArgumentNullException(nameof(conferenceController));
            this.dispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
            this.cleanUser = cleanUserName ?? throw new ArgumentNullException(nameof(cleanUserName));
            this.cleanDisplay = cleanDisplayText ?? throw new ArgumentNullException(nameof(cleanDisplayText));
            // Missing callbacks become no-ops so later calls need no null checks.
            refreshVideoTiles = refreshTiles ?? (() => { });
            logFailure = failureLogger ?? ((_, __) => { });
        }

        internal void RefreshRows()
        {
            if (!dispatcher.CheckAccess())
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }

                // Exchange returns the previous value, so only the caller that flips 0 to 1 posts
                // a rebuild. The others return and rely on that rebuild reading the participant
                // list when it runs.
                if (Interlocked.Exchange(ref refreshQueued, 1) == 0)
                {
                    dispatcher.BeginInvoke(() =>
                    {
                        // Reset before rebuilding, so a change arriving during the rebuild posts
                        // another one.
                        Interlocked.Exchange(ref refreshQueued, 0);
                        RefreshRowsCore();
                    }, DispatcherPriority.DataBind);
                }
                return;
            }

            // On the UI thread the rebuild runs synchronously; a rebuild already posted still runs
            // later and repeats the same work.
            Interlocked.Exchange(ref refreshQueued, 0);
            RefreshRowsCore();
        }

        private void RefreshRowsCore()
        {
            try
            {
                // Rows are rebuilt from scratch; the placeholder keeps the list from showing empty
                // when no participant is present.
                controller.ParticipantRows.Clear();
                foreach (CameraConferenceParticipant p in controller.MediaService.Participants)
                {
                    if (p != null)
                    {
                        controller.ParticipantRows.Add(p.ToString());
                    }
                }

                if (controller.ParticipantRows.Count == 0)
                {
                    controller.ParticipantRows.Add("No camera participants yet");
                }

                refreshVideoTiles();
            }
            catch (Exception ex)
            {
                logFailure("RefreshRows", ex);
            }
        }

        internal void UpsertFromSignal(string fromUser, string signalRoom, string payload)
        {
            try
            {
                string safeUser = cleanUser(fromUser);
                string safeRoom = cleanDisplay(signalRoom);
                if (string.IsNullOrWhiteSpace(safeUser))
                {
                    return;
                }

                // Missing or unrecognised values fall back to camera on, microphone off and screen
                // off. For example, "CAM=off;MIC=yes" gives camera false, microphone true and
                // screen false.
                bool camera = ParseBoolean(payload, "CAM", true);
                bool microphone = ParseBoolean(payload, "MIC", false);
                bool screen = ParseBoolean(payload, "SCREEN", false);
                controller.MediaService.UpsertParticipant(safeUser, safeRoom, camera, microphone, screen);
                RefreshRows();
            }
            catch (Exception ex)
            {
                logFailure("UpsertFromSignal", ex);
            }
        }

        private static bool ParseBoolean(string payload, string key, bool defaultValue)
        {
            if (string.IsNullOrWhiteSpace(payload) || string.IsNullOrWhiteSpace(key))
            {
                return defaultValue;
            }

            foreach (string part in payload.Split(';'))
            {
                // Keys match case-insensitively but parts are not trimmed, so the key must start
                // the part. An unrecognised value such as "CAM=maybe" is skipped and later parts
                // are still checked, so the first recognised value wins.
                if (part.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                {
                    string value = part.Substring(key.Length + 1).Trim();
                    if (string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value, "TRUE", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (string.Equals(value, "OFF", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value, "FALSE", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value, "NO", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            return defaultValue;
        }
    }
}
