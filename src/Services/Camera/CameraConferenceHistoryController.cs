/*
 * Shows the call history rows in a list box and gives it a context menu with two items: export the
 * rows to a text file, or clear them. The constructor binds the list box to
 * controller.CallHistoryRows and builds the menu. The export writes the presenter's diagnostics
 * text, a blank line, then every row. After a successful write the export records the file path on
 * the controller and posts a system message. Export failures are logged and reported rather than
 * thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Controls;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Shows the call history rows of the diagnostics service in the main window's call history
    /// list box, with a context menu to export them (after the current diagnostics line) to a text
    /// file or to clear them. Without a list box it does nothing.
    /// </summary>
    internal sealed class CameraConferenceHistoryController
    {
        private readonly CameraConferenceController controller;
        private readonly CameraConferenceDiagnosticsPresenter presenter;
        private readonly System.Windows.Window owner;
        private readonly Action<string> addSystemMessage;
        private readonly Action playClickSound;
        private readonly Func<string, string> cleanDisplayText;

        internal CameraConferenceHistoryController(
            CameraConferenceController controller,
            CameraConferenceDiagnosticsPresenter presenter,
            System.Windows.Window owner,
            ListBox historyListBox,
            Action<string> addSystemMessage,
            Action playClickSound,
            Func<string, string> cleanDisplayText)
        {
            this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
            this.presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
            this.owner = owner;
            // Optional callbacks fall back to no-ops, and the text cleaner falls back to returning
            // the row unchanged with null turned into empty, so the export never needs null
            // checks.
            this.addSystemMessage = addSystemMessage ?? (_ => { });
            this.playClickSound = playClickSound ?? (() => { });
            this.cleanDisplayText = cleanDisplayText ?? (value => value ?? string.Empty);

            // The fields are already set, but with no list box no menu exists, so ExportHistory
            // can never be reached.
            if (historyListBox == null)
            {
                return;
            }

            historyListBox.ItemsSource = controller.CallHistoryRows;

            MenuItem exportItem = new MenuItem { Header = "Export history..." };
            exportItem.Click += (sender, e) =>
            {
                playClickSound();
                ExportHistory();
            };
            MenuItem clearItem = new MenuItem { Header = "Clear history" };
            clearItem.Click += (sender, e) =>
            {
                playClickSound();
                // Clears the bound collection directly from the menu click, so the list box
                // empties at once.
                controller.CallHistoryRows.Clear();
            };

            ContextMenu menu = new ContextMenu();
            menu.Items.Add(exportItem);
            menu.Items.Add(clearItem);
            historyListBox.ContextMenu = menu;
        }

        private void ExportHistory()
        {
            try
            {
                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export Camera Call History",
                    FileName = "camera-call-history.txt",
                    DefaultExt = ".txt",
                    Filter = "Text Files|*.txt",
                    AddExtension = true,
                    OverwritePrompt = true
                };
                // ShowDialog returns a nullable bool, so a cancel (false) and a null both end the
                // export without writing.
                if (dialog.ShowDialog(owner) != true)
                {
                    return;
                }

                StringBuilder text = new StringBuilder();
                // With no native status, the presenter gets an empty engine name instead of a
                // null.
                text.AppendLine(presenter.BuildDiagnosticsText(controller.MediaService.NativeStatus == null ? string.Empty : controller.MediaService.NativeStatus.EngineName));
                text.AppendLine();
                foreach (string row in controller.CallHistoryRows)
                {
                    text.AppendLine(cleanDisplayText(row));
                }

                // Overwrites any existing file; the dialog has already asked before overwriting.
                File.WriteAllText(dialog.FileName, text.ToString(), Encoding.UTF8);
                // Recorded only after the write succeeded, because a throwing write jumps straight
                // to the catch.
                controller.LastReportPath = dialog.FileName;
                addSystemMessage("[CAMERA] Call history exported to " + Path.GetFileName(dialog.FileName) + ".");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Camera call history export failed.", ex);
                // Catches failures from both the dialog and the file write, and reports the
                // innermost exception's message.
                addSystemMessage("[CAMERA] Call history export failed: " + ex.GetBaseException().Message);
            }
        }
    }
}
