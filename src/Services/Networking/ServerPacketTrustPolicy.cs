/*
 * Checks raw text packets exchanged with the server for size and structure before they are parsed
 * or written, and produces a shortened preview without control characters for logs. Inbound and
 * outbound checks share one routine and differ only in the line-break flag.
 */
using System;
using System.Text;

namespace ObneBex.Services.Networking
{
    /// <summary>
    /// Validates packet framing before the client parses protocol fields.
    /// Field content remains subject to each feature's existing protocol checks;
    /// this layer only prevents oversized or structurally hostile server input.
    /// </summary>
    internal static class ServerPacketTrustPolicy
    {
        /// <summary>
        /// Both limits count UTF-16 characters, not bytes.
        /// </summary>
        internal const int MaximumInboundCharacters = 1048576;
        internal const int MaximumOutboundCharacters = 1048576;
        private const int MaximumFieldSeparators = 512;
        private const int MaximumLogPreviewCharacters = 160;

        internal static bool TryValidateInbound(string packet, out string reason)
        {
            return TryValidate(packet, MaximumInboundCharacters, rejectLineBreaks: false, out reason);
        }

        internal static bool TryValidateOutbound(string packet, out string reason)
        {
            return TryValidate(packet, MaximumOutboundCharacters, rejectLineBreaks: true, out reason);
        }

        /// <summary>
        /// Keeps the first 160 characters, replaces each control character with '?', appends "..."
        /// when the packet was cut, and passes the result through SensitiveDataRedactor.Redact.
        /// </summary>
        internal static string GetSafeLogPreview(string packet)
        {
            if (string.IsNullOrEmpty(packet))
            {
                return "<empty>";
            }

            int limit = Math.Min(packet.Length, MaximumLogPreviewCharacters);
            StringBuilder preview = new StringBuilder(limit + 16);
            for (int i = 0; i < limit; i++)
            {
                char character = packet[i];
                preview.Append(char.IsControl(character) ? '?' : character);
            }
            if (packet.Length > limit)
            {
                preview.Append("...");
            }
            return SensitiveDataRedactor.Redact(preview.ToString());
        }

        /// <summary>
        /// Rejects null or whitespace-only packets, packets over the limit, more than 512 '|'
        /// separators (the 513th fails), and any control character except tab. CR and LF are
        /// control characters, so they fail the last check inbound as well; the flag only gives
        /// outbound packets a more specific reason. The first failure found wins, and reason is
        /// empty on success.
        /// </summary>
        private static bool TryValidate(string packet, int maximumCharacters, bool rejectLineBreaks, out string reason)
        {
            if (string.IsNullOrWhiteSpace(packet))
            {
                reason = "packet is empty";
                return false;
            }

            if (packet.Length > maximumCharacters)
            {
                reason = "packet length " + packet.Length.ToString() + " exceeds " + maximumCharacters.ToString();
                return false;
            }

            int separators = 0;
            for (int i = 0; i < packet.Length; i++)
            {
                char character = packet[i];
                if (character == '|' && ++separators > MaximumFieldSeparators)
                {
                    reason = "packet contains too many fields";
                    return false;
                }

                if (rejectLineBreaks && (character == '\r' || character == '\n'))
                {
                    reason = "outbound packet contains a line break";
                    return false;
                }

                if (character == '\0' || (char.IsControl(character) && character != '\t'))
                {
                    reason = "packet contains a disallowed control character";
                    return false;
                }
            }

            reason = string.Empty;
            return true;
        }
    }
}
