/*
 * Handles the main window's life from start to close. On close it saves settings, sends a final
 * quit packet and shuts down managed resources, then ends the app only when this window is the
 * application's main window. On load it runs the startup steps in a fixed order and defers the
 * rest to dispatcher priorities: Loaded first, then ContextIdle, then ApplicationIdle. The runtime
 * restyling of input boxes, command buttons and voice meters runs once per invalidation, tracked
 * by the runtimeVisualTreeStylingApplied and runtimeVisualTreeStylingScheduled flags. Size and
 * location changes are merged into one Background-priority maintenance pass, and a preview key
 * handler routes the window-wide shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
#region Main-window clean close
/// <summary>
/// Every step runs in its own try block, so a failed settings save still lets the quit packet go
/// out and the resources shut down. This method always sets e.Cancel to false, so it never stops a
/// close.
/// </summary>
protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
{
    // Avoid reentrant shutdown when the app-level closing path requests close.
    if (applicationShutdownStarted)
    {
        e.Cancel = false;
        base.OnClosing(e);
        return;
    }

    // The flag is set before any work, so a close requested while SaveSettings or SendQuitToServer
    // is running takes the early branch above instead of repeating the sequence.
    applicationShutdownStarted = true;
    e.Cancel = false;

    try
    {
        SaveSettings();
    }
    catch (Exception ex)
    {
        AppLogger.Error("Saving settings during MainWindow.OnClosing failed.", ex);
    }

    try
    {
        SendQuitToServer();
    }
    catch (Exception ex)
    {
        AppLogger.Error("Sending the final quit packet during MainWindow.OnClosing failed.", ex);
    }

    // OnClosed calls this again with its own label. The string only names which path made the
    // call.
    ShutdownManagedResourceLifetimes("MainWindow.OnClosing");

    base.OnClosing(e);
}

/// <summary>
/// Resource shutdown runs before base.OnClosed, and the application shutdown request comes after
/// it, so the base Closed handling finishes before the app is told to stop.
/// </summary>
protected override void OnClosed(EventArgs e)
{
    ShutdownManagedResourceLifetimes("MainWindow.OnClosed");

    base.OnClosed(e);

    try
    {
        var app = System.Windows.Application.Current;
        // Only the application's main window ends the program; a private-room or invite window
        // closes alone.
        if (app != null && app.MainWindow == this)
        {
            // Shutdown is queued, not called inline, so it runs after OnClosed has returned. Send
            // is the dispatcher's highest priority, so it goes ahead of other queued work.
            app.Dispatcher.BeginInvoke(new Action(app.Shutdown), System.Windows.Threading.DispatcherPriority.Send);
        }
    }
    catch (Exception ex)
    {
        AppLogger.Error("Requesting application shutdown from MainWindow.OnClosed failed.", ex);
    }
}
#endregion


        /// <summary>
        /// The preset name is normalized and then compared without regard to case. "Custom" returns
        /// before SetAllFxFlagsOff, so the individual effect flags the user set stay as they are.
        /// Every other preset first clears all flags, applies the renderer preset and then turns on
        /// its own set. Cyber Neon turns on 11 flags, Phantom Drift 6 and Reaper Inferno 5. A
        /// normalized name that matches none of these ends with all flags off and only the renderer
        /// preset applied.
        /// </summary>
        private void ApplyPresetProfile(string presetName)
        {
            string normalized = FxManager.NormalizePreset(presetName);

            if (string.Equals(normalized, "Custom", StringComparison.OrdinalIgnoreCase))
            {
                selectedFxPreset = "Custom";
                fxMasterEnabled = true;
                lowFxMode = false;
                return;
            }

            // Master FX is enabled and low-FX mode is cleared for every preset, including Custom
            // above. A preset choice always leaves low-FX mode off at this point.
            selectedFxPreset = normalized;
            fxMasterEnabled = true;
            lowFxMode = false;

            // Presets change the live FX stack only. They must not move controls,
            // reanchor windows, change z-order, or alter layout/transforms.
            SetAllFxFlagsOff();

            ApplyProfessionalRendererPreset(normalized);

            // Minimal remains the ultra-light path, but it still keeps the permanent
            // premium glass/edge treatment from ApplyProfessionalRendererPreset().
            if (string.Equals(normalized, "Minimal Pro", StringComparison.OrdinalIgnoreCase))
            {
                // The early return stops any named-preset flags from being turned on after the
                // ultra-low profile has been forced.
                ForceUltraLowFxProfile();
                return;
            }

            if (string.Equals(normalized, "Cyber Neon", StringComparison.OrdinalIgnoreCase))
            {
                fxScanLineEnabled = true;
                fxEnergySweepEnabled = true;
                fxMainShineEnabled = true;
                fxFloatingSparksEnabled = true;
                fxCursorGlowEnabled = true;
                fxCursorTrailEnabled = true;
                fxClickBurstEnabled = true;
                fxMouseMagicEnabled = true;
                fxHeaderGlowEnabled = true;
                fxFrameGlowEnabled = true;
                fxWindowBorderPulseEnabled = true;
                return;
            }

            if (string.Equals(normalized, "Phantom Drift", StringComparison.OrdinalIgnoreCase))
            {
                fxGhostParticlesEnabled = true;
                fxFloatingSparksEnabled = true;
                fxCursorGlowEnabled = true;
                fxMouseMagicEnabled = true;
                fxHeaderGlowEnabled = true;
                fxFrameGlowEnabled = true;
                return;
            }

            if (string.Equals(normalized, "Reaper Inferno", StringComparison.OrdinalIgnoreCase))
            {
                fxReaperPulseEnabled = true;
                fxEmberWindEnabled = true;
                fxEnergySweepEnabled = true;
                fxHeaderGlowEnabled = true;
                fxFrameGlowEnabled = true;
            }
        }



        /// <summary>
        /// Entry point that starts the recursive walk at the window itself. It catches and logs
        /// anything the walk lets escape.
        /// </summary>
        private void ApplyGlobalInteractionSafetyFix()
        {
            try
            {
                ApplyGlobalInteractionSafetyFixToTree(this);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyGlobalInteractionSafetyFix failed.", ex);
            }
        }

        /// <summary>
        /// Depth-first walk over the visual tree. Every ComboBox is forced to be enabled, focusable
        /// and non-editable. A Canvas whose name contains Effect, Particle, Magic, Overlay or
        /// Shimmer, in any case, is made click-through and unfocusable; for example,
        /// "MagicParticleCanvas" matches. Each recursive call catches its own exceptions, so a
        /// failure deep in one branch does not stop the parent's loop over its other children. A
        /// throw from GetChild, however, ends that level's loop.
        /// </summary>
        private void ApplyGlobalInteractionSafetyFixToTree(DependencyObject parent)
        {
            try
            {
                if (parent == null)
                {
                    return;
                }

                if (parent is ComboBox comboBox)
                {
                    // IsEnabled is forced to true here, which also overrides any ComboBox that was
                    // disabled on purpose before this walk ran.
                    comboBox.IsHitTestVisible = true;
                    comboBox.Focusable = true;
                    comboBox.IsEnabled = true;
                    comboBox.StaysOpenOnEdit = false;
                    comboBox.IsEditable = false;
                }

                if (parent is Canvas canvas)
                {
                    // An unnamed canvas gives an empty string, which matches none of the
                    // substrings and stays hit-testable.
                    string name = canvas.Name ?? "";

                    if (name.IndexOf("Effect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Magic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Overlay", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Shimmer", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        canvas.IsHitTestVisible = false;
                        canvas.Focusable = false;
                    }
                }

                int childCount = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < childCount; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                    ApplyGlobalInteractionSafetyFixToTree(child);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyGlobalInteractionSafetyFixToTree failed.", ex);
            }
        }

        /// <summary>
        /// A null element is ignored, and a failure while setting the value is logged instead of
        /// thrown.
        /// </summary>
        private void SetElementVisibility(UIElement element, Visibility visibility)
        {
            try
            {
                if (element != null)
                {
                    element.Visibility = visibility;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SetElementVisibility failed.", ex);
            }
        }

        /// <summary>
        /// The HWND only exists from this point on, so the Win32 message hook is attached here.
        /// ApplyTaskbarSafeLimits sits outside the try block, so it still runs if getting the
        /// handle or adding the hook fails.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                System.Windows.Interop.HwndSource source = System.Windows.Interop.HwndSource.FromHwnd(hwnd);

                if (source != null)
                {
                    source.AddHook(WindowMessageHook);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("OnSourceInitialized failed.", ex);
            }

            ApplyTaskbarSafeLimits();
        }

        /// <summary>
        /// On minimize, tray handling gets the first chance. If it does not take over, private chat
        /// windows are fixed up at ApplicationIdle, after the minimize has settled. A native
        /// maximize is reverted to Normal at once and replaced by the custom maximize, which is
        /// toggled on only when it is not already active.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            try
            {
                if (WindowState == WindowState.Minimized)
                {
                    if (HandleMinimizeToTray())
                    {
                        return;
                    }

                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        KeepPrivateChatsVisibleAfterMainMinimize();
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                    return;
                }

                if (WindowState == WindowState.Maximized)
                {
                    // Setting WindowState here raises another state change while this call is
                    // still running. That nested call sees Normal and does nothing further.
                    WindowState = WindowState.Normal;

                    if (!customMaximized)
                    {
                        ToggleMaximizeRestore();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("OnStateChanged failed.", ex);
            }
        }

        /// <summary>
        /// The checks run in order and the first one that matches handles the key, so the pro
        /// shortcuts and global navigation can take over any key before the checks below them.
        /// Modifier tests use bit masks, so Ctrl+Shift+F9 still matches when Alt is also held.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                HandleProKeyboardShortcut(e);
                if (e.Handled)
                {
                    return;
                }

                if (HandleGlobalNavigationShortcut(e))
                {
                    return;
                }

                // Push-to-talk certification starts only on the first, unrepeated Space press with
                // no modifiers. The session, the safety watchdog, the transmit state and the voice
                // join are started in this order, and the key is marked handled so Space does not
                // also reach the focused control.
                if (pttCertificationActive && e.Key == Key.Space && !e.IsRepeat && Keyboard.Modifiers == ModifierKeys.None && IsPttCertificationReady())
                {
                    BeginPttCertificationInput(PttCertificationInputPath.Keyboard, "global certification space down");
                    roomPushToTalkState.BeginKeyboardSession();
                    StartRoomPushToTalkSafetyWatchdog();
                    SetRoomPushToTalk(true, "ptt space down");
                    SendVoiceJoin(false);
                    UpdateVoiceButtons();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.F12 && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    TogglePttStressCertification();
                    e.Handled = true;
                    return;
                }

                // With modifiers held, WPF can deliver F10 as Key.System with the real key in
                // SystemKey, so both forms are accepted.
                if ((e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10)) && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    GeneratePlatinumTierOneReport();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.F9 && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    CreatePrivacySafeSupportBundle();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.F11)
                {
                    ToggleMaximizeRestore();
                    e.Handled = true;
                    return;
                }

                // Escape only leaves the custom maximize. In any other state it passes through to
                // the other key handling.
                if (e.Key == Key.Escape && customMaximized)
                {
                    ToggleMaximizeRestore();
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("MainWindow_PreviewKeyDown failed.", ex);
            }
        }

        private void InitializeLoadedExtras()
        {
        }

        /// <summary>
        /// The subscription manager is created first because each of the other services is built
        /// around it. A voice manager that already exists is reattached to the current manager
        /// instead of being replaced. The user id is the OS account name, falling back to
        /// "PublicUser" when that is blank. The FX feature tier is then always set to Free,
        /// whatever the auth service initialized.
        /// </summary>
        private void InitializeGlobalSubscriptionModules()
        {
            try
            {
                if (subscriptionManager == null)
                {
                    subscriptionManager = new ObneBex.Services.Premium.SubscriptionManager();
                }

                if (authSubscriptionService == null)
                {
                    authSubscriptionService = new ObneBex.Services.Auth.AuthSubscriptionService(subscriptionManager);
                }

                if (voiceSubscriptionProfile == null)
                {
                    voiceSubscriptionProfile = new ObneBex.Services.Voice.VoiceSubscriptionProfile(subscriptionManager);
                }

                if (modularVoiceManager == null)
                {
                    modularVoiceManager = new VoiceManager(subscriptionManager);
                }
                else
                {
                    modularVoiceManager.AttachSubscriptionManager(subscriptionManager);
                }

                string currentUserId = Environment.UserName;
                if (string.IsNullOrWhiteSpace(currentUserId))
                {
                    currentUserId = "PublicUser";
                }

                authSubscriptionService.InitializePublic(currentUserId);
                FxManager.SetFeatureTier(AccountFeatureTier.Free);
            }
            catch (Exception ex)
            {
                AppLogger.Error("InitializeGlobalSubscriptionModules failed.", ex);
            }
        }

        /// <summary>
        /// Lazy, depth-first, pre-order search that yields each descendant of type T, a parent
        /// before its own children. C# forbids yield return inside a try block that has a catch, so
        /// the child count and each child are read inside try blocks and yielded outside them. A
        /// child that fails to load is logged and skipped, and its siblings are still visited.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                yield break;
            }

            int childCount;
            try
            {
                childCount = VisualTreeHelper.GetChildrenCount(parent);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ComboBoxFocusFix_PreviewMouseDown failed.", ex);
                yield break;
            }

            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child;
                try
                {
                    child = VisualTreeHelper.GetChild(parent, i);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("ComboBoxFocusFix_PreviewMouseDown failed.", ex);
                    continue;
                }

                if (child is T typedChild)
                {
                    yield return typedChild;
                }

                // Each level of depth adds a nested iterator, so the cost of walking deep trees
                // grows with both their depth and their size.
                foreach (T descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Walks up from the element through its visual parents, and the nearest input-type
        /// ancestor decides the result. A read-only TextBox counts as non-editable unless it is
        /// named MessageInput. Any PasswordBox, RichTextBox or ComboBox counts as editable,
        /// read-only or not. If no such ancestor is found, the result is false.
        /// </summary>
        private static bool IsInsideEditableInputControl(DependencyObject element)
        {
            for (DependencyObject current = element; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is TextBox textBox)
                {
                    bool readOnlyChatTextBox = textBox.IsReadOnly && !string.Equals(textBox.Name, "MessageInput", StringComparison.OrdinalIgnoreCase);
                    return !readOnlyChatTextBox;
                }

                if (current is PasswordBox ||
                    current is RichTextBox ||
                    current is ComboBox)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs only while the runtime styling is not yet marked applied. Three brushes are built
        /// once and shared by every styled control. Read-only text boxes other than the composer
        /// are left alone, using the same rule as IsInsideEditableInputControl. Every styled input
        /// is given z-index 1000, which only takes effect when its parent is a Panel.
        /// </summary>
        private void EnforceVisibleInputFrames()
        {
            if (runtimeVisualTreeStylingApplied)
            {
                return;
            }

            try
            {
                var inputFill = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(244, 8, 18, 26)));
                var inputBorder = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(255, 45, 238, 255)));
                var inputText = new SolidColorBrush(Color.FromRgb(242, 255, 255));

                foreach (TextBox textBox in FindVisualChildren<TextBox>(this))
                {
                    if (textBox == null)
                    {
                        continue;
                    }

                    bool readOnlyChatTextBox = textBox.IsReadOnly && !string.Equals(textBox.Name, "MessageInput", StringComparison.OrdinalIgnoreCase);
                    if (readOnlyChatTextBox)
                    {
                        continue;
                    }

                    bool isMainComposer = string.Equals(textBox.Name, "MessageInput", StringComparison.OrdinalIgnoreCase);

                    if (isMainComposer)
                    {
                        // The composer owns its dedicated skin resources. Do not stomp the
                        // input surface, border, caret or selection colors from here.
                        textBox.SetResourceReference(TextBox.BackgroundProperty, "RczInputSurface");
                        // These resource references are dynamic, so a skin change updates the
                        // composer without this pass running again.
                        textBox.SetResourceReference(TextBox.BorderBrushProperty, "RczComposerBorder");
                        textBox.SetResourceReference(TextBox.ForegroundProperty, "RczTextPrimary");
                        textBox.SetResourceReference(TextBox.CaretBrushProperty, "RczComposerCaret");
                        textBox.SetResourceReference(TextBox.SelectionBrushProperty, "RczComposerSelection");
                        textBox.BorderThickness = new Thickness(1.5);
                        Panel.SetZIndex(textBox, 1000);
                        continue;
                    }

                    // Other boxes get local values, which override their style until the values
                    // are cleared.
                    textBox.Background = inputFill;
                    textBox.BorderBrush = inputBorder;
                    textBox.BorderThickness = new Thickness(2.5);
                    textBox.Foreground = inputText;
                    textBox.CaretBrush = inputBorder;
                    // Keep neon selection only for non-composer input surfaces.
                    // The composer selection stays on the neutral skin selection resource.
                    textBox.SelectionBrush = new SolidColorBrush(RczSkinManager.AccentSecondaryWithAlpha(190));
                    Panel.SetZIndex(textBox, 1000);
                }

                foreach (PasswordBox passwordBox in FindVisualChildren<PasswordBox>(this))
                {
                    passwordBox.Background = inputFill;
                    passwordBox.BorderBrush = inputBorder;
                    passwordBox.BorderThickness = new Thickness(2.5);
                    passwordBox.Foreground = inputText;
                    passwordBox.CaretBrush = inputBorder;
                    Panel.SetZIndex(passwordBox, 1000);
                }

                foreach (RichTextBox richBox in FindVisualChildren<RichTextBox>(this))
                {
                    richBox.Background = inputFill;
                    richBox.BorderBrush = inputBorder;
                    richBox.BorderThickness = new Thickness(2.5);
                    richBox.Foreground = inputText;
                    richBox.CaretBrush = inputBorder;
                    Panel.SetZIndex(richBox, 1000);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("EnforceVisibleInputFrames failed.", ex);
            }
        }

        /// <summary>
        /// A button qualifies if its name is in GlossyCommandButtonNames or its string Content
        /// equals one of four labels, compared without regard to case. A button whose Content is
        /// not a string gets an empty value here, so only its name can qualify it.
        /// </summary>
        private bool ShouldUseGlossyCommandButtonStyle(Button button)
        {
            if (button == null)
            {
                return false;
            }

            if (GlossyCommandButtonNames.Contains(button.Name ?? string.Empty))
            {
                return true;
            }

            string content = button.Content as string ?? string.Empty;
            if (string.Equals(content, "🖼  IMAGE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(content, "⛓  FILE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(content, "☺  EMOJI", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(content, "×  CLOSE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks up the visual parents. The result is true when any ancestor is a button, or is an
        /// element created by a button's template through TemplatedParent. This covers elements
        /// inside a button's chrome as well as the button itself.
        /// </summary>
        private static bool IsInsideButtonChrome(DependencyObject element)
        {
            for (DependencyObject current = element; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is Button || current is global::System.Windows.Controls.Primitives.ButtonBase)
                {
                    return true;
                }

                if (current is FrameworkElement fe && fe.TemplatedParent is global::System.Windows.Controls.Primitives.ButtonBase)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null border or an empty name gives false. Only the four voice meter names listed are
        /// protected.
        /// </summary>
        private static bool IsProtectedMeterBorder(Border border)
        {
            string name = border?.Name ?? string.Empty;
            return string.Equals(name, "VoiceLevelBar", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "IncomingVoiceLevelBar", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "VoiceLevelFill", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "IncomingVoiceLevelFill", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clearing the flag lets the next ScheduleRuntimeVisualTreeStyling call queue a new pass.
        /// Both styling methods return early while the flag is set.
        /// </summary>
        private void InvalidateRuntimeVisualTreeStyling()
        {
            runtimeVisualTreeStylingApplied = false;
        }

        /// <summary>
        /// At most one styling pass is queued at a time. The flags are checked again inside the
        /// callback because the styling may have been applied, or the dispatcher may have begun
        /// shutting down, between queueing and running. The scheduled flag is cleared first so a
        /// later call can queue again. The input frames and the glossy controls must both run
        /// before Applied is set, because each of them returns early once it is true.
        /// </summary>
        private void ScheduleRuntimeVisualTreeStyling()
        {
            if (runtimeVisualTreeStylingApplied ||
                runtimeVisualTreeStylingScheduled ||
                this.Dispatcher == null ||
                this.Dispatcher.HasShutdownStarted ||
                this.Dispatcher.HasShutdownFinished)
            {
                return;
            }

            runtimeVisualTreeStylingScheduled = true;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                runtimeVisualTreeStylingScheduled = false;

                if (runtimeVisualTreeStylingApplied ||
                    this.Dispatcher.HasShutdownStarted ||
                    this.Dispatcher.HasShutdownFinished)
                {
                    return;
                }

                EnforceVisibleInputFrames();
                ApplyGlossyRuntimeControls();
                runtimeVisualTreeStylingApplied = true;
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        /// <summary>
        /// FindResource throws when the key is missing. In that case the catch is reached, and the
        /// meters and permission refresh below are skipped as well. The "as Style" check only
        /// covers a resource of the wrong type. The meters get z-index 490, below the buttons at
        /// 500 and the inputs at 1000.
        /// </summary>
        private void ApplyGlossyRuntimeControls()
        {
            if (runtimeVisualTreeStylingApplied)
            {
                return;
            }

            try
            {
                Style primaryCommandStyle = this.FindResource("GlossyBlackCommandButtonStyle") as Style;
                if (primaryCommandStyle != null)
                {
                    foreach (Button button in FindVisualChildren<Button>(this))
                    {
                        if (button != null && ShouldUseGlossyCommandButtonStyle(button))
                        {
                            // Runtime classification can mark buttons after their first visual
                            // container has finished loading. Clear local template/brush values
                            // first so the style template is actually re-applied.
                            button.ClearValue(Control.BackgroundProperty);
                            button.ClearValue(Control.BorderBrushProperty);
                            button.ClearValue(Control.BorderThicknessProperty);
                            button.ClearValue(Control.TemplateProperty);
                            button.Style = primaryCommandStyle;
                            RczSkinManager.NormalizeLoadedButton(button);
                            // The z-index is set to a plain 500.
                            Panel.SetZIndex(button, 500);
                            button.ApplyTemplate();
                            button.InvalidateMeasure();
                            button.InvalidateArrange();
                            button.InvalidateVisual();
                        }
                    }
                }

                if (VoiceLevelBar != null)
                {
                    VoiceLevelBar.Style = this.FindResource("GlossyMeterShellStyle") as Style;
                    VoiceLevelBar.Opacity = 1;
                    VoiceLevelBar.Visibility = Visibility.Visible;
                    Panel.SetZIndex(VoiceLevelBar, 490);
                    VoiceLevelBar.InvalidateVisual();
                }

                if (IncomingVoiceLevelBar != null)
                {
                    IncomingVoiceLevelBar.Style = this.FindResource("GlossyMeterShellPinkStyle") as Style;
                    IncomingVoiceLevelBar.Opacity = 1;
                    IncomingVoiceLevelBar.Visibility = Visibility.Visible;
                    Panel.SetZIndex(IncomingVoiceLevelBar, 490);
                    IncomingVoiceLevelBar.InvalidateVisual();
                }

                RefreshActionPermissionPresentation();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyGlossyRuntimeControls failed.", ex);
            }
        }

        /// <summary>
        /// The styling flag has to be cleared before scheduling. Otherwise
        /// ScheduleRuntimeVisualTreeStyling would return at once without queueing a new pass.
        /// </summary>
        internal void ApplyRuntimeSkinCleanupFromManager()
        {
            ForceDarkNeonCleanup();
            InvalidateRuntimeVisualTreeStyling();
            ScheduleRuntimeVisualTreeStyling();
            RefreshHeaderCommandRailTheme();
        }

        /// <summary>
        /// Throws when the name is missing or belongs to an element of a different type. Both cases
        /// make FindName's result fail the "is T" test.
        /// </summary>
        private T GetRequiredControl<T>(string name) where T : FrameworkElement
        {
            if (FindName(name) is not T control)
            {
                throw new InvalidOperationException("Required MainWindow control '" + name + "' was not created from XAML.");
            }

            return control;
        }

        /// <summary>
        /// Checks 14 named controls and stops with an exception at the first one that fails.
        /// Controls after that one are not checked.
        /// </summary>
        private void ValidateRequiredMainWindowControls()
        {
            // Fail early with a clear message when a XAML-backed control is missing,
            // instead of a later NullReferenceException from setup or packet handling.
            GetRequiredControl<Button>("DisconnectButton");
            GetRequiredControl<Button>("PushToTalkButton");
            GetRequiredControl<Button>("VoiceToolsHeader");
            GetRequiredControl<Border>("VoiceToolsPanel");
            GetRequiredControl<TextBlock>("VoiceChevron");
            GetRequiredControl<Button>("InviteButton");
            GetRequiredControl<Button>("KickButton");
            GetRequiredControl<Button>("AdminButton");
            GetRequiredControl<ListBox>("ChatItemsControl");
            GetRequiredControl<Button>("HeaderSignInButton");
            GetRequiredControl<Button>("HeaderUserMenuButton");
            GetRequiredControl<Border>("ChatEmptyStatePanel");
            GetRequiredControl<Border>("ConnectionStateOverlay");
            GetRequiredControl<Border>("FirstRoomWelcomeCard");
        }
        /// <summary>
        /// Synchronous startup runs first. The deferred work then runs by dispatcher priority: the
        /// chat scroll viewer at Loaded, the hit-test repair and a second permission refresh at
        /// ContextIdle, and stage-two features at ApplicationIdle. Meter visuals are reset both now
        /// and after stage two. The subscription and FX restart steps have their own try blocks, so
        /// their failures are only logged. Any other failure in the later block shows a warning
        /// dialog and is logged.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any magic overlay that already exists is cleared, closed and dropped before the
                // skin cleanup runs.
                if (mainProfessionalMagicOverlay != null)
                {
                    mainProfessionalMagicOverlay.ClearAndHide();
                    mainProfessionalMagicOverlay.Close();
                    mainProfessionalMagicOverlay = null;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("MainWindow_Loaded failed.", ex);
            }

            ApplyRuntimeSkinCleanupFromManager();
            ResetMainVoiceMeterVisualsToZero();
            InitializeTopLevelPanelStartupState();
            AppLogger.Info("Accordion startup initialized: Live Voice open; Social and Room Tools collapsed.");
            InitializeHostActionPermissionPresentation();

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                InitializeProFeaturesStage2();
                ResetMainVoiceMeterVisualsToZero();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                GetPublicChatScrollViewer();
            }), System.Windows.Threading.DispatcherPriority.Loaded);

            EnforceInvisibleMainChatTextBoxes();
            CenterMainClientSurface();
            RefreshAllLiveStatusText();

            try
            {
                if (systemDiagnosticsService == null)
                {
                    systemDiagnosticsService = new SystemDiagnosticsService();
                }

                try
                {
                    InitializeGlobalSubscriptionModules();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("MainWindow_Loaded failed.", ex);
                }

                // The stored preset is normalized before it is published to the shared FxManager
                // value, so every reader sees the same spelling.
                selectedFxPreset = FxManager.NormalizePreset(selectedFxPreset);
                FxManager.SharedFxPreset = selectedFxPreset;
                ApplyFxControlPanelState();
                SyncSharedFxSettings();
                PublishPrivateFxControlsToFxManager();

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        FixMenuAndSettingsHitTesting();
                    }
                    catch (Exception deferredUiEx)
                    {
                        AppLogger.Error("Deferred menu/settings hit-test repair failed.", deferredUiEx);
                    }
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);

                // Each timer is started only when it is not already running, so this handler does
                // not restart a running one.
                if (autoLowFxEnabled)
                {
                    StartAutoLowFxMonitor();
                }

                if (autoLowFxTimer != null && autoLowFxEnabled && !autoLowFxTimer.IsEnabled)
                {
                    autoLowFxTimer.Start();
                }

                // The FX infrastructure is built only when a main FX feature needs it, and is
                // released otherwise.
                if (AnyMainFxInfrastructureRequired())
                {
                    EnsureMainFxInfrastructure();
                }
                else
                {
                    ReleaseMainFxInfrastructure();
                }

                if (globalWindowFxRefreshTimer != null && !globalWindowFxRefreshTimer.IsEnabled)
                {
                    globalWindowFxRefreshTimer.Start();
                }

                InitializeLoadedExtras();

                RefreshActionPermissionPresentation();
                this.Dispatcher.BeginInvoke(new Action(RefreshActionPermissionPresentation), System.Windows.Threading.DispatcherPriority.ContextIdle);

                try
                {
                    RestartFxAnimationsNow();
                    MarkGlobalWindowFxDirty();
                }
                catch (Exception ex)
                {
                    AppLogger.Error("MainWindow_Loaded failed.", ex);
                }
            }
            catch (Exception ex)
            {
                RczMessageBox.Show("Load error: " + ex.Message, "Reapers Chat Zone", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                AppLogger.Error("MainWindow_Loaded failed.", ex);
            }
        }

        /// <summary>
        /// On minimize, hold-to-talk is force-released if any input session, the transmit gate or
        /// the transmitting state is still active. After that, centering and syncing the private
        /// windows always run. Repositioning the overlays is queued at Loaded priority, so it runs
        /// after the state change has been processed.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                // Ensure hold-to-talk does not continue or leave ownership hanging while
                // the client window is minimized.
                if (roomPushToTalkState.AnyInputSessionActive ||
                    RoomPushToTalkTransmitGateOpen ||
                    CurrentVoiceTransmitState == VoiceTransmitState.RoomPushToTalkTransmitting)
                {
                    ForceReleaseRoomPushToTalk("window minimized");
                }
            }

            CenterMainClientSurface();
            SynchronizeIndependentPrivateWindowsWithMainState();
            this.Dispatcher.BeginInvoke(new Action(RepositionProfessionalAnimationOverlays), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Makes the root element fill the window. Alignment is set to Stretch, Width is set to NaN
        /// (automatic) and the max-width cap is removed. It looks up MainRoot by name first and
        /// falls back to the window's Content. If neither is a FrameworkElement, it does nothing.
        /// </summary>
        private void CenterMainClientSurface()
        {
            try
            {
                FrameworkElement? mainRoot = this.FindName("MainRoot") as FrameworkElement;
                if (mainRoot == null)
                {
                    mainRoot = Content as FrameworkElement;
                }

                if (mainRoot == null)
                {
                    return;
                }

                mainRoot.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                mainRoot.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                mainRoot.Width = double.NaN;
                mainRoot.MaxWidth = double.PositiveInfinity;
                this.InvalidateVisual();
            }
            catch (Exception ex)
            {
                AppLogger.Error("CenterMainClientSurface failed.", ex);
            }
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            QueueMainWindowGeometryMaintenance(includeResponsiveLayout: true);
        }

        /// <summary>
        /// Merges geometry work into a single queued Background callback. The responsive flag is
        /// only ever set here and cleared in the callback. For example, if SizeChanged queues the
        /// pass and LocationChanged arrives before it runs, the second call returns early but the
        /// responsive layout still runs once. The queued flag is cleared at the start of the
        /// callback, so a change during the pass queues a new one.
        /// </summary>
        private void QueueMainWindowGeometryMaintenance(bool includeResponsiveLayout)
        {
            if (includeResponsiveLayout)
            {
                mainWindowResponsiveWorkRequested = true;
            }

            if (mainWindowGeometryWorkQueued ||
                this.Dispatcher.HasShutdownStarted ||
                this.Dispatcher.HasShutdownFinished)
            {
                return;
            }

            mainWindowGeometryWorkQueued = true;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindowGeometryWorkQueued = false;
                bool wantsResponsiveLayout = mainWindowResponsiveWorkRequested;
                mainWindowResponsiveWorkRequested = false;

                try
                {
                    if (wantsResponsiveLayout)
                    {
                        ApplyResponsiveMainWindowLayout();
                    }

                    RepositionProfessionalAnimationOverlays();

                    // Taskbar limits are skipped while the custom maximize is active.
                    if (!customMaximized)
                    {
                        ApplyTaskbarSafeLimits();
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Main window geometry maintenance failed.", ex);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Uses ActualWidth, or Width before the first layout. A NaN Width fails every "less than"
        /// test and gives the widest layout. At width 1000, the status column is 132, the center
        /// title is collapsed and the minimum widths are 180, 330 and 220. At 900, the status
        /// column is 0, its host and the title are collapsed, and the minimums are 170, 320 and
        /// 220. At 800, the minimums are 150, 300 and 200.
        /// </summary>
        private void ApplyResponsiveMainWindowLayout()
        {
            try
            {
                double width = ActualWidth > 0 ? ActualWidth : Width;
                bool compactHeader = width < 940;
                bool narrowLayout = width < 840;
                bool compactColumns = width < 1020;

                if (HeaderStatusColumn != null)
                {
                    HeaderStatusColumn.Width = compactHeader
                        ? new GridLength(0)
                        : new GridLength(width < 1120 ? 132 : 158);
                }

                if (HeaderConnectionStatusHost != null)
                {
                    HeaderConnectionStatusHost.Visibility = compactHeader
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }

                if (HeaderCenterTitle != null)
                {
                    HeaderCenterTitle.Visibility = compactColumns ? Visibility.Collapsed : Visibility.Visible;
                }

                if (PeopleColumn != null)
                {
                    PeopleColumn.MinWidth = narrowLayout ? 150 : compactHeader ? 170 : 180;
                }

                if (ConversationColumn != null)
                {
                    ConversationColumn.MinWidth = narrowLayout ? 300 : compactHeader ? 320 : 330;
                }

                if (UtilitiesColumn != null)
                {
                    UtilitiesColumn.MinWidth = narrowLayout ? 200 : 220;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Responsive main-window layout update failed.", ex);
            }
        }

        /// <summary>
        /// Moving the window does not change its size, so only the overlay repositioning and the
        /// taskbar limits are queued, not the responsive layout.
        /// </summary>
        private void MainWindow_LocationChanged(object? sender, EventArgs e)
        {
            QueueMainWindowGeometryMaintenance(includeResponsiveLayout: false);
        }
    }
}
