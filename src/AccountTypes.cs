/*
 * Declares the account feature tiers and the account session phases as enums, each member given an
 * explicit integer value counting up from zero.
 */
namespace ObneBex
{
    public enum AccountFeatureTier
    {
        Free = 0,
        Premium = 1,
        Developer = 2
    }

    internal enum AccountSessionPhase
    {
        SignedOut = 0,
        LocalVerified = 1,
        AuthenticatingPassword = 2,
        AuthenticatingToken = 3,
        Authenticated = 4,
        WaitingHome = 5,
        JoiningRoom = 6,
        RefreshRequired = 7,
        SigningOut = 8,
        Faulted = 9
    }
}
