namespace ObneBex.Services.Notifications
{
    /// <summary>
    /// The counts and availability SocialNotificationPresentationController.Present applies to the
    /// badges and the social menu.
    /// </summary>
    internal sealed class SocialNotificationPresentationSnapshot
    {
        public int UnreadPrivateMessages { get; set; }
        public int PendingFriendRequests { get; set; }
        public bool SocialActionsAvailable { get; set; }
    }
}
