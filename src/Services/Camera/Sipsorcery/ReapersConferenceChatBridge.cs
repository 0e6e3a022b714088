/*
 * Carries conference chat as UTF-8 JSON over a SIPSorcery WebRTC data channel. BindChannel
 * attaches the bridge to one channel at a time and records the call, user and room context that
 * SendMessage stamps onto outgoing messages, while the channel's open, message, close and error
 * callbacks go to private handlers. Outgoing text is normalized, rate limited and serialized from
 * a ReapersConferenceChatMessage. Incoming bytes are size-checked, deserialized, normalized and
 * completed from the bound context before MessageReceived fires. Problems are reported as
 * StatusChanged strings rather than thrown, except binding a null channel or binding after
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using SIPSorcery.Net;

namespace ObneBex.Services.Camera.Sipsorcery
{
    /// <summary>
    /// Wire format of one chat message, serialized by Newtonsoft as a JSON object of these public
    /// properties. The constructor gives every string a non-null default, a fresh 32-hex-digit id
    /// and the current UTC time, so a received payload that omits a field keeps these values
    /// instead of null.
    /// </summary>
    public sealed class ReapersConferenceChatMessage
    {
        public string MessageId { get; set; }
        public string CallId { get; set; }
        public string FromUser { get; set; }
        public string ToUser { get; set; }
        public string Room { get; set; }
        public string Text { get; set; }
        public DateTime TimestampUtc { get; set; }

        public ReapersConferenceChatMessage()
        {
            MessageId = Guid.NewGuid().ToString("N");
            CallId = "";
            FromUser = "";
            ToUser = "";
            Room = "";
            Text = "";
            TimestampUtc = DateTime.UtcNow;
        }
    }

    public sealed class ReapersConferenceChatMessageEventArgs : EventArgs
    {
        public ReapersConferenceChatMessage Message { get; private set; }

        public ReapersConferenceChatMessageEventArgs(ReapersConferenceChatMessage message)
        {
            Message = message;
        }
    }

    /// <summary>
    /// UTF-8 JSON text protocol on the native SCTP data channel.
    /// </summary>
    public sealed class ReapersConferenceChatBridge : IDisposable
    {
        /// <summary>
        /// Longer texts are cut, not rejected, by NormalizeText, on both send and receive.
        /// </summary>
        private const int MaximumMessageCharacters = 2000;
        /// <summary>
        /// At most this many sends are allowed within any rolling 10-second window; see
        /// SendMessage.
        /// </summary>
        private const int MaximumMessagesPerWindow = 20;

        private readonly object syncRoot = new object();
        /// <summary>
        /// UTC times of recently accepted sends, oldest first, guarded by syncRoot.
        /// </summary>
        private readonly Queue<DateTime> recentSends = new Queue<DateTime>();

        private RTCDataChannel channel;
        private string callId = "";
        private string localUser = "";
        private string remoteUser = "";
        private string room = "";
        private bool disposed;

        public event EventHandler<ReapersConferenceChatMessageEventArgs> MessageReceived;
        public event EventHandler<string> StatusChanged;

        /// <summary>
        /// Attaches the bridge to a data channel, replacing any previous one. The old channel is
        /// unwired so its late events no longer reach this bridge. Null context strings are stored
        /// as empty, and the call throws after Dispose.
        /// </summary>
        public void BindChannel(RTCDataChannel dataChannel, string currentCallId, string currentLocalUser, string currentRemoteUser, string currentRoom)
        {
            if (dataChannel == null)
            {
                throw new ArgumentNullException(nameof(dataChannel));
            }

            lock (syncRoot)
            {
                ThrowIfDisposed();
                if (channel != null)
                {
                    UnwireChannel(channel);
                }
                channel = dataChannel;
                callId = currentCallId ?? "";
                localUser = currentLocalUser ?? "";
                remoteUser = currentRemoteUser ?? "";
                room = currentRoom ?? "";
                WireChannel(channel);
            }
        }

        /// <summary>
        /// Returns true only when the text was handed to the channel. It returns false for blank
        /// text after normalization, for disposal, for a missing or not-open channel, when the rate
        /// limit is hit, and when serialization or sending throws; the last three cases also raise
        /// StatusChanged.
        /// </summary>
        public bool SendMessage(string text)
        {
            text = NormalizeText(text);
            if (string.IsNullOrWhiteSpace(text) || disposed)
            {
                return false;
            }

            RTCDataChannel channelSnapshot;
            lock (syncRoot)
            {
                channelSnapshot = channel;
                if (channelSnapshot == null || channelSnapshot.readyState != RTCDataChannelState.open)
                {
                    RaiseStatus("Conference chat channel is not connected.");
                    return false;
                }

                // Timestamps older than ten seconds are dropped, and the send is refused if 20
                // remain. Example: after 20 sends in the first 3 s, a 21st at t=5 s is refused;
                // once t passes 10 s the earliest entries leave the queue and sending resumes.
                DateTime cutoff = DateTime.UtcNow.AddSeconds(-10);
                while (recentSends.Count > 0 && recentSends.Peek() < cutoff)
                {
                    recentSends.Dequeue();
                }
                if (recentSends.Count >= MaximumMessagesPerWindow)
                {
                    RaiseStatus("Conference chat rate limit reached. Wait a moment.");
                    return false;
                }
                // The slot is reserved before the actual send, so a send that later fails still
                // counts toward the window.
                recentSends.Enqueue(DateTime.UtcNow);
            }

            try
            {
                ReapersConferenceChatMessage message = new ReapersConferenceChatMessage
                {
                    CallId = callId,
                    FromUser = localUser,
                    ToUser = remoteUser,
                    Room = room,
                    Text = text,
                    TimestampUtc = DateTime.UtcNow
                };
                string json = JsonConvert.SerializeObject(message);
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                // Sends on the snapshot that passed the open check under the lock, not on whatever
                // the field holds now.
                channelSnapshot.send(bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception ex)
            {
                RaiseStatus("Conference chat send failed: " + ex.Message);
                return false;
            }
        }

        private void WireChannel(RTCDataChannel dataChannel)
        {
            dataChannel.onopen += Channel_OnOpen;
            dataChannel.onmessage += Channel_OnMessage;
            dataChannel.onclose += Channel_OnClose;
            dataChannel.onerror += Channel_OnError;
        }

        /// <summary>
        /// Each handler is removed in its own try, so one failure cannot leave the remaining
        /// handlers attached.
        /// </summary>
        private void UnwireChannel(RTCDataChannel dataChannel)
        {
            try { dataChannel.onopen -= Channel_OnOpen; } catch (Exception ex) { AppLogger.Error("UnwireChannel failed.", ex); }
            try { dataChannel.onmessage -= Channel_OnMessage; } catch (Exception ex) { AppLogger.Error("UnwireChannel failed.", ex); }
            try { dataChannel.onclose -= Channel_OnClose; } catch (Exception ex) { AppLogger.Error("UnwireChannel failed.", ex); }
            try { dataChannel.onerror -= Channel_OnError; } catch (Exception ex) { AppLogger.Error("UnwireChannel failed.", ex); }
        }

        private void Channel_OnOpen()
        {
            RaiseStatus("Conference chat channel connected.");
        }

        /// <summary>
        /// Handles one incoming data-channel message. Payloads over 16 KiB (16384 bytes) are
        /// discarded before decoding, and text that normalizes to empty is dropped. A missing
        /// CallId or FromUser is taken from the bound context, so a peer that sends only Text still
        /// appears as the remote user. ToUser and Room are left as received. Any decoding or
        /// handler exception becomes a status message.
        /// </summary>
        private void Channel_OnMessage(RTCDataChannel dataChannel, DataChannelPayloadProtocols protocol, byte[] data)
        {
            try
            {
                if (disposed || data == null || data.Length == 0)
                {
                    return;
                }
                if (data.Length > 16 * 1024)
                {
                    RaiseStatus("Oversized conference chat message was discarded.");
                    return;
                }

                string json = Encoding.UTF8.GetString(data);
                ReapersConferenceChatMessage message = JsonConvert.DeserializeObject<ReapersConferenceChatMessage>(json);
                if (message == null)
                {
                    return;
                }
                message.Text = NormalizeText(message.Text);
                if (string.IsNullOrWhiteSpace(message.Text))
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(message.CallId))
                {
                    message.CallId = callId;
                }
                if (string.IsNullOrWhiteSpace(message.FromUser))
                {
                    message.FromUser = remoteUser;
                }
                // The constructor already sets the current time when the JSON omits the timestamp.
                // This branch therefore only catches a payload that explicitly carries
                // DateTime.MinValue.
                if (message.TimestampUtc == DateTime.MinValue)
                {
                    message.TimestampUtc = DateTime.UtcNow;
                }

                MessageReceived?.Invoke(this, new ReapersConferenceChatMessageEventArgs(message));
            }
            catch (Exception ex)
            {
                RaiseStatus("Conference chat receive failed: " + ex.Message);
            }
        }

        private void Channel_OnClose()
        {
            RaiseStatus("Conference chat channel closed.");
        }

        private void Channel_OnError(string error)
        {
            RaiseStatus("Conference chat channel error: " + (error ?? "Unknown error"));
        }

        /// <summary>
        /// Returns empty for null or whitespace. Otherwise it removes NUL characters, turns CRLF
        /// and lone CR into LF, trims, and truncates to 2000 characters. Example: "  hi\r\nthere\0
        /// " becomes "hi\nthere".
        /// </summary>
        private static string NormalizeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }
            string cleaned = text.Replace("\0", "").Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            if (cleaned.Length > MaximumMessageCharacters)
            {
                cleaned = cleaned.Substring(0, MaximumMessageCharacters);
            }
            return cleaned;
        }

        private void RaiseStatus(string message)
        {
            StatusChanged?.Invoke(this, message ?? "");
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(ReapersConferenceChatBridge));
            }
        }

        /// <summary>
        /// Marks the bridge disposed, then detaches the channel and empties the rate window. After
        /// this, BindChannel throws and SendMessage returns false. Repeat calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            lock (syncRoot)
            {
                if (channel != null)
                {
                    UnwireChannel(channel);
                    channel = null;
                }
                recentSends.Clear();
            }
        }
    }
}
