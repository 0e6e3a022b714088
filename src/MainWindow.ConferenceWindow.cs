/*
 * Connects the main window to the conference window and to three tool windows that the settings
 * tab opens. Each tool window is built in code from a designer window, and its buttons get lambda
 * handlers here. The closed handler unhooks itself and releases the window from the coordinator.
 * When no conference was joined, it also cleans up the partial start and sets the state back to
 * Idle before refreshing the main button. The device test, roster and event history windows are
 * modeless and read the controller's live state each time they refresh, and most of their failures
 * are logged, sounded and posted as system messages rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObneBex.Services.Camera;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex
{
    /// <summary>
    /// The MainWindow side of the conference window: its Closed handler, the remote tiles it lays
    /// out, and the device test, participant roster and event history windows its settings tab
    /// opens.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// A normal close (not the shutdown path, which detaches this handler first). The window
        /// has already left a joined conference; a window closed without one releases the local
        /// media it may have started, so no camera or microphone stays open with no window to
        /// turn it off, and puts the conference state back to Idle, so a start left at Joining
        /// does not keep the main camera button disabled.
        /// </summary>
        private async void ActiveVideoConferenceWindow_Closed(object sender, EventArgs e)
        {
            // The sender is cast with as, so any other sender type gives null; the unsubscribe
            // below is guarded, but Release still receives that value as it is.
            VideoConferenceWindow window = sender as VideoConferenceWindow;
            try
            {
                // Detaching inside the handler means this cleanup is not run a second time for the
                // same window.
                if (window != null)
                    window.Closed -= ActiveVideoConferenceWindow_Closed;
                // Release runs before the Joined check, so the coordinator drops the window
                // whether or not a conference was joined.
                cameraConferenceController.WindowCoordinator.Release(window);

                // Only a close without a join tears down the partial startup and forces Idle; a
                // joined conference was already left before the window closed, so it skips both
                // steps.
                if (!cameraConferenceController.Joined)
                {
                    await CleanupPartialConferenceStartupAsync();
                    SetConferenceState(ConferenceState.Idle, "Conference window closed without joining.");
                }

                // Runs on both paths, so the main button's capability is refreshed after every
                // close.
                ApplyConferenceCapabilityToMainButton(false);
            }
            catch (Exception ex)
            {
                // The handler is async void, so an exception escaping it would be rethrown on the
                // dispatcher; catching it here keeps a failed close in the log only, with no sound
                // or chat message.
                AppLogger.Error("ActiveVideoConferenceWindow_Closed failed.", ex);
            }
        }

        /// <summary>
        /// The remote tile the frame presenter feeds for this participant; the conference window
        /// places it in its camera grid.
        /// </summary>
        internal CameraConferenceVideoTile ConferenceGetRemoteVideoTile(string userName)
        {
            // The media engine is readied before the presenter is reached; GetOrCreateRemoteTile
            // decides whether an existing tile is reused for this userName.
            EnsureCameraMediaEngineReady();
            return EnsureCameraConferenceFramePresenter().GetOrCreateRemoteTile(userName);
        }

        /// <summary>
        /// While the conference window is open, its incoming-invite accept button is the ACCEPT
        /// button of the camera UI registry: the one the incoming-request flash drives and the
        /// wiring audit checks. The window releases it when it closes.
        /// </summary>
        internal void ConferenceAttachAcceptButton(Button button)
        {
            // Plain assignment replaces any earlier button without releasing it, so the most
            // recently attached button is the one registered.
            cameraConferenceUi.AcceptButton = button;
        }

        internal void ConferenceReleaseAcceptButton(Button button)
        {
            // The visual timer controller can be null here, in which case only the registry entry
            // is cleared.
            if (cameraConferenceVisualTimerController != null)
                cameraConferenceVisualTimerController.ReleaseAcceptButton(button);
            // The reference check clears the registry only if it still holds this exact button, so
            // a window closing after another has attached its own button leaves the newer one in
            // place.
            if (ReferenceEquals(cameraConferenceUi.AcceptButton, button))
                cameraConferenceUi.AcceptButton = null;
        }

        /// <summary>
        /// Device test: the device, preview, signal and loopback checks, the two-client media path
        /// report, and Run All Tests, which refreshes the devices and runs the wiring audit.
        /// </summary>
        internal void ShowCameraTestGuideWindow(Window owner)
        {
            try
            {
                // A new guide is created on every call, so several device test windows can be open
                // at once.
                CameraTestGuideDesignerWindow guide = new CameraTestGuideDesignerWindow();
                guide.Owner = owner ?? this;

                // The checks are rebuilt from a fresh snapshot each time, once when the window
                // opens and again after every Run All.
                Action updateChecks = () =>
                {
                    CameraConferenceMediaPathSnapshot snapshot = ConferenceGetMediaPathSnapshot();
                    guide.CameraDetectedCheckBox.IsChecked = ConferenceHasCameraDevice;
                    guide.MicrophoneDetectedCheckBox.IsChecked = ConferenceHasMicrophoneDevice;
                    guide.PreviewRunningCheckBox.IsChecked = cameraConferenceController.PreviewOn;
                    // The signal check needs traffic both ways: for example, 5 sent and 0 received
                    // leaves it unchecked.
                    guide.SignalTestCheckBox.IsChecked = snapshot.SignalsSent > 0 && snapshot.SignalsReceived > 0;
                    guide.LoopbackTestCheckBox.IsChecked = cameraConferenceController.LoopbackFrameCounter > 0;
                    guide.DiagnosticsTextBox.Text = snapshot.BuildReport() + Environment.NewLine +
                        "Wiring: " + cameraConferenceController.LastWireCheck + Environment.NewLine +
                        "Quick test: " + cameraConferenceController.LastQuickTestResult;
                };

                guide.RunAllTestsButton.Click += (s, args) =>
                {
                    PlayButtonClickSound();
                    try
                    {
                        // The steps run in a fixed order: the engine is readied, devices are
                        // refreshed, the wiring audit runs and loopback is started, and only then
                        // are the results read, so the summary reflects the refreshed devices.
                        EnsureCameraMediaEngineReady();
                        cameraConferenceController.DeviceController.RefreshDevices();
                        RunCameraConferenceWiringAudit();
                        cameraConferenceLoopbackController.Start();

                        CameraConferenceMediaPathSnapshot snapshot = ConferenceGetMediaPathSnapshot();
                        // Builds a line such as "Camera=PASS, Mic=FAIL, Preview=PASS, Signal=FAIL,
                        // Loopback=PASS"; the history entry below reads it back through the
                        // controller's LastQuickTestResult.
                        cameraConferenceController.TestCoordinator.LastQuickTestResult =
                            "Camera=" + PassText(ConferenceHasCameraDevice) +
                            ", Mic=" + PassText(ConferenceHasMicrophoneDevice) +
                            ", Preview=" + PassText(cameraConferenceController.PreviewOn) +
                            ", Signal=" + PassText(snapshot.SignalsSent > 0 && snapshot.SignalsReceived > 0) +
                            ", Loopback=" + PassText(cameraConferenceController.LoopbackFrameCounter > 0);
                        cameraConferenceController.TestCoordinator.LastQuickTestUtc = DateTime.UtcNow;
                        AddCameraConferenceHistory("QUICK TEST " + cameraConferenceController.LastQuickTestResult);
                        UpdateCameraConferenceQuickTestText();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("Camera test guide run failed.", ex);
                        PlayErrorSound();
                        AddSystemMessage("[CAMERA] Device test failed: " + ex.GetBaseException().Message);
                    }
                    // Placed after the try/catch so the checkboxes and report refresh even when
                    // one of the test steps threw.
                    updateChecks();
                };

                guide.SaveReportButton.Click += (s, args) =>
                {
                    PlayButtonClickSound();
                    // Saves whatever the diagnostics box shows at click time, which is the text
                    // the last updateChecks wrote.
                    SaveConferenceTextReport(guide, "Save Camera Test Report", "camera-test-report.txt", guide.DiagnosticsTextBox.Text);
                };
                guide.CloseGuideButton.Click += (s, args) => guide.Close();

                // Filled before Show so the window opens already reflecting current device and
                // test state.
                updateChecks();
                guide.Show();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShowCameraTestGuideWindow failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CAMERA] Device test window failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Participants: the participant store's rows, the selected participant's media state,
        /// and Pin and Remove through the conference host commands.
        /// </summary>
        internal void ShowCameraParticipantRosterWindow(Window owner)
        {
            try
            {
                CameraParticipantRosterDesignerWindow roster = new CameraParticipantRosterDesignerWindow();
                roster.Owner = owner ?? this;
                // The list shows the controller's rows as given; the participant's name is
                // recovered from each row's text below.
                roster.ParticipantRosterListBox.ItemsSource = cameraConferenceController.ParticipantRows;

                // A placeholder row starting with "No " gives an empty name. Otherwise the name is
                // the text before the first "  [" marker, so "alice  [host]" gives "alice" before
                // cleaning. A marker at index 0 is ignored and the whole row is used.
                Func<string> selectedParticipant = () =>
                {
                    string row = Convert.ToString(roster.ParticipantRosterListBox.SelectedItem);
                    if (string.IsNullOrWhiteSpace(row) || row.StartsWith("No ", StringComparison.OrdinalIgnoreCase))
                        return string.Empty;
                    int marker = row.IndexOf("  [", StringComparison.Ordinal);
                    return CleanUserDisplayName(marker > 0 ? row.Substring(0, marker) : row);
                };

                roster.ParticipantRosterListBox.SelectionChanged += (s, args) =>
                {
                    string name = selectedParticipant();
                    CameraConferenceParticipant participant = null;
                    IList<CameraConferenceParticipant> participants = cameraConferenceController.MediaService.Participants;
                    // Cleaned names are compared case-insensitively and the first match wins, so
                    // two users whose names clean to the same text resolve to the earlier one.
                    if (participants != null && name.Length > 0)
                        participant = participants.FirstOrDefault(p => p != null && string.Equals(CleanUserDisplayName(p.UserName), name, StringComparison.OrdinalIgnoreCase));

                    roster.ParticipantNameTextBox.Text = name;
                    roster.ParticipantStatusTextBox.Text = participant == null ? string.Empty : participant.ToString();
                    // Muted is checked when the host muted the participant or their microphone is
                    // off; with no match, both boxes end up unchecked.
                    roster.ParticipantMutedCheckBox.IsChecked = participant != null && (participant.IsHostMuted || !participant.MicrophoneEnabled);
                    roster.ParticipantCameraCheckBox.IsChecked = participant != null && participant.CameraEnabled;
                };

                roster.PinParticipantButton.Click += async (s, args) =>
                {
                    PlayButtonClickSound();
                    // The selection is read at click time; errors from the command are handled
                    // inside RunRosterHostCommandAsync, so the awaited lambda does not throw.
                    await RunRosterHostCommandAsync("PIN", selectedParticipant());
                };
                roster.RemoveParticipantButton.Click += async (s, args) =>
                {
                    PlayButtonClickSound();
                    await RunRosterHostCommandAsync("HOSTKICK", selectedParticipant());
                };

                roster.Show();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShowCameraParticipantRosterWindow failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CAMERA] Participants window failed: " + ex.GetBaseException().Message);
            }
        }

        private async System.Threading.Tasks.Task RunRosterHostCommandAsync(string action, string participant)
        {
            try
            {
                // An empty selection is thrown so it reaches the same catch, which plays the error
                // sound and posts "Select a participant first."
                if (string.IsNullOrWhiteSpace(participant))
                    throw new InvalidOperationException("Select a participant first.");
                await ConferenceAdminControlAsync(action, participant);
                // Any action other than "PIN" is reported as "Removed"; the roster passes only PIN
                // and HOSTKICK.
                AddSystemMessage("[CONFERENCE] " + (action == "PIN" ? "Pinned " : "Removed ") + participant + ".");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Conference roster command " + action + " failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CONFERENCE] " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Event history: the diagnostics history rows, filtered by the search text and by type
        /// (the first word of the event), exported as text or cleared.
        /// </summary>
        internal void ShowCameraEventHistoryWindow(Window owner)
        {
            try
            {
                CameraEventHistoryDesignerWindow history = new CameraEventHistoryDesignerWindow();
                history.Owner = owner ?? this;
                // The view wraps the controller's own HistoryRows, so Clear below empties that
                // shared collection, not just this window's view.
                ObservableCollection<string> rows = cameraConferenceController.DiagnosticsService.HistoryRows;
                ListCollectionView view = new ListCollectionView(rows);
                const string allTypes = "All types";

                // The filter reads the search text and the selected type each time the view
                // refreshes; a row must pass both the case-insensitive search and the type match.
                view.Filter = item =>
                {
                    string row = Convert.ToString(item) ?? string.Empty;
                    string search = (history.HistorySearchTextBox.Text ?? string.Empty).Trim();
                    string type = Convert.ToString(history.HistoryTypeComboBox.SelectedItem);
                    if (search.Length > 0 && row.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                        return false;
                    // An empty selection or "All types" lets through every row that matched the
                    // search.
                    return string.IsNullOrWhiteSpace(type) || type == allTypes ||
                           string.Equals(GetConferenceHistoryType(row), type, StringComparison.OrdinalIgnoreCase);
                };
                history.EventHistoryListView.ItemsSource = view;

                Action fillTypes = () =>
                {
                    // The current type is remembered before the list is rebuilt, so reopening the
                    // drop-down keeps a selection that still exists.
                    string current = Convert.ToString(history.HistoryTypeComboBox.SelectedItem);
                    history.HistoryTypeComboBox.Items.Clear();
                    history.HistoryTypeComboBox.Items.Add(allTypes);
                    // Types are de-duplicated and sorted case-insensitively, and empty types are
                    // skipped, so "All types" is always the only fixed first item.
                    foreach (string type in rows.Select(GetConferenceHistoryType).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
                        history.HistoryTypeComboBox.Items.Add(type);
                    // If the remembered type no longer occurs, for example after Clear, the
                    // selection falls back to "All types". After the initial fill, a selection
                    // change here refreshes the view through the handler below.
                    history.HistoryTypeComboBox.SelectedItem = history.HistoryTypeComboBox.Items.Contains(current ?? string.Empty) ? current : allTypes;
                };
                fillTypes();

                history.HistorySearchTextBox.TextChanged += (s, args) => view.Refresh();
                history.HistoryTypeComboBox.SelectionChanged += (s, args) => view.Refresh();
                // The types are rebuilt each time the drop-down opens, so event types logged while
                // the window is open still appear.
                history.HistoryTypeComboBox.DropDownOpened += (s, args) => fillTypes();

                history.ExportHistoryButton.Click += (s, args) =>
                {
                    PlayButtonClickSound();
                    StringBuilder text = new StringBuilder();
                    // Enumerating the view exports only the rows that pass the current search and
                    // type filter, in view order.
                    foreach (object row in view)
                        text.AppendLine(Convert.ToString(row));
                    SaveConferenceTextReport(history, "Export Camera Event History", "camera-event-history.txt", text.ToString());
                };
                history.ClearHistoryButton.Click += (s, args) =>
                {
                    PlayButtonClickSound();
                    rows.Clear();
                    // Rebuilding after Clear leaves only "All types", which becomes the selection.
                    fillTypes();
                };
                history.CloseHistoryButton.Click += (s, args) => history.Close();

                history.Show();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShowCameraEventHistoryWindow failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CAMERA] Event history window failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// History rows read "HH:mm:ss  TEXT"; the type is the first word of the text.
        /// </summary>
        private static string GetConferenceHistoryType(string row)
        {
            // Example: "12:03:45  QUICK TEST Camera=PASS" is cut at the double space to "QUICK
            // TEST Camera=PASS", giving "QUICK". A row with only a single space after the time
            // yields the time itself as its type.
            if (string.IsNullOrWhiteSpace(row)) return string.Empty;
            string text = row.Trim();
            int separator = text.IndexOf("  ", StringComparison.Ordinal);
            if (separator >= 0) text = text.Substring(separator).Trim();
            int space = text.IndexOf(' ');
            // The text is trimmed first, so a found space is never at index 0; text without a
            // space is used whole, and the result is always upper-cased.
            return (space > 0 ? text.Substring(0, space) : text).ToUpperInvariant();
        }

        private static string PassText(bool value)
        {
            return value ? "PASS" : "FAIL";
        }

        private void SaveConferenceTextReport(Window owner, string title, string fileName, string text)
        {
            try
            {
                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = title,
                    FileName = fileName,
                    DefaultExt = ".txt",
                    Filter = "Text Files|*.txt",
                    AddExtension = true,
                    OverwritePrompt = true
                };
                // ShowDialog returns a nullable bool, so both Cancel (false) and null return
                // without writing anything.
                if (dialog.ShowDialog(owner) != true) return;
                // A null report is written as an empty file; Encoding.UTF8 makes WriteAllText emit
                // a byte order mark before the text.
                File.WriteAllText(dialog.FileName, text ?? string.Empty, Encoding.UTF8);
                AddSystemMessage("[CAMERA] Saved " + Path.GetFileName(dialog.FileName) + ".");
            }
            catch (Exception ex)
            {
                AppLogger.Error("SaveConferenceTextReport failed.", ex);
                PlayErrorSound();
                AddSystemMessage("[CAMERA] Saving failed: " + ex.GetBaseException().Message);
            }
        }
    }
}
