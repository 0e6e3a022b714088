/*
 * Keeps the registry of selectable skins, tracks which one is current, and pushes its colours and
 * theme resources onto the running WPF application. CurrentSkinKey is the shared state: the static
 * constructor restores it from saved settings, ApplySkin changes and persists it, and CurrentSkin,
 * the accent getters, AdaptColor and the theme checks all read it. A skin switch runs in a fixed
 * order: save the key, swap the merged full-theme dictionary, apply application resources, reapply
 * open windows, then raise SkinChanged. The per-window, per-button and per-combo-box helpers
 * either bind properties to resource keys so they follow later switches, or write brushes computed
 * from the current skin.
 */
namespace ObneBex
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Threading;

    public static partial class RczSkinManager
    {
        /// <summary>
        /// Fallback skin key used by the static constructor, CurrentSkin and ApplySkin whenever a
        /// requested key cannot be found.
        /// </summary>
        private const string DefaultSkinKey = "rcz-unified-pro";
        /// <summary>
        /// Resource key whose presence marks a dictionary as a full theme; LoadFullThemeDictionary
        /// requires it on new dictionaries and uses it to find old ones to remove.
        /// </summary>
        private const string FullThemeMarkerKey = "RczFullThemeDictionaryMarker";
        /// <summary>
        /// Relative theme dictionary paths; ResolveThemeUri returns the Unified Pro path whenever a
        /// skin has no path of its own.
        /// </summary>
        private const string UnifiedProThemeUri = "Themes/UnifiedPro/Theme.xaml";
        private const string HerbalDreamThemeUri = "Themes/HerbalDream/Theme.xaml";
        private const string SilverBulletThemeUri = "Themes/SilverBullet/Theme.xaml";
        private const string SunsetThemeUri = "Themes/Sunset/Theme.xaml";
        private const string ImperialLuxeThemeUri = "Themes/ImperialLuxe/Theme.xaml";
        private const string EventHorizonThemeUri = "Themes/EventHorizon/Theme.xaml";
        private const string ReaperAscendantThemeUri = "Themes/ReaperAscendant/Theme.xaml";
        private const string FrozenRequiemThemeUri = "Themes/FrozenRequiem/Theme.xaml";
        private const string GreenMonsterThemeUri = "Themes/GreenMonster/Theme.xaml";
        private const string CelestialThemeUri = "Themes/Celestial/Theme.xaml";
        private const string HalloweenThemeUri = "Themes/Halloween/Theme.xaml";
        private const string ChristmasThemeUri = "Themes/Christmas/Theme.xaml";
        private const string EasterThemeUri = "Themes/Easter/Theme.xaml";
        private const string NeonCathedralThemeUri = "Themes/NeonCathedral/Theme.xaml";
        private const string SunshineThemeUri = "Themes/Sunshine/Theme.xaml";
        private const string CarbonFibreThemeUri = "Themes/CarbonFibre/Theme.xaml";
        private const string MidnightThemeUri = "Themes/Midnight/Theme.xaml";
        private const string WindowAlignedMarkerKey = "__RczDarkNeonAligned";
        /// <summary>
        /// Window attribute identifiers passed to DwmSetWindowAttribute.
        /// </summary>
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmUseImmersiveDarkModeLegacy = 19;
        private const int DwmBorderColor = 34;
        private const int DwmCaptionColor = 35;
        private const int DwmTextColor = 36;

        /// <summary>
        /// Native DWM call that sets one integer-sized window attribute; the value is passed by
        /// reference with its byte size, and the result is the native status code.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);
        /// <summary>
        /// Registry of skin definitions searched by FindSkin; the Skins property hands out copies
        /// so callers cannot add or remove entries.
        /// </summary>
        private static readonly List<RczSkinDefinition> skins = new List<RczSkinDefinition>();
        /// <summary>
        /// Weak-keyed tables: an entry lives only as long as its key object, so recording state
        /// here never keeps a control or window alive.
        /// </summary>
        private static readonly ConditionalWeakTable<DependencyObject, ThemePaletteOriginalState> themePaletteOriginalValues = new ConditionalWeakTable<DependencyObject, ThemePaletteOriginalState>();
        /// <summary>
        /// Per-window record of whether a deferred theme pass is already queued; see
        /// ScheduleDeferredWindowThemePass.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, WindowThemeApplicationState> windowThemeApplicationStates = new ConditionalWeakTable<Window, WindowThemeApplicationState>();

        // Keys that this manager may assign as an application-lifetime themed value
        // during a theme switch or after resource refresh.
        private static readonly string[] FullThemeOwnedApplicationResourceKeys =
        {
            "RczTextPrimary", "RczTextSecondary",
            "RczAccentPrimary", "RczAccentSecondary", "RczAccentTertiary",
            "RczAccentPrimaryColor", "RczAccentSecondaryColor", "RczAccentTertiaryColor",
            "RczAccentPrimarySoft", "RczAccentPrimaryMedium", "RczAccentPrimaryStrong",
            "RczAccentSecondarySoft", "RczAccentSecondaryMedium", "RczAccentSecondaryStrong",
            "RczAccentTertiarySoft", "RczAccentTertiaryMedium", "RczAccentTertiaryStrong",
            "RczAccentPrimarySoftColor", "RczAccentPrimaryMediumColor", "RczAccentPrimaryStrongColor",
            "RczAccentSecondarySoftColor", "RczAccentSecondaryMediumColor", "RczAccentSecondaryStrongColor",
            "RczAccentTertiarySoftColor", "RczAccentTertiaryMediumColor", "RczAccentTertiaryStrongColor",
            "RczUiAccent", "RczUiAccentSoft", "RczUiAccentMedium", "RczUiAccentStrong",
            "RczUiAccentColor", "RczUiAccentSoftColor", "RczUiAccentMediumColor", "RczUiAccentStrongColor",
            "RczBorder", "RczBorderHot",
            "RczWindowSurface", "RczPanelSurface", "RczInputSurface",
            "RczInputBorder", "RczInputBorderHot", "RczInputCaret", "RczInputSelection",
            "RczComposerBorder", "RczComposerBorderHot", "RczComposerCaret", "RczComposerSelection",
            "RczWindowBackground", "RczPanelBackground", "RczChromeSurface", "RczCardSurface",
            "RczDivider", "RczMutedSurface", "RczCommandText", "RczCommandSurface",
            "RczCommandSurfaceStrong", "RczCommandHover", "RczCommandPressed",
            "RczCommandCloseText", "RczCommandCloseBorder", "RczCommandCloseHover", "RczCommandClosePressed",
            "RczCommandStatusSurface", "RczCommandStatusBorder", "RczCommandRailBorder"
        };

        /// <summary>
        /// Static event raised by ApplySkin with a null sender; handlers stay referenced for the
        /// life of the process unless removed.
        /// </summary>
        public static event EventHandler SkinChanged;

        /// <summary>
        /// Runs once before any member is used, so every public entry point sees a filled skin list
        /// and a resolved CurrentSkinKey.
        /// </summary>
        static RczSkinManager()
        {
            // Must come first: FindSkin only searches the skins list, so every lookup below would
            // fail on an empty list.
            BuildSkins();
            string savedSkinKey = LoadSavedSkinKey();

            // The saved key is kept as read, in its saved casing, because FindSkin matches
            // case-insensitively; an unknown or blank saved key falls back to the default key.
            CurrentSkinKey = FindSkin(savedSkinKey) != null ? savedSkinKey : DefaultSkinKey;

            // If even the default key is not registered, the first registered skin wins; with an
            // empty list the default key stays in place and CurrentSkin returns null.
            if (FindSkin(CurrentSkinKey) == null && skins.Count > 0)
            {
                CurrentSkinKey = skins[0].Key;
            }

            // Writes the resolved key back so a stale or missing saved value is replaced by the
            // one actually in use.
            SaveSkinKey(CurrentSkinKey);
        }

        /// <summary>
        /// Returns a new list on each call; changing it does not affect the registry, though the
        /// definitions inside are the same objects.
        /// </summary>
        public static IList<RczSkinDefinition> Skins
        {
            get { return new List<RczSkinDefinition>(skins); }
        }

        public static string CurrentSkinKey { get; private set; }

        /// <summary>
        /// Resolves the current key, then the default key; null only when neither is registered,
        /// which the colour getters below must handle.
        /// </summary>
        public static RczSkinDefinition CurrentSkin
        {
            get
            {
                RczSkinDefinition skin = FindSkin(CurrentSkinKey);

                if (skin == null)
                {
                    skin = FindSkin(DefaultSkinKey);
                }

                return skin;
            }
        }

        /// <summary>
        /// Returns a hard-coded fallback colour when no skin resolves, so callers always receive a
        /// usable colour.
        /// </summary>
        public static Color CurrentAccentPrimaryColor
        {
            get
            {
                RczSkinDefinition skin = CurrentSkin;

                if (skin == null)
                {
                    return Color.FromRgb(0, 239, 255);
                }

                return skin.AccentPrimary;
            }
        }

        public static Color CurrentAccentSecondaryColor
        {
            get
            {
                RczSkinDefinition skin = CurrentSkin;

                if (skin == null)
                {
                    return Color.FromRgb(255, 24, 142);
                }

                return skin.AccentSecondary;
            }
        }

        /// <summary>
        /// Accent used for general UI highlights, which differs from the primary accent for one
        /// skin.
        /// </summary>
        public static Color CurrentUiAccentColor
        {
            get
            {
                RczSkinDefinition skin = CurrentSkin;

                if (skin == null)
                {
                    return Color.FromRgb(0, 239, 255);
                }

                // The Event Horizon skin uses its secondary accent as the UI accent; every other
                // skin uses its primary accent.
                if (string.Equals(skin.Key, "rcz-event-horizon", System.StringComparison.OrdinalIgnoreCase))
                {
                    return skin.AccentSecondary;
                }

                return skin.AccentPrimary;
            }
        }

        /// <summary>
        /// Keeps the RGB of the UI accent and replaces only its alpha; for example, alpha 64 gives
        /// the same hue drawn at about a quarter opacity.
        /// </summary>
        public static Color UiAccentWithAlpha(byte alpha)
        {
            Color accent = CurrentUiAccentColor;
            return Color.FromArgb(alpha, accent.R, accent.G, accent.B);
        }

        public static Color AccentPrimaryWithAlpha(byte alpha)
        {
            Color accent = CurrentAccentPrimaryColor;
            return Color.FromArgb(alpha, accent.R, accent.G, accent.B);
        }

        public static Color AccentSecondaryWithAlpha(byte alpha)
        {
            Color accent = CurrentAccentSecondaryColor;
            return Color.FromArgb(alpha, accent.R, accent.G, accent.B);
        }

        /// <summary>
        /// Maps a colour onto the active theme's palette by asking each theme check in turn and
        /// handing the colour to that theme's remap method. Each check compares CurrentSkinKey with
        /// a different key, so at most one of them matches.
        /// </summary>
        public static Color AdaptColor(Color color)
        {
            if (IsCannabisHeavenThemeActive())
            {
                return RemapColorForCannabisTheme(color);
            }

            if (IsSilverBulletThemeActive())
            {
                return RemapColorForSilverBulletTheme(color);
            }

            if (IsSunsetThemeActive())
            {
                return RemapColorForSunsetTheme(color);
            }

            if (IsImperialLuxeThemeActive())
            {
                return RemapColorForImperialLuxeTheme(color);
            }

            if (IsNeonCathedralThemeActive())
            {
                return RemapColorForNeonCathedralTheme(color);
            }

            if (IsEventHorizonThemeActive())
            {
                return RemapColorForEventHorizonTheme(color);
            }

            if (IsReaperAscendantThemeActive())
            {
                return RemapColorForReaperAscendantTheme(color);
            }

            if (IsSunshineThemeActive())
            {
                return RemapColorForSunshineTheme(color);
            }

            // Carbon Fibre and Midnight share the Midnight remap.
            if (IsCarbonFibreThemeActive() || IsMidnightThemeActive())
            {
                return RemapColorForMidnightTheme(color);
            }

            if (IsFullDictionaryThemeActive())
            {
                // Any other full theme dictionary maps colours onto the current
                // skin's semantic palette.
                return RemapColorForCurrentSkinSemanticPalette(color);
            }

            // Reached when no specific theme matched and no full theme dictionary is merged; the
            // colour is returned unchanged.
            return color;
        }

        /// <summary>
        /// Linear, case-insensitive search of the registry; null, empty or whitespace keys return
        /// null without searching, and with duplicate keys the earliest registered definition wins.
        /// </summary>
        public static RczSkinDefinition FindSkin(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            for (int index = 0; index < skins.Count; index++)
            {
                if (string.Equals(skins[index].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return skins[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Decides whether a button keeps its glossy look: true when it already uses exactly the
        /// given style instance, has one of the listed names, or shows one of the listed text
        /// labels; false for a null button.
        /// </summary>
        private static bool ShouldPreserveGlossyButtonStyle(System.Windows.Controls.Button button, System.Windows.Style glossyStyle)
        {
            if (button == null)
            {
                return false;
            }

            // Compares by reference, so an equal but separate Style instance does not count.
            if (glossyStyle != null && ReferenceEquals(button.Style, glossyStyle))
            {
                return true;
            }

            // A button with no name is treated as an empty name and falls through to the content
            // check.
            string name = button.Name ?? string.Empty;
            switch (name)
            {
                case "HeaderSignInButton":
                case "SkinSelectorButton":
                case "InviteButton":
                case "KickButton":
                case "SendButton":
                case "AdminButton":
                case "DisconnectButton":
                case "PushToTalkButton":
                case "AttachmentDockButton":
                case "QuickAddFriendButton":
                case "CameraConferenceButton":
                case "PublicRoomsMessagePanelButton":
                case "PrivateChatMessagePanelButton":
                case "VoiceToggleButton":
                case "MuteVoiceButton":
                case "JoinRoomButton":
                    return true;
            }

            // Only string content is checked; other content becomes empty and returns false. The
            // labels must match whole, including their spacing, ignoring case only.
            string content = button.Content as string ?? string.Empty;
            return string.Equals(content, "🖼  IMAGE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(content, "⛓  FILE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(content, "☺  EMOJI", StringComparison.OrdinalIgnoreCase)
                || string.Equals(content, "×  CLOSE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// TryFindResource searches the application's resources, merged dictionaries included, so
        /// this is true whenever a dictionary holding the marker key is merged.
        /// </summary>
        private static bool IsFullDictionaryThemeActive()
        {
            return Application.Current != null && Application.Current.TryFindResource(FullThemeMarkerKey) != null;
        }

        /// <summary>
        /// Swaps the merged full-theme dictionary for the one at themeUri. The new dictionary is
        /// loaded and checked before anything is removed, so a failure leaves the current resources
        /// in place.
        /// </summary>
        private static void LoadFullThemeDictionary(string themeUri)
        {
            Application application = Application.Current;
            if (application == null || string.IsNullOrWhiteSpace(themeUri))
            {
                return;
            }

            Collection<ResourceDictionary> mergedDictionaries = application.Resources.MergedDictionaries;
            ResourceDictionary requestedThemeDictionary;
            try
            {
                // Setting Source loads the XAML at once, so a bad path or broken dictionary throws
                // here and is handled by the catch below.
                requestedThemeDictionary = new ResourceDictionary { Source = new Uri(themeUri, UriKind.Relative) };
                // A dictionary without the marker would not be found as a full theme by later
                // swaps or by IsFullDictionaryThemeActive, so it is rejected as a load failure.
                if (requestedThemeDictionary[FullThemeMarkerKey] == null)
                {
                    throw new InvalidOperationException("The requested theme dictionary does not contain the required RCZ theme marker.");
                }
            }
            catch (Exception ex)
            {
                // Keep every existing/fallback resource active. A failed dictionary
                // load must never replace a usable explicit resource or leave the
                // application in a resource-unresolved state.
                AppLogger.Error("LoadFullThemeDictionary could not load the requested theme. Existing or fallback resources remain active.", ex);
                return;
            }

            // Remove any previously loaded full-theme dictionary only after the
            // replacement has loaded successfully.
            for (int index = mergedDictionaries.Count - 1; index >= 0; index--)
            {
                // Walking from the end means RemoveAt never shifts an index the loop has yet to
                // visit. Every older dictionary carrying the marker is removed, so reloading the
                // same theme replaces the old instance rather than stacking a second copy.
                ResourceDictionary dictionary = mergedDictionaries[index];
                if (dictionary == null || ReferenceEquals(dictionary, requestedThemeDictionary))
                {
                    continue;
                }

                bool isFullThemeDictionary;
                try
                {
                    // A dictionary that cannot be inspected is logged and left merged rather than
                    // removed.
                    isFullThemeDictionary = dictionary[FullThemeMarkerKey] != null;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("LoadFullThemeDictionary could not inspect an existing merged dictionary.", ex);
                    continue;
                }

                if (isFullThemeDictionary)
                {
                    mergedDictionaries.RemoveAt(index);
                }
            }

            // Appended last because WPF searches merged dictionaries from the last added
            // backwards, so the new theme's keys take precedence over the other merged
            // dictionaries.
            mergedDictionaries.Add(requestedThemeDictionary);
            AppLogger.Info("Loaded full theme dictionary: " + themeUri);
        }

        /// <summary>
        /// Loads the current skin's theme dictionary and application resources without changing or
        /// saving the current key. With no skin, ResolveThemeUri still supplies the Unified Pro
        /// path, but application resources are skipped.
        /// </summary>
        public static void EnsureSkinResourcesLoaded()
        {
            RczSkinDefinition skin = CurrentSkin;
            LoadFullThemeDictionary(ResolveThemeUri(skin));

            if (skin != null)
            {
                ApplyApplicationResources(skin);
            }
        }

        /// <summary>
        /// Overlay first, then the window's own cleanup, so the cleanup runs against the overlaid
        /// palette.
        /// </summary>
        public static void ApplyMainWindowRuntimeSkin(MainWindow window)
        {
            if (window == null)
            {
                return;
            }

            ApplyThemePaletteOverlay(window);
            window.ApplyRuntimeSkinCleanupFromManager();
        }

        /// <summary>
        /// Reapplies the current key through the full ApplySkin path, including persistence, window
        /// reapplication and the change event.
        /// </summary>
        public static void ApplyCurrentSkin()
        {
            ApplySkin(CurrentSkinKey);
        }

        /// <summary>
        /// An unknown key falls back to the default skin; if neither exists the call returns
        /// without changing anything.
        /// </summary>
        public static void ApplySkin(string key)
        {
            RczSkinDefinition skin = FindSkin(key);

            if (skin == null)
            {
                skin = FindSkin(DefaultSkinKey);
            }

            if (skin == null)
            {
                return;
            }

            // Stores the registered key, not the argument, so CurrentSkinKey takes the registry's
            // casing.
            CurrentSkinKey = skin.Key;
            SaveSkinKey(skin.Key);
            // The key is already saved at this point, so a dictionary that fails to load still
            // leaves the new key persisted while the previous theme dictionary stays merged.
            LoadFullThemeDictionary(ResolveThemeUri(skin));
            ApplyApplicationResources(skin);

            // Open windows are reapplied only after the application resources hold the new values,
            // so they pick up the new skin.
            ReapplySkinToOpenWindows();

            // Raised last, so handlers see the new key, the new resources and the already
            // reapplied windows.
            if (SkinChanged != null)
            {
                SkinChanged(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A null skin or one with an empty dictionary path resolves to the Unified Pro theme.
        /// </summary>
        private static string ResolveThemeUri(RczSkinDefinition skin)
        {
            if (skin == null || string.IsNullOrWhiteSpace(skin.ThemeDictionaryRelativePath))
            {
                return UnifiedProThemeUri;
            }

            return skin.ThemeDictionaryRelativePath;
        }

        /// <summary>
        /// Binds the button's colours and border thickness to theme resource keys rather than fixed
        /// brushes, so later theme swaps recolour it. Secondary uses the normal command surface
        /// with the plain border, Danger uses the close-button text and border, and any other tone
        /// uses the strong surface with the status border.
        /// </summary>
        public static void ApplyUnifiedButtonTone(System.Windows.Controls.Button button, RczButtonTone tone)
        {
            if (button == null)
            {
                return;
            }

            try
            {
                string backgroundKey = tone == RczButtonTone.Secondary
                    ? "RczCommandSurface"
                    : "RczCommandSurfaceStrong";
                string foregroundKey = tone == RczButtonTone.Danger
                    ? "RczCommandCloseText"
                    : "RczCommandText";
                string borderKey = tone == RczButtonTone.Danger
                    ? "RczCommandCloseBorder"
                    : tone == RczButtonTone.Secondary
                        ? "RczBorder"
                        : "RczCommandStatusBorder";

                // SetResourceReference stores a dynamic reference; the value is looked up now and
                // again whenever the key's resource changes.
                button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, backgroundKey);
                button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, foregroundKey);
                button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, borderKey);
                button.SetResourceReference(System.Windows.Controls.Control.BorderThicknessProperty, "RczUnifiedButtonBorderThickness");
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyUnifiedButtonTone failed.", ex);
            }
        }

        /// <summary>
        /// Brings a loaded button under the theme styles. A button that already has a local Style
        /// and no hard-coded visual values is left alone; otherwise it gets a style chosen from its
        /// name and content when it had none, and its hard-coded values are cleared.
        /// </summary>
        public static void NormalizeLoadedButton(System.Windows.Controls.Button button)
        {
            if (button == null)
            {
                return;
            }

            try
            {
                // ReadLocalValue returns the stored expression for a resource-referenced Style, so
                // a style bound on an earlier call counts as local. After one pass the button
                // returns early on later calls.
                object localStyle = button.ReadLocalValue(System.Windows.FrameworkElement.StyleProperty);
                bool hasLegacyLocalBranding =
                    HasNonResourceLocalValue(button, System.Windows.Controls.Control.BackgroundProperty) ||
                    HasNonResourceLocalValue(button, System.Windows.Controls.Control.ForegroundProperty) ||
                    HasNonResourceLocalValue(button, System.Windows.Controls.Control.BorderBrushProperty) ||
                    HasNonResourceLocalValue(button, System.Windows.Controls.Control.BorderThicknessProperty) ||
                    HasNonResourceLocalValue(button, System.Windows.Controls.Control.TemplateProperty) ||
                    HasNonResourceLocalValue(button, System.Windows.UIElement.EffectProperty);

                // Values set through SetResourceReference are not counted as legacy, so buttons
                // already themed by ApplyUnifiedButtonTone pass this check.
                if (localStyle != DependencyProperty.UnsetValue && !hasLegacyLocalBranding)
                {
                    return;
                }

                // A button that had a local Style keeps it; only its legacy values are cleared
                // below.
                if (localStyle == DependencyProperty.UnsetValue)
                {
                    string name = (button.Name ?? string.Empty).Trim().ToUpperInvariant();
                    string content = Convert.ToString(button.Content) ?? string.Empty;
                    // Name and content are combined so either can trigger a keyword. For example,
                    // name "CancelButton" with content "Cancel" gives "CANCELBUTTON CANCEL", which
                    // matches no danger keyword and so gets the secondary style.
                    string wording = (name + " " + content).Trim().ToUpperInvariant();
                    string styleKey = "RczPrimaryButtonStyle";

                    // Checks run in order and the first match wins: close, then danger, then
                    // secondary, else primary. Content "Remove and go back" is therefore styled as
                    // danger although it also contains "BACK".
                    if (content.Trim() == "×" || name.Contains("CLOSE"))
                    {
                        styleKey = "RczWindowCloseButtonStyle";
                    }
                    else if (wording.Contains("DELETE") || wording.Contains("KICK") || wording.Contains("BAN")
                        || wording.Contains("REMOVE") || wording.Contains("DECLINE") || wording.Contains("REJECT")
                        || wording.Contains("SIGN OUT") || wording.Contains("LOG OUT") || wording.Contains("LEAVE ROOM"))
                    {
                        styleKey = "RczDangerButtonStyle";
                    }
                    else if (wording.Contains("CANCEL") || wording.Contains("GO BACK") || wording.Contains("BACK")
                        || wording.Contains("REFRESH") || wording.Contains("REAPPLY") || wording == "NO")
                    {
                        styleKey = "RczSecondaryButtonStyle";
                    }

                    // Bound as a resource reference so the chosen style follows theme dictionary
                    // swaps.
                    button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, styleKey);
                }

                // Clearing lets the style's setters take effect; a local value would otherwise
                // override them. Resource-referenced values are kept.
                ClearLegacyLocalValue(button, System.Windows.Controls.Control.BackgroundProperty);
                ClearLegacyLocalValue(button, System.Windows.Controls.Control.ForegroundProperty);
                ClearLegacyLocalValue(button, System.Windows.Controls.Control.BorderBrushProperty);
                ClearLegacyLocalValue(button, System.Windows.Controls.Control.BorderThicknessProperty);
                ClearLegacyLocalValue(button, System.Windows.Controls.Control.TemplateProperty);
                ClearLegacyLocalValue(button, System.Windows.UIElement.EffectProperty);
            }
            catch (Exception ex)
            {
                AppLogger.Error("NormalizeLoadedButton failed.", ex);
            }
        }

        /// <summary>
        /// True only for a local value that IsResourceReferenceExpression does not accept; unset
        /// properties and null arguments give false.
        /// </summary>
        private static bool HasNonResourceLocalValue(System.Windows.DependencyObject element, System.Windows.DependencyProperty property)
        {
            if (element == null || property == null)
            {
                return false;
            }

            object value = element.ReadLocalValue(property);
            return value != System.Windows.DependencyProperty.UnsetValue && !IsResourceReferenceExpression(value);
        }

        /// <summary>
        /// Removes only values HasNonResourceLocalValue reports, so resource bindings survive and
        /// unset properties are untouched.
        /// </summary>
        private static void ClearLegacyLocalValue(System.Windows.DependencyObject element, System.Windows.DependencyProperty property)
        {
            if (!HasNonResourceLocalValue(element, property))
            {
                return;
            }

            element.ClearValue(property);
        }

        /// <summary>
        /// Matches the exact runtime type name with ordinal comparison; a subclass with another
        /// full name is not treated as this window.
        /// </summary>
        private static bool IsDesignerAuthoredFriendsList(Window window)
        {
            return window != null && string.Equals(window.GetType().FullName, "ObneBex.Windows.DesignerEditable.FriendsListDesignerWindow", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Entry point for secondary windows. The main window and the designer-authored Friends
        /// List are skipped because they manage their own surfaces.
        /// </summary>
        public static void PrepareWindow(Window window)
        {
            if (window == null || window is MainWindow || IsDesignerAuthoredFriendsList(window))
            {
                return;
            }

            // This must run before WPF performs the first render and before native
            // DWM chrome can paint. Setting Loaded event handlers cannot produce a
            // correct first frame: the window surface and native caption may already
            // be visible when Loaded fires.
            PrepareWindowForFirstPaint(window);

            // Some child windows are constructed before they are attached to the
            // visual tree. Keep a cheap deferred pass for those cases, but never
            // subscribe a repeating Loaded handler that can fire on every show.
            if (window.IsLoaded)
            {
                // Runs only for windows already loaded; windows not yet loaded rely on the
                // first-paint preparation above.
                ScheduleDeferredWindowThemePass(window);
            }
        }

        /// <summary>
        /// Gives a window its themed background and native chrome before it first paints.
        /// Exceptions are logged; a failure while setting the background also skips the chrome
        /// step, since both share one try block.
        /// </summary>
        public static void PrepareWindowForFirstPaint(Window window)
        {
            if (window == null)
            {
                return;
            }

            // Windows running on another dispatcher thread are left untouched, because
            // application-owned resources cannot be used from a different UI thread.
            Application application = Application.Current;
            if (application != null && !ReferenceEquals(window.Dispatcher, application.Dispatcher))
            {
                return;
            }

            RczSkinDefinition skin = CurrentSkin;
            if (skin == null)
            {
                return;
            }

            try
            {
                // A borderless transparent window draws its own layers, so an opaque background
                // here would cover them.
                bool hasTransparentTopLevelLayers = window.AllowsTransparency
                    && window.WindowStyle == System.Windows.WindowStyle.None
                    && ReferenceEquals(window.Background, Brushes.Transparent);

                // Child popup/dialog windows share the same foundation background as
                // the main room. MainWindow and the designer-authored standalone
                // Friends List view manage their own visual layers and must not be
                // given this generic opaque foundation.
                bool preserveSpecialtyTopLevelSurface = window is MainWindow || IsDesignerAuthoredFriendsList(window);
                if (!hasTransparentTopLevelLayers && !preserveSpecialtyTopLevelSurface)
                {
                    // Prefers the shared RczWindowSurface brush so secondary windows match the
                    // theme dictionary.
                    Brush surface = application == null
                        ? null
                        : application.TryFindResource("RczWindowSurface") as Brush;

                    // Without that resource, a solid brush is built from the skin's input fallback
                    // colour; FromRgb forces full opacity regardless of that colour's alpha.
                    if (surface == null)
                    {
                        surface = new SolidColorBrush(Color.FromRgb(
                            skin.InputFallbackColor.R,
                            skin.InputFallbackColor.G,
                            skin.InputFallbackColor.B));
                    }

                    window.Background = surface;
                }

                // Runs for transparent and specialty windows too, so native chrome follows the
                // skin even when the background is left alone.
                ApplyNativeWindowChrome(window);
            }
            catch (Exception ex)
            {
                AppLogger.Error("PrepareWindowForFirstPaint failed.", ex);
            }
        }

        /// <summary>
        /// Queues at most one theme traversal per window at a time. Any number of calls before the
        /// queued pass runs collapse into that one pass.
        /// </summary>
        public static void ScheduleDeferredWindowThemePass(Window window)
        {
            if (window == null)
            {
                return;
            }

            // GetValue creates the state on first use and returns the same instance afterwards;
            // being weak-keyed, it is released with the window.
            WindowThemeApplicationState applicationState = windowThemeApplicationStates.GetValue(
                window,
                delegate { return new WindowThemeApplicationState(); });

            if (applicationState.DeferredApplyScheduled)
            {
                return;
            }

            // Set before BeginInvoke so a second call made during scheduling is already ignored.
            applicationState.DeferredApplyScheduled = true;
            try
            {
                // Render first. A single deferred traversal preserves the
                // prior polish behaviour but cannot be amplified by every Activated
                // event that occurs during startup.
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Cleared before the work runs, so a request made during
                    // ApplyToWindowAndChildren schedules a fresh pass instead of being lost.
                    applicationState.DeferredApplyScheduled = false;
                    // By ContextIdle time the window may have been closed, hidden or the
                    // dispatcher may be shutting down; any of these skips the traversal.
                    if (!window.IsLoaded || !window.IsVisible || window.Dispatcher.HasShutdownStarted)
                    {
                        return;
                    }

                    ApplyToWindowAndChildren(window);
                }), DispatcherPriority.ContextIdle);
            }
            catch (Exception ex)
            {
                // Reset on failure so later calls can try to schedule again instead of being
                // blocked by a pass that was never queued.
                applicationState.DeferredApplyScheduled = false;
                AppLogger.Error("ScheduleDeferredWindowThemePass failed.", ex);
            }
        }

        /// <summary>
        /// Themes a window as soon as it loads and once more when the dispatcher reaches Loaded
        /// priority, so children created after this handler also receive the theme.
        /// </summary>
        private static void DynamicWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Window window = sender as Window;

            if (window == null || window is MainWindow || IsDesignerAuthoredFriendsList(window))
            {
                return;
            }

            ApplyToWindowAndChildren(window);

            try
            {
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ApplyToWindowAndChildren(window);
                }), DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                AppLogger.Error("DynamicWindow_Loaded failed.", ex);
            }
        }

        /// <summary>
        /// Reapplies the theme on every activation, with the same exclusions as PrepareWindow.
        /// </summary>
        private static void DynamicWindow_Activated(object sender, EventArgs e)
        {
            Window window = sender as Window;

            if (window == null || window is MainWindow || IsDesignerAuthoredFriendsList(window))
            {
                return;
            }

            ApplyToWindowAndChildren(window);
        }

        /// <summary>
        /// Binds the combo box's style and item style to theme keys, hooks its drop-down, and
        /// paints its surface right away. Calling it repeatedly is allowed: the handler is removed
        /// before being added, so it stays registered once.
        /// </summary>
        public static void PrepareComboBox(ComboBox comboBox)
        {
            if (comboBox == null)
            {
                return;
            }

            // Combo boxes are reusable controls. Use live references for their
            // frame and item tokens so later skin changes reskin the same control.
            try
            {
                // Resource references let later skin changes restyle the same control.
                comboBox.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "RczProfessionalComboBoxStyle");
                comboBox.SetResourceReference(System.Windows.Controls.ItemsControl.ItemContainerStyleProperty, "RczDarkNeonComboBoxItemStyle");
            }
            catch (Exception ex)
            {
                AppLogger.Error("PrepareComboBox failed.", ex);
            }

            // Still apply the same themed surface later, because WPF ComboBox popup
            // children and opaque dropdown hosts can otherwise retain glass/host
            // brushes from their original loaded window.

            comboBox.DropDownOpened -= ComboBox_DropDownOpened;
            // The brushes from ApplyComboBoxSurface are fixed local values, so each opening
            // repaints them from whichever skin is current then.
            comboBox.DropDownOpened += ComboBox_DropDownOpened;
            ApplyComboBoxSurface(comboBox);
        }

        /// <summary>
        /// Paints immediately and again at Loaded priority, so item containers and popup content
        /// created after the open event also get the surface.
        /// </summary>
        private static void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;

            if (comboBox == null)
            {
                return;
            }

            ApplyComboBoxSurface(comboBox);

            try
            {
                comboBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ApplyComboBoxSurface(comboBox);
                }), DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ComboBox_DropDownOpened failed.", ex);
            }
        }

        /// <summary>
        /// Writes local brushes computed from the current skin onto the combo box, its items and
        /// its popup content. Local values override style setters and do not follow later skin
        /// changes until this runs again.
        /// </summary>
        private static void ApplyComboBoxSurface(ComboBox comboBox)
        {
            if (comboBox == null)
            {
                return;
            }

            RczSkinDefinition skin = CurrentSkin;

            if (skin == null)
            {
                return;
            }

            // Alpha is forced to 255 so the closed box stays opaque whatever the fallback colour's
            // alpha.
            comboBox.Background = new SolidColorBrush(Color.FromArgb(
                255,
                skin.InputFallbackColor.R,
                skin.InputFallbackColor.G,
                skin.InputFallbackColor.B));

            comboBox.Foreground = new SolidColorBrush(skin.TextPrimary);
            comboBox.BorderBrush = new SolidColorBrush(skin.BorderHotColor);
            comboBox.BorderThickness = new Thickness(1.5);

            // Uses the generated container when one exists, otherwise the item itself if it is a
            // ComboBoxItem; data items without a generated container are skipped until a later
            // pass.
            for (int index = 0; index < comboBox.Items.Count; index++)
            {
                ComboBoxItem item = comboBox.ItemContainerGenerator.ContainerFromIndex(index) as ComboBoxItem;

                if (item == null)
                {
                    item = comboBox.Items[index] as ComboBoxItem;
                }

                if (item != null)
                {
                    item.Background = new SolidColorBrush(Color.FromArgb(
                        255,
                        skin.InputFallbackColor.R,
                        skin.InputFallbackColor.G,
                        skin.InputFallbackColor.B));
                    item.Foreground = new SolidColorBrush(skin.TextPrimary);
                    // Item borders use the hot border colour at alpha 150, roughly 59 percent
                    // opacity.
                    item.BorderBrush = new SolidColorBrush(Color.FromArgb(150, skin.BorderHotColor.R, skin.BorderHotColor.G, skin.BorderHotColor.B));
                    item.Padding = new Thickness(9, 6, 9, 6);
                }
            }

            // The popup is found inside the combo box's visual tree, but its Child is the root of
            // a separate tree, so that tree is painted from its own root.
            Popup popup = FindVisualChild<Popup>(comboBox);

            if (popup != null && popup.Child != null)
            {
                ApplyOpaqueComboBoxPopupTree(popup.Child, skin);
            }
        }

        /// <summary>
        /// Walks the popup's visual tree depth-first and paints each node by type: borders, panels
        /// and scroll viewers get the panel brush, combo box items get item styling, and text
        /// blocks get the text colour. With a null skin, hard-coded fallback colours are used.
        /// </summary>
        private static void ApplyOpaqueComboBoxPopupTree(DependencyObject root, RczSkinDefinition skin)
        {
            if (root == null)
            {
                return;
            }

            // Items are the fallback colour with each channel passed through Lighten with 4, set
            // slightly apart from the panel behind them.
            Color panelColor = skin == null
                ? Color.FromRgb(5, 14, 20)
                : skin.InputFallbackColor;
            Color itemColor = skin == null
                ? Color.FromRgb(7, 19, 27)
                : Color.FromRgb(
                    Lighten(skin.InputFallbackColor.R, 4),
                    Lighten(skin.InputFallbackColor.G, 4),
                    Lighten(skin.InputFallbackColor.B, 4));
            SolidColorBrush panelBrush = new SolidColorBrush(panelColor);
            SolidColorBrush itemBrush = new SolidColorBrush(itemColor);
            SolidColorBrush accentBrush = new SolidColorBrush(skin == null
                ? Color.FromRgb(0, 224, 239)
                : skin.BorderHotColor);
            SolidColorBrush textBrush = new SolidColorBrush(skin == null
                ? Color.FromRgb(214, 251, 255)
                : skin.TextPrimary);

            // Opacity is forced to 1 on every element, so no faded element lets the host show
            // through.
            FrameworkElement element = root as FrameworkElement;

            if (element != null)
            {
                element.Opacity = 1d;
            }

            Border border = root as Border;

            if (border != null)
            {
                border.Background = panelBrush;

                // A border brush is set only when at least one side has width; for example,
                // Thickness(0,0,0,1) qualifies because Bottom is 1, while a zero-thickness border
                // keeps its brush.
                if (border.BorderThickness.Left > 0d
                    || border.BorderThickness.Top > 0d
                    || border.BorderThickness.Right > 0d
                    || border.BorderThickness.Bottom > 0d)
                {
                    border.BorderBrush = accentBrush;
                }
            }

            Panel panel = root as Panel;

            if (panel != null)
            {
                panel.Background = panelBrush;
            }

            ScrollViewer scrollViewer = root as ScrollViewer;

            if (scrollViewer != null)
            {
                scrollViewer.Background = panelBrush;
            }

            ComboBoxItem comboBoxItem = root as ComboBoxItem;

            if (comboBoxItem != null)
            {
                comboBoxItem.Background = itemBrush;
                comboBoxItem.Foreground = textBrush;
                Color hot = skin == null ? Color.FromRgb(0, 224, 239) : skin.BorderHotColor;
                comboBoxItem.BorderBrush = new SolidColorBrush(Color.FromArgb(150, hot.R, hot.G, hot.B));
                comboBoxItem.BorderThickness = new Thickness(1d);
                comboBoxItem.Padding = new Thickness(14, 10, 14, 10);
                comboBoxItem.MinHeight = 42d;
                comboBoxItem.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            }

            TextBlock textBlock = root as TextBlock;

            if (textBlock != null)
            {
                textBlock.Foreground = textBrush;
            }

            // A failed child count is logged and treated as no children, so the walk stops at that
            // node instead of throwing.
            int childCount = 0;

            try
            {
                childCount = VisualTreeHelper.GetChildrenCount(root);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyOpaqueComboBoxPopupTree failed.", ex);
                childCount = 0;
            }

            for (int index = 0; index < childCount; index++)
            {
                ApplyOpaqueComboBoxPopupTree(VisualTreeHelper.GetChild(root, index), skin);
            }
        }

        /// <summary>
        /// Depth-first, pre-order search returning the first descendant of type T; each child is
        /// tested before its own children, and null is returned when none is found or the parent is
        /// null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            int childCount = 0;

            try
            {
                childCount = VisualTreeHelper.GetChildrenCount(parent);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ApplyOpaqueComboBoxPopupTree failed.", ex);
                childCount = 0;
            }

            for (int index = 0; index < childCount; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                T typedChild = child as T;

                if (typedChild != null)
                {
                    return typedChild;
                }

                // Searches this child's subtree before moving on to its siblings, so a deep match
                // under an earlier child beats a shallow match under a later one.
                T nested = FindVisualChild<T>(child);

                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// Reapplies the full window theme only when the current skin is an image pack; otherwise,
        /// or with no window or skin, it does nothing.
        /// </summary>
        public static void ReapplyDarkNeonMainRoomSurface(Window window)
        {
            if (window == null || CurrentSkin == null || !CurrentSkin.IsImagePack)
            {
                return;
            }

            ApplyToWindowAndChildren(window);
        }

        /// <summary>
        /// Each theme check compares CurrentSkinKey with one fixed key, ignoring case; a null key
        /// gives false.
        /// </summary>
        private static bool IsCannabisHeavenThemeActive()
        {
            return String.Equals(CurrentSkinKey, "rcz-herbal-dream-420", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSilverBulletThemeActive()
        {
            return String.Equals(CurrentSkinKey, "rcz-silver-bullet", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSunsetThemeActive()
        {
            return String.Equals(CurrentSkinKey, "rcz-sunset", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsImperialLuxeThemeActive()
        {
            return String.Equals(CurrentSkinKey, "rcz-imperial-luxe", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRoseNoirThemeActive()
        {
            return String.Equals(CurrentSkinKey, "rcz-rose-noir", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsBubbleLuxeThemeActive()
        {
            return String.Equals(CurrentSkinKey, "rcz-bubble-luxe", StringComparison.OrdinalIgnoreCase);
        }
    }
}
