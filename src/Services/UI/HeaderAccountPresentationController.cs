/*
 * Turns a HeaderAccountPresentationSnapshot into header texts, button states and automation names.
 * It then passes the derived name and initial to an optional presence callback. Every control is
 * optional and skipped when null, but the snapshot itself is required.
 */
using System;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ObneBex.Services.UI;

namespace ObneBex.Services.UI
{
    /// <summary>
    /// Presents already-derived header account and avatar-presence state.
    /// </summary>
    internal sealed class HeaderAccountPresentationController
    {
        private readonly TextBlock usernameText;
        private readonly TextBlock onlineStatusText;
        private readonly Button signInButton;
        private readonly Button userMenuButton;
        private readonly TextBlock userMenuNameText;
        private readonly TextBlock avatarInitialText;
        private readonly Action<bool, string, char> refreshPresence;

        internal HeaderAccountPresentationController(
            TextBlock usernameText,
            TextBlock onlineStatusText,
            Button signInButton,
            Button userMenuButton,
            TextBlock userMenuNameText,
            TextBlock avatarInitialText,
            Action<bool, string, char> refreshPresence)
        {
            this.usernameText = usernameText;
            this.onlineStatusText = onlineStatusText;
            this.signInButton = signInButton;
            this.userMenuButton = userMenuButton;
            this.userMenuNameText = userMenuNameText;
            this.avatarInitialText = avatarInitialText;
            this.refreshPresence = refreshPresence;
        }

        internal void Present(HeaderAccountPresentationSnapshot snapshot)
        {
            if (snapshot == null)
                throw new ArgumentNullException("snapshot");

            // The trimmed identity drives three values: the menu name (falling back to "ACCOUNT"
            // when blank), the avatar initial (falling back to 'R'), and the upper-cased header
            // name. Example: " nova " while signed in gives menu name "nova", initial 'N' and
            // header "NOVA".
            string identity = (snapshot.IdentityName ?? string.Empty).Trim();
            string menuName = string.IsNullOrWhiteSpace(identity) ? "ACCOUNT" : identity;
            char initial = string.IsNullOrWhiteSpace(identity)
                ? 'R'
                : char.ToUpperInvariant(identity[0]);

            // Signed in with a blank identity still shows "NOT SIGNED IN" here, while the status
            // line below says signed in.
            if (usernameText != null)
                usernameText.Text = snapshot.SignedIn && !string.IsNullOrWhiteSpace(identity)
                    ? identity.ToUpperInvariant()
                    : "NOT SIGNED IN";

            if (onlineStatusText != null)
            {
                onlineStatusText.Text = snapshot.SignedIn ? "● SIGNED IN" : "● SIGNED OUT";
                onlineStatusText.Foreground = new SolidColorBrush(snapshot.SignedIn
                    ? RczSkinManager.AdaptColor(Color.FromRgb(0, 255, 133))
                    : Color.FromRgb(255, 95, 95));
            }

            if (signInButton != null)
            {
                // The sign-in button hides once signed in. While a sign-in is opening it is
                // disabled and ignores clicks, so no second attempt starts through it, and its
                // label and automation name switch to the authenticating wording.
                signInButton.Content = snapshot.OpeningSignIn ? "AUTHENTICATING..." : "SIGN IN";
                signInButton.Visibility = snapshot.SignedIn ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                signInButton.IsEnabled = !snapshot.SignedIn && !snapshot.OpeningSignIn;
                signInButton.IsHitTestVisible = !snapshot.SignedIn && !snapshot.OpeningSignIn;
                AutomationProperties.SetName(signInButton, snapshot.OpeningSignIn ? "Authenticating account" : "Sign in");
            }

            if (userMenuButton != null)
            {
                // The account menu is the counterpart: visible and usable only when signed in.
                userMenuButton.Visibility = snapshot.SignedIn ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                userMenuButton.IsEnabled = snapshot.SignedIn;
                userMenuButton.IsHitTestVisible = snapshot.SignedIn;
                AutomationProperties.SetName(userMenuButton, snapshot.SignedIn ? "Account menu for " + menuName : "Account menu");
            }

            if (userMenuNameText != null)
                userMenuNameText.Text = menuName;

            if (avatarInitialText != null)
                avatarInitialText.Text = initial.ToString();

            // Called last with the same name and initial already written to the texts, so the
            // presence visuals match them.
            if (refreshPresence != null)
                refreshPresence(snapshot.SignedIn, menuName, initial);
        }
    }
}
