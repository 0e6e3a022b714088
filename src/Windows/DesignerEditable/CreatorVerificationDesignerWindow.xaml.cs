/*
 * Shows a modal frame whose body is supplied through the BodyContent dependency property. The
 * change callback forwards each new value into BodyHost and collapses the host when the value is
 * null. The title bar drags the window, and the close button ends the dialog with false.
 */
using System.Windows;
using System.Windows.Input;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class CreatorVerificationDesignerWindow : Window
    {
        /// <summary>
        /// The default is null, and OnBodyContentChanged runs on every change, including values set
        /// in XAML.
        /// </summary>
        public static readonly DependencyProperty BodyContentProperty =
            DependencyProperty.Register(
                "BodyContent",
                typeof(object),
                typeof(CreatorVerificationDesignerWindow),
                new PropertyMetadata(null, OnBodyContentChanged));

        public object BodyContent
        {
            get { return GetValue(BodyContentProperty); }
            set { SetValue(BodyContentProperty, value); }
        }

        private static void OnBodyContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CreatorVerificationDesignerWindow window = (CreatorVerificationDesignerWindow)d;
            // This guards a change that arrives before the named BodyHost field is assigned; such
            // a value is not forwarded.
            if (window.BodyHost != null)
            {
                window.BodyHost.Content = e.NewValue;
                window.BodyHost.Visibility = e.NewValue != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public CreatorVerificationDesignerWindow()
        {
            InitializeComponent();
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
