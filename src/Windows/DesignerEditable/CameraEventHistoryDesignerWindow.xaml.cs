/*
 * Builds a camera event history window whose body is either background art or content supplied
 * through the BodyContent dependency property. Outside the designer the window is handed to
 * RczSkinManager.PrepareWindowForFirstPaint after its XAML loads. Each change of BodyContent runs
 * OnBodyContentChanged, which keeps exactly one of the two elements visible.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class CameraEventHistoryDesignerWindow : Window
    {
        public CameraEventHistoryDesignerWindow()
        {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }

        /// <summary>
        /// Since the default is null and the callback skips the default value, the initial state is
        /// whatever the XAML sets.
        /// </summary>
        public static readonly DependencyProperty BodyContentProperty =
            DependencyProperty.Register(
                nameof(BodyContent),
                typeof(object),
                typeof(CameraEventHistoryDesignerWindow),
                new PropertyMetadata(null, OnBodyContentChanged));

        public object BodyContent
        {
            get => GetValue(BodyContentProperty);
            set => SetValue(BodyContentProperty, value);
        }

        private static void OnBodyContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CameraEventHistoryDesignerWindow window = (CameraEventHistoryDesignerWindow)d;
            // A null value means no hosted content.
            bool hasContent = e.NewValue != null;

            if (window.DesignerBackgroundImage != null)
            {
                // The image is collapsed while content is present so it takes no layout space.
                window.DesignerBackgroundImage.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
            }

            if (window.BodyHost != null)
            {
                // Content goes in before visibility so the host never shows stale content.
                window.BodyHost.Content = e.NewValue;
                window.BodyHost.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
