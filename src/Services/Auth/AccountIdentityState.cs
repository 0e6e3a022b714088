/*
 * Keeps the signed-in username and a locally held creator-verified flag behind one lock. Role and
 * signed-in status are not stored here: CreateSnapshot takes them from the caller and combines
 * them with both stored fields in one locked read. Reset returns both stored fields to their
 * initial values.
 */
using System;

namespace ObneBex.Services.Auth
{
    internal sealed class AccountIdentitySnapshot
    {
        public string Username { get; set; }
        public bool CreatorVerifiedLocally { get; set; }
        public string Role { get; set; }
        public bool SignedIn { get; set; }
    }

    internal sealed class AccountIdentityState
    {
        public string Username
        {
            get
            {
                lock (syncRoot)
                {
                    return username;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    // Null becomes empty and whitespace is trimmed, so the getter never returns
                    // null.
                    username = (value ?? string.Empty).Trim();
                }
            }
        }

        public bool CreatorVerifiedLocally
        {
            get
            {
                lock (syncRoot)
                {
                    return creatorVerifiedLocally;
                }
            }

            set
            {
                lock (syncRoot)
                {
                    creatorVerifiedLocally = value;
                }
            }
        }

        public AccountIdentitySnapshot CreateSnapshot(string role, bool signedIn)
        {
            lock (syncRoot)
            {
                return new AccountIdentitySnapshot
                {
                    Username = username,
                    CreatorVerifiedLocally = creatorVerifiedLocally,
                    Role = string.IsNullOrWhiteSpace(role) ? "Member" : role.Trim(),
                    SignedIn = signedIn
                };
            }
        }

        public void Reset()
        {
            lock (syncRoot)
            {
                username = string.Empty;
                creatorVerifiedLocally = false;
            }
        }

        private readonly object syncRoot = new object();
        private string username = string.Empty;
        private bool creatorVerifiedLocally;
    }
}
