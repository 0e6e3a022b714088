/*
 * Opens a fresh TLS connection, runs the HELLO handshake, sends one request line, reads one reply
 * line and disposes everything, returning the reply only if ServerPacketTrustPolicy accepts it.
 * Connect and TLS setup share connectTimeoutMilliseconds, while the handshake, send, flush and
 * read each get responseTimeoutMilliseconds. Both cancellation and any timeout close the
 * TcpClient, so an abandoned connect, write or read cannot keep the socket open.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObneBex.Services.Configuration;

namespace ObneBex.Services.Networking
{
    /// <summary>
    /// Performs one bounded text-channel request/response exchange. This keeps
    /// per-user file transfers and administrative requests from sharing or
    /// leaving an unreliable long-lived text connection.
    /// </summary>
    internal static class TemporaryTcpRequestCoordinator
    {
        internal static async Task<string> SendLineAndReadLineAsync(
            string serverAddress,
            int serverPort,
            string requestLine,
            int connectTimeoutMilliseconds,
            int responseTimeoutMilliseconds,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(serverAddress))
            {
                throw new ArgumentException("Server address is empty.", nameof(serverAddress));
            }

            // Only non-positive ports are rejected here; a port above the TCP range is left for
            // ConnectAsync to refuse.
            if (serverPort <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(serverPort));
            }

            string outboundValidationReason;
            // The request is validated before any socket exists, so a rejected line never opens a
            // connection.
            if (!ServerPacketTrustPolicy.TryValidateOutbound(requestLine, out outboundValidationReason))
            {
                throw new System.IO.InvalidDataException(
                    "Temporary request was rejected: " + outboundValidationReason + ".");
            }

            using (TcpClient client = new TcpClient())
            {
                client.NoDelay = true;
                // Closing the client from the cancellation callback makes a pending connect, TLS
                // step or read fail promptly. Depending on which task completes first, the caller
                // may then see a socket or disposal error rather than OperationCanceledException.
                using (CancellationTokenRegistration cancellationRegistration =
                    cancellationToken.Register(() => CloseQuietly(client)))
                {
                    await AwaitWithTimeoutAsync(
                        client.ConnectAsync(serverAddress, serverPort),
                        connectTimeoutMilliseconds,
                        "Connection timed out.",
                        client,
                        cancellationToken).ConfigureAwait(false);
                    // Stops before TLS if cancellation fired just as the connect completed.
                    cancellationToken.ThrowIfCancellationRequested();

                    // TLS uses the process-wide configured server name, even though the address
                    // and port come from the caller.
                    using (System.IO.Stream stream = await SecureTextTransport.AuthenticateClientAsync(
                        client,
                        EndpointConfigurationService.Current.TextTlsServerName,
                        connectTimeoutMilliseconds,
                        cancellationToken).ConfigureAwait(false))
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                    using (System.IO.StreamWriter writer =
                        new System.IO.StreamWriter(stream, new UTF8Encoding(false)))
                    {
                        // The writer was built with UTF8Encoding(false), so no byte-order mark
                        // precedes the HELLO line. AutoFlush pushes each write through, and the
                        // explicit flushes are still awaited under their own timeouts.
                        writer.AutoFlush = true;
                        // The handshake must succeed before the request line is written; an
                        // UPDATEREQUIRED or JOINERR reply surfaces as its exception, and nothing
                        // is sent.
                        await ClientProtocolHandshake.PerformAsync(
                            reader,
                            writer,
                            responseTimeoutMilliseconds,
                            cancellationToken).ConfigureAwait(false);

                        await AwaitWithTimeoutAsync(
                            writer.WriteLineAsync(requestLine),
                            responseTimeoutMilliseconds,
                            "Request transmission timed out.",
                            client,
                            cancellationToken).ConfigureAwait(false);
                        await AwaitWithTimeoutAsync(
                            writer.FlushAsync(),
                            responseTimeoutMilliseconds,
                            "Request flush timed out.",
                            client,
                            cancellationToken).ConfigureAwait(false);

                        // Only the first line after the request is read; any further lines the
                        // server sends are dropped when the connection is disposed.
                        string response = await AwaitWithTimeoutAsync(
                            reader.ReadLineAsync(),
                            responseTimeoutMilliseconds,
                            "Server response timed out.",
                            client,
                            cancellationToken).ConfigureAwait(false);
                        string inboundValidationReason;
                        if (!ServerPacketTrustPolicy.TryValidateInbound(
                            response,
                            out inboundValidationReason))
                        {
                            throw new System.IO.InvalidDataException(
                                "Temporary server response was rejected: " + inboundValidationReason + ".");
                        }

                        return response;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the handshake's helper, a timeout here closes the client, so the losing operation
        /// ends instead of holding the socket; cancellation is still reported ahead of a timeout.
        /// </summary>
        private static async Task AwaitWithTimeoutAsync(
            Task operation,
            int timeoutMilliseconds,
            string timeoutMessage,
            TcpClient client,
            CancellationToken cancellationToken)
        {
            Task completedTask = await Task.WhenAny(
                operation,
                Task.Delay(Math.Max(1, timeoutMilliseconds), cancellationToken)).ConfigureAwait(false);
            if (!ReferenceEquals(completedTask, operation))
            {
                cancellationToken.ThrowIfCancellationRequested();
                CloseQuietly(client);
                throw new TimeoutException(timeoutMessage);
            }

            await operation.ConfigureAwait(false);
        }

        private static async Task<T> AwaitWithTimeoutAsync<T>(
            Task<T> operation,
            int timeoutMilliseconds,
            string timeoutMessage,
            TcpClient client,
            CancellationToken cancellationToken)
        {
            Task completedTask = await Task.WhenAny(
                operation,
                Task.Delay(Math.Max(1, timeoutMilliseconds), cancellationToken)).ConfigureAwait(false);
            if (!ReferenceEquals(completedTask, operation))
            {
                cancellationToken.ThrowIfCancellationRequested();
                CloseQuietly(client);
                throw new TimeoutException(timeoutMessage);
            }

            return await operation.ConfigureAwait(false);
        }

        /// <summary>
        /// Null-safe and swallows errors because it runs inside the cancellation callback, where a
        /// throw would escape to whoever cancels the token, and on timeout paths, where it must not
        /// replace the TimeoutException.
        /// </summary>
        private static void CloseQuietly(TcpClient client)
        {
            try
            {
                client?.Close();
            }
            catch
            {
            }
        }
    }
}
