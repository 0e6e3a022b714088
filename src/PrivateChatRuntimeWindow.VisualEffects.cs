/*
 * Builds the meter bars, sends typed private messages, runs the window's visual effects and
 * handles its load and close lifecycle. The effects share one tick-driven model:
 * PrivateParticleTimer_Tick reapplies FxManager's shared settings whenever
 * FxManager.SharedFxVersion changes, advances the shine sweep and moves, fades and removes the
 * particles held in privateParticles and drawn on privateEffectsCanvas. Every ShouldPrivate… gate
 * here returns false, so the apply, refresh and tick paths take their hide, clear or stop
 * branches. Closed sets privateWindowClosed first, which a pending send re-reads in its finally,
 * and then drops callbacks, the overlay, the timer and the cancellation source.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace ObneBex
{
    internal sealed partial class PrivateChatRuntimeWindow : ObneBex.Windows.DesignerEditable.PrivateChatWindow
    {
        /// <summary>
        /// Returns a 12-pixel rounded bar with a fill that starts empty. The fill and its glow come
        /// back through the out parameters so the caller can later set the fill's width and adjust
        /// the glow. The incoming flag swaps only the first two gradient stops: incoming runs light
        /// blue, then orange at 0.45, then accent. Outgoing runs orange, then light blue, then
        /// accent.
        /// </summary>
        private Border CreateMeterBar(System.Windows.Media.Color color, out Border fill, out System.Windows.Media.Effects.DropShadowEffect glow, bool incoming)
        {
            // ClipToBounds keeps the growing fill and its halo inside the rounded outline instead
            // of spilling past the 6-pixel corners.
            Border bar = new Border
            {
                Height = 12,
                CornerRadius = new CornerRadius(6),
                BorderBrush = new System.Windows.Media.SolidColorBrush(color),
                BorderThickness = new Thickness(1),
                Background = new System.Windows.Media.SolidColorBrush(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(7, 16, 21))),
                ClipToBounds = true,
                Margin = new Thickness(0, 4, 0, 4)
            };

            Grid grid = new Grid();
            // ShadowDepth 0 centres the shadow under the fill, so it reads as a glow of the bar's
            // colour rather than an offset shadow.
            glow = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = color,
                BlurRadius = 12,
                ShadowDepth = 0,
                Opacity = 0.62
            };
            // Zero width with left alignment means the bar shows empty until the caller sets
            // Width. The 1-pixel margin keeps the fill inside the 1-pixel border, and the radius
            // of 5 is the outer 6 minus that inset.
            fill = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = 0,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(1),
                Effect = glow
            };

            // The gradient uses relative coordinates from (0,0) to (1,0), so the stops stretch
            // across whatever width the fill currently has instead of a fixed pixel span.
            System.Windows.Media.LinearGradientBrush fillBrush = new System.Windows.Media.LinearGradientBrush();
            fillBrush.StartPoint = new System.Windows.Point(0, 0);
            fillBrush.EndPoint = new System.Windows.Point(1, 0);
            if (incoming)
            {
                fillBrush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(120, 190, 255)), 0));
                fillBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 82, 0), 0.45));
                fillBrush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.CurrentUiAccentColor, 1.0));
            }
            else
            {
                fillBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 82, 0), 0));
                fillBrush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(120, 190, 255)), 0.45));
                fillBrush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.CurrentUiAccentColor, 1.0));
            }
            // The fill is the grid's only child. The grid gives it a layout slot in which its left
            // alignment and explicit width take effect.
            fill.Background = fillBrush;
            grid.Children.Add(fill);
            bar.Child = grid;
            return bar;
        }

        /// <summary>
        /// The awaited method wraps its work in its own try/catch, so failures during a send are
        /// logged and shown there rather than escaping this async void handler.
        /// </summary>
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            await SendCurrentMessageAsync();
        }

        private async void MessageBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Return sends. Other keys pass through untouched to the text box.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Handled is set before the await. Routing continues synchronously once the first
                // await yields, so setting it afterwards would come too late to stop other
                // handlers from seeing the key.
                e.Handled = true;
                await SendCurrentMessageAsync();
            }
        }

        /// <summary>
        /// Sends the trimmed text of the message box through SendRequested. The text is cleared
        /// only when the send succeeds. On a failed or throwing send the text is kept and a system
        /// line is shown. Past the in-progress check, the finally block always clears the flag and
        /// re-enables the button, unless the window is closed or the user is blocked.
        /// </summary>
        private async System.Threading.Tasks.Task SendCurrentMessageAsync()
        {
            // The in-progress flag stops a second Return press or click from sending twice
            // while the first await is pending. Once the window has closed, nothing is sent.
            // This check stays outside the try, so its return does not run the finally below.
            if (privateWindowClosed || privateMessageSendInProgress) return;
            try
            {
                if (blocked)
                {
                    AddMessage("[SYSTEM] User is blocked locally. Unblock before sending.");
                    return;
                }

                // A missing box ends the send silently. Because the flag is not yet set here, the
                // finally only re-asserts the cleared flag and the button state.
                if (messageBox == null) return;
                string message = messageBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(message)) return;

                // The limit applies to the trimmed text. Surrounding whitespace does not count, so
                // 2000 characters plus trailing spaces still goes through.
                if (message.Length > 2000)
                {
                    AddMessage("[SYSTEM] Private messages are limited to 2000 characters.");
                    messageBox.Focus();
                    return;
                }

                // The delegate is copied to a local first. Closed sets SendRequested to null, and
                // the copy keeps the null check and the call below on the same delegate.
                var handler = SendRequested;
                if (handler == null)
                {
                    AddMessage("[SYSTEM] Private messaging is unavailable. Reconnect and reopen this chat.");
                    AppLogger.Warn("Private message send requested without a configured MainWindow callback.");
                    messageBox.Focus();
                    return;
                }

                // The flag and the disabled button are set only after every validation passes.
                // Each early return above therefore leaves the button usable, and the finally then
                // restores both.
                privateMessageSendInProgress = true;
                if (sendButton != null) sendButton.IsEnabled = false;

                // The box is cleared only if its trimmed text still equals what was sent. If the
                // user sends "hi" and types "hi there" while the await is pending, the comparison
                // fails and the new text is kept.
                bool sent = await handler(targetUser, message);
                if (sent && messageBox != null && string.Equals(messageBox.Text.Trim(), message, StringComparison.Ordinal))
                {
                    messageBox.Clear();
                }
                else if (!sent)
                {
                    // A successful send whose text was edited meanwhile falls through both
                    // branches. It clears nothing and shows no system line.
                    AddMessage("[SYSTEM] The message was not sent. Your text has been kept so you can retry.");
                }

                // Focus returns to the box whatever the outcome. The null-conditional guards
                // against the box being absent by the time the await resumes.
                messageBox?.Focus();
            }
            catch (Exception ex)
            {
                AppLogger.Error("SendCurrentMessageAsync failed.", ex);
                AddMessage("[SYSTEM] The private message could not be sent. Your text has been kept.");
            }
            finally
            {
                privateMessageSendInProgress = false;
                // blocked and privateWindowClosed are re-read here because either may have changed
                // during the await. A window closed mid-send keeps its button disabled.
                if (sendButton != null) sendButton.IsEnabled = !blocked && !privateWindowClosed;
            }
        }

        /// <summary>
        /// Despite its name, this method neither creates nor shows an overlay. It only hides an
        /// existing one when the overlay effects are off.
        /// </summary>
        private void EnsurePrivateProfessionalMagicOverlay()
        {
            StopPrivateMagicOverlayIfDisabled();
        }
        /// <summary>
        /// Positions nothing. Like the method above, it only delegates to the hide check, so
        /// callers that "position" the overlay in fact hide it while effects are off.
        /// </summary>
        private void EnsurePrivateMagicOverlayPositioned()
        {
            StopPrivateMagicOverlayIfDisabled();
        }
        /// <summary>
        /// ShouldPrivateClickBurstRun returns false, so every click takes the early branch and
        /// hides any overlay. The burst path below runs only if that gate ever returns true.
        /// </summary>
        private void PrivateWindow_ProfessionalMagicClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (!ShouldPrivateClickBurstRun())
                {
                    StopPrivateMagicOverlayIfDisabled();
                    return;
                }
                EnsurePrivateMagicOverlayPositioned();
                if (privateProfessionalMagicOverlay == null) return;
                System.Windows.Point p = e.GetPosition(this);
                privateProfessionalMagicOverlay.ClickBurst(p);
            }
            catch (Exception ex) { AppLogger.Error("PrivateWindow_ProfessionalMagicClick failed.", ex); }
        }
        private void PrivateWindow_ProfessionalMagicTrailMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // The handler continues only when either the trail or the glow gate returns true.
                // With both returning false, every mouse move hides the overlay and returns.
                if (!ShouldPrivateCursorTrailRun() && !ShouldPrivateCursorGlowRun())
                {
                    StopPrivateMagicOverlayIfDisabled();
                    return;
                }
                DateTime now = DateTime.UtcNow;
                // This throttle keeps trail points at least 38 ms apart, about 26 per second at
                // most. The timestamp is updated only when a point passes, so skipped moves do not
                // push the next allowed time back.
                if ((now - privateLastProfessionalMagicTrailTime).TotalMilliseconds < 38) return;
                privateLastProfessionalMagicTrailTime = now;
                EnsurePrivateMagicOverlayPositioned();
                if (privateProfessionalMagicOverlay == null) return;
                System.Windows.Point p = e.GetPosition(this);
                privateProfessionalMagicOverlay.TrailAt(p);
            }
            catch (Exception ex) { AppLogger.Error("PrivateWindow_ProfessionalMagicTrailMove failed.", ex); }
        }
        private void PrivateHeader_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The double-click test comes first. The first press of a double click arrives
                // with ClickCount 1 and starts a drag, and the second press toggles between
                // maximized and normal.
                if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ClickCount == 2)
                {
                    WindowState = WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized;
                }
                else if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    // DragMove throws when the left button is not down, which is why the
                    // pressed-state check and the surrounding catch are there.
                    DragMove();
                }
            }
            catch (Exception ex) { AppLogger.Error("PrivateHeader_MouseLeftButtonDown failed.", ex); }
        }
        /// <summary>
        /// Public entry point that may be called off the UI thread. BeginInvoke moves the work onto
        /// this window's dispatcher at Background priority. The outer catch logs failures to queue
        /// the work, and the inner catch logs failures inside the queued work, which would
        /// otherwise surface on the dispatcher.
        /// </summary>
        public void RefreshPrivateFxFromSharedState()
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        ApplyPrivateFxSharedState();

                        // Start and Stop are called only when the timer's state must change. Both
                        // checks skip when privateParticleTimer is null, which Loaded leaves it
                        // as.
                        if (privateParticleTimer != null && ShouldPrivateParticlesRun() && !privateParticleTimer.IsEnabled)
                            privateParticleTimer.Start();

                        if (privateParticleTimer != null && !ShouldPrivateParticlesRun() && privateParticleTimer.IsEnabled)
                            privateParticleTimer.Stop();

                        // The layer and dropdown fixes run after the effect state is applied, in
                        // the same queued callback.
                        FixPrivateInteractiveLayers();
                        FixPrivateDropdowns();
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("RefreshPrivateFxFromSharedState failed.", ex);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                AppLogger.Error("RefreshPrivateFxFromSharedState failed.", ex);
            }
        }
        /// <summary>
        /// Closed removes this handler from FxManager.SharedFxChanged. It only forwards to the
        /// refresh, which hops to the dispatcher.
        /// </summary>
        private void PrivateSharedFxChanged()
        {
            RefreshPrivateFxFromSharedState();
        }
        private bool ShouldPrivateCursorTrailRun()
        {
            // Fixed result: the cursor trail is reported as off, so the trail-move handler never
            // reaches TrailAt.
            return false;
        }

        private bool ShouldPrivateClickBurstRun()
        {
            // Fixed result: the click burst is reported as off.
            return false;
        }

        private bool ShouldPrivateCursorGlowRun()
        {
            // Fixed result: the cursor glow is reported as off.
            return false;
        }

        private bool ShouldPrivateMagicOverlayRun()
        {
            // With all three gates returning false, this returns false, so
            // StopPrivateMagicOverlayIfDisabled always clears and hides the overlay whenever one
            // exists.
            return ShouldPrivateCursorTrailRun() || ShouldPrivateClickBurstRun() || ShouldPrivateCursorGlowRun();
        }

        private void StopPrivateMagicOverlayIfDisabled()
        {
            try
            {
                // When any overlay effect is active, the overlay is left alone. Otherwise an
                // existing overlay is cleared and hidden but not closed or released; only Closed
                // does that.
                if (ShouldPrivateMagicOverlayRun()) return;
                if (privateProfessionalMagicOverlay != null) privateProfessionalMagicOverlay.ClearAndHide();
            }
            catch (Exception ex) { AppLogger.Error("StopPrivateMagicOverlayIfDisabled failed.", ex); }
        }
        private void ApplyPrivateFxSharedState()
        {
            try
            {
                // The version is recorded first. The tick then sees no change and does not reapply
                // the same settings on its next pass.
                lastSeenSharedFxVersion = FxManager.SharedFxVersion;

                // The master switch overrides every individual effect. Shine, particles and
                // overlay are all hidden, and the method returns before the button glow step, so
                // buttons keep whatever Effect they last had.
                if (!FxManager.SharedPrivateFxEnabled)
                {
                    if (privateShineSweep != null)
                        privateShineSweep.Opacity = 0;

                    privateShineActive = false;
                    // A cooldown of 20 ticks makes a re-enabled shine wait briefly before its next
                    // sweep instead of appearing mid-window.
                    privateShineCooldownTicks = 20;

                    ClearPrivateParticles();
                    StopPrivateMagicOverlayIfDisabled();
                    return;
                }

                // ShouldPrivateShineRun returns false, so whenever the master switch is on, this
                // branch always hides the sweep and resets its cooldown.
                if (!ShouldPrivateShineRun())
                {
                    if (privateShineSweep != null)
                        privateShineSweep.Opacity = 0;

                    privateShineActive = false;
                    privateShineCooldownTicks = 20;
                }

                if (!ShouldPrivateParticlesRun())
                {
                    ClearPrivateParticles();
                }

                StopPrivateMagicOverlayIfDisabled();

                // With ShouldPrivateMagicOverlayRun returning false, this branch is skipped.
                if (ShouldPrivateMagicOverlayRun())
                {
                    EnsurePrivateMagicOverlayPositioned();
                }

                // This walks the whole visual tree on every apply. It sets or clears the Effect on
                // each button, replacing any other Effect a button had.
                foreach (var button in FindVisualChildren<Button>(this))
                {
                    if (button == null) continue;

                    if (FxManager.SharedPrivateButtonGlowEnabled)
                    {
                        button.Effect = CreatePrivateEliteGlow(
                            RczSkinManager.CurrentAccentPrimaryColor,
                            10,
                            0.32);
                    }
                    else
                    {
                        button.Effect = null;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyPrivateFxSharedState failed.", ex);
            }
        }
        /// <summary>
        /// The synchronous steps run first. Queued work then runs by priority: the Background items
        /// (initial aspect, layer fix, dropdown fix) run in queue order before the ApplicationIdle
        /// item. So FixPrivateInteractiveLayers runs twice, and DebugPrivateActionWiring runs once
        /// now and again at idle, after layout has settled.
        /// </summary>
        private void PrivateChatWindow_Loaded(object sender, RoutedEventArgs e)
        {
            EnsurePrivateVoiceControlWiring();
            RefreshProfileAvatar();
            CenterPrivateWindowAboveOwner();
            Dispatcher.BeginInvoke(new Action(ApplyInitialPrivateClientAspect), System.Windows.Threading.DispatcherPriority.Background);

            // This is applied synchronously so button glow and hidden effects are in place before
            // the first queued callbacks run.
            ApplyPrivateFxSharedState();
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FixPrivateInteractiveLayers();
                    DebugPrivateActionWiring();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex) { AppLogger.Error("PrivateChatWindow_Loaded failed.", ex); }

            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FixPrivateInteractiveLayers();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex) { AppLogger.Error("PrivateChatWindow_Loaded failed.", ex); }

            DebugPrivateActionWiring();
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FixPrivateDropdowns();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex) { AppLogger.Error("PrivateChatWindow_Loaded failed.", ex); }

            try
            {
                // Clearing the canvas and re-adding only the sweep removes any leftover particle
                // shapes. The particle list is then emptied to match, keeping canvas and list in
                // step.
                if (privateEffectsCanvas != null && privateShineSweep != null)
                {
                    privateEffectsCanvas.Children.Clear();
                    privateEffectsCanvas.Children.Add(privateShineSweep);
                }

                privateParticles.Clear();
            }
            catch (Exception ex) { AppLogger.Error("PrivateChatWindow_Loaded failed.", ex); }
            // Leaving the field null makes the refresh's start and stop checks skip. Closed then
            // finds no timer to stop.
            privateParticleTimer = null;
        }

        private void PrivateChatWindow_Closed(object sender, EventArgs e)
        {
            // This flag is set first. A send still awaiting its handler then leaves the button
            // disabled in its finally, and any new send attempt returns at once.
            privateWindowClosed = true;
            ObneBex.Services.Chat.EmojiPaletteService.CloseForOwner(this);
            CloseActivePrivateImageViewer();
            // The check skips a repeated Cancel if the source was already cancelled. Cancellation
            // happens before disposal further down.
            if (!privateWindowLifetimeCancellation.IsCancellationRequested)
            {
                privateWindowLifetimeCancellation.Cancel();
            }
            // Clearing every callback field drops this window's references to its subscribers.
            // Nothing can invoke them after close, and the copy taken in the send path keeps an
            // in-flight call valid.
            SendRequested = null;
            PrivateFileShareRequested = null;
            PrivateVoiceStartRequested = null;
            PrivateVoiceStopRequested = null;
            PrivateHandsFreeChanged = null;
            PrivatePushToTalkChanged = null;
            PrivateCameraRequested = null;
            BlockStateChanged = null;
            ClearPrivateMessageAvatarReferences();
            FxManager.SharedFxChanged -= PrivateSharedFxChanged;
            // The overlay is hidden, closed and released here, unlike the hide path, which only
            // clears and hides it.
            if (privateProfessionalMagicOverlay != null)
            {
                privateProfessionalMagicOverlay.ClearAndHide();
                privateProfessionalMagicOverlay.Close();
                privateProfessionalMagicOverlay = null;
            }

            try
            {
                if (privateParticleTimer != null)
                {
                    // The timer is copied and the field cleared before Stop, so any code that
                    // checks the field during teardown already sees null. The tick handler is then
                    // detached so the timer holds no reference back to this window.
                    System.Windows.Threading.DispatcherTimer timer = privateParticleTimer;
                    privateParticleTimer = null;
                    timer.Stop();
                    timer.Tick -= PrivateParticleTimer_Tick;
                }

                privateParticles.Clear();
                PreviewMouseLeftButtonDown -= PrivateWindow_ProfessionalMagicClick;
                PreviewMouseMove -= PrivateWindow_ProfessionalMagicTrailMove;
                // The cancellation source is disposed last, after its Cancel above, inside the try
                // so a failure here is logged rather than thrown from the Closed event.
                privateWindowLifetimeCancellation.Dispose();
            }
            catch (Exception ex) { AppLogger.Error("PrivateChatWindow_Closed failed.", ex); }
        }
        private void PrivateChatWindow_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Builds the diagonal light band. It is 220 wide and 1100 tall, ignores hit testing so
        /// clicks pass through, and is invisible until the shine update raises its opacity. On any
        /// failure it logs and returns null, which callers check for.
        /// </summary>
        private Rectangle CreatePrivateShineSweep()
        {
            try
            {
                Rectangle sweep = new Rectangle
                {
                    Width = 220,
                    Height = 1100,
                    IsHitTestVisible = false,
                    Opacity = 0
                };

                System.Windows.Media.LinearGradientBrush brush = new System.Windows.Media.LinearGradientBrush();
                brush.StartPoint = new System.Windows.Point(0, 0);
                brush.EndPoint = new System.Windows.Point(1, 0);

                // The band is transparent at both edges, faint cyan at 0.30, accent at alpha 115
                // in the middle and faint pink at 0.68, so it fades out on both sides.
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AccentPrimaryWithAlpha(0), 0.0));
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(28, 170, 240, 255)), 0.30));
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AccentPrimaryWithAlpha(115), 0.50));
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(34, 255, 95, 175)), 0.68));
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AccentPrimaryWithAlpha(0), 1.0));

                sweep.Fill = brush;
                // RotateTransform with no centre turns the band 12 degrees about its top-left
                // corner.
                System.Windows.Media.RotateTransform rotate = new System.Windows.Media.RotateTransform(12);
                sweep.RenderTransform = rotate;

                sweep.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(214, 248, 255)),
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = 0.22
                };

                // The start position lies left of and above the canvas, so the first visible
                // frames come from the sweep moving in.
                Canvas.SetLeft(sweep, -260);
                Canvas.SetTop(sweep, -200);

                return sweep;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CreatePrivateShineSweep failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// One tick of the sweep. While inactive it counts the cooldown down. When active it moves
        /// right, fades in over the first 16% of the path and out over the last 20%, then starts a
        /// new random cooldown.
        /// </summary>
        private void UpdatePrivateWindowShine()
        {
            try
            {
                if (privateEffectsCanvas == null || privateShineSweep == null) return;

                // Before layout, ActualWidth and ActualHeight are 0, so the window's Width and
                // Height stand in.
                double width = privateEffectsCanvas.ActualWidth > 0 ? privateEffectsCanvas.ActualWidth : Width;
                double height = privateEffectsCanvas.ActualHeight > 0 ? privateEffectsCanvas.ActualHeight : Height;

                // The band is made at least 900 tall, or 1.5 times the height, and raised by 22%
                // of the height so its 12-degree tilt still spans the whole canvas.
                privateShineSweep.Height = Math.Max(900, height * 1.5);
                Canvas.SetTop(privateShineSweep, -height * 0.22);

                if (!privateShineActive)
                {
                    if (privateShineCooldownTicks > 0)
                    {
                        privateShineCooldownTicks--;
                        privateShineSweep.Opacity = 0;
                        return;
                    }

                    // A new sweep restarts at -260, the same x that the progress formula treats as
                    // 0.
                    privateShineActive = true;
                    privateShineX = -260;
                    privateShineSweep.Opacity = 0;
                }

                // The speed multiplier is floored at 0.35, so the band always moves at least 3.5
                // pixels per tick. At multiplier 1 it moves 10.
                privateShineX += 10.0 * Math.Max(0.35, FxManager.SharedParticleSpeedMultiplier);
                Canvas.SetLeft(privateShineSweep, privateShineX);

                double endX = width + 260;
                // Progress runs from 0 at x = -260 to 1 at x = endX. For a canvas 600 wide, endX
                // is 860 and the span is 1120. At x = -160, progress is 100/1120 ≈ 0.089, giving
                // opacity 0.089/0.16 × 0.22 ≈ 0.12 at multiplier 1.
                double progress = (privateShineX + 260.0) / Math.Max(1, endX + 260);

                if (progress < 0.16)
                    privateShineSweep.Opacity = (progress / 0.16) * 0.22 * Math.Max(0, FxManager.SharedParticleOpacityMultiplier);
                else if (progress > 0.80)
                    privateShineSweep.Opacity = Math.Max(0, (1.0 - progress) / 0.20) * 0.22 * Math.Max(0, FxManager.SharedParticleOpacityMultiplier);
                else
                    privateShineSweep.Opacity = 0.22 * Math.Max(0, FxManager.SharedParticleOpacityMultiplier);

                // Once past endX, the sweep waits 220 to 379 ticks before running again, since
                // Next(0,160) yields 0 to 159.
                if (privateShineX > endX)
                {
                    privateShineActive = false;
                    privateShineSweep.Opacity = 0;
                    privateShineCooldownTicks = 220 + privateFxRandom.Next(0, 160);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("UpdatePrivateWindowShine failed.", ex);
            }
        }

        /// <summary>
        /// Maps the button's centre into canvas coordinates. A missing canvas or button, or a
        /// translation that throws because the two share no visual ancestor, yields (0,0).
        /// </summary>
        private System.Windows.Point GetButtonCenter(Button button)
        {
            try
            {
                if (privateEffectsCanvas == null || button == null) return new System.Windows.Point(0, 0);
                return button.TranslatePoint(new System.Windows.Point(button.ActualWidth / 2.0, button.ActualHeight / 2.0), privateEffectsCanvas);
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetButtonCenter failed.", ex);
                return new System.Windows.Point(0, 0);
            }
        }
        private bool ShouldPrivateShineRun()
        {
            // Fixed result: the shine is reported as off, so the tick and apply paths keep the
            // sweep hidden.
            return false;
        }
        private bool ShouldPrivateParticlesRun()
        {
            // Fixed result: particles are reported as off, so every spawn method returns at once
            // and the tick clears any particles left over.
            return false;
        }
        /// <summary>
        /// Picks uniformly among the enabled particle kinds. It returns an empty string when none
        /// is enabled, which makes the spawner stop.
        /// </summary>
        private string PickPrivateParticleMode()
        {
            try
            {
                System.Collections.Generic.List<string> options = new System.Collections.Generic.List<string>();

                if (FxManager.SharedPrivateEmbersEnabled) options.Add("EMBER");
                if (FxManager.SharedPrivateGhostParticlesEnabled) options.Add("GHOST");
                if (FxManager.SharedPrivateSparksEnabled) options.Add("SPARK");

                if (options.Count <= 0) return "";

                return options[privateFxRandom.Next(0, options.Count)];
            }
            catch (Exception ex)
            {
                AppLogger.Error("PickPrivateParticleMode failed.", ex);
                // If picking fails, embers are the fallback kind when enabled, otherwise nothing.
                return FxManager.SharedPrivateEmbersEnabled ? "EMBER" : "";
            }
        }

        private void ClearPrivateParticles()
        {
            try
            {
                // The loop walks backwards so RemoveAt does not shift entries that are still to be
                // visited. Entries leave the list even when the canvas or shape is missing.
                for (int i = privateParticles.Count - 1; i >= 0; i--)
                {
                    PrivateParticle particle = privateParticles[i];
                    if (particle != null && particle.Shape != null && privateEffectsCanvas != null)
                        privateEffectsCanvas.Children.Remove(particle.Shape);

                    privateParticles.RemoveAt(i);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClearPrivateParticles failed.", ex);
            }
        }

        private void SpawnAmbientEmbers()
        {
            try
            {
                if (!ShouldPrivateParticlesRun()) return;

                // Count is 10 × the amount multiplier, floored at 0.25 and rounded, with at least
                // 4. A multiplier of 0.3 gives 3, raised to 4; a multiplier of 2 gives 20.
                int count = Math.Max(4, (int)Math.Round(10 * Math.Max(0.25, FxManager.SharedParticleAmountMultiplier)));

                for (int i = 0; i < count; i++)
                {
                    // Each ember starts at a random point within the larger of the window size and
                    // 520×560, one particle per spawn call.
                    System.Windows.Point p = new System.Windows.Point(
                        privateFxRandom.Next(0, Math.Max(1, (int)Math.Max(Width, 520))),
                        privateFxRandom.Next(0, Math.Max(1, (int)Math.Max(Height, 560))));

                    SpawnPrivateParticles(p, 1, false);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SpawnAmbientEmbers failed.", ex);
            }
        }
        private void SpawnPrivateParticles(System.Windows.Point origin, int count, bool burst)
        {
            try
            {
                if (privateEffectsCanvas == null || !ShouldPrivateParticlesRun()) return;

                // The cap is 42 × the amount multiplier, floored at 0.25, with at least 12. At
                // 0.25, Math.Round(10.5) rounds to even, giving 10, which is raised to 12.
                int maxParticles = Math.Max(12, (int)Math.Round(42 * Math.Max(0.25, FxManager.SharedParticleAmountMultiplier)));

                // The oldest particles are dropped first, since new ones are appended. The trim
                // runs before adding, so a full list of 42 can grow to 48 after this call.
                while (privateParticles.Count > maxParticles)
                {
                    PrivateParticle old = privateParticles[0];

                    if (old != null && old.Shape != null)
                        privateEffectsCanvas.Children.Remove(old.Shape);

                    privateParticles.RemoveAt(0);
                }

                string mode = PickPrivateParticleMode();
                if (string.IsNullOrWhiteSpace(mode)) return;

                // Each call adds between 1 and 6 particles. A count of 0 or less still adds one.
                int spawnCount = Math.Max(1, Math.Min(6, count));

                for (int i = 0; i < spawnCount; i++)
                {
                    // Burst particles are 3 to 7 pixels and ambient ones 2 to 6.5, both scaled by
                    // the size multiplier floored at 0.5.
                    double size = (burst
                        ? (3.0 + privateFxRandom.NextDouble() * 4.0)
                        : (2.0 + privateFxRandom.NextDouble() * 4.5)) * Math.Max(0.5, FxManager.SharedParticleSizeMultiplier);

                    Ellipse particle = new Ellipse
                    {
                        Width = size,
                        Height = size,
                        IsHitTestVisible = false,
                        Focusable = false
                    };

                    System.Windows.Media.RadialGradientBrush brush = new System.Windows.Media.RadialGradientBrush();

                    // Kinds are matched ignoring case. Anything other than GHOST or SPARK gets the
                    // ember colours and motion.
                    if (string.Equals(mode, "GHOST", StringComparison.OrdinalIgnoreCase))
                    {
                        brush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(225, 235, 230, 255), 0));
                        brush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(160, 156, 90, 255)), 0.44));
                        brush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AdaptColor(System.Windows.Media.Color.FromArgb(0, 156, 90, 255)), 1));

                        particle.Effect = CreatePrivateEliteGlow(
                            RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(156, 90, 255)),
                            12 + size,
                            0.62);
                    }
                    else if (string.Equals(mode, "SPARK", StringComparison.OrdinalIgnoreCase))
                    {
                        brush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(255, 245, 255, 255), 0));
                        brush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AccentPrimaryWithAlpha(210), 0.46));
                        brush.GradientStops.Add(new System.Windows.Media.GradientStop(RczSkinManager.AccentPrimaryWithAlpha(0), 1));

                        particle.Effect = CreatePrivateEliteGlow(
                            RczSkinManager.CurrentAccentPrimaryColor,
                            10 + size,
                            0.72);
                    }
                    else
                    {
                        brush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(255, 255, 236, 155), 0));
                        brush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(220, 255, 104, 31), 0.46));
                        brush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 28, 0), 1));

                        particle.Effect = CreatePrivateEliteGlow(
                            System.Windows.Media.Color.FromRgb(255, 92, 0),
                            10 + size,
                            0.70);
                    }

                    particle.Fill = brush;
                    // Particles start invisible. The tick sets their opacity from remaining life
                    // on its first pass.
                    particle.Opacity = 0.0;

                    PrivateParticle model = new PrivateParticle();
                    model.Shape = particle;
                    // Each particle is jittered by up to ±10 pixels on both axes, so particles
                    // from one origin do not stack.
                    model.X = origin.X + privateFxRandom.NextDouble() * 20 - 10;
                    model.Y = origin.Y + privateFxRandom.NextDouble() * 20 - 10;

                    // Wind is added to the horizontal velocity before the speed scaling. Negative
                    // vertical velocity moves up on the canvas.
                    double wind = FxManager.SharedParticleWindDirection;
                    double speedMul = Math.Max(0.25, FxManager.SharedParticleSpeedMultiplier);

                    if (string.Equals(mode, "GHOST", StringComparison.OrdinalIgnoreCase))
                    {
                        // Ghosts rise steadily with little sideways drift.
                        model.VX = ((privateFxRandom.NextDouble() * 0.4 - 0.2) + wind) * speedMul;
                        model.VY = -(0.75 + privateFxRandom.NextDouble() * 0.75) * speedMul;
                        model.MaxLife = 80 + privateFxRandom.Next(0, 70);
                    }
                    else if (string.Equals(mode, "SPARK", StringComparison.OrdinalIgnoreCase))
                    {
                        // Sparks scatter in all directions around the wind.
                        model.VX = ((privateFxRandom.NextDouble() * 1.5 - 0.75) + wind) * speedMul;
                        model.VY = (-0.50 + privateFxRandom.NextDouble() * 1.00) * speedMul;
                        model.MaxLife = 35 + privateFxRandom.Next(0, 45);
                    }
                    else
                    {
                        // Embers drift right and slightly upward.
                        model.VX = (0.85 + privateFxRandom.NextDouble() * 1.75 + wind) * speedMul;
                        model.VY = (-0.25 - privateFxRandom.NextDouble() * 0.80) * speedMul;
                        model.MaxLife = 70 + privateFxRandom.Next(0, 70);
                    }

                    // Life counts down from MaxLife one per tick. Ghosts live 80 to 149 ticks,
                    // sparks 35 to 79 and embers 70 to 139.
                    model.Life = model.MaxLife;

                    privateParticles.Add(model);
                    privateEffectsCanvas.Children.Add(particle);

                    Canvas.SetLeft(particle, model.X);
                    Canvas.SetTop(particle, model.Y);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SpawnPrivateParticles failed.", ex);
            }
        }
        private void PrivateParticleTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // While the window is hidden or minimized, nothing moves or spawns, so particles
                // resume where they stopped.
                if (privateEffectsCanvas == null || !IsVisible || WindowState == System.Windows.WindowState.Minimized)
                    return;
                // A changed shared version reapplies settings and restarts the shine cooldown at
                // 20 ticks, so the sweep does not keep running under old settings.
                if (lastSeenSharedFxVersion != FxManager.SharedFxVersion)
                {
                    lastSeenSharedFxVersion = FxManager.SharedFxVersion;
                    ApplyPrivateFxSharedState();

                    if (privateShineSweep != null)
                        privateShineSweep.Opacity = 0;

                    privateShineActive = false;
                    privateShineCooldownTicks = 20;
                }
                if (ShouldPrivateShineRun())
                    UpdatePrivateWindowShine();
                else if (privateShineSweep != null)
                    privateShineSweep.Opacity = 0;
                if (ShouldPrivateParticlesRun())
                {
                    // The spawn size per event is the rounded amount multiplier, at least 1, and
                    // the spawner caps it at 6.
                    int spawnAmount = Math.Max(1, (int)Math.Round(FxManager.SharedParticleAmountMultiplier));

                    // The chance of a spawn per tick is 0.20 × the amount multiplier, floored at
                    // 0.25 and capped at 0.9. A multiplier of 1 gives 20%, and 5 or more hits the
                    // 0.9 cap.
                    if (privateFxRandom.NextDouble() < Math.Min(0.9, 0.20 * Math.Max(0.25, FxManager.SharedParticleAmountMultiplier)))
                    {
                        double width = privateEffectsCanvas.ActualWidth > 0 ? privateEffectsCanvas.ActualWidth : Math.Max(520, Width);
                        double height = privateEffectsCanvas.ActualHeight > 0 ? privateEffectsCanvas.ActualHeight : Math.Max(560, Height);

                        // Spawns land in the lower part of the canvas, between 45% and 95% of its
                        // height.
                        System.Windows.Point p = new System.Windows.Point(
                            privateFxRandom.NextDouble() * width,
                            height * (0.45 + privateFxRandom.NextDouble() * 0.50));

                        SpawnPrivateParticles(p, spawnAmount, false);
                    }
                }
                else if (privateParticles.Count > 0)
                {
                    ClearPrivateParticles();
                }

                double opacityMul = Math.Max(0.0, FxManager.SharedParticleOpacityMultiplier);
                double speedMul = Math.Max(0.25, FxManager.SharedParticleSpeedMultiplier);

                // The loop walks backwards so removals inside it do not skip entries.
                for (int i = privateParticles.Count - 1; i >= 0; i--)
                {
                    PrivateParticle p = privateParticles[i];

                    if (p == null || p.Shape == null)
                    {
                        privateParticles.RemoveAt(i);
                        continue;
                    }

                    // Life drops before t is computed, so on the first tick t is already (MaxLife
                    // − 1)/MaxLife.
                    p.Life -= 1.0;

                    p.X += p.VX;
                    p.Y += p.VY;

                    // Each tick nudges particles slightly right and speeds their climb, scaled by
                    // the speed multiplier.
                    p.VX += 0.003 * speedMul;
                    p.VY -= 0.002 * speedMul;

                    // t falls from about 1 to 0 over the particle's life. A MaxLife of zero or
                    // less gives t = 0 rather than a division by zero.
                    double t = p.MaxLife <= 0 ? 0 : p.Life / p.MaxLife;

                    // Particles are removed when expired, or once more than 60 pixels past the
                    // left or top edge or 80 past the right or bottom.
                    if (p.Life <= 0 ||
                        p.X < -60 ||
                        p.Y < -60 ||
                        p.X > privateEffectsCanvas.ActualWidth + 80 ||
                        p.Y > privateEffectsCanvas.ActualHeight + 80)
                    {
                        privateEffectsCanvas.Children.Remove(p.Shape);
                        privateParticles.RemoveAt(i);
                        continue;
                    }

                    Canvas.SetLeft(p.Shape, p.X);
                    Canvas.SetTop(p.Shape, p.Y);

                    // With MaxLife 100 and opacity multiplier 1, after 50 ticks t = 0.5, opacity
                    // is 0.5 and the scale below is 1.05. Opacity never exceeds 0.95.
                    p.Shape.Opacity = Math.Max(0, Math.Min(0.95, t * opacityMul));

                    // The scale shrinks from about 1.55 to 0.55. The transform's centre is its
                    // default top-left, so particles shrink toward that corner.
                    p.Shape.RenderTransform = new System.Windows.Media.ScaleTransform(0.55 + t, 0.55 + t);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("PrivateParticleTimer_Tick failed.", ex);
            }
        }
    }
}
