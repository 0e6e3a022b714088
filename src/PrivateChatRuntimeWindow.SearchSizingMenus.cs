/*
 * Opens a modal search dialog over the chat document and keeps the private chat window at its
 * design aspect ratio, and also builds skinned brushes, dropdowns, menu items and context menu
 * styling. The search maps a match in the flattened run text back to document positions through
 * GetTextPointerAtOffset. The sizing methods share the adjustingPrivateAspectRatio flag and the
 * previousPrivateWindowWidth/Height baseline. Each method that sets Width or Height raises the
 * flag first, so PrivateChatWindow_SizeChanged ignores those changes. FitPrivateWindowToWorkArea
 * and ApplyInitialPrivateClientAspect also reset the baseline, so the next user drag is measured
 * from the size they set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ObneBex
{
    sealed partial class PrivateChatRuntimeWindow : ObneBex.Windows.DesignerEditable.PrivateChatWindow
    {
        /// <summary>
        /// Builds and shows a small owned dialog with a query box and a button; ShowDialog blocks
        /// until the dialog closes, which happens only after a successful match or when the user
        /// closes it.
        /// </summary>
        private void ShowPrivateConversationSearch()
        {
            var searchWindow = new Window
            {
                Title = "Search Conversation",
                Owner = this,
                Width = 430,
                Height = 170,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(3, 12, 18))),
                Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(214, 251, 255))),
                FontFamily = new FontFamily("Segoe UI")
            };

            // Three rows: the query box, a fixed 12-pixel gap, and the button. The query box stays
            // in row 0 by default.
            var panel = new Grid { Margin = new Thickness(18) };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var queryBox = new TextBox
            {
                Height = 42,
                FontSize = 15,
                Padding = new Thickness(12, 6, 12, 6),
                Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(5, 20, 29))),
                Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(214, 251, 255))),
                BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0, 232, 255))),
                BorderThickness = new Thickness(1),
                CaretBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0, 232, 255)))
            };

            var findButton = new Button
            {
                Content = "FIND NEXT",
                Height = 38,
                Width = 130,
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(8, 23, 33))),
                Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(214, 251, 255))),
                BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(184, 61, 255))),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };
            Grid.SetRow(findButton, 2);

            // Shared by the button and the Return key. Each call searches from the start of the
            // document, so it always lands on the first match rather than moving past an earlier
            // one.
            Action find = () =>
            {
                // A blank or whitespace-only query does nothing, and so does a missing chatBox; no
                // message is shown in either case.
                string q = queryBox.Text == null ? "" : queryBox.Text.Trim();
                if (q.Length == 0 || chatBox == null) return;

                TextRange full = new TextRange(chatBox.Document.ContentStart, chatBox.Document.ContentEnd);
                var runs = new System.Text.StringBuilder();
                // Walks every context position and appends only text runs, joined with no
                // separator. A query can therefore match characters that sit in two adjacent runs
                // or paragraphs.
                for (TextPointer p = full.Start; p != null; p = p.GetNextContextPosition(LogicalDirection.Forward))
                {
                    if (p.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                        runs.Append(p.GetTextInRun(LogicalDirection.Forward));
                }
                string body = runs.ToString();
                int idx = body.IndexOf(q, StringComparison.CurrentCultureIgnoreCase);

                // On no match the message box is owned by the search dialog and the dialog stays
                // open, so the user can edit the query and try again.
                if (idx < 0)
                {
                    RczMessageBox.Show(searchWindow, "No matching message was found.", "Search", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The index comes from the text of the runs alone, the same characters that
                // GetTextPointerAtOffset counts, so the selection lands on the matched text. The
                // walk counts only characters inside text runs.
                TextPointer start = GetTextPointerAtOffset(chatBox.Document.ContentStart, idx);
                // The end pointer uses the same run-only offset, so start and end bracket exactly
                // q.Length counted characters.
                TextPointer end = GetTextPointerAtOffset(chatBox.Document.ContentStart, idx + q.Length);
                if (start != null && end != null)
                {
                    chatBox.Selection.Select(start, end);
                    chatBox.CaretPosition = start;
                    chatBox.Focus();
                    // Scrolling is queued at Background priority so it runs after the selection
                    // and focus changes have been laid out; GetCharacterRect then reads the
                    // caret's current on-screen position.
                    chatBox.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Rect r = start.GetCharacterRect(LogicalDirection.Forward);
                        // Centers the match vertically. With VerticalOffset 300, r.Top 500
                        // relative to the viewport and ViewportHeight 400, the target is 300 + 500
                        // - 200 = 600. Math.Max keeps a match near the top from giving a negative
                        // offset.
                        double targetOffset = chatBox.VerticalOffset + r.Top - chatBox.ViewportHeight / 2.0;
                        chatBox.ScrollToVerticalOffset(Math.Max(0, targetOffset));
                    }), DispatcherPriority.Background);
                    // This closes the dialog before the queued scroll runs, so ShowDialog returns
                    // to the caller first.
                    searchWindow.Close();
                }
            };

            findButton.Click += (s, e) => find();
            // Marking Return as handled keeps the TextBox from processing the key any further once
            // the search has run.
            queryBox.KeyDown += (s, e) => { if (e.Key == Key.Return) { find(); e.Handled = true; } };

            panel.Children.Add(queryBox);
            panel.Children.Add(findButton);
            searchWindow.Content = panel;
            searchWindow.Loaded += (s, e) => queryBox.Focus();
            searchWindow.ShowDialog();
        }

        /// <summary>
        /// Counts characters only inside text runs, the same way the search flattens the document.
        /// When the offset falls inside a run, the pointer is that run's start plus the remainder.
        /// With runs "Hi" and "there", offset 4 skips "Hi" (2 chars) and returns 2 characters into
        /// "there".
        /// </summary>
        private static TextPointer GetTextPointerAtOffset(TextPointer start, int offset)
        {
            TextPointer current = start;
            int currentOffset = 0;

            while (current != null)
            {
                if (current.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    string run = current.GetTextInRun(LogicalDirection.Forward);
                    // Uses >=, so an offset exactly at a run's end resolves to the end of that run
                    // instead of the start of the next one. Offset 2 with runs "Hi" and "there"
                    // returns the position after "Hi".
                    if (currentOffset + run.Length >= offset)
                        return current.GetPositionAtOffset(offset - currentOffset);

                    currentOffset += run.Length;
                }

                TextPointer next = current.GetNextContextPosition(LogicalDirection.Forward);
                if (next == null)
                    break;

                current = next;
            }

            // Reached when the offset is beyond all run text, or when the document has no text at
            // all; the caller then gets the document end.
            return start.DocumentEnd;
        }

        /// <summary>
        /// Runs at most once, because privateInitialClientAspectApplied is set inside the try. It
        /// needs PrivateRoot to be laid out, so it returns early while the actual sizes are still 0
        /// or 1.
        /// </summary>
        private void ApplyInitialPrivateClientAspect()
        {
            if (privateInitialClientAspectApplied || PrivateRoot == null) return;

            double clientWidth = PrivateRoot.ActualWidth;
            double clientHeight = PrivateRoot.ActualHeight;
            if (clientWidth <= 1 || clientHeight <= 1) return;

            // Window chrome is the gap between the window's actual size and the client root. It is
            // added back so that the client area, not the outer frame, gets the design ratio.
            double borderWidth = Math.Max(0, ActualWidth - clientWidth);
            double borderHeight = Math.Max(0, ActualHeight - clientHeight);

            // The design artwork is 1600 x 980.
            double desiredClientWidth = clientHeight * PrivateDesignAspectRatio;
            // Only the width is derived from the current client height. For example, with a client
            // height of 490, a ratio of 1600/980 and a 16-pixel border, the window width would be
            // 800 + 16 = 816.
            double desiredWindowWidth = desiredClientWidth + borderWidth;

            // Do not ask Windows to resize the same edge twice. Some Windows display
            // modes report rounded ActualWidth/ActualHeight values back into SizeChanged,
            // and a second correction can make the window bounce into an oversized height
            // before falling back. Set the initial size once, then let SizeChanged handle
            // only user resizes.
            desiredWindowWidth = Math.Max(MinWidth, Math.Min(MaxWidth, desiredWindowWidth));

            // Raising the flag makes the SizeChanged handler skip any change caused by the Width
            // assignment below.
            adjustingPrivateAspectRatio = true;
            try
            {
                // A difference of half a pixel or less is ignored, so rounding noise does not
                // trigger a resize.
                if (Math.Abs(Width - desiredWindowWidth) > 0.5)
                    Width = desiredWindowWidth;

                privateInitialClientAspectApplied = true;
                // Becomes the baseline that the SizeChanged handler compares against when it works
                // out which edge the user dragged.
                previousPrivateWindowWidth = Width;
                previousPrivateWindowHeight = Height;
            }
            finally
            {
                adjustingPrivateAspectRatio = false;
            }

            CenterPrivateWindowAboveOwner();
        }

        /// <summary>
        /// Keeps the window at PrivateDesignAspectRatio during user resizes. It treats the
        /// dimension that changed more since the last event as the one the user dragged, and
        /// derives the other dimension from it.
        /// </summary>
        private void PrivateChatWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skips changes made by the sizing methods themselves, which would otherwise trigger a
            // correction of a correction. Minimized states are skipped because their reported
            // sizes are not a user resize.
            if (adjustingPrivateAspectRatio || WindowState == WindowState.Minimized)
                return;

            double width = e.NewSize.Width;
            double height = e.NewSize.Height;
            if (width <= 0 || height <= 0) return;

            double widthDelta = Math.Abs(width - previousPrivateWindowWidth);
            double heightDelta = Math.Abs(height - previousPrivateWindowHeight);
            previousPrivateWindowWidth = width;
            previousPrivateWindowHeight = height;

            adjustingPrivateAspectRatio = true;
            try
            {
                // A tie goes to width. From 1000x612 to 1100x615, widthDelta is 100 and
                // heightDelta is 3, so the height is recomputed from 1100; dragging only the
                // bottom edge recomputes the width instead.
                if (widthDelta >= heightDelta)
                {
                    double wantedHeight = width / PrivateDesignAspectRatio;
                    wantedHeight = Math.Max(MinHeight, Math.Min(MaxHeight, wantedHeight));
                    // The derived value is clamped to the window's min/max limits, and a change of
                    // 1 pixel or less is left alone to avoid endless tiny adjustments.
                    if (Math.Abs(Height - wantedHeight) > 1) Height = wantedHeight;
                }
                else
                {
                    double wantedWidth = height * PrivateDesignAspectRatio;
                    wantedWidth = Math.Max(MinWidth, Math.Min(MaxWidth, wantedWidth));
                    if (Math.Abs(Width - wantedWidth) > 1) Width = wantedWidth;
                }
            }
            finally
            {
                // Do not reassert proportions after SizeChanged. A downstream correction
                // can then alter the window a second time and create visible resize jitter.
                previousPrivateWindowWidth = ActualWidth;
                // The baseline ends up as the actual size after the correction, overriding the
                // values assigned from NewSize above, so the next event's deltas are measured from
                // what is really on screen.
                previousPrivateWindowHeight = ActualHeight;
                adjustingPrivateAspectRatio = false;
            }
        }

        /// <summary>
        /// Sizes the window to the largest 1600x980-proportioned rectangle that fits the work area
        /// with a 24-pixel allowance, never below 0.6 scale, and centers it.
        /// </summary>
        private void FitPrivateWindowToWorkArea()
        {
            Rect wa = SystemParameters.WorkArea;
            // For a 1920x1040 work area the candidates are 1896/1600 = 1.185 and 1016/980 ≈ 1.037.
            // The smaller one wins, giving 1659x1016 after rounding.
            double scale = Math.Min((wa.Width - 24.0) / 1600.0, (wa.Height - 24.0) / 980.0);
            scale = Math.Max(0.6, scale);

            adjustingPrivateAspectRatio = true;
            try
            {
                this.Width = Math.Round(1600.0 * scale);
                this.Height = Math.Round(980.0 * scale);
                // When the 0.6 floor makes the window larger than the work area, Math.Max(0, ...)
                // pins it to the work area's left and top edges instead of placing it off-screen.
                Left = wa.Left + Math.Max(0, (wa.Width - this.Width) / 2.0);
                Top = wa.Top + Math.Max(0, (wa.Height - this.Height) / 2.0);
            }
            finally
            {
                previousPrivateWindowWidth = this.Width;
                previousPrivateWindowHeight = this.Height;
                adjustingPrivateAspectRatio = false;
            }
        }

        /// <summary>
        /// Centers on the owner when there is one, otherwise on the primary work area, then clamps
        /// to the work area and brings the window forward. Any failure is logged and swallowed.
        /// </summary>
        private void CenterPrivateWindowAboveOwner()
        {
            try
            {
                Window owner = this.Owner;
                if (owner != null)
                {
                    double ownerLeft = owner.Left;
                    double ownerTop = owner.Top;
                    // Actual sizes are 0 before the first layout, so the declared Width and Height
                    // are used as a fallback.
                    double ownerWidth = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
                    double ownerHeight = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
                    double myWidth = this.ActualWidth > 0 ? this.ActualWidth : this.Width;
                    double myHeight = this.ActualHeight > 0 ? this.ActualHeight : this.Height;

                    Left = ownerLeft + ((ownerWidth - myWidth) / 2.0);
                    Top = ownerTop + ((ownerHeight - myHeight) / 2.0);
                }
                else
                {
                    double myWidth = this.ActualWidth > 0 ? this.ActualWidth : this.Width;
                    double myHeight = this.ActualHeight > 0 ? this.ActualHeight : this.Height;
                    Left = SystemParameters.WorkArea.Left + ((SystemParameters.WorkArea.Width - myWidth) / 2.0);
                    Top = SystemParameters.WorkArea.Top + ((SystemParameters.WorkArea.Height - myHeight) / 2.0);
                }

                // Keep every corner inside the visible work area.
                if (Left < SystemParameters.WorkArea.Left) Left = SystemParameters.WorkArea.Left;
                if (Top < SystemParameters.WorkArea.Top) Top = SystemParameters.WorkArea.Top;
                // The right and bottom checks use the declared Width and Height, not the actual
                // size used for centering. If the window is wider than the work area, the left
                // edge wins.
                if (Left + this.Width > SystemParameters.WorkArea.Right)
                    Left = Math.Max(SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Right - this.Width);
                if (Top + this.Height > SystemParameters.WorkArea.Bottom)
                    Top = Math.Max(SystemParameters.WorkArea.Top, SystemParameters.WorkArea.Bottom - this.Height);

                // Briefly setting Topmost while activating lifts the window above others, then the
                // stored preference is restored so it does not stay on top unless
                // privateShouldRemainTopmost says so.
                this.Topmost = true;
                this.Activate();
                this.Topmost = privateShouldRemainTopmost;
                this.Focus();
            }
            catch (Exception ex)
            {
                AppLogger.Error("CenterPrivateWindowAboveOwner failed.", ex);
            }
        }

        /// <summary>
        /// The radial gradient is centered toward the upper right (0.75, 0.2) and darkens outward.
        /// Every stop goes through AdaptColor so it follows the active skin.
        /// </summary>
        private Brush CreateMainPrivateBackground()
        {
            RadialGradientBrush brush = new RadialGradientBrush();
            brush.Center = new Point(0.75, 0.2);
            brush.RadiusX = 0.9;
            brush.RadiusY = 0.9;
            brush.GradientStops.Add(new GradientStop(RczSkinManager.AdaptColor(Color.FromRgb(3, 16, 20)), 0.0));
            brush.GradientStops.Add(new GradientStop(RczSkinManager.AdaptColor(Color.FromRgb(4, 9, 13)), 0.52));
            brush.GradientStops.Add(new GradientStop(RczSkinManager.AdaptColor(Color.FromRgb(2, 5, 7)), 1.0));
            return brush;
        }

        /// <summary>
        /// The diagonal gradient uses alpha values of 218 to 228, so whatever lies behind a panel
        /// shows through slightly.
        /// </summary>
        private Brush CreatePrivateElitePanelBrush()
        {
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0, 0);
            brush.EndPoint = new Point(1, 1);
            brush.GradientStops.Add(new GradientStop(RczSkinManager.AdaptColor(Color.FromArgb(228, 4, 15, 22)), 0.0));
            brush.GradientStops.Add(new GradientStop(RczSkinManager.AdaptColor(Color.FromArgb(218, 7, 28, 38)), 0.52));
            brush.GradientStops.Add(new GradientStop(RczSkinManager.AdaptColor(Color.FromArgb(228, 3, 8, 14)), 1.0));
            return brush;
        }

        /// <summary>
        /// Applies the shared context-menu style if the application defines it, then overrides
        /// colors, border and padding from the current skin. With no current skin, only the style
        /// is applied.
        /// </summary>
        private static void ApplyCurrentSkinToContextMenu(ContextMenu menu)
        {
            if (menu == null) return;

            var style = Application.Current != null
                ? Application.Current.TryFindResource("RczProfessionalContextMenuStyle") as Style
                : null;

            if (style != null)
                menu.Style = style;

            var skin = RczSkinManager.CurrentSkin;
            if (skin == null) return;

            menu.Background = RczSkinManager.CreateCleanPanelBrush(skin);
            menu.Foreground = new SolidColorBrush(skin.TextPrimary);
            menu.BorderBrush = new SolidColorBrush(skin.BorderColor);
            menu.BorderThickness = new Thickness(1);
            menu.Padding = new Thickness(4);
        }

        /// <summary>
        /// A depth of zero puts the shadow directly under the element, so it reads as a glow on
        /// every side rather than an offset shadow.
        /// </summary>
        private DropShadowEffect CreatePrivateEliteGlow(Color color, double blur, double opacity)
        {
            return new DropShadowEffect { Color = color, BlurRadius = blur, ShadowDepth = 0, Opacity = opacity };
        }

        /// <summary>
        /// A lazy, depth-first, pre-order walk of the visual tree. Each match is yielded before its
        /// descendants, and the starting object itself is never yielded. Only realized visuals are
        /// reached.
        /// </summary>
        private IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                int count;
                try
                {
                    count = VisualTreeHelper.GetChildrenCount(depObj);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("CreatePrivateEliteGlow failed.", ex);
                    // A failure to read one node's child count ends only that node's branch; the
                    // caller's enumeration of sibling branches continues.
                    yield break;
                }

                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                        yield return (T)child;

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                        yield return childOfChild;
                }
            }
        }

        /// <summary>
        /// Restyles every ComboBox currently in this window's visual tree and can be called
        /// repeatedly, because the mouse handler is removed before it is added, leaving at most one
        /// subscription per combo.
        /// </summary>
        private void FixPrivateDropdowns()
        {
            try
            {
                foreach (ComboBox combo in FindVisualChildren<ComboBox>(this))
                {
                    combo.IsHitTestVisible = true;
                    combo.Focusable = true;
                    combo.IsTabStop = true;
                    combo.Foreground = new SolidColorBrush(Colors.LightSkyBlue);
                    combo.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(10, 30, 40)));
                    combo.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                    combo.BorderThickness = new Thickness(1);

                    // An empty selection on a non-empty list is replaced by the first item, which
                    // raises that combo's selection-changed handling if any is attached.
                    if (combo.SelectedIndex == -1 && combo.Items.Count > 0)
                        combo.SelectedIndex = 0;

                    Panel.SetZIndex(combo, 200);
                    // These system-color keys are overridden locally, so default templates that
                    // draw their list and highlight from system brushes use the dark skin colors.
                    // The same keys are set in CreatePrivateDropdown, and the two lists need to
                    // stay in step.
                    combo.Resources[SystemColors.WindowBrushKey] = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(10, 30, 40)));
                    combo.Resources[SystemColors.WindowTextBrushKey] = new SolidColorBrush(Colors.LightSkyBlue);
                    combo.Resources[SystemColors.ControlTextBrushKey] = new SolidColorBrush(Colors.LightSkyBlue);
                    combo.Resources[SystemColors.HighlightBrushKey] = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
                    combo.Resources[SystemColors.HighlightTextBrushKey] = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(2, 8, 13)));
                    combo.PreviewMouseDown -= PrivateComboBox_PreviewMouseDown_FocusFix;
                    combo.PreviewMouseDown += PrivateComboBox_PreviewMouseDown_FocusFix;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("FixPrivateDropdowns failed.", ex);
                // Besides the log, the failure is reported as a chat line so it is visible in the
                // conversation.
                AddMessage("[SYSTEM] Private dropdown fix failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives the clicked combo focus before its own mouse handling runs, and raises it to
        /// Z-index 250, above the 200 given to every combo by FixPrivateDropdowns, so its popup
        /// draws over neighboring combos.
        /// </summary>
        private void PrivateComboBox_PreviewMouseDown_FocusFix(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ComboBox combo = sender as ComboBox;
                if (combo != null)
                {
                    combo.Focus();
                    Keyboard.Focus(combo);
                    Panel.SetZIndex(combo, 250);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("PrivateComboBox_PreviewMouseDown_FocusFix failed.", ex);
            }
        }

        /// <summary>
        /// PrepareComboBox runs first, and every property set after it overrides whatever it
        /// assigned.
        /// </summary>
        private ComboBox CreatePrivateDropdown()
        {
            ComboBox combo = new ComboBox();
            RczSkinManager.PrepareComboBox(combo);
            combo.Height = 36;
            combo.MinWidth = 240;
            combo.Margin = new Thickness(4, 0, 4, 0);
            combo.FontFamily = new FontFamily("Segoe UI");
            combo.FontSize = 12.5;
            combo.FontWeight = FontWeights.ExtraBold;
            combo.Foreground = new SolidColorBrush(Colors.LightSkyBlue);
            combo.Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(10, 30, 40)));
            combo.BorderBrush = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
            combo.BorderThickness = new Thickness(1);
            combo.Padding = new Thickness(10, 2, 10, 2);
            combo.Cursor = Cursors.Hand;
            combo.IsHitTestVisible = true;
            combo.Focusable = true;
            combo.IsTabStop = true;

            Style itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.LightSkyBlue)));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(10, 30, 40)))));
            itemStyle.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily("Segoe UI")));
            itemStyle.Setters.Add(new Setter(Control.FontSizeProperty, 12.5));
            itemStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.ExtraBold));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 7, 12, 7)));
            itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            combo.ItemContainerStyle = itemStyle;

            DataTemplate itemTemplate = new DataTemplate();
            FrameworkElementFactory textFactory = new FrameworkElementFactory(typeof(TextBlock));
            // Binding to "." shows each item through its own text conversion. Long entries are
            // trimmed with an ellipsis instead of widening the dropdown.
            textFactory.SetBinding(TextBlock.TextProperty, new Binding("."));
            textFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Colors.LightSkyBlue));
            textFactory.SetValue(TextBlock.BackgroundProperty, Brushes.Transparent);
            textFactory.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe UI"));
            textFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.ExtraBold);
            textFactory.SetValue(TextBlock.FontSizeProperty, 12.5);
            textFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            textFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            itemTemplate.VisualTree = textFactory;
            combo.ItemTemplate = itemTemplate;

            combo.Resources[SystemColors.WindowBrushKey] = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(10, 30, 40)));
            combo.Resources[SystemColors.WindowTextBrushKey] = new SolidColorBrush(Colors.LightSkyBlue);
            combo.Resources[SystemColors.ControlTextBrushKey] = new SolidColorBrush(Colors.LightSkyBlue);
            combo.Resources[SystemColors.HighlightBrushKey] = new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);
            combo.Resources[SystemColors.HighlightTextBrushKey] = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(2, 8, 13)));
            return combo;
        }

        /// <summary>
        /// Small bold caption placed above a control, with a 4-pixel gap below it.
        /// </summary>
        private TextBlock CreatePrivateTinyLabel(string text)
        {
            TextBlock label = new TextBlock();
            label.Text = text;
            label.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(142, 220, 232)));
            label.FontSize = 10.5;
            label.FontWeight = FontWeights.ExtraBold;
            label.Margin = new Thickness(2, 0, 0, 4);
            return label;
        }

        /// <summary>
        /// The action name travels in Tag and is read back by the shared click handler. Resource
        /// references keep the colors updating when the skin's RczTextPrimary and RczCardSurface
        /// resources change.
        /// </summary>
        private MenuItem CreatePrivateActionMenuItem(string header, string action)
        {
            MenuItem item = new MenuItem();
            item.Header = header;
            item.Tag = action;
            item.SetResourceReference(MenuItem.ForegroundProperty, "RczTextPrimary");
            item.SetResourceReference(MenuItem.BackgroundProperty, "RczCardSurface");
            item.FontFamily = new FontFamily("Segoe UI");
            item.FontSize = 12;
            item.FontWeight = FontWeights.ExtraBold;
            item.Padding = new Thickness(12, 6, 12, 6);
            item.Click += PrivateToolsMenuItem_Click;
            return item;
        }

        private void PrivateToolsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem item = sender as MenuItem;
                if (item != null)
                {
                    // A Tag that is not a string reaches RunPrivateActionMenu as null.
                    string action = item.Tag as string;
                    RunPrivateActionMenu(action);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("PrivateToolsMenuItem_Click failed.", ex);
                // Action failures are logged and also echoed into the chat so the user sees them.
                AddMessage("[SYSTEM] Tools menu action failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same look as the action items, but wires the caller's handler directly instead
        /// of routing through Tag and the shared click handler.
        /// </summary>
        private MenuItem CreatePrivateVoiceMenuItem(string header, RoutedEventHandler action)
        {
            MenuItem item = new MenuItem();
            item.Header = header;
            item.SetResourceReference(MenuItem.ForegroundProperty, "RczTextPrimary");
            item.SetResourceReference(MenuItem.BackgroundProperty, "RczCardSurface");
            item.FontFamily = new FontFamily("Segoe UI");
            item.FontSize = 12;
            item.FontWeight = FontWeights.ExtraBold;
            item.Padding = new Thickness(12, 6, 12, 6);
            item.Click += action;
            return item;
        }

        /// <summary>
        /// The button starts collapsed, not hit-testable and not focusable, so it stays inert until
        /// other code changes those properties.
        /// </summary>
        private Button CreatePrivateVoiceMenuButton()
        {
            Button button = CreateElitePrivateButton("VOICE", RczSkinManager.CurrentUiAccentColor, 10);
            button.Height = 26;
            button.Width = 84;
            button.Margin = new Thickness(0);
            button.IsHitTestVisible = false;
            button.Focusable = false;
            button.Visibility = Visibility.Collapsed;
            return button;
        }
    }
}
