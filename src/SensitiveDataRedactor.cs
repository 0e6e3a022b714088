using System.Text.RegularExpressions;

namespace ObneBex
{
    /// <summary>
    /// Masks credentials in text bound for logs, crash reports, support bundles and audit lines:
    /// the password, token and code fields of the account packets (LOGIN, TOKEN_LOGIN, REGISTER,
    /// LOGINOK, VERIFYEMAIL, DELETEACCOUNT_CONFIRM and the |PRIVATE| room password), values of
    /// key=value or key: value pairs whose key names a secret, and Bearer/Basic credentials.
    /// Everything else is returned unchanged; redacting twice gives the same text.
    /// </summary>
    internal static class SensitiveDataRedactor
    {
        internal const string Mask = "[REDACTED]";

        private static readonly Regex SecondFieldPackets = new Regex(
            @"\b(LOGIN|TOKEN_LOGIN|VERIFYEMAIL|DELETEACCOUNT_CONFIRM)\|([^|\r\n]*)\|[^|\r\n]*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ThirdFieldPackets = new Regex(
            @"\b(REGISTER|LOGINOK)\|([^|\r\n]*)\|([^|\r\n]*)\|[^|\r\n]*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex PrivateRoomPassword = new Regex(
            @"\|PRIVATE\|[^|\r\n]*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex SecretPairs = new Regex(
            @"\b(password|passwd|pwd|passphrase|secret|client_secret|token|access_token|refresh_token|session_?token|api_?key|license_?key|authorization|recovery_?code|otp|totp)(""?\s*[=:]\s*""?)(?!\[REDACTED\])[^\s""&;,|]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static readonly Regex AuthorizationSchemes = new Regex(
            @"\b(Bearer|Basic)\s+(?!\[REDACTED\])[A-Za-z0-9\-._~+/]+=*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        internal static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            string result = SecondFieldPackets.Replace(text, "$1|$2|" + Mask);
            result = ThirdFieldPackets.Replace(result, "$1|$2|$3|" + Mask);
            result = PrivateRoomPassword.Replace(result, "|PRIVATE|" + Mask);
            // Scheme credentials go first, so "Authorization: Bearer x" loses x, not only the
            // scheme name.
            result = AuthorizationSchemes.Replace(result, "$1 " + Mask);
            result = SecretPairs.Replace(result, "$1$2" + Mask);
            return result;
        }
    }
}
