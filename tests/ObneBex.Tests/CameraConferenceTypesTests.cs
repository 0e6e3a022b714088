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

            string line = ReapersWebRtcSignalCodec.Encode(signal);
            Assert.StartsWith(ReapersWebRtcSignalCodec.Prefix, line);
            Assert.True(ReapersWebRtcSignalCodec.TryDecode(line, out ReapersWebRtcSignal decoded));
            Assert.Equal(ReapersWebRtcSignalType.IceCandidate, decoded.Type);
            Assert.Equal("call-1", decoded.CallId);
            Assert.Equal("bob", decoded.ToUser);
            Assert.Equal(signal.Candidate, decoded.Candidate);

            Assert.False(ReapersWebRtcSignalCodec.TryDecode("SIPSORCERY3:not base64!", out _));
            Assert.False(ReapersWebRtcSignalCodec.TryDecode("OTHER:" + line.Substring(ReapersWebRtcSignalCodec.Prefix.Length), out _));
            Assert.False(ReapersWebRtcSignalCodec.TryDecode(ReapersWebRtcSignalCodec.Encode(new ReapersWebRtcSignal()), out _));
        }

        [Fact]
        public async Task SignalingServiceBuildsParsesAndCountsVideoLines()
        {
            CameraConferenceDiagnosticsService diagnostics = new CameraConferenceDiagnosticsService();
            CameraConferenceSignalingService signaling = new CameraConferenceSignalingService(diagnostics);

            string packet = signaling.BuildPacket("invite", "alice", "Lobby", "bob", "ROOM=Lobby", value => (value ?? string.Empty).Replace("|", string.Empty).Trim());
            Assert.Equal("VIDEO|INVITE|alice|Lobby|bob|ROOM=Lobby", packet);

            CameraConferenceSignal parsed = signaling.Parse("video|offer|alice|Lobby|bob|SIPSORCERY3:a|b", value => value.Trim(), value => value.Trim());
            Assert.Equal("OFFER", parsed.Action);
            Assert.Equal("alice", parsed.FromUser);
            Assert.Equal("bob", parsed.TargetUser);
            Assert.Equal("SIPSORCERY3:a|b", parsed.Payload);
            Assert.Null(signaling.Parse("MSG|hello", value => value, value => value));

            signaling.RecordSent("INVITE", "bob");
            signaling.RecordReceived("OFFER", "alice");
            signaling.RecordReceived("ICE", "alice");
            Assert.Equal(1, diagnostics.SignalsSent);
            Assert.Equal(2, diagnostics.SignalsReceived);
            Assert.Equal(3, diagnostics.HistoryRows.Count);
            Assert.EndsWith("RECEIVED ICE from alice", diagnostics.HistoryRows[0]);

            diagnostics.Reset();
            Assert.Equal(0, diagnostics.SignalsSent);
            Assert.Equal(0, diagnostics.SignalsReceived);
            Assert.Empty(diagnostics.HistoryRows);
            Assert.Equal(DateTime.MinValue, diagnostics.LastSignalTestUtc);

            signaling.Dispose();
            await Assert.ThrowsAsync<ObjectDisposedException>(() => signaling.SendAsync(null, packet, System.Threading.CancellationToken.None));
        }

        [Fact]
        public void LifecycleGuardsStartupTracksStateAndCachesCapabilities()
        {
            CameraConferenceLifecycleController lifecycle = new CameraConferenceLifecycleController();
            Assert.Equal(ConferenceState.Idle, lifecycle.State);

            Assert.True(lifecycle.TryBeginStartup());
            Assert.True(lifecycle.StartupInProgress);
            Assert.False(lifecycle.TryBeginStartup());
            lifecycle.EndStartup();
            Assert.False(lifecycle.StartupInProgress);

            Assert.Equal(ConferenceState.Idle, lifecycle.TransitionTo(ConferenceState.Preparing));
            Assert.Equal(ConferenceState.Preparing, lifecycle.TransitionTo(ConferenceState.Connected));
            Assert.Equal(ConferenceState.Connected, lifecycle.State);

            ConferenceCapabilitySnapshot offline = lifecycle.EvaluateCapabilities(false, false, false, null);
            Assert.False(offline.IsAvailable);
            Assert.Same(offline, lifecycle.EvaluateCapabilities(false, false, false, null));
            Assert.NotSame(offline, lifecycle.EvaluateCapabilities(true, false, false, null));

            ConferenceCapabilitySnapshot online = lifecycle.EvaluateCapabilities(false, true, true, null);
            Assert.True(online.IsAvailable);
            Assert.Same(online, lifecycle.Capabilities);
            lifecycle.InvalidateCapabilities();
            Assert.NotSame(online, lifecycle.EvaluateCapabilities(false, true, true, null));
        }

        [Fact]
        public void VideoFrameIsValidOnlyWithEveryRowPresent()
        {
            CameraConferenceVideoFrame frame = new CameraConferenceVideoFrame { Width = 4, Height = 2, Stride = 16, Bgra32 = new byte[32] };
            Assert.True(frame.IsValid);
            Assert.Equal(string.Empty, frame.UserName);

            frame.Bgra32 = new byte[31];
            Assert.False(frame.IsValid);
            frame.Bgra32 = new byte[32];
            frame.Stride = 12;
            Assert.False(frame.IsValid);
            Assert.False(new CameraConferenceVideoFrame().IsValid);
        }

        [Fact]
        public async Task NativeBridgeRaisesSyntheticFramesAndPlacesNoCalls()
        {
            CameraConferenceNativeWebRtcBridge bridge = new CameraConferenceNativeWebRtcBridge();
            CameraConferenceVideoFrame local = null;
            CameraConferenceVideoFrame remote = null;
            bridge.LocalFrameReady += (sender, frame) => local = frame;
            bridge.RemoteFrameReady += (sender, frame) => remote = frame;

            bridge.PushSyntheticVideoFrame("alice", true);
            bridge.PushSyntheticVideoFrame("bob", false);
            Assert.True(local != null && local.IsValid && local.IsLocal && local.UserName == "alice");
            Assert.True(remote != null && remote.IsValid && !remote.IsLocal && remote.UserName == "bob");

            NativeWebRtcStatus status = bridge.CheckStatus();
            Assert.False(status.IsAvailable);
            Assert.False(string.IsNullOrWhiteSpace(status.Details));
            await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.StartCallAsync("bob"));
            Assert.True(bridge.HangUpAsync().IsCompleted);
            bridge.Dispose();
        }
    }
}
