/*
 * Wraps a connected TcpClient's network stream in an SslStream and authenticates as a TLS 1.2
 * client against the given server name, with revocation checking. The stream is handed back only
 * after the session is confirmed as authenticated, encrypted, signed and running TLS 1.2. Any
 * failure, timeout or cancellation disposes the SslStream, which also closes the TCP network
 * stream, and then rethrows.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace ObneBex.Services.Networking
{
    /// <summary>
    /// Establishes mandatory TLS over a TCP stream. The caller owns both the
    /// TCP client and returned stream, while disposing the stream releases the
    /// underlying TCP network stream as well.
    /// </summary>
    internal static class SecureTextTransport
    {
        internal static async Task<SslStream> AuthenticateClientAsync(
            TcpClient client,
            string tlsServerName,
            int timeoutMilliseconds,
            CancellationToken cancellationToken)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            if (!client.Connected)
            {
                throw new InvalidOperationException("TCP connection is not established.");
            }

            if (string.IsNullOrWhiteSpace(tlsServerName))
            {
                throw new InvalidOperationException("TLS server name is not configured.");
            }

            // Setting leaveInnerStreamOpen to false ties the network stream's lifetime to this
            // SslStream, which is what lets the catch block close the connection by disposing it.
            SslStream sslStream = new SslStream(
                client.GetStream(),
                leaveInnerStreamOpen: false);

            try
            {
                // No validation callback is set, so the server certificate goes through the
                // default chain and name checks against the trimmed server name; the empty
                // collection means no client certificate is sent.
                Task authenticateTask = sslStream.AuthenticateAsClientAsync(
                    tlsServerName.Trim(),
                    new X509CertificateCollection(),
                    SslProtocols.Tls12,
                    checkCertificateRevocation: true);
                Task completedTask = await Task.WhenAny(
                    authenticateTask,
                    Task.Delay(Math.Max(1, timeoutMilliseconds), cancellationToken))
                    .ConfigureAwait(false);
                if (!ReferenceEquals(completedTask, authenticateTask))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException("Secure TLS handshake timed out.");
                }

                await authenticateTask.ConfigureAwait(false);

                // A cancellation that arrives as the handshake finishes still throws, and the
                // catch then disposes the already authenticated stream.
                cancellationToken.ThrowIfCancellationRequested();
                if (!sslStream.IsAuthenticated
                    || !sslStream.IsEncrypted
                    || !sslStream.IsSigned)
                {
                    throw new AuthenticationException(
                        "The server did not establish an authenticated encrypted TLS session.");
                }

                if (sslStream.SslProtocol != SslProtocols.Tls12)
                {
                    throw new AuthenticationException(
                        "Reapers Chat Zone requires TLS 1.2 for the secure text channel.");
                }

                return sslStream;
            }
            catch
            {
                // Errors from Dispose are swallowed so that the original exception, not a cleanup
                // error, reaches the caller through throw.
                try
                {
                    sslStream.Dispose();
                }
                catch
                {
                }

                throw;
            }
        }
    }
}
