/*
 * Reads lines from one connection's StreamReader in a loop and hands each one to the WPF
 * dispatcher. It waits for each dispatcher call to finish before reading the next, so lines arrive
 * in order and reading pauses while the UI works. Lines that fail ServerPacketTrustPolicy inbound
 * validation are reported instead of dispatched, and too many in a row end the loop. Any exception
 * goes to reportFailure, and receiveEnded is always queued last, whether the loop ends normally or
 * on error.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ObneBex.Services.Networking
{
    /// <summary>
    /// Owns the background socket read loop for one accepted connection.
    /// Inbound lines cross to the WPF dispatcher in order, and a closed,
    /// replaced, or torn-down connection cannot dispatch stale packets.
    /// </summary>
    internal sealed class NetworkReceiveCoordinator
    {
        /// <summary>
        /// Eight failures in a row end the connection; one valid line resets the count, so seven
        /// bad, one good and seven bad never trips it.
        /// </summary>
        private const int MaximumConsecutiveRejectedPackets = 8;

        private readonly Dispatcher dispatcher;
        private readonly Func<bool> shouldContinue;
        private readonly Func<bool> ownsConnection;
        private readonly Action<string> dispatchLine;
        private readonly Action<Exception> reportFailure;
        private readonly Action<string, string> reportRejectedPacket;
        private readonly Action receiveEnded;

        internal NetworkReceiveCoordinator(
            Dispatcher dispatcher,
            Func<bool> shouldContinue,
            Func<bool> ownsConnection,
            Action<string> dispatchLine,
            Action<Exception> reportFailure,
            Action<string, string> reportRejectedPacket,
            Action receiveEnded)
        {
            if (dispatcher == null)
            {
                throw new ArgumentNullException(nameof(dispatcher));
            }

            if (shouldContinue == null)
            {
                throw new ArgumentNullException(nameof(shouldContinue));
            }

            if (ownsConnection == null)
            {
                throw new ArgumentNullException(nameof(ownsConnection));
            }

            if (dispatchLine == null)
            {
                throw new ArgumentNullException(nameof(dispatchLine));
            }

            if (reportFailure == null)
            {
                throw new ArgumentNullException(nameof(reportFailure));
            }

            if (reportRejectedPacket == null)
            {
                throw new ArgumentNullException(nameof(reportRejectedPacket));
            }

            if (receiveEnded == null)
            {
                throw new ArgumentNullException(nameof(receiveEnded));
            }

            this.dispatcher = dispatcher;
            this.shouldContinue = shouldContinue;
            this.ownsConnection = ownsConnection;
            this.dispatchLine = dispatchLine;
            this.reportFailure = reportFailure;
            this.reportRejectedPacket = reportRejectedPacket;
            this.receiveEnded = receiveEnded;
        }

        internal async Task RunAsync(StreamReader reader)
        {
            int consecutiveRejectedPackets = 0;

            try
            {
                // Both delegates are checked before each read; a null reader skips the loop but
                // still reaches receiveEnded in finally.
                while (reader != null
                    && shouldContinue()
                    && ownsConnection())
                {
                    string incomingLine = await reader.ReadLineAsync();
                    // Ownership is checked again after the read because the connection may have
                    // been closed or replaced while the read was pending; a null line means the
                    // server closed the stream.
                    if (incomingLine == null || !ownsConnection())
                    {
                        break;
                    }

                    string validationReason;
                    if (!ServerPacketTrustPolicy.TryValidateInbound(
                        incomingLine,
                        out validationReason))
                    {
                        consecutiveRejectedPackets++;
                        string rejectedLine = incomingLine;
                        await dispatcher.InvokeAsync(
                            () => reportRejectedPacket(validationReason, rejectedLine),
                            DispatcherPriority.Background);
                        // The check comes after the report, so the eighth rejected line is still
                        // reported before the loop ends.
                        if (consecutiveRejectedPackets >= MaximumConsecutiveRejectedPackets)
                        {
                            throw new InvalidDataException(
                                "The server sent too many consecutive malformed packets.");
                        }

                        continue;
                    }

                    consecutiveRejectedPackets = 0;
                    // The ownership check runs once more on the dispatcher, because the queued
                    // call can execute after a newer connection has taken over.
                    await dispatcher.InvokeAsync(
                        () =>
                        {
                            if (ownsConnection())
                            {
                                dispatchLine(incomingLine);
                            }
                        },
                        DispatcherPriority.Normal);
                }
            }
            catch (Exception ex)
            {
                // Read failures and the malformed-run exception are reported here on the
                // dispatcher alike; receiveEnded in finally runs after this report.
                await dispatcher.InvokeAsync(
                    () => reportFailure(ex),
                    DispatcherPriority.Normal);
            }
            finally
            {
                await dispatcher.InvokeAsync(
                    receiveEnded,
                    DispatcherPriority.Normal);
            }
        }
    }
}
