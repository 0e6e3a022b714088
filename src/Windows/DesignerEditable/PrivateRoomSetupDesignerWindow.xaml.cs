using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace ObneBex.Windows.DesignerEditable
{
    /// <summary>
    /// Room name and password form for creating or joining a password-protected private room.
    /// The window only collects the values; the owner validates them and performs the join from
    /// CreateRequestedAsync.
    /// </summary>
    public partial class PrivateRoomSetupDesignerWindow : Window
    {
        public PrivateRoomSetupDesignerWindow()
        {
            InitializeComponent();

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }

            CreateRoomButton.Click += CreateRoomButton_Click;
            CancelRoomButton.Click += (s, e) => Close();
        }

        /// <summary>
        /// Raised when the user presses the create button; the handler may run asynchronously and
        /// closes the window itself when the join succeeds.
        /// </summary>
        public event Func<Task> CreateRequestedAsync;

        public string RequestedRoomName
        {
            get { return (RoomNameTextBox.Text ?? string.Empty).Trim(); }
        }

        public string RequestedPassword
        {
            get { return RoomPasswordBox.Password ?? string.Empty; }
        }

        /// <summary>
        /// Shows a status line under the form. An error is shown in red; while busy the create
        /// button is disabled so the request cannot be sent twice.
        /// </summary>
        public void SetValidationMessage(string message, bool isError, bool isBusy)
        {
            ValidationMessageText.Text = message ?? string.Empty;
            ValidationMessageText.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B))
                : new SolidColorBrush(Color.FromRgb(0xAF, 0xC4, 0xCC));
            CreateRoomButton.IsEnabled = !isBusy;
        }

        private async void CreateRoomButton_Click(object sender, RoutedEventArgs e)
        {
            Func<Task> handler = CreateRequestedAsync;
            if (handler == null)
            {
                return;
            }

            try
            {
                await handler();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private room setup request failed.", ex);
                if (IsLoaded)
                {
                    SetValidationMessage("Private room request failed: " + ex.Message, true, false);
                }
            }
        }
    }
}
