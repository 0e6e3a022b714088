/*
 * Hosts three account panels (sign-in, create-account and email verification) in one window, and
 * ShowMode makes exactly one of them visible for modes 0 to 2, setting titles, captions and
 * deferred focus for each. Create-account mode is gated by accountCreationUnlocked, which only
 * SetAccountCreationUnlocked changes; until then ShowMode falls back to sign-in. The window is
 * sized in the constructor and again on Loaded by scaling an 820x654 design down to the work area,
 * and every ShowMode call re-forces the input styling first. Escape, Enter and the header close
 * button raise Click on CancelButton or PrimaryButton, so whatever handlers are attached to those
 * buttons decide what happens.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ObneBex.Windows.DesignerEditable {
    public partial class AccountDesignerWindow : Window {
        /// <summary>
        /// Stays false until SetAccountCreationUnlocked(true); while false, ShowMode turns a
        /// request for mode 1 into mode 0.
        /// </summary>
        private bool accountCreationUnlocked;

        /// <summary>
        /// Unlocking only enables the create panel and does not show it; ShowMode(1) does that.
        /// Locking also collapses it, so an open create form disappears at once.
        /// </summary>
        public void SetAccountCreationUnlocked(bool unlocked) {
            accountCreationUnlocked = unlocked;
            if (CreateAccountPanel != null) {
                CreateAccountPanel.IsEnabled = unlocked;
                if (!unlocked) {
                    CreateAccountPanel.Visibility = Visibility.Collapsed;
                }
            }
        }

        public AccountDesignerWindow() {
            InitializeComponent();
            // Skipped in the XAML designer, so the designer renders the window without the skin
            // preparation.
            if (!DesignerProperties.GetIsInDesignMode(this)) {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
            // Fitted here so the first layout pass already uses the scaled size.
            FitWindowInsideWorkingArea();
        }
        private void AccountDesignerWindow_Loaded(object sender, RoutedEventArgs e) {
            // Sizing and input styling are applied again once the window has loaded.
            FitWindowInsideWorkingArea();
            EnsureAccountInputsVisible();
        }

        private void FitWindowInsideWorkingArea() {
            Rect workArea = SystemParameters.WorkArea;
            // Each limit is the work area minus a 24px margin, but never below 320, so on a very
            // small screen the window can still be larger than the work area.
            double maxWidth = Math.Max(320.0, workArea.Width - 24.0);
            double maxHeight = Math.Max(320.0, workArea.Height - 24.0);
            const double designWidth = 820.0;
            const double designHeight = 654.0;

            // The same factor is used for both axes, which keeps the aspect ratio, and it is
            // capped at 1 so the window never grows past the design size. Example: a 700x900 work
            // area gives limits of 676x876, so the scale is min(676/820, 876/654) ≈ 0.824, width ≈
            // 676 and height floor(539.1) = 539.
            double fitScale = Math.Min(1.0, Math.Min(maxWidth / designWidth, maxHeight / designHeight));

            // Zeroed because WPF lets MinWidth and MinHeight win over Width and MaxWidth, so a
            // larger minimum from the XAML would undo the fit.
            MinWidth = 0;
            MinHeight = 0;
            MaxWidth = maxWidth;
            MaxHeight = maxHeight;
            Width = Math.Max(1.0, Math.Floor(designWidth * fitScale));
            Height = Math.Max(1.0, Math.Floor(designHeight * fitScale));
        }

        private void EnsureAccountInputsVisible() {
            // A resource whose key is missing, or which is not a Brush, gives null, and a fallback
            // brush is built instead. Each brush instance is shared by all nine inputs.
            Brush inputSurface = TryFindResource("RczInputSurface") as Brush ?? new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(5, 16, 7)));
            Brush textPrimary = TryFindResource("RczTextPrimary") as Brush ?? new SolidColorBrush(Color.FromRgb(245, 255, 233));
            Brush uiAccent = TryFindResource("RczUiAccent") as Brush ?? new SolidColorBrush(RczSkinManager.CurrentUiAccentColor);

            // A box missing from the layout gives a null entry here, and the loop skips it.
            TextBox[] textBoxes = new TextBox[] {
                LoginUsernameTextBox,
                CreateUsernameTextBox,
                CreateEmailTextBox,
                VerifyUsernameTextBox,
                VerifyEmailTextBox,
                VerificationCodeTextBox
            };

            foreach (TextBox textBox in textBoxes) {
                if (textBox == null) {
                    continue;
                }
                textBox.Visibility = Visibility.Visible;
                textBox.Opacity = 1;
                // This enables the box itself, but a panel disabled by SetOperationActive still
                // keeps its children disabled, because WPF's IsEnabled inherits from the parent.
                textBox.IsEnabled = true;
                textBox.IsHitTestVisible = true;
                textBox.Focusable = true;
                textBox.Background = inputSurface;
                textBox.Foreground = textPrimary;
                textBox.FontWeight = FontWeights.Normal;
                TextOptions.SetTextRenderingMode(textBox, TextRenderingMode.Auto);
                textBox.OpacityMask = null;
                textBox.Effect = null;
                textBox.CaretBrush = uiAccent;
                textBox.BorderBrush = uiAccent;
                textBox.BorderThickness = new Thickness(1.5);
                // A high Z-index draws the box above lower-indexed siblings in the same panel, so
                // overlapping decoration cannot cover it.
                Panel.SetZIndex(textBox, 1000);
            }

            PasswordBox[] passwordBoxes = new PasswordBox[] {
                LoginPasswordBox,
                CreatePasswordBox,
                ConfirmPasswordBox
            };

            // Password boxes get the same treatment as the text boxes above.
            foreach (PasswordBox passwordBox in passwordBoxes) {
                if (passwordBox == null) {
                    continue;
                }
                passwordBox.Visibility = Visibility.Visible;
                passwordBox.Opacity = 1;
                passwordBox.IsEnabled = true;
                passwordBox.IsHitTestVisible = true;
                passwordBox.Focusable = true;
                passwordBox.Background = inputSurface;
                passwordBox.Foreground = textPrimary;
                passwordBox.FontWeight = FontWeights.Normal;
                TextOptions.SetTextRenderingMode(passwordBox, TextRenderingMode.Auto);
                passwordBox.OpacityMask = null;
                passwordBox.Effect = null;
                passwordBox.CaretBrush = uiAccent;
                passwordBox.BorderBrush = uiAccent;
                passwordBox.BorderThickness = new Thickness(1.5);
                Panel.SetZIndex(passwordBox, 1000);
            }
        }

        private void HeaderBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Only a left-button press starts a drag.
            if (e == null || e.ChangedButton != MouseButton.Left) {
                return;
            }

            // DragMove throws if the left button is no longer down when it runs, for example after
            // a very quick click, so the exception is swallowed.
            try {
                DragMove();
            }
            catch {
            }
        }

        private void TopCloseButton_Click(object sender, RoutedEventArgs e) {
            // Closing goes through CancelButton so its click logic runs. The window closes
            // directly only when CancelButton is missing or disabled.
            if (CancelButton != null && CancelButton.IsEnabled) {
                CancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            else {
                Close();
            }
        }

        private void AccountDesignerWindow_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e == null) {
                return;
            }

            if (e.Key == Key.Escape) {
                // Escape is marked handled even when CancelButton is disabled, so it never reaches
                // other handlers. Unlike the close button, it does not fall back to Close.
                e.Handled = true;

                if (CancelButton != null && CancelButton.IsEnabled) {
                    CancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }

                return;
            }

            if (e.Key == Key.Return || e.Key == Key.Enter) {
                // Enter is consumed even when PrimaryButton is disabled, so focused inputs never
                // receive it.
                e.Handled = true;

                if (PrimaryButton != null && PrimaryButton.IsEnabled) {
                    PrimaryButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            }
        }

        /// <summary>
        /// Disabling the three panels disables every input inside them, and their Visibility is
        /// left as it is.
        /// </summary>
        public void SetOperationActive(bool active) {
            bool allowInput = !active;

            if (LoginPanel != null) {
                LoginPanel.IsEnabled = allowInput;
            }

            if (CreateAccountPanel != null) {
                CreateAccountPanel.IsEnabled = allowInput;
            }

            if (VerificationPanel != null) {
                VerificationPanel.IsEnabled = allowInput;
            }

            if (PrimaryButton != null) {
                PrimaryButton.IsEnabled = allowInput;
            }

            if (SecondaryButton != null) {
                SecondaryButton.IsEnabled = allowInput;
            }

            if (CancelButton != null) {
                // Cancel is always re-enabled, so an operation in progress can still be cancelled,
                // even if something disabled it earlier.
                CancelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Any value other than 0 or 1 takes the verification branch for texts and focus, but only
        /// 2 makes the verification panel visible; other values leave all three panels collapsed.
        /// </summary>
        public void ShowMode(int mode) {
            EnsureAccountInputsVisible();

            if (mode == 1 && !accountCreationUnlocked) {
                mode = 0;
            }

            LoginPanel.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
            CreateAccountPanel.Visibility = mode == 1 ? Visibility.Visible : Visibility.Collapsed;
            VerificationPanel.Visibility = mode == 2 ? Visibility.Visible : Visibility.Collapsed;

            if (mode == 0) {
                if (ModeTitleText != null) {
                    ModeTitleText.Text = "WELCOME BACK";
                }

                StepText.Text = "Sign in securely to continue to Reapers Chat Zone.";
                PrimaryButton.Content = "SIGN IN";
                SecondaryButton.Content = "CREATE ACCOUNT";
                LoginUsernameTextBox.IsEnabled = true;
                LoginUsernameTextBox.IsHitTestVisible = true;
                LoginUsernameTextBox.Focusable = true;
                LoginPasswordBox.IsEnabled = true;
                LoginPasswordBox.IsHitTestVisible = true;
                LoginPasswordBox.Focusable = true;

                // Focus is set at ContextIdle, after the newly shown panel has been laid out. It
                // is skipped if the window is not active or if either login field already has
                // focus, so the user's caret is not moved. A blank username gets focus, otherwise
                // the password does.
                Dispatcher.BeginInvoke(new Action(() => {
                    if (!IsActive) {
                        return;
                    }

                    if (LoginUsernameTextBox.IsKeyboardFocusWithin || LoginPasswordBox.IsKeyboardFocusWithin) {
                        return;
                    }

                    Control targetControl = string.IsNullOrWhiteSpace(LoginUsernameTextBox.Text)
                        ? LoginUsernameTextBox
                        : LoginPasswordBox;

                    targetControl.Focus();
                    Keyboard.Focus(targetControl);
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            else if (mode == 1) {
                if (ModeTitleText != null) {
                    ModeTitleText.Text = "CREATE YOUR ACCOUNT";
                }

                StepText.Text = "Set up your secure Reapers Chat Zone identity.";
                PrimaryButton.Content = "CREATE ACCOUNT";
                SecondaryButton.Content = "BACK TO SIGN IN";

                // Input priority runs this sooner than the ContextIdle focus used for sign-in, and
                // without the active-window check.
                Dispatcher.BeginInvoke(new Action(() => {
                    // Enabling these boxes has no effect while the create panel itself is
                    // disabled.
                    CreatePasswordBox.IsEnabled = true;
                    ConfirmPasswordBox.IsEnabled = true;
                    CreateUsernameTextBox.Focus();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else {
                if (ModeTitleText != null) {
                    ModeTitleText.Text = "VERIFY YOUR EMAIL";
                }

                StepText.Text = "Enter the verification code sent to your email address.";
                PrimaryButton.Content = "VERIFY CODE";
                SecondaryButton.Content = "RESEND CODE";

                Dispatcher.BeginInvoke(new Action(() => {
                    VerificationCodeTextBox.Focus();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// SetOperationActive plus a status line: a non-empty message is shown in InfoText, an
        /// empty or null one leaves the current text.
        /// </summary>
        public void SetOperationActive(bool active, string message) {
            SetOperationActive(active);

            if (!string.IsNullOrEmpty(message) && InfoText != null) {
                InfoText.Text = message;
            }
        }

        /// <summary>
        /// Raised by BeginRegistrationAgreementReview; the owner shows the User Agreement and
        /// unlocks account creation when it is accepted.
        /// </summary>
        public event EventHandler RegistrationAgreementReviewRequested;

        /// <summary>
        /// Asks the owner to run the User Agreement review that gates the create-account mode.
        /// </summary>
        public void BeginRegistrationAgreementReview() {
            // With no handler attached, the call does nothing.
            RegistrationAgreementReviewRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Set when the create-account page is opened; this layout shows no registered-account
        /// notice, so the flag has nothing to hide.
        /// </summary>
        public bool HideAccountRegistered { get; set; }

        // The account flow toggles these three, but this layout has no element for them: they are
        // kept as detached elements so the toggles have a target without changing the layout.
        public CheckBox ShowPasswordCheckBox { get; } = new CheckBox();
        public Image VerificationCodeStickyNoteImage { get; } = new Image();
        public FrameworkElement VerificationCodeSiblingControl { get; } = new Border();
    }
}
