/*
 * Thin layer over SubscriptionManager. Each Apply method switches the manager to one edition for
 * an account and returns the manager's state afterwards, and CanUse forwards feature checks.
 * Premium license keys reach the manager only as a SHA-256 hex digest.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using ObneBex.Services.Premium;

namespace ObneBex.Services.Auth
{
    internal sealed class AuthSubscriptionService
    {
        public AuthSubscriptionService(SubscriptionManager manager)
        {
            // A null manager is replaced with a new one, so no member has to check for null.
            subscriptionManager = manager ?? new SubscriptionManager();
        }

        public SubscriptionState InitializePublic(string accountName)
        {
            subscriptionManager.SetPublicEdition(accountName);
            return subscriptionManager.CurrentState;
        }

        public SubscriptionState ApplyPremiumLicense(string accountName, string licenseKey, DateTime expiresUtc)
        {
            subscriptionManager.SetPremiumEdition(accountName, HashLicenseKey(licenseKey), expiresUtc);
            return subscriptionManager.CurrentState;
        }

        public SubscriptionState ApplyDeveloperMode(string accountName)
        {
            subscriptionManager.SetDeveloperEdition(accountName);
            return subscriptionManager.CurrentState;
        }

        public bool CanUse(PremiumFeature feature)
        {
            return subscriptionManager.CanUse(feature);
        }

        /// <summary>
        /// Hashes the trimmed key's UTF-8 bytes into 64 lowercase hex characters. Null or blank
        /// input returns an empty string instead of a hash, and keys that differ only in
        /// surrounding whitespace hash the same.
        /// </summary>
        public static string HashLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return "";
            }

            using (SHA256 sha = SHA256.Create())
            {
                byte[] input = Encoding.UTF8.GetBytes(licenseKey.Trim());
                byte[] hash = sha.ComputeHash(input);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private readonly SubscriptionManager subscriptionManager;
    }
}
