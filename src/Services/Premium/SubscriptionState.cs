/*
 * Mutable record of the current edition, license details and active flag, with two derived
 * queries: whether premium applies right now and which label to show.
 */
using System;

namespace ObneBex.Services.Premium
{
    public sealed class SubscriptionState
    {
        public AppEdition Edition { get; set; }
        public bool IsActive { get; set; }
        public string AccountName { get; set; } = "";
        public string LicenseHash { get; set; } = "";
        public DateTime ExpiresUtc { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Inactive is always false. Developer is true regardless of expiry. Premium is true unless
        /// a real expiry has passed; MinValue means no expiry, so a Premium state with MinValue
        /// never lapses.
        /// </summary>
        public bool IsPremiumActive()
        {
            if (!IsActive)
            {
                return false;
            }

            if (Edition == AppEdition.Developer)
            {
                return true;
            }

            if (Edition != AppEdition.Premium)
            {
                return false;
            }

            if (ExpiresUtc != DateTime.MinValue && ExpiresUtc < DateTime.UtcNow)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any edition other than Developer or Premium is labeled "Public".
        /// </summary>
        public string GetEditionLabel()
        {
            if (Edition == AppEdition.Developer)
            {
                return "Developer";
            }

            if (Edition == AppEdition.Premium)
            {
                return "Premium";
            }

            return "Public";
        }
    }
}
