/*
 * Checks the camera conference types directly. A signal is encoded with ReapersWebRtcSignalCodec
 * and decoded back, and three kinds of malformed line must be refused.
 * CameraConferenceSignalingService builds and parses VIDEO lines and must refuse to send once
 * disposed. The last test asks ReapersConferenceDeviceCatalog for cameras and needs exactly one.
 */
using System;
using System.Threading.Tasks;
using ObneBex.Services.Camera;
using ObneBex.Services.Camera.Sipsorcery;
using Xunit;

namespace ObneBex.Tests
{
    public class CameraConferenceTypesTests
    {
        [Fact]
        public void WebRtcSignalRoundTripsThroughTheCodecAndMalformedLinesAreRefused()
        {
            ReapersWebRtcSignal signal = new ReapersWebRtcSignal
            {
                Type = ReapersWebRtcSignalType.IceCandidate,
                CallId = "call-1",
                FromUser = "alice",
                ToUser = "bob",
                Room = "Lobby",
                Candidate = "candidate:1 1 udp 2122260223 127.0.0.1 50000 typ host",
                SdpMid = "0",
                SdpMLineIndex = 0
            };

            // The encoded line starts with the codec's Prefix, and decoding it must give back the
            // same type, call id, target and candidate text.
            string line = ReapersWebRtcSignalCodec.Encode(signal);
            Assert.StartsWith(ReapersWebRtcSignalCodec.Prefix, line);
            Assert.True(ReapersWebRtcSignalCodec.TryDecode(line, out ReapersWebRtcSignal decoded));
            Assert.Equal(ReapersWebRtcSignalType.IceCandidate, decoded.Type);
            Assert.Equal("call-1", decoded.CallId);
            Assert.Equal("bob", decoded.ToUser);
            Assert.Equal(signal.Candidate, decoded.Candidate);

            // Three refusals: text after the prefix that is not valid base64, a different prefix
            // on a valid body, and an empty signal with default fields.
            Assert.False(ReapersWebRtcSignalCodec.TryDecode("SIPSORCERY3:not base64!", out _));
            Assert.False(ReapersWebRtcSignalCodec.TryDecode("OTHER:" + line.Substring(ReapersWebRtcSignalCodec.Prefix.Length), out _));
            Assert.False(ReapersWebRtcSignalCodec.TryDecode(ReapersWebRtcSignalCodec.Encode(new ReapersWebRtcSignal()), out _));
        }

        [Fact]
        public async Task SignalingServiceBuildsAndParsesVideoLinesAndRefusesSendsOnceDisposed()
        {
            CameraConferenceDiagnosticsService diagnostics = new CameraConferenceDiagnosticsService();
            CameraConferenceSignalingService signaling = new CameraConferenceSignalingService(diagnostics);

            // BuildPacket upper-cases the action and joins the fields with pipes after VIDEO. The
            // delegate given here strips pipes from each field and trims it.
            string packet = signaling.BuildPacket("invite", "alice", "Lobby", "bob", "ROOM=Lobby", value => (value ?? string.Empty).Replace("|", string.Empty).Trim());
            Assert.Equal("VIDEO|INVITE|alice|Lobby|bob|ROOM=Lobby", packet);

            // Parse accepts a lower-case prefix and action and upper-cases the action. Everything
            // after the target field, pipes included, is kept whole as the payload.
            CameraConferenceSignal parsed = signaling.Parse("video|offer|alice|Lobby|bob|SIPSORCERY3:a|b", value => value.Trim(), value => value.Trim());
            Assert.Equal("OFFER", parsed.Action);
            Assert.Equal("alice", parsed.FromUser);
            Assert.Equal("bob", parsed.TargetUser);
            Assert.Equal("SIPSORCERY3:a|b", parsed.Payload);
            // A line that is not a VIDEO packet parses to null.
            Assert.Null(signaling.Parse("MSG|hello", value => value, value => value));

            signaling.Dispose();
            // A null client is passed on purpose, so the disposed check must run first and throw
            // ObjectDisposedException.
            await Assert.ThrowsAsync<ObjectDisposedException>(() => signaling.SendAsync(null, packet, System.Threading.CancellationToken.None));
        }

        [Fact]
        public void DeviceCatalogListsTheCamerasTheCameraLibraryEnumerates()
        {
            // Camera On needs a listed camera; the catalog reads each device's id and name from
            // the library found beside the program.
            ReapersConferenceDeviceSnapshot snapshot = ReapersConferenceDeviceCatalog.Refresh();

            // The test expects exactly one camera with this status text, so it passes only on a
            // machine with a single physical camera.
            CameraConferenceDevice camera = Assert.Single(snapshot.Cameras);
            Assert.False(string.IsNullOrWhiteSpace(camera.Id));
            Assert.False(string.IsNullOrWhiteSpace(camera.Name));
            Assert.Equal("1 physical camera(s) found.", snapshot.CameraStatus);
        }
    }
}
