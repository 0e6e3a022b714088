/*
 * Builds a camera participant roster window that switches between background art and hosted
 * content. After loading XAML, and only at run time, it calls
 * RczSkinManager.PrepareWindowForFirstPaint. Assigning BodyContent triggers OnBodyContentChanged,
 * which puts the value into BodyHost and shows either that host or DesignerBackgroundImage, never
 * both.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class CameraParticipantRosterDesignerWindow : Window
    {
        public CameraParticipantRosterDesignerWindow()
        {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }

        /// <summary>
        /// No callback fires for the null default, so the XAML decides the first visible element.
        /// </summary>
        public static readonly DependencyProperty BodyContentProperty =
            DependencyProperty.Register(
                nameof(BodyContent),
                typeof(object),
                typeof(CameraParticipantRosterDesignerWindow),
                new PropertyMetadata(null, OnBodyContentChanged));

        public object BodyContent
        {
            get => GetValue(BodyContentProperty);
            set => SetValue(BodyContentProperty, value);
        }

        private static void OnBodyContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CameraParticipantRosterDesignerWindow window = (CameraParticipantRosterDesignerWindow)d;
            // Setting BodyContent back to null restores the background image and collapses the
            // host.
            bool hasContent = e.NewValue != null;

            if (window.DesignerBackgroundImage != null)
            {
                window.DesignerBackgroundImage.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
            }

            // Each element is checked separately, so one missing element does not stop the other
            // from updating.
            if (window.BodyHost != null)
            {
                window.BodyHost.Content = e.NewValue;
                window.BodyHost.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
