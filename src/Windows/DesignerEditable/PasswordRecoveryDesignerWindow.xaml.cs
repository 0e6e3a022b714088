/*
 * Steps through a three-stage password recovery: 0 requests a code, 1 verifies it and 2 sets the
 * new password. ShowStage clamps the stage, shows the matching panel, highlights its badge, sets
 * the button captions and defers focus to that stage's first input. It also stores the stage for
 * CurrentStage. ResetForNewRequest clears the code and password fields and returns to stage 0, and
 * SetOperationActive locks input during an operation. Escape and the header close button close the
 * window directly, while Enter raises Click on PrimaryButton.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ObneBex.Windows.DesignerEditable {
    public partial class PasswordRecoveryDesignerWindow : Window {
        private int currentStage;

        public PasswordRecoveryDesignerWindow() {
            InitializeComponent();
            // This window calls the skin preparation without a design-mode check.
            RczSkinManager.PrepareWindowForFirstPaint(this);
            currentStage = 0;
            ShowStage(0);
        }

        public int CurrentStage { get { return currentStage; } }

        public void ShowStage(int stage) {
            // Out-of-range values are clamped rather than rejected: -3 becomes 0 and 5 becomes 2.
            currentStage = Math.Max(0, Math.Min(2, stage));

            RequestPanel.Visibility = currentStage == 0 ? Visibility.Visible : Visibility.Collapsed;
            VerifyPanel.Visibility = currentStage == 1 ? Visibility.Visible : Visibility.Collapsed;
            ResetPanel.Visibility = currentStage == 2 ? Visibility.Visible : Visibility.Collapsed;

            ApplyStageBadge(StageOneBadge, currentStage == 0);
            ApplyStageBadge(StageTwoBadge, currentStage == 1);
            ApplyStageBadge(StageThreeBadge, currentStage == 2);

            if (currentStage == 0) {
                PrimaryButton.Content = "SEND RECOVERY CODE";
                SecondaryButton.Content = "BACK TO SIGN IN";
                // ContextIdle lets the newly visible panel finish layout before it receives focus.
                Dispatcher.BeginInvoke(new Action(() => IdentifierTextBox.Focus()), System.Windows.Threading.DispatcherPriority.ContextIdle);
            } else if (currentStage == 1) {
                PrimaryButton.Content = "VERIFY CODE";
                SecondaryButton.Content = "START OVER";
                Dispatcher.BeginInvoke(new Action(() => RecoveryCodeTextBox.Focus()), System.Windows.Threading.DispatcherPriority.ContextIdle);
            } else {
                PrimaryButton.Content = "CHANGE PASSWORD";
                SecondaryButton.Content = "START OVER";
                Dispatcher.BeginInvoke(new Action(() => NewPasswordBox.Focus()), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        public void ResetForNewRequest() {
            // IdentifierTextBox is not cleared, so the entered username or email stays for the
            // next request.
            RecoveryCodeTextBox.Clear();
            NewPasswordBox.Clear();
            ConfirmPasswordBox.Clear();
            InfoText.Text = "Enter your username or verified email address to begin.";
            ShowStage(0);
        }

        /// <summary>
        /// Cancel and the top close button stay enabled, so the window can always be left while a
        /// request runs.
        /// </summary>
        public void SetOperationActive(bool active, string status) {
            bool enabled = !active;
            RequestPanel.IsEnabled = enabled;
            VerifyPanel.IsEnabled = enabled;
            ResetPanel.IsEnabled = enabled;
            PrimaryButton.IsEnabled = enabled;
            SecondaryButton.IsEnabled = enabled;
            CancelButton.IsEnabled = true;
            TopCloseButton.IsEnabled = true;

            // A null, empty or whitespace-only status leaves the current InfoText unchanged.
            if (!string.IsNullOrWhiteSpace(status)) {
                InfoText.Text = status;
            }
        }

        /// <summary>
        /// Each brush lookup can fail independently. When the badge is active but its active brush
        /// is missing, the inactive brush is used. When neither is found, that property keeps its
        /// current value.
        /// </summary>
        private void ApplyStageBadge(Border badge, bool active) {
            if (badge == null) return;
            Brush activeFill = TryFindResource("RczUiAccentSoft") as Brush;
            Brush inactiveFill = TryFindResource("RczMutedSurface") as Brush;
            Brush activeBorder = TryFindResource("RczUiAccent") as Brush;
            Brush inactiveBorder = TryFindResource("RczInputBorder") as Brush;

            if (activeFill != null && active) badge.Background = activeFill;
            else if (inactiveFill != null) badge.Background = inactiveFill;

            if (activeBorder != null && active) badge.BorderBrush = activeBorder;
            else if (inactiveBorder != null) badge.BorderBrush = inactiveBorder;
        }

        private void PasswordRecoveryDesignerWindow_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e == null) return;
            // Escape closes the window even while an operation is active.
            if (e.Key == Key.Escape) {
                e.Handled = true;
                Close();
                return;
            }

            // Enter is marked handled only when PrimaryButton is enabled; otherwise it passes on
            // to the focused control.
            if (e.Key == Key.Return || e.Key == Key.Enter) {
                if (PrimaryButton != null && PrimaryButton.IsEnabled) {
                    e.Handled = true;
                    PrimaryButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            }
        }

        private void TopCloseButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
