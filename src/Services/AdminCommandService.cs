/*
 * Gates sending a privileged command over the current server connection. SendAsync checks
 * disposal, authorization and a non-blank command, then writes the command with an "ADMIN|" prefix
 * through ServerWriterSynchronization, using whatever writer getWriter returns at that moment. All
 * four dependencies are delegates read on every call, so authorization, connection state and the
 * writer can change between calls without rebuilding the service. Each outcome is returned as a
 * bool and may also be reported as text through the optional report callback.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ObneBex.Services.Networking;

namespace ObneBex.Services
{
    /// <summary>
    /// Encapsulates privileged command submission behind explicit authorization and connection checks.
    /// </summary>
    public sealed class AdminCommandService : IDisposable
    {
        private readonly Func<bool> isAuthorized;
        private readonly Func<bool> isConnected;
        private readonly Func<StreamWriter> getWriter;
        private readonly Action<string> report;
        private bool disposed;

        public AdminCommandService(
            Func<bool> isAuthorized,
            Func<bool> isConnected,
            Func<StreamWriter> getWriter,
            Action<string> report)
        {
            this.isAuthorized = isAuthorized;
            this.isConnected = isConnected;
            this.getWriter = getWriter;
            this.report = report;
        }

        /// <summary>
        /// Returns true only after the write completes. An authorization failure reports a message,
        /// while a disposed service or a blank command returns false silently. isAuthorized runs
        /// outside the try block, so an exception from it reaches the caller.
        /// </summary>
        public async Task<bool> SendAsync(string command)
        {
            if (this.disposed)
            {
                return false;
            }

            if (this.isAuthorized == null || !this.isAuthorized())
            {
                this.Report("Admin command blocked. Creator/admin access required.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            try
            {
                if (this.disposed)
                {
                    return false;
                }

                // The writer is captured once. The predicate below compares later getWriter
                // results against this instance, so a reconnect that swaps in a new writer makes
                // it return false.
                StreamWriter currentWriter = this.getWriter != null ? this.getWriter() : null;
                if (currentWriter != null && this.isConnected != null && this.isConnected())
                {
                    await ServerWriterSynchronization.SendAsync(
                        currentWriter,
                        "ADMIN|" + command,
                        () =>
                        {
                            return !this.disposed &&
                                   object.ReferenceEquals(currentWriter, this.getWriter != null ? this.getWriter() : null) &&
                                   this.isConnected != null &&
                                   this.isConnected();
                        },
                        System.Threading.CancellationToken.None).ConfigureAwait(false);
                    // Only the verb is reported, so "kick|someone" is logged as "KICK" and the
                    // arguments stay out of the report.
                    this.Report("Admin command sent: " + GetCommandVerb(command) + ".");
                    return true;
                }

                this.Report("Admin command was not sent because the active server session is unavailable.");
                return false;
            }
            catch (Exception ex)
            {
                this.Report("Admin command failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes the text before the first '|', trimmed and upper-cased: " ban |x" gives "BAN",
        /// while "|x" or a blank command gives "UNKNOWN".
        /// </summary>
        private static string GetCommandVerb(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return "UNKNOWN";
            }

            int delimiterIndex = command.IndexOf('|');
            string firstMember = delimiterIndex >= 0
                ? command.Substring(0, delimiterIndex)
                : command;
            firstMember = firstMember.Trim().ToUpperInvariant();
            return firstMember.Length > 0
                ? firstMember
                : "UNKNOWN";
        }

        private void Report(string message)
        {
            if (this.report != null)
            {
                this.report(message);
            }
        }

        /// <summary>
        /// Only sets the flag. Later SendAsync calls then return false, and the send predicate of
        /// any write still in flight returns false.
        /// </summary>
        public void Dispose()
        {
            this.disposed = true;
        }
    }
}
