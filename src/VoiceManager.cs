using ObneBex.Services.Premium;

namespace ObneBex
{
    /// <summary>
    /// The modular voice manager's hold on the account's subscription. MainWindow builds it with
    /// the shared subscription manager and attaches that manager again when the subscription
    /// modules are set up anew, so the voice side always reads the current edition.
    /// </summary>
    internal sealed class VoiceManager
    {
        private SubscriptionManager subscriptionManager;

        internal VoiceManager(SubscriptionManager manager)
        {
            AttachSubscriptionManager(manager);
        }

        /// <summary>
        /// With no manager supplied, a new one (at the public edition) is used.
        /// </summary>
        internal void AttachSubscriptionManager(SubscriptionManager manager)
        {
            subscriptionManager = manager ?? new SubscriptionManager();
        }
    }
}
