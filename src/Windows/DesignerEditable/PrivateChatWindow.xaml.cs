/*
 * Loads its markup and, outside the designer, prepares the skin before the first paint; it adds no
 * other behaviour.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class PrivateChatWindow : Window
    {
        public PrivateChatWindow()
        {
            InitializeComponent();

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }
    }
}
