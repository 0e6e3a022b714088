/*
 * Receives voice datagrams from a UDP client obtained through a callback, then authenticates and
 * decrypts each one with VoicePacketCrypto, parses its header and routes it to room or private
 * playback. Everything outside the class is reached through injected callbacks. The class keeps
 * only receive state under receiveSync: the clients with a running loop, a generation counter and
 * per-stream last sequence numbers. Start launches one loop per client and Stop bumps the
 * generation so running loops exit. Each packet passes decrypt, parse, routing filters and a
 * replay check before the volume, meter and playback hooks.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ObneBex.Services.Voice
{
    internal sealed class VoiceReceiveCoordinator
    {
        /// <summary>
        /// Caps both the header search and the header length; a header of up to 1,024 bytes plus
        /// its newline is accepted.
        /// </summary>
        private const int MaximumHeaderBytes = 1024;

        // One UDP datagram can carry at most 65,507 payload bytes.
        private const int MaximumAudioBytes = 65507;
        private const int MaximumIdentityCharacters = 128;
        /// <summary>
        /// Once this many streams are tracked, the least recently accepted one is evicted before a
        /// new stream is added.
        /// </summary>
        private const int MaximumTrackedStreams = 1024;

        /// <summary>
        /// Last accepted sequence for one stream key, with the time it was accepted, used for
        /// eviction order.
        /// </summary>
        private sealed class SequenceState
        {
            internal SequenceState(long lastSequence, DateTime lastAcceptedUtc)
            {
                LastSequence = lastSequence;
                LastAcceptedUtc = lastAcceptedUtc;
            }

            internal long LastSequence { get; set; }
            internal DateTime LastAcceptedUtc { get; set; }
        }

        /// <summary>
        /// Header fields of one authenticated packet, plus the byte range of its audio within the
        /// plaintext packet.
        /// </summary>
        private sealed class ParsedVoicePacket
        {
            internal bool IsPrivate { get; set; }
            internal string Sender { get; set; }
            internal string Target { get; set; }
            internal string Room { get; set; }
            internal string SessionId { get; set; }
            internal long Sequence { get; set; }
            internal int AudioStart { get; set; }
            internal int AudioLength { get; set; }
            internal bool IsOpus48 { get; set; }
        }

        private readonly object receiveSync = new object();
        /// <summary>
        /// Clients that currently have a receive loop; Start refuses a client already present, so a
        /// client never has two loops in the same generation.
        /// </summary>
        private readonly HashSet<UdpClient> activeClients = new HashSet<UdpClient>();
        /// <summary>
        /// Keys come from BuildStreamKey and are compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, SequenceState> sequenceStateByStream =
            new Dictionary<string, SequenceState>(StringComparer.OrdinalIgnoreCase);

        private readonly Func<UdpClient> getClient;
        private readonly Func<bool> isRoomVoiceEnabled;
        private readonly Func<bool> isPrivateVoiceEnabled;
        private readonly Func<bool> isRoomPlaybackMuted;
        private readonly Func<string> getLocalUsername;
        private readonly Func<string> getCurrentRoom;
        private readonly Func<string> getPrivateVoiceTarget;
        private readonly Func<string> getVoiceAuthToken;
        private readonly Func<string, bool> isUserMuted;
        private readonly Func<string, string> normalizeSender;
        private readonly Action<string> markRoomUserTalking;
        private readonly Action<string> showPrivateReceiving;
        private readonly Func<byte[], int, int, byte[]> applySpeakerVolume;
        private readonly Func<byte[], int, int> calculateLevel;
        private readonly Action<int> updateRoomIncomingMeter;
        private readonly Action<int> updatePrivateIncomingMeter;
        private readonly Action markRoomIncomingActivity;
        private readonly Action markPrivateIncomingActivity;
        private readonly Action<byte[], int, int> addPlaybackSamples;
        private readonly Func<byte[], int, int, string, long, bool, byte[]> decodePrivateAudio;

        /// <summary>
        /// Bumped by Stop; a loop compares the generation it started with against this value to
        /// know whether it still belongs to the current session.
        /// </summary>
        private int receiveGeneration;

        /// <summary>
        /// Reports true once no client is registered, which happens after Stop or after every loop
        /// has ended on its own.
        /// </summary>
        internal bool IsStopped
        {
            get
            {
                lock (receiveSync)
                    return activeClients.Count == 0;
            }
        }

        internal VoiceReceiveCoordinator(
            Func<UdpClient> getClient,
            Func<bool> isRoomVoiceEnabled,
            Func<bool> isPrivateVoiceEnabled,
            Func<bool> isRoomPlaybackMuted,
            Func<string> getLocalUsername,
            Func<string> getCurrentRoom,
            Func<string> getPrivateVoiceTarget,
            Func<string> getVoiceAuthToken,
            Func<string, bool> isUserMuted,
            Func<string, string> normalizeSender,
            Action<string> markRoomUserTalking,
            Action<string> showPrivateReceiving,
            Func<byte[], int, int, byte[]> applySpeakerVolume,
            Func<byte[], int, int> calculateLevel,
            Action<int> updateRoomIncomingMeter,
            Action<int> updatePrivateIncomingMeter,
            Action markRoomIncomingActivity,
            Action markPrivateIncomingActivity,
            Action<byte[], int, int> addPlaybackSamples,
            Func<byte[], int, int, string, long, bool, byte[]> decodePrivateAudio = null)
        {
            this.getClient = getClient;
            this.isRoomVoiceEnabled = isRoomVoiceEnabled;
            this.isPrivateVoiceEnabled = isPrivateVoiceEnabled;
            this.isRoomPlaybackMuted = isRoomPlaybackMuted;
            this.getLocalUsername = getLocalUsername;
            this.getCurrentRoom = getCurrentRoom;
            this.getPrivateVoiceTarget = getPrivateVoiceTarget;
            this.getVoiceAuthToken = getVoiceAuthToken;
            this.isUserMuted = isUserMuted;
            this.normalizeSender = normalizeSender;
            this.markRoomUserTalking = markRoomUserTalking;
            this.showPrivateReceiving = showPrivateReceiving;
            this.applySpeakerVolume = applySpeakerVolume;
            this.calculateLevel = calculateLevel;
            this.updateRoomIncomingMeter = updateRoomIncomingMeter;
            this.updatePrivateIncomingMeter = updatePrivateIncomingMeter;
            this.markRoomIncomingActivity = markRoomIncomingActivity;
            this.markPrivateIncomingActivity = markPrivateIncomingActivity;
            this.addPlaybackSamples = addPlaybackSamples;
            this.decodePrivateAudio = decodePrivateAudio;
        }

        internal void Start()
        {
            // A null callback or a null client leaves nothing running.
            UdpClient client = getClient == null ? null : getClient();
            if (client == null)
                return;

            int generation;
            lock (receiveSync)
            {
                // Adding fails when this client already has a loop, so repeated Start calls do not
                // stack loops on one socket.
                if (!activeClients.Add(client))
                    return;

                generation = receiveGeneration;
            }

            // The task is not awaited; the loop handles its own exceptions and its cleanup in its
            // finally block.
            _ = ReceiveLoopAsync(client, generation);
        }

        internal void Stop()
        {
            lock (receiveSync)
            {
                // Incrementing the generation makes older loops stop at their next check, which
                // comes after their pending receive completes. Clearing the sequence map lets
                // every stream start fresh in the next session.
                receiveGeneration++;
                activeClients.Clear();
                sequenceStateByStream.Clear();
            }

            // Meter callbacks run outside the lock, and a throwing one is logged rather than
            // propagated.
            SafeUpdateMeter(updateRoomIncomingMeter, 0);
            SafeUpdateMeter(updatePrivateIncomingMeter, 0);
        }

        private async Task ReceiveLoopAsync(UdpClient client, int generation)
        {
            try
            {
                while (IsCurrentSession(client, generation))
                {
                    // The receive waits until a datagram arrives or the socket is closed, so the
                    // session is checked again after it returns and before routing.
                    UdpReceiveResult result = await client.ReceiveAsync();
                    if (!IsCurrentSession(client, generation))
                        break;

                    try
                    {
                        // A failure while routing one packet is logged and the loop keeps
                        // receiving.
                        RoutePacket(result.Buffer);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("VoiceReceiveCoordinator dropped one incoming packet.", ex);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Stop/Dispose intentionally closed the UDP client.
            }
            catch (SocketException)
            {
                // The current receive loop can lose its socket during mute/restart transitions.
            }
            catch (Exception ex)
            {
                AppLogger.Error("VoiceReceiveCoordinator receive loop failed.", ex);
            }
            finally
            {
                // Removing the client when this loop still owns the current generation lets a later
                // Start add the same client again and makes IsStopped report true once no loop is left.
                lock (receiveSync)
                {
                    // A loop from an older generation leaves the set alone, because Stop already
                    // cleared it and a newer loop may own the same client.
                    if (generation == receiveGeneration)
                        activeClients.Remove(client);
                }
            }
        }

        private bool IsCurrentSession(UdpClient client, int generation)
        {
            // The loop also ends when both voice modes are off or the callback now returns a
            // different client, even without Stop.
            if (!IsAnyVoiceEnabled() || !ReferenceEquals(client, getClient()))
                return false;

            lock (receiveSync)
                return generation == receiveGeneration && activeClients.Contains(client);
        }

        private void RoutePacket(byte[] packet)
        {
            // A missing token makes decryption fail, so every packet is dropped until a token is
            // available.
            string token = SafeString(getVoiceAuthToken);
            if (!VoicePacketCrypto.TryDecryptToPlainPacket(packet, token, out byte[] plainPacket))
                return;

            // Every later branch must use the authenticated plaintext.
            packet = plainPacket;

            if (!TryParsePacket(packet, out ParsedVoicePacket parsedPacket))
                return;

            if (parsedPacket.IsPrivate)
            {
                RoutePrivatePacket(packet, parsedPacket);
                return;
            }

            RouteRoomPacket(packet, parsedPacket);
        }

        /// <summary>
        /// The first packet of an unknown stream is accepted with any sequence number; after that,
        /// only strictly greater numbers pass, so duplicates and late reordered packets are
        /// dropped. Example: after 5 is accepted, 5 and 4 are refused and 9 is accepted, after
        /// which 6 is refused.
        /// </summary>
        private bool TryAcceptSequence(ParsedVoicePacket packet)
        {
            string key = BuildStreamKey(packet);
            // A packet without a usable sender, room or session id yields no key and is refused.
            if (string.IsNullOrWhiteSpace(key))
                return false;

            lock (receiveSync)
            {
                if (!sequenceStateByStream.TryGetValue(key, out SequenceState state))
                {
                    if (sequenceStateByStream.Count >= MaximumTrackedStreams)
                        RemoveOldestSequenceState();

                    sequenceStateByStream[key] = new SequenceState(packet.Sequence, DateTime.UtcNow);
                    return true;
                }

                if (packet.Sequence <= state.LastSequence)
                    return false;

                state.LastSequence = packet.Sequence;
                state.LastAcceptedUtc = DateTime.UtcNow;
                return true;
            }
        }

        private string BuildStreamKey(ParsedVoicePacket packet)
        {
            string sender = Normalize(packet.Sender);
            string room = (packet.Room ?? string.Empty).Trim();
            string target = packet.IsPrivate ? Normalize(packet.Target) : string.Empty;
            string sessionId = (packet.SessionId ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(sender) ||
                string.IsNullOrWhiteSpace(room) ||
                !IsValidSessionId(sessionId))
                return string.Empty;

            // The session id is part of the key, so a packet with a different session id starts
            // its own sequence tracking even for the same sender. Room packets leave the target
            // slot empty, giving keys of the shape R|sender||room|session.
            return (packet.IsPrivate ? "P|" : "R|") +
                   sender + "|" +
                   target + "|" +
                   room + "|" +
                   sessionId;
        }

        private void RouteRoomPacket(byte[] packet, ParsedVoicePacket parsedPacket)
        {
            // Room audio is dropped while private voice is on, while room playback is muted, and
            // when room voice is off.
            if (!SafeBool(isRoomVoiceEnabled) || SafeBool(isPrivateVoiceEnabled) || SafeBool(isRoomPlaybackMuted))
                return;

            string currentRoom = SafeString(getCurrentRoom);
            // Room names are compared trimmed and case-insensitively.
            if (!NamesEqual(parsedPacket.Room, currentRoom))
                return;

            string sender = Normalize(parsedPacket.Sender);
            if (string.IsNullOrWhiteSpace(sender))
                return;

            string local = Normalize(SafeString(getLocalUsername));
            // Packets carrying the local user's own name are dropped, so the local user's own
            // audio is not played back.
            if (!string.IsNullOrWhiteSpace(local) && NamesEqual(sender, local))
                return;

            // Mute and the other filters run before TryAcceptSequence, so a dropped packet does
            // not advance its stream's sequence.
            if (isUserMuted != null && isUserMuted(sender))
                return;

            if (!TryAcceptSequence(parsedPacket))
                return;

            markRoomUserTalking?.Invoke(sender);
            PlayAudio(packet, parsedPacket, false);
        }

        private void RoutePrivatePacket(byte[] packet, ParsedVoicePacket parsedPacket)
        {
            if (!SafeBool(isPrivateVoiceEnabled))
                return;

            string local = Normalize(SafeString(getLocalUsername));
            string currentRoom = SafeString(getCurrentRoom);
            string target = Normalize(SafeString(getPrivateVoiceTarget));

            string sender = Normalize(parsedPacket.Sender);
            string address = Normalize(parsedPacket.Target);

            // A private packet is played only when it is addressed to the local user, comes from
            // the current private voice target and names the current room; a missing local name or
            // target drops everything.
            if (string.IsNullOrWhiteSpace(local) ||
                string.IsNullOrWhiteSpace(target) ||
                string.IsNullOrWhiteSpace(sender) ||
                !NamesEqual(address, local) ||
                !NamesEqual(sender, target) ||
                !NamesEqual(parsedPacket.Room, currentRoom))
            {
                return;
            }

            if (isUserMuted != null && isUserMuted(sender))
                return;

            if (!TryAcceptSequence(parsedPacket))
                return;

            showPrivateReceiving?.Invoke(sender);
            PlayAudio(packet, parsedPacket, true);
        }

        private void PlayAudio(byte[] packet, ParsedVoicePacket parsedPacket, bool isPrivate)
        {
            int audioStart = parsedPacket.AudioStart;
            int audioLength = parsedPacket.AudioLength;

            // Private payloads go through the decode hook first: |OPUS48 frames are decoded and
            // legacy PCM is brought to the playback rate. Without a hook an Opus frame is dropped
            // rather than played as raw PCM.
            if (isPrivate && decodePrivateAudio != null)
            {
                // The hook receives the stream key and sequence along with the Opus flag and
                // returns a new buffer, and the range is then reset to cover that whole buffer.
                packet = decodePrivateAudio(packet, audioStart, audioLength, BuildStreamKey(parsedPacket), parsedPacket.Sequence, parsedPacket.IsOpus48);
                if (packet == null || packet.Length == 0)
                    return;

                audioStart = 0;
                audioLength = packet.Length;
            }
            else if (parsedPacket.IsOpus48)
            {
                return;
            }

            // Without a volume hook the audio is null and nothing is played.
            byte[] audio =
                applySpeakerVolume?.Invoke(packet, audioStart, audioLength);

            if (audio == null || audio.Length == 0)
                return;

            // The level is computed on the volume-adjusted audio, so the meters reflect what is
            // played; with no level callback the meters receive 0.
            int receiveLevel = calculateLevel == null ? 0 : calculateLevel(audio, audio.Length);

            if (isPrivate)
            {
                markPrivateIncomingActivity?.Invoke();
                updatePrivateIncomingMeter?.Invoke(receiveLevel);
            }
            else
            {
                markRoomIncomingActivity?.Invoke();
                updateRoomIncomingMeter?.Invoke(receiveLevel);
            }

            // Playback always receives the adjusted copy from its start, not the original packet.
            addPlaybackSamples?.Invoke(audio, 0, audio.Length);
        }

        private static bool TryParsePacket(byte[] packet, out ParsedVoicePacket parsedPacket)
        {
            parsedPacket = null;

            // The size cap applies to the whole decrypted packet, header included, so header plus
            // audio may not exceed 65,507 bytes.
            if (packet == null || packet.Length == 0 || packet.Length > MaximumAudioBytes)
                return false;

            int newlineIndex = FindHeaderEnd(packet);
            // An empty header, or no newline within the first 1,025 bytes, rejects the packet.
            if (newlineIndex <= 0 || newlineIndex > MaximumHeaderBytes)
                return false;

            int audioStart = newlineIndex + 1;
            int audioLength = packet.Length - audioStart;
            // A header with nothing after its newline is refused.
            if (audioLength <= 0 || audioLength > MaximumAudioBytes)
                return false;

            string header = Encoding.UTF8
                .GetString(packet, 0, newlineIndex)
                .TrimEnd('\r');

            string[] parts = header.Split('|');

            // Room headers have the form VAUD|sender|room|session|seq, and private headers have
            // the form VPAUD|sender|target|room|session|seq, with a trailing |OPUS48 when the
            // payload is an Opus frame.
            bool isRoom =
                parts.Length == 5 &&
                string.Equals(parts[0], "VAUD", StringComparison.Ordinal);

            bool isOpus48 =
                parts.Length == 7 &&
                string.Equals(parts[6], "OPUS48", StringComparison.Ordinal);

            // A seven-part header counts only if it starts with VPAUD. So a room header with an
            // OPUS48 suffix is rejected, because room packets must have exactly five parts.
            bool isPrivate =
                (parts.Length == 6 || isOpus48) &&
                string.Equals(parts[0], "VPAUD", StringComparison.Ordinal);

            if (!isRoom && !isPrivate)
                return false;

            // PCM audio length must be even, which matches whole 2-byte samples. An Opus frame
            // may have any length.
            if (!isOpus48 && audioLength % 2 != 0)
                return false;

            // The sequence is the last field before any OPUS48 marker; negative or non-numeric
            // values reject the packet.
            if (!long.TryParse(isPrivate ? parts[5] : parts[4], out long sequence) || sequence < 0)
                return false;

            string sender = parts[1];
            string target = isPrivate ? parts[2] : string.Empty;
            string room = isPrivate ? parts[3] : parts[2];
            string sessionId = isPrivate ? parts[4] : parts[3];

            // Each name field must pass IsValidIdentity, and the session id must be 32 lowercase
            // hex characters.
            if (!IsValidIdentity(sender) ||
                !IsValidIdentity(room) ||
                !IsValidSessionId(sessionId) ||
                (isPrivate && !IsValidIdentity(target)))
            {
                return false;
            }

            parsedPacket = new ParsedVoicePacket
            {
                IsPrivate = isPrivate,
                Sender = sender,
                Target = target,
                Room = room,
                SessionId = sessionId,
                Sequence = sequence,
                AudioStart = audioStart,
                AudioLength = audioLength,
                IsOpus48 = isOpus48
            };

            return true;
        }

        /// <summary>
        /// Scans every entry for the earliest LastAcceptedUtc, so each eviction costs time
        /// proportional to the number of tracked streams.
        /// </summary>
        private void RemoveOldestSequenceState()
        {
            string oldestKey = null;
            DateTime oldestUtc = DateTime.MaxValue;

            foreach (KeyValuePair<string, SequenceState> pair in sequenceStateByStream)
            {
                if (pair.Value.LastAcceptedUtc < oldestUtc)
                {
                    oldestUtc = pair.Value.LastAcceptedUtc;
                    oldestKey = pair.Key;
                }
            }

            if (!string.IsNullOrWhiteSpace(oldestKey))
                sequenceStateByStream.Remove(oldestKey);
        }

        private static bool IsValidSessionId(string value)
        {
            // Only exactly 32 characters of digits and lowercase a to f pass; uppercase hex is
            // refused.
            if (string.IsNullOrWhiteSpace(value) || value.Length != 32)
                return false;

            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                bool isHex =
                    (character >= '0' && character <= '9') ||
                    (character >= 'a' && character <= 'f');

                if (!isHex)
                    return false;
            }

            return true;
        }

        private static bool IsValidIdentity(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumIdentityCharacters)
                return false;

            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                // A pipe would shift the header fields on split, so it is refused along with any
                // control character.
                if (character == '|' || character == '\r' || character == '\n' || char.IsControl(character))
                    return false;
            }

            return true;
        }

        private static void SafeUpdateMeter(Action<int> callback, int value)
        {
            if (callback == null)
                return;

            try
            {
                callback(value);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Resetting an incoming voice meter failed.", ex);
            }
        }

        private bool IsAnyVoiceEnabled()
        {
            return SafeBool(isRoomVoiceEnabled) || SafeBool(isPrivateVoiceEnabled);
        }

        private string Normalize(string value)
        {
            // With a normalize hook its result is used as is; without one, names are only trimmed.
            if (normalizeSender != null)
                return normalizeSender(value ?? string.Empty);

            return (value ?? string.Empty).Trim();
        }

        private static bool SafeBool(Func<bool> callback)
        {
            // A missing callback counts as false.
            return callback != null && callback();
        }

        private static string SafeString(Func<string> callback)
        {
            // A missing callback or a null result both give an empty string.
            return callback == null ? string.Empty : (callback() ?? string.Empty);
        }

        private static bool NamesEqual(string left, string right)
        {
            return string.Equals(
                (left ?? string.Empty).Trim(),
                (right ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        private static int FindHeaderEnd(byte[] packet)
        {
            // The search stops after MaximumHeaderBytes + 1 bytes, so a header of exactly 1,024
            // bytes still finds its newline at index 1024.
            int limit = Math.Min(packet.Length, MaximumHeaderBytes + 1);
            for (int i = 0; i < limit; i++)
            {
                if (packet[i] == '\n')
                    return i;
            }

            return -1;
        }
    }
}
