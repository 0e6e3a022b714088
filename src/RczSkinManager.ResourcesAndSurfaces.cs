/*
 * Builds the application-wide brush, color and image-path resources for a skin definition, and
 * supplies visual-tree helpers that sort elements into editable inputs, main chat text boxes,
 * window roots and bare layout surfaces before they are restyled. ApplyApplicationResources picks
 * one of two paths. When a full dictionary theme is active, it removes application-level overrides
 * that would shadow that theme, then writes only bridge keys whose values are read back from the
 * theme. Otherwise SetSharedResources writes the whole palette, derived from the skin colors and
 * the current UI accent. Every ancestor walk tries the visual parent first, falls back to the
 * logical parent, logs any exception and stops after a fixed depth.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ObneBex
{
    public static partial class RczSkinManager
    {
        /// <summary>
        /// Probes three candidates in order and returns the first that exists: the path under the
        /// base directory, then two levels up, then three levels up. For a base of
        /// ...\proj\bin\Debug\ and "Assets\logo.png" it tries ...\proj\bin\Debug\Assets\logo.png,
        /// then ...\proj\Assets\logo.png, then the folder above proj. If none exists it still
        /// returns the base-directory candidate, so callers get a path that may not point to a real
        /// file.
        /// </summary>
        public static string ResolveAssetPath(string relativePath)
        {
            // Null or blank input yields an empty string, and callers store that string directly
            // as an image-path resource.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return "";
            }

            // Path.Combine returns relativePath unchanged when it is rooted, so absolute paths are
            // only checked for existence. The two fallback candidates are normalized with
            // GetFullPath so their ".." segments collapse.
            string primaryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);
            if (File.Exists(primaryPath))
            {
                return primaryPath;
            }

            string projectPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", relativePath));
            if (File.Exists(projectPath))
            {
                return projectPath;
            }

            string parentSourcePath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", relativePath));
            return File.Exists(parentSourcePath) ? parentSourcePath : primaryPath;
        }

        /// <summary>
        /// Does nothing when there is no running Application or no skin. Otherwise it writes into
        /// the top-level application dictionary, which WPF consults before its merged dictionaries.
        /// </summary>
        private static void ApplyApplicationResources(RczSkinDefinition skin)
        {
            if (Application.Current == null || skin == null)
            {
                return;
            }

            ResourceDictionary dictionary = Application.Current.Resources;
            // The order matters. Overrides must be cleared before the bridge runs, because the
            // bridge reads values through TryFindResource. A leftover top-level "Rcz" entry would
            // shadow the theme's merged dictionary and be read back in place of the theme's value.
            if (IsFullDictionaryThemeActive())
            {
                ClearFullThemeApplicationResourceOverrides(dictionary);
                SetFullThemeCompatibilityBridgeResources(dictionary, skin);
                return;
            }

            SetSharedResources(dictionary, skin);
        }

        /// <summary>
        /// Removes top-level entries that would hide the active full theme. These are any
        /// "Rcz"-prefixed string keys that the theme dictionary also defines, plus a fixed list of
        /// keys the theme owns.
        /// </summary>
        private static void ClearFullThemeApplicationResourceOverrides(ResourceDictionary dictionary)
        {
            if (dictionary == null)
            {
                return;
            }

            ResourceDictionary activeFullTheme = null;
            Application app = Application.Current;
            if (app != null)
            {
                Collection<ResourceDictionary> merged = app.Resources.MergedDictionaries;
                // Scans from the last merged dictionary backwards because later merged
                // dictionaries win lookups. The first one found carrying the marker key is
                // therefore the theme actually in effect.
                for (int i = merged.Count - 1; i >= 0; i--)
                {
                    ResourceDictionary candidate = merged[i];
                    if (candidate == null)
                    {
                        continue;
                    }

                    // A dictionary whose Contains throws is skipped silently, so the search
                    // continues with the earlier dictionaries.
                    try
                    {
                        if (candidate.Contains(FullThemeMarkerKey))
                        {
                            activeFullTheme = candidate;
                            break;
                        }
                    }
                    catch { }
                }
            }

            // The prefix test is ordinal and case-sensitive, and non-string keys such as the
            // SystemColors resource keys are skipped. Keys are collected first and removed
            // afterwards, because removing entries while enumerating Keys would break the
            // enumeration.
            if (activeFullTheme != null)
            {
                List<object> removeKeys = new List<object>();
                foreach (object key in dictionary.Keys)
                {
                    string keyText = key as string;
                    if (string.IsNullOrWhiteSpace(keyText) ||
                        !keyText.StartsWith("Rcz", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    try
                    {
                        if (activeFullTheme.Contains(key))
                        {
                            removeKeys.Add(key);
                        }
                    }
                    catch { }
                }

                for (int i = 0; i < removeKeys.Count; i++)
                {
                    dictionary.Remove(removeKeys[i]);
                }
            }

            // The owned-key list is cleared even when no marker dictionary was found. Contains is
            // checked first so absent keys are simply passed over.
            for (int i = 0; i < FullThemeOwnedApplicationResourceKeys.Length; i++)
            {
                string key = FullThemeOwnedApplicationResourceKeys[i];
                if (dictionary.Contains(key))
                {
                    dictionary.Remove(key);
                }
            }
        }

        /// <summary>
        /// Writes only the legacy keys that older XAML still references. Each value is taken from
        /// the theme's resources when present, so those keys mirror the theme instead of the skin's
        /// own colors.
        /// </summary>
        private static void SetFullThemeCompatibilityBridgeResources(ResourceDictionary dictionary, RczSkinDefinition skin)
        {
            if (dictionary == null || skin == null)
            {
                return;
            }

            // Application.Current is not null-checked here; the only caller,
            // ApplyApplicationResources, returns early when it is null. A theme value that is
            // missing or is not a Brush falls back to the skin's generated button brush.
            Brush commandBrush = (Application.Current.TryFindResource("RczCommandSurfaceStrong") as Brush) ??
                                 CreateButtonBrush(skin);
            // One brush instance is shared by all seven legacy button keys and
            // RczButtonBackground, so the cyan and pink variants look identical.
            dictionary["BtnWideCyan"] = commandBrush;
            dictionary["BtnWidePink"] = commandBrush;
            dictionary["BtnVoice"] = commandBrush;
            dictionary["BtnMediumCyan"] = commandBrush;
            dictionary["BtnMediumPink"] = commandBrush;
            dictionary["BtnSmallCyan"] = commandBrush;
            dictionary["BtnSmallPink"] = commandBrush;
            dictionary["RczButtonBackground"] = commandBrush;
            // Image paths and the accent label still come from the skin, not the theme. An empty
            // relative path stores an empty string.
            dictionary["RczBadgeImagePath"] = ResolveAssetPath(skin.BadgeImageRelativePath);
            dictionary["RczLogoImagePath"] = ResolveAssetPath(skin.LogoImageRelativePath);
            dictionary["RczHeaderImagePath"] = ResolveAssetPath(skin.HeaderImageRelativePath);
            dictionary["RczAccentLabel"] = skin.AccentLabel;

            // Each system-color source follows the same chain: the theme resource when it is a
            // Brush, otherwise a solid brush built from the skin or the current accent.
            Brush inputSurface = (Application.Current.TryFindResource("RczInputSurface") as Brush) ??
                                 new SolidColorBrush(skin.InputFallbackColor);
            Brush textPrimary = (Application.Current.TryFindResource("RczTextPrimary") as Brush) ??
                                new SolidColorBrush(skin.TextPrimary);
            Brush uiAccent = (Application.Current.TryFindResource("RczUiAccent") as Brush) ??
                             new SolidColorBrush(CurrentUiAccentColor);

            // Overriding the SystemColors brush keys makes elements that look up system brushes,
            // rather than Rcz keys, pick up theme colors in place of the OS colors.
            dictionary[SystemColors.WindowBrushKey] = inputSurface;
            dictionary[SystemColors.ControlBrushKey] = inputSurface;
            dictionary[SystemColors.MenuBrushKey] = inputSurface;
            dictionary[SystemColors.WindowTextBrushKey] = textPrimary;
            dictionary[SystemColors.ControlTextBrushKey] = textPrimary;
            dictionary[SystemColors.MenuTextBrushKey] = textPrimary;
            // HighlightText reuses the primary text brush, not an accent-derived one, so selected
            // text keeps the normal text color over the accent highlight.
            dictionary[SystemColors.HighlightBrushKey] = uiAccent;
            dictionary[SystemColors.HighlightTextBrushKey] = textPrimary;
        }

        /// <summary>
        /// Writes the complete non-theme palette. Every entry is rebuilt from skin colors and the
        /// UI accent on each call, and each key is overwritten.
        /// </summary>
        private static void SetSharedResources(ResourceDictionary dictionary, RczSkinDefinition skin)
        {
            if (dictionary == null || skin == null)
            {
                return;
            }

            // The accent is read once so every derived entry in this call uses the same value.
            Color uiAccent = CurrentUiAccentColor;
            dictionary["RczTextPrimary"] = new SolidColorBrush(skin.TextPrimary);
            dictionary["RczTextSecondary"] = new SolidColorBrush(skin.TextSecondary);
            dictionary["RczAccentPrimary"] = new SolidColorBrush(skin.AccentPrimary);
            dictionary["RczAccentSecondary"] = new SolidColorBrush(skin.AccentSecondary);
            dictionary["RczUiAccentColor"] = uiAccent;
            // The soft, medium and strong variants keep the accent RGB and set alpha to 40, 114
            // and 200, roughly 16%, 45% and 78% opacity. For an accent of (0,200,255), soft is
            // ARGB(40,0,200,255). The Color entries sit alongside the brush entries for consumers
            // that need a Color rather than a Brush.
            dictionary["RczUiAccentSoftColor"] = Color.FromArgb(40, uiAccent.R, uiAccent.G, uiAccent.B);
            dictionary["RczUiAccentMediumColor"] = Color.FromArgb(114, uiAccent.R, uiAccent.G, uiAccent.B);
            dictionary["RczUiAccentStrongColor"] = Color.FromArgb(200, uiAccent.R, uiAccent.G, uiAccent.B);
            dictionary["RczUiAccent"] = new SolidColorBrush(uiAccent);
            dictionary["RczUiAccentSoft"] = new SolidColorBrush(Color.FromArgb(40, uiAccent.R, uiAccent.G, uiAccent.B));
            dictionary["RczUiAccentMedium"] = new SolidColorBrush(Color.FromArgb(114, uiAccent.R, uiAccent.G, uiAccent.B));
            dictionary["RczUiAccentStrong"] = new SolidColorBrush(Color.FromArgb(200, uiAccent.R, uiAccent.G, uiAccent.B));
            dictionary["RczInputBorder"] = new SolidColorBrush(uiAccent);
            dictionary["RczInputBorderHot"] = new SolidColorBrush(skin.BorderHotColor);
            dictionary["RczInputCaret"] = new SolidColorBrush(skin.TextPrimary);
            // The selection brush reuses the medium alpha of 114, so it matches RczUiAccentMedium.
            dictionary["RczInputSelection"] = new SolidColorBrush(Color.FromArgb(114, uiAccent.R, uiAccent.G, uiAccent.B));
            dictionary["RczBorder"] = new SolidColorBrush(skin.BorderColor);
            dictionary["RczBorderHot"] = new SolidColorBrush(skin.BorderHotColor);
            dictionary["RczAccentPrimaryColor"] = skin.AccentPrimary;
            dictionary["RczAccentSecondaryColor"] = skin.AccentSecondary;
            dictionary["RczCommandText"] = new SolidColorBrush(skin.TextPrimary);
            // Command surfaces are translucent versions of InputFallbackColor at alpha 48 and 122.
            // Hover and pressed are accent-tinted at alpha 72 and 126, so pressed reads stronger
            // than hover.
            dictionary["RczCommandSurface"] = new SolidColorBrush(Color.FromArgb(48, skin.InputFallbackColor.R, skin.InputFallbackColor.G, skin.InputFallbackColor.B));
            dictionary["RczCommandSurfaceStrong"] = new SolidColorBrush(Color.FromArgb(122, skin.InputFallbackColor.R, skin.InputFallbackColor.G, skin.InputFallbackColor.B));
            dictionary["RczCommandHover"] = new SolidColorBrush(Color.FromArgb(72, uiAccent.R, uiAccent.G, uiAccent.B));
            dictionary["RczCommandPressed"] = new SolidColorBrush(Color.FromArgb(126, uiAccent.R, uiAccent.G, uiAccent.B));
            // Chooses the close-command color by skin key, compared case-insensitively, so
            // "RCZ-SUNSET" matches "rcz-sunset" and gives (230,90,79). The two midnight keys share
            // (224,104,104). Any key not listed, including a null key, falls back to
            // AccentSecondary.
            Color close = string.Equals(skin.Key, "rcz-herbal-dream-420", StringComparison.OrdinalIgnoreCase)
                ? Color.FromRgb(255, 86, 92)
                : string.Equals(skin.Key, "rcz-silver-bullet", StringComparison.OrdinalIgnoreCase)
                    ? Color.FromRgb(220, 126, 126)
                    : string.Equals(skin.Key, "rcz-neon-cathedral", StringComparison.OrdinalIgnoreCase)
                        ? Color.FromRgb(236, 92, 104)
                        : string.Equals(skin.Key, "rcz-imperial-luxe", StringComparison.OrdinalIgnoreCase)
                            ? Color.FromRgb(224, 92, 92)
                        : string.Equals(skin.Key, "rcz-sunshine", StringComparison.OrdinalIgnoreCase)
                            ? Color.FromRgb(232, 91, 83)
                            : string.Equals(skin.Key, "rcz-sunset", StringComparison.OrdinalIgnoreCase)
                                ? Color.FromRgb(230, 90, 79)
                                : string.Equals(skin.Key, "rcz-midnight", StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(skin.Key, "rcz-midnight-flat", StringComparison.OrdinalIgnoreCase)
                                    ? Color.FromRgb(224, 104, 104)
                                    : skin.AccentSecondary;
            // Border, hover and pressed reuse the close RGB at alpha 190, 92 and 150.
            dictionary["RczCommandCloseText"] = new SolidColorBrush(close);
            dictionary["RczCommandCloseBorder"] = new SolidColorBrush(Color.FromArgb(190, close.R, close.G, close.B));
            dictionary["RczCommandCloseHover"] = new SolidColorBrush(Color.FromArgb(92, close.R, close.G, close.B));
            dictionary["RczCommandClosePressed"] = new SolidColorBrush(Color.FromArgb(150, close.R, close.G, close.B));
            dictionary["RczCommandStatusSurface"] = new SolidColorBrush(Color.FromArgb(42, uiAccent.R, uiAccent.G, uiAccent.B));
            dictionary["RczCommandStatusBorder"] = new SolidColorBrush(Color.FromArgb(180, uiAccent.R, uiAccent.G, uiAccent.B));
            // The rail border is BorderHotColor at alpha 176.
            dictionary["RczCommandRailBorder"] = new SolidColorBrush(Color.FromArgb(176, skin.BorderHotColor.R, skin.BorderHotColor.G, skin.BorderHotColor.B));
            // Image-pack skins build the command brush from the cyan button image stretched to
            // fill, passing a fixed dark color and AccentPrimary as the remaining arguments. Other
            // skins use the generated button brush.
            Brush commandBrush = skin.IsImagePack
                ? CreateImageBrush(skin.CyanButtonImageRelativePath, Stretch.Fill, Color.FromRgb(8, 13, 18), skin.AccentPrimary)
                : CreateButtonBrush(skin);
            dictionary["BtnWideCyan"] = commandBrush;
            dictionary["BtnWidePink"] = commandBrush;
            dictionary["BtnVoice"] = commandBrush;
            dictionary["BtnMediumCyan"] = commandBrush;
            dictionary["BtnMediumPink"] = commandBrush;
            dictionary["BtnSmallCyan"] = commandBrush;
            dictionary["BtnSmallPink"] = commandBrush;
            // Window and panel backgrounds are written only on this path; the full-theme bridge
            // leaves them to the theme.
            dictionary["RczWindowBackground"] = CreateWindowBrush(skin);
            dictionary["RczPanelBackground"] = CreatePanelBrush(skin);
            dictionary["RczButtonBackground"] = commandBrush;
            dictionary["RczBadgeImagePath"] = ResolveAssetPath(skin.BadgeImageRelativePath);
            dictionary["RczLogoImagePath"] = ResolveAssetPath(skin.LogoImageRelativePath);
            dictionary["RczHeaderImagePath"] = ResolveAssetPath(skin.HeaderImageRelativePath);
            dictionary["RczAccentLabel"] = skin.AccentLabel;

            // Each SystemColors key gets its own brush instance built from skin colors, instead of
            // the theme lookups the bridge uses.
            dictionary[SystemColors.WindowBrushKey] = new SolidColorBrush(skin.InputFallbackColor);
            dictionary[SystemColors.ControlBrushKey] = new SolidColorBrush(skin.InputFallbackColor);
            dictionary[SystemColors.MenuBrushKey] = new SolidColorBrush(skin.InputFallbackColor);
            dictionary[SystemColors.WindowTextBrushKey] = new SolidColorBrush(skin.TextPrimary);
            dictionary[SystemColors.ControlTextBrushKey] = new SolidColorBrush(skin.TextPrimary);
            dictionary[SystemColors.MenuTextBrushKey] = new SolidColorBrush(skin.TextPrimary);
            dictionary[SystemColors.HighlightBrushKey] = new SolidColorBrush(uiAccent);
            dictionary[SystemColors.HighlightTextBrushKey] = new SolidColorBrush(skin.TextPrimary);
        }

        /// <summary>
        /// Walks up from child, and the first TextBox met decides the result. It returns true
        /// unless that TextBox is a main chat box other than MessageInput. For example, an unnamed
        /// TextBox inside ChatItemsControl returns false. The TextBox test runs before the
        /// other-type test, so a TextBox hosted inside a ComboBox is judged by the TextBox rule.
        /// </summary>
        private static bool IsInsideEditableInputControl(DependencyObject child)
        {
            DependencyObject current = child;
            int depth = 0;

            while (current != null && depth < 80)
            {
                TextBox textBox = current as TextBox;
                if (textBox != null)
                {
                    bool mainChatOutput = IsMainChatTextBox(textBox) &&
                                          !string.Equals(textBox.Name, "MessageInput", StringComparison.OrdinalIgnoreCase);
                    return !mainChatOutput;
                }

                // Password, rich-text and combo boxes always count as editable.
                if (current is PasswordBox || current is RichTextBox || current is ComboBox)
                {
                    return true;
                }

                DependencyObject parent = null;

                // VisualTreeHelper.GetParent throws for objects that are not Visual or Visual3D,
                // such as text elements inside a document. The exception is logged, and the
                // logical parent is tried instead of aborting the walk.
                try
                {
                    parent = VisualTreeHelper.GetParent(current);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("IsInsideEditableInputControl failed.", ex);
                    parent = null;
                }

                if (parent == null)
                {
                    try
                    {
                        parent = LogicalTreeHelper.GetParent(current);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("IsInsideEditableInputControl failed.", ex);
                        parent = null;
                    }
                }

                current = parent;
                // The depth cap of 80 ends the walk with false for very deep or cyclic parent
                // chains.
                depth++;
            }

            return false;
        }

        /// <summary>
        /// Returns the nearest TextBox, counting child itself, or null if none is found within 80
        /// steps. It uses the same visual-then-logical climb as the other walks.
        /// </summary>
        private static TextBox FindOwningTextBox(DependencyObject child)
        {
            DependencyObject current = child;
            int depth = 0;

            while (current != null && depth < 80)
            {
                TextBox textBox = current as TextBox;
                if (textBox != null)
                {
                    return textBox;
                }

                DependencyObject parent = null;

                try
                {
                    parent = VisualTreeHelper.GetParent(current);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("FindOwningTextBox failed.", ex);
                    parent = null;
                }

                if (parent == null)
                {
                    try
                    {
                        parent = LogicalTreeHelper.GetParent(current);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("FindOwningTextBox failed.", ex);
                        parent = null;
                    }
                }

                current = parent;
                depth++;
            }

            return null;
        }

        private static bool IsInsideMainChatTextBox(DependencyObject child)
        {
            // True only for a text box in the main chat area that is not the MessageInput
            // composer, which is how the chat's read-only output boxes are singled out.
            TextBox textBox = FindOwningTextBox(child);
            return textBox != null &&
                   !string.Equals(textBox.Name, "MessageInput", StringComparison.OrdinalIgnoreCase) &&
                   IsMainChatTextBox(textBox);
        }

        /// <summary>
        /// MessageInput is treated as main chat at once. Any other box climbs from itself through
        /// up to 60 ancestors, and the first recognised name decides. The chat list or scroll
        /// viewer gives true; the users list or the username and room-name boxes give false. A
        /// TextBox named UsernameTextBox therefore returns false on the very first step.
        /// </summary>
        private static bool IsMainChatTextBox(TextBox textBox)
        {
            if (textBox == null)
            {
                return false;
            }

            if (string.Equals(textBox.Name, "MessageInput", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            DependencyObject current = textBox;
            int depth = 0;
            while (current != null && depth < 60)
            {
                FrameworkElement element = current as FrameworkElement;
                if (element != null)
                {
                    // A null Name is compared as empty, so unnamed elements match nothing and the
                    // walk continues.
                    string name = element.Name ?? "";
                    if (string.Equals(name, "ChatItemsControl", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "ChatScrollViewer", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    if (string.Equals(name, "UsersListBox", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "UsernameTextBox", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "RoomNameTextBox", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                DependencyObject parent = null;
                try
                {
                    parent = VisualTreeHelper.GetParent(current);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("IsMainChatTextBox failed.", ex);
                    parent = null;
                }

                if (parent == null)
                {
                    try
                    {
                        parent = LogicalTreeHelper.GetParent(current);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("IsMainChatTextBox failed.", ex);
                        parent = null;
                    }
                }

                current = parent;
                depth++;
            }

            return false;
        }

        /// <summary>
        /// Strips background, border and border width so the text appears directly over whatever is
        /// behind it. The foreground is replaced only for MessageInput; other boxes keep their
        /// current foreground.
        /// </summary>
        private static void ApplyInvisibleMainChatTextBox(TextBox textBox, RczSkinDefinition skin)
        {
            if (textBox == null || skin == null)
            {
                return;
            }

            textBox.Background = Brushes.Transparent;
            textBox.BorderBrush = Brushes.Transparent;
            textBox.BorderThickness = new Thickness(0);
            textBox.Foreground = string.Equals(textBox.Name, "MessageInput", StringComparison.OrdinalIgnoreCase)
                ? CreateReadableInputForeground()
                : textBox.Foreground;
            // TryFindResource captures the value at call time, so the caret and selection do not
            // follow later skin changes unless this method runs again.
            // ApplyMessageComposerThemeResources uses dynamic references instead.
            textBox.CaretBrush = Application.Current == null
                ? new SolidColorBrush(skin.TextPrimary)
                : (Application.Current.TryFindResource("RczInputCaret") as Brush) ?? new SolidColorBrush(skin.TextPrimary);
            Color uiAccent = CurrentUiAccentColor;
            // The fallback selection alpha of 110 is slightly lower than the 114 that
            // SetSharedResources writes under RczInputSelection.
            textBox.SelectionBrush = Application.Current == null
                ? new SolidColorBrush(Color.FromArgb(110, uiAccent.R, uiAccent.G, uiAccent.B))
                : (Application.Current.TryFindResource("RczInputSelection") as Brush) ?? new SolidColorBrush(Color.FromArgb(110, uiAccent.R, uiAccent.G, uiAccent.B));
            // Opacity is forced back to fully opaque.
            textBox.Opacity = 1.0;
        }

        /// <summary>
        /// A fixed near-white that does not depend on the skin, used only for the MessageInput
        /// foreground.
        /// </summary>
        private static SolidColorBrush CreateReadableInputForeground()
        {
            return new SolidColorBrush(Color.FromRgb(244, 252, 255));
        }

        /// <summary>
        /// True only when the element is itself the window's Content. Nested descendants, and
        /// elements not hosted in any window, return false.
        /// </summary>
        private static bool IsWindowRootSurface(DependencyObject element)
        {
            if (element == null)
            {
                return false;
            }

            Window window = Window.GetWindow(element);
            return window != null && window.Content == element;
        }

        /// <summary>
        /// Passes on whatever Window.GetWindow returns, which is null when the element is not
        /// inside a window.
        /// </summary>
        private static Brush CreateRootWindowBrush(DependencyObject element, RczSkinDefinition skin)
        {
            Window window = Window.GetWindow(element);
            return CreateWindowBrushForWindow(window, skin);
        }

        /// <summary>
        /// Returns the nearest Control, counting child itself, or null after 80 steps. Because
        /// Window is a Control, a bare layout element with no other Control above it yields its
        /// Window.
        /// </summary>
        private static Control FindOwningControl(DependencyObject child)
        {
            DependencyObject current = child;
            int depth = 0;

            while (current != null && depth < 80)
            {
                Control control = current as Control;
                if (control != null)
                {
                    return control;
                }

                DependencyObject parent = null;
                try
                {
                    parent = VisualTreeHelper.GetParent(current);
                }
                catch (Exception ex)
                {
                    AppLogger.Error("FindOwningControl failed.", ex);
                    parent = null;
                }

                if (parent == null)
                {
                    try
                    {
                        parent = LogicalTreeHelper.GetParent(current);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("FindOwningControl failed.", ex);
                        parent = null;
                    }
                }

                current = parent;
                depth++;
            }

            return null;
        }

        /// <summary>
        /// True when the window's type name is MainWindow. It is also true when the title contains
        /// the first fragment but neither of the two excluded fragments, so a title containing the
        /// first fragment plus "Conference" returns false.
        /// </summary>
        private static bool IsMainRoomWindow(DependencyObject element)
        {
            Window window = Window.GetWindow(element);
            if (window == null)
            {
                return false;
            }

            string typeName = window.GetType().Name ?? "";
            string title = window.Title ?? "";
            return string.Equals(typeName, "MainWindow", StringComparison.OrdinalIgnoreCase) ||
                   (title.IndexOf("Reapers Chat Zone", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    title.IndexOf("Conference", StringComparison.OrdinalIgnoreCase) < 0 &&
                    title.IndexOf("Public Rooms", StringComparison.OrdinalIgnoreCase) < 0);
        }

        /// <summary>
        /// Only bare layout elements with no Control ancestor below their window count as
        /// structural. Anything inside a control's template is excluded so control chrome is not
        /// stripped.
        /// </summary>
        private static bool IsImagePackStructuralSurface(DependencyObject element)
        {
            if (element == null)
            {
                return false;
            }

            // FindOwningControl reaching the Window means there is no template-owning control in
            // between, so that case is treated the same as finding none.
            Control owningControl = FindOwningControl(element);
            if (owningControl != null && !(owningControl is Window))
            {
                return false;
            }

            // Grid derives from Panel, so any Border or Panel outside a control template
            // qualifies.
            return element is Border || element is Grid || element is Panel;
        }

        private static void ClearImagePackStructuralSurface(DependencyObject element)
        {
            // Borders lose their background, border brush, border width and Effect. The method
            // returns early so the Panel branch is not reached.
            Border border = element as Border;
            if (border != null)
            {
                border.Background = Brushes.Transparent;
                border.BorderBrush = Brushes.Transparent;
                border.BorderThickness = new Thickness(0);
                border.Effect = null;
                return;
            }

            // Panels only have their background cleared; elements that are neither Border nor
            // Panel are left untouched.
            Panel panel = element as Panel;
            if (panel != null)
            {
                panel.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// The composer is identified solely by the name MessageInput, compared case-insensitively.
        /// </summary>
        private static bool IsMessageComposerTextBox(TextBox textBox)
        {
            return textBox != null &&
                   string.Equals(textBox.Name, "MessageInput", StringComparison.OrdinalIgnoreCase);
        }

        private static void ApplyMessageComposerThemeResources(TextBox textBox)
        {
            if (textBox == null)
            {
                return;
            }

            // SetResourceReference keeps each property bound to its key, so a later change to
            // these resources restyles the composer without calling this method again. The border
            // thickness is a fixed local value.
            textBox.SetResourceReference(Control.BackgroundProperty, "RczInputSurface");
            textBox.SetResourceReference(Control.BorderBrushProperty, "RczComposerBorder");
            textBox.SetResourceReference(Control.ForegroundProperty, "RczTextPrimary");
            textBox.SetResourceReference(TextBoxBase.CaretBrushProperty, "RczComposerCaret");
            textBox.SetResourceReference(TextBoxBase.SelectionBrushProperty, "RczComposerSelection");
            textBox.BorderThickness = new Thickness(1.5);
        }
    }
}
