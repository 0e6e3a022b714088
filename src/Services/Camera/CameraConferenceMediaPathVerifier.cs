/*
 * Tracks one two-client call through seven checkpoints and writes a line to a history callback at
 * each one. The call flow drives it by calling Begin, then the Mark methods as signaling advances,
 * then CompleteCleanup; meanwhile it counts local frames, remote frames and state events by
 * listening to the media service's events. CreateSnapshot copies the flags and counters into a
 * CameraConferenceMediaPathSnapshot, whose pass properties and BuildReport turn them into a text
 * report. Counters are updated with Interlocked because frame events may arrive on other threads;
 * the boolean flags are plain fields.
 */
using System;
using System.Threading;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceMediaPathVerifier : IDisposable
    {
        private readonly CameraConferenceMediaService mediaService;
        private readonly Action<string> addHistory;
        /// <summary>
        /// Frame and event counters are written only through Interlocked and read through
        /// Volatile.Read, since the media events that bump them can fire on capture or network
        /// threads.
        /// </summary>
        private int localFrames;
        private int remoteFrames;
        private int stateEvents;
        private bool inviteAccepted;
        private bool offerSent;
        private bool answerApplied;
        private bool iceApplied;
        private bool cleanupComplete;
        private bool disposed;
        /// <summary>
        /// Last non-blank status text seen from the media service, or a marker set by Begin and
        /// CompleteCleanup.
        /// </summary>
        private string lastMediaStatus = "idle";

        internal CameraConferenceMediaPathVerifier(
            CameraConferenceMediaService service,
            Action<string> history)
        {
            mediaService = service ?? throw new ArgumentNullException("service");
            // A null history callback is replaced by an empty delegate, so every later addHistory
            // call can run without a null check.
            addHistory = history ?? delegate { };
            // Subscriptions start at construction, so frames are counted even before Begin; Begin
            // zeroes the counters and Dispose detaches these three handlers.
            mediaService.LocalFrameReady += MediaService_LocalFrameReady;
            mediaService.RemoteFrameReady += MediaService_RemoteFrameReady;
            mediaService.StateChanged += MediaService_StateChanged;
        }

        /// <summary>
        /// Resets every counter and checkpoint flag for a new call, then logs checkpoint 1; a null
        /// or blank target is logged as 'unknown user'.
        /// </summary>
        internal void Begin(string targetUser)
        {
            Interlocked.Exchange(ref localFrames, 0);
            Interlocked.Exchange(ref remoteFrames, 0);
            Interlocked.Exchange(ref stateEvents, 0);

            inviteAccepted = false;
            offerSent = false;
            answerApplied = false;
            iceApplied = false;
            cleanupComplete = false;
            lastMediaStatus = "session-started";

            addHistory("Media path check 1/7: session started for " + Safe(targetUser) + ".");
        }

        internal void MarkInviteAccepted()
        {
            inviteAccepted = true;
            addHistory("Media path check 2/7: invite accepted.");
        }

        internal void MarkOfferSent()
        {
            offerSent = true;
            addHistory("Media path check 3/7: local media initialized and SDP offer sent.");
        }

        internal void MarkAnswerApplied()
        {
            answerApplied = true;
            addHistory("Media path check 4/7: remote SDP answer applied.");
        }

        internal void MarkIceApplied()
        {
            // Later calls return at once, so checkpoint 5 is logged only the first time.
            if (iceApplied)
            {
                return;
            }

            iceApplied = true;
            addHistory("Media path check 5/7: ICE candidate applied.");
        }

        /// <summary>
        /// Sets no flag: the connection is only recorded in history, with the frame counts at that
        /// moment.
        /// </summary>
        internal void MarkConnected()
        {
            int localCount = Volatile.Read(ref localFrames);
            int remoteCount = Volatile.Read(ref remoteFrames);
            addHistory("Media path check 6/7: connected. Local frames=" + localCount.ToString() + ", remote frames=" + remoteCount.ToString() + ".");
        }

        internal void CompleteCleanup()
        {
            // The summary lists the signaling flags and counters as they stand at cleanup; it does
            // not include the cleanup flag itself, so its order against the next line does not
            // change the text.
            string summary = BuildSummary();
            cleanupComplete = true;
            lastMediaStatus = "cleanup-complete";
            addHistory("Media path check 7/7: cleanup complete. " + summary);
        }

        /// <summary>
        /// Fills only the fields this verifier tracks; CallId, TargetUser, Room, CallStatus,
        /// EngineStatus, signal counts and device flags stay at their defaults for the caller to
        /// set, and BuildReport shows unset strings as '-'.
        /// </summary>
        internal CameraConferenceMediaPathSnapshot CreateSnapshot()
        {
            return new CameraConferenceMediaPathSnapshot
            {
                CapturedUtc = DateTime.UtcNow,
                InviteAccepted = inviteAccepted,
                OfferSent = offerSent,
                AnswerApplied = answerApplied,
                IceApplied = iceApplied,
                CleanupComplete = cleanupComplete,
                LocalFrames = Volatile.Read(ref localFrames),
                RemoteFrames = Volatile.Read(ref remoteFrames),
                StateEvents = Volatile.Read(ref stateEvents),
                MediaStatus = lastMediaStatus
            };
        }

        internal string BuildSummary()
        {
            return "Invite=" + Pass(inviteAccepted)
                + ", Offer=" + Pass(offerSent)
                + ", Answer=" + Pass(answerApplied)
                + ", ICE=" + Pass(iceApplied)
                + ", LocalFrames=" + Volatile.Read(ref localFrames).ToString()
                + ", RemoteFrames=" + Volatile.Read(ref remoteFrames).ToString()
                + ", MediaEvents=" + Volatile.Read(ref stateEvents).ToString()
                + ".";
        }

        private void MediaService_LocalFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            // Interlocked.Increment returns the new value, so exactly one event sees 1 and logs
            // the first-frame line even when frames arrive concurrently.
            int count = Interlocked.Increment(ref localFrames);
            if (count == 1)
            {
                addHistory("Media path: first local camera frame captured.");
            }
        }

        private void MediaService_RemoteFrameReady(object sender, CameraConferenceVideoFrame frame)
        {
            int count = Interlocked.Increment(ref remoteFrames);
            if (count == 1)
            {
                addHistory("Media path: first remote video frame received and ready to render.");
            }
        }

        private void MediaService_StateChanged(object sender, CameraConferenceMediaState state)
        {
            // Every event counts, including ones with a null state; the status text is kept only
            // when it is non-blank.
            Interlocked.Increment(ref stateEvents);
            if (state != null && !string.IsNullOrWhiteSpace(state.StatusText))
            {
                lastMediaStatus = state.StatusText.Trim();
            }
        }

        private static string Pass(bool value)
        {
            return value ? "PASS" : "NOT CONFIRMED";
        }

        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "unknown user" : value.Trim();
        }

        public void Dispose()
        {
            // A second Dispose returns early so the handlers are not removed twice.
            if (disposed)
            {
                return;
            }

            disposed = true;
            mediaService.LocalFrameReady -= MediaService_LocalFrameReady;
            mediaService.RemoteFrameReady -= MediaService_RemoteFrameReady;
            mediaService.StateChanged -= MediaService_StateChanged;
        }
    }

    /// <summary>
    /// Point-in-time copy of the verifier results plus call details the caller adds; the computed
    /// pass properties build on each other up to FullLifecyclePass.
    /// </summary>
    internal sealed class CameraConferenceMediaPathSnapshot
    {
        internal DateTime CapturedUtc { get; set; }
        internal string CallId { get; set; }
        internal string TargetUser { get; set; }
        internal string Room { get; set; }
        internal string CallStatus { get; set; }
        internal string MediaStatus { get; set; }
        internal string EngineStatus { get; set; }
        internal bool CallActive { get; set; }
        internal bool Joined { get; set; }
        internal bool InviteAccepted { get; set; }
        internal bool OfferSent { get; set; }
        internal bool AnswerApplied { get; set; }
        internal bool IceApplied { get; set; }
        internal bool CleanupComplete { get; set; }
        internal int LocalFrames { get; set; }
        internal int RemoteFrames { get; set; }
        internal int StateEvents { get; set; }
        internal int SignalsSent { get; set; }
        internal int SignalsReceived { get; set; }
        internal bool CameraEnabled { get; set; }
        internal bool MicrophoneEnabled { get; set; }
        internal bool ScreenShareEnabled { get; set; }
        internal bool HasCameraDevice { get; set; }

        /// <summary>
        /// All four signaling checkpoints must be set; a missing ICE step fails signaling even if
        /// an answer was applied.
        /// </summary>
        internal bool SignalingPass
        {
            get { return InviteAccepted && OfferSent && AnswerApplied && IceApplied; }
        }

        /// <summary>
        /// Needs at least one frame in each direction; for example 40 local and 0 remote frames
        /// fails.
        /// </summary>
        internal bool MediaPass
        {
            get { return LocalFrames > 0 && RemoteFrames > 0; }
        }

        internal bool HappyPathPass
        {
            get { return SignalingPass && MediaPass; }
        }

        /// <summary>
        /// Adds cleanup on top of the live path, so a call with full media that never ran
        /// CompleteCleanup still fails here.
        /// </summary>
        internal bool FullLifecyclePass
        {
            get { return HappyPathPass && CleanupComplete; }
        }

        /// <summary>
        /// Lines end with CRLF and the capture time is converted from UTC to local time before
        /// formatting; false flags print 'NOT CONFIRMED', not a failure word.
        /// </summary>
        internal string BuildReport()
        {
            return "REAPERS CHAT ZONE - TWO CLIENT CAMERA TEST\r\n" +
                   "Captured: " + CapturedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" +
                   "Call ID: " + Safe(CallId) + "\r\n" +
                   "Target: " + Safe(TargetUser) + "\r\n" +
                   "Room: " + Safe(Room) + "\r\n" +
                   "Call status: " + Safe(CallStatus) + "\r\n" +
                   "Media status: " + Safe(MediaStatus) + "\r\n" +
                   "Engine: " + Safe(EngineStatus) + "\r\n\r\n" +
                   "INVITE ACCEPTED: " + Pass(InviteAccepted) + "\r\n" +
                   "SDP OFFER SENT: " + Pass(OfferSent) + "\r\n" +
                   "SDP ANSWER APPLIED: " + Pass(AnswerApplied) + "\r\n" +
                   "ICE APPLIED: " + Pass(IceApplied) + "\r\n" +
                   "LOCAL FRAMES: " + LocalFrames.ToString() + "\r\n" +
                   "REMOTE FRAMES: " + RemoteFrames.ToString() + "\r\n" +
                   "MEDIA EVENTS: " + StateEvents.ToString() + "\r\n" +
                   "SIGNALS SENT/RECEIVED: " + SignalsSent.ToString() + "/" + SignalsReceived.ToString() + "\r\n" +
                   "CAMERA/MIC/SHARE: " + Yes(CameraEnabled) + "/" + Yes(MicrophoneEnabled) + "/" + Yes(ScreenShareEnabled) + "\r\n" +
                   "CAMERA DEVICE: " + (HasCameraDevice ? "DETECTED" : "NOT DETECTED") + "\r\n" +
                   "CALL ACTIVE/JOINED: " + Yes(CallActive) + "/" + Yes(Joined) + "\r\n" +
                   "CLEANUP: " + Pass(CleanupComplete) + "\r\n\r\n" +
                   "SIGNALING RESULT: " + Pass(SignalingPass) + "\r\n" +
                   "MEDIA RESULT: " + Pass(MediaPass) + "\r\n" +
                   "LIVE MEDIA PATH: " + Pass(HappyPathPass) + "\r\n" +
                   "FULL LIFECYCLE: " + Pass(FullLifecyclePass) + "\r\n";
        }

        private static string Pass(bool value)
        {
            return value ? "PASS" : "NOT CONFIRMED";
        }

        private static string Yes(bool value)
        {
            return value ? "ON" : "OFF";
        }

        private static string Safe(string value)
        {
            // Blank fields print as '-', unlike the verifier's Safe, which substitutes 'unknown
            // user'.
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }
    }
}
