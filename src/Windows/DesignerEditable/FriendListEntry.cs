/*
 * Turns one friend's name and online flag into values a list item can bind to: a status label,
 * status and accent brushes, and an avatar. Colors go through RczSkinManager.AdaptColor, and the
 * avatar comes from ReaperVisualIdentity using the name.
 */
using System.Windows.Media;
using ObneBex.Services;
namespace ObneBex.Windows.DesignerEditable
{
    public sealed class FriendListEntry
    {
        public string Username { get; set; }
        public bool IsOnline { get; set; }

        public string StatusText
        {
            get { return IsOnline ? "Online" : "Offline"; }
        }

        public Brush StatusBrush
        {
            get
            {
                // Each read builds a new brush from the current IsOnline value. Online uses the
                // first color and offline uses the second.
                return new SolidColorBrush(
                    IsOnline
                        ? RczSkinManager.AdaptColor(Color.FromRgb(0x00, 0xDC, 0x5A))
                        : RczSkinManager.AdaptColor(Color.FromRgb(0x5B, 0x65, 0x78)));
            }
        }

        public Brush AccentBrush
        {
            get
            {
                return new SolidColorBrush(
                    IsOnline
                        ? RczSkinManager.AdaptColor(Color.FromRgb(0x00, 0xDC, 0xFF))
                        : RczSkinManager.AdaptColor(Color.FromRgb(0x70, 0x53, 0xD5)));
            }
        }

        public ImageSource AvatarImageSource
        {
            get
            {
                return ReaperVisualIdentity.ResolveAvatarOrBrand(Username);
            }
        }

        public override string ToString()
        {
            // A null Username gives an empty string, so text shown from ToString is never null.
            return Username ?? string.Empty;
        }
    }
}
