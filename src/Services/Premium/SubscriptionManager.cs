using System;

namespace ObneBex.Services.Premium
{
    /// <summary>
    /// Holds the account's edition. A new manager is at the public edition; only an explicit
    /// SetPremiumEdition or SetDeveloperEdition call changes that, and premium lapses when
    /// SubscriptionState.IsPremiumActive says it has expired.
    /// </summary>
    public sealed class SubscriptionManager
    {
        private readonly object syncRoot = new object();
        private SubscriptionState state = new SubscriptionState { Edition = AppEdition.Public, IsActive = true };

        /// <summary>
        /// A copy, so callers cannot change the manager's state by editing it.
        /// </summary>
        public SubscriptionState CurrentState
        {
            get
            {
                lock (syncRoot)
                {
                    return new SubscriptionState
                    {
                        Edition = state.Edition,
                        IsActive = state.IsActive,
                        AccountName = state.AccountName,
                        LicenseHash = state.LicenseHash,
                        ExpiresUtc = state.ExpiresUtc
                    };
                }
            }
        }

        public void SetPublicEdition(string accountName)
        {
            Set(AppEdition.Public, accountName, "", DateTime.MinValue);
        }

        public void SetPremiumEdition(string accountName, string licenseHash, DateTime expiresUtc)
        {
            Set(AppEdition.Premium, accountName, licenseHash, expiresUtc);
        }

        public void SetDeveloperEdition(string accountName)
        {
            Set(AppEdition.Developer, accountName, "", DateTime.MinValue);
        }

        /// <summary>
        /// Every PremiumFeature needs an active premium or developer edition.
        /// </summary>
        public bool CanUse(PremiumFeature feature)
        {
            lock (syncRoot)
            {
                return state.IsPremiumActive();
            }
        }

        public string GetEditionLabel()
        {
            lock (syncRoot)
            {
                return state.GetEditionLabel();
            }
        }

        private void Set(AppEdition edition, string accountName, string licenseHash, DateTime expiresUtc)
        {
            AccountFeatureTier tier;
            lock (syncRoot)
            {
                state = new SubscriptionState
                {
                    Edition = edition,
                    IsActive = true,
                    AccountName = accountName ?? "",
                    LicenseHash = licenseHash ?? "",
                    ExpiresUtc = expiresUtc
                };
                tier = !state.IsPremiumActive()
                    ? AccountFeatureTier.Free
                    : edition == AppEdition.Developer ? AccountFeatureTier.Developer : AccountFeatureTier.Premium;
            }

            // The app's feature tier follows every edition set here, so the public edition (and a
            // premium licence already expired) leaves the premium features locked.
            FxManager.SetFeatureTier(tier);
        }
    }
}
