using System;
using System.Security.Cryptography;
using System.Text;

namespace ObneBex
{
    /// <summary>
    /// Protects secrets kept on this machine (saved sign-in tokens, the session password) with
    /// Windows DPAPI for the current user. Protect returns Base64 text; Unprotect returns the
    /// original text, or an empty string for blank, foreign or damaged input, which every caller
    /// treats as "nothing stored".
    /// </summary>
    internal static class AuthService
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ObneBex.AuthService.v1");

        public static string Protect(string plaintext)
        {
            if (string.IsNullOrEmpty(plaintext))
            {
                return string.Empty;
            }

            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plaintext);
                byte[] protectedData = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(protectedData);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Local secret protection failed.", ex);
                return string.Empty;
            }
        }

        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrWhiteSpace(protectedText))
            {
                return string.Empty;
            }

            try
            {
                byte[] protectedData = Convert.FromBase64String(protectedText.Trim());
                byte[] data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("A protected local secret could not be restored: " + ex.GetType().Name);
                return string.Empty;
            }
        }
    }
}
