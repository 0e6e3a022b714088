/*
 * Maps each account-window message key to a fixed English text through a single switch. There are
 * no lookups, resources or formatting, so each call returns the same literal for the same key.
 */
namespace ObneBex.Windows.TextDesigner
{
    /// <summary>
    /// Every member has a case in Get. A key added here without a matching case falls to the
    /// default branch and shows no text, without an error.
    /// </summary>
    internal enum RczStringKey
    {
        AccountAgreementInputRequired,
        AccountBackendUnavailable,
        AccountEmailRequired,
        AccountForgotPasswordSendFailed,
        AccountForgotPasswordUsernameRequired,
        AccountInputEmailProofUnavailable,
        AccountLabelPassword,
        AccountLookupEmailHelp,
        AccountSecondaryEmailProofUnavailable,
        AccountServerUnavailable,
        AccountUsernameRules
    }

    /// <summary>
    /// User-facing texts of the account window, by key.
    /// </summary>
    internal static class RczUiText
    {
        /// <summary>
        /// The result is never null. Callers can assign it directly to a text property.
        /// </summary>
        internal static string Get(RczStringKey key)
        {
            switch (key)
            {
                case RczStringKey.AccountAgreementInputRequired:
                    return "Read and accept the full User Agreement before entering account details.";
                case RczStringKey.AccountBackendUnavailable:
                    return "The account server is not configured or not reachable. Try again later.";
                case RczStringKey.AccountEmailRequired:
                    return "Enter a valid email address.";
                case RczStringKey.AccountForgotPasswordSendFailed:
                    return "The reset code could not be sent. Try again.";
                case RczStringKey.AccountForgotPasswordUsernameRequired:
                    return "Enter your username first, then press FORGOT PASSWORD.";
                case RczStringKey.AccountInputEmailProofUnavailable:
                    return "Email verification is not available right now. Try again later.";
                case RczStringKey.AccountLabelPassword:
                    return "PASSWORD";
                case RczStringKey.AccountLookupEmailHelp:
                    return "Enter the email address used for this account.";
                case RczStringKey.AccountSecondaryEmailProofUnavailable:
                    return "A verification code cannot be sent right now. Try again later.";
                case RczStringKey.AccountServerUnavailable:
                    return "The server could not be reached. Try again later.";
                case RczStringKey.AccountUsernameRules:
                    return "Usernames are 3 to 24 letters, digits, '_' or '-'.";
                // Reached by any value outside the named keys, for example (RczStringKey)99, which
                // gives "" instead of an exception.
                default:
                    return string.Empty;
            }
        }
    }
}
