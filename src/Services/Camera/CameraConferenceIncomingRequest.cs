/*
 * Mutable holder for an incoming camera request; Exists is true only when both a kind other than
 * None and a non-blank sender are set.
 */
namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceIncomingRequest
    {
        internal CameraConferenceIncomingKind Kind { get; set; }
        internal string FromUser { get; set; }
        internal string RoomName { get; set; }
        internal string Payload { get; set; }
        internal bool Exists => Kind != CameraConferenceIncomingKind.None && !string.IsNullOrWhiteSpace(FromUser);
    }
}
