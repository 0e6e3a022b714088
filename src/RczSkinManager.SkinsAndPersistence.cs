/*
 * Defines six built-in vector skins as RczSkinDefinition values and stores the chosen skin key as
 * plain text in a per-user file. Each factory returns a new definition with IsImagePack false and
 * every image path and pack folder set to empty, so each skin's look comes only from its theme
 * dictionary path and its seven colours. LoadSavedSkinKey and SaveSkinKey both get the file
 * location from GetSettingsPath, which creates the folder before returning the path. Both methods
 * catch and log exceptions, and loading falls back to DefaultSkinKey when the file is missing,
 * blank or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace ObneBex
{
    public static partial class RczSkinManager
    {
        /// <summary>
        /// Holds property values keyed by the DependencyProperty they belong to. The field is
        /// readonly, so the dictionary instance stays the same for the object's lifetime while
        /// entries can still be added, replaced or removed.
        /// </summary>
        private sealed class ThemePaletteOriginalState
        {
            public readonly Dictionary<DependencyProperty, object> Values = new Dictionary<DependencyProperty, object>();
        }

        /// <summary>
        /// Mutable per-instance record with a skin key, a scheduling flag and a generation counter.
        /// Its public fields have no locking, so any shared use must stay on one thread, such as
        /// the UI dispatcher.
        /// </summary>
        private sealed class WindowThemeApplicationState
        {
            public string SkinKey;
            public bool DeferredApplyScheduled;
            /// <summary>
            /// Starts at 0 like any int field until code assigns it.
            /// </summary>
            public int PalettePassGeneration;
        }

        /// <summary>
        /// Each call builds a fresh definition, so callers can change the result without affecting
        /// later calls. Unlike the other factories, this one gives its theme dictionary as a
        /// literal relative path instead of a shared constant.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInBubbleLuxeSkin()
        {
            // The colour fields are opaque RGB values from Color.FromRgb, where each component is
            // 0 to 255. The empty image fields keep this skin vector-only, which IsImagePack false
            // also reflects.
            return new RczSkinDefinition
            {
                Key = "rcz-bubble-luxe",
                DisplayName = "BUBBLE LUXE",
                ThemeDictionaryRelativePath = "Themes/BubbleLuxe/Theme.xaml",
                Description = "Flagship luxury RCZ theme with obsidian glass, champagne-gold architecture, royal-wine jewel accents, ivory typography, gilded art-deco filigree and an imperial crown/diamond medallion rendered entirely with scalable WPF vectors.",
                IsImagePack = false,
                ThemePackFolder = "",
                WindowImageRelativePath = "",
                PanelImageRelativePath = "",
                ButtonImageRelativePath = "",
                BadgeImageRelativePath = "",
                LogoImageRelativePath = "",
                HeaderImageRelativePath = "",
                MainChatImageRelativePath = "",
                PublicRoomsImageRelativePath = "",
                PrivateRoomLoginImageRelativePath = "",
                PrivateChatImageRelativePath = "",
                ConferenceImageRelativePath = "",
                AccountLoginImageRelativePath = "",
                AccountCreationImageRelativePath = "",
                SettingsImageRelativePath = "",
                FriendsImageRelativePath = "",
                CyanButtonImageRelativePath = "",
                DiamondButtonImageRelativePath = "",
                PurpleButtonImageRelativePath = "",
                RoundedCyanButtonImageRelativePath = "",
                PurpleCyanButtonImageRelativePath = "",
                CloseButtonImageRelativePath = "",
                WindowControlImageRelativePath = "",
                AccentLabel = "IMPERIAL LUXE • OBSIDIAN GOLD",
                TextPrimary = Color.FromRgb(255,248,252),
                TextSecondary = Color.FromRgb(242,181,214),
                AccentPrimary = Color.FromRgb(255,79,163),
                AccentSecondary = Color.FromRgb(255,225,238),
                BorderColor = Color.FromRgb(194,75,145),
                BorderHotColor = Color.FromRgb(255,173,211),
                InputFallbackColor = Color.FromRgb(35,10,31)
            };
        }

        /// <summary>
        /// Builds the Sunshine definition on the same empty-image pattern. Its theme path comes
        /// from the SunshineThemeUri constant, so moving that XAML means changing the constant, not
        /// this method.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInSunshineSkin()
        {
            // All image-path properties are set to empty strings instead of being left unset. Code
            // that reads them then sees empty text rather than whatever default the definition
            // type has.
            return new RczSkinDefinition
            {
                Key = "rcz-sunshine",
                DisplayName = "RCZ Sunshine",
                ThemeDictionaryRelativePath = SunshineThemeUri,
                Description = "Flagship solar-luxury RCZ theme with true-black foundations, layered yellow/gold chrome, cream highlights and precision skull insignia artwork rendered entirely with scalable WPF vectors.",
                IsImagePack = false,
                ThemePackFolder = "",
                WindowImageRelativePath = "",
                PanelImageRelativePath = "",
                ButtonImageRelativePath = "",
                BadgeImageRelativePath = "",
                LogoImageRelativePath = "",
                HeaderImageRelativePath = "",
                MainChatImageRelativePath = "",
                PublicRoomsImageRelativePath = "",
                PrivateRoomLoginImageRelativePath = "",
                PrivateChatImageRelativePath = "",
                ConferenceImageRelativePath = "",
                AccountLoginImageRelativePath = "",
                AccountCreationImageRelativePath = "",
                SettingsImageRelativePath = "",
                FriendsImageRelativePath = "",
                CyanButtonImageRelativePath = "",
                DiamondButtonImageRelativePath = "",
                PurpleButtonImageRelativePath = "",
                RoundedCyanButtonImageRelativePath = "",
                PurpleCyanButtonImageRelativePath = "",
                CloseButtonImageRelativePath = "",
                WindowControlImageRelativePath = "",
                AccentLabel = "SUNSHINE • SOLAR LUXE",
                TextPrimary = Color.FromRgb(255,253,242),
                TextSecondary = Color.FromRgb(216,200,140),
                AccentPrimary = Color.FromRgb(255,216,74),
                AccentSecondary = Color.FromRgb(255,176,0),
                BorderColor = Color.FromRgb(141,116,26),
                BorderHotColor = Color.FromRgb(255,241,163),
                InputFallbackColor = Color.FromRgb(8,7,2)
            };
        }

        /// <summary>
        /// Its key is rcz-midnight even though its display name is Carbon Fibre. The Midnight
        /// definition below uses rcz-midnight-flat, so matching by key must use these exact strings
        /// and not the display names.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInCarbonFibreSkin()
        {
            // The theme path comes from CarbonFibreThemeUri. Renaming this key would make a key
            // already saved under rcz-midnight no longer match this skin.
            return new RczSkinDefinition
            {
                Key = "rcz-midnight",
                DisplayName = "RCZ Carbon Fibre",
                ThemeDictionaryRelativePath = CarbonFibreThemeUri,
                Description = "Executive true-black RCZ theme with a subtle carbon-fibre weave, layered graphite shadows, crisp white/platinum accents and restrained monochrome contrast. Image-free, professional and feature-neutral.",
                IsImagePack = false,
                ThemePackFolder = "",
                WindowImageRelativePath = "",
                PanelImageRelativePath = "",
                ButtonImageRelativePath = "",
                BadgeImageRelativePath = "",
                LogoImageRelativePath = "",
                HeaderImageRelativePath = "",
                MainChatImageRelativePath = "",
                PublicRoomsImageRelativePath = "",
                PrivateRoomLoginImageRelativePath = "",
                PrivateChatImageRelativePath = "",
                ConferenceImageRelativePath = "",
                AccountLoginImageRelativePath = "",
                AccountCreationImageRelativePath = "",
                SettingsImageRelativePath = "",
                FriendsImageRelativePath = "",
                CyanButtonImageRelativePath = "",
                DiamondButtonImageRelativePath = "",
                PurpleButtonImageRelativePath = "",
                RoundedCyanButtonImageRelativePath = "",
                PurpleCyanButtonImageRelativePath = "",
                CloseButtonImageRelativePath = "",
                WindowControlImageRelativePath = "",
                AccentLabel = "CARBON FIBRE • GRAPHITE BLACK",
                TextPrimary = Color.FromRgb(252,252,253),
                TextSecondary = Color.FromRgb(168,173,179),
                AccentPrimary = Color.FromRgb(244,245,246),
                AccentSecondary = Color.FromRgb(166,171,177),
                BorderColor = Color.FromRgb(58,61,66),
                BorderHotColor = Color.FromRgb(255,255,255),
                InputFallbackColor = Color.FromRgb(5,6,7)
            };
        }

        /// <summary>
        /// Builds the Midnight definition under the key rcz-midnight-flat. Its theme path comes
        /// from MidnightThemeUri.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInMidnightSkin()
        {
            // The colour set resembles the Carbon Fibre one but is not identical, and
            // BorderHotColor is 255,255,255 in both. Any visual difference between the two skins
            // comes from their theme dictionaries as well as these values.
            return new RczSkinDefinition
            {
                Key = "rcz-midnight-flat",
                DisplayName = "RCZ Midnight",
                ThemeDictionaryRelativePath = MidnightThemeUri,
                Description = "Smooth executive black RCZ theme with a true-black foundation, glossy black-on-black depth, clean white/silver accents and absolutely no texture. Professional, minimal and feature-neutral.",
                IsImagePack = false,
                ThemePackFolder = "",
                WindowImageRelativePath = "",
                PanelImageRelativePath = "",
                ButtonImageRelativePath = "",
                BadgeImageRelativePath = "",
                LogoImageRelativePath = "",
                HeaderImageRelativePath = "",
                MainChatImageRelativePath = "",
                PublicRoomsImageRelativePath = "",
                PrivateRoomLoginImageRelativePath = "",
                PrivateChatImageRelativePath = "",
                ConferenceImageRelativePath = "",
                AccountLoginImageRelativePath = "",
                AccountCreationImageRelativePath = "",
                SettingsImageRelativePath = "",
                FriendsImageRelativePath = "",
                CyanButtonImageRelativePath = "",
                DiamondButtonImageRelativePath = "",
                PurpleButtonImageRelativePath = "",
                RoundedCyanButtonImageRelativePath = "",
                PurpleCyanButtonImageRelativePath = "",
                CloseButtonImageRelativePath = "",
                WindowControlImageRelativePath = "",
                AccentLabel = "MIDNIGHT • PURE BLACK",
                TextPrimary = Color.FromRgb(253,253,253),
                TextSecondary = Color.FromRgb(177,181,186),
                AccentPrimary = Color.FromRgb(250,250,250),
                AccentSecondary = Color.FromRgb(185,189,194),
                BorderColor = Color.FromRgb(52,54,58),
                BorderHotColor = Color.FromRgb(255,255,255),
                InputFallbackColor = Color.FromRgb(3,3,4)
            };
        }

        /// <summary>
        /// Builds the Sunset definition from SunsetThemeUri on the same image-free pattern as the
        /// other built-ins.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInSunsetSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-sunset",
                DisplayName = "RCZ Sunset",
                ThemeDictionaryRelativePath = SunsetThemeUri,
                Description = "Luxury RCZ theme with deep espresso-black surfaces, layered amber and tangerine accents, warm golden-yellow highlights, bronze borders and ivory text. Professional, balanced and image-free.",
                IsImagePack = false,
                ThemePackFolder = "",
                WindowImageRelativePath = "",
                PanelImageRelativePath = "",
                ButtonImageRelativePath = "",
                BadgeImageRelativePath = "",
                LogoImageRelativePath = "",
                HeaderImageRelativePath = "",
                MainChatImageRelativePath = "",
                PublicRoomsImageRelativePath = "",
                PrivateRoomLoginImageRelativePath = "",
                PrivateChatImageRelativePath = "",
                ConferenceImageRelativePath = "",
                AccountLoginImageRelativePath = "",
                AccountCreationImageRelativePath = "",
                SettingsImageRelativePath = "",
                FriendsImageRelativePath = "",
                CyanButtonImageRelativePath = "",
                DiamondButtonImageRelativePath = "",
                PurpleButtonImageRelativePath = "",
                RoundedCyanButtonImageRelativePath = "",
                PurpleCyanButtonImageRelativePath = "",
                CloseButtonImageRelativePath = "",
                WindowControlImageRelativePath = "",
                AccentLabel = "SUNSET • AMBER LUXE",
                TextPrimary = Color.FromRgb(255,248,234),
                TextSecondary = Color.FromRgb(217,185,140),
                AccentPrimary = Color.FromRgb(255,194,71),
                AccentSecondary = Color.FromRgb(255,122,24),
                BorderColor = Color.FromRgb(143,81,25),
                BorderHotColor = Color.FromRgb(255,214,107),
                InputFallbackColor = Color.FromRgb(18,10,5)
            };
        }

        /// <summary>
        /// Builds the skin keyed rcz-herbal-dream-420. Its display name differs from the key
        /// wording, so key comparisons must use the Key string, not DisplayName.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInHerbalDreamSkin()
        {
            // The theme path comes from HerbalDreamThemeUri, and every image field stays empty as
            // in the other built-ins.
            return new RczSkinDefinition
            {
                Key = "rcz-herbal-dream-420",
                DisplayName = "RCZ Cannabis Heaven 420",
                ThemeDictionaryRelativePath = HerbalDreamThemeUri,
                Description = "Full-project Cannabis Heaven skin for every RCZ window, dialog and runtime surface: glossy emerald glass, electric leaf-green borders, acid-lime highlights and restrained resin-gold accents. Functionality stays identical; the complete application visual language changes together.",
                IsImagePack = false,
                ThemePackFolder = "",
                WindowImageRelativePath = "",
                PanelImageRelativePath = "",
                ButtonImageRelativePath = "",
                BadgeImageRelativePath = "",
                LogoImageRelativePath = "",
                HeaderImageRelativePath = "",
                MainChatImageRelativePath = "",
                PublicRoomsImageRelativePath = "",
                PrivateRoomLoginImageRelativePath = "",
                PrivateChatImageRelativePath = "",
                ConferenceImageRelativePath = "",
                AccountLoginImageRelativePath = "",
                AccountCreationImageRelativePath = "",
                SettingsImageRelativePath = "",
                FriendsImageRelativePath = "",
                CyanButtonImageRelativePath = "",
                DiamondButtonImageRelativePath = "",
                PurpleButtonImageRelativePath = "",
                RoundedCyanButtonImageRelativePath = "",
                PurpleCyanButtonImageRelativePath = "",
                CloseButtonImageRelativePath = "",
                WindowControlImageRelativePath = "",
                AccentLabel = "CANNABIS HEAVEN • 420",
                TextPrimary = Color.FromRgb(245,255,233),
                TextSecondary = Color.FromRgb(168,203,154),
                AccentPrimary = Color.FromRgb(124,255,67),
                AccentSecondary = Color.FromRgb(207,255,50),
                BorderColor = Color.FromRgb(44,106,51),
                BorderHotColor = Color.FromRgb(168,255,114),
                InputFallbackColor = Color.FromRgb(5,16,7)
            };
        }

        /// <summary>
        /// Returns the path of skin.txt inside an RCZ folder under the user's roaming
        /// application-data folder. It has no try/catch, so failures from GetFolderPath or
        /// CreateDirectory reach the caller, and both callers catch them.
        /// </summary>
        private static string GetSettingsPath()
        {
            string dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RCZ");

            // Directory.CreateDirectory does nothing if the folder exists and creates any missing
            // parent folders. Calling it on every path lookup lets a first-time save write the
            // file without a separate setup step.
            Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "skin.txt");
        }

        /// <summary>
        /// Returns the trimmed file contents, or DefaultSkinKey when no usable key is found. It
        /// does not check the key against the built-in definitions, so an unknown key is returned
        /// unchanged for the caller to handle.
        /// </summary>
        private static string LoadSavedSkinKey()
        {
            try
            {
                // This call is inside the try, so errors from folder lookup or creation go to the
                // same fallback as read errors.
                string path = GetSettingsPath();

                if (File.Exists(path))
                {
                    // Trim removes surrounding whitespace, including the line break that some
                    // editors add. For example, a file containing "  rcz-sunset" followed by CR LF
                    // yields "rcz-sunset".
                    string key = File.ReadAllText(path).Trim();

                    // An empty file or one containing only whitespace falls through to the default
                    // instead of returning an empty key.
                    if (!string.IsNullOrWhiteSpace(key))
                        return key;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so a corrupt or locked settings file
                // never stops startup. Control then reaches the default return.
                AppLogger.Error("LoadSavedSkinKey failed.", ex);
            }

            // The same fallback covers three cases: the file does not exist, its content is blank,
            // or reading it threw.
            return DefaultSkinKey;
        }

        /// <summary>
        /// Overwrites skin.txt with the key exactly as given, with no trimming and no added line
        /// break. LoadSavedSkinKey trims on read, so surrounding whitespace in a saved key is lost
        /// when it is read back.
        /// </summary>
        private static void SaveSkinKey(string key)
        {
            try
            {
                // A null key is saved as DefaultSkinKey so the file is never left empty.
                // WriteAllText creates the file or replaces its previous contents completely.
                File.WriteAllText(GetSettingsPath(), key ?? DefaultSkinKey);
            }
            catch (Exception ex)
            {
                // Write failures are logged but not reported to the caller. If the write fails,
                // the previously saved key can remain in place and the skin applied in this
                // session is not kept for the next start.
                AppLogger.Error("SaveSkinKey failed.", ex);
            }
        }
    }
}
