/*
 * Gives a window's runtime code one place to report operations and show them to the user. Each
 * report becomes a RuntimeDiagnosticEvent with normalized fields and a correlation id, and is
 * logged at its severity. When asked, the message is also sent with the id to a system-message
 * sink and as a toast on the owner window. Display work is moved onto the owner's dispatcher.
 * ExecuteAsync wraps an async operation, so any failure is reported and replaced by a fallback
 * value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ObneBex.Services.Diagnostics
{
    internal sealed class RuntimeDiagnosticEvent
    {
        /// <summary>
        /// Blank fields get defaults. A blank operation becomes "runtime operation", a blank
        /// message repeats the operation, and a blank correlation id becomes the first 8 hex
        /// characters of a new GUID.
        /// </summary>
        internal RuntimeDiagnosticEvent(string operation, string message, RuntimeDiagnosticSeverity severity, Exception exception, string correlationId)
        {
            Operation = string.IsNullOrWhiteSpace(operation) ? "runtime operation" : operation.Trim();
            Message = string.IsNullOrWhiteSpace(message) ? Operation : message.Trim();
            Severity = severity;
            Exception = exception;
            CorrelationId = string.IsNullOrWhiteSpace(correlationId)
                ? Guid.NewGuid().ToString("N").Substring(0, 8)
                : correlationId;
            TimestampUtc = DateTime.UtcNow;
        }

        internal string Operation { get; private set; }
        internal string Message { get; private set; }
        internal RuntimeDiagnosticSeverity Severity { get; private set; }
        internal Exception Exception { get; private set; }
        internal string CorrelationId { get; private set; }
        internal DateTime TimestampUtc { get; private set; }
    }

    internal sealed class RuntimeDiagnosticsCoordinator
    {
        private readonly Window owner;
        private readonly Action<string> systemMessageSink;
        /// <summary>
        /// Shared counter behind CreateCorrelationId, incremented atomically so concurrent callers
        /// never get the same number.
        /// </summary>
        private int sequence;

        internal RuntimeDiagnosticsCoordinator(Window owner, Action<string> systemMessageSink)
        {
            this.owner = owner;
            this.systemMessageSink = systemMessageSink;
        }

        /// <summary>
        /// For example, prefix "err" on the seventh call at 14:03:09 UTC gives "err-140309-007". D3
        /// only pads numbers, so the 1000th call gives "-1000". A blank prefix becomes "op".
        /// </summary>
        internal string CreateCorrelationId(string prefix)
        {
            int value = Interlocked.Increment(ref sequence);
            string safePrefix = string.IsNullOrWhiteSpace(prefix) ? "op" : prefix.Trim();
            return safePrefix + "-" + DateTime.UtcNow.ToString("HHmmss") + "-" + value.ToString("D3");
        }

        internal void Info(string operation, string message)
        {
            Report(new RuntimeDiagnosticEvent(operation, message, RuntimeDiagnosticSeverity.Information, null, CreateCorrelationId("info")), false);
        }

        internal void Warning(string operation, string message, bool showToUser)
        {
            Report(new RuntimeDiagnosticEvent(operation, message, RuntimeDiagnosticSeverity.Warning, null, CreateCorrelationId("warn")), showToUser);
        }

        internal void Failure(string operation, string userMessage, Exception exception, bool showToUser)
        {
            Report(new RuntimeDiagnosticEvent(operation, userMessage, RuntimeDiagnosticSeverity.Error, exception, CreateCorrelationId("err")), showToUser);
        }

        /// <summary>
        /// The call to action() is inside the try, so both a synchronous throw and a faulted task
        /// are reported as Error, and cancellation is reported the same way. Without a fallback the
        /// result is default(T). An exception thrown by the fallback itself propagates to the
        /// caller.
        /// </summary>
        internal async Task<T> ExecuteAsync<T>(
            string operation,
            Func<Task<T>> action,
            Func<Exception, T> fallback,
            string userFailureMessage,
            bool showFailureToUser)
        {
            try
            {
                return await action();
            }
            catch (Exception ex)
            {
                Failure(operation, userFailureMessage, ex, showFailureToUser);
                return fallback == null ? default(T) : fallback(ex);
            }
        }

        /// <summary>
        /// Every event is logged, but display happens only when showToUser is true. The toast
        /// appears only while the owner window is visible, and errors use the error style while
        /// warnings and information use the info style.
        /// </summary>
        private void Report(RuntimeDiagnosticEvent diagnostic, bool showToUser)
        {
            if (diagnostic == null)
            {
                return;
            }

            string logText = "[" + diagnostic.CorrelationId + "] " + diagnostic.Operation + ": " + diagnostic.Message;
            if (diagnostic.Severity == RuntimeDiagnosticSeverity.Error)
            {
                AppLogger.Error(logText, diagnostic.Exception);
            }
            else if (diagnostic.Severity == RuntimeDiagnosticSeverity.Warning)
            {
                AppLogger.Warn(logText);
            }
            else
            {
                AppLogger.Info(logText);
            }

            if (!showToUser)
            {
                return;
            }

            Action displayAction = () =>
            {
                string suffix = " (Reference " + diagnostic.CorrelationId + ")";
                string message = diagnostic.Message + suffix;

                if (systemMessageSink != null)
                {
                    systemMessageSink("[SYSTEM] " + message);
                }

                if (owner != null && owner.IsVisible)
                {
                    if (diagnostic.Severity == RuntimeDiagnosticSeverity.Error)
                    {
                        ActionFeedbackService.Error(owner, message);
                    }
                    else
                    {
                        ActionFeedbackService.Info(owner, message);
                    }
                }
            };

            // Display runs inline when there is no owner or when already on its UI thread.
            // Otherwise it is queued asynchronously, and it is dropped once the dispatcher is
            // shutting down, with only the log entry kept.
            if (owner == null || owner.Dispatcher.CheckAccess())
            {
                displayAction();
            }
            else if (!owner.Dispatcher.HasShutdownStarted && !owner.Dispatcher.HasShutdownFinished)
            {
                owner.Dispatcher.BeginInvoke(displayAction);
            }
        }
    }
}
