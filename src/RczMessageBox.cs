using System.Windows;

namespace ObneBex
{
    /// <summary>
    /// The client's message box. Every prompt goes through here, so one place decides how they
    /// are shown; it hands on to the WPF message box. A null owner shows the box without one.
    /// </summary>
    internal static class RczMessageBox
    {
        public static MessageBoxResult Show(
            string messageBoxText,
            string caption = "",
            MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            return MessageBox.Show(messageBoxText ?? string.Empty, caption ?? string.Empty, button, icon, defaultResult);
        }

        public static MessageBoxResult Show(
            Window owner,
            string messageBoxText,
            string caption = "",
            MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            if (owner == null)
            {
                return Show(messageBoxText, caption, button, icon, defaultResult);
            }

            return MessageBox.Show(owner, messageBoxText ?? string.Empty, caption ?? string.Empty, button, icon, defaultResult);
        }
    }
}
