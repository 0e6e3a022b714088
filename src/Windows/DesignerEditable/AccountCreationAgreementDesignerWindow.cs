/*
 * Shows a WPF agreement dialog that enables Accept only after the user has scrolled the agreement
 * to its end and ticked the acceptance box. Scroll events and a deferred check after loading feed
 * EvaluateScrollPosition, which sets reachedEnd once; checkbox changes and decisions call
 * RefreshAcceptanceState to recompute the Accept button. The buttons, Escape and Enter all go
 * through CompleteDecision, and closing the window any other way is recorded as a decline.
 * StartupGateMode and AgreementVersion only change the displayed wording.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneBex.Windows.DesignerEditable
{
    public partial class AccountCreationAgreementDesignerWindow : Window
    {
        private bool decisionCompleted;
        /// <summary>
        /// Once true this stays true, so scrolling back up after reaching the end does not lock the
        /// checkbox again.
        /// </summary>
        private bool reachedEnd;
        private bool startupGateMode;
        private string agreementVersion = string.Empty;

        public bool Accepted { get; private set; }

        public string AgreementVersion
        {
            get { return agreementVersion; }
            set
            {
                // Null becomes empty, which makes RefreshHeader show the generic title instead of
                // a version.
                agreementVersion = value ?? string.Empty;
                RefreshHeader();
            }
        }


        public bool StartupGateMode
        {
            get { return startupGateMode; }
            set
            {
                startupGateMode = value;
                RefreshPresentationMode();
            }
        }

        public AccountCreationAgreementDesignerWindow()
        {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
                RczSkinManager.PrepareWindowForFirstPaint(this);
            PreviewKeyDown += Window_PreviewKeyDown;
            Loaded += Window_Loaded;
            Closing += Window_Closing;
            // These run here because the property setters may never be called, and the null checks
            // inside them cover controls that are not yet created.
            RefreshHeader();
            RefreshPresentationMode();
            RefreshAcceptanceState();
        }

        private void RefreshPresentationMode()
        {
            if (RequirementText != null)
                RequirementText.Text = startupGateMode
                    ? "REQUIRED BEFORE FIRST USE"
                    : "REQUIRED BEFORE ACCOUNT CREATION";

            if (AcceptanceText != null)
                AcceptanceText.Text = startupGateMode
                    ? "I have read the entire User Agreement and voluntarily agree to use Reapers Chat Zone under these terms."
                    : "I have read the entire User Agreement and voluntarily agree before creating an account.";

            if (DeclineButton != null)
                DeclineButton.Content = startupGateMode
                    ? "DECLINE — EXIT"
                    : "DECLINE — DO NOT CREATE ACCOUNT";

            if (AcceptButton != null)
                AcceptButton.Content = startupGateMode
                    ? "I AGREE — ENTER REAPERS CHAT ZONE"
                    : "I AGREE — CONTINUE TO ACCOUNT CREATION";
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferred to Loaded priority so ScrollableHeight reflects the laid-out content before
            // it is checked.
            Dispatcher.BeginInvoke(new Action(EvaluateScrollPosition), DispatcherPriority.Loaded);
        }

        private void RefreshHeader()
        {
            if (VersionText != null)
                VersionText.Text = string.IsNullOrWhiteSpace(agreementVersion)
                    ? "ACCOUNT AGREEMENT"
                    : "VERSION " + agreementVersion;
        }

        private void AgreementScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            EvaluateScrollPosition();
        }

        private void EvaluateScrollPosition()
        {
            if (AgreementScrollViewer == null || reachedEnd)
                return;

            double remaining = AgreementScrollViewer.ScrollableHeight - AgreementScrollViewer.VerticalOffset;
            // Content that fits without scrolling unlocks at once; otherwise a 2-unit tolerance
            // applies, e.g. ScrollableHeight 500 and VerticalOffset 498.5 leave 1.5 remaining and
            // count as the end.
            if (AgreementScrollViewer.ScrollableHeight <= 0.0 || remaining <= 2.0)
            {
                reachedEnd = true;
                if (AcceptanceCheckBox != null)
                    AcceptanceCheckBox.IsEnabled = true;
                if (ScrollRequirementText != null)
                {
                    ScrollRequirementText.Text = "END REACHED — CHECK THE AGREEMENT BOX TO CONTINUE";
                    ScrollRequirementText.Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0x58, 0xff, 0xbd)));
                }
                RefreshAcceptanceState();
            }
        }

        private void AcceptanceCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            RefreshAcceptanceState();
        }

        private void RefreshAcceptanceState()
        {
            if (AcceptButton == null)
                return;

            // Accept needs all four: end reached, box present and checked, and no decision made
            // yet, so it goes disabled right after any decision.
            AcceptButton.IsEnabled = reachedEnd
                && AcceptanceCheckBox != null
                && AcceptanceCheckBox.IsChecked == true
                && !decisionCompleted;
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the enabling conditions so a click that arrives despite them cannot accept.
            if (!reachedEnd || AcceptanceCheckBox == null || AcceptanceCheckBox.IsChecked != true)
                return;

            CompleteDecision(true);
        }

        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteDecision(false);
        }

        private void CompleteDecision(bool accepted)
        {
            // Only the first decision counts, so a later Escape or second click cannot overwrite
            // Accepted.
            if (decisionCompleted)
                return;

            decisionCompleted = true;
            Accepted = accepted;
            RefreshAcceptanceState();

            try
            {
                // Setting DialogResult closes the window; it throws InvalidOperationException when
                // the window was not shown with ShowDialog, so Close is used instead. Either way
                // Window_Closing finds decisionCompleted already set and keeps Accepted.
                DialogResult = accepted;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing from the title bar or Alt+F4 before any decision is treated as a decline.
            if (!decisionCompleted)
            {
                Accepted = false;
                decisionCompleted = true;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CompleteDecision(false);
                return;
            }

            // Enter accepts only when the Accept button is already enabled, and a press
            // originating on the Decline button is left alone rather than turned into acceptance.
            if ((e.Key == Key.Return || e.Key == Key.Enter)
                && AcceptButton != null
                && AcceptButton.IsEnabled
                && !ReferenceEquals(e.OriginalSource, DeclineButton))
            {
                e.Handled = true;
                CompleteDecision(true);
            }
        }
    }
}
