using System.ComponentModel;
using System.Windows;

namespace ObneBex.Windows.DesignerEditable
{
    /// <summary>
    /// Asks the user to accept the Fight Room disclaimer before joining a fight room. The caller
    /// treats entry as accepted only when ShowDialog returns true and Accepted is set.
    /// </summary>
    public partial class FightRoomDisclaimerDesignerWindow : Window
    {
        private string fightRoomName = string.Empty;
        private string disclaimerVersion = string.Empty;

        public FightRoomDisclaimerDesignerWindow()
        {
            InitializeComponent();

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }

            // Accept is only possible once the acknowledgement box is ticked.
            AcknowledgeCheckBox.Checked += (s, e) => AcceptButton.IsEnabled = true;
            AcknowledgeCheckBox.Unchecked += (s, e) => AcceptButton.IsEnabled = false;
            AcceptButton.Click += AcceptButton_Click;
            DeclineButton.Click += DeclineButton_Click;
        }

        /// <summary>
        /// True only after the user pressed Accept with the acknowledgement ticked.
        /// </summary>
        public bool Accepted { get; private set; }

        public string FightRoomName
        {
            get { return fightRoomName; }
            set
            {
                fightRoomName = value ?? string.Empty;
                FightRoomTitleText.Text = string.IsNullOrWhiteSpace(fightRoomName)
                    ? "FIGHT ROOM"
                    : "FIGHT ROOM · " + fightRoomName.Trim();
            }
        }

        public string DisclaimerVersion
        {
            get { return disclaimerVersion; }
            set
            {
                disclaimerVersion = value ?? string.Empty;
                DisclaimerVersionText.Text = string.IsNullOrWhiteSpace(disclaimerVersion)
                    ? string.Empty
                    : "Disclaimer version " + disclaimerVersion.Trim();
            }
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            if (AcknowledgeCheckBox.IsChecked != true)
            {
                return;
            }

            Accepted = true;
            DialogResult = true;
        }

        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            DialogResult = false;
        }
    }
}
