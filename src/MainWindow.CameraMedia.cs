/*
 * Sizes and places the main window on the monitor it is on. It also switches between windowed
 * screen-size profiles and a chrome-free framed fullscreen mode, and exposes conference state to
 * the video call window. Win32 monitor rectangles are read with MonitorFromWindow and
 * GetMonitorInfo, then converted from device pixels to WPF units before any Left, Top, Width or
 * Height is set. Framed fullscreen is tracked by customMaximized, and its border comes from
 * fullscreenFrameInset. The restore fields are captured before fullscreen is entered and read back
 * when ToggleMaximizeRestore leaves it. Header, minimize, maximize and close handlers route into
 * these helpers. Mouse handlers throttle cursor trails and click bursts for the FX surface, and
 * the Conference properties read cameraConferenceController so the call window can render names,
 * invites and media flags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ObneBex.Services.Camera;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Has two paths. In framed fullscreen it pins the window to GetFramedFullscreenArea and
        /// returns. Otherwise it caps the maximum size at the work area minus 20 and shrinks the
        /// window to that cap. It then moves the window so it sits at least 10px inside each edge.
        /// Example: a 1366 x 728 work area at (0,0) gives caps of 1346 x 708, so a 1400-wide window
        /// at Left 0 becomes 1346 wide with Left 10, and its right edge lands exactly on the safe
        /// right of 1356.
        /// </summary>
        private void ApplyTaskbarSafeLimits()
        {
            try
            {
                Rect area = GetCurrentMonitorWorkArea();

                // A zero-sized rectangle from the monitor lookup falls back to the primary
                // screen's work area so the caps below stay positive.
                if (area.Width <= 0 || area.Height <= 0)
                    area = SystemParameters.WorkArea;

                // Fullscreen geometry skips the margins below because the framed area is measured
                // from the full monitor, taskbar included.
                if (customMaximized)
                {
                    Rect framedArea = GetFramedFullscreenArea();

                    MaxWidth = framedArea.Width;
                    MaxHeight = framedArea.Height;

                    Left = framedArea.Left;
                    Top = framedArea.Top;
                    Width = framedArea.Width;
                    Height = framedArea.Height;

                    return;
                }

                // The caps never fall below 760 x 560. On a work area narrower than 780 or shorter
                // than 580, the cap is therefore larger than the work area itself.
                double maxWidth = Math.Max(760, area.Width - 20);
                double maxHeight = Math.Max(560, area.Height - 20);

                MaxWidth = maxWidth;
                MaxHeight = maxHeight;

                // Only raise the minimum when the current monitor cannot fit the
                // designed minimum. This lets framed fullscreen shrink smoothly
                // to 10px or 20px borders on smaller monitors.
                if (MinWidth > maxWidth)
                    MinWidth = Math.Max(760, maxWidth);

                if (MinHeight > maxHeight)
                    MinHeight = Math.Max(560, maxHeight);

                if (Width > maxWidth)
                    Width = maxWidth;

                if (Height > maxHeight)
                    Height = maxHeight;

                // The safe rectangle is inset 10px on each side, which matches the 20 subtracted
                // from the caps.
                double safeLeft = area.Left + 10;
                double safeTop = area.Top + 10;
                double safeRight = area.Right - 10;
                double safeBottom = area.Bottom - 10;

                if (Left < safeLeft)
                    Left = safeLeft;

                if (Top < safeTop)
                    Top = safeTop;

                // Math.Max gives the left edge priority. If the window is still wider than the
                // safe span, Left stays at safeLeft and the overflow is on the right; the same
                // holds for the top edge below.
                if (Left + Width > safeRight)
                    Left = Math.Max(safeLeft, safeRight - Width);

                if (Top + Height > safeBottom)
                    Top = Math.Max(safeTop, safeBottom - Height);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyTaskbarSafeLimits failed.", ex);
            }
        }

        /// <summary>
        /// Converts a Win32 rectangle in physical pixels into WPF device-independent units using
        /// the composition target's TransformFromDevice matrix. At 150% scaling, the device
        /// rectangle (0,0)-(1920,1040) becomes (0, 0, 1280, 693.33). Before the window has a
        /// presentation source, the points pass through unscaled. Negative spans are clamped to
        /// zero width or height.
        /// </summary>
        private Rect ConvertDeviceRectToLogicalRect(RECT deviceRect)
        {
            try
            {
                System.Windows.Point topLeft = new System.Windows.Point(deviceRect.Left, deviceRect.Top);
                System.Windows.Point bottomRight = new System.Windows.Point(deviceRect.Right, deviceRect.Bottom);

                PresentationSource source = PresentationSource.FromVisual(this);

                if (source != null && source.CompositionTarget != null)
                {
                    Matrix matrix = source.CompositionTarget.TransformFromDevice;

                    topLeft = matrix.Transform(topLeft);
                    bottomRight = matrix.Transform(bottomRight);
                }

                return new Rect(
                    topLeft.X,
                    topLeft.Y,
                    Math.Max(0, bottomRight.X - topLeft.X),
                    Math.Max(0, bottomRight.Y - topLeft.Y));
            }
            catch (Exception ex)
            {
                // The fallback keeps raw device pixels, so on a scaled display its size will not
                // match WPF units.
                AppLogger.Error("ConvertDeviceRectToLogicalRect failed.", ex);

                return new Rect(
                    deviceRect.Left,
                    deviceRect.Top,
                    Math.Max(0, deviceRect.Right - deviceRect.Left),
                    Math.Max(0, deviceRect.Bottom - deviceRect.Top));
            }
        }

        /// <summary>
        /// Returns the work area, excluding the taskbar, of the monitor nearest the window. It
        /// falls back to the primary screen's work area when the window handle does not exist yet
        /// or either Win32 call fails.
        /// </summary>
        private Rect GetCurrentMonitorWorkArea()
        {
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

                if (hwnd == IntPtr.Zero)
                    return SystemParameters.WorkArea;

                IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);

                if (monitor == IntPtr.Zero)
                    return SystemParameters.WorkArea;

                MONITORINFO info = new MONITORINFO();
                // GetMonitorInfo requires cbSize to hold the structure size before the call, or it
                // fails.
                info.cbSize = Marshal.SizeOf(typeof(MONITORINFO));

                if (!GetMonitorInfo(monitor, ref info))
                    return SystemParameters.WorkArea;

                // rcWork excludes the taskbar and docked bars, unlike rcMonitor used by
                // GetCurrentMonitorFullArea.
                return ConvertDeviceRectToLogicalRect(info.rcWork);
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetCurrentMonitorWorkArea failed.", ex);
                return SystemParameters.WorkArea;
            }
        }

        /// <summary>
        /// Same lookup as GetCurrentMonitorWorkArea, but it returns the whole monitor bounds
        /// including the taskbar. Its fallback is the primary screen size anchored at (0,0), not
        /// the position of the monitor the window is on.
        /// </summary>
        private Rect GetCurrentMonitorFullArea()
        {
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

                if (hwnd == IntPtr.Zero)
                    return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

                IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);

                if (monitor == IntPtr.Zero)
                    return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

                MONITORINFO info = new MONITORINFO();
                info.cbSize = Marshal.SizeOf(typeof(MONITORINFO));

                if (!GetMonitorInfo(monitor, ref info))
                    return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

                return ConvertDeviceRectToLogicalRect(info.rcMonitor);
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetCurrentMonitorFullArea failed.", ex);
                return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
            }
        }

        /// <summary>
        /// Computes the fullscreen rectangle as the full monitor shrunk by fullscreenFrameInset on
        /// every side. Example: a 1920 x 1080 monitor with inset 20 gives (20, 20, 1880, 1040).
        /// When a shrunk dimension would fall below MinWidth or MinHeight, that dimension takes the
        /// full monitor size and the inset is dropped so the origin moves to the monitor corner.
        /// </summary>
        private Rect GetFramedFullscreenArea()
        {
            Rect monitor = GetCurrentMonitorFullArea();

            if (monitor.Width <= 0 || monitor.Height <= 0)
                monitor = new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

            double inset = fullscreenFrameInset;
            double width = monitor.Width - (inset * 2.0);
            double height = monitor.Height - (inset * 2.0);

            // When the framed size would fall below the window minimums, use the
            // whole monitor without a border instead.
            if (width < MinWidth)
            {
                // The 100 floor keeps the size positive even if the monitor lookup returned a
                // degenerate rectangle.
                width = Math.Max(100, monitor.Width);
                inset = 0;
            }

            if (height < MinHeight)
            {
                height = Math.Max(100, monitor.Height);
                inset = 0;
            }

            return new Rect(
                monitor.Left + inset,
                monitor.Top + inset,
                width,
                height);
        }

        /// <summary>
        /// Builds a new list on every call, so the entries and their order are fixed here. The
        /// first entry doubles as the default for unknown names in GetSelectedScreenSizeItem.
        /// Entries with zero width and height have their size computed from the monitor when the
        /// profile is applied.
        /// </summary>
        private List<ScreenSizeItem> GetScreenSizeProfiles()
        {
            List<ScreenSizeItem> profiles = new List<ScreenSizeItem>();

            profiles.Add(new ScreenSizeItem("Framed Fullscreen - 10px Border", 0, 0, true, false, 10));
            profiles.Add(new ScreenSizeItem("Framed Fullscreen - 20px Border", 0, 0, true, false, 20));
            profiles.Add(new ScreenSizeItem("True Borderless Fullscreen - Edge To Edge", 0, 0, true, false, 0));
            // Taskbar-safe and the 95% entry carry no fixed size. ApplyScreenSizeProfile derives
            // both from the work area, and it recognizes the 95% entry by its exact name.
            profiles.Add(new ScreenSizeItem("Taskbar Safe Fullscreen", 0, 0, false, true, 0));

            // Current Screen 95%
            profiles.Add(new ScreenSizeItem("Current Screen 95%", 0, 0, false, false, 0));

            // Common resolutions
            profiles.Add(new ScreenSizeItem("Compact 1040 x 760", 1040, 760, false, false, 0));
            // Fixed sizes are requests only: ClampWindowRectToArea cuts each to the current work
            // area and raises it to the window minimums.
            profiles.Add(new ScreenSizeItem("HD 1280 x 720", 1280, 720, false, false, 0));
            profiles.Add(new ScreenSizeItem("HD+ 1600 x 900", 1600, 900, false, false, 0));
            profiles.Add(new ScreenSizeItem("Full HD 1920 x 1080", 1920, 1080, false, false, 0));
            profiles.Add(new ScreenSizeItem("QHD 2560 x 1440", 2560, 1440, false, false, 0));

            // Ultrawide resolutions
            profiles.Add(new ScreenSizeItem("Ultrawide 2560 x 1080", 2560, 1080, false, false, 0));
            profiles.Add(new ScreenSizeItem("Ultrawide 3440 x 1440", 3440, 1440, false, false, 0));

            // Very wide resolutions
            profiles.Add(new ScreenSizeItem("4K UHD 3840 x 2160", 3840, 2160, false, false, 0));
            profiles.Add(new ScreenSizeItem("Super Ultrawide 3840 x 1080", 3840, 1080, false, false, 0));
            profiles.Add(new ScreenSizeItem("5K2K Ultrawide 5120 x 2160", 5120, 2160, false, false, 0));

            return profiles;
        }

        /// <summary>
        /// Matches case-insensitively against the fresh profile list. A null, empty or unknown name
        /// returns the first profile, the 10px framed fullscreen entry.
        /// </summary>
        private ScreenSizeItem GetSelectedScreenSizeItem(string profileName)
        {
            List<ScreenSizeItem> profiles = GetScreenSizeProfiles();

            for (int i = 0; i < profiles.Count; i++)
            {
                if (string.Equals(profiles[i].Name, profileName, StringComparison.OrdinalIgnoreCase))
                    return profiles[i];
            }

            return profiles[0];
        }

        /// <summary>
        /// Fits a requested size into an area and centers it. The size is first cut to the area,
        /// then raised to MinWidth and MinHeight, so the minimums win and the result can exceed a
        /// small area. Example: requesting 1040 x 760 in a 1280 x 720 area at (0,0) gives width
        /// 1040 and height 720, placed at (120, 0).
        /// </summary>
        private Rect ClampWindowRectToArea(double width, double height, Rect area)
        {
            try
            {
                if (area.Width <= 0 || area.Height <= 0)
                    area = SystemParameters.WorkArea;

                double finalWidth = Math.Max(MinWidth, Math.Min(width, area.Width));
                double finalHeight = Math.Max(MinHeight, Math.Min(height, area.Height));

                double finalLeft = area.Left + ((area.Width - finalWidth) / 2.0);
                double finalTop = area.Top + ((area.Height - finalHeight) / 2.0);

                // These edge checks only change anything when the minimums made the window larger
                // than the area. Because the right and bottom checks run last, an oversized window
                // keeps its right and bottom edges inside and overflows to the left and top.
                if (finalLeft < area.Left)
                    finalLeft = area.Left;

                if (finalTop < area.Top)
                    finalTop = area.Top;

                if (finalLeft + finalWidth > area.Right)
                    finalLeft = area.Right - finalWidth;

                if (finalTop + finalHeight > area.Bottom)
                    finalTop = area.Bottom - finalHeight;

                return new Rect(finalLeft, finalTop, finalWidth, finalHeight);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClampWindowRectToArea failed.", ex);
                // Falls back to a fixed position of (100,100) with the requested size raised to
                // the minimums.
                return new Rect(100, 100, Math.Max(MinWidth, width), Math.Max(MinHeight, height));
            }
        }

        /// <summary>
        /// Leaves Maximized or Minimized state first, so the bounds set next apply to the visible
        /// normal window. UpdateLayout then runs a synchronous layout pass with the new size.
        /// </summary>
        private void ApplyWindowRectCenteredAndClamped(double width, double height, Rect area)
        {
            try
            {
                Rect finalRect = ClampWindowRectToArea(width, height, area);

                WindowState = WindowState.Normal;
                Left = finalRect.Left;
                Top = finalRect.Top;
                Width = finalRect.Width;
                Height = finalRect.Height;

                UpdateLayout();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyWindowRectCenteredAndClamped failed.", ex);
            }
        }

        /// <summary>
        /// Applies a screen-size profile. A null profile reuses the remembered name, which is
        /// stored again as the current choice. Framed profiles cover the full monitor minus the
        /// profile's inset, set Topmost and enter custom fullscreen. Any other profile leaves
        /// fullscreen, restores the saved Topmost value, caps the size to the work area and centers
        /// a size derived from the profile.
        /// </summary>
        private void ApplyScreenSizeProfile(ScreenSizeItem profile)
        {
            try
            {
                if (profile == null)
                    profile = GetSelectedScreenSizeItem(selectedScreenSizeProfile);

                selectedScreenSizeProfile = profile.Name;

                Rect area = GetCurrentMonitorWorkArea();
                Rect monitorArea = GetCurrentMonitorFullArea();

                if (area.Width <= 0 || area.Height <= 0)
                    area = SystemParameters.WorkArea;

                if (monitorArea.Width <= 0 || monitorArea.Height <= 0)
                    monitorArea = new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

                // Capture normal restore geometry once before changing windowed profiles.
                if (!customMaximized)
                {
                    // Restore geometry is captured only while windowed, so picking a fullscreen
                    // profile twice does not overwrite the saved bounds with fullscreen bounds.
                    restoreLeft = Left;
                    restoreTop = Top;
                    restoreWidth = Width;
                    restoreHeight = Height;
                    restoreTopmost = Topmost;
                }

                // Forces Normal state so the bounds set below are not applied to a maximized or
                // minimized window.
                WindowState = WindowState.Normal;

                if (profile.IsFramedFullscreen)
                {
                    // Framed Fullscreen is a dedicated chrome-free window mode.
                    // It intentionally uses the selector profile, not the stale
                    // F11/custom-maximized flag, so choosing either 10px or 20px
                    // always applies that exact border and then records the mode.
                    fullscreenFrameInset = Math.Max(0, profile.Inset);

                    // Built from the full monitor, so the frame covers the taskbar. Example: a
                    // 1920 x 1080 monitor with inset 10 gives (10, 10, 1900, 1060). The minimums
                    // are applied here as well, so small monitors still get a window of at least
                    // minimum size.
                    Rect desiredArea = new Rect(
                        monitorArea.Left + fullscreenFrameInset,
                        monitorArea.Top + fullscreenFrameInset,
                        Math.Max(MinWidth, monitorArea.Width - (fullscreenFrameInset * 2.0)),
                        Math.Max(MinHeight, monitorArea.Height - (fullscreenFrameInset * 2.0)));

                    // The maximum must be raised before the size is applied, or the old cap would
                    // limit the new width and height. Passing desiredArea as both size and area
                    // makes the clamp return exactly that rectangle.
                    MaxWidth = desiredArea.Width;
                    MaxHeight = desiredArea.Height;

                    ApplyWindowRectCenteredAndClamped(
                        desiredArea.Width,
                        desiredArea.Height,
                        desiredArea);

                    // Keep true borderless fullscreen above normal windows until
                    // fullscreen is explicitly exited.
                    Topmost = true;
                    // The private chat windows' Topmost policy is resynchronized right after each
                    // Topmost change in this file.
                    SynchronizePrivateChatTopmostPolicy();

                    // Records fullscreen mode. ApplyTaskbarSafeLimits, ToggleMaximizeRestore and
                    // the header drag handler all branch on this flag.
                    customMaximized = true;

                    if (MaximizeButton != null)
                    {
                        MaximizeButton.Content = "❐";
                        MaximizeButton.ToolTip = "Restore window";
                    }

                    Activate();
                    Focus();
                    UpdateLayout();

                    return;
                }

                // Exit custom fullscreen whenever any normal profile is selected.
                customMaximized = false;

                // Restore the user's original z-order after leaving fullscreen.
                Topmost = restoreTopmost;
                // The private chat policy is resynchronized again, this time for the restored
                // Topmost value.
                SynchronizePrivateChatTopmostPolicy();

                // Normal profiles are capped to the work area so the window cannot grow over the
                // taskbar.
                MaxWidth = area.Width;
                MaxHeight = area.Height;

                if (MaximizeButton != null)
                {
                    // The glyph and tooltip advertise the fullscreen action again, matching the
                    // exit path in ToggleMaximizeRestore.
                    MaximizeButton.Content = "□";
                    MaximizeButton.ToolTip = "Enter framed fullscreen";
                }

                // Profile sizes are zero for the computed profiles, and the branches below derive
                // them from the work area. Taskbar-safe subtracts 24 overall, which after
                // centering leaves 12px per side. For the 95% profile, a 1920 x 1040 work area
                // gives 1824 x 988, centered at (48, 26).
                double width = profile.Width;
                double height = profile.Height;
                double safeMargin = 24;

                if (profile.IsTaskbarSafeFullscreen)
                {
                    width = area.Width - safeMargin;
                    height = area.Height - safeMargin;
                }
                else if (string.Equals(profile.Name, "Current Screen 95%", StringComparison.OrdinalIgnoreCase))
                {
                    width = area.Width * 0.95;
                    height = area.Height * 0.95;
                }

                // Any profile that still has no usable size keeps the current window size, or 1280
                // x 720 when that size is not positive.
                if (width <= 0 || height <= 0)
                {
                    width = Width > 0 ? Width : 1280;
                    height = Height > 0 ? Height : 720;
                }

                // Normal profiles are clamped to the work area, unlike framed profiles, which use
                // the full monitor.
                ApplyWindowRectCenteredAndClamped(width, height, area);

                Activate();
                Focus();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyScreenSizeProfile failed.", ex);
            }

            return;
        }

        /// <summary>
        /// Re-runs the header, room, voice and now-talking refreshers in one pass. A blank talking
        /// name is shown as "None".
        /// </summary>
        private void RefreshAllLiveStatusText()
        {
            try
            {
                UpdateHeaderUsername();
                UpdateHeaderOnlineStatus();
                RefreshRoomConnectionPresentation();

                UpdateVoiceButtons();

                UpdateNowTalkingText(
                    string.IsNullOrWhiteSpace(currentTalkingName)
                        ? "None"
                        : currentTalkingName);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Live status refresh failed.", ex);
            }
        }

        /// <summary>
        /// Kept for existing call sites. The main room reuses the shared FX renderer
        /// configured by ConfigureProfessionalFxRenderer.
        /// </summary>
        private void EnsureMainProfessionalMagicOverlay()
        {
            // All effect drawing goes through the shared renderer set up by
            // ConfigureProfessionalFxRenderer.
            ConfigureProfessionalFxRenderer();
        }

        /// <summary>
        /// Click bursts are measured in the foreground FX surface's coordinates when that surface
        /// exists, so the burst lines up with what is drawn. Storing the point and time makes the
        /// next trail move interpolate from the click and restarts the 16ms throttle.
        /// </summary>
        private void MainWindow_ProfessionalMagicClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!fxMasterEnabled || !fxClickBurstEnabled)
                        return;

                System.Windows.Point clickPoint = MainFxForegroundSurface != null
                    ? e.GetPosition(MainFxForegroundSurface)
                    : e.GetPosition(this);

                SetProfessionalCursorPoint(clickPoint);
                EmitProfessionalClickBurst(clickPoint);

                mainLastProfessionalMagicPoint = clickPoint;
                mainLastProfessionalMagicTrailTime = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Main click burst failed.", ex);
            }
        }

        /// <summary>
        /// Emits cursor trail points with two limits: at most one batch every 16ms, and only after
        /// at least 4px of travel. Within a batch it inserts up to five points spaced about 10px
        /// apart between the last emitted point and the pointer. Example: from (100,100) to
        /// (130,140), dx is 30, dy is 40 and the distance is 50, so five points are emitted, at
        /// (106,108), (112,116) and so on through (130,140). At a distance of 120 the step count is
        /// capped at 5, so the spacing grows to 24px.
        /// </summary>
        private void MainWindow_ProfessionalMagicTrailMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (!fxMasterEnabled || (!fxCursorTrailEnabled && !fxCursorGlowEnabled))
                        return;

                System.Windows.Point point = MainFxForegroundSurface != null
                    ? e.GetPosition(MainFxForegroundSurface)
                    : e.GetPosition(this);

                // The cursor point is updated even when no trail is emitted, so the glow follows
                // the pointer on every move.
                SetProfessionalCursorPoint(point);

                // With glow only, the point is still tracked, so enabling the trail later
                // interpolates from the current position rather than from a stale one.
                if (!fxCursorTrailEnabled)
                {
                    mainLastProfessionalMagicPoint = point;
                    return;
                }

                DateTime now = DateTime.UtcNow;

                // DateTime.MinValue marks that no trail point has been emitted yet. The first move
                // emits a single point with no interpolation.
                if (mainLastProfessionalMagicTrailTime == DateTime.MinValue)
                {
                    EmitProfessionalCursorTrail(point);
                    mainLastProfessionalMagicPoint = point;
                    mainLastProfessionalMagicTrailTime = now;
                    return;
                }

                // Emit trail points at most once every 16ms.
                if ((now - mainLastProfessionalMagicTrailTime).TotalMilliseconds < 16.0)
                        return;

                double dx = point.X - mainLastProfessionalMagicPoint.X;
                double dy = point.Y - mainLastProfessionalMagicPoint.Y;
                double distance = Math.Sqrt(dx * dx + dy * dy);

                // Ignore movements shorter than 4px.
                if (dx * dx + dy * dy < 16.0)
                    return;

                // Limited interpolation fills gaps from fast mouse movement without
                // turning a single move into a large burst. The number of events keeps
                // separation near 10px so the comet continues to read as a continuous,
                // flowing stream instead of as discrete dots.
                int steps = Math.Max(1, Math.Min(5, (int)Math.Ceiling(distance / 10.0)));

                // Steps start at 1 so the previous point is not emitted twice, and the last step
                // lands exactly on the current pointer position.
                for (int step = 1; step <= steps; step++)
                {
                    double fraction = step / (double)steps;
                    System.Windows.Point trailPoint = new System.Windows.Point(
                        mainLastProfessionalMagicPoint.X + (dx * fraction),
                        mainLastProfessionalMagicPoint.Y + (dy * fraction));

                    EmitProfessionalCursorTrail(trailPoint);
                }

                mainLastProfessionalMagicPoint = point;
                mainLastProfessionalMagicTrailTime = now;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Main cursor trail failed.", ex);
            }
        }

        /// <summary>
        /// The first click moves keyboard focus into an enabled text box that does not have it yet.
        /// The event is not marked handled, so the normal caret placement still runs.
        /// </summary>
        private void EditableTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            if (textBox == null || !textBox.IsEnabled)
                return;

            if (!textBox.IsKeyboardFocusWithin)
            {
                textBox.Focus();
                System.Windows.Input.Keyboard.Focus(textBox);
            }
        }

        /// <summary>
        /// Recolors the text, caret and selection from the current skin on every focus. A skin
        /// change therefore takes effect the next time the box gets focus, and fresh brushes are
        /// created each time.
        /// </summary>
        private void EditableTextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            if (textBox == null)
                return;

            textBox.Foreground = new SolidColorBrush(RczSkinManager.CurrentSkin.TextSecondary);
            textBox.CaretBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(78, 239, 255)));
            textBox.SelectionBrush = new SolidColorBrush(RczSkinManager.CurrentAccentSecondaryColor);
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element and returns early if any ancestor is a
        /// button, text box, password box or combo box. This keeps those controls working inside
        /// the header. A double-click toggles framed fullscreen. A single press drags the window,
        /// except in fullscreen, where the window stays pinned to its frame.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            DependencyObject original = e.OriginalSource as DependencyObject;

            while (original != null)
            {
                if (original is ButtonBase ||
                    original is TextBoxBase ||
                    original is System.Windows.Controls.PasswordBox ||
                    original is System.Windows.Controls.ComboBox)
                    return;

                original = System.Windows.Media.VisualTreeHelper.GetParent(original);
            }

            if (e.ClickCount == 2)
            {
                e.Handled = true;
                ToggleMaximizeRestore();
                return;
            }

            if (customMaximized)
                return;

            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down; the catch only logs it.
                DragMove();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Header_MouseLeftButtonDown failed.", ex);
            }
        }

        /// <summary>
        /// Opens the button's context menu below the button. Handled stops the click from bubbling
        /// further.
        /// </summary>
        private void HeaderUserMenuButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PlayButtonClickSound();

                if (HeaderUserMenuButton != null && HeaderUserMenuButton.ContextMenu != null)
                {
                    HeaderUserMenuButton.ContextMenu.PlacementTarget = HeaderUserMenuButton;
                    HeaderUserMenuButton.ContextMenu.Placement = PlacementMode.Bottom;
                    HeaderUserMenuButton.ContextMenu.IsOpen = true;
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Could not open the header account menu.", ex);
            }
        }

        /// <summary>
        /// One button serves as both sign-out and sign-in. With an authenticated session or an
        /// active connection it signs out; otherwise it signs in and, on success, enters the Home
        /// waiting room.
        /// </summary>
        private async void HeaderSignInButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PlayButtonClickSound();

                if (HasAuthenticatedApplicationSession() ||
                    IsConnectionActive(CurrentConnectionRoomState))
                {
                    await SignOutAccountAsync();
                    return;
                }

                // CompareExchange moves the flag from 0 to 1 and proceeds only if it was 0, so a
                // click arriving while a sign-in is in progress returns at once.
                if (Interlocked.CompareExchange(ref headerSignInOperationActive, 1, 0) != 0)
                    return;

                // The header presentation is refreshed after the flag is set and before the awaits
                // begin.
                RefreshHeaderAccountPresentation();
                // A live or remembered ("Remember this PC") session is used first; the account
                // window opens only when none is usable.
                bool signedIn = await EnsureAccountLoginReady();

                if (signedIn)
                    await EnterHomeWaitingRoomAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("HeaderSignInButton_Click failed.", ex);
                AddSystemMessage("Could not open sign-in: " + ex.Message);
            }
            finally
            {
                // The finally block clears the flag and refreshes the header on every exit path,
                // including exceptions and the sign-out branch.
                Interlocked.Exchange(ref headerSignInOperationActive, 0);
                RefreshHeaderAccountPresentation();
            }
        }

        /// <summary>
        /// Settings are saved before minimizing. The private chat visibility call runs once before
        /// the state change and again at ApplicationIdle priority, after the dispatcher has
        /// finished processing the minimize.
        /// </summary>
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            SaveSettings();
            KeepPrivateChatsVisibleAfterMainMinimize();
            WindowState = WindowState.Minimized;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                KeepPrivateChatsVisibleAfterMainMinimize();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            ToggleMaximizeRestore();
        }

        /// <summary>
        /// Marking the preview press handled starts shutdown on the press itself. The Click handler
        /// covers activation that does not arrive through this mouse press, such as the keyboard.
        /// </summary>
        private void CloseButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            RequestApplicationShutdown();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            RequestApplicationShutdown();
        }

        /// <summary>
        /// Toggles framed fullscreen. Leaving it restores the saved bounds and Topmost value, then
        /// lets ApplyTaskbarSafeLimits pull the window back inside the work area, for example when
        /// the monitor changed meanwhile. Entering it saves the bounds only from Normal state, then
        /// uses GetFramedFullscreenArea. That area uses fullscreenFrameInset, the inset of the last
        /// framed profile applied.
        /// </summary>
        private void ToggleMaximizeRestore()
        {
            try
            {
                if (customMaximized)
                {
                    customMaximized = false;

                    WindowState = WindowState.Normal;
                    Topmost = restoreTopmost;
                    SynchronizePrivateChatTopmostPolicy();

                    // Both maximums are removed before the saved size is restored, so the
                    // fullscreen caps do not cut it. ApplyTaskbarSafeLimits then sets the
                    // work-area caps.
                    MaxWidth = double.PositiveInfinity;
                    MaxHeight = double.PositiveInfinity;

                    Left = restoreLeft;
                    Top = restoreTop;
                    Width = restoreWidth;
                    Height = restoreHeight;

                    ApplyTaskbarSafeLimits();
                    UpdateLayout();

                    if (MaximizeButton != null)
                    {
                        MaximizeButton.Content = "□";
                        MaximizeButton.ToolTip = "Enter framed fullscreen";

                    }
                    return;
                }

                if (WindowState == WindowState.Normal)
                {
                    restoreLeft = Left;
                    restoreTop = Top;
                    restoreWidth = Width;
                    restoreHeight = Height;
                    restoreTopmost = Topmost;
                }

                // The area is computed before customMaximized becomes true, while the window is
                // still on its current monitor.
                Rect area = GetFramedFullscreenArea();

                // F11 and the custom Maximize button are exact aliases for
                // Framed Fullscreen. The chrome-free behavior owns Topmost
                // independently from the selected 10px or 20px border.
                WindowState = WindowState.Normal;
                customMaximized = true;

                MaxWidth = area.Width;
                MaxHeight = area.Height;

                Left = area.Left;
                Top = area.Top;
                Width = area.Width;
                Height = area.Height;
                Topmost = true;
                SynchronizePrivateChatTopmostPolicy();

                Activate();
                Focus();
                UpdateLayout();

                if (MaximizeButton != null)
                {
                    MaximizeButton.Content = "❐";
                    MaximizeButton.ToolTip = "Restore window";
                }
            }
            catch (Exception ex)
            {
                // On failure the window is forced back to windowed state with the saved Topmost
                // value and no size caps. The saved bounds are not reapplied.
                AppLogger.Error("ToggleMaximizeRestore failed.", ex);

                customMaximized = false;
                WindowState = WindowState.Normal;
                Topmost = restoreTopmost;
                SynchronizePrivateChatTopmostPolicy();
                MaxWidth = double.PositiveInfinity;
                MaxHeight = double.PositiveInfinity;

                if (MaximizeButton != null)
                {
                    MaximizeButton.Content = "□";
                    MaximizeButton.ToolTip = "Enter framed fullscreen";
                }
            }
        }

        /// <summary>
        /// Returns to Home only when either the application session or the account login is active.
        /// Otherwise it performs an ordinary disconnect instead.
        /// </summary>
        private async Task ReturnToHomeAsync()
        {
            bool authenticatedSession = HasAuthenticatedApplicationSession() ||
                                         HasActiveAccountLogin();

            if (!authenticatedSession)
            {
                AppLogger.Warn("ReturnToHomeAsync could not find an authenticated application session; falling back to a normal disconnect.");
                DisconnectFromServer();
                return;
            }

            AppLogger.Info("Returning current authenticated session to Home. User=" + CleanDisplayText(username) + "; Creator=" + currentUserIsCreator.ToString() + "; State=" + CurrentConnectionRoomState.ToString());
            AddSystemMessage("Leaving room and returning to Home...");

            // Home uses the already-authenticated session; do not disconnect
            // or ask the user to authenticate a second time.
            await EnterHomeWaitingRoomAsync();
        }

        /// <summary>
        /// Returns the cleaned name of the selected list entry. It returns an empty string when
        /// nothing is selected, when the name is blank, or when the name matches the local user
        /// case-insensitively.
        /// </summary>
        private string GetSelectedUserFromListBox()
        {
            try
            {
                if (UsersListBox != null && UsersListBox.SelectedItem != null)
                {
                    string selected = GetDisplayTextFromListItem(UsersListBox.SelectedItem);

                    selected = CleanUserDisplayName(selected);

                    if (!string.IsNullOrWhiteSpace(selected) &&
                        !string.Equals(selected, username, StringComparison.OrdinalIgnoreCase))
                    {
                        return selected;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("GetSelectedUserFromListBox failed.", ex);
            }

            return "";
        }

        /// <summary>
        /// Opens or focuses the single private call window for a cleaned, non-blank target, and
        /// only while connected. An existing window is retargeted and brought forward rather than
        /// duplicated. Otherwise the media engine is prepared, then the coordinator creates the
        /// window, with a callback that configures the call and a handler for its Closed event.
        /// </summary>
        internal void OpenPrivateCallSuite(string targetUser)
        {
            try
            {
                targetUser = CleanUserDisplayName(targetUser);

                if (string.IsNullOrWhiteSpace(targetUser))
                {
                    PlayErrorSound();
                    AddSystemMessage("Select a user before opening a private call.");
                    return;
                }

                if (!IsConnectionActive(CurrentConnectionRoomState))
                {
                    PlayErrorSound();
                    AddSystemMessage("Sign in before opening a private call.");
                    return;
                }

                VideoConferenceWindow existing = cameraConferenceController.ActiveWindow;
                if (existing != null)
                {
                    existing.ConfigurePrivateCall(targetUser);

                    if (existing.WindowState == WindowState.Minimized)
                        existing.WindowState = WindowState.Normal;

                    existing.RefreshFromMainWindow();
                    existing.Activate();
                    existing.Focus();
                    AddSystemMessage("Private call suite focused for " + targetUser + ".");
                    return;
                }

                // Prepare the media engine before the call window is created.
                EnsureCameraMediaEngineReady();

                // The lambda captures the already cleaned target name.
                VideoConferenceWindow window = cameraConferenceController.WindowCoordinator.CreateAndShow(
                    this,
                    delegate(VideoConferenceWindow openedWindow) { openedWindow.ConfigurePrivateCall(targetUser); },
                    ActiveVideoConferenceWindow_Closed);

                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;

                window.Activate();
                window.Focus();
                AddSystemMessage("Private call suite opened with " + targetUser + ". You can invite up to nine additional participants.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("OpenPrivateCallSuite failed.", ex);
                PlayErrorSound();
                // GetBaseException shows the innermost cause rather than a wrapper message.
                AddSystemMessage("Private call suite failed: " + ex.GetBaseException().Message);
            }
        }


        /// <summary>
        /// Never returns null, so callers can compare names without null checks.
        /// </summary>
        internal string ConferenceCurrentUser
        {
            get { return username ?? ""; }
        }

        /// <summary>
        /// Returns a new list, so callers cannot change roomUsers. Private members are appended
        /// without removing duplicates, so a name in both lists appears twice.
        /// </summary>
        internal IList<string> ConferenceRoomUsers
        {
            get
            {
                // Include private roster members while a private session is active
                // so the call suite has visible participants.
                var users = new List<string>(roomUsers ?? new List<string>());

                if (ConferencePrivateSessionActive && ConferencePrivateMembers != null)
                    users.AddRange(ConferencePrivateMembers);

                return users;
            }
        }

        internal IList<string> ConferenceFriends
        {
            // Returns a copy, or an empty list when there are no friends.
            get { return new List<string>(friendNames ?? new List<string>()); }
        }

        internal string ConferencePinnedUser
        {
            get { return cameraConferenceController.PinnedUser ?? string.Empty; }
        }

        internal string ConferenceActiveSpeaker
        {
            get { return cameraConferenceController.ActiveSpeaker ?? string.Empty; }
        }

        /// <summary>
        /// Merges the local user, the private roster while it is active, and the media service
        /// participants into one case-insensitive set. "alice" and "Alice" therefore count once,
        /// and blank names are skipped. Every access rebuilds the set.
        /// </summary>
        internal IList<string> ConferenceParticipantNames
        {
            get
            {
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                string localName = CleanUserDisplayName(username ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(localName))
                    names.Add(localName);

                if (ConferencePrivateSessionActive)
                {
                    foreach (string member in ConferencePrivateMembers)
                    {
                        string cleanMember = CleanUserDisplayName(member);
                        if (!string.IsNullOrWhiteSpace(cleanMember))
                            names.Add(cleanMember);
                    }
                }

                IList<CameraConferenceParticipant> participants = cameraConferenceController.MediaService.Participants;
                if (participants != null)
                {
                    for (int i = 0; i < participants.Count; i++)
                    {
                        CameraConferenceParticipant participant = participants[i];
                        string name = participant == null ? string.Empty : CleanUserDisplayName(participant.UserName);
                        if (!string.IsNullOrWhiteSpace(name))
                            names.Add(name);
                    }
                }

                return new List<string>(names);
            }
        }

        internal int ConferenceParticipantCount
        {
            // Recomputes the whole merged name set on each read.
            get { return ConferenceParticipantNames.Count; }
        }

        /// <summary>
        /// Lists one row per non-null media participant using its ToString text. When the service
        /// has none but the local user has joined, a single local row is used: "sam (You)" for the
        /// username "sam", or "You" when the username is blank.
        /// </summary>
        internal IList<string> ConferenceParticipantRows
        {
            get
            {
                List<string> rows = new List<string>();
                IList<CameraConferenceParticipant> participants = cameraConferenceController.MediaService.Participants;

                if (participants != null)
                {
                    for (int i = 0; i < participants.Count; i++)
                    {
                        CameraConferenceParticipant participant = participants[i];
                        if (participant == null)
                            continue;

                        rows.Add(participant.ToString());
                    }
                }

                // Preserve the old local joined-state row before the first media
                // snapshot arrives. Remote participants still come from the service.
                if (rows.Count == 0 && cameraConferenceController.Joined)
                    rows.Add((string.IsNullOrWhiteSpace(username) ? "You" : username + " (You)"));

                return rows;
            }
        }


        /// <summary>
        /// True when either a pending offer or the last invite names a sender.
        /// </summary>
        internal bool ConferenceHasIncomingInvite
        {
            get
            {
                return !string.IsNullOrWhiteSpace(cameraConferenceController.PendingOfferFrom) ||
                       !string.IsNullOrWhiteSpace(cameraConferenceController.LastInviteFrom);
            }
        }

        internal string ConferenceIncomingUser
        {
            get
            {
                // A pending offer takes precedence over the last invite.
                if (!string.IsNullOrWhiteSpace(cameraConferenceController.PendingOfferFrom))
                    return cameraConferenceController.PendingOfferFrom;

                return cameraConferenceController.LastInviteFrom ?? "";
            }
        }

        internal CameraConferenceMediaState ConferenceCurrentMediaState
        {
            get
            {
                // Builds a new snapshot on every read. Null room and target become empty strings,
                // and a null status becomes "Ready".
                return new CameraConferenceMediaState
                {
                    PreviewRunning = cameraConferenceController.PreviewOn,
                    Joined = cameraConferenceController.Joined,
                    CameraEnabled = cameraConferenceController.CameraOn,
                    MicrophoneEnabled = cameraConferenceController.MicrophoneOn,
                    ScreenShareEnabled = cameraConferenceController.ScreenShareOn,
                    RoomName = cameraConferenceController.Room ?? "",
                    TargetUser = cameraConferenceController.CallTarget ?? "",
                    StatusText = cameraConferenceController.LastCallStatus ?? "Ready"
                };
            }
        }

        internal bool ConferenceHasCameraDevice
        {
            get
            {
                // Any exception from the media service is logged and reported as no camera.
                try
                {
                    return cameraConferenceController.MediaService.HasCameraDevice;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("ConferenceHasCameraDevice failed safely.", ex);
                    return false;
                }
            }
        }

        internal bool ConferenceHasMicrophoneDevice
        {
            get
            {
                try
                {
                    // A null or empty microphone list counts as no microphone, and exceptions are
                    // also reported as false.
                    return cameraConferenceController.MediaService.Microphones != null &&
                           cameraConferenceController.MediaService.Microphones.Count > 0;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("ConferenceHasMicrophoneDevice failed safely.", ex);
                    return false;
                }
            }
        }

    }
}
