namespace ObneBex.Services.UI
{
    /// <summary>
    /// Header account state handed to the header presentation controller.
    /// </summary>
    internal sealed class HeaderAccountPresentationSnapshot
    {
        /// <summary>
        /// Only SignedIn and OpeningSignIn drive button state; ConnectionActive is not read by the
        /// header controller.
        /// </summary>
        internal bool SignedIn { get; set; }

        internal bool ConnectionActive { get; set; }

        internal bool OpeningSignIn { get; set; }

        internal string IdentityName { get; set; }
    }
}
