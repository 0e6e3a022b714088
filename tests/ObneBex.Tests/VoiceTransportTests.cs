/*
 * Runs VoiceReceiveCoordinator over real loopback UDP sockets and also checks the push-to-talk
 * release coordinator, private voice session state and mic volume scaling. Each coordinator gets
 * its dependencies as lambdas that report into a ReceiveProbe. Packets are built with
 * VoicePacketCrypto under one shared token and its session id, then sent to the receiver's port.
 * Because the coordinator receives on its own loop, every assertion waits on a blocking collection
 * for up to five seconds. Each coordinator is stopped in a finally block so that a failed
 * assertion does not leave a receive loop running on the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ObneBex.Services.Voice;
using ObneBex.Voice;
using Xunit;

namespace ObneBex.Tests
{
    public class VoiceTransportTests
    {
        private const string Token = "room-voice-token-for-loopback-tests";

        /// <summary>
        /// Records what the coordinator's callbacks report. The blocking collections let the test
        /// thread wait for events raised on the receive loop. The meters start at -1, so reading 42
        /// proves that a level was actually set.
        /// </summary>
        private sealed class ReceiveProbe
        {
            internal readonly BlockingCollection<string> Talking = new BlockingCollection<string>();
            internal readonly BlockingCollection<string> PrivateReceiving = new BlockingCollection<string>();
            internal readonly BlockingCollection<byte[]> Played = new BlockingCollection<byte[]>();
            internal readonly BlockingCollection<string> Decoded = new BlockingCollection<string>();
            internal int RoomMeter = -1;
            internal int PrivateMeter = -1;
        }

        /// <summary>
        /// Builds a coordinator whose arguments are matched by position. The local user is "me",
        /// the room is "lobby", the mute check matches "muted" in any case, names are trimmed, and
        /// the level callback returns 42 for any buffer. Passing null for decode gives a
        /// coordinator with no decode hook.
        /// </summary>
        private static VoiceReceiveCoordinator CreateCoordinator(
            UdpClient receiver,
            ReceiveProbe probe,
            bool room,
            bool isPrivate,
            string privateTarget,
            Func<byte[], int, int, string, long, bool, byte[]> decode)
        {
            return new VoiceReceiveCoordinator(
                () => receiver,
                () => room,
                () => isPrivate,
                () => false,
                () => "me",
                () => "lobby",
                () => privateTarget,
                () => Token,
                sender => string.Equals(sender, "muted", StringComparison.OrdinalIgnoreCase),
                value => (value ?? string.Empty).Trim(),
                sender => probe.Talking.Add(sender),
                sender => probe.PrivateReceiving.Add(sender),
                (buffer, offset, length) =>
                {
                    // The slice is copied so the returned array is exactly length bytes long.
                    byte[] copy = new byte[length];
                    Buffer.BlockCopy(buffer, offset, copy, 0, length);
                    return copy;
                },
                (buffer, length) => 42,
                level => probe.RoomMeter = level,
                level => probe.PrivateMeter = level,
                () => { },
                () => { },
                (buffer, offset, count) =>
                {
                    // Each played frame is copied into its own array so it can be compared whole
                    // later.
                    byte[] copy = new byte[count];
                    Buffer.BlockCopy(buffer, offset, copy, 0, count);
                    probe.Played.Add(copy);
                },
                decode);
        }

        /// <summary>
        /// Encrypts audio under the shared Token and fails the test at once if encryption refuses
        /// the header or range.
        /// </summary>
        private static byte[] Packet(string header, byte[] audio)
        {
            Assert.True(VoicePacketCrypto.TryEncryptPacket(header, audio, 0, audio.Length, Token, out byte[] packet));
            return packet;
        }

        /// <summary>
        /// Builds samples 16-bit little-endian samples that all hold the same value, using samples
        /// × 2 bytes. For example, 1200 is 0x04B0, so each sample is stored as B0 04.
        /// </summary>
        private static byte[] Pcm(int samples, short value)
        {
            byte[] pcm = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
            {
                // The low byte is written first. For negative values the mask keeps the
                // two's-complement bits, so -900 (0xFC7C) is stored as 7C FC.
                pcm[i * 2] = (byte)(value & 0xFF);
                pcm[i * 2 + 1] = (byte)((value >> 8) & 0xFF);
            }
            return pcm;
        }

        /// <summary>
        /// Waits up to five seconds for the next item, so a dropped packet fails with a message
        /// instead of hanging.
        /// </summary>
        private static T Next<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out T item, TimeSpan.FromSeconds(5)), "Nothing arrived within 5 seconds.");
            return item;
        }

        [Fact]
        public void RoomPacketOnLoopbackBecomesASpeakingUserAndPlaybackOnce()
        {
            // Binding to port 0 lets the system choose a free port; the receiver's real endpoint
            // is read back as the send target.
            using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                ReceiveProbe probe = new ReceiveProbe();
                VoiceReceiveCoordinator coordinator = CreateCoordinator(receiver, probe, true, false, string.Empty, null);
                IPEndPoint target = (IPEndPoint)receiver.Client.LocalEndPoint;
                // Every header carries this session id, so the packets belong to the same session
                // as the coordinator's token.
                string session = VoicePacketCrypto.GetSessionId(Token);

                coordinator.Start();
                try
                {
                    byte[] first = Pcm(160, 1200);
                    // The room header has these fields: VAUD, sender, room, session id, then the
                    // sequence number.
                    byte[] firstPacket = Packet("VAUD|alice|lobby|" + session + "|1", first);
                    sender.Send(firstPacket, firstPacket.Length, target);

                    Assert.Equal("alice", Next(probe.Talking));
                    Assert.Equal(first, Next(probe.Played));
                    Assert.Equal(42, probe.RoomMeter);

                    // A replay of sequence 1, the local user's own packet, a muted user, a foreign
                    // room and a tampered packet are all dropped; sequence 2 is the next one played.
                    sender.Send(firstPacket, firstPacket.Length, target);
                    byte[] own = Packet("VAUD|me|lobby|" + session + "|5", Pcm(160, 7));
                    sender.Send(own, own.Length, target);
                    byte[] muted = Packet("VAUD|muted|lobby|" + session + "|6", Pcm(160, 8));
                    sender.Send(muted, muted.Length, target);
                    byte[] otherRoom = Packet("VAUD|carol|elsewhere|" + session + "|7", Pcm(160, 9));
                    sender.Send(otherRoom, otherRoom.Length, target);
                    byte[] tampered = Packet("VAUD|dave|lobby|" + session + "|8", Pcm(160, 10));
                    tampered[tampered.Length - 40] ^= 0x01;
                    sender.Send(tampered, tampered.Length, target);

                    byte[] second = Pcm(160, -900);
                    byte[] secondPacket = Packet("VAUD|alice|lobby|" + session + "|2", second);
                    sender.Send(secondPacket, secondPacket.Length, target);

                    Assert.Equal("alice", Next(probe.Talking));
                    Assert.Equal(second, Next(probe.Played));
                    // Nothing other than the two alice frames has been played, so none of the five
                    // dropped packets reached playback.
                    Assert.Empty(probe.Played);
                }
                finally
                {
                    coordinator.Stop();
                }

                // Once Stop returns, the coordinator reports that it has stopped.
                Assert.True(coordinator.IsStopped);
            }
        }

        [Fact]
        public void StopThenStartOnTheSameSocketKeepsReceiving()
        {
            using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                ReceiveProbe probe = new ReceiveProbe();
                VoiceReceiveCoordinator coordinator = CreateCoordinator(receiver, probe, true, false, string.Empty, null);
                IPEndPoint target = (IPEndPoint)receiver.Client.LocalEndPoint;
                string session = VoicePacketCrypto.GetSessionId(Token);

                // Start, Stop and Start run back to back on one coordinator and socket before any
                // traffic arrives.
                coordinator.Start();
                coordinator.Stop();
                coordinator.Start();
                try
                {
                    // The loop from before Stop still waits on the socket and takes the first
                    // datagram; ending must not take the socket from the new loop.
                    for (int sequence = 1; sequence <= 3; sequence++)
                    {
                        byte[] packet = Packet("VAUD|alice|lobby|" + session + "|" + sequence, Pcm(160, 1200));
                        sender.Send(packet, packet.Length, target);
                        // The 100 ms gaps give the receive loops time to take each datagram in
                        // turn.
                        Thread.Sleep(100);
                    }

                    // One talking event is enough to show that at least one of the three packets
                    // reached the restarted loop.
                    Assert.Equal("alice", Next(probe.Talking));
                }
                finally
                {
                    coordinator.Stop();
                }
            }
        }

        [Fact]
        public void PrivateOpus48PacketGoesThroughTheDecodeHookAndPcmWithoutHookOnlyAsPcm()
        {
            using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                ReceiveProbe probe = new ReceiveProbe();
                // The hook returns these 960 samples (1920 bytes) for every packet, whatever it
                // was given.
                byte[] decodedPcm = Pcm(960, 300);
                VoiceReceiveCoordinator coordinator = CreateCoordinator(
                    receiver,
                    probe,
                    false,
                    true,
                    "bob",
                    (packet, offset, length, streamKey, sequence, opus48) =>
                    {
                        // Records the stream key, sequence number, Opus flag and payload length
                        // exactly as the coordinator passed them.
                        probe.Decoded.Add(streamKey + "#" + sequence + "#" + opus48 + "#" + length);
                        return decodedPcm;
                    });
                IPEndPoint target = (IPEndPoint)receiver.Client.LocalEndPoint;
                string session = VoicePacketCrypto.GetSessionId(Token);

                coordinator.Start();
                try
                {
                    // An Opus frame may have an odd length.
                    byte[] opusFrame = Encoding.ASCII.GetBytes("odd-opus");
                    // The private header has these fields: VPAUD, sender, recipient, room, session
                    // id and sequence, with an optional OPUS48 flag at the end.
                    byte[] opusPacket = Packet("VPAUD|bob|me|lobby|" + session + "|3|OPUS48", opusFrame);
                    sender.Send(opusPacket, opusPacket.Length, target);

                    Assert.Equal("bob", Next(probe.PrivateReceiving));
                    // The stream key is "P|" followed by the header fields before the sequence.
                    // The flag is True, and the length is the 8 bytes of "odd-opus".
                    Assert.Equal("P|bob|me|lobby|" + session + "#3#True#" + opusFrame.Length, Next(probe.Decoded));
                    Assert.Equal(decodedPcm, Next(probe.Played));
                    Assert.Equal(42, probe.PrivateMeter);

                    byte[] pcmPacket = Packet("VPAUD|bob|me|lobby|" + session + "|4", Pcm(320, 5));
                    sender.Send(pcmPacket, pcmPacket.Length, target);
                    // A packet without OPUS48 still goes through the hook, with the flag False and
                    // a length of 640 bytes (320 samples × 2).
                    Assert.Equal("P|bob|me|lobby|" + session + "#4#False#640", Next(probe.Decoded));
                    Assert.Equal(decodedPcm, Next(probe.Played));
                }
                finally
                {
                    coordinator.Stop();
                }
            }

            using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                ReceiveProbe probe = new ReceiveProbe();
                // This second coordinator has no decode hook.
                VoiceReceiveCoordinator coordinator = CreateCoordinator(receiver, probe, false, true, "bob", null);
                IPEndPoint target = (IPEndPoint)receiver.Client.LocalEndPoint;
                string session = VoicePacketCrypto.GetSessionId(Token);

                coordinator.Start();
                try
                {
                    byte[] opusPacket = Packet("VPAUD|bob|me|lobby|" + session + "|1|OPUS48", new byte[] { 1, 2, 3, 4 });
                    sender.Send(opusPacket, opusPacket.Length, target);
                    byte[] pcm = Pcm(160, 77);
                    byte[] pcmPacket = Packet("VPAUD|bob|me|lobby|" + session + "|2", pcm);
                    sender.Send(pcmPacket, pcmPacket.Length, target);

                    // Only the PCM frame is played, so an Opus packet is dropped when no decode
                    // hook is present.
                    Assert.Equal(pcm, Next(probe.Played));
                    Assert.Empty(probe.Played);
                }
                finally
                {
                    coordinator.Stop();
                }
            }
        }

        [Fact]
        public void EveryPushToTalkReleasePathEndsCold()
        {
            // Release is called with a reason, a gate check, a core release, a cold check, a
            // recovery action and a snapshot. It returns true once the cold check holds.
            RoomPushToTalkReleaseCoordinator releaser = new RoomPushToTalkReleaseCoordinator();
            RoomPushToTalkState state = new RoomPushToTalkState();

            // Mouse hold, then a normal release.
            state.BeginMouseSession();
            state.OpenTransmitGate();
            Assert.True(state.IsTransmitGateOpen && state.IsPressed && state.IsMouseSessionActive);
            // The core clears everything, so the cold check passes without recovery; this path
            // passes no recovery action.
            Assert.True(releaser.Release("button mouse up", () => state.IsTransmitGateOpen, state.ClearAll, () => !state.IsTransmitGateOpen && !state.AnyInputSessionActive && !state.IsPressed, null, state.Snapshot));
            Assert.False(state.IsTransmitGateOpen || state.IsPressed || state.AnyInputSessionActive);

            // Space hold; the core release misses the flags and the invariant recovery clears them.
            state.BeginKeyboardSession();
            state.OpenTransmitGate();
            Assert.False(state.IsMouseSessionActive);
            bool recovered = false;
            // The core does nothing, so the cold check fails until the recovery action clears the
            // state, and Release then reports success.
            Assert.True(releaser.Release("global key up", () => true, () => { }, () => !state.IsTransmitGateOpen && !state.AnyInputSessionActive, () => { recovered = true; state.ClearAll(); }, state.Snapshot));
            Assert.True(recovered);
            Assert.False(state.IsTransmitGateOpen || state.IsPressed || state.AnyInputSessionActive);

            // A core that throws still reaches recovery, and a release raised during a release is
            // coalesced (null) while the outer one ends cold.
            state.BeginMouseSession();
            state.OpenTransmitGate();
            // nested starts as true, so Assert.Null below proves that the inner call really
            // returned null.
            bool? nested = true;
            Assert.True(releaser.Release(
                "window deactivated",
                () => true,
                () =>
                {
                    // A release started while another is running returns null instead of running
                    // again.
                    nested = releaser.Release("lost mouse capture", () => true, state.ClearAll, () => true, null, null);
                    throw new InvalidOperationException("core failed");
                },
                () => !state.IsTransmitGateOpen && !state.AnyInputSessionActive,
                state.ClearAll,
                state.Snapshot));
            Assert.Null(nested);
            Assert.False(state.IsTransmitGateOpen || state.IsPressed || state.AnyInputSessionActive);

            // A release that cannot reach cold reports false.
            state.OpenTransmitGate();
            // Neither the core nor the recovery closes the gate, so the cold check never passes.
            // ClearAll afterwards leaves the state clean.
            Assert.False(releaser.Release("stuck", () => true, () => { }, () => !state.IsTransmitGateOpen, () => { }, null));
            state.ClearAll();
        }

        [Fact]
        public void PrivateVoiceSessionStateKeepsHandsFreeAndPushToTalkApart()
        {
            // Holding push-to-talk has no effect while private voice is not enabled.
            PrivateVoiceSessionState state = new PrivateVoiceSessionState();

            state.SetPushToTalkHeld(true);
            Assert.False(state.IsPushToTalkHeld);

            // Setting all three flags true turns on enabled, hands-free and the hands-free
            // preference together.
            state.SetMode(true, true, true);
            Assert.True(state.IsEnabled && state.IsHandsFree && state.HandsFreePreference);
            Assert.False(state.IsPushToTalkHeld);

            // Holding push-to-talk turns off both hands-free and its stored preference.
            state.SetPushToTalkHeld(true);
            Assert.True(state.IsPushToTalkHeld);
            Assert.False(state.IsHandsFree || state.HandsFreePreference);

            // Switching hands-free on releases a held push-to-talk.
            state.SetHandsFree(true);
            Assert.True(state.IsHandsFree);
            Assert.False(state.IsPushToTalkHeld);

            // The packet counter starts at 1, and after a reset it starts at 1 again.
            Assert.Equal(1, state.NextPacketSequence());
            Assert.Equal(2, state.NextPacketSequence());
            state.ResetPacketSequence();
            Assert.Equal(1, state.NextPacketSequence());

            // Disabling clears every flag, even though the other two arguments are true.
            state.SetMode(false, true, true);
            Assert.False(state.IsEnabled || state.IsHandsFree || state.IsPushToTalkHeld || state.HandsFreePreference);

            // While disabled, hands-free is only remembered as a preference and does not become
            // active.
            state.SetHandsFree(true);
            Assert.True(state.HandsFreePreference);
            Assert.False(state.IsHandsFree);
        }

        [Fact]
        public void MicVolumeScalesSamplesWithoutWrapping()
        {
            // The 8 bytes are four samples; 20000 × 2.0 = 40000 is above 32767, so each sample is
            // clamped to short.MaxValue instead of wrapping negative.
            byte[] loud = VoiceService.ApplyMicVolume(Pcm(4, 20000), 8, 2.0);
            Assert.Equal(Pcm(4, short.MaxValue), loud);

            // -20000 × 0.5 = -10000 fits in range, so it is stored exactly.
            byte[] quiet = VoiceService.ApplyMicVolume(Pcm(4, -20000), 8, 0.5);
            Assert.Equal(Pcm(4, -10000), quiet);
        }
    }
}
