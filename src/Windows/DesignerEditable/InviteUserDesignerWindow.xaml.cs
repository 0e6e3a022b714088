/*
 * Hosts an optional body supplied through the BodyContent dependency property: a non-null value is
 * shown in BodyHost and hides the designer background image, and null reverses that. Skin
 * preparation runs only outside design mode, so the designer preview renders without it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class InviteUserDesignerWindow : Window
    {
        public static readonly DependencyProperty BodyContentProperty =
            DependencyProperty.Register(
                nameof(BodyContent),
                typeof(object),
                typeof(InviteUserDesignerWindow),
                new PropertyMetadata(null, OnBodyContentChanged));

        public object BodyContent
        {
            get => GetValue(BodyContentProperty);
            set => SetValue(BodyContentProperty, value);
        }

        private static void OnBodyContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            InviteUserDesignerWindow window = (InviteUserDesignerWindow)d;
            bool hasContent = e.NewValue != null;

            // Each named element is checked for null, so a change that arrives while one is unset
            // skips that element without throwing; nothing reapplies the change later.
            if (window.DesignerBackgroundImage != null)
            {
                window.DesignerBackgroundImage.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
            }

            if (window.BodyHost != null)
            {
                window.BodyHost.Content = e.NewValue;
                window.BodyHost.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public InviteUserDesignerWindow()
        {
            InitializeComponent();

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }
    }
}
