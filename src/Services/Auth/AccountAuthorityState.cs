/*
 * Holds the signed-in user's role name and two room-authority flags behind one lock, so each read
 * and write sees a consistent value. Role text is normalized on write and compared ignoring case,
 * and blank input is treated as "Member". CreateSnapshot derives the admin and moderator flags
 * from the role inside the same locked read. The reset methods either clear only the room flags or
 * return the whole state to its starting values at a connection or sign-out boundary.
 */
using System;

namespace ObneBex.Services.Auth
{
    /// <summary>
    /// Plain copy of the authority state at one moment; changing it does not change the
    /// AccountAuthorityState it came from.
    /// </summary>
    internal sealed class AccountAuthoritySnapshot
    {
        public string Role { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsModerator { get; set; }
        public bool IsCreator { get; set; }
        public bool IsPrivateRoomHost { get; set; }
    }

    /// <summary>
    /// Thread-safe projection of the current role and room authority.
    /// </summary>
    internal sealed class AccountAuthorityState
    {
        public string CurrentRole
        {
            get
            {
                lock (syncRoot)
                {
                    return currentRole;
                }
            }
        }

        public bool CurrentUserIsCreator
        {
            get
            {
                lock (syncRoot)
                {
                    return currentUserIsCreator;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    currentUserIsCreator = value;
                }
            }
        }

        public bool CurrentUserIsPrivateRoomHost
        {
            get
            {
                lock (syncRoot)
                {
                    return currentUserIsPrivateRoomHost;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    currentUserIsPrivateRoomHost = value;
                }
            }
        }

        /// <summary>
        /// Null or blank input falls back to "Member"; other input is stored trimmed but keeps its
        /// casing, so "  Admin " becomes "Admin".
        /// </summary>
        public void SetRole(string normalizedRole)
        {
            lock (syncRoot)
            {
                currentRole = string.IsNullOrWhiteSpace(normalizedRole)
                    ? "Member"
                    : normalizedRole.Trim();
            }
        }

        /// <summary>
        /// Normalizes the argument with the same blank-to-"Member" and trim rules as SetRole, then
        /// compares ignoring case. So HasRole("moderator") is true after SetRole("Moderator"), and
        /// HasRole(null) is true in the default state.
        /// </summary>
        public bool HasRole(string normalizedRole)
        {
            lock (syncRoot)
            {
                return string.Equals(
                    currentRole,
                    string.IsNullOrWhiteSpace(normalizedRole) ? "Member" : normalizedRole.Trim(),
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// All fields are read under one lock, so the flags cannot mix values from before and after
        /// a concurrent update. IsAdmin and IsModerator match "Admin" or "Moderator" in any casing.
        /// </summary>
        public AccountAuthoritySnapshot CreateSnapshot()
        {
            lock (syncRoot)
            {
                return new AccountAuthoritySnapshot
                {
                    Role = currentRole,
                    IsAdmin = string.Equals(currentRole, "Admin", StringComparison.OrdinalIgnoreCase),
                    IsModerator = string.Equals(currentRole, "Moderator", StringComparison.OrdinalIgnoreCase),
                    IsCreator = currentUserIsCreator,
                    IsPrivateRoomHost = currentUserIsPrivateRoomHost
                };
            }
        }

        /// <summary>
        /// Clears only the two room flags; the role is kept.
        /// </summary>
        public void ResetRoomAuthority()
        {
            lock (syncRoot)
            {
                currentUserIsCreator = false;
                currentUserIsPrivateRoomHost = false;
            }
        }

        /// <summary>
        /// Returns all three fields to the values the field initializers give a new instance.
        /// </summary>
        public void ResetForConnectionBoundary()
        {
            lock (syncRoot)
            {
                currentRole = "Member";
                currentUserIsCreator = false;
                currentUserIsPrivateRoomHost = false;
            }
        }

        /// <summary>
        /// Sign-out performs exactly the same full reset as a connection boundary.
        /// </summary>
        public void ResetForSignOut()
        {
            ResetForConnectionBoundary();
        }

        /// <summary>
        /// Guards all three fields below; every public member takes it before touching them.
        /// </summary>
        private readonly object syncRoot = new object();
        private string currentRole = "Member";
        private bool currentUserIsCreator;
        private bool currentUserIsPrivateRoomHost;
    }
}
