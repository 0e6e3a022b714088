/*
 * Carries data for conference recovery events: the call snapshot and attempt number for a recovery
 * request, or a WebRTC signal with the ID of the call it replaces and the attempt number.
 */
using System;

namespace ObneBex.Services.Camera.Sipsorcery
{
    public sealed class ReapersConferenceRecoveryRequestedEventArgs : EventArgs
    {
        public ReapersConferenceCallSnapshot Call { get; private set; }
        public int Attempt { get; private set; }

        public ReapersConferenceRecoveryRequestedEventArgs(ReapersConferenceCallSnapshot call, int attempt)
        {
            Call = call;
            Attempt = attempt;
        }
    }

    public sealed class ReapersConferenceRecoverySignalEventArgs : EventArgs
    {
        public ReapersWebRtcSignal Signal { get; private set; }
        public string PreviousCallId { get; private set; }
        public int Attempt { get; private set; }

        public ReapersConferenceRecoverySignalEventArgs(
            ReapersWebRtcSignal signal,
            string previousCallId,
            int attempt)
        {
            Signal = signal;
            // A null previous call ID is stored as an empty string, so handlers can read this
            // property without a null check.
            PreviousCallId = previousCallId ?? "";
            Attempt = attempt;
        }
    }
}
