/*
 * Builds a camera test guide window with a body that shows either background art or content set
 * through BodyContent. The window goes through RczSkinManager.PrepareWindowForFirstPaint only
 * outside the designer. OnBodyContentChanged runs on every change of BodyContent and moves the
 * value into BodyHost while flipping the visibility of the host and DesignerBackgroundImage.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class CameraTestGuideDesignerWindow : Window
    {
        public CameraTestGuideDesignerWindow()
        {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }

        /// <summary>
        /// Because the callback ignores the null default, the XAML supplies the starting
        /// visibility.
        /// </summary>
        public static readonly DependencyProperty BodyContentProperty =
            DependencyProperty.Register(
                nameof(BodyContent),
                typeof(object),
                typeof(CameraTestGuideDesignerWindow),
                new PropertyMetadata(null, OnBodyContentChanged));

        public object BodyContent
        {
            get => GetValue(BodyContentProperty);
            set => SetValue(BodyContentProperty, value);
        }

        private static void OnBodyContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CameraTestGuideDesignerWindow window = (CameraTestGuideDesignerWindow)d;
            // Any non-null value, of any type, is treated as content.
            bool hasContent = e.NewValue != null;

            if (window.DesignerBackgroundImage != null)
            {
                window.DesignerBackgroundImage.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
            }

            if (window.BodyHost != null)
            {
                // When the value is null the host is emptied as well as collapsed.
                window.BodyHost.Content = e.NewValue;
                window.BodyHost.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
