/*
 * Holds one skin's settings: its key and names, the theme dictionary path, image paths for
 * windows, panels and buttons, and a set of colours. It has no logic of its own; every property is
 * a plain get/set, with no validation and no defaults beyond the language's. Unset strings are
 * null, and each unset Color is the default struct, with all four channels zero.
 */
using System.Windows;
using System.Windows.Media;

namespace ObneBex
{
    public sealed class RczSkinDefinition
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public string ThemeDictionaryRelativePath { get; set; }
        public string Description { get; set; }
        public string WindowImageRelativePath { get; set; }
        public string PanelImageRelativePath { get; set; }
        public string ButtonImageRelativePath { get; set; }
        public string BadgeImageRelativePath { get; set; }
        public string LogoImageRelativePath { get; set; }
        public string HeaderImageRelativePath { get; set; }
        public string AccentLabel { get; set; }
        /// <summary>
        /// TextPrimary through InputFallbackColor are WPF Color structs; default(Color) has alpha
        /// 0, so an unassigned colour is fully transparent black.
        /// </summary>
        public System.Windows.Media.Color TextPrimary { get; set; }
        public System.Windows.Media.Color TextSecondary { get; set; }
        public System.Windows.Media.Color AccentPrimary { get; set; }
        public System.Windows.Media.Color AccentSecondary { get; set; }
        public System.Windows.Media.Color BorderColor { get; set; }
        public System.Windows.Media.Color BorderHotColor { get; set; }
        public System.Windows.Media.Color InputFallbackColor { get; set; }
        /// <summary>
        /// This flag and ThemePackFolder sit beside the per-window image paths below; nothing in
        /// this class links them or checks them.
        /// </summary>
        public bool IsImagePack { get; set; }
        public string ThemePackFolder { get; set; }
        public string MainChatImageRelativePath { get; set; }
        public string PublicRoomsImageRelativePath { get; set; }
        public string PrivateRoomLoginImageRelativePath { get; set; }
        public string PrivateChatImageRelativePath { get; set; }
        public string ConferenceImageRelativePath { get; set; }
        public string AccountLoginImageRelativePath { get; set; }
        public string AccountCreationImageRelativePath { get; set; }
        public string SettingsImageRelativePath { get; set; }
        public string FriendsImageRelativePath { get; set; }
        public string CyanButtonImageRelativePath { get; set; }
        public string DiamondButtonImageRelativePath { get; set; }
        public string PurpleButtonImageRelativePath { get; set; }
        public string RoundedCyanButtonImageRelativePath { get; set; }
        public string PurpleCyanButtonImageRelativePath { get; set; }
        public string CloseButtonImageRelativePath { get; set; }
        public string WindowControlImageRelativePath { get; set; }
    }
}
