/*
 * Sends a single HELLO line carrying the client version, release channel and capability list, then
 * reads one reply line and turns it into either a plain return or a typed exception. Every write,
 * flush and read goes through AwaitWithTimeoutAsync, which races the I/O against a delay. A silent
 * server therefore ends in TimeoutException, or in OperationCanceledException when the token
 * fires. The next line read after HELLO is taken as the server's answer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ObneBex.Services.Networking
{
    /// <summary>
    /// Performs the first line exchange on every client-authored text-channel
    /// connection. Keeping it here prevents contact and management requests
    /// from reaching the server through a separate compatibility hole.
    /// </summary>
    internal static class ClientProtocolHandshake
    {
        /// <summary>
        /// These values are sent verbatim in the HELLO line, so changing them changes what the
        /// server sees as this client's version.
        /// ClientVersion is also the update check's running version (MainWindow.CurrentClientVersion
        /// is this constant); Version in ObneBex.csproj, the assembly version, carries the same number.
        /// </summary>
        internal const string ClientVersion = "2.11.2";
        internal const string ReleaseChannel = "PUBLIC_BETA_1";
        internal const string Capabilities = "TLS12,VOICEENC2,PMFILECAP1";

        internal static async Task PerformAsync(
            StreamReader reader,
            StreamWriter writer,
            int timeoutMilliseconds,
            CancellationToken cancellationToken)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            // With the current constants the line is
            // HELLO|2.11.2|PUBLIC_BETA_1|TLS12,VOICEENC2,PMFILECAP1, with the fields separated by
            // pipes.
            string hello = "HELLO|" + ClientVersion + "|" + ReleaseChannel + "|" + Capabilities;
            await AwaitWithTimeoutAsync(
                writer.WriteLineAsync(hello),
                timeoutMilliseconds,
                cancellationToken).ConfigureAwait(false);
            await AwaitWithTimeoutAsync(
                writer.FlushAsync(),
                timeoutMilliseconds,
                cancellationToken).ConfigureAwait(false);

            string response = await AwaitWithTimeoutAsync(
                reader.ReadLineAsync(),
                timeoutMilliseconds,
                cancellationToken).ConfigureAwait(false);

            // A null read means the stream ended before any reply, so it is reported as a closed
            // connection rather than as a rejection.
            if (string.IsNullOrWhiteSpace(response))
            {
                throw new IOException("The server closed the connection during the secure client-version handshake.");
            }

            // Reply prefixes are matched case-insensitively and tested in this order; anything
            // after HELLOOK| is ignored.
            if (response.StartsWith("HELLOOK|", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (response.StartsWith("UPDATEREQUIRED|", StringComparison.OrdinalIgnoreCase))
            {
                // For UPDATEREQUIRED|2.12.0 the second segment is 2.12.0. For a bare
                // UPDATEREQUIRED| it is empty, and the exception constructor turns that into the
                // generic wording with an empty MinimumVersion.
                string[] segments = response.Split('|');
                string minimumVersion = segments.Length > 1 ? segments[1] : "a newer version";
                throw new ClientUpdateRequiredException(minimumVersion);
            }

            if (response.StartsWith("JOINERR|", StringComparison.OrdinalIgnoreCase))
            {
                // JOINERR| is eight characters long, so JOINERR|Banned yields the reason Banned; a
                // line with nothing after the pipe gets the default message.
                string reason = response.Length > 8
                    ? response.Substring(8).Trim()
                    : "The server refused the connection.";
                throw new InvalidOperationException(reason);
            }

            throw new IOException("The server rejected the secure client-version handshake.");
        }

        /// <summary>
        /// Math.Max keeps the delay at least 1 ms, so a zero or negative timeout becomes an almost
        /// immediate timeout instead of Task.Delay's infinite wait for -1 or its exception for
        /// other negatives. If the delay won because the token was cancelled, cancellation is
        /// reported ahead of a timeout; the losing I/O task is not cancelled here.
        /// </summary>
        private static async Task AwaitWithTimeoutAsync(
            Task operation,
            int timeoutMilliseconds,
            CancellationToken cancellationToken)
        {
            Task completedTask = await Task.WhenAny(
                operation,
                Task.Delay(Math.Max(1, timeoutMilliseconds), cancellationToken))
                .ConfigureAwait(false);
            if (!ReferenceEquals(completedTask, operation))
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("Secure client-version handshake timed out.");
            }

            // Awaiting the finished operation rethrows its own exception if it faulted.
            await operation.ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the same race as the non-generic overload but returns the operation's result.
        /// </summary>
        private static async Task<T> AwaitWithTimeoutAsync<T>(
            Task<T> operation,
            int timeoutMilliseconds,
            CancellationToken cancellationToken)
        {
            Task completedTask = await Task.WhenAny(
                operation,
                Task.Delay(Math.Max(1, timeoutMilliseconds), cancellationToken))
                .ConfigureAwait(false);
            if (!ReferenceEquals(completedTask, operation))
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("Secure client-version handshake timed out.");
            }

            return await operation.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// This exception derives from InvalidOperationException, as does the exception thrown on the
    /// JOINERR path, so a handler that must tell the two apart has to catch this type first.
    /// </summary>
    internal sealed class ClientUpdateRequiredException : InvalidOperationException
    {
        internal ClientUpdateRequiredException(string minimumVersion)
            : base(
                "This client is no longer supported. Reapers Chat Zone " +
                (string.IsNullOrWhiteSpace(minimumVersion) ? "a newer version" : minimumVersion.Trim()) +
                " or newer is required.")
        {
            MinimumVersion = string.IsNullOrWhiteSpace(minimumVersion)
                ? string.Empty
                : minimumVersion.Trim();
        }

        internal string MinimumVersion { get; private set; }
    }
}
