/*
 * Holds settable references to WPF panels, text blocks, a list box and a button. Clear sets every
 * one of them back to null, so code reading them after Clear must handle null.
 */
using System.Windows.Controls;

namespace ObneBex.Services.Camera
{
    internal sealed class CameraConferenceUiRegistry
    {
        internal WrapPanel RemoteVideoPanel { get; set; }
        internal TextBlock DiagnosticsText { get; set; }
        internal TextBlock DeviceReadinessText { get; set; }
        internal TextBlock SignalStatusText { get; set; }
        internal TextBlock CallReadinessText { get; set; }
        internal TextBlock IncomingStatusText { get; set; }
        internal ListBox CallHistoryListBox { get; set; }
        internal Button AcceptButton { get; set; }
        internal TextBlock WiringStatusText { get; set; }
        internal TextBlock QuickTestText { get; set; }

        /// <summary>
        /// Only the references are dropped; the controls themselves are not removed or changed.
        /// </summary>
        internal void Clear()
        {
            RemoteVideoPanel = null;
            DiagnosticsText = null;
            DeviceReadinessText = null;
            SignalStatusText = null;
            CallReadinessText = null;
            IncomingStatusText = null;
            CallHistoryListBox = null;
            AcceptButton = null;
            WiringStatusText = null;
            QuickTestText = null;
        }
    }
}
