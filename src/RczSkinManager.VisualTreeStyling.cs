/*
 * Skins a WPF window by walking its visual tree depth-first and setting brushes, borders and
 * images on each element according to a RczSkinDefinition. ApplyToVisualTree styles each node by
 * its control type and element name, passes images to ApplyImageSkin and panel fills to
 * CreateCleanPanelBrush, then recurses into every visual child. For image-pack skins on the main
 * room window, EnforceDarkNeonMainRoomSingleLayer clears the window's root Border and runs
 * ClearMainRoomOverlayTree, a second walk that makes structural borders, grids and lists
 * transparent and hides leftover frame images so the window image shows through. Both walks see
 * only children already in the visual tree, so elements whose templates are not yet applied are
 * not reached by that pass. This file keeps no state between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ObneBex
{
    public static partial class RczSkinManager
    {
        /// <summary>
        /// Styles one node and then recurses into its visual children in order, so a parent is
        /// always styled before its descendants. A node can match several type checks below: a
        /// ListView is also a ListBox, so it passes through both list blocks, with the ListView
        /// block running last.
        /// </summary>
        private static void ApplyToVisualTree(DependencyObject root, RczSkinDefinition skin)
        {
            // A null skin stops the whole walk here, and a null child ends only that branch.
            if (root == null || skin == null) return;

            // The element's Name, or an empty string for unnamed or non-FrameworkElement nodes.
            // Despite the variable's name, it is used for every element type, not just images.
            string imageName = (root as FrameworkElement)?.Name ?? "";
            bool classicSkin = string.Equals(skin.Key, "classic", StringComparison.OrdinalIgnoreCase);
            bool mainRoomSkinTarget = skin.IsImagePack && IsMainRoomWindow(root);
            // Computed once per node and shared by the Border and Grid blocks. It holds only for
            // image-pack skins, inside the main room window, on surfaces
            // IsImagePackStructuralSurface accepts, and never on the window's root surface, which
            // gets the window brush instead.
            bool clearStructuralSurface = mainRoomSkinTarget && IsImagePackStructuralSurface(root) && !IsWindowRootSurface(root);

            if (clearStructuralSurface)
            {
                ClearImagePackStructuralSurface(root);
            }

            if (root is Image image)
                ApplyImageSkin(image, imageName, skin, classicSkin);

            if (root is ButtonBase buttonBase)
            {
                // Of the ButtonBase types, only Button is normalized; toggle and repeat buttons
                // pass through unchanged.
                if (buttonBase is System.Windows.Controls.Button clearButton)
                    NormalizeLoadedButton(clearButton);
            }

            if (root is TextBox box)
            {
                // The order matters: a box that passes both tests gets the composer treatment, and
                // the main chat box is handled only when it is not a composer.
                if (IsMessageComposerTextBox(box))
                {
                    ApplyMessageComposerThemeResources(box);
                }
                else if (IsMainChatTextBox(box))
                {
                    ApplyInvisibleMainChatTextBox(box, skin);
                }
                else
                {
                    // Image packs use a fixed near-black fill at alpha 242 of 255, so the input
                    // stays readable over the window image. Other skins use their own fallback
                    // colour.
                    box.Background = skin.IsImagePack
                        ? new SolidColorBrush(Color.FromArgb(242, 10, 17, 24))
                        : new SolidColorBrush(skin.InputFallbackColor);
                    box.Foreground = CreateReadableInputForeground();
                    // The hot border colour is rebuilt with alpha forced to 255, so a translucent
                    // BorderHotColor still draws a fully opaque frame. For example, (128, 255, 0,
                    // 200) becomes (255, 255, 0, 200).
                    box.BorderBrush = skin.IsImagePack
                        ? new SolidColorBrush(Color.FromArgb(255, skin.BorderHotColor.R, skin.BorderHotColor.G, skin.BorderHotColor.B))
                        : new SolidColorBrush(skin.BorderColor);
                    box.BorderThickness = skin.IsImagePack ? new Thickness(2.5) : new Thickness(1);
                    box.CaretBrush = new SolidColorBrush(skin.AccentPrimary);
                    box.SelectionBrush = new SolidColorBrush(skin.AccentSecondary);
                }
            }

            // RichTextBox is not a TextBox, so it needs its own block. It gets the same colours as
            // a plain input, but a 2-unit image-pack border instead of 2.5, and its caret and
            // selection brushes are left as they were.
            if (root is RichTextBox rich)
            {
                rich.Background = skin.IsImagePack
                    ? new SolidColorBrush(Color.FromArgb(242, 10, 17, 24))
                    : new SolidColorBrush(skin.InputFallbackColor);
                rich.Foreground = CreateReadableInputForeground();
                rich.BorderBrush = skin.IsImagePack
                    ? new SolidColorBrush(Color.FromArgb(255, skin.BorderHotColor.R, skin.BorderHotColor.G, skin.BorderHotColor.B))
                    : new SolidColorBrush(skin.BorderColor);
                rich.BorderThickness = skin.IsImagePack ? new Thickness(2) : new Thickness(1);
            }

            if (root is ComboBox combo)
            {
                // PrepareComboBox runs before the brushes are set, so anything it changes on the
                // combo can still be overridden by the three assignments below.
                PrepareComboBox(combo);
                combo.Background = new SolidColorBrush(skin.InputFallbackColor);
                combo.Foreground = new SolidColorBrush(skin.TextPrimary);
                combo.BorderBrush = new SolidColorBrush(skin.BorderColor);
            }

            if (root is ListBox list)
            {
                // Inside the main room of an image pack, lists drop their fill and frame so the
                // window image shows through. Elsewhere they get the skin's panel brush and a
                // 1-unit border.
                list.Background = mainRoomSkinTarget ? Brushes.Transparent : CreateCleanPanelBrush(skin);
                list.Foreground = new SolidColorBrush(skin.TextPrimary);
                list.BorderBrush = mainRoomSkinTarget ? Brushes.Transparent : new SolidColorBrush(skin.BorderColor);
                list.BorderThickness = mainRoomSkinTarget ? new Thickness(0) : new Thickness(1);
            }

            if (root is ListView listView)
            {
                listView.Background = mainRoomSkinTarget ? Brushes.Transparent : CreateCleanPanelBrush(skin);
                listView.Foreground = new SolidColorBrush(skin.TextPrimary);
                listView.BorderBrush = mainRoomSkinTarget ? Brushes.Transparent : new SolidColorBrush(skin.BorderColor);
                listView.BorderThickness = mainRoomSkinTarget ? new Thickness(0) : new Thickness(1);
            }

            if (root is Border border)
            {
                // The branches are checked in order and only the first match applies. Structural
                // clearing wins over the root-window brush, which wins over the chat-box interior,
                // and the generic panel repaint applies only to borders whose name does not look
                // like a media surface.
                if (clearStructuralSurface)
                {
                    border.Background = Brushes.Transparent;
                    border.BorderBrush = Brushes.Transparent;
                    border.BorderThickness = new Thickness(0);
                    border.Effect = null;
                }
                else if (skin.IsImagePack && IsWindowRootSurface(border))
                {
                    border.Background = CreateRootWindowBrush(border, skin);
                    border.BorderBrush = Brushes.Transparent;
                }
                else if (IsInsideMainChatTextBox(border))
                {
                    border.Background = Brushes.Transparent;
                    border.BorderBrush = Brushes.Transparent;
                    border.BorderThickness = new Thickness(0);
                    border.Effect = null;
                }
                else if (!LooksLikeMediaSurface(imageName))
                {
                    border.Background = CreateCleanPanelBrush(skin);
                    border.BorderBrush = new SolidColorBrush(skin.BorderColor);
                    // Only the left edge is tested. A border thinner than 1 there is reset to a
                    // uniform 1, while thicker borders keep their original per-side values.
                    if (border.BorderThickness.Left < 1) border.BorderThickness = new Thickness(1);
                }
            }

            if (root is Grid grid)
            {
                if (clearStructuralSurface)
                {
                    grid.Background = Brushes.Transparent;
                }
                else if (skin.IsImagePack && IsWindowRootSurface(grid))
                {
                    grid.Background = CreateRootWindowBrush(grid, skin);
                }
                else if (IsInsideMainChatTextBox(grid))
                {
                    grid.Background = Brushes.Transparent;
                }
                else if (string.Equals(imageName, "MainHeaderGrid", StringComparison.OrdinalIgnoreCase))
                {
                    grid.Background = skin.IsImagePack ? Brushes.Transparent : CreateCleanHeaderBrush(skin);
                }
                else if (string.Equals(imageName, "ConferenceRoot", StringComparison.OrdinalIgnoreCase))
                {
                    grid.Background = CreateRootWindowBrush(grid, skin);
                }
                else if (!LooksLikeMediaSurface(imageName) && grid.Background != null && grid.Background != Brushes.Transparent)
                {
                    grid.Background = CreateCleanPanelBrush(skin);
                }
            }

            if (root is TabControl tab)
            {
                tab.Background = CreateCleanPanelBrush(skin);
                tab.BorderBrush = new SolidColorBrush(skin.BorderColor);
            }

            if (root is TabItem tabItem)
            {
                tabItem.Background = CreateButtonBrush(skin);
                tabItem.Foreground = new SolidColorBrush(skin.TextPrimary);
                tabItem.BorderBrush = new SolidColorBrush(skin.BorderColor);
            }

            if (root is GroupBox group)
            {
                group.Background = CreateCleanPanelBrush(skin);
                group.Foreground = new SolidColorBrush(skin.TextPrimary);
                group.BorderBrush = new SolidColorBrush(skin.BorderColor);
            }

            if (root is TextBlock text)
            {
                string value = text.Text ?? "";
                // Text containing any of the listed phrases, ignoring case, or whose trimmed text
                // is exactly 420 gets the accent colour. For example, "Welcome to RCZ" and " 420 "
                // are accented, while "4200" is not.
                bool accent = value.IndexOf("RCZ", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("HERBAL DREAM", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("CANNABIS HEAVEN", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("SILVER BULLET", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("SUNSHINE", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("MIDNIGHT", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("CARBON FIBRE", StringComparison.OrdinalIgnoreCase) >= 0 || string.Equals(value.Trim(), "420", StringComparison.OrdinalIgnoreCase);
                text.Foreground = new SolidColorBrush(accent ? skin.AccentPrimary : skin.TextPrimary);
            }

            int count = 0;
            // VisualTreeHelper.GetChildrenCount throws for a node that is not a Visual or
            // Visual3D. Logging the error and counting zero children stops descent at that node
            // only, and its siblings are still styled.
            try
            {
                count = VisualTreeHelper.GetChildrenCount(root);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyToVisualTree failed while reading visual children.", ex);
                count = 0;
            }

            for (int i = 0; i < count; i++)
            {
                ApplyToVisualTree(VisualTreeHelper.GetChild(root, i), skin);
            }
        }

        /// <summary>
        /// Applies only to image-pack skins on the main room window; any other window or skin
        /// returns without changes.
        /// </summary>
        private static void EnforceDarkNeonMainRoomSingleLayer(Window window, RczSkinDefinition skin)
        {
            if (window == null || skin == null || !skin.IsImagePack || !IsMainRoomWindow(window)) return;

            Brush brush = CreateWindowBrushForWindow(window, skin);
            // Only a root Border is cleared here. A window whose Content is some other element
            // keeps its root as it is, although the tree walk below still visits it.
            if (window.Content is Border rootBorder)
            {
                rootBorder.Background = Brushes.Transparent;
                rootBorder.BorderBrush = Brushes.Transparent;
                rootBorder.BorderThickness = new Thickness(0);
                rootBorder.Effect = null;
            }

            ClearMainRoomOverlayTree(window, skin);
        }

        /// <summary>
        /// A second depth-first walk of the main room, run after the general styling. It removes
        /// leftover frames and fills so only one background layer, the window image, remains
        /// visible. Unlike ApplyToVisualTree, it makes no Name-based media exceptions for borders
        /// or grids.
        /// </summary>
        private static void ClearMainRoomOverlayTree(DependencyObject root, RczSkinDefinition skin)
        {
            if (root == null) return;

            string name = (root as FrameworkElement)?.Name ?? "";
            if (root is Image image)
            {
                // The window image stays visible, stretched to fill, at z-index 0 and ignoring hit
                // tests, so it sits behind other panel children and never takes clicks.
                if (string.Equals(name, "ActiveThemeWindowImage", StringComparison.OrdinalIgnoreCase))
                {
                    image.Visibility = Visibility.Visible;
                    image.Opacity = 1;
                    image.Stretch = Stretch.Fill;
                    image.IsHitTestVisible = false;
                    Panel.SetZIndex(image, 0);
                }

                // Any name starting with Legacy, or either watermark, loses its source as well as
                // its visibility, so it stays hidden even if another pass later resets its
                // visibility.
                if (name.StartsWith("Legacy", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "LeftSkullWatermark", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "MainReaperWatermark", StringComparison.OrdinalIgnoreCase))
                {
                    image.Source = null;
                    image.Visibility = Visibility.Collapsed;
                    image.Opacity = 0;
                }
            }

            if (root is Rectangle rectangle)
            {
                if (string.Equals(name, "GridOverlay", StringComparison.OrdinalIgnoreCase))
                {
                    rectangle.Visibility = Visibility.Collapsed;
                    rectangle.Opacity = 0;
                }
            }

            if (root is Border border)
            {
                // Skips the window root and any border for which FindOwningControl finds an owner,
                // so only loose layout borders are stripped.
                if (!IsWindowRootSurface(border) && FindOwningControl(border) == null)
                {
                    // The four voice level borders are exempt, so their fills and frames stay
                    // intact.
                    bool meterSurface = string.Equals(name, "VoiceLevelBar", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, "IncomingVoiceLevelBar", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, "VoiceLevelFill", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, "IncomingVoiceLevelFill", StringComparison.OrdinalIgnoreCase);
                    if (!meterSurface)
                    {
                        border.BorderBrush = Brushes.Transparent;
                        border.BorderThickness = new Thickness(0);

                        // Frames are removed for any skin that reaches this point, but the fill
                        // and effect are cleared only for image packs.
                        if (skin.IsImagePack)
                        {
                            border.Background = Brushes.Transparent;
                            border.Effect = null;
                        }
                    }
                }
            }

            if (root is Grid grid)
            {
                // The same exclusions as for borders apply, but a grid only needs its background
                // cleared.
                if (!IsWindowRootSurface(grid) && FindOwningControl(grid) == null)
                {
                    grid.Background = Brushes.Transparent;
                }
            }

            if (root is ListBox listBox)
            {
                listBox.Background = Brushes.Transparent;
                listBox.BorderBrush = Brushes.Transparent;
                listBox.BorderThickness = new Thickness(0);
            }

            if (root is ListView listView)
            {
                listView.Background = Brushes.Transparent;
                listView.BorderBrush = Brushes.Transparent;
                listView.BorderThickness = new Thickness(0);
            }

            if (root is RichTextBox rich)
            {
                // Inputs get the same dark fill at alpha 242 and the opaque hot-colour border as
                // in the general pass, so they stay readable after the surrounding panels turn
                // transparent.
                rich.Background = new SolidColorBrush(Color.FromArgb(242, 10, 17, 24));
                rich.BorderBrush = new SolidColorBrush(Color.FromArgb(255, skin.BorderHotColor.R, skin.BorderHotColor.G, skin.BorderHotColor.B));
                rich.BorderThickness = new Thickness(2);
                rich.Foreground = CreateReadableInputForeground();
                rich.CaretBrush = new SolidColorBrush(skin.AccentPrimary);
            }

            if (root is TextBox box)
            {
                if (IsMessageComposerTextBox(box))
                {
                    ApplyMessageComposerThemeResources(box);
                }
                else
                {
                    // The main chat box is left exactly as the general pass set it; only other
                    // non-composer boxes are restyled here.
                    bool chat = IsMainChatTextBox(box);
                    if (!chat)
                    {
                        box.Background = new SolidColorBrush(Color.FromArgb(242, 10, 17, 24));
                        box.BorderBrush = new SolidColorBrush(Color.FromArgb(255, skin.BorderHotColor.R, skin.BorderHotColor.G, skin.BorderHotColor.B));
                        box.BorderThickness = new Thickness(2);
                        box.Foreground = CreateReadableInputForeground();
                        box.CaretBrush = new SolidColorBrush(skin.AccentPrimary);
                        box.SelectionBrush = new SolidColorBrush(skin.AccentSecondary);
                    }
                }
            }

            int count = 0;
            // Same guard as in ApplyToVisualTree: a failing child count is logged and ends descent
            // for this node only.
            try
            {
                count = VisualTreeHelper.GetChildrenCount(root);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClearMainRoomOverlayTree failed.", ex);
                count = 0;
            }

            for (int i = 0; i < count; i++)
            {
                ClearMainRoomOverlayTree(VisualTreeHelper.GetChild(root, i), skin);
            }
        }

        /// <summary>
        /// Decides by element name whether an image is hidden, shown or loaded from a skin asset.
        /// Names outside the lists below with no matching asset name are left untouched.
        /// </summary>
        private static void ApplyImageSkin(Image image, string imageName, RczSkinDefinition skin, bool classicSkin)
        {
            if (image == null || skin == null) return;

            if (!classicSkin)
            {
                // For non-classic skins, these eight fixed names are fully removed: the source is
                // cleared, the image is collapsed and made transparent, and the method returns
                // before any asset loading.
                bool oldFrameImage =
                    string.Equals(imageName, "LegacyLeftPanelFrame", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(imageName, "LegacyMainChatFrame", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(imageName, "LegacyMessagePanelFrame", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(imageName, "LegacyTextBoxFrame", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(imageName, "LegacyRightPanelFrame", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(imageName, "LegacyRightSigil", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(imageName, "LeftSkullWatermark", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(imageName, "MainReaperWatermark", StringComparison.OrdinalIgnoreCase);

                if (oldFrameImage)
                {
                    image.Source = null;
                    image.Visibility = Visibility.Collapsed;
                    image.Opacity = 0;
                    return;
                }
            }

            // Covers every name starting with Legacy, not only the eight above. With the classic
            // skin such images are made visible. With other skins, a Legacy name not in the list,
            // such as LegacyFooter, is collapsed but keeps its source.
            bool oldImage = imageName.StartsWith("Legacy", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(imageName, "LeftSkullWatermark", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(imageName, "MainReaperWatermark", StringComparison.OrdinalIgnoreCase);
            if (oldImage)
            {
                image.Visibility = classicSkin ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            try
            {
                string path = "";
                if (string.Equals(imageName, "ActiveThemeWindowImage", StringComparison.OrdinalIgnoreCase))
                {
                    // The asset depends on the owning window, so each window can get a different
                    // image from the same skin.
                    Window ownerWindow = Window.GetWindow(image);
                    path = ResolveAssetPath(SelectWindowImagePath(ownerWindow, skin));
                    // These layout settings are applied before the file check, so they hold even
                    // when the asset is missing and the previous Source stays.
                    image.Stretch = Stretch.Fill;
                    image.Opacity = 1;
                    image.IsHitTestVisible = false;
                    Panel.SetZIndex(image, 0);
                }
                else if (string.Equals(imageName, "HeaderLogo", StringComparison.OrdinalIgnoreCase))
                {
                    path = ResolveAssetPath(skin.LogoImageRelativePath);
                }

                // A blank path or a missing file leaves the current Source and visibility
                // unchanged. Names other than the two above always end here with an empty path.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards. Freezing makes the bitmap read-only so it can be shared and used
                    // from any thread.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.UriSource = new Uri(path, UriKind.Absolute);
                    img.EndInit();
                    img.Freeze();
                    image.Source = img;
                    image.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // A bad path or undecodable file is logged and swallowed, so one broken asset does
                // not stop the tree walk.
                AppLogger.Error("ApplyImageSkin failed while loading an image asset.", ex);
            }
        }

        /// <summary>
        /// Returns a fill for panels. Image packs get transparency so the window art shows through.
        /// The listed skin keys get a fixed three-stop vertical gradient from (0,0) to (0,1) that
        /// darkens and grows more opaque toward the bottom. Every other skin gets a gradient
        /// derived from its InputFallbackColor.
        /// </summary>
        public static System.Windows.Media.Brush CreateCleanPanelBrush(RczSkinDefinition skin)
        {
            if (skin != null && skin.IsImagePack)
                return System.Windows.Media.Brushes.Transparent;

            if (skin != null && string.Equals(skin.Key, "rcz-herbal-dream-420", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(246, 8, 31, 11), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(248, 5, 20, 7), 0.55));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(250, 2, 10, 4), 1.0));
                // Frozen so the brush is read-only and can be shared across elements and threads.
                brush.Freeze();
                return brush;
            }

            if (skin != null && string.Equals(skin.Key, "rcz-silver-bullet", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(246, 29, 32, 36), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(248, 18, 20, 23), 0.55));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(250, 12, 14, 17), 1.0));
                brush.Freeze();
                return brush;
            }

            if (skin != null && string.Equals(skin.Key, "rcz-reaper-ascendant", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(248, 24, 28, 31), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(250, 11, 13, 15), 0.50));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(252, 3, 4, 5), 1.0));
                brush.Freeze();
                return brush;
            }

            if (skin != null && string.Equals(skin.Key, "rcz-neon-cathedral", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(248, 24, 12, 25), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(250, 13, 8, 15), 0.48));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(252, 5, 4, 7), 1.0));
                brush.Freeze();
                return brush;
            }

            if (skin != null && string.Equals(skin.Key, "rcz-imperial-luxe", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(248, 31, 20, 24), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(250, 15, 10, 12), 0.52));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(252, 5, 4, 5), 1.0));
                brush.Freeze();
                return brush;
            }

            if (skin != null && string.Equals(skin.Key, "rcz-sunshine", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(248, 29, 25, 7), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(250, 14, 12, 3), 0.52));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(252, 5, 5, 0), 1.0));
                brush.Freeze();
                return brush;
            }

            if (skin != null && string.Equals(skin.Key, "rcz-sunset", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(246, 48, 22, 7), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(248, 29, 13, 5), 0.55));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(250, 16, 8, 3), 1.0));
                brush.Freeze();
                return brush;
            }

            if (skin != null && string.Equals(skin.Key, "rcz-midnight", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(246, 20, 21, 23), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(248, 8, 9, 10), 0.55));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(250, 1, 1, 2), 1.0));
                brush.Freeze();
                return brush;
            }

            if (skin != null && string.Equals(skin.Key, "rcz-midnight-flat", StringComparison.OrdinalIgnoreCase))
            {
                var brush = new LinearGradientBrush();
                brush.StartPoint = new Point(0, 0);
                brush.EndPoint = new Point(0, 1);
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(250, 17, 17, 19), 0.0));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(252, 7, 7, 8), 0.52));
                brush.GradientStops.Add(new GradientStop(Color.FromArgb(254, 1, 1, 2), 1.0));
                brush.Freeze();
                return brush;
            }

            // The top colour is the fallback colour at alpha 245. The bottom darkens each channel
            // by 4 at alpha 250, so (20, 30, 40) becomes (16, 26, 36). An angle of 90 makes the
            // gradient run vertically from top to bottom.
            var top = Color.FromArgb(245, skin.InputFallbackColor.R, skin.InputFallbackColor.G, skin.InputFallbackColor.B);
            var bottom = Color.FromArgb(250, Darken(skin.InputFallbackColor.R, 4), Darken(skin.InputFallbackColor.G, 4), Darken(skin.InputFallbackColor.B, 4));
            return new LinearGradientBrush(top, bottom, 90);
        }

        /// <summary>
        /// Subtracts with a floor at zero instead of wrapping: Darken(10, 4) is 6, and Darken(3, 4)
        /// is 0 rather than 255.
        /// </summary>
        private static byte Darken(byte value, byte amount)
        {
            if (value <= amount) return 0;
            return (byte)(value - amount);
        }

        private static byte Lighten(byte value, byte amount)
        {
            int v = value + amount;
            return v > 255 ? (byte)255 : (byte)v;
        }

        /// <summary>
        /// Matches names case-insensitively by substring, so VideoStageGrid and CameraPreview both
        /// count as media. A null or empty name never matches, so unnamed elements are treated as
        /// ordinary panels.
        /// </summary>
        private static bool LooksLikeMediaSurface(string name)
        {
            string x = (name ?? "").ToLowerInvariant();
            return x.Contains("video") || x.Contains("camera") || x.Contains("preview") || x.Contains("stage") || x.Contains("viewer") || x.Contains("screen");
        }
    }
}
