namespace ObneBex.Services.Premium
{
    /// <summary>
    /// Public is the first value, so a new SubscriptionState starts at the public edition.
    /// </summary>
    public enum AppEdition
    {
        Public,
        Premium,
        Developer
    }

    /// <summary>
    /// Features that need an active premium (or developer) subscription.
    /// </summary>
    public enum PremiumFeature
    {
        PrivateVoice,
        EnhancedVoiceFilters
    }
}
