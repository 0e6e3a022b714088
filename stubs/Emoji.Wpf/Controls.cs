// Working replacement for the Emoji.Wpf controls this client uses: WPF's own controls, which show emoji as text.
namespace Emoji.Wpf
{
    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }

    public class RichTextBox : System.Windows.Controls.RichTextBox
    {
    }
}
