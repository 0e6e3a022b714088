/*
 * Builds the in-memory catalog of built-in RCZ skins and provides a helper that turns a skin asset
 * path into a WPF brush. BuildSkins empties the shared static skins collection and refills it by
 * calling one factory per skin in a fixed order, so the order of its Add calls is the order in
 * which definitions are added. Each factory returns a new RczSkinDefinition carrying a key,
 * display name, theme dictionary path, description, accent label and a palette of colours built
 * with Color.FromRgb. Every factory here sets IsImagePack to false and leaves ThemePackFolder and
 * every image path empty. CreateImageBrush resolves a relative path through ResolveAssetPath,
 * loads the file into a frozen bitmap and wraps it in an ImageBrush, falling back to a 45-degree
 * two-colour LinearGradientBrush when the file is absent or loading throws.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneBex
{
    public static partial class RczSkinManager
    {
        /// <summary>
        /// Returns an ImageBrush for the asset at relativePath, or a gradient built from
        /// fallbackFrom and fallbackTo when no image can be produced, so the caller never receives
        /// null. Both the missing-file path and the exception path end at the same gradient return.
        /// A missing file falls back silently, while any exception thrown while resolving the path,
        /// building the Uri or decoding the image is logged first. Example: a resolved path with no
        /// file behind it, with fallbackFrom black and fallbackTo cyan, yields a black-to-cyan
        /// diagonal brush and no log entry.
        /// </summary>
        private static Brush CreateImageBrush(string relativePath, Stretch stretch, Color fallbackFrom, Color fallbackTo)
        {
            // The try covers path resolution as well as decoding, so a throw from ResolveAssetPath
            // also lands in the logged fallback instead of escaping to the caller.
            try
            {
                string path = ResolveAssetPath(relativePath);

                // File.Exists returns false rather than throwing for null, empty or malformed
                // paths, so such input skips straight to the gradient fallback without any log
                // entry.
                if (File.Exists(path))
                {
                    BitmapImage bitmap = new BitmapImage();
                    // BeginInit and EndInit bracket the property assignments; the bitmap only acts
                    // on CacheOption and UriSource when EndInit runs, so both must be set between
                    // the two calls.
                    bitmap.BeginInit();
                    // OnLoad makes the decoder read the whole image into memory during EndInit, so
                    // the file is released at once instead of staying open while the brush is in
                    // use. It also means that a corrupt or unreadable image throws here, inside
                    // the try, and not later during rendering.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // UriKind.Absolute requires the resolved path to be rooted; a relative result
                    // makes the Uri constructor throw UriFormatException, which the catch logs
                    // before the gradient fallback is returned.
                    bitmap.UriSource = new Uri(path, UriKind.Absolute);
                    bitmap.EndInit();
                    // Freezing makes the bitmap immutable, so it can be shared across threads and
                    // by several brushes; none of its properties can be changed after this line.
                    bitmap.Freeze();

                    // Only the bitmap is frozen; the ImageBrush itself stays mutable, so the
                    // caller may still adjust Stretch, Opacity or transforms on the returned
                    // instance.
                    ImageBrush brush = new ImageBrush(bitmap);
                    brush.Stretch = stretch;
                    brush.Opacity = 1.0;
                    return brush;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; control then falls through to the
                // gradient return, so a failed load never reaches the caller as an exception.
                AppLogger.Error("CreateImageBrush failed.", ex);
            }

            // The 45 is an angle in degrees for the gradient direction, so the brush runs from
            // fallbackFrom at the top-left toward fallbackTo at the bottom-right. A new brush is
            // created on every fallback, and unlike the bitmap above it is not frozen.
            return new LinearGradientBrush(fallbackFrom, fallbackTo, 45);
        }


        /// <summary>
        /// Rebuilds the catalog from scratch: the shared skins collection is emptied and then
        /// filled with freshly created definitions, one Add per factory, nineteen calls in all.
        /// Because each factory builds a new object, calling this again replaces all earlier
        /// definition instances instead of updating them, so references kept to old definitions no
        /// longer point at the objects in the collection. If a factory throws partway through, the
        /// collection keeps only the skins added before it.
        /// </summary>
        private static void BuildSkins()
        {
            // Clearing first keeps a repeated call from appending a second copy of every skin.
            skins.Clear();

            // Unified Pro is added first and is the only factory here whose key comes from
            // DefaultSkinKey; moving these calls changes the order of the definitions added, not
            // their content.
            skins.Add(CreateBuiltInUnifiedProSkin());
            skins.Add(CreateBuiltInSilverBulletSkin());
            skins.Add(CreateBuiltInImperialLuxeSkin());
            skins.Add(CreateBuiltInRoseNoirSkin());
            skins.Add(CreateBuiltInBubbleLuxeSkin());
            skins.Add(CreateBuiltInReaperAscendantSkin());
            skins.Add(CreateBuiltInFrozenRequiemSkin());
            skins.Add(CreateBuiltInGreenMonsterSkin());
            skins.Add(CreateBuiltInCelestialSkin());
            skins.Add(CreateBuiltInHalloweenSkin());
            skins.Add(CreateBuiltInChristmasSkin());
            skins.Add(CreateBuiltInEasterSkin());
            skins.Add(CreateBuiltInEventHorizonSkin());
            skins.Add(CreateBuiltInNeonCathedralSkin());
            skins.Add(CreateBuiltInSunshineSkin());
            skins.Add(CreateBuiltInCarbonFibreSkin());
            skins.Add(CreateBuiltInMidnightSkin());
            skins.Add(CreateBuiltInSunsetSkin());
            skins.Add(CreateBuiltInHerbalDreamSkin());
        }

        /// <summary>
        /// Creates the Unified Pro definition, the only factory here that takes its key from
        /// DefaultSkinKey instead of a literal string, so this skin's key follows whatever that
        /// constant holds. The palette pairs a cyan AccentPrimary (0, 225, 255) with a magenta
        /// AccentSecondary (255, 24, 160). BorderHotColor (0, 235, 255) is the same cyan hue with
        /// the green channel raised by 10, while BorderColor (30, 102, 122) is a much darker teal
        /// for the resting border.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInUnifiedProSkin()
        {
            // A new instance is built on each call, so callers never share a definition through
            // this factory. Color.FromRgb always sets alpha to 255, so every colour in this and
            // the following factories is fully opaque; a translucent colour would need
            // Color.FromArgb.
            return new RczSkinDefinition
            {
                Key = DefaultSkinKey,
                DisplayName = "RCZ Unified Pro",
                ThemeDictionaryRelativePath = UnifiedProThemeUri,
                Description = "Project-wide RCZ theme with one consistent button language across every window and runtime panel.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "RCZ UNIFIED PRO",

                TextPrimary = Color.FromRgb(235, 250, 255),
                TextSecondary = Color.FromRgb(168, 205, 220),

                AccentPrimary = Color.FromRgb(0, 225, 255),
                AccentSecondary = Color.FromRgb(255, 24, 160),

                BorderColor = Color.FromRgb(30, 102, 122),
                BorderHotColor = Color.FromRgb(0, 235, 255),

                InputFallbackColor = Color.FromRgb(5, 12, 18)
            };
        }

        /// <summary>
        /// Creates the Silver Bullet definition under the key "rcz-silver-bullet", with theme
        /// dictionary path SilverBulletThemeUri. The palette is close to neutral grey: in every
        /// colour the three channels lie within 17 of each other and rise from red to green to
        /// blue. For example, TextPrimary (245, 246, 247) spreads by only 2 and AccentSecondary
        /// (158, 166, 175) by 17. TextPrimary against InputFallbackColor (15, 17, 20) differs by
        /// 230 on the red channel.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInSilverBulletSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-silver-bullet",
                DisplayName = "RCZ Silver Bullet",
                ThemeDictionaryRelativePath = SilverBulletThemeUri,
                Description = "Executive RCZ theme built for serious business use: glossy graphite glass, brushed-silver controls, platinum highlights, disciplined contrast and restrained danger accents. No imagery or feature behavior changes.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "SILVER BULLET • EXECUTIVE",

                TextPrimary = Color.FromRgb(245, 246, 247),
                TextSecondary = Color.FromRgb(182, 187, 193),

                AccentPrimary = Color.FromRgb(214, 218, 223),
                AccentSecondary = Color.FromRgb(158, 166, 175),

                BorderColor = Color.FromRgb(89, 97, 106),
                BorderHotColor = Color.FromRgb(231, 234, 237),

                InputFallbackColor = Color.FromRgb(15, 17, 20)
            };
        }

        /// <summary>
        /// Creates the Neon Cathedral definition under the key "rcz-neon-cathedral", using
        /// NeonCathedralThemeUri. Both accents keep red at 255 and differ in green and blue:
        /// AccentPrimary (255, 209, 102) is gold and AccentSecondary (255, 79, 163) is rose.
        /// BorderHotColor (255, 225, 166) is a paler gold than the accent. BorderColor (106, 63,
        /// 97) and InputFallbackColor (7, 4, 9) carry the same purple cast at lower brightness.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInNeonCathedralSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-neon-cathedral",
                DisplayName = "RCZ Neon Cathedral",
                ThemeDictionaryRelativePath = NeonCathedralThemeUri,
                Description = "Pure-XAML flagship built like a futuristic gothic cathedral: obsidian nave glass, a huge stained-glass rose window, gilded gold/ivory interface architecture, rose-magenta facets, restrained jewel-cyan tracery and an RCZ reliquary crest. No bitmap background artwork.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "NEON CATHEDRAL • GILDED STAINED GLASS",

                TextPrimary = Color.FromRgb(255, 248, 240),
                TextSecondary = Color.FromRgb(200, 187, 203),

                AccentPrimary = Color.FromRgb(255, 209, 102),
                AccentSecondary = Color.FromRgb(255, 79, 163),

                BorderColor = Color.FromRgb(106, 63, 97),
                BorderHotColor = Color.FromRgb(255, 225, 166),

                InputFallbackColor = Color.FromRgb(7, 4, 9)
            };
        }

        /// <summary>
        /// Creates the Halloween definition under the key "rcz-halloween", using HalloweenThemeUri.
        /// The accents pull in opposite directions: AccentPrimary (255, 138, 31) has red highest
        /// and blue lowest, while AccentSecondary (143, 92, 255) has blue highest. TextPrimary
        /// (255, 244, 232) is a warm white because red leads and blue trails. BorderColor (122, 75,
        /// 49) keeps the same red-green-blue ordering as the orange accent at about half its red
        /// level.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInHalloweenSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-halloween",
                DisplayName = "RCZ Halloween",
                ThemeDictionaryRelativePath = HalloweenThemeUri,
                Description = "Flagship RCZ Halloween theme rendered entirely in scalable WPF vectors: black cathedral glass, ember-orange haunted architecture, spectral-violet energy, cracked harvest moon, carved RCZ pumpkin crest, gothic arches, bats, cemetery ironwork, spectral fog and occult-tech RCZ circuitry.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "HALLOWEEN • RCZ HAUNTED CATHEDRAL",

                TextPrimary = Color.FromRgb(255, 244, 232),
                TextSecondary = Color.FromRgb(198, 184, 217),

                AccentPrimary = Color.FromRgb(255, 138, 31),
                AccentSecondary = Color.FromRgb(143, 92, 255),

                BorderColor = Color.FromRgb(122, 75, 49),
                BorderHotColor = Color.FromRgb(255, 211, 154),

                InputFallbackColor = Color.FromRgb(13, 4, 9)
            };
        }

        /// <summary>
        /// Creates the Christmas definition under the key "rcz-christmas", using ChristmasThemeUri.
        /// The two accents swap their dominant channel: AccentPrimary (56, 211, 138) has green
        /// highest and AccentSecondary (216, 60, 74) has red highest. BorderColor (53, 117, 88)
        /// keeps the accent's green lead at lower intensity, with 117 against 211 on green.
        /// InputFallbackColor (3, 14, 11) is a near-black with a slight green tint.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInChristmasSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-christmas",
                DisplayName = "RCZ Christmas",
                ThemeDictionaryRelativePath = ChristmasThemeUri,
                Description = "Flagship RCZ Christmas theme rendered entirely in scalable WPF vectors: midnight evergreen glass, ruby accents, warm-gold royal architecture, frosted starlight, crowned RCZ winter crest, cathedral pines, crystal ornaments, holly filigree, bells, snow-crystal nodes and RCZ winter circuitry.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "CHRISTMAS • RCZ ROYAL WINTER CATHEDRAL",

                TextPrimary = Color.FromRgb(255, 253, 247),
                TextSecondary = Color.FromRgb(194, 218, 210),

                AccentPrimary = Color.FromRgb(56, 211, 138),
                AccentSecondary = Color.FromRgb(216, 60, 74),

                BorderColor = Color.FromRgb(53, 117, 88),
                BorderHotColor = Color.FromRgb(255, 240, 191),

                InputFallbackColor = Color.FromRgb(3, 14, 11)
            };
        }

        /// <summary>
        /// Creates the Easter definition under the key "rcz-easter", using EasterThemeUri. Both
        /// accents are pale with a strong blue channel: AccentPrimary (102, 221, 230) and
        /// AccentSecondary (201, 160, 255). BorderHotColor (239, 238, 255) is close to white, its
        /// three channels within 17 of each other. InputFallbackColor (5, 20, 26) keeps the
        /// blue-green lean of BorderColor (69, 132, 141) at a far lower level.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInEasterSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-easter",
                DisplayName = "RCZ Easter",
                ThemeDictionaryRelativePath = EasterThemeUri,
                Description = "Flagship RCZ Easter theme rendered entirely in scalable WPF vectors: twilight spring glass, robin-egg blue, luminous lavender, pearl starlight and spring gold surrounding an RCZ stained-glass egg crest, sunrise halo, lilies, tulips, crystal petals, elegant spring-ear crown motifs, vine filigree and RCZ spring technology.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "EASTER • RCZ LUMINOUS SPRING SANCTUARY",

                TextPrimary = Color.FromRgb(255, 249, 240),
                TextSecondary = Color.FromRgb(190, 215, 220),

                AccentPrimary = Color.FromRgb(102, 221, 230),
                AccentSecondary = Color.FromRgb(201, 160, 255),

                BorderColor = Color.FromRgb(69, 132, 141),
                BorderHotColor = Color.FromRgb(239, 238, 255),

                InputFallbackColor = Color.FromRgb(5, 20, 26)
            };
        }

        /// <summary>
        /// Creates the Celestial definition under the key "rcz-celestial", using CelestialThemeUri.
        /// Both accents have a low red channel: AccentPrimary (72, 230, 210) is teal because green
        /// leads, and AccentSecondary (88, 191, 255) is sky blue because blue leads. BorderHotColor
        /// (191, 246, 255) is the light end of the palette. InputFallbackColor (3, 13, 24) keeps
        /// blue as its largest channel, as BorderColor (51, 125, 141) does.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInCelestialSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-celestial",
                DisplayName = "RCZ Celestial",
                ThemeDictionaryRelativePath = CelestialThemeUri,
                Description = "Signature RCZ celestial masterpiece rendered entirely in scalable WPF vectors: obsidian sky glass, teal nebulae, sky-blue plasma, a crowned RCZ astral prism, observatory cathedral architecture, orbital halos, twin astral wings, constellation networks, celestial crescents, crystal spires and RCZ technology beneath the stars.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "CELESTIAL • RCZ ASTRAL CATHEDRAL",

                TextPrimary = Color.FromRgb(244, 253, 255),
                TextSecondary = Color.FromRgb(169, 221, 229),

                AccentPrimary = Color.FromRgb(72, 230, 210),
                AccentSecondary = Color.FromRgb(88, 191, 255),

                BorderColor = Color.FromRgb(51, 125, 141),
                BorderHotColor = Color.FromRgb(191, 246, 255),

                InputFallbackColor = Color.FromRgb(3, 13, 24)
            };
        }

        /// <summary>
        /// Creates the Green Monster definition under the key "rcz-green-monster", using
        /// GreenMonsterThemeUri. In every colour of this palette green is the largest channel. For
        /// example, AccentPrimary (102, 255, 69) and BorderHotColor (207, 255, 189) both put green
        /// at 255, and InputFallbackColor (5, 18, 9) still leads with green. AccentSecondary (18,
        /// 184, 77) is the darker companion accent.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInGreenMonsterSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-green-monster",
                DisplayName = "RCZ Green Monster",
                ThemeDictionaryRelativePath = GreenMonsterThemeUri,
                Description = "Flagship RCZ monster theme rendered entirely in scalable WPF vectors: black reactor glass, armored green monster mask, luminous RCZ forehead crest, claws, fangs, toxic drips, hazard chevrons, bio-reactor hex cells, circuit traces, emerald energy nodes and professional acid-green control chrome.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "GREEN MONSTER • RCZ BIO-REACTOR",

                TextPrimary = Color.FromRgb(247, 255, 245),
                TextSecondary = Color.FromRgb(168, 216, 161),

                AccentPrimary = Color.FromRgb(102, 255, 69),
                AccentSecondary = Color.FromRgb(18, 184, 77),

                BorderColor = Color.FromRgb(60, 138, 85),
                BorderHotColor = Color.FromRgb(207, 255, 189),

                InputFallbackColor = Color.FromRgb(5, 18, 9)
            };
        }

        /// <summary>
        /// Creates the Frozen Requiem definition under the key "rcz-frozen-requiem", using
        /// FrozenRequiemThemeUri. Every colour rises strictly from red to green to blue, which
        /// keeps the palette in one blue family. Examples are AccentPrimary (132, 231, 255),
        /// AccentSecondary (37, 143, 196), BorderColor (75, 129, 152) and InputFallbackColor (7,
        /// 20, 30). TextPrimary (249, 254, 255) and BorderHotColor (201, 244, 255) are the light
        /// end of the same pattern.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInFrozenRequiemSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-frozen-requiem",
                DisplayName = "RCZ Frozen Requiem",
                ThemeDictionaryRelativePath = FrozenRequiemThemeUri,
                Description = "Flagship pure-XAML black-glacier RCZ masterpiece with fractured crystal architecture, carved RCZ ice sigil, cathedral frost pillars, asymmetric crevasses, frozen technology traces, icicle crowns and polished arctic-glass controls. No bitmap background artwork.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "FROZEN REQUIEM • BLACK GLACIER",

                TextPrimary = Color.FromRgb(249, 254, 255),
                TextSecondary = Color.FromRgb(169, 211, 226),

                AccentPrimary = Color.FromRgb(132, 231, 255),
                AccentSecondary = Color.FromRgb(37, 143, 196),

                BorderColor = Color.FromRgb(75, 129, 152),
                BorderHotColor = Color.FromRgb(201, 244, 255),

                InputFallbackColor = Color.FromRgb(7, 20, 30)
            };
        }

        /// <summary>
        /// Creates the Reaper Ascendant definition under the key "rcz-reaper-ascendant", using
        /// ReaperAscendantThemeUri. Most colours are near-neutral steel or bone, such as
        /// AccentPrimary (196, 208, 214) and BorderHotColor (237, 228, 214). AccentSecondary (213,
        /// 47, 70) is the one colour where red exceeds the other channels by more than 100.
        /// InputFallbackColor (3, 5, 7) has the lowest channel sum, 15, of all the factories here.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInReaperAscendantSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-reaper-ascendant",
                DisplayName = "RCZ Reaper Ascendant",
                ThemeDictionaryRelativePath = ReaperAscendantThemeUri,
                Description = "Pure-XAML Reaper masterpiece: obsidian death-chamber glass, forged steel and old-bone chrome, blood-crimson embers, a fully vector hooded Reaper, scythe, skull mask, death sigil and spectral smoke. No bitmap background artwork.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "REAPER ASCENDANT • DEATH'S CROWN",

                TextPrimary = Color.FromRgb(246, 241, 232),
                TextSecondary = Color.FromRgb(170, 178, 184),

                AccentPrimary = Color.FromRgb(196, 208, 214),
                AccentSecondary = Color.FromRgb(213, 47, 70),

                BorderColor = Color.FromRgb(61, 69, 75),
                BorderHotColor = Color.FromRgb(237, 228, 214),

                InputFallbackColor = Color.FromRgb(3, 5, 7)
            };
        }

        /// <summary>
        /// Creates the Event Horizon definition under the key "rcz-event-horizon", using
        /// EventHorizonThemeUri. Both accents hold blue at 255 and differ in red and green:
        /// AccentPrimary (107, 231, 255) is cyan and AccentSecondary (169, 108, 255) is violet.
        /// BorderColor (40, 72, 90) is a dim version of the cyan lean, and BorderHotColor (205,
        /// 246, 255) a bright one. InputFallbackColor (3, 7, 17) is a blue-tinted near-black.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInEventHorizonSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-event-horizon",
                DisplayName = "RCZ Event Horizon",
                ThemeDictionaryRelativePath = EventHorizonThemeUri,
                Description = "Pure-XAML flagship showpiece with obsidian glass, a prismatic event-horizon orbital system, holographic cyan/violet edge-lighting, quantum dust, precision gate geometry and an angular RCZ crest. No bitmap background artwork.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "EVENT HORIZON • QUANTUM PRISM",

                TextPrimary = Color.FromRgb(246, 252, 255),
                TextSecondary = Color.FromRgb(169, 197, 211),

                AccentPrimary = Color.FromRgb(107, 231, 255),
                AccentSecondary = Color.FromRgb(169, 108, 255),

                BorderColor = Color.FromRgb(40, 72, 90),
                BorderHotColor = Color.FromRgb(205, 246, 255),

                InputFallbackColor = Color.FromRgb(3, 7, 17)
            };
        }

        /// <summary>
        /// Creates the Imperial Luxe definition under the key "rcz-imperial-luxe", using
        /// ImperialLuxeThemeUri. AccentPrimary (215, 181, 109) is a gold in which red leads and
        /// blue trails. AccentSecondary (139, 40, 71) is a wine shade with green lowest.
        /// BorderColor (123, 98, 57) and BorderHotColor (255, 227, 160) keep the gold ordering at
        /// dark and light levels. InputFallbackColor (10, 8, 9) is almost neutral black.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInImperialLuxeSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-imperial-luxe",
                DisplayName = "RCZ Imperial Luxe",
                ThemeDictionaryRelativePath = ImperialLuxeThemeUri,
                Description = "Flagship luxury RCZ theme with obsidian glass, champagne-gold architecture, royal-wine jewel accents, ivory typography, gilded art-deco filigree and an imperial crown/diamond medallion rendered entirely with scalable WPF vectors.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "IMPERIAL LUXE • OBSIDIAN GOLD",

                TextPrimary = Color.FromRgb(255, 249, 236),
                TextSecondary = Color.FromRgb(203, 185, 149),

                AccentPrimary = Color.FromRgb(215, 181, 109),
                AccentSecondary = Color.FromRgb(139, 40, 71),

                BorderColor = Color.FromRgb(123, 98, 57),
                BorderHotColor = Color.FromRgb(255, 227, 160),

                InputFallbackColor = Color.FromRgb(10, 8, 9)
            };
        }

        /// <summary>
        /// Creates the Rose Noir definition under the key "rcz-rose-noir". Its theme dictionary
        /// path is written inline as the relative string "Themes/RoseNoir/Theme.xaml" rather than
        /// taken from a named field, so moving that file means editing this string. The palette
        /// centres on pink: AccentPrimary (242, 56, 136), BorderHotColor (255, 159, 199) and
        /// BorderColor (102, 21, 56) all have red highest and green lowest. AccentSecondary (217,
        /// 160, 120) is a warm tan.
        /// </summary>
        private static RczSkinDefinition CreateBuiltInRoseNoirSkin()
        {
            return new RczSkinDefinition
            {
                Key = "rcz-rose-noir",
                DisplayName = "ROSE NOIR",
                ThemeDictionaryRelativePath = "Themes/RoseNoir/Theme.xaml",
                Description = "Flagship luxury RCZ theme with obsidian glass, champagne-gold architecture, royal-wine jewel accents, ivory typography, gilded art-deco filigree and an imperial crown/diamond medallion rendered entirely with scalable WPF vectors.",
                IsImagePack = false,
                ThemePackFolder = string.Empty,

                WindowImageRelativePath = string.Empty,
                PanelImageRelativePath = string.Empty,
                ButtonImageRelativePath = string.Empty,
                BadgeImageRelativePath = string.Empty,
                LogoImageRelativePath = string.Empty,
                HeaderImageRelativePath = string.Empty,
                MainChatImageRelativePath = string.Empty,
                PublicRoomsImageRelativePath = string.Empty,
                PrivateRoomLoginImageRelativePath = string.Empty,
                PrivateChatImageRelativePath = string.Empty,
                ConferenceImageRelativePath = string.Empty,
                AccountLoginImageRelativePath = string.Empty,
                AccountCreationImageRelativePath = string.Empty,
                SettingsImageRelativePath = string.Empty,
                FriendsImageRelativePath = string.Empty,
                CyanButtonImageRelativePath = string.Empty,
                DiamondButtonImageRelativePath = string.Empty,
                PurpleButtonImageRelativePath = string.Empty,
                RoundedCyanButtonImageRelativePath = string.Empty,
                PurpleCyanButtonImageRelativePath = string.Empty,
                CloseButtonImageRelativePath = string.Empty,
                WindowControlImageRelativePath = string.Empty,

                AccentLabel = "IMPERIAL LUXE • OBSIDIAN GOLD",

                TextPrimary = Color.FromRgb(255, 241, 247),
                TextSecondary = Color.FromRgb(215, 166, 185),

                AccentPrimary = Color.FromRgb(242, 56, 136),
                AccentSecondary = Color.FromRgb(217, 160, 120),

                BorderColor = Color.FromRgb(102, 21, 56),
                BorderHotColor = Color.FromRgb(255, 159, 199),

                InputFallbackColor = Color.FromRgb(20, 10, 16)
            };
        }
    }
}
