/*
 * Coordinates connection/session resets using a generation counter. Work captures a ticket holding
 * the current reset generation and a connection generation supplied by the caller. A later check
 * rejects the ticket while a reset is running, after a reset has happened, or once the connection
 * generation has moved on. Execute runs one reset at a time, bumps the generation before its
 * steps, runs them in order with per-step error logging, and drops overlapping requests.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ObneBex.Services.Lifetime
{
    /// <summary>
    /// Holds the two generations to compare later; a default ticket has both set to zero.
    /// </summary>
    internal struct ConnectionSessionWorkTicket
    {
        internal ConnectionSessionWorkTicket(int resetGeneration, int connectionGeneration)
        {
            ResetGeneration = resetGeneration;
            ConnectionGeneration = connectionGeneration;
        }

        internal int ResetGeneration { get; private set; }
        internal int ConnectionGeneration { get; private set; }
    }

    internal sealed class ConnectionSessionResetStep
    {
        internal ConnectionSessionResetStep(string operation, Action action)
        {
            Operation = String.IsNullOrWhiteSpace(operation) ? "unnamed session reset operation" : operation.Trim();
            Action = action ?? delegate { };
        }

        internal string Operation { get; private set; }
        internal Action Action { get; private set; }
    }

    // Provides a non-reentrant reset boundary plus work tickets that let observers reject stale dispatcher,
    // timer, worker and network operations after the active connection/session has been abandoned.
    internal sealed class ConnectionSessionLifecycleCoordinator
    {
        internal int CurrentGeneration
        {
            get { return Volatile.Read(ref resetGeneration); }
        }

        internal bool IsResetInProgress
        {
            get { return Volatile.Read(ref resetInProgress) != IdleState; }
        }

        internal ConnectionSessionWorkTicket CaptureWorkTicket(int connectionGeneration)
        {
            return new ConnectionSessionWorkTicket(CurrentGeneration, connectionGeneration);
        }

        /// <summary>
        /// Example: ticket (3, 7) is current while the reset generation is 3 and the caller passes
        /// 7. It becomes stale once a reset makes the generation 4, when the caller passes 8, or at
        /// any moment while a reset is running.
        /// </summary>
        internal bool IsCurrentWorkTicket(ConnectionSessionWorkTicket ticket, int connectionGeneration)
        {
            return !IsResetInProgress &&
                ticket.ResetGeneration == CurrentGeneration &&
                ticket.ConnectionGeneration == connectionGeneration;
        }

        internal bool Execute(
            ConnectionSessionResetKind kind,
            string reason,
            IEnumerable<ConnectionSessionResetStep> steps)
        {
            // An overlapping request returns false right away and is not queued, so the caller
            // learns that its reset did not run.
            int previousState = Interlocked.CompareExchange(ref resetInProgress, ActiveState, IdleState);
            if (previousState != IdleState)
            {
                AppLogger.Info("Connection/session reset request was coalesced because another reset is active. Kind: " +
                    kind + ". Reason: " + NormalizeReason(reason));
                return false;
            }

            // Increments before the steps run, so tickets captured earlier are already stale while
            // the steps tear things down. Tickets captured during the steps fail through
            // IsResetInProgress until the reset finishes.
            int generation = Interlocked.Increment(ref resetGeneration);
            string safeReason = NormalizeReason(reason);
            AppLogger.Info("Connection/session reset " + generation + " started. Kind: " + kind +
                ". Reason: " + safeReason);

            try
            {
                lock (syncRoot)
                {
                    if (steps != null)
                    {
                        foreach (ConnectionSessionResetStep step in steps)
                        {
                            // Each step's exception is logged with the reset number and operation
                            // name, and the next step still runs.
                            ExecuteStep(generation, step);
                        }
                    }
                }
            }
            finally
            {
                // Cleared in finally, so a later reset can start even if enumerating the steps
                // ended early.
                Interlocked.Exchange(ref resetInProgress, IdleState);
                AppLogger.Info("Connection/session reset " + generation + " completed. Kind: " + kind +
                    ". Reason: " + safeReason);
            }

            return true;
        }

        private static void ExecuteStep(int generation, ConnectionSessionResetStep step)
        {
            if (step == null)
            {
                return;
            }

            try
            {
                step.Action();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Connection/session reset " + generation + " failed while " +
                    step.Operation + ".", ex);
            }
        }

        private static string NormalizeReason(string reason)
        {
            return String.IsNullOrWhiteSpace(reason) ? "unspecified" : reason.Trim();
        }

        private const int IdleState = 0;
        private const int ActiveState = 1;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Starts at zero; the first reset makes it 1.
        /// </summary>
        private int resetGeneration;
        private int resetInProgress;
    }
}
