/*
 * A dialog that shows and drives the private conference state owned by the main window.
 * RefreshFromMainWindow reads every flag, count, host and key from MainWindow, then rebuilds panel
 * visibility, labels, colours and button enablement. It runs after each change. Every conference
 * action goes through RunBusyAsync, which sets the shared busy flag, runs the MainWindow call and
 * turns a failed result or exception into a red status line and a sound. A server probe runs on
 * load and on RECHECK SERVER, guarded by serverProbeInProgress. Its outcome gates starting a
 * conference and changing key access.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class PrivateConferenceAccessWindow : Window
    {
        /// <summary>
        /// Source of all session state and the target of every conference operation; the
        /// constructor rejects null, so later code dereferences it freely.
        /// </summary>
        private readonly MainWindow mainWindow;
        /// <summary>
        /// True only while RunBusyAsync is running work; it disables action buttons and
        /// Escape-to-close, and makes further RunBusyAsync calls return without running their work.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set for the duration of ProbeServerAsync; it drives the CHECKING SERVER label, disables
        /// the recheck button and blocks overlapping probes.
        /// </summary>
        private bool serverProbeInProgress;

        public PrivateConferenceAccessWindow(MainWindow owner)
        {
            InitializeComponent();
            // Skin preparation is skipped in the designer, where the skin manager is not needed to
            // render the layout.
            if (!DesignerProperties.GetIsInDesignMode(this))
                RczSkinManager.PrepareWindowForFirstPaint(this);
            // Assigned before the first refresh because RefreshFromMainWindow reads from
            // mainWindow immediately.
            mainWindow = owner ?? throw new ArgumentNullException(nameof(owner));
            // Initial paint uses whatever server and session state MainWindow already holds; the
            // probe only starts once the window has loaded.
            RefreshFromMainWindow();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Not forcing a refresh lets MainWindow decide whether an earlier probe result can be
            // reused.
            await ProbeServerAsync(false);
            RefreshFromMainWindow();
        }

        internal void RefreshFromMainWindow()
        {
            // Calls from other threads are re-queued asynchronously on the UI thread and this call
            // returns at once; once dispatcher shutdown has begun, the refresh is dropped instead.
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                    Dispatcher.BeginInvoke(new Action(RefreshFromMainWindow));
                return;
            }

            bool active = mainWindow.ConferencePrivateSessionActive;
            bool isHost = mainWindow.ConferencePrivateSessionIsHost;
            bool locked = mainWindow.ConferencePrivateLocked;
            bool keyEnabled = mainWindow.ConferencePrivateKeyEnabled;
            bool serverChecked = mainWindow.ConferenceUnifiedServerApiChecked;
            bool serverAvailable = mainWindow.ConferenceUnifiedServerApiAvailable;
            string serverVersion = mainWindow.ConferenceUnifiedServerApiVersion;
            // Capacity is floored at 2, so a capacity of 0 with one member displays "1 / 2".
            int capacity = Math.Max(2, mainWindow.ConferencePrivateCapacity);
            // A null member list counts as zero participants.
            int memberCount = mainWindow.ConferencePrivateMembers?.Count ?? 0;
            string host = mainWindow.ConferencePrivateHost;
            string key = mainWindow.ConferencePrivateJoinKey;

            // Entry and manage panels are mutually exclusive; host and member controls appear only
            // during an active session and are split by isHost.
            EntryPanel.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            ManagePanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            HostControlPanel.Visibility = active && isHost ? Visibility.Visible : Visibility.Collapsed;
            MemberControlPanel.Visibility = active && !isHost ? Visibility.Visible : Visibility.Collapsed;

            SessionHeadlineText.Text = active
                ? isHost ? "CONFERENCE ACTIVE • YOU ARE HOST" : "CONFERENCE ACTIVE • CONNECTED"
                : "CONFERENCE READY";
            SessionDetailText.Text = active
                ? memberCount + " / " + capacity + " participants  •  Host: " + (string.IsNullOrWhiteSpace(host) ? "Unknown" : host)
                : "Start Private 10 here, start 25 / 50 / 100 from the main Conference window, or join with a key.";
            // Locking takes priority over key access: with both locked and keyEnabled true, the
            // label reads JOINING LOCKED.
            SessionStateText.Text = active ? (locked ? "JOINING LOCKED" : (keyEnabled ? "KEY ACCESS ON" : "INVITE ONLY")) : "READY";
            SessionStateText.Foreground = new SolidColorBrush(active
                ? RczSkinManager.AdaptColor(Color.FromRgb(85, 245, 155))
                : RczSkinManager.CurrentUiAccentColor);

            // Label priority: a running probe first, then an available server, then a completed
            // check that found no match, otherwise not yet checked.
            if (serverProbeInProgress)
            {
                ServerApiStateText.Text = "CHECKING SERVER";
                ServerApiStateText.Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 87));
            }
            else if (serverAvailable)
            {
                ServerApiStateText.Text = string.IsNullOrWhiteSpace(serverVersion) ? "UNIFIED API READY" : "SERVER API " + serverVersion + " READY";
                ServerApiStateText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(85, 245, 155)));
            }
            else if (serverChecked)
            {
                ServerApiStateText.Text = "SERVER UPDATE REQUIRED";
                ServerApiStateText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(255, 119, 183)));
            }
            else
            {
                ServerApiStateText.Text = "SERVER NOT CHECKED";
                ServerApiStateText.Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 87));
            }
            // The compatibility banner appears only after a check has actually run and failed, not
            // before the first probe.
            ServerCompatibilityBanner.Visibility = serverChecked && !serverAvailable ? Visibility.Visible : Visibility.Collapsed;
            RecheckServerButton.IsEnabled = !busy && !serverProbeInProgress;
            // Starting needs a confirmed server, while joining by key below does not depend on the
            // server state.
            StartPrivateButton.IsEnabled = !busy && !active && serverAvailable;
            JoinKeyTextBox.IsEnabled = !busy && !active;
            // Join enables only for non-blank trimmed text; the TextChanged handler re-runs this
            // refresh, so the button follows typing.
            JoinButton.IsEnabled = !busy && !active && !string.IsNullOrWhiteSpace((JoinKeyTextBox.Text ?? string.Empty).Trim());

            // The remaining fields belong to the manage panel, which is collapsed when inactive,
            // so they are left as they were.
            if (!active)
                return;

            ActiveConferenceIdText.Text = "Session " + mainWindow.ConferencePrivateSessionId;
            HostNameValueText.Text = string.IsNullOrWhiteSpace(host) ? "Unknown" : host;
            ParticipantCountValueText.Text = memberCount + " / " + capacity;
            AccessModeValueText.Text = keyEnabled ? "KEY ACCESS" : "INVITE ONLY";
            AccessModeValueText.Foreground = new SolidColorBrush(keyEnabled
                ? RczSkinManager.AdaptColor(Color.FromRgb(85, 245, 155))
                : RczSkinManager.CurrentUiAccentColor);
            JoinGateValueText.Text = locked ? "LOCKED" : "OPEN";
            JoinGateValueText.Foreground = new SolidColorBrush(locked
                ? RczSkinManager.AdaptColor(Color.FromRgb(255, 119, 183))
                : RczSkinManager.AdaptColor(Color.FromRgb(85, 245, 155)));

            OpenConferenceButton.IsEnabled = !busy;

            ToggleKeyAccessButton.IsEnabled = !busy && isHost && serverAvailable;
            ToggleKeyAccessButton.Content = keyEnabled ? "DISABLE KEY ACCESS" : "ENABLE KEY ACCESS";
            LockButton.IsEnabled = !busy && isHost;
            LockButton.Content = locked ? "UNLOCK JOINING" : "LOCK JOINING";
            EndConferenceButton.IsEnabled = !busy && isHost;

            KeyAccessStateText.Text = locked
                ? "JOINING LOCKED • existing participants stay connected"
                : keyEnabled
                    ? "INVITES + KEY ACCESS • joining open"
                    : "INVITE ONLY • key access off • joining open";
            // The key is shown only to a host with key access on and a non-blank key; otherwise
            // the box is emptied so no earlier key stays in it.
            bool showKey = isHost && keyEnabled && !string.IsNullOrWhiteSpace(key);
            GeneratedKeyPanel.Visibility = showKey ? Visibility.Visible : Visibility.Collapsed;
            GeneratedKeyTextBox.Text = showKey ? key : string.Empty;
            CopyKeyButton.IsEnabled = !busy && showKey;
            RotateButton.IsEnabled = !busy && showKey;

            LeaveButton.IsEnabled = !busy && active && !isHost;
        }

        /// <summary>
        /// A second call during a running probe returns immediately without waiting. The flag is
        /// raised before the refresh so the label shows CHECKING SERVER. Exceptions from the probe
        /// are not caught here, but finally still clears the flag and refreshes.
        /// </summary>
        private async Task ProbeServerAsync(bool forceRefresh)
        {
            if (serverProbeInProgress)
                return;

            serverProbeInProgress = true;
            SetStatusMessage(forceRefresh ? "Rechecking conference server..." : "Checking conference server...", false);
            RefreshFromMainWindow();
            try
            {
                bool ready = await mainWindow.ProbeUnifiedConferenceServerAsync(forceRefresh);
                if (ready)
                {
                    string version = mainWindow.ConferenceUnifiedServerApiVersion;
                    SetStatusMessage(string.IsNullOrWhiteSpace(version) ? "Unified conference server is ready." : "Unified conference server " + version + " is ready.", false);
                }
                else
                {
                    SetStatusMessage("Matching unified conference server is required before starting a new conference or changing key access.", true);
                }
            }
            finally
            {
                serverProbeInProgress = false;
                RefreshFromMainWindow();
            }
        }

        private async void RecheckServerButton_Click(object sender, RoutedEventArgs e)
        {
            await ProbeServerAsync(true);
        }

        private void JoinKeyTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Guards against TextChanged arriving before the constructor has assigned mainWindow,
            // for example while InitializeComponent sets up the text box.
            if (mainWindow == null)
                return;
            RefreshFromMainWindow();
        }

        private async void StartPrivateButton_Click(object sender, RoutedEventArgs e)
        {
            // RunBusyAsync swallows failures, so this flag is the only sign of success; it also
            // stays false when the work was skipped because another action was busy.
            bool started = false;
            await RunBusyAsync("Starting private 10-person conference...", async () =>
            {
                // A failed result is rethrown so RunBusyAsync shows its message in error colour
                // and plays the warning sound.
                PrivateConferenceClientResult result = await mainWindow.CreatePrivateConferenceAsync(10);
                if (!result.Success)
                    throw new InvalidOperationException(result.Message);
                SetStatusMessage("Private 10 started. Opening the Conference Command Center...", false);
                RefreshFromMainWindow();
                started = true;
            });
            // The Command Center opens after busy has been cleared, and only if the session is
            // still active by then.
            if (started && mainWindow.ConferencePrivateSessionActive)
                mainWindow.OpenConferenceCommandCenterFromPrivateSession();
        }

        private async void JoinButton_Click(object sender, RoutedEventArgs e)
        {
            // The key is only trimmed here; uppercasing happens only for pasted keys.
            string key = (JoinKeyTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                SetStatusMessage("Paste or enter a conference key first.", true);
                return;
            }
            bool joined = false;
            await RunBusyAsync("Checking conference key...", async () =>
            {
                PrivateConferenceClientResult result = await mainWindow.JoinPrivateConferenceByKeyAsync(key);
                if (!result.Success)
                    throw new InvalidOperationException(result.Message);
                // Clearing the box fires TextChanged, which refreshes the join controls.
                JoinKeyTextBox.Clear();
                SetStatusMessage("Key accepted. Opening the Conference Command Center...", false);
                RefreshFromMainWindow();
                joined = true;
            });
            if (joined && mainWindow.ConferencePrivateSessionActive)
                mainWindow.OpenConferenceCommandCenterFromPrivateSession();
        }

        private void PasteKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Clipboard.ContainsText())
                {
                    SetStatusMessage("Clipboard does not contain a conference key.", true);
                    return;
                }
                // Pasted text is trimmed and uppercased; the caret is moved to the end so further
                // typing appends.
                JoinKeyTextBox.Text = Clipboard.GetText().Trim().ToUpperInvariant();
                JoinKeyTextBox.CaretIndex = JoinKeyTextBox.Text.Length;
                SetStatusMessage("Conference key pasted. Review it, then choose JOIN CONFERENCE.", false);
            }
            catch (Exception ex)
            {
                SetStatusMessage("Clipboard could not be read: " + ex.GetBaseException().Message, true);
            }
            // Refreshing after both success and failure keeps the Join button in step with
            // whatever the text box now holds.
            RefreshFromMainWindow();
        }

        private void OpenConference_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while an action is running, so the Command Center is not opened
            // mid-operation.
            if (busy)
                return;
            if (!mainWindow.ConferencePrivateSessionActive)
            {
                SetStatusMessage("There is no active conference to return to.", true);
                RefreshFromMainWindow();
                return;
            }

            SetStatusMessage("Returning to the Conference Command Center...", false);
            mainWindow.OpenConferenceCommandCenterFromPrivateSession();
        }

        private async void ToggleKeyAccessButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's enabled state already requires this, but the condition is rechecked
            // against MainWindow at click time.
            if (!mainWindow.ConferenceUnifiedServerApiAvailable)
            {
                SetStatusMessage("Update the server, then choose RECHECK SERVER before changing key access.", true);
                return;
            }

            // The target state is fixed before the work starts; the success message then uses
            // result.KeyEnabled, the state the call reported back.
            bool enable = !mainWindow.ConferencePrivateKeyEnabled;
            await RunBusyAsync(enable ? "Enabling key access..." : "Returning to invite-only access...", async () =>
            {
                PrivateConferenceClientResult result = await mainWindow.SetPrivateConferenceKeyEnabledAsync(enable);
                if (!result.Success)
                    throw new InvalidOperationException(result.Message);
                SetStatusMessage(result.KeyEnabled ? "Key access enabled. The current key is ready to copy." : "Key access disabled. This conference is invite-only again.", false);
                RefreshFromMainWindow();
            });
        }

        private async void RotateButton_Click(object sender, RoutedEventArgs e)
        {
            await RunBusyAsync("Rotating conference key...", async () =>
            {
                PrivateConferenceClientResult result = await mainWindow.RotatePrivateConferenceKeyAsync();
                if (!result.Success)
                    throw new InvalidOperationException(result.Message);
                SetStatusMessage("New key issued. The previous key is no longer valid.", false);
                RefreshFromMainWindow();
            });
        }

        private async void LockButton_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as key access: invert the current lock state and send that as the new
            // state.
            bool nextLocked = !mainWindow.ConferencePrivateLocked;
            await RunBusyAsync(nextLocked ? "Locking joining..." : "Reopening joining...", async () =>
            {
                PrivateConferenceClientResult result = await mainWindow.SetPrivateConferenceLockedAsync(nextLocked);
                if (!result.Success)
                    throw new InvalidOperationException(result.Message);
                SetStatusMessage(nextLocked ? "Joining is locked. Existing participants remain connected." : "Joining is open again.", false);
                RefreshFromMainWindow();
            });
        }

        private void CopyGeneratedKey_Click(object sender, RoutedEventArgs e)
        {
            // The key is read from MainWindow rather than from the displayed text box.
            string key = mainWindow.ConferencePrivateJoinKey;
            if (string.IsNullOrWhiteSpace(key))
            {
                SetStatusMessage("Enable key access before copying a join key.", true);
                return;
            }
            try
            {
                Clipboard.SetText(key);
                SetStatusMessage("Conference key copied to the clipboard.", false);
            }
            catch (Exception ex)
            {
                SetStatusMessage("Clipboard could not be updated: " + ex.GetBaseException().Message, true);
            }
        }

        private async void CloseConferenceButton_Click(object sender, RoutedEventArgs e)
        {
            // No is the default answer; any result other than Yes leaves the conference running.
            MessageBoxResult choice = RczMessageBox.Show(this,
                "End this conference for every participant?\n\nThis closes the session immediately and invalidates conference access.",
                "End Conference",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (choice != MessageBoxResult.Yes)
            {
                SetStatusMessage("Conference remains active.", false);
                return;
            }
            await RunBusyAsync("Ending conference for everyone...", async () =>
            {
                PrivateConferenceClientResult result = await mainWindow.ClosePrivateConferenceAsync();
                if (!result.Success)
                    throw new InvalidOperationException(result.Message);
                SetStatusMessage("Conference ended.", false);
                RefreshFromMainWindow();
            });
        }

        private async void LeaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A host leaving is treated as ending the conference, with its confirmation prompt;
            // the async handler is started without being awaited.
            if (mainWindow.ConferencePrivateSessionIsHost)
            {
                CloseConferenceButton_Click(sender, e);
                return;
            }

            await RunBusyAsync("Leaving conference...", async () =>
            {
                // No result is checked here, so only an exception from the leave call is reported
                // as an error.
                await mainWindow.LeavePrivateConferenceAsync();
                SetStatusMessage("Conference left.", false);
                RefreshFromMainWindow();
            });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void HeaderDragRegion_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;
            // A double-click on the header toggles between maximized and normal instead of
            // dragging.
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                return;
            }
            // DragMove throws when the left button is no longer pressed by the time it runs; such
            // errors are ignored.
            try { DragMove(); } catch { }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape does nothing while busy; the explicit close button has no such check.
            if (e.Key == Key.Escape && !busy)
            {
                Close();
                e.Handled = true;
            }
        }

        private void SetStatusMessage(string message, bool error)
        {
            // A blank message falls back to "Ready."; both the error and normal colours go through
            // the skin's colour adaptation.
            StatusText.Text = string.IsNullOrWhiteSpace(message) ? "Ready." : message;
            StatusText.Foreground = new SolidColorBrush(error
                ? RczSkinManager.AdaptColor(Color.FromRgb(255, 104, 170))
                : RczSkinManager.AdaptColor(Color.FromRgb(152, 182, 194)));
        }

        /// <summary>
        /// Only one action runs at a time: a call made while busy is dropped silently, without a
        /// status message. Busy is set before the refresh so all action buttons are disabled for
        /// the whole await. GetBaseException shows the innermost error message, and finally
        /// re-enables the controls after success or failure.
        /// </summary>
        private async Task RunBusyAsync(string message, Func<Task> work)
        {
            if (busy)
                return;
            busy = true;
            SetStatusMessage(message, false);
            RefreshFromMainWindow();
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                SetStatusMessage(ex.GetBaseException().Message, true);
                SystemSounds.Exclamation.Play();
            }
            finally
            {
                busy = false;
                RefreshFromMainWindow();
            }
        }
    }
}
