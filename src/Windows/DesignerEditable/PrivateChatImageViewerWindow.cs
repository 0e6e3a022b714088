namespace ObneBex
{
    /// <summary>
    /// The full-size image viewer opened from a private chat transcript. The designer-built
    /// ImageViewerDesignerWindow already carries the source URL, loading, image, failure and
    /// open-link members the private chat window drives, so this type only names it for that use.
    /// </summary>
    public sealed class PrivateChatImageViewerWindow : ObneBex.Windows.DesignerEditable.ImageViewerDesignerWindow
    {
    }
}
