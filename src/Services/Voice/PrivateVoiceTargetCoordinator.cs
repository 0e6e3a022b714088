/*
 * Keeps the current private voice partner and the chat window bound to that partner, guarding both
 * with one lock. User names are trimmed, with null or blank becoming empty, and are compared
 * case-insensitively. A window is kept only while its dispatcher exists and has not begun shutting
 * down. Setting an empty user also drops the window.
 */
using System;

namespace ObneBex.Services.Voice
{
    internal sealed class PrivateVoiceTargetCoordinator
    {
        private readonly object syncRoot = new object();
        private string targetUser = string.Empty;
        private PrivateChatRuntimeWindow activeWindow;

        public string TargetUser
        {
            get
            {
                lock (syncRoot)
                    return targetUser;
            }

            set
            {
                lock (syncRoot)
                {
                    targetUser = Normalize(value);
                    if (targetUser.Length == 0)
                        activeWindow = null;
                }
            }
        }

        public PrivateChatRuntimeWindow ActiveWindow
        {
            get
            {
                // The usability check runs again on each read, so a window whose dispatcher has
                // since started shutting down reads as null even though the field still holds it.
                lock (syncRoot)
                    return IsUsable(activeWindow) ? activeWindow : null;
            }

            set
            {
                lock (syncRoot)
                    activeWindow = IsUsable(value) ? value : null;
            }
        }

        public void SetTarget(string user, PrivateChatRuntimeWindow window)
        {
            lock (syncRoot)
            {
                targetUser = Normalize(user);
                // An empty user never gets a window: SetTarget("  ", w) leaves both the user and
                // the window empty.
                activeWindow = targetUser.Length > 0 && IsUsable(window) ? window : null;
            }
        }

        public bool Matches(string user)
        {
            lock (syncRoot)
            {
                return targetUser.Length > 0 &&
                       string.Equals(targetUser, Normalize(user), StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool OwnsWindow(PrivateChatRuntimeWindow window)
        {
            lock (syncRoot)
                return !ReferenceEquals(window, null) && ReferenceEquals(activeWindow, window);
        }

        public void RebindIfTarget(string user, PrivateChatRuntimeWindow window)
        {
            lock (syncRoot)
            {
                // Rebinds only when the given user is the current target and the window is usable;
                // otherwise the existing binding stays untouched.
                if (targetUser.Length > 0 &&
                    string.Equals(targetUser, Normalize(user), StringComparison.OrdinalIgnoreCase) &&
                    IsUsable(window))
                {
                    activeWindow = window;
                }
            }
        }

        public bool DetachWindow(string user, PrivateChatRuntimeWindow window)
        {
            lock (syncRoot)
            {
                bool targetMatches = targetUser.Length > 0 &&
                                     string.Equals(targetUser, Normalize(user), StringComparison.OrdinalIgnoreCase);
                bool windowMatches = !ReferenceEquals(window, null) && ReferenceEquals(activeWindow, window);

                // Only clear the active window when the closing window is the one bound to the target.
                if (windowMatches)
                    activeWindow = null;

                // Returns true when either the user or the window matched, even if the window was
                // not cleared, so a caller learns that the closing chat concerned the current
                // target.
                return targetMatches || windowMatches;
            }
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                targetUser = string.Empty;
                activeWindow = null;
            }
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private static bool IsUsable(PrivateChatRuntimeWindow window)
        {
            if (ReferenceEquals(window, null))
                return false;

            try
            {
                // Any exception while checking the dispatcher counts as unusable.
                return !ReferenceEquals(window.Dispatcher, null) && !window.Dispatcher.HasShutdownStarted;
            }
            catch
            {
                return false;
            }
        }
    }
}
