// Working replacement for the Emoji.Wpf controls this client uses: WPF's own controls, which show emoji as text.
using System.Windows.Documents;

namespace Emoji.Wpf
{
    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }

    public class RichTextBox : System.Windows.Controls.RichTextBox
    {
        /// <summary>
        /// The document's plain text, paragraphs joined by "\r\n". Setting it replaces all of
        /// the document's content; the document itself and its settings stay.
        /// </summary>
        public string Text
        {
            get
            {
                string text = new TextRange(Document.ContentStart, Document.ContentEnd).Text;
                // The last paragraph's closing line break is no part of the text.
                return text.EndsWith("\r\n", System.StringComparison.Ordinal) ? text.Substring(0, text.Length - 2) : text;
            }
            set
            {
                new TextRange(Document.ContentStart, Document.ContentEnd).Text = value ?? string.Empty;
            }
        }
    }
}
