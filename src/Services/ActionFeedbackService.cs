/*
 * Shows a small borderless status window near the bottom-right of an owner window, and after
 * Initialize also raises an informational one for most enabled button and menu-item clicks. Begin,
 * Success, Error and Info all funnel into Show. Show reuses one toast per owner from ActiveToasts,
 * restyles the controls recorded in ActiveToastParts, repositions the toast and arms a timer that
 * hides it. Calls from other threads are first queued onto the owner's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneBex.Services
{
    public static class ActionFeedbackService
    {
        /// <summary>
        /// Makes Initialize idempotent; registering the class handlers twice would fire each click
        /// handler twice.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Holds one toast per owner. Entries are removed only when the toast closes; hiding keeps
        /// them, so the same window is reused.
        /// </summary>
        private static readonly Dictionary<Window, Window> ActiveToasts = new Dictionary<Window, Window>();
        /// <summary>
        /// Keyed by toast, so Show reaches the label, border and progress bar without walking the
        /// visual tree; cleared by the same Closed handler as ActiveToasts.
        /// </summary>
        private static readonly Dictionary<Window, ToastParts> ActiveToastParts = new Dictionary<Window, ToastParts>();

        /// <summary>
        /// Class handlers cover every ButtonBase and MenuItem in the application, so no control
        /// needs its own wiring.
        /// </summary>
        public static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(OnAnyButtonClick));
            EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.ClickEvent, new RoutedEventHandler(OnAnyMenuItemClick));
        }

        /// <summary>
        /// A zero timeout arms no timer, so this toast stays until a later call replaces it;
        /// Success, Error and Info hide after 2200, 3400 and 2200 ms.
        /// </summary>
        public static void Begin(Window owner, string message)
        {
            Show(owner, message, ActionFeedbackKind.Working, 0);
        }

        public static void Success(Window owner, string message)
        {
            Show(owner, message, ActionFeedbackKind.Success, 2200);
        }

        public static void Error(Window owner, string message)
        {
            Show(owner, message, ActionFeedbackKind.Error, 3400);
        }

        public static void Info(Window owner, string message)
        {
            Show(owner, message, ActionFeedbackKind.Info, 2200);
        }

        /// <summary>
        /// Underscores are stripped as access-key markers: a header of "_Open File" becomes "Open
        /// File selected". Disabled items, non-string headers and items outside a visible window
        /// produce nothing.
        /// </summary>
        private static void OnAnyMenuItemClick(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            if (item == null || !item.IsEnabled) return;
            Window owner = Window.GetWindow(item);
            if (owner == null || !owner.IsVisible) return;
            string header = item.Header as string;
            if (string.IsNullOrWhiteSpace(header)) return;
            Info(owner, header.Replace("_", string.Empty).Trim() + " selected");
        }

        /// <summary>
        /// Applies the same filters as the menu handler, and also ignores window-control buttons
        /// such as Close.
        /// </summary>
        private static void OnAnyButtonClick(object sender, RoutedEventArgs e)
        {
            ButtonBase button = sender as ButtonBase;
            if (button == null || !button.IsEnabled) return;
            Window owner = Window.GetWindow(button);
            if (owner == null || !owner.IsVisible) return;
            string action = GetActionName(button);
            if (string.IsNullOrWhiteSpace(action) || IsWindowChromeAction(action)) return;
            Info(owner, action + " selected");
        }

        /// <summary>
        /// Uses the first non-blank of automation name, string tooltip, string content and element
        /// Name, then flattens line breaks and collapses repeated spaces. A tooltip of "Save", CR,
        /// LF, "All" becomes "Save  All" and then "Save All". Non-string tooltips or content are
        /// skipped, and with no usable source the result is an empty string.
        /// </summary>
        private static string GetActionName(ButtonBase button)
        {
            string name = System.Windows.Automation.AutomationProperties.GetName(button);
            if (string.IsNullOrWhiteSpace(name)) name = button.ToolTip as string;
            if (string.IsNullOrWhiteSpace(name))
            {
                string content = button.Content as string;
                if (!string.IsNullOrWhiteSpace(content)) name = content;
            }
            if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(button.Name)) name = button.Name;
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            name = name.Replace("\r", " ").Replace("\n", " ").Trim();
            while (name.Contains("  ")) name = name.Replace("  ", " ");
            return name;
        }

        /// <summary>
        /// Symbols must match exactly while the words ignore case, so "close" is filtered but
        /// "Close window" is not.
        /// </summary>
        private static bool IsWindowChromeAction(string action)
        {
            return action == "×"
                || action == "□"
                || action == "−"
                || action == "-"
                || action.Equals("Close", StringComparison.OrdinalIgnoreCase)
                || action.Equals("Minimize", StringComparison.OrdinalIgnoreCase)
                || action.Equals("Maximize", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Off the owner's dispatcher thread, the same arguments are queued with BeginInvoke and
        /// this call returns before the toast changes. Null owners, blank messages and dispatchers
        /// that are shutting down are dropped silently.
        /// </summary>
        private static void Show(Window owner, string message, ActionFeedbackKind kind, int closeAfterMilliseconds)
        {
            if (owner == null || string.IsNullOrWhiteSpace(message)) return;
            Dispatcher dispatcher = owner.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action<Window, string, ActionFeedbackKind, int>(Show), owner, message, kind, closeAfterMilliseconds);
                return;
            }

            Window toast;
            // The toast is created lazily on first use; the Closed handler captures both owner and
            // toast, so one close clears both maps.
            if (!ActiveToasts.TryGetValue(owner, out toast) || toast == null)
            {
                toast = CreateToast(owner);
                ActiveToasts[owner] = toast;
                toast.Closed += delegate
                {
                    ActiveToasts.Remove(owner);
                    ActiveToastParts.Remove(toast);
                };
            }

            ToastParts parts;
            // Parts stay null if none were recorded; each part is null-checked below, so such a
            // toast is still shown and timed, just not restyled.
            ActiveToastParts.TryGetValue(toast, out parts);
            TextBlock label = parts == null ? null : parts.StatusText;
            ProgressBar progress = parts == null ? null : parts.Progress;
            Border shell = parts == null ? null : parts.Shell;
            Color accent = RczSkinManager.AdaptColor(Color.FromRgb(0x00, 0xe7, 0xff));
            if (kind == ActionFeedbackKind.Success) accent = RczSkinManager.AdaptColor(Color.FromRgb(0x00, 0xe6, 0x82));
            else if (kind == ActionFeedbackKind.Error) accent = Color.FromRgb(0xff, 0x50, 0x6e);
            else if (kind == ActionFeedbackKind.Info) accent = RczSkinManager.AdaptColor(Color.FromRgb(0xa6, 0x6e, 0xff));
            if (label != null) label.Text = message;
            if (shell != null) shell.BorderBrush = new SolidColorBrush(accent);
            if (progress != null)
            {
                progress.Foreground = new SolidColorBrush(accent);
                // Only Working shows the animated bar, so Begin followed by Success turns it off
                // in place.
                progress.Visibility = kind == ActionFeedbackKind.Working ? Visibility.Visible : Visibility.Collapsed;
                progress.IsIndeterminate = kind == ActionFeedbackKind.Working;
            }
            // Topmost and position are refreshed on every call, so the toast follows an owner that
            // changed since the toast was created.
            toast.Topmost = owner.Topmost;
            PositionToast(owner, toast);
            if (!toast.IsVisible) toast.Show();

            // Tag holds the current hide timer. Stopping it first keeps an older timer from hiding
            // a newer message early; with a zero timeout nothing is re-armed, so the toast stays.
            object tagObject = toast.Tag;
            DispatcherTimer timer = tagObject as DispatcherTimer;
            if (timer != null) timer.Stop();
            if (closeAfterMilliseconds > 0)
            {
                DispatcherTimer closeTimer = new DispatcherTimer(DispatcherPriority.Background);
                closeTimer.Interval = TimeSpan.FromMilliseconds(closeAfterMilliseconds);
                // Hides rather than closes, so the window and its map entries remain for reuse.
                closeTimer.Tick += delegate
                {
                    closeTimer.Stop();
                    if (toast.IsVisible) toast.Hide();
                };
                toast.Tag = closeTimer;
                closeTimer.Start();
            }
        }

        private sealed class ToastParts
        {
            public Border Shell { get; set; }
            public TextBlock StatusText { get; set; }
            public ProgressBar Progress { get; set; }
        }

        /// <summary>
        /// Builds the toast without showing it: a 360 by 82 owned window with no chrome, no taskbar
        /// entry and no activation, so it never takes focus. WPF allows transparency only with
        /// WindowStyle None.
        /// </summary>
        private static Window CreateToast(Window owner)
        {
            Window toast = new Window
            {
                Owner = owner, Width = 360, Height = 82,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true, Background = Brushes.Transparent,
                ShowInTaskbar = false, ShowActivated = false, Topmost = owner.Topmost,
                Focusable = false
            };

            Grid root = new Grid();
            Border shell = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(8), BorderThickness = new System.Windows.Thickness(1.5),
                BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0x00, 0xe7, 0xff))),
                Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromArgb(0xf4, 0x04, 0x09, 0x10))),
                Padding = new System.Windows.Thickness(16, 12, 16, 10)
            };
            root.Children.Add(shell);

            // Row 0 holds the text by default, row 1 is a fixed 8-pixel gap, and row 2 holds the
            // progress bar.
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.Child = grid;

            TextBlock text = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0xf0, 0xf8, 0xff)),
                FontFamily = new FontFamily("Segoe UI"), FontSize = 15, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            grid.Children.Add(text);

            ProgressBar progress = new ProgressBar
            {
                Height = 4, IsIndeterminate = true, Visibility = Visibility.Collapsed,
                Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0x0c, 0x18, 0x26))),
                Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0x00, 0xe7, 0xff)))
            };
            Grid.SetRow(progress, 2);
            grid.Children.Add(progress);

            toast.Content = root;
            ActiveToastParts[toast] = new ToastParts { Shell = shell, StatusText = text, Progress = progress };
            return toast;
        }

        /// <summary>
        /// Places the toast 22 px in from the owner's right edge and 34 px up from its bottom, but
        /// never nearer than 12 px to its left or top. With owner left 100 and width 800: 100 +
        /// max(12, 800 - 360 - 22) = 518; a width of 300 gives 100 + 12 = 112.
        /// </summary>
        private static void PositionToast(Window owner, Window toast)
        {
            double left = owner.Left + Math.Max(12, owner.ActualWidth - toast.Width - 22);
            double top = owner.Top + Math.Max(12, owner.ActualHeight - toast.Height - 34);
            toast.Left = left;
            toast.Top = top;
        }

        private enum ActionFeedbackKind
        {
            Working, Success, Error, Info
        }
    }
}
