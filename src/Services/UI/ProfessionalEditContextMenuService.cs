/*
 * Gives each TextBoxBase and PasswordBox a default editing context menu by registering class-level
 * Loaded handlers once per process. A handler leaves any control that already has a ContextMenu
 * alone, so menus set elsewhere take precedence, and a control keeps its generated menu across
 * reloads. Each menu is built for its own control, with every item's CommandTarget fixed to that
 * control, and takes named application styles when those resources are found. Controls loaded
 * before Initialize runs get a menu only when they raise Loaded again.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ObneBex.Services.UI
{
    internal static class ProfessionalEditContextMenuService
    {
        /// <summary>
        /// 0 until Initialize first runs, then 1; changed only through Interlocked.
        /// </summary>
        private static int initialized;

        public static void Initialize()
        {
            // Exchange returns the previous value. Only the first caller sees 0 and registers;
            // later or concurrent callers see 1 and return.
            if (Interlocked.Exchange(ref initialized, 1) != 0)
                return;

            // The final true argument makes the handler run even when another handler has already
            // marked Loaded as handled.
            EventManager.RegisterClassHandler(
                typeof(TextBoxBase),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(TextBoxBase_Loaded),
                true);

            EventManager.RegisterClassHandler(
                typeof(PasswordBox),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(PasswordBox_Loaded),
                true);
        }

        private static void TextBoxBase_Loaded(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBoxBase;
            // The null check keeps a menu assigned in XAML or code, and skips rebuilding on later
            // Loaded events.
            if (textBox == null || textBox.ContextMenu != null)
                return;

            textBox.ContextMenu = CreateTextEditingMenu(textBox);
        }

        private static void PasswordBox_Loaded(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            if (passwordBox == null || passwordBox.ContextMenu != null)
                return;

            passwordBox.ContextMenu = CreatePasswordEditingMenu(passwordBox);
        }

        /// <summary>
        /// Fixing CommandTarget sends each command to this control rather than to whichever element
        /// has focus. Whether an item is enabled follows that control's CanExecute.
        /// </summary>
        private static ContextMenu CreateTextEditingMenu(IInputElement commandTarget)
        {
            ContextMenu menu = CreateProfessionalMenu();
            menu.Items.Add(CreateCommandItem("Undo", ApplicationCommands.Undo, commandTarget, "Ctrl+Z"));
            menu.Items.Add(CreateCommandItem("Redo", ApplicationCommands.Redo, commandTarget, "Ctrl+Y"));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateCommandItem("Cut", ApplicationCommands.Cut, commandTarget, "Ctrl+X"));
            menu.Items.Add(CreateCommandItem("Copy", ApplicationCommands.Copy, commandTarget, "Ctrl+C"));
            menu.Items.Add(CreateCommandItem("Paste", ApplicationCommands.Paste, commandTarget, "Ctrl+V"));
            menu.Items.Add(CreateCommandItem("Delete", ApplicationCommands.Delete, commandTarget, "Del"));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateCommandItem("Select All", ApplicationCommands.SelectAll, commandTarget, "Ctrl+A"));
            return menu;
        }

        /// <summary>
        /// The password menu offers only Paste and Select All.
        /// </summary>
        private static ContextMenu CreatePasswordEditingMenu(IInputElement commandTarget)
        {
            ContextMenu menu = CreateProfessionalMenu();
            menu.Items.Add(CreateCommandItem("Paste", ApplicationCommands.Paste, commandTarget, "Ctrl+V"));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateCommandItem("Select All", ApplicationCommands.SelectAll, commandTarget, "Ctrl+A"));
            return menu;
        }

        /// <summary>
        /// If there is no current Application or the style is not found, the menu stays unstyled.
        /// Exceptions from the lookup are logged and the menu is still returned.
        /// </summary>
        private static ContextMenu CreateProfessionalMenu()
        {
            var menu = new ContextMenu();

            try
            {
                var style = Application.Current?.TryFindResource("RczProfessionalContextMenuStyle") as Style;
                if (style != null)
                    menu.Style = style;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Professional edit ContextMenu style lookup failed.", ex);
            }

            return menu;
        }

        private static MenuItem CreateCommandItem(
            string header,
            RoutedUICommand command,
            IInputElement commandTarget,
            string inputGestureText)
        {
            // InputGestureText only displays the shortcut next to the item; it binds no keys.
            var item = new MenuItem
            {
                Header = header,
                Command = command,
                CommandTarget = commandTarget,
                InputGestureText = inputGestureText
            };

            // Looked up again for every item, with the same fallback: a missing style leaves the
            // default look, and a failure is logged.
            try
            {
                var style = Application.Current?.TryFindResource("RczProfessionalMenuItemStyle") as Style;
                if (style != null)
                    item.Style = style;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Professional edit MenuItem style lookup failed.", ex);
            }

            return item;
        }
    }
}
