/*
 * Keeps the call and invite bookkeeping stored on the owning CameraConferenceController. It
 * records incoming invites and offers, hands a pending request out once, and resets fields on
 * join, leave, test reset and failed startup. The class holds no state beyond the owner reference;
 * every method reads or writes owner properties. Where both an offer and an invite are pending,
 * TakeIncoming and ClearIncomingAndGetTarget prefer the offer and then clear both.
 */
using System;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceSessionController
    {
        private readonly CameraConferenceController owner;

        internal CameraConferenceSessionController(CameraConferenceController owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }
            this.owner = owner;
        }

        /// <summary>
        /// True while either an offer or an invite sender is recorded; whitespace-only names count
        /// as none.
        /// </summary>
        internal bool HasIncomingRequest => !string.IsNullOrWhiteSpace(owner.PendingOfferFrom)
                                            || !string.IsNullOrWhiteSpace(owner.LastInviteFrom);

        internal void RecordInvite(string fromUser, string roomName)
        {
            owner.LastInviteFrom = fromUser ?? string.Empty;
            owner.LastInviteRoom = roomName ?? string.Empty;
            owner.LastIncomingUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Also sets CallTarget to the sender and leaves the invite fields alone, so an earlier
        /// invite's room still applies when TakeIncoming reports the offer.
        /// </summary>
        internal void RecordOffer(string fromUser, string payload)
        {
            owner.PendingOfferFrom = fromUser ?? string.Empty;
            owner.PendingOfferPayload = payload ?? string.Empty;
            owner.CallTarget = fromUser ?? string.Empty;
            owner.LastIncomingUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Consumes the pending request. An offer from u2 after an invite to room r1 yields Kind
        /// Offer, FromUser u2, RoomName r1 and the offer payload; with no invite room, fallbackRoom
        /// is used. A second call then returns Kind None with fallbackRoom.
        /// </summary>
        internal CameraConferenceIncomingRequest TakeIncoming(string fallbackRoom)
        {
            var result = new CameraConferenceIncomingRequest
            {
                Kind = CameraConferenceIncomingKind.None,
                FromUser = string.Empty,
                RoomName = fallbackRoom ?? string.Empty,
                Payload = string.Empty
            };

            if (!string.IsNullOrWhiteSpace(owner.PendingOfferFrom))
            {
                result.Kind = CameraConferenceIncomingKind.Offer;
                result.FromUser = owner.PendingOfferFrom;
                result.Payload = owner.PendingOfferPayload ?? string.Empty;
                result.RoomName = !string.IsNullOrWhiteSpace(owner.LastInviteRoom)
                    ? owner.LastInviteRoom
                    : fallbackRoom ?? string.Empty;
            }
            else if (!string.IsNullOrWhiteSpace(owner.LastInviteFrom))
            {
                result.Kind = CameraConferenceIncomingKind.Invite;
                result.FromUser = owner.LastInviteFrom;
                result.RoomName = !string.IsNullOrWhiteSpace(owner.LastInviteRoom)
                    ? owner.LastInviteRoom
                    : fallbackRoom ?? string.Empty;
            }

            // Cleared on every path, including when nothing was pending.
            ClearIncoming();
            return result;
        }

        /// <summary>
        /// Returns the offer sender, else the invite sender, else empty, and clears both without
        /// reporting a kind or payload.
        /// </summary>
        internal string ClearIncomingAndGetTarget()
        {
            string fromUser = !string.IsNullOrWhiteSpace(owner.PendingOfferFrom)
                ? owner.PendingOfferFrom
                : owner.LastInviteFrom;
            ClearIncoming();
            return fromUser ?? string.Empty;
        }

        internal void ClearIncoming()
        {
            owner.PendingOfferFrom = string.Empty;
            owner.PendingOfferPayload = string.Empty;
            owner.LastInviteFrom = string.Empty;
            owner.LastInviteRoom = string.Empty;
        }

        /// <summary>
        /// Pending invites and offers are not cleared on join.
        /// </summary>
        internal void MarkJoined(string roomName)
        {
            owner.Joined = true;
            owner.Room = roomName ?? string.Empty;
        }

        /// <summary>
        /// Leaving resets the room, the call and screen share but keeps camera, microphone and
        /// preview flags for the next join.
        /// </summary>
        internal void MarkLeft()
        {
            owner.Joined = false;
            owner.Room = string.Empty;
            owner.ScreenShareOn = false;
            owner.CallActive = false;
            owner.CallTarget = string.Empty;
            owner.LocalSdp = string.Empty;
            owner.RemoteSdp = string.Empty;
            owner.CallId = string.Empty;
            owner.IceCounter = 0;
        }

        /// <summary>
        /// Clears incoming requests, call fields, status text, test and loopback counters and
        /// diagnostics; Joined, Room, IceCounter and device flags are left as they are.
        /// </summary>
        internal void ResetTestState()
        {
            ClearIncoming();
            owner.CallActive = false;
            owner.CallTarget = string.Empty;
            owner.LocalSdp = string.Empty;
            owner.RemoteSdp = string.Empty;
            owner.CallId = string.Empty;
            owner.LastCallStatus = "idle";
            owner.TestCoordinator.Reset();
            owner.LoopbackFrameCounter = 0;
            owner.DiagnosticsService.Reset();
        }

        /// <summary>
        /// Teardown runs in order: screen share, microphone and camera off, then hang up, leave the
        /// room and stop the preview. Each step is awaited before the next, and a failure does not
        /// stop the rest.
        /// </summary>
        internal async Task CleanupPartialStartupAsync()
        {
            await TryAsync(() => owner.MediaService.SetScreenShareEnabledAsync(false)).ConfigureAwait(false);
            await TryAsync(() => owner.MediaService.SetMicrophoneEnabledAsync(false)).ConfigureAwait(false);
            await TryAsync(() => owner.MediaService.SetCameraEnabledAsync(false)).ConfigureAwait(false);
            await TryAsync(() => owner.MediaService.HangUpAsync()).ConfigureAwait(false);
            await TryAsync(() => owner.MediaService.LeaveRoomAsync()).ConfigureAwait(false);
            await TryAsync(() => owner.MediaService.StopPreviewAsync()).ConfigureAwait(false);

            // Flags and the room are cleared even if some teardown steps failed, so the UI never
            // shows a half-started meeting as live.
            owner.Joined = false;
            owner.Room = string.Empty;
            owner.CallActive = false;
            owner.CameraOn = false;
            owner.ScreenShareOn = false;
            owner.PreviewOn = false;
            owner.MicrophoneOn = false;
        }

        /// <summary>
        /// A null operation is skipped; any exception from the awaited task is swallowed.
        /// </summary>
        private static async Task TryAsync(Func<Task> operation)
        {
            if (operation == null)
            {
                return;
            }

            try
            {
                await operation().ConfigureAwait(false);
            }
            catch
            {
                // Best-effort cleanup should not mask the original user-visible error.
            }
        }
    }
}
