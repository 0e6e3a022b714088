using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Keeps the signal counters and the call history rows of the camera conference. The rows are
    /// shown by a list box, so they are changed only in the synchronization context the service
    /// was built in (the UI thread); history added from a capture or network thread is posted
    /// there. Built where there is no such context, it changes them at once.
    /// </summary>
    internal sealed class CameraConferenceDiagnosticsService
    {
        private readonly SynchronizationContext uiContext = SynchronizationContext.Current;
        /// <summary>
        /// The newest rows are kept; older ones drop off the end.
        /// </summary>
        private const int MaxHistoryRows = 200;

        private readonly ObservableCollection<string> historyRows = new ObservableCollection<string>();
        private int signalsSent;
        private int signalsReceived;

        internal ObservableCollection<string> HistoryRows { get { return historyRows; } }

        internal int SignalsSent { get { return Volatile.Read(ref signalsSent); } }

        internal int SignalsReceived { get { return Volatile.Read(ref signalsReceived); } }

        internal DateTime LastSignalTestUtc { get; set; }

        internal void RecordSignalSent()
        {
            Interlocked.Increment(ref signalsSent);
        }

        internal void RecordSignalReceived()
        {
            Interlocked.Increment(ref signalsReceived);
        }

        /// <summary>
        /// Adds one time-stamped row at the top of the history; blank text is ignored.
        /// </summary>
        internal void AddHistory(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            string row = DateTime.Now.ToString("HH:mm:ss") + "  " + text.Trim();
            RunOnUi(() =>
            {
                historyRows.Insert(0, row);
                while (historyRows.Count > MaxHistoryRows)
                {
                    historyRows.RemoveAt(historyRows.Count - 1);
                }
            });
        }

        /// <summary>
        /// Zeroes the counters, clears the signal-test time and empties the history.
        /// </summary>
        internal void Reset()
        {
            Interlocked.Exchange(ref signalsSent, 0);
            Interlocked.Exchange(ref signalsReceived, 0);
            LastSignalTestUtc = DateTime.MinValue;
            RunOnUi(() => historyRows.Clear());
        }

        private void RunOnUi(Action action)
        {
            if (uiContext == null || SynchronizationContext.Current == uiContext)
            {
                action();
                return;
            }

            uiContext.Post(state => action(), null);
        }
    }
}
