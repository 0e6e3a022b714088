/*
 * Parses and builds pipe-separated camera signal lines and writes them through a shared server
 * writer, recording sent and received counts and history in the diagnostics service. Lines have
 * the form VIDEO|action|from|room|target|payload. Parse tolerates missing trailing fields, while
 * BuildPacket always writes all six fields. Sending is refused after Dispose and passes the writer
 * helper a callback reporting whether the service is still undisposed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ObneBex.Services.Networking;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceSignalingService : IDisposable
    {
        private readonly CameraConferenceDiagnosticsService diagnostics;
        private bool disposed;

        internal CameraConferenceSignalingService(CameraConferenceDiagnosticsService diagnostics)
        {
            this.diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
        }

        /// <summary>
        /// Counts a signal that was written to the server and adds it to the call history.
        /// </summary>
        internal void RecordSent(string action, string targetUser)
        {
            diagnostics.RecordSignalSent();
            diagnostics.AddHistory("SENT " + action + (string.IsNullOrWhiteSpace(targetUser) ? string.Empty : " to " + targetUser));
        }

        /// <summary>
        /// Counts a signal that was parsed from the server and adds it to the call history.
        /// </summary>
        internal void RecordReceived(string action, string fromUser)
        {
            diagnostics.RecordSignalReceived();
            diagnostics.AddHistory("RECEIVED " + action + (string.IsNullOrWhiteSpace(fromUser) ? string.Empty : " from " + fromUser));
        }

        internal CameraConferenceSignal Parse(string line, Func<string, string> cleanUser, Func<string, string> cleanDisplay)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }

            // The split stops at six parts, so pipes inside the payload stay in it:
            // "VIDEO|offer|a|r|b|x|y" gives Action OFFER, FromUser a, Room r, TargetUser b and
            // Payload "x|y".
            string[] parts = line.Split(new[] { '|' }, 6);
            // The header test ignores case; lines without it return null so callers can skip
            // non-camera traffic.
            if (parts.Length < 2 || !string.Equals(parts[0], "VIDEO", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Absent fields become empty strings; the action is trimmed and upper-cased, and names
            // pass through the caller's cleaners.
            return new CameraConferenceSignal
            {
                Action = (parts[1] ?? string.Empty).Trim().ToUpperInvariant(),
                FromUser = parts.Length > 2 ? cleanUser(parts[2]) : string.Empty,
                Room = parts.Length > 3 ? cleanDisplay(parts[3]) : string.Empty,
                TargetUser = parts.Length > 4 ? cleanUser(parts[4]) : string.Empty,
                Payload = parts.Length > 5 ? NormalizePayload(parts[5]) : string.Empty
            };
        }

        private static string NormalizePayload(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Tabs and line breaks become spaces so the payload stays on one line.
            return value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        }

        internal string BuildPacket(
            string action,
            string fromUser,
            string room,
            string targetUser,
            string payload,
            Func<string, string> cleanNetwork)
        {
            if (cleanNetwork == null)
            {
                throw new ArgumentNullException(nameof(cleanNetwork));
            }

            // The action is cleaned and then upper-cased, and an empty result throws before any
            // packet is built.
            string cleanAction = cleanNetwork(action).ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(cleanAction))
            {
                throw new InvalidOperationException("Camera signal action is required.");
            }

            // Empty fields keep their separator, so Parse finds each field at its fixed position.
            return "VIDEO|" + cleanAction +
                   "|" + cleanNetwork(fromUser) +
                   "|" + cleanNetwork(room) +
                   "|" + cleanNetwork(targetUser) +
                   "|" + cleanNetwork(payload);
        }

        internal async Task SendAsync(
            StreamWriter writer,
            string packet,
            CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(CameraConferenceSignalingService));
            }

            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            if (string.IsNullOrWhiteSpace(packet))
            {
                throw new ArgumentException("Camera signal packet is empty.", nameof(packet));
            }

            await ServerWriterSynchronization.SendAsync(
                writer,
                packet,
                () => !disposed,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Only sets the flag; the writer is owned by the caller and is not closed here.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }
    }

    internal sealed class CameraConferenceSignal
    {
        internal string Action { get; set; }

        internal string FromUser { get; set; }

        internal string Room { get; set; }

        internal string TargetUser { get; set; }

        internal string Payload { get; set; }
    }
}
