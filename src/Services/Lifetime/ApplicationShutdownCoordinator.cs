/*
 * Runs a list of named teardown actions at most once per coordinator instance. An atomic
 * Idle-to-Running-to-Completed state decides which caller runs them. Each action's exception is
 * caught and logged with its operation name, and every later request only logs that it was
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ObneBex.Services.Lifetime
{
    /// <summary>
    /// A blank name becomes a placeholder and a null action becomes a no-op, so ExecuteStep can use
    /// both without checks.
    /// </summary>
    internal sealed class ApplicationShutdownStep
    {
        internal ApplicationShutdownStep(string operation, Action action)
        {
            Operation = string.IsNullOrWhiteSpace(operation) ? "unnamed shutdown operation" : operation;
            Action = action ?? delegate { };
        }

        internal string Operation { get; private set; }
        internal Action Action { get; private set; }
    }

    // Makes application-wide teardown explicit, idempotent, and observable in the application log.
    // It reports failures but never rethrows, because cleanup happens while WPF is already shutting down.
    internal sealed class ApplicationShutdownCoordinator
    {
        internal bool IsRunning
        {
            get { return Volatile.Read(ref stateValue) == RunningState; }
        }

        internal bool IsComplete
        {
            get { return Volatile.Read(ref stateValue) == CompletedState; }
        }

        internal void Execute(string reason, IEnumerable<ApplicationShutdownStep> steps)
        {
            // Only the caller that moves the state from Idle runs the steps. Concurrent or later
            // callers see Running or Completed and return at once, without waiting for the cleanup
            // to finish.
            int previousState = Interlocked.CompareExchange(ref stateValue, RunningState, IdleState);
            if (previousState != IdleState)
            {
                AppLogger.Info("Application shutdown request ignored because cleanup is already " +
                    (previousState == RunningState ? "running" : "complete") + ". Reason: " + NormalizeReason(reason));
                return;
            }

            string safeReason = NormalizeReason(reason);
            AppLogger.Info("Application shutdown started. Reason: " + safeReason);
            try
            {
                // Steps run in the order the sequence yields them; a null sequence or null entries
                // are skipped.
                if (steps != null)
                {
                    foreach (ApplicationShutdownStep step in steps)
                    {
                        ExecuteStep(step);
                    }
                }
            }
            finally
            {
                // The state is set to Completed in finally, so no second shutdown can start
                // afterwards, even if the loop ended early.
                Interlocked.Exchange(ref stateValue, CompletedState);
                AppLogger.Info("Application shutdown completed. Reason: " + safeReason);
            }
        }

        private static void ExecuteStep(ApplicationShutdownStep step)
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
                AppLogger.Error("Application shutdown failed while " + step.Operation + ".", ex);
            }
        }

        private static string NormalizeReason(string reason)
        {
            return String.IsNullOrWhiteSpace(reason) ? "unspecified" : reason.Trim();
        }

        /// <summary>
        /// The int field starts at 0, so a new coordinator begins Idle.
        /// </summary>
        private const int IdleState = 0;
        private const int RunningState = 1;
        private const int CompletedState = 2;
        private int stateValue;
    }
}
