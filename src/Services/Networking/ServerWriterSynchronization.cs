/*
 * Sends one line-terminated packet at a time on a server StreamWriter. Each packet is validated
 * first, and a per-writer semaphore is held for the whole write and flush. The optional
 * isStillCurrent check makes the send fail with IOException if the connection was replaced before
 * or during the write.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ObneBex.Services.Networking
{
    /// <summary>
    /// Serializes writes per StreamWriter so that two senders can never
    /// interleave a protocol packet.
    /// </summary>
    internal static class ServerWriterSynchronization
    {
        private sealed class WriterGate
        {
            internal readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// A ConditionalWeakTable ties each gate to its writer without keeping the writer alive,
        /// and GetValue creates at most one gate per writer even under concurrent calls.
        /// </summary>
        private static readonly ConditionalWeakTable<StreamWriter, WriterGate> Gates = new ConditionalWeakTable<StreamWriter, WriterGate>();

        internal static async Task SendAsync(StreamWriter targetWriter, string packet, Func<bool> isStillCurrent, CancellationToken cancellationToken)
        {
            if (targetWriter == null)
            {
                throw new IOException("The server connection is not available.");
            }

            // Validation runs before waiting for the gate. Rejecting line breaks matters here
            // because WriteLineAsync ends each packet with a line terminator.
            if (!ServerPacketTrustPolicy.TryValidateOutbound(packet, out string outboundReason))
            {
                throw new InvalidDataException("Server packet was rejected: " + outboundReason + ".");
            }

            WriterGate gate = Gates.GetValue(targetWriter, _ => new WriterGate());
            await gate.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Cancellation is honored while waiting for the gate and just before writing, but
                // not once the write has started.
                cancellationToken.ThrowIfCancellationRequested();
                if (isStillCurrent != null && !isStillCurrent())
                {
                    throw new IOException("The server connection changed before the packet could be sent.");
                }
                await targetWriter.WriteLineAsync(packet).ConfigureAwait(false);
                await targetWriter.FlushAsync().ConfigureAwait(false);
                if (isStillCurrent != null && !isStillCurrent())
                {
                    throw new IOException("The server connection changed while the packet was being sent.");
                }
            }
            finally
            {
                // Released in finally, so a failed or cancelled send does not block later senders
                // on this writer.
                gate.Semaphore.Release();
            }
        }
    }
}
