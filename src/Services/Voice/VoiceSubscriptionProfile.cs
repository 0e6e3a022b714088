/*
 * Answers whether the current subscription allows private voice and enhanced voice filters, and
 * clamps microphone volume by that tier. A null manager is replaced with a new
 * SubscriptionManager.
 */
using ObneBex.Services.Premium;

namespace ObneBex.Services.Voice
{
    internal sealed class VoiceSubscriptionProfile
    {
        private readonly SubscriptionManager subscriptionManager;

        public VoiceSubscriptionProfile(SubscriptionManager manager)
        {
            subscriptionManager = manager ?? new SubscriptionManager();
        }

        public bool CanUsePrivateVoice()
        {
            return subscriptionManager.CanUse(PremiumFeature.PrivateVoice);
        }

        public bool CanUseEnhancedVoiceFilters()
        {
            return subscriptionManager.CanUse(PremiumFeature.EnhancedVoiceFilters);
        }

        public double ClampMicVolume(double value)
        {
            if (value < 0.05)
                return 0.05;

            // Example: 2.0 stays 2.0 with enhanced filters but becomes 1.5 without them; 5.0
            // becomes 4.0 or 1.5, and 0.01 becomes 0.05.
            if (!CanUseEnhancedVoiceFilters() && value > 1.5)
                return 1.5;

            if (value > 4.0)
                return 4.0;

            return value;
        }
    }
}
