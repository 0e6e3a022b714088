/*
 * Handles the creator identity, the creator's session password, and a set of settings-panel
 * helpers for the main window. IsCreatorName decides whether a name is one of a fixed set of
 * creator aliases. NormalizeCreatorLoginName, GetAdminDisplayName and
 * MessageStartsWithAdminDisplayName build on it to give a single login name, add the crown prefix
 * and split chat lines. The creator password is kept only in the protectedCreatorSessionPassword
 * field, in the form produced by AuthService.Protect; the save, restore and clear methods are the
 * only ones here that change it, and clearing also resets the creator verification flags. The
 * remaining methods copy effects flags into FxManager, repair combo-box hit testing in the visual
 * tree, select combo items by name, device number or text, and read the username and room fields
 * back into window state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObneBex.Services.Auth;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Cleans the text and removes every crown marker. It then collapses runs of spaces and
        /// compares the result, ignoring case, with a fixed list of aliases. The loop is needed
        /// because one Replace pass is not enough: three spaces become two, and a second pass makes
        /// them one. Blank input, or input that is blank after cleaning, is never a creator name.
        /// </summary>
        private bool IsCreatorName(string value)
        {
            try
            {
                value = CleanDisplayText(value);
                if (string.IsNullOrWhiteSpace(value))
                    return false;

                // The crown is removed before comparing, so a name already decorated by
                // GetAdminDisplayName still matches its alias.
                value = value.Replace("👑", "").Trim();
                while (value.Contains("  ")) value = value.Replace("  ", " ");

                return value.Equals("Vex Harlow", StringComparison.OrdinalIgnoreCase) ||
                       value.Equals("Vex_Harlow", StringComparison.OrdinalIgnoreCase) ||
                       value.Equals("VexHarlow", StringComparison.OrdinalIgnoreCase) ||
                       value.Equals("Vex", StringComparison.OrdinalIgnoreCase) ||
                       value.Equals("Corvin", StringComparison.OrdinalIgnoreCase) ||
                       value.Equals("emberfox77", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any exception counts the name as not a creator's. Callers therefore fall back to
                // ordinary-user handling instead of failing.
                AppLogger.Error("IsCreatorName failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Maps every creator alias to one canonical login name and returns any other name only
        /// cleaned. The input is cleaned here and again inside IsCreatorName, which gives the same
        /// result.
        /// </summary>
        private string NormalizeCreatorLoginName(string value)
        {
            try
            {
                string cleaned = CleanDisplayText(value);
                if (IsCreatorName(cleaned))
                    return "Vex Harlow";

                return cleaned;
            }
            catch (Exception ex)
            {
                AppLogger.Error("NormalizeCreatorLoginName failed.", ex);
                // On failure the name is still cleaned but not mapped to the canonical name, so
                // the caller gets the user's own text.
                return CleanDisplayText(value);
            }
        }

        /// <summary>
        /// Both the window's flag and the account authority's flag must be true. If either is
        /// false, or reading them throws, this returns false.
        /// </summary>
        private bool IsLocalCreatorAdmin()
        {
            try
            {
                return currentUserIsCreator && accountAuthority.CurrentUserIsCreator;
            }
            catch (Exception ex)
            {
                AppLogger.Error("IsLocalCreatorAdmin failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Falls back to the current username when the given name is blank after cleaning. Any
        /// crown is removed first and exactly one is added back for creator names, so calling this
        /// on its own output never produces two crowns. Unlike its neighbours it has no try/catch,
        /// so exceptions reach the caller.
        /// </summary>
        private string GetAdminDisplayName(string value)
        {
            value = CleanDisplayText(value);

            if (string.IsNullOrWhiteSpace(value))
                value = username;

            value = value.Replace("👑", "").Trim();

            if (IsCreatorName(value))
                return "👑 " + value;

            return value;
        }

        /// <summary>
        /// Splits a chat line into a leading admin name and the text after it. The local user's own
        /// display name followed by a colon is checked first. Then each fixed name is tried in the
        /// form "Name:" or "[Name]". All matching ignores case.
        /// </summary>
        private bool MessageStartsWithAdminDisplayName(string message, out string adminNamePart, out string restOfMessage)
        {
            adminNamePart = "";
            // These defaults are what the caller sees whenever the method returns false: an empty
            // name part and the whole message unchanged.
            restOfMessage = message;

            try
            {
                if (string.IsNullOrWhiteSpace(message))
                    return false;

                string localDisplayName = GetLocalChatDisplayName();

                if (!string.IsNullOrWhiteSpace(localDisplayName) &&
                    message.StartsWith(localDisplayName + ":", StringComparison.OrdinalIgnoreCase))
                {
                    adminNamePart = localDisplayName;
                    // The rest keeps any leading whitespace. For example "Me: hi" with local name
                    // "Me" gives " hi".
                    restOfMessage = message.Substring((localDisplayName + ":").Length);
                    return true;
                }

                string[] possibleNames =
                {
                    "👑 Vex Harlow",
                    "Vex Harlow",
                    "VexHarlow",
                    "Vex",
                    "Corvin",
                    "emberfox77"
                };

                foreach (string possible in possibleNames)
                {
                    if (message.StartsWith(possible + ":", StringComparison.OrdinalIgnoreCase))
                    {
                        // The name part is built from the list entry, not from the message text.
                        // Because matching ignores case, a lowercase prefix in the message still
                        // comes back in the list's spelling, with the crown added for creator
                        // aliases.
                        adminNamePart = GetAdminDisplayName(possible);
                        restOfMessage = message.Substring((possible + ":").Length);
                        return true;
                    }

                    // The bracket form needs no colon; the rest begins right after the closing
                    // bracket.
                    if (message.StartsWith("[" + possible + "]", StringComparison.OrdinalIgnoreCase))
                    {
                        adminNamePart = GetAdminDisplayName(possible);
                        restOfMessage = message.Substring(("[" + possible + "]").Length);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the out values keep the defaults set above, because each success
                // branch assigns them just before returning.
                AppLogger.Error("MessageStartsWithAdminDisplayName failed.", ex);
            }

            return false;
        }

        /// <summary>
        /// Turns the stored protected value back into the password with AuthService.Unprotect. If
        /// nothing is stored, this returns false without calling Unprotect.
        /// </summary>
        private bool TryRestoreProtectedCreatorSessionPassword(out string password)
        {
            password = "";

            try
            {
                if (string.IsNullOrWhiteSpace(protectedCreatorSessionPassword))
                    return false;

                string restored = AuthService.Unprotect(protectedCreatorSessionPassword);
                if (string.IsNullOrWhiteSpace(restored))
                {
                    // A stored value that unprotects to blank is dropped, so later calls return
                    // early instead of trying again.
                    protectedCreatorSessionPassword = "";
                    return false;
                }

                password = restored;
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("TryRestoreProtectedCreatorSessionPassword failed.", ex);
                // A value that fails to unprotect is also discarded, so one bad value cannot cause
                // repeated errors.
                protectedCreatorSessionPassword = "";
                password = "";
                return false;
            }
        }

        /// <summary>
        /// Keeps the password only in its protected form. A blank password clears the field instead
        /// of protecting an empty string.
        /// </summary>
        private void SaveProtectedCreatorSessionPassword(string password)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(password))
                {
                    protectedCreatorSessionPassword = "";
                    return;
                }

                protectedCreatorSessionPassword = AuthService.Protect(password);
            }
            catch (Exception ex)
            {
                AppLogger.Error("SaveProtectedCreatorSessionPassword failed.", ex);
                // If protecting fails, the field is cleared rather than left holding an older
                // credential.
                protectedCreatorSessionPassword = "";
            }
        }

        /// <summary>
        /// Ends the creator session locally: it drops the stored credential and resets both the
        /// local-verification and pending-login flags. A null reason is logged as "session end".
        /// </summary>
        private void ClearProtectedCreatorSessionPassword(string reason)
        {
            try
            {
                protectedCreatorSessionPassword = "";
                creatorVerifiedLocally = false;
                creatorLoginAttemptPending = false;
                AppLogger.Info("Protected creator session credential cleared after " + (reason ?? "session end") + ".");
            }
            catch (Exception ex)
            {
                // The catch repeats the resets, so the state is cleared even if the logging call
                // throws.
                AppLogger.Error("ClearProtectedCreatorSessionPassword failed.", ex);
                protectedCreatorSessionPassword = "";
                creatorVerifiedLocally = false;
                creatorLoginAttemptPending = false;
            }
        }

        /// <summary>
        /// Builds and shows a modal creator-password dialog in code. It returns true only when the
        /// dialog was closed by Verify or Enter and the entered password is not blank. Cancel,
        /// closing the window and exceptions all end at the false path at the bottom, with an empty
        /// password.
        /// </summary>
        private bool PromptForCreatorPassword(out string password)
        {
            password = "";

            try
            {
                // The dialog's content is not set here; the shell built below is assigned to
                // BodyContent just before the dialog is shown.
                var passwordWindow = new Windows.DesignerEditable.CreatorVerificationDesignerWindow();
                passwordWindow.Title = "Creator Name Verification";
                passwordWindow.Width = 620;
                passwordWindow.Height = 430;
                passwordWindow.MinWidth = 620;
                passwordWindow.MinHeight = 430;
                passwordWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // CenterOwner uses this owner to position the dialog over the main window.
                passwordWindow.Owner = this;
                passwordWindow.ResizeMode = ResizeMode.NoResize;
                // The window is transparent, so only the rounded shell border below shows; its
                // 8-pixel margin keeps the rounded corners inside the window edge.
                passwordWindow.Background = Brushes.Transparent;
                passwordWindow.FontFamily = new FontFamily("Segoe UI");

                Border shell = new Border();
                // Background and border colours go through the skin manager, so the dialog follows
                // the current skin and accent. Some text colours are fixed RGB values and are not
                // adapted.
                shell.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(5, 11, 16)));
                shell.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                shell.BorderThickness = new Thickness(1);
                shell.CornerRadius = new CornerRadius(10);
                shell.Padding = new Thickness(26, 22, 26, 22);
                shell.Margin = new Thickness(8);

                Grid root = new Grid();
                // Six auto-height rows, filled in order: header, info panel, password label,
                // password box, privacy hint and buttons.
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid header = new Grid();
                header.Margin = new Thickness(0, 0, 0, 14);
                // A fixed 58-pixel column holds the 46-pixel logo with room to spare; the title
                // stack takes the remaining width.
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Border logo = new Border();
                logo.Width = 46;
                logo.Height = 46;
                // A corner radius of half the 46-pixel size makes the logo a circle.
                logo.CornerRadius = new CornerRadius(23);
                logo.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(6, 25, 34)));
                logo.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                logo.BorderThickness = new Thickness(1);
                logo.HorizontalAlignment = HorizontalAlignment.Left;
                logo.VerticalAlignment = VerticalAlignment.Center;
                logo.Child = new TextBlock
                {
                    Text = "RCZ",
                    Foreground = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor),
                    FontSize = 12,
                    FontWeight = FontWeights.ExtraBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(logo, 0);
                header.Children.Add(logo);

                StackPanel titleStack = new StackPanel();
                titleStack.VerticalAlignment = VerticalAlignment.Center;
                titleStack.Children.Add(new TextBlock
                {
                    Text = "CREATOR NAME VERIFICATION",
                    Foreground = new SolidColorBrush(Color.FromRgb(244, 253, 255)),
                    FontSize = 19,
                    FontWeight = FontWeights.ExtraBold
                });
                titleStack.Children.Add(new TextBlock
                {
                    Text = "PROTECTED CREATOR IDENTITY",
                    Foreground = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 3, 0, 0)
                });
                Grid.SetColumn(titleStack, 1);
                header.Children.Add(titleStack);
                Grid.SetRow(header, 0);
                root.Children.Add(header);

                Border creatorInfoPanel = new Border();
                creatorInfoPanel.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(7, 18, 25)));
                creatorInfoPanel.BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(30, 78, 96)));
                creatorInfoPanel.BorderThickness = new Thickness(1);
                creatorInfoPanel.CornerRadius = new CornerRadius(7);
                creatorInfoPanel.Padding = new Thickness(14, 10, 14, 10);
                creatorInfoPanel.Margin = new Thickness(0, 0, 0, 14);

                StackPanel creatorInfoStack = new StackPanel();
                creatorInfoStack.Children.Add(new TextBlock
                {
                    Text = "VEX HARLOW",
                    Foreground = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor),
                    FontSize = 17,
                    FontWeight = FontWeights.ExtraBold
                });
                creatorInfoStack.Children.Add(new TextBlock
                {
                    Text = "This creator name is protected. Enter the creator password to continue.",
                    Foreground = new SolidColorBrush(Color.FromRgb(190, 216, 226)),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 5, 0, 0)
                });
                creatorInfoPanel.Child = creatorInfoStack;
                Grid.SetRow(creatorInfoPanel, 1);
                root.Children.Add(creatorInfoPanel);

                TextBlock passwordLabel = new TextBlock();
                passwordLabel.Text = "CREATOR PASSWORD";
                passwordLabel.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(183, 235, 244)));
                passwordLabel.FontSize = 11;
                passwordLabel.FontWeight = FontWeights.Bold;
                passwordLabel.Margin = new Thickness(2, 0, 0, 6);
                Grid.SetRow(passwordLabel, 2);
                root.Children.Add(passwordLabel);

                // A PasswordBox masks the input; its text is read only after the dialog closes.
                PasswordBox passwordBox = new PasswordBox();
                passwordBox.Height = 42;
                passwordBox.FontSize = 15;
                passwordBox.Padding = new Thickness(12, 6, 12, 6);
                passwordBox.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(4, 13, 19)));
                passwordBox.Foreground = new SolidColorBrush(Color.FromRgb(225, 250, 255));
                passwordBox.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                passwordBox.BorderThickness = new Thickness(1);
                passwordBox.Margin = new Thickness(0, 0, 0, 8);
                Grid.SetRow(passwordBox, 3);
                root.Children.Add(passwordBox);

                TextBlock privacyHint = new TextBlock();
                privacyHint.Text = "Your password is used only to verify access to the protected creator name.";
                privacyHint.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(113, 159, 176)));
                privacyHint.FontSize = 10;
                privacyHint.TextWrapping = TextWrapping.Wrap;
                privacyHint.Margin = new Thickness(2, 0, 0, 15);
                Grid.SetRow(privacyHint, 4);
                root.Children.Add(privacyHint);

                // The star column on the left takes up the spare width and pushes both buttons to
                // the right edge. Verify gets 128 pixels and Cancel 112, with a 10-pixel gap
                // between them in column 2.
                Grid buttonGrid = new Grid();
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(128) });
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });

                Button verifyButton = new Button();
                verifyButton.Content = "VERIFY";
                verifyButton.Height = 40;
                verifyButton.FontWeight = FontWeights.Bold;
                verifyButton.FontSize = 12;
                verifyButton.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(8, 47, 59)));
                verifyButton.Foreground = new SolidColorBrush(Color.FromRgb(240, 254, 255));
                verifyButton.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                verifyButton.BorderThickness = new Thickness(1);
                verifyButton.Cursor = Cursors.Hand;
                Grid.SetColumn(verifyButton, 1);
                buttonGrid.Children.Add(verifyButton);

                Button cancelButton = new Button();
                cancelButton.Content = "CANCEL";
                cancelButton.Height = 40;
                cancelButton.FontWeight = FontWeights.Bold;
                cancelButton.FontSize = 12;
                cancelButton.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(30, 8, 20)));
                cancelButton.Foreground = new SolidColorBrush(Color.FromRgb(255, 220, 238));
                cancelButton.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentAccentSecondaryColor);
                cancelButton.BorderThickness = new Thickness(1);
                cancelButton.Cursor = Cursors.Hand;
                Grid.SetColumn(cancelButton, 3);
                buttonGrid.Children.Add(cancelButton);

                Grid.SetRow(buttonGrid, 5);
                root.Children.Add(buttonGrid);

                // This flag is captured by all three handlers. It separates closing through Verify
                // or Enter from other ways of closing, and is checked together with the dialog
                // result.
                bool verifiedClicked = false;
                verifyButton.Click += delegate
                {
                    PlayButtonClickSound();
                    verifiedClicked = true;
                    passwordWindow.DialogResult = true;
                    passwordWindow.Close();
                };

                cancelButton.Click += delegate
                {
                    PlayButtonClickSound();
                    verifiedClicked = false;
                    passwordWindow.DialogResult = false;
                    passwordWindow.Close();
                };

                // Pressing Enter in the password box accepts the dialog just as Verify does, but
                // without the click sound.
                passwordBox.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.Key == Key.Enter)
                    {
                        verifiedClicked = true;
                        passwordWindow.DialogResult = true;
                        passwordWindow.Close();
                    }
                };

                shell.Child = root;
                passwordWindow.BodyContent = shell;
                // Focus is set once the window has loaded, so the user can type the password at
                // once.
                passwordWindow.Loaded += delegate
                {
                    passwordBox.Focus();
                };

                if (passwordWindow.ShowDialog() == true && verifiedClicked)
                {
                    password = passwordBox.Password;
                    // Only a password that is not blank counts as entered.
                    return !string.IsNullOrWhiteSpace(password);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("PromptForCreatorPassword failed.", ex);
            }

            // Reached on cancel, on closing the window, and after an exception, so the caller
            // always gets an empty password with false.
            password = "";
            return false;
        }

        /// <summary>
        /// Checks permission before opening the dashboard. On denial it plays the error sound,
        /// posts a system message and refreshes the host actions, so the controls match the current
        /// role.
        /// </summary>
        private void AdminButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();

            if (!CanCurrentUserOpenAdminDashboard())
            {
                PlayErrorSound();
                AddSystemMessage("Admin access is not available for the current role.");
                RefreshHostActionsAfterAuthorityChange("admin button denied");
                return;
            }

            OpenAdminDashboard();
        }

        /// <summary>
        /// Copies the window's effects flags into FxManager's shared settings. Each sub-effect is
        /// ANDed with the master switch, so turning the master off turns every one of them off.
        /// After all assignments it publishes the private controls and broadcasts to private
        /// windows.
        /// </summary>
        private void SyncSharedFxSettings()
        {
            try
            {
                FxManager.SharedFxEnabled = fxMasterEnabled;
                FxManager.SharedFxPreset = selectedFxPreset;

                FxManager.SharedEmbersEnabled = fxMasterEnabled && fxEmberWindEnabled;
                FxManager.SharedGhostParticlesEnabled = fxMasterEnabled && fxGhostParticlesEnabled;
                FxManager.SharedPanelSweepEnabled = fxMasterEnabled && fxEnergySweepEnabled;
                FxManager.SharedScanlinesEnabled = fxMasterEnabled && fxScanLineEnabled;
                FxManager.SharedFloatingSparksEnabled = fxMasterEnabled && fxFloatingSparksEnabled;
                FxManager.SharedCursorTrailEnabled = fxMasterEnabled && fxCursorTrailEnabled;
                FxManager.SharedClickBurstEnabled = fxMasterEnabled && fxClickBurstEnabled;
                FxManager.SharedCursorGlowEnabled = fxMasterEnabled && fxCursorGlowEnabled;

                // These shared flags are always set to false, whatever the window's settings are.
                FxManager.SharedButtonGlowEnabled = false;
                FxManager.SharedButtonSweepEnabled = false;

                FxManager.SharedHeaderGlowEnabled = fxMasterEnabled && fxHeaderGlowEnabled;
                FxManager.SharedWindowBorderPulseEnabled = fxMasterEnabled && fxWindowBorderPulseEnabled;
                FxManager.SharedPanelIdleGlowEnabled = false;

                FxManager.SharedAnimateHeadersEnabled = false;
                FxManager.SharedAnimateButtonsEnabled = false;
                FxManager.SharedAnimateStatusEnabled = false;
                FxManager.SharedAnimateNotificationsEnabled = false;

                PublishPrivateFxControlsToFxManager();
                BroadcastFxToPrivateWindows();
            }
            catch (Exception ex)
            {
                AppLogger.Error("SyncSharedFxSettings failed.", ex);
            }
        }

        /// <summary>
        /// Makes the effects canvas ignore the mouse and lifts it to Z index 9000. It can then draw
        /// above everything while clicks reach the controls below. It then walks the whole window
        /// for combo boxes.
        /// </summary>
        private void FixMenuAndSettingsHitTesting()
        {
            try
            {
                if (MainEffectsCanvas != null)
                {
                    MainEffectsCanvas.IsHitTestVisible = false;
                    Panel.SetZIndex(MainEffectsCanvas, 9000);
                }

                FixComboBoxHitTesting(this);
            }
            catch (Exception ex)
            {
                AppLogger.Error("FixMenuAndSettingsHitTesting failed.", ex);
            }
        }

        /// <summary>
        /// Walks the visual tree depth first from the given root and enables hit testing, focus and
        /// tab stops on every ComboBox it finds. It also descends into each combo's own children.
        /// </summary>
        private void FixComboBoxHitTesting(DependencyObject root)
        {
            if (root == null)
                return;

            int count = 0;

            try
            {
                // Only the child count is guarded here. Errors from GetChild or deeper recursion
                // propagate up to the caller's catch.
                count = VisualTreeHelper.GetChildrenCount(root);
            }
            catch (Exception ex)
            {
                AppLogger.Error("FixComboBoxHitTesting failed.", ex);
                return;
            }

            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                ComboBox combo = child as ComboBox;

                if (combo != null)
                {
                    combo.IsHitTestVisible = true;
                    combo.Focusable = true;
                    combo.IsTabStop = true;
                    // Z index 50 lifts the combo among its panel siblings; it is raised to 100
                    // when pressed.
                    Panel.SetZIndex(combo, 50);

                    // The handler is removed before it is added, so running the fix again leaves
                    // one subscription instead of stacking duplicates.
                    combo.PreviewMouseDown -= ComboBoxFocusFix_PreviewMouseDown;
                    combo.PreviewMouseDown += ComboBoxFocusFix_PreviewMouseDown;
                }

                FixComboBoxHitTesting(child);
            }
        }

        /// <summary>
        /// Forces logical and keyboard focus onto the pressed combo and raises its Z index. The
        /// event is not marked handled, so the normal drop-down behaviour continues.
        /// </summary>
        private void ComboBoxFocusFix_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ComboBox combo = sender as ComboBox;
                if (combo != null)
                {
                    combo.Focus();
                    Keyboard.Focus(combo);
                    Panel.SetZIndex(combo, 100);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ComboBoxFocusFix_PreviewMouseDown failed.", ex);
            }
        }

        /// <summary>
        /// Selects the first ScreenSizeItem whose Name matches the profile name, ignoring case.
        /// Items of other types are skipped. If nothing matches, the first item is selected; an
        /// empty combo is left unchanged.
        /// </summary>
        private void SelectScreenSizeInComboBox(ComboBox comboBox, string profileName)
        {
            try
            {
                if (comboBox == null)
                    return;

                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    ScreenSizeItem item = comboBox.Items[i] as ScreenSizeItem;

                    if (item != null && string.Equals(item.Name, profileName, StringComparison.OrdinalIgnoreCase))
                    {
                        comboBox.SelectedIndex = i;
                        return;
                    }
                }

                if (comboBox.Items.Count > 0)
                    comboBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                AppLogger.Error("SelectScreenSizeInComboBox failed.", ex);
            }
        }

        /// <summary>
        /// Returns the selected item's ToString text, which for custom item types depends on their
        /// override. Returns an empty string when there is no combo or no selection.
        /// </summary>
        private string GetComboBoxSelectedText(ComboBox combo)
        {
            try
            {
                if (combo == null || combo.SelectedItem == null)
                    return "";

                return combo.SelectedItem.ToString();
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetComboBoxSelectedText failed.", ex);
                return "";
            }
        }

        /// <summary>
        /// Selects the first item whose ToString matches the text, ignoring case. Unlike the
        /// screen-size and device helpers, a blank text or no match leaves the current selection as
        /// it is.
        /// </summary>
        private void SelectComboBoxByText(ComboBox combo, string text)
        {
            try
            {
                if (combo == null || string.IsNullOrWhiteSpace(text))
                    return;

                for (int i = 0; i < combo.Items.Count; i++)
                {
                    object item = combo.Items[i];

                    if (item != null && string.Equals(item.ToString(), text, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedIndex = i;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SelectComboBoxByText failed.", ex);
            }
        }

        /// <summary>
        /// The slider works in percent, and this turns its value into a multiplier. For example 150
        /// gives 1.5, and the label cuts off decimals, so 87.9 shows as "87%".
        /// </summary>
        private void MicVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                micVolumeMultiplier = e.NewValue / 100.0;

                if (MicVolumeText != null)
                    MicVolumeText.Text = ((int)e.NewValue) + "%";
            }
            catch (Exception ex)
            {
                AppLogger.Error("MicVolumeSlider_ValueChanged failed.", ex);
            }
        }

        /// <summary>
        /// Matches AudioDeviceItem entries by device number. If nothing matches, the first item is
        /// selected, so a device that has disappeared falls back to the first entry.
        /// </summary>
        private void SelectDeviceInComboBox(ComboBox comboBox, int deviceNumber)
        {
            try
            {
                if (comboBox == null)
                    return;

                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    AudioDeviceItem item = comboBox.Items[i] as AudioDeviceItem;

                    if (item != null && item.DeviceNumber == deviceNumber)
                    {
                        comboBox.SelectedIndex = i;
                        return;
                    }
                }

                if (comboBox.Items.Count > 0)
                    comboBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                AppLogger.Error("SelectDeviceInComboBox failed.", ex);
            }
        }

        /// <summary>
        /// Reads the username, the room name and the save option from the UI into fields, then
        /// writes the normalised values back to the text boxes. The room name is kept instead of
        /// read when a return-home target is active, the connection is waiting for or returning to
        /// home, or the current room is the personal home room. The conditions are checked in that
        /// order and stop at the first true one.
        /// </summary>
        private void ReadSettingsFromUi()
        {
            string preservedHomeRoom;
            bool preserveHomeRoomInput =
                TryGetActiveReturnHomeTarget(out preservedHomeRoom) ||
                IsHomeWaitingState(CurrentConnectionRoomState) ||
                IsReturningHomeState(CurrentConnectionRoomState) ||
                IsPersonalHomeRoom(roomName);

            // The username is cleaned with the same CleanDisplayText used for creator names.
            if (UsernameTextBox != null)
                username = CleanDisplayText(UsernameTextBox.Text);

            // While home is being kept, whatever is typed in the room box is ignored.
            if (!preserveHomeRoomInput && RoomNameTextBox != null)
                roomName = CleanDisplayText(RoomNameTextBox.Text);

            if (SaveUserRoomCheckBox != null)
                saveUserRoomEnabled = SaveUserRoomCheckBox.IsChecked == true;

            // A blank username is stored as an empty string, and the box is cleared to match.
            if (string.IsNullOrWhiteSpace(username))
            {
                username = "";
                if (UsernameTextBox != null)
                    UsernameTextBox.Text = "";
            }

            if (preserveHomeRoomInput)
            {
                // The active return-home target is used when it is not blank; otherwise the
                // personal home room name is used. The room box is left empty while home is kept.
                roomName = !string.IsNullOrWhiteSpace(preservedHomeRoom) ? preservedHomeRoom : GetPersonalHomeRoomName();
                if (RoomNameTextBox != null)
                    RoomNameTextBox.Text = "";
            }
            else if (string.IsNullOrWhiteSpace(roomName))
            {
                // A blank room name falls back to this fixed default, and the default is also
                // shown in the box.
                roomName = "Reapers Chat Zone";
                if (RoomNameTextBox != null)
                    RoomNameTextBox.Text = roomName;
            }

            // Writes the cleaned username back, so the box shows exactly what was stored.
            if (UsernameTextBox != null)
                UsernameTextBox.Text = username;

            // Skipped while home is kept, so the room box stays empty instead of showing the home
            // room name.
            if (!preserveHomeRoomInput && RoomNameTextBox != null)
                RoomNameTextBox.Text = roomName;
        }

    }
}
