namespace ObneBex.Services.Identity
{
    /// <summary>
    /// Role names as the account authority stores them (AccountAuthorityState.SetRole takes the
    /// name).
    /// </summary>
    internal static class AccountRole
    {
        internal const string Member = "Member";
        internal const string Admin = "Admin";
    }
}
