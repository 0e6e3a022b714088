/*
 * Shows a window whose body can be replaced through the BodyContent dependency property. Non-null
 * content is placed in BodyHost and shown, and the designer background image is hidden. Null
 * content hides the host and shows the image again. The constructor prepares the skin except when
 * the XAML designer creates the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class KickUserDesignerWindow : Window
    {
        public static readonly DependencyProperty BodyContentProperty =
            DependencyProperty.Register(
                "BodyContent",
                typeof(object),
                typeof(KickUserDesignerWindow),
                new PropertyMetadata(null, OnBodyContentChanged));

        public object BodyContent
        {
            get { return GetValue(BodyContentProperty); }
            set { SetValue(BodyContentProperty, value); }
        }

        private static void OnBodyContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            KickUserDesignerWindow window = (KickUserDesignerWindow)d;
            // This one flag drives opposite visibilities, so when both elements exist exactly one
            // of the image and the host is visible.
            bool hasCustomContent = e.NewValue != null;

            if (window.DesignerBackgroundImage != null)
            {
                window.DesignerBackgroundImage.Visibility =
                    hasCustomContent ? Visibility.Collapsed : Visibility.Visible;
            }

            // A null BodyHost means the named element is not yet assigned, and the value is not
            // forwarded.
            if (window.BodyHost != null)
            {
                window.BodyHost.Content = e.NewValue;
                window.BodyHost.Visibility = hasCustomContent ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public KickUserDesignerWindow()
        {
            InitializeComponent();
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }
    }
}
