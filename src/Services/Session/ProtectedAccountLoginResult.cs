using System;

namespace ObneBex.Services.Session
{
    internal enum ProtectedAccountLoginPhase
    {
        Failed = 0,
        Success = 1,
        TwoFactorChallenge = 2
    }

    /// <summary>
    /// The reply to an account LOGIN read as one outcome: LOGINOK| is success,
    /// USER2FA_REQUIRED|correlationId|expiresUtc[|mode] or CREATOR2FA_REQUIRED|... is a two-factor
    /// challenge, anything else (LOGINERR|, JOINERR|, a transport message) is a failure whose text
    /// is shown.
    /// </summary>
    internal sealed class ProtectedAccountLoginResult
    {
        private ProtectedAccountLoginResult(ProtectedAccountLoginPhase phase, string userText)
        {
            Phase = phase;
            UserText = userText ?? string.Empty;
            CorrelationId = string.Empty;
            ChallengeExpiresUtc = string.Empty;
            Mode = string.Empty;
        }

        internal ProtectedAccountLoginPhase Phase { get; private set; }
        internal bool IsSuccess { get { return Phase == ProtectedAccountLoginPhase.Success; } }
        internal string CorrelationId { get; private set; }
        internal string ChallengeExpiresUtc { get; private set; }
        internal string Mode { get; private set; }
        internal string UserText { get; private set; }

        internal static ProtectedAccountLoginResult Parse(string reply)
        {
            string line = (reply ?? string.Empty).TrimStart('\uFEFF').Trim();
            if (line.Length == 0)
            {
                return new ProtectedAccountLoginResult(ProtectedAccountLoginPhase.Failed, "No response from server.");
            }

            if (line.StartsWith("LOGINOK|", StringComparison.Ordinal))
            {
                return new ProtectedAccountLoginResult(ProtectedAccountLoginPhase.Success, "Login OK");
            }

            if (line.StartsWith("USER2FA_REQUIRED|", StringComparison.Ordinal) ||
                line.StartsWith("CREATOR2FA_REQUIRED|", StringComparison.Ordinal))
            {
                string[] parts = line.Split('|');
                ProtectedAccountLoginResult challenge = new ProtectedAccountLoginResult(
                    ProtectedAccountLoginPhase.TwoFactorChallenge,
                    "Enter the one-time code from your authenticator app, or use a recovery code.");
                challenge.CorrelationId = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                challenge.ChallengeExpiresUtc = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                challenge.Mode = parts.Length > 3 && !string.IsNullOrWhiteSpace(parts[3]) ? parts[3].Trim() : "VERIFY";
                return challenge;
            }

            int separator = line.IndexOf('|');
            string message = separator >= 0 && separator + 1 < line.Length ? line.Substring(separator + 1) : line;
            return new ProtectedAccountLoginResult(ProtectedAccountLoginPhase.Failed, message);
        }
    }
}
