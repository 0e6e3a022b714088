/*
 * Runs a modal dialog for three two-factor steps: enrolling an authenticator from a QR code and
 * setup key, verifying a code, and showing newly created recovery codes. Callers choose the step
 * by calling one Configure method before showing the window. Each Configure method sets the shared
 * mode field, fixes the window height, chooses which panel and buttons are visible, and resets the
 * secured flag. After ShowDialog returns, callers read EnteredCode and TrustThisPc. In the
 * recovery step, both Continue and the close button stay blocked until a clipboard copy or a file
 * save succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class CreatorTwoFactorDesignerWindow : Window
    {
        /// <summary>
        /// Selects the current layout. It decides which textbox EnteredCode reads and whether
        /// Escape, Enter and the close button act.
        /// </summary>
        private enum SecurityMode
        {
            Verification,
            Enrollment,
            RecoveryCodes
        }

        /// <summary>
        /// Starts as Verification, so EnteredCode reads the verification box even before any
        /// Configure method runs.
        /// </summary>
        private SecurityMode mode = SecurityMode.Verification;
        /// <summary>
        /// Becomes true only after a successful copy or save, and every Configure method resets it
        /// to false. In RecoveryCodes mode it gates both PrimaryButton_Click and CloseButton_Click.
        /// </summary>
        private bool recoveryCodesSecured;

        public CreatorTwoFactorDesignerWindow()
        {
            InitializeComponent();
            // Skin preparation is skipped when the XAML designer creates the window.
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }

        /// <summary>
        /// Returns the trimmed text of the box that belongs to the current mode, with null Text
        /// treated as empty. For example, " 123456 " becomes "123456". RecoveryCodes mode falls
        /// through to the verification box.
        /// </summary>
        public string EnteredCode
        {
            get
            {
                return mode == SecurityMode.Enrollment
                    ? (EnrollmentCodeTextBox.Text ?? string.Empty).Trim()
                    : (VerificationCodeTextBox.Text ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// An unchecked or indeterminate (null) checkbox yields false. The account Configure
        /// methods hide the checkbox but leave its checked state as it was.
        /// </summary>
        public bool TrustThisPc
        {
            get { return TrustThisPcCheckBox.IsChecked == true; }
        }

        /// <summary>
        /// Sets up the creator enrollment layout: it shows the QR image and grouped key, clears any
        /// earlier code, and shows the trust checkbox pre-checked. A blank errorMessage shows the
        /// expiry text in the neutral colour; any other value shows the message in the adapted pink
        /// colour.
        /// </summary>
        public void ConfigureEnrollment(BitmapSource qrCode, string setupKey, string expiresUtcText, string errorMessage)
        {
            mode = SecurityMode.Enrollment;
            // Height, MinHeight and MaxHeight are set equal so the window cannot be resized in
            // this layout.
            Height = 660;
            MinHeight = 660;
            MaxHeight = 660;
            HeaderTitleText.Text = "CREATOR SECURITY SETUP";
            ModeTitleText.Text = "ENABLE AUTHENTICATOR 2FA";
            InstructionText.Text = "Scan the QR code once, then enter the current 6-digit code to prove the authenticator was enrolled correctly.";
            EnrollmentPanel.Visibility = Visibility.Visible;
            VerificationPanel.Visibility = Visibility.Collapsed;
            RecoveryPanel.Visibility = Visibility.Collapsed;
            QrImage.Source = qrCode;
            // The key is shown in space-separated groups of four; see FormatSetupKey.
            SetupKeyTextBox.Text = FormatSetupKey(setupKey);
            EnrollmentCodeTextBox.Text = string.Empty;
            PrimaryButton.Content = "VERIFY & ENABLE";
            CancelButton.Visibility = Visibility.Visible;
            CopyButton.Visibility = Visibility.Collapsed;
            SaveButton.Visibility = Visibility.Collapsed;
            // This reset keeps a secured state from an earlier recovery step from carrying over.
            recoveryCodesSecured = false;
            PrimaryButton.IsEnabled = true;
            TrustThisPcCheckBox.Visibility = Visibility.Visible;
            TrustThisPcCheckBox.IsChecked = true;
            StatusText.Text = string.IsNullOrWhiteSpace(errorMessage)
                ? "The QR code and setup key are temporary and are not stored by the client. Setup expires " + expiresUtcText + "."
                : errorMessage;
            StatusText.Foreground = string.IsNullOrWhiteSpace(errorMessage)
                ? new SolidColorBrush(Color.FromRgb(175, 196, 204))
                : new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(255, 123, 178)));
        }

        public void ConfigureVerification(string expiresUtcText, string errorMessage)
        {
            mode = SecurityMode.Verification;
            Height = 470;
            MinHeight = 470;
            MaxHeight = 470;
            HeaderTitleText.Text = "CREATOR SECURITY";
            ModeTitleText.Text = "TWO-FACTOR VERIFICATION";
            InstructionText.Text = "Your creator password was accepted by the server. Enter the current authenticator code to unlock creator/admin authority.";
            EnrollmentPanel.Visibility = Visibility.Collapsed;
            VerificationPanel.Visibility = Visibility.Visible;
            RecoveryPanel.Visibility = Visibility.Collapsed;
            VerificationCodeTextBox.Text = string.Empty;
            PrimaryButton.Content = "VERIFY";
            CancelButton.Visibility = Visibility.Visible;
            CopyButton.Visibility = Visibility.Collapsed;
            SaveButton.Visibility = Visibility.Collapsed;
            recoveryCodesSecured = false;
            PrimaryButton.IsEnabled = true;
            TrustThisPcCheckBox.Visibility = Visibility.Visible;
            TrustThisPcCheckBox.IsChecked = true;
            StatusText.Text = string.IsNullOrWhiteSpace(errorMessage)
                ? "This challenge expires " + expiresUtcText + "."
                : errorMessage;
            StatusText.Foreground = string.IsNullOrWhiteSpace(errorMessage)
                ? new SolidColorBrush(Color.FromRgb(175, 196, 204))
                : new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(255, 123, 178)));
        }

        /// <summary>
        /// Lists the codes one per line; a null list gives an empty box. Continue starts disabled,
        /// and only CopyButton_Click or SaveButton_Click enables it. With an empty box both of
        /// those only report that nothing is available, so Continue stays disabled. Cancel and the
        /// trust checkbox are hidden.
        /// </summary>
        public void ConfigureRecoveryCodes(IReadOnlyList<string> codes)
        {
            mode = SecurityMode.RecoveryCodes;
            Height = 620;
            MinHeight = 620;
            MaxHeight = 620;
            HeaderTitleText.Text = "CREATOR SECURITY";
            ModeTitleText.Text = "RECOVERY CODES CREATED";
            InstructionText.Text = "Authenticator 2FA is now enabled. Store these one-time recovery codes somewhere safe before continuing.";
            EnrollmentPanel.Visibility = Visibility.Collapsed;
            VerificationPanel.Visibility = Visibility.Collapsed;
            RecoveryPanel.Visibility = Visibility.Visible;
            RecoveryCodesTextBox.Text = string.Join(Environment.NewLine, codes ?? new string[0]);
            // Selecting all the text and focusing the box leaves the codes highlighted when the
            // window appears.
            RecoveryCodesTextBox.SelectAll();
            RecoveryCodesTextBox.Focus();
            recoveryCodesSecured = false;
            PrimaryButton.Content = "CONTINUE";
            PrimaryButton.IsEnabled = false;
            CancelButton.Visibility = Visibility.Collapsed;
            CopyButton.Visibility = Visibility.Visible;
            SaveButton.Visibility = Visibility.Visible;
            TrustThisPcCheckBox.Visibility = Visibility.Collapsed;
            StatusText.Text = "Use COPY CODES or SAVE TO FILE before continuing. The Continue button unlocks only after one succeeds.";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(175, 196, 204));
        }

        /// <summary>
        /// Uses the same layout as ConfigureEnrollment but with account wording and a hidden trust
        /// checkbox. StatusText.Foreground is not set here, so the status keeps whatever brush it
        /// last had.
        /// </summary>
        public void ConfigureAccountEnrollment(BitmapSource qrCode, string setupKey, string expiresUtcText, string errorMessage)
        {
            mode = SecurityMode.Enrollment;
            Height = 660;
            MinHeight = 660;
            MaxHeight = 660;
            HeaderTitleText.Text = "ACCOUNT SECURITY SETUP";
            ModeTitleText.Text = "ENABLE AUTHENTICATOR 2FA";
            InstructionText.Text = "Two-factor security is optional for user accounts. Scan the QR code, then enter the current 6-digit code to enable it.";
            EnrollmentPanel.Visibility = Visibility.Visible;
            VerificationPanel.Visibility = Visibility.Collapsed;
            RecoveryPanel.Visibility = Visibility.Collapsed;
            QrImage.Source = qrCode;
            SetupKeyTextBox.Text = FormatSetupKey(setupKey);
            EnrollmentCodeTextBox.Text = string.Empty;
            PrimaryButton.Content = "VERIFY & ENABLE";
            CancelButton.Visibility = Visibility.Visible;
            CopyButton.Visibility = Visibility.Collapsed;
            SaveButton.Visibility = Visibility.Collapsed;
            recoveryCodesSecured = false;
            PrimaryButton.IsEnabled = true;
            TrustThisPcCheckBox.Visibility = Visibility.Collapsed;
            StatusText.Text = string.IsNullOrWhiteSpace(errorMessage)
                ? "Setup expires " + expiresUtcText + ". You can turn 2FA off later from Account Options."
                : errorMessage;
        }

        /// <summary>
        /// When disabling is true, the title, instruction and button label switch to the turn-off
        /// wording; otherwise the sign-in wording is used. The trust checkbox is hidden, and the
        /// status brush is left unchanged.
        /// </summary>
        public void ConfigureAccountVerification(string expiresUtcText, string errorMessage, bool disabling)
        {
            mode = SecurityMode.Verification;
            Height = 470;
            MinHeight = 470;
            MaxHeight = 470;
            HeaderTitleText.Text = "ACCOUNT SECURITY";
            ModeTitleText.Text = disabling ? "CONFIRM DISABLE 2FA" : "TWO-FACTOR VERIFICATION";
            InstructionText.Text = disabling
                ? "Enter your current authenticator code or a recovery code to turn off two-factor security."
                : "Your password was accepted. Enter the current authenticator code to finish signing in.";
            EnrollmentPanel.Visibility = Visibility.Collapsed;
            VerificationPanel.Visibility = Visibility.Visible;
            RecoveryPanel.Visibility = Visibility.Collapsed;
            VerificationCodeTextBox.Text = string.Empty;
            PrimaryButton.Content = disabling ? "VERIFY & DISABLE" : "VERIFY";
            CancelButton.Visibility = Visibility.Visible;
            CopyButton.Visibility = Visibility.Collapsed;
            SaveButton.Visibility = Visibility.Collapsed;
            recoveryCodesSecured = false;
            PrimaryButton.IsEnabled = true;
            TrustThisPcCheckBox.Visibility = Visibility.Collapsed;
            StatusText.Text = string.IsNullOrWhiteSpace(errorMessage)
                ? "This security challenge expires " + expiresUtcText + "."
                : errorMessage;
        }

        /// <summary>
        /// Matches ConfigureRecoveryCodes with account wording. It applies the same Continue gate,
        /// and the status brush is left unchanged.
        /// </summary>
        public void ConfigureAccountRecoveryCodes(IReadOnlyList<string> codes)
        {
            mode = SecurityMode.RecoveryCodes;
            Height = 620;
            MinHeight = 620;
            MaxHeight = 620;
            HeaderTitleText.Text = "ACCOUNT SECURITY";
            ModeTitleText.Text = "RECOVERY CODES CREATED";
            InstructionText.Text = "Authenticator 2FA is now enabled for your account. Store these one-time recovery codes somewhere safe.";
            EnrollmentPanel.Visibility = Visibility.Collapsed;
            VerificationPanel.Visibility = Visibility.Collapsed;
            RecoveryPanel.Visibility = Visibility.Visible;
            RecoveryCodesTextBox.Text = string.Join(Environment.NewLine, codes ?? new string[0]);
            RecoveryCodesTextBox.SelectAll();
            RecoveryCodesTextBox.Focus();
            recoveryCodesSecured = false;
            PrimaryButton.Content = "CONTINUE";
            PrimaryButton.IsEnabled = false;
            CancelButton.Visibility = Visibility.Collapsed;
            CopyButton.Visibility = Visibility.Visible;
            SaveButton.Visibility = Visibility.Visible;
            TrustThisPcCheckBox.Visibility = Visibility.Collapsed;
            StatusText.Text = "Use COPY CODES or SAVE TO FILE before continuing. The Continue button unlocks only after one succeeds.";
        }

        /// <summary>
        /// Two guards run before the dialog closes with true. In recovery mode the codes must
        /// already be secured; in the other modes EnteredCode must be non-blank. If either guard
        /// fails, a pink message appears and the dialog stays open. The code's format is not
        /// checked, so any non-blank text passes. The Enter key also reaches this method through
        /// Window_PreviewKeyDown.
        /// </summary>
        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (mode == SecurityMode.RecoveryCodes && !recoveryCodesSecured)
            {
                StatusText.Text = "Copy the recovery codes or save them to a file before continuing.";
                StatusText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(255, 123, 178)));
                return;
            }

            if (mode != SecurityMode.RecoveryCodes && string.IsNullOrWhiteSpace(EnteredCode))
            {
                StatusText.Text = "Enter the authenticator or recovery code first.";
                StatusText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(255, 123, 178)));
                return;
            }

            // This value becomes the result that ShowDialog returns to the caller.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// This handles the title-bar close button. In recovery mode it refuses until the codes are
        /// secured and then returns true. In the other modes it returns false, as Cancel does.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (mode == SecurityMode.RecoveryCodes && !recoveryCodesSecured)
            {
                StatusText.Text = "Recovery codes have not been copied or saved yet.";
                StatusText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(255, 123, 178)));
                return;
            }
            DialogResult = mode == SecurityMode.RecoveryCodes;
            Close();
        }

        /// <summary>
        /// This async void handler retries the clipboard up to five times, waiting 75 ms after each
        /// failure, because Clipboard.SetDataObject throws when another process holds the
        /// clipboard. If every attempt fails, about 375 ms of delays pass before the failure
        /// message appears. Success sets the secured flag and enables Continue.
        /// </summary>
        private async void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            string value = RecoveryCodesTextBox.Text ?? string.Empty;
            // A blank box only shows a message: the colour is unchanged and Continue stays as it
            // was.
            if (string.IsNullOrWhiteSpace(value))
            {
                StatusText.Text = "No recovery codes are available to copy.";
                return;
            }

            Exception lastError = null;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Passing true asks Windows to keep the text on the clipboard after this
                    // application exits.
                    Clipboard.SetDataObject(value, true);
                    recoveryCodesSecured = true;
                    PrimaryButton.IsEnabled = true;
                    RecoveryCodesTextBox.SelectAll();
                    StatusText.Text = "Recovery codes copied to the Windows clipboard. Paste them into a secure location, then press Continue.";
                    StatusText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(124, 246, 255)));
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    await Task.Delay(75);
                }
            }

            StatusText.Text = "Windows could not access the clipboard. Use SAVE TO FILE instead.";
            StatusText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(255, 123, 178)));
        }

        /// <summary>
        /// The file name prefix comes from the header text: creator headers contain "CREATOR" and
        /// account headers do not. The dialog starts in the Documents folder. Cancelling changes
        /// nothing but the message. On success, the file holds a title line, a save timestamp, the
        /// codes and a footer, and the secured flag is set. Any exception from the dialog or the
        /// write is caught and shown as a pink message.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string value = RecoveryCodesTextBox.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                StatusText.Text = "No recovery codes are available to save.";
                return;
            }

            try
            {
                string prefix = HeaderTitleText.Text != null && HeaderTitleText.Text.IndexOf("CREATOR", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "RCZ-Creator-Recovery-Codes"
                    : "RCZ-Account-Recovery-Codes";
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.Title = "Save Recovery Codes";
                dialog.Filter = "Text File (*.txt)|*.txt";
                dialog.DefaultExt = ".txt";
                dialog.AddExtension = true;
                // The default name is the prefix, a dash, local time formatted as yyyyMMdd-HHmmss,
                // and ".txt".
                dialog.FileName = prefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
                // SpecialFolder.Personal resolves to the user's Documents folder.
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // ShowDialog returns false or null when the user cancels; only true continues.
                bool? result = dialog.ShowDialog(this);
                if (result != true)
                {
                    StatusText.Text = "Save cancelled. Your recovery codes are still visible.";
                    return;
                }

                string content =
                    "REAPERS CHAT ZONE - RECOVERY CODES" + Environment.NewLine +
                    "Saved: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + Environment.NewLine +
                    value + Environment.NewLine + Environment.NewLine +
                    "Each recovery code is one-time use. Keep this file private.";

                // WriteAllText creates the file or replaces an existing one at that path.
                File.WriteAllText(dialog.FileName, content);
                recoveryCodesSecured = true;
                PrimaryButton.IsEnabled = true;
                StatusText.Text = "Recovery codes saved successfully to: " + dialog.FileName;
                StatusText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(124, 246, 255)));
            }
            catch (Exception)
            {
                StatusText.Text = "The recovery-code file could not be saved. Try COPY CODES or choose another location.";
                StatusText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(255, 123, 178)));
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so this check guards the call.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Escape cancels and Enter runs the primary action. Both keys are ignored in recovery
        /// mode, so the codes step cannot be dismissed or passed from the keyboard. Setting Handled
        /// stops further handling of the key.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && mode != SecurityMode.RecoveryCodes)
            {
                DialogResult = false;
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Return && mode != SecurityMode.RecoveryCodes)
            {
                PrimaryButton_Click(PrimaryButton, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// The method removes spaces, trims, uppercases, then splits the result into four-character
        /// groups joined by single spaces; the last group may be shorter. For example, "abcd efgh
        /// ij" becomes "ABCDEFGHIJ", then "ABCD EFGH IJ". Null gives an empty string. Keys of four
        /// or fewer characters are returned after normalizing, with no grouping.
        /// </summary>
        private static string FormatSetupKey(string value)
        {
            value = (value ?? string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
            if (value.Length <= 4)
            {
                return value;
            }

            List<string> pieces = new List<string>();
            for (int position = 0; position < value.Length; position += 4)
            {
                pieces.Add(value.Substring(position, Math.Min(4, value.Length - position)));
            }
            return string.Join(" ", pieces.ToArray());
        }
    }
}
