/*
 * Builds the pages of the settings window and wires their controls to the owning MainWindow. It
 * covers the Particle Studio color, slider, choice, intensity and layer controls, the Friends
 * dashboard, the Account page and the tab switcher. Each page is built fresh into
 * contentHost.Content from the owner's current fields. Particle handlers change owner state,
 * usually save settings, and then rebuild the custom particles tab so it shows the new state. The
 * row builders take an apply callback that writes the value, an optional preview for live display,
 * and a commit that persists it. SelectSettingsTab drops the old FX and particle control
 * references before it builds the chosen page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MessageBox = System.Windows.MessageBox;
namespace ObneBex
{
    public partial class MainWindow : Window
    {
        private sealed partial class SettingsWindowContext
        {
            /// <summary>
            /// Builds the whole Particle Studio tab again and swaps it in as the window content.
            /// Controls from the previous build are discarded, so any reference captured from them
            /// is stale after this call. Handlers call it last, after state is changed and saved,
            /// so the rebuilt tab reads the final values.
            /// </summary>
            internal void RefreshCustomParticlesTab()
            {
                contentHost.Content = BuildCustomParticlesTab();
            }

            /// <summary>
            /// Shows a WinForms color dialog that starts on the current color. On OK it passes the
            /// picked color to apply as an opaque "#FFRRGGBB" string, then runs commit, then
            /// rebuilds the tab. Cancel leaves everything unchanged. Any exception is logged and
            /// not rethrown, so a failed picker never breaks the settings window.
            /// </summary>
            internal void PickCustomParticleColor(Color current, Action<string> apply, Action commit)
            {
                try
                {
                    using (var dialog = new System.Windows.Forms.ColorDialog())
                    {
                        dialog.FullOpen = true;
                        dialog.AnyColor = true;
                        // Only R, G and B are carried into the dialog; the alpha of current is
                        // dropped because the dialog has no alpha channel.
                        dialog.Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B);
                        // The WinForms dialog needs an IWin32Window owner. The settings window's
                        // native handle is wrapped for that, so the dialog opens modal over the
                        // settings window rather than unowned.
                        IntPtr ownerHandle = new System.Windows.Interop.WindowInteropHelper(settingsWindow).Handle;
                        System.Windows.Forms.IWin32Window dialogOwner = new CustomParticleColorDialogOwner(ownerHandle);
                        if (dialog.ShowDialog(dialogOwner) == System.Windows.Forms.DialogResult.OK)
                        {
                            // Alpha is fixed at FF, and each channel is written as two uppercase
                            // hex digits. For example, R=255, G=128, B=0 gives "#FFFF8000".
                            apply(string.Format("#FF{0:X2}{1:X2}{2:X2}", dialog.Color.R, dialog.Color.G, dialog.Color.B));
                            commit();
                            RefreshCustomParticlesTab();
                        }
                    }
                }
                catch (Exception ex) { AppLogger.Error("Particle Studio color picker failed.", ex); }
            }

            /// <summary>
            /// Appends an uppercased label, an optional help note, a slider and a bold value line
            /// to host. Each value change calls apply, refreshes the value text through format,
            /// then calls preview, so dragging gives live feedback. Commit runs only on mouse-up,
            /// key-up or loss of focus. One edit can therefore commit more than once, for example
            /// key-up followed by a focus change, so commit must tolerate repeats.
            /// </summary>
            internal void AddCustomParticleSlider(StackPanel host, string label, string help, double value, double minimum, double maximum, double tick, Func<double, string> format, Action<double> apply, Action preview, Action commit)
            {
                host.Children.Add(CreateSectionLabel(label.ToUpperInvariant()));
                if (!string.IsNullOrWhiteSpace(help)) host.Children.Add(CreateNoteText(help));
                // The slider is created with value and then given the real range. Value is set
                // again after Minimum and Maximum because WPF coerces Value into the current
                // range. A value outside the slider's first range would otherwise stay clamped.
                Slider slider = CreatePercentSlider(value);
                slider.Minimum = minimum; slider.Maximum = maximum; slider.Value = value;
                // A tick of zero or less leaves the slider continuous. With a positive tick the
                // value snaps to the nearest tick. For example, with minimum 0 and tick 0.25, a
                // drag to 0.6 lands on 0.5.
                if (tick > 0) { slider.TickFrequency = tick; slider.IsSnapToTickEnabled = true; }
                TextBlock valueText = CreateNoteText(format(value));
                valueText.FontWeight = FontWeights.SemiBold;
                host.Children.Add(slider); host.Children.Add(valueText);
                // These handlers are attached only after the initial value is set, so building the
                // row does not call apply, preview or commit. Apply runs before preview, so a
                // preview that reads the owner's state already sees the new value.
                slider.ValueChanged += (_, __) => { apply(slider.Value); valueText.Text = format(slider.Value); preview(); };
                slider.PreviewMouseLeftButtonUp += (_, __) => commit();
                slider.PreviewKeyUp += (_, __) => commit();
                slider.LostKeyboardFocus += (_, __) => commit();
            }

            /// <summary>
            /// Appends a labelled combo box filled from items and selects the entry equal to
            /// selected. A pick calls apply and then commit at once, because a discrete choice has
            /// no drag phase to wait out.
            /// </summary>
            internal void AddCustomParticleChoice(StackPanel host, string label, string help, string[] items, string selected, Action<string> apply, Action commit)
            {
                host.Children.Add(CreateSectionLabel(label.ToUpperInvariant()));
                if (!string.IsNullOrWhiteSpace(help)) host.Children.Add(CreateNoteText(help));
                var combo = CreateSettingsComboBox();
                foreach (string item in items) combo.Items.Add(item);
                combo.SelectedItem = selected;
                // When selected is not among items, the first item is shown instead. This fallback
                // only changes what is displayed: the handler is attached later, so apply is not
                // called for it.
                if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
                host.Children.Add(combo);
                combo.SelectionChanged += (_, __) =>
                {
                    // A null or blank selection is ignored, so clearing the combo never writes an
                    // empty value.
                    string value = combo.SelectedItem as string; if (string.IsNullOrWhiteSpace(value)) return;
                    apply(value); commit();
                };
            }
            /// <summary>
            /// Adds a QUICK INTENSITY row of four preset buttons. A click looks up that button's
            /// tag in the profile table that owner.CustomParticleFxProfiles returns at click time.
            /// On a match it passes the whole number array to apply, then commits, rebuilds the tab
            /// and shows a summary.
            /// </summary>
            internal void AddQuickIntensityButtons(StackPanel host, Action<double[]> apply, Action commit)
            {
                void ApplyProfile(string tag, Dictionary<string, double[]> profiles)
                {
                    try
                    {
                        // A tag missing from the table shows a warning and plays the error sound.
                        // Nothing is applied or committed.
                        if (!profiles.ContainsKey(tag))
                        {
                            MessageBox.Show("Unknown Particle Studio intensity '" + (tag ?? string.Empty) + "'.", "Particle Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
                            owner.PlayErrorSound();
                            return;
                        }
                        double[] values = profiles[tag];
                        apply(values);
                        commit();
                        // A failed rebuild is ignored here, so the summary box still appears after
                        // the values were applied and committed.
                        try { RefreshCustomParticlesTab(); } catch { }
                        try
                        {
                            // The summary reads indexes 0, 4 and 7 of the profile array, so a
                            // profile needs at least eight entries for the box to appear. A
                            // shorter array throws inside this try and the empty catch skips the
                            // box, although the values were already applied. Formatting gives
                            // three decimals for speed and one for the rates; for example 0.75
                            // shows as "0.750" and 12 as "12.0".
                            MessageBox.Show("Applied " + tag + " to Particle Render Pro.\nSpeed " + values[0].ToString("0.000") + ", Particles " + values[4].ToString("0.0") + " / sec, Beams " + values[7].ToString("0.0") + " / sec.", "Particle Render Pro - " + owner.T("diagnostic_done", "Done"), MessageBoxButton.OK, MessageBoxImage.Information);
                            owner.PlayButtonClickSound();
                        }
                        catch { }
                    }
                    catch (Exception ex) { owner.LogSafe("particle_ui_profile_apply_" + tag, ex); }
                }

                host.Children.Add(CreateSectionLabel("QUICK INTENSITY"));
                var buttons = new WrapPanel { Margin = new Thickness(0,4,0,7) };
                foreach (string tag in new[] { "SUBTLE", "BALANCED", "INTENSE", "CINEMATIC" })
                {
                    Button profileButton = CreateActionButton(tag, false, 100, 29); profileButton.Margin = new Thickness(0,0,6,5);
                    string currentProfile = tag;
                    // The profile table is fetched on every click, not once when the row is built,
                    // so the buttons use the owner's current profiles. A successful apply plays a
                    // second click sound after the summary box.
                    profileButton.Click += (_, __) => { try { owner.PlayButtonClickSound(); ApplyProfile(currentProfile, owner.CustomParticleFxProfiles()); } catch (Exception ex) { owner.LogSafe("particle_ui_profile_click_" + currentProfile, ex); } };
                    buttons.Children.Add(profileButton);
                }
                host.Children.Add(buttons);
            }
            /// <summary>
            /// Flips the custom particle system and always switches the custom image flag off.
            /// Turning the system on makes sure the master FX switch is on, and turning it off
            /// clears the custom particle layer. Both flags are set before
            /// ConfigureProfessionalFxRenderer so the renderer is configured from the new values.
            /// Only then are settings saved and the tab rebuilt.
            /// </summary>
            internal void ToggleCustomParticleSystem_Click(object sender, RoutedEventArgs args)
            {
                owner.PlayButtonClickSound(); bool next = !owner.customParticleSystemEnabled; owner.customParticleSystemEnabled = next; owner.customParticleImageEnabled = false;
                if (next) owner.EnsureCustomParticleFxMasterEnabled(); else owner.ClearCustomParticleLayerParticles(0);
                owner.ConfigureProfessionalFxRenderer(); owner.SaveSettings(); RefreshCustomParticlesTab();
            }
            /// <summary>
            /// Asks the owner to put the image creator into the opposite of its current state. A
            /// false result plays the error sound. The status text is shown whether the change
            /// succeeded or not, and the tab is rebuilt either way.
            /// </summary>
            internal void ToggleCustomImageCreator_Click(object sender, RoutedEventArgs args)
            {
                owner.PlayButtonClickSound(); bool next = !owner.IsCustomParticleImageCreatorActive();
                if (!owner.SetCustomParticleImageCreatorActive(next, out string status)) owner.PlayErrorSound();
                owner.AddClientStatusMessage(status); RefreshCustomParticlesTab();
            }
            internal void StopCustomImageLayers_Click(object sender, RoutedEventArgs args)
            {
                // Switches the image creator off and ignores its status, then stops every preset
                // layer. As the message says, regular particles and Favorites are not touched.
                owner.PlayButtonClickSound(); owner.SetCustomParticleImageCreatorActive(false, out _); owner.StopAllCustomParticlePresets(); owner.AddClientStatusMessage("Custom Image and preset-image layers stopped. Regular particles and Favorites were left unchanged."); RefreshCustomParticlesTab();
            }
            internal void StopAllStudioLayers_Click(object sender, RoutedEventArgs args)
            {
                // Stops every Particle Studio layer through the owner, reports it and rebuilds the
                // tab.
                owner.PlayButtonClickSound(); owner.StopAllCustomParticleStudioLayers(); owner.AddClientStatusMessage("Particle Studio stopped all layers."); RefreshCustomParticlesTab();
            }
            /// <summary>
            /// Lets the user pick one existing image file and hands its path to the owner's
            /// importer. On success the tuning target is set to "CUSTOM IMAGE" and saved before the
            /// tab is rebuilt, so the tab opens on the imported layer. On failure only the error
            /// sound and the message appear, with no rebuild. Cancelling the dialog does nothing.
            /// </summary>
            internal void ImportCustomParticleImage_Click(object sender, RoutedEventArgs args)
            {
                var openDialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose a particle image", Filter = "Particle Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files|*.*", CheckFileExists = true, Multiselect = false };
                if (openDialog.ShowDialog(settingsWindow) == true)
                {
                    if (owner.ImportCustomParticleImageToCreatorLayer(openDialog.FileName, out string message))
                    {
                        owner.customParticleCreatorTuningTarget = "CUSTOM IMAGE"; owner.SaveSettings(); owner.AddClientStatusMessage(message); RefreshCustomParticlesTab();
                    }
                    else
                    {
                        owner.PlayErrorSound();
                        owner.AddClientStatusMessage(message);
                    }
                }
            }
            internal void CustomImageCreatorToggle_Click(object sender, RoutedEventArgs args)
            {
                // Performs the same toggle as ToggleCustomImageCreator_Click: flip the creator,
                // play the error sound on a failed change, show the status and rebuild the tab.
                owner.PlayButtonClickSound(); bool next = !owner.IsCustomParticleImageCreatorActive();
                if (!owner.SetCustomParticleImageCreatorActive(next, out string status)) owner.PlayErrorSound();
                owner.AddClientStatusMessage(status); RefreshCustomParticlesTab();
            }
            internal void ClearCustomImage_Click(object sender, RoutedEventArgs args)
            {
                // Clears only the image creator layer. As the message says, presets, Favorites and
                // regular particles are not touched.
                owner.PlayButtonClickSound(); owner.ClearCustomParticleImageCreatorLayer(); owner.AddClientStatusMessage("Custom image cleared. Presets, Favorites and Regular particles were left alone."); RefreshCustomParticlesTab();
            }
            internal void PickPrimaryTint_Click(object sender, RoutedEventArgs args)
            {
                // Starts the picker on the stored primary tint, or on white if the stored hex does
                // not parse. The picked hex goes into customParticleTintHex, and OnTintChanged
                // acts as the commit.
                PickCustomParticleColor(owner.ParseCustomParticleTintColor(owner.customParticleTintHex, Colors.White), v => owner.customParticleTintHex = v, () => owner.OnTintChanged());
            }
            internal void PickSecondaryTint_Click(object sender, RoutedEventArgs args)
            {
                // Does the same for the secondary tint. The fallback here is the fixed RGB color
                // built on this line, not white.
                PickCustomParticleColor(owner.ParseCustomParticleTintColor(owner.customParticleSecondaryTintHex, Color.FromRgb(181,124,255)), v => owner.customParticleSecondaryTintHex = v, () => owner.OnTintChanged());
            }
            /// <summary>
            /// Builds the Friends page from the owner's friend list, online set and pending
            /// requests as they are at build time. Counts and lists on the page are a snapshot and
            /// only change when the page is built again. The page stacks, in order, the stat tiles,
            /// the notification and filter cards, the message and invite card, the requests card
            /// and a button that opens the full friends window.
            /// </summary>
            internal UIElement BuildFriendsTab()
            {
                var panel = new StackPanel { Margin = new Thickness(5) };
                panel.Children.Add(CreateHeading("FRIENDS DASHBOARD"));
                panel.Children.Add(CreateNoteText("Manage friends, invites, pending requests, and online/offline notifications."));

                // Five columns: three equal star columns for the tiles, with 8-pixel gap columns
                // at 1 and 3. That is why the tiles go into columns 0, 2 and 4.
                var statsGrid = new System.Windows.Controls.Grid { Margin = new Thickness(0,4,0,6) };
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var totalTile = CreateFriendStatTile("TOTAL FRIENDS", owner.friendNames.Count.ToString(), cyanBrush);
                var onlineTile = CreateFriendStatTile("ONLINE NOW", owner.onlineFriends.Count.ToString(), greenBrush);
                // The pending tile uses the pink accent only while at least one request is
                // waiting, and the soft text brush otherwise.
                var pendingTile = CreateFriendStatTile("PENDING", owner.pendingFriendRequests.Count.ToString(), owner.pendingFriendRequests.Count > 0 ? pinkBrush : softTextBrush);
                System.Windows.Controls.Grid.SetColumn(totalTile, 0);
                System.Windows.Controls.Grid.SetColumn(onlineTile, 2);
                System.Windows.Controls.Grid.SetColumn(pendingTile, 4);
                statsGrid.Children.Add(totalTile); statsGrid.Children.Add(onlineTile); statsGrid.Children.Add(pendingTile);
                panel.Children.Add(statsGrid);

                var settingsGrid = new System.Windows.Controls.Grid { Margin = new Thickness(0,0,0,8) };
                settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Border notificationsCard = CreateFriendCard("FRIEND NOTIFICATIONS", "Show a popup when a friend comes online or goes offline.", owner.friendActivityNotificationsEnabled ? greenBrush : pinkBrush);
                StackPanel notificationStack = notificationsCard.Child as StackPanel;
                // The selection is set before SelectionChanged is attached, so building the page
                // does not save settings or post a status message.
                friendNotificationComboBox = CreateSettingsComboBox();
                friendNotificationComboBox.Items.Add("Notifications ON");
                friendNotificationComboBox.Items.Add("Notifications OFF");
                friendNotificationComboBox.SelectedItem = owner.friendActivityNotificationsEnabled ? "Notifications ON" : "Notifications OFF";
                friendNotificationComboBox.Margin = new Thickness(0,6,0,0);
                notificationStack.Children.Add(friendNotificationComboBox);
                friendNotificationComboBox.SelectionChanged += FriendNotificationComboBox_SelectionChanged;

                Border filterCard = CreateFriendCard("FRIEND LIST FILTER", "Choose which friends or requests to focus on.", cyanBrush);
                StackPanel filterStack = filterCard.Child as StackPanel;
                // The filter always starts on "Show All Friends" when the page is built; the
                // previous choice is not restored.
                friendFilterComboBox = CreateSettingsComboBox();
                friendFilterComboBox.Items.Add("Show All Friends");
                friendFilterComboBox.Items.Add("Show Online Only");
                friendFilterComboBox.Items.Add("Show Offline Only");
                friendFilterComboBox.Items.Add("Show Pending Requests");
                friendFilterComboBox.SelectedIndex = 0;
                friendFilterComboBox.Margin = new Thickness(0,6,0,0);
                filterStack.Children.Add(friendFilterComboBox);

                System.Windows.Controls.Grid.SetColumn(notificationsCard, 0);
                System.Windows.Controls.Grid.SetColumn(filterCard, 2);
                settingsGrid.Children.Add(notificationsCard);
                settingsGrid.Children.Add(filterCard);
                panel.Children.Add(settingsGrid);

                // One-button flow: friend list dropdown + one action dropdown + one run button.
                Border actionsCard = CreateFriendCard("MESSAGE AND INVITE", "Select a friend, then choose what you want to do.", greenBrush);
                StackPanel actionsStack = actionsCard.Child as StackPanel;

                ComboBox friendSelectComboBox = CreateSettingsComboBox();
                friendSelectComboBox.Margin = new Thickness(0,6,0,6);
                List<string> friendItems = new List<string>();
                // Each entry is the friend's name behind an online or offline marker taken from
                // onlineFriends. The run handler passes this prefixed text to
                // CleanTabAlertUsername to get the target name.
                for (int i = 0; i < owner.friendNames.Count; i++)
                {
                    string friendName = owner.friendNames[i];
                    string prefix = owner.onlineFriends.Contains(friendName) ? "🟢 ONLINE  •  " : "⚫ OFFLINE  •  ";
                    friendItems.Add(prefix + friendName);
                }
                // A placeholder keeps an empty list selectable at index 0. The run handler checks
                // for this text and refuses it.
                if (friendItems.Count == 0) friendItems.Add("No friends yet");
                friendSelectComboBox.ItemsSource = friendItems;
                friendSelectComboBox.SelectedIndex = 0;
                actionsStack.Children.Add(friendSelectComboBox);

                var selectedActionGrid = new System.Windows.Controls.Grid();
                selectedActionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                selectedActionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                selectedActionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(138) });

                friendInviteActionComboBox = CreateSettingsComboBox();
                friendInviteActionComboBox.Items.Add("Private Message");
                friendInviteActionComboBox.Items.Add("Invite To Private Room");
                friendInviteActionComboBox.Items.Add("Remove Friend");
                friendInviteActionComboBox.SelectedIndex = 0;
                System.Windows.Controls.Grid.SetColumn(friendInviteActionComboBox, 0);
                selectedActionGrid.Children.Add(friendInviteActionComboBox);

                Button runActionButton = CreateActionButton("RUN ACTION", false, 130, 30);
                System.Windows.Controls.Grid.SetColumn(runActionButton, 2);
                selectedActionGrid.Children.Add(runActionButton);

                actionsStack.Children.Add(selectedActionGrid);

                // The checks run in order: there must be friends, the selection must be real and
                // not the placeholder, and the cleaned name must not be the placeholder either.
                // Then the action decides. Remove goes to the owner. Invite needs a room and a
                // connection. Any other action, including none selected, opens a private message
                // window. Exceptions are logged, not shown.
                runActionButton.Click += async (_, __) =>
                {
                    try
                    {
                        owner.PlayButtonClickSound();
                        if (owner.friendNames.Count == 0)
                        {
                            owner.AddClientStatusMessage("Add a friend first.");
                            return;
                        }

                        string selectedRaw = friendSelectComboBox.SelectedItem as string;
                        if (string.IsNullOrWhiteSpace(selectedRaw) || string.Equals(selectedRaw, "No friends yet", StringComparison.OrdinalIgnoreCase))
                        {
                            owner.AddClientStatusMessage("Select a friend first.");
                            return;
                        }

                        string target = CleanTabAlertUsername(selectedRaw);
                        if (string.Equals(target, "No friends yet", StringComparison.OrdinalIgnoreCase))
                        {
                            owner.AddClientStatusMessage("Select a friend first.");
                            return;
                        }

                        // A null action matches neither comparison below, so it falls through to
                        // opening a private message.
                        string action = friendInviteActionComboBox.SelectedItem as string;

                        if (string.Equals(action, "Remove Friend", StringComparison.OrdinalIgnoreCase))
                        {
                            owner.RemoveFriendFromSelector(target);
                            return;
                        }

                        if (string.Equals(action, "Invite To Private Room", StringComparison.OrdinalIgnoreCase))
                        {
                            // An invite needs a joined room, meaning a non-blank room name and an
                            // active connection. Otherwise the user is told to join one and
                            // nothing is sent.
                            if (string.IsNullOrWhiteSpace(owner.roomName) || !owner.isConnected)
                            {
                                owner.AddClientStatusMessage("Join a room first before inviting.");
                                return;
                            }

                            // The invite goes through the normal chat send path as a "/invite"
                            // command. Writing it into MessageInput replaces whatever the user had
                            // typed there. The confirmation is posted once SendMessage completes,
                            // whatever the server answers.
                            string invite = "/invite " + target;
                            owner.MessageInput.Text = invite;
                            await owner.SendMessage();
                            owner.AddClientStatusMessage("Invite sent to " + target + ".");
                            return;
                        }

                        owner.OpenPrivateMessageWindow(target);
                        owner.AddClientStatusMessage("Private message window opened for " + target + ".");
                    }
                    catch (Exception ex) { owner.LogSafe("friend_action_button", ex); }
                };

                panel.Children.Add(actionsCard);
                // Request add/refresh + accept/decline area.
                Border requestsCard = CreateFriendCard("FRIEND REQUESTS", "Send friend requests, refresh friend status, and accept or decline requests.", pinkBrush);
                StackPanel requestsStack = requestsCard.Child as StackPanel;

                var requestTopGrid = new System.Windows.Controls.Grid { Margin = new Thickness(0,6,0,7) };
                requestTopGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                requestTopGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                requestTopGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
                requestTopGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                requestTopGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(98) });

                // Each build replaces the owner's addFriendTextBox with a new box, so the owner's
                // add handler works on the box of the page now shown.
                owner.addFriendTextBox = owner.CreateFriendTextBox();
                owner.addFriendTextBox.Height = 30;
                owner.addFriendTextBox.ToolTip = "Enter a registered username to add.";
                System.Windows.Controls.Grid.SetColumn(owner.addFriendTextBox, 0);
                requestTopGrid.Children.Add(owner.addFriendTextBox);

                Button addButton = CreateActionButton("ADD", false, 108, 30);
                System.Windows.Controls.Grid.SetColumn(addButton, 2);
                requestTopGrid.Children.Add(addButton);

                Button refreshButton = CreateActionButton("REFRESH", true, 94, 30);
                System.Windows.Controls.Grid.SetColumn(refreshButton, 4);
                requestTopGrid.Children.Add(refreshButton);

                requestsStack.Children.Add(requestTopGrid);
                addButton.Click += owner.AddFriendButton_Click;
                refreshButton.Click += owner.RefreshFriendsButton_Click;

                // Pending entries are shown with a "⚡ " prefix, and a placeholder fills an empty
                // list so index 0 is always valid.
                ComboBox pendingComboBox = CreateSettingsComboBox();
                pendingComboBox.Margin = new Thickness(0,0,0,7);
                List<string> pendingItems = new List<string>();
                for (int i = 0; i < owner.pendingFriendRequests.Count; i++)
                    pendingItems.Add("⚡ " + owner.pendingFriendRequests[i]);
                if (pendingItems.Count == 0) pendingItems.Add("No pending requests");
                pendingComboBox.ItemsSource = pendingItems;
                pendingComboBox.SelectedIndex = 0;
                requestsStack.Children.Add(pendingComboBox);

                var responseGrid = new System.Windows.Controls.Grid();
                responseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                responseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                responseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Button acceptButton = CreateActionButton("ACCEPT REQUEST", false, 150, 30);
                Button declineButton = CreateActionButton("DECLINE REQUEST", true, 150, 30);
                System.Windows.Controls.Grid.SetColumn(acceptButton, 0);
                System.Windows.Controls.Grid.SetColumn(declineButton, 2);
                responseGrid.Children.Add(acceptButton);
                responseGrid.Children.Add(declineButton);
                requestsStack.Children.Add(responseGrid);

                // Refuses a blank selection or the placeholder. Otherwise
                // ApplyFriendRequestResponse receives the combo text as shown, prefix included,
                // with true to accept.
                acceptButton.Click += async (_, __) =>
                {
                    try
                    {
                        owner.PlayButtonClickSound();
                        string username = pendingComboBox.SelectedItem as string;
                        if (string.IsNullOrWhiteSpace(username) || string.Equals(username, "No pending requests", StringComparison.OrdinalIgnoreCase))
                        {
                            owner.AddClientStatusMessage("No pending friend request selected.");
                            return;
                        }
                        await owner.ApplyFriendRequestResponse(username, true);
                    }
                    catch (Exception ex) { owner.LogSafe("controls_accept_friend_request", ex); }
                };

                // Mirrors the accept handler, with the same checks, but passes false to decline.
                declineButton.Click += async (_, __) =>
                {
                    try
                    {
                        owner.PlayButtonClickSound();
                        string username = pendingComboBox.SelectedItem as string;
                        if (string.IsNullOrWhiteSpace(username) || string.Equals(username, "No pending requests", StringComparison.OrdinalIgnoreCase))
                        {
                            owner.AddClientStatusMessage("No pending friend request selected.");
                            return;
                        }
                        await owner.ApplyFriendRequestResponse(username, false);
                    }
                    catch (Exception ex) { owner.LogSafe("controls_decline_friend_request", ex); }
                };

                panel.Children.Add(requestsCard);

                // This button opens the full friends window through the owner's handler.
                Button refreshButtonBottom = CreateActionButton("OPEN FULL FRIEND WINDOW", false, 220, 30);
                refreshButtonBottom.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                refreshButtonBottom.Margin = new Thickness(0,0,0,6);
                refreshButtonBottom.Click += owner.OpenFriendsWindowButton_Click;
                panel.Children.Add(refreshButtonBottom);

                panel.Children.Add(CreateNoteText("Online/offline popups appear in the bottom-right corner when activity notifications are ON. Refresh pulls the latest friend status from the server."));
                return panel;
            }
            /// <summary>
            /// Returns a rounded, accent-bordered card whose Child is a StackPanel holding the
            /// title and an optional body note. The Friends page casts Child back to StackPanel to
            /// append controls, so the child type must stay a StackPanel. The glow uses the
            /// secondary skin accent only when accent is the pinkBrush instance itself; any other
            /// brush gets the primary accent.
            /// </summary>
            internal Border CreateFriendCard(string title, string body, Brush accent)
            {
                var border = new Border
                {
                    Margin = new Thickness(0,0,0,8),
                    Padding = new Thickness(16,14,16,14),
                    Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(244,4,14,20))),
                    BorderBrush = accent,
                    BorderThickness = new Thickness(1.35),
                    CornerRadius = new CornerRadius(9),
                    Effect = new DropShadowEffect { Color = accent == pinkBrush ? RczSkinManager.CurrentAccentSecondaryColor : RczSkinManager.CurrentUiAccentColor, BlurRadius = 10, ShadowDepth = 0, Opacity = .30 }
                };

                var stack = new StackPanel();
                var heading = new TextBlock { Text = title, Foreground = accent, FontSize = 14.5, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(0,0,0,3) };
                stack.Children.Add(heading);
                // A blank body leaves the card with just its heading, and the body's default
                // margin is removed so it sits right under the title.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    var text = CreateNoteText(body);
                    text.Margin = new Thickness(0);
                    stack.Children.Add(text);
                }
                border.Child = stack;
                return border;
            }
            /// <summary>
            /// Returns a small bordered tile with the title in soft text above the value in large
            /// accent text. Unlike the cards it has no glow effect.
            /// </summary>
            internal Border CreateFriendStatTile(string title, string value, Brush accent)
            {
                var border = new Border
                {
                    Margin = new Thickness(0,0,0,8),
                    Padding = new Thickness(14,11,14,11),
                    Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(236,5,16,22))),
                    BorderBrush = accent,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8)
                };
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = title, Foreground = softTextBrush, FontSize = 10, FontWeight = FontWeights.Bold });
                stack.Children.Add(new TextBlock { Text = value, Foreground = accent, FontSize = 16, FontWeight = FontWeights.ExtraBold, Margin = new Thickness(0,2,0,0) });
                border.Child = stack;
                return border;
            }
            /// <summary>
            /// Turns notifications on only when the selection equals "Notifications ON", ignoring
            /// case; anything else, including no selection, turns them off. The setting is saved
            /// before any other step. Turning it off also closes any friend toast that is already
            /// showing.
            /// </summary>
            internal void FriendNotificationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
            {
                try
                {
                    string selected = friendNotificationComboBox.SelectedItem as string;
                    owner.friendActivityNotificationsEnabled = string.Equals(selected, "Notifications ON", StringComparison.OrdinalIgnoreCase);
                    owner.SaveSettings();
                    if (owner.friendActivityNotificationsEnabled)
                        owner.AddClientStatusMessage("Friend sign-in/sign-off popups enabled.");
                    else
                    {
                        owner.CloseFriendActivityToast();
                        owner.AddClientStatusMessage("Friend sign-in/sign-off popups disabled.");
                    }
                }
                catch (Exception ex) { AppLogger.Error("CreateFriendStatTile failed.", ex); }
            }
            /// <summary>
            /// Reloads the saved login settings first, so the status lines read fresh values. Saved
            /// login shows Enabled only when the remember flag is set and a non-blank token is
            /// stored. The update row is built only for users the owner allows to use the update
            /// system; everyone else sees an access note.
            /// </summary>
            internal UIElement BuildAccountTab()
            {
                var panel = new StackPanel { Margin = new Thickness(5) };
                panel.Children.Add(CreateHeading("ACCOUNT"));

                owner.LoadAccountLoginSettings();
                panel.Children.Add(CreateNoteText("Username: " + (string.IsNullOrWhiteSpace(owner.username) ? "Not logged in" : owner.username)));
                panel.Children.Add(CreateNoteText("Room: " + (string.IsNullOrWhiteSpace(owner.roomName) ? "Not joined" : owner.roomName)));
                panel.Children.Add(CreateNoteText("Account login: " + (owner.HasActiveAccountLogin() ? "Verified locally" : "Not verified in this session")));
                panel.Children.Add(CreateNoteText("Saved login: " + (owner.rememberAccountPassword && !string.IsNullOrWhiteSpace(owner.rememberedAccountToken) ? "Enabled" : "Disabled")));
                panel.Children.Add(CreateNoteText("Token status: " + owner.GetAccountTokenStatusText()));
                Button DeleteAccountButton = CreateActionButton("DELETE ACCOUNT", true, 145, 30);
                DeleteAccountButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                DeleteAccountButton.Margin = new Thickness(0,5,0,8);
                DeleteAccountButton.Click += owner.DeleteAccountButton_Click;
                panel.Children.Add(DeleteAccountButton);

                panel.Children.Add(CreateSectionLabel("CLIENT UPDATES"));

                if (owner.CanCurrentUserUseUpdateSystem())
                {
                    var updateRow = new System.Windows.Controls.Grid();
                    updateRow.Margin = new Thickness(0, 6, 0, 0);
                    updateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    updateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });

                    var updateStatusText = CreateNoteText("Current version: " + CurrentClientVersion);
                    updateStatusText.Margin = new Thickness(0, 8, 18, 0);
                    updateStatusText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    System.Windows.Controls.Grid.SetColumn(updateStatusText, 0);
                    updateRow.Children.Add(updateStatusText);

                    var checkUpdatesButton = CreateActionButton("CHECK UPDATES", false, 150, 36);
                    System.Windows.Controls.Grid.SetColumn(checkUpdatesButton, 1);
                    updateRow.Children.Add(checkUpdatesButton);

                    // The page's button and status line are the ones CheckUpdatesButton_Click
                    // works on: the signed update check, then the update window or a result box.
                    owner.checkUpdatesButton = checkUpdatesButton;
                    // The status line starts with the client's current version and sits beside the
                    // button in the row's star column.
                    owner.updateStatusText = updateStatusText;
                    checkUpdatesButton.Click += owner.CheckUpdatesButton_Click;

                    panel.Children.Add(updateRow);
                }
                else
                {
                    panel.Children.Add(CreateNoteText("Premium or Admin access is required to use the update system."));
                }
                return panel;
            }
            /// <summary>
            /// Restyles every tab button, marking as active the one whose key matches tabName,
            /// ignoring case. It then clears the control references and builds the matching page.
            /// </summary>
            internal void SelectSettingsTab(string tabName)
            {
                foreach (var pair in tabButtons) ApplyTabButtonStyle(pair.Value, string.Equals(pair.Key, tabName, StringComparison.OrdinalIgnoreCase));
                // The FX page controls and the particle sliders are cleared on every switch, the
                // first one when the window opens included: other pages change those settings
                // live (Particle Studio turns the master FX on, FX presets set the multipliers),
                // so SAVE applies them only while their page is shown. They stay null until the
                // module that owns them is built.
                fxMasterComboBox = null;
                fxPresetComboBox = null;
                fxReaperPulseCheckBox = null;
                fxScanLineCheckBox = null;
                fxEnergySweepCheckBox = null;
                fxEmberWindCheckBox = null;
                fxMainShineCheckBox = null;
                fxFrameGlowCheckBox = null;
                fxGhostParticlesCheckBox = null;
                fxFloatingSparksCheckBox = null;
                fxCursorTrailCheckBox = null;
                fxClickBurstCheckBox = null;
                fxCursorGlowCheckBox = null;
                fxHeaderGlowCheckBox = null;
                fxWindowPulseCheckBox = null;
                particleSpeedSlider = null;
                particleAmountSlider = null;
                particleWindSlider = null;
                particleOpacitySlider = null;
                particleSizeSlider = null;

                // FXSETTINGS and GRAPHICS open the same graphics panel. Any name not listed here,
                // including an unknown one, opens the Account page.
                if (string.Equals(tabName, "SOUND", StringComparison.OrdinalIgnoreCase)) contentHost.Content = BuildSoundSettingsPanel();
                else if (string.Equals(tabName, "FXSETTINGS", StringComparison.OrdinalIgnoreCase) || string.Equals(tabName, "GRAPHICS", StringComparison.OrdinalIgnoreCase)) contentHost.Content = BuildGraphicsPanel();
                else if (string.Equals(tabName, "PARTICLES", StringComparison.OrdinalIgnoreCase)) contentHost.Content = BuildContent();
                else if (string.Equals(tabName, "CUSTOMPARTICLES", StringComparison.OrdinalIgnoreCase)) contentHost.Content = BuildCustomParticlesTab();
                else if (string.Equals(tabName, "FRIENDS", StringComparison.OrdinalIgnoreCase)) contentHost.Content = BuildFriendsTab();
                else contentHost.Content = BuildAccountTab();
                // The window FX are marked dirty after the page is swapped, so they are handled
                // again for the new content.
                owner.MarkGlobalWindowFxDirty();
            }
        }
    }
}
