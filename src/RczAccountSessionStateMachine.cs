/*
 * Holds one account session's phase, token and retry flags behind a single lock, so threads
 * reading and changing them see consistent values. The phase changes through three routes:
 * PrepareForConnectionHandshake reads the outgoing packet's prefix, TransitionTo sets a phase
 * directly, and the reset methods fall back after a disconnect or sign-out. The Can… methods only
 * read state. The Try… methods are test-and-set gates that return true once per attempt until
 * ConfigurePrivateRoomSession or a reset clears them. Transitions are logged through AppLogger
 * while the lock is held.
 */
using System;

namespace ObneBex
{
    internal sealed class AccountSessionStateMachine
    {
        private readonly object syncRoot = new object();
        private AccountSessionPhase phase = AccountSessionPhase.SignedOut;
        /// <summary>
        /// Never null: the setters turn null into an empty string.
        /// </summary>
        private string sessionToken = "";
        private string sessionExpiresUtc = "";
        private bool isLocallyVerified;
        private bool isUsingSavedToken;
        private bool usesCopiedPrivateRoomSession;
        private bool privateRoomJoinAfterAuthSent;
        private bool privateRoomJoinRetryUsed;
        private bool tokenRefreshInProgress;
        private int failedLoginAttempts;
        public AccountSessionPhase Phase { get { lock (syncRoot) { return phase; } } }
        public string SessionToken { get { lock (syncRoot) { return sessionToken; } } set { lock (syncRoot) { sessionToken = value ?? ""; } } }
        public string SessionExpiresUtc { get { lock (syncRoot) { return sessionExpiresUtc; } } set { lock (syncRoot) { sessionExpiresUtc = value ?? ""; } } }
        public bool IsLocallyVerified { get { lock (syncRoot) { return isLocallyVerified; } } set { lock (syncRoot) { isLocallyVerified = value; } } }
        public bool IsUsingSavedToken { get { lock (syncRoot) { return isUsingSavedToken; } } set { lock (syncRoot) { isUsingSavedToken = value; } } }
        /// <summary>
        /// Negative values are clamped to 0.
        /// </summary>
        public int FailedLoginAttempts { get { lock (syncRoot) { return failedLoginAttempts; } } set { lock (syncRoot) { failedLoginAttempts = Math.Max(0, value); } } }
        public bool CanAcceptLoginResult()
        {
            // A login result is accepted during either authenticating phase, or in any phase while
            // a token refresh is running.
            lock (syncRoot) return phase == AccountSessionPhase.AuthenticatingPassword || phase == AccountSessionPhase.AuthenticatingToken || tokenRefreshInProgress;
        }
        public bool CanAcceptTokenError()
        {
            // Token errors are also accepted whenever the session uses a copied private-room
            // session, whatever the phase.
            lock (syncRoot) return phase == AccountSessionPhase.AuthenticatingToken || tokenRefreshInProgress || usesCopiedPrivateRoomSession;
        }
        public bool CanUseCopiedPrivateRoomSession(bool isPrivateRoomWindow, bool hasTransport)
        {
            lock (syncRoot) return isPrivateRoomWindow && usesCopiedPrivateRoomSession && hasTransport;
        }
        public bool CanEnterPrivateRoom(bool isPrivateRoomWindow, bool privateRoomEnabled, bool hasTransport)
        {
            lock (syncRoot) return isPrivateRoomWindow && privateRoomEnabled && usesCopiedPrivateRoomSession && hasTransport;
        }
        /// <summary>
        /// Returns true only for the first call per attempt once all conditions hold; later calls
        /// return false until a reset clears the flag.
        /// </summary>
        public bool TryMarkPrivateRoomJoinAfterAuthSent(bool isPrivateRoomWindow, bool privateRoomEnabled, bool hasTransport)
        {
            lock (syncRoot)
            {
                if (!isPrivateRoomWindow || !privateRoomEnabled || !usesCopiedPrivateRoomSession || !hasTransport || privateRoomJoinAfterAuthSent) return false;
                privateRoomJoinAfterAuthSent = true;
                return true;
            }
        }
        /// <summary>
        /// Allows one auth retry per attempt, and only when a credential is available.
        /// </summary>
        public bool TryBeginPrivateRoomAuthRetry(bool isPrivateRoomWindow, bool hasTransport, bool hasCredential)
        {
            lock (syncRoot)
            {
                if (!isPrivateRoomWindow || !usesCopiedPrivateRoomSession || !hasTransport || !hasCredential || privateRoomJoinRetryUsed) return false;
                privateRoomJoinRetryUsed = true;
                return true;
            }
        }
        public bool CanReportPrivateRoomRetryInProgress(bool isPrivateRoomWindow)
        {
            lock (syncRoot) return isPrivateRoomWindow && usesCopiedPrivateRoomSession && privateRoomJoinRetryUsed;
        }
        public bool CanRefreshToken()
        {
            lock (syncRoot) return !tokenRefreshInProgress && phase != AccountSessionPhase.SigningOut;
        }
        /// <summary>
        /// Checks the credential and the in-progress flag but not the phase; CanRefreshToken is the
        /// check that also excludes SigningOut.
        /// </summary>
        public bool TryBeginTokenRefresh(bool hasRestoredCredential, string reason)
        {
            lock (syncRoot)
            {
                if (!hasRestoredCredential || tokenRefreshInProgress) return false;
                tokenRefreshInProgress = true;
                AppLogger.Info("Account token refresh started. " + reason);
                return true;
            }
        }
        /// <summary>
        /// Safe to call repeatedly: it logs only when a refresh was running, and always clears the
        /// flag.
        /// </summary>
        public void CompleteTokenRefresh(string reason)
        {
            lock (syncRoot)
            {
                if (tokenRefreshInProgress) AppLogger.Info("Account token refresh completed. " + reason);
                tokenRefreshInProgress = false;
            }
        }
        public void ConfigurePrivateRoomSession(bool useCopiedSession)
        {
            lock (syncRoot)
            {
                usesCopiedPrivateRoomSession = useCopiedSession;
                privateRoomJoinAfterAuthSent = false;
                privateRoomJoinRetryUsed = false;
            }
        }
        public void ResetPrivateRoomAttempt()
        {
            lock (syncRoot)
            {
                privateRoomJoinAfterAuthSent = false;
                privateRoomJoinRetryUsed = false;
            }
        }
        /// <summary>
        /// SignedOut and SigningOut are kept. Any other phase drops to AuthenticatingPassword when
        /// the session is locally verified, or to SignedOut otherwise; for example, JoiningRoom
        /// with isLocallyVerified true becomes AuthenticatingPassword. A log line is written only
        /// when the phase actually changed.
        /// </summary>
        public void ResetForConnectionBoundary(string reason)
        {
            lock (syncRoot)
            {
                AccountSessionPhase previous = phase;
                privateRoomJoinAfterAuthSent = false;
                privateRoomJoinRetryUsed = false;
                tokenRefreshInProgress = false;
                if (phase != AccountSessionPhase.SigningOut && phase != AccountSessionPhase.SignedOut)
                {
                    phase = isLocallyVerified ? AccountSessionPhase.AuthenticatingPassword : AccountSessionPhase.SignedOut;
                }

                if (previous != phase)
                    AppLogger.Info("Account session boundary reset: " + previous + " -> " + phase + ". " + reason);
            }
        }
        public void PrepareForConnectionHandshake(string packet, string reason)
        {
            lock (syncRoot)
            {
                // Prefixes are matched ordinally and are case-sensitive: "TOKEN_LOGIN|…" gives
                // AuthenticatingToken, "LOGIN|…" gives AuthenticatingPassword, and anything else,
                // including null, gives JoiningRoom.
                string value = packet ?? "";
                AccountSessionPhase desired;
                if (value.StartsWith("TOKEN_LOGIN|", StringComparison.Ordinal)) desired = AccountSessionPhase.AuthenticatingToken;
                else if (value.StartsWith("LOGIN|", StringComparison.Ordinal)) desired = AccountSessionPhase.AuthenticatingPassword;
                else desired = AccountSessionPhase.JoiningRoom;

                AccountSessionPhase previous = phase;
                phase = desired;
                AppLogger.Info("Account session handshake prepared: " + previous + " -> " + desired + ". " + reason);
            }
        }
        public void TransitionTo(AccountSessionPhase next, string reason)
        {
            // No transition is checked, so any phase can follow any other.
            lock (syncRoot)
            {
                AccountSessionPhase previous = phase;
                phase = next;
                AppLogger.Info("Account session transition: " + previous + " -> " + next + ". " + reason);
            }
        }
        public void ResetRetryState()
        {
            // Unlike ResetForConnectionBoundary, this leaves the phase unchanged.
            lock (syncRoot)
            {
                privateRoomJoinAfterAuthSent = false;
                privateRoomJoinRetryUsed = false;
                tokenRefreshInProgress = false;
            }
        }
        public void ResetForSignOut()
        {
            // Returns every field to its starting value.
            lock (syncRoot)
            {
                phase = AccountSessionPhase.SignedOut;
                sessionToken = "";
                sessionExpiresUtc = "";
                isLocallyVerified = false;
                isUsingSavedToken = false;
                failedLoginAttempts = 0;
                usesCopiedPrivateRoomSession = false;
                privateRoomJoinAfterAuthSent = false;
                privateRoomJoinRetryUsed = false;
                tokenRefreshInProgress = false;
            }
        }
    }
}
