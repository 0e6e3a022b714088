/*
 * Builds a dashboard window that can host arbitrary content in place of its background art. At run
 * time it passes itself to RczSkinManager.PrepareWindowForFirstPaint. Setting the BodyContent
 * dependency property runs OnBodyContentChanged, which fills BodyHost and toggles between the host
 * and DesignerBackgroundImage.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.VisualBasic;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class AdminDashboardDesignerWindow : Window
    {
        public AdminDashboardDesignerWindow()
        {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }

        /// <summary>
        /// The callback does not run for the default null, so the starting visibility of both
        /// elements comes from the XAML.
        /// </summary>
        public static readonly DependencyProperty BodyContentProperty =
            DependencyProperty.Register(
                nameof(BodyContent),
                typeof(object),
                typeof(AdminDashboardDesignerWindow),
                new PropertyMetadata(null, OnBodyContentChanged));

        public object BodyContent
        {
            get => GetValue(BodyContentProperty);
            set => SetValue(BodyContentProperty, value);
        }

        private static void OnBodyContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AdminDashboardDesignerWindow window = (AdminDashboardDesignerWindow)d;
            // Any non-null object counts as content; setting null switches back to the background
            // image.
            bool hasContent = e.NewValue != null;

            // Hosted content replaces the background art.
            if (window.DesignerBackgroundImage != null)
            {
                window.DesignerBackgroundImage.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
            }

            // If BodyHost is null, the value still stays in the property but is not shown.
            if (window.BodyHost != null)
            {
                // Assigning null here also drops the previously hosted content from the host.
                window.BodyHost.Content = e.NewValue;
                window.BodyHost.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
