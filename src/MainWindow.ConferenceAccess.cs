/*
 * Exposes the main window's private server conference state to other windows through read-only
 * properties. Each property reads its fields under privateConferenceSync, so it never sees a
 * half-updated session. The file also opens the single Access & Security window that works with
 * this state. That window lives in one field: a repeat request either refreshes and focuses the
 * existing window or replaces it when a different owner is asked for. Failures while opening are
 * logged, sounded and reported as a system message rather than thrown.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObneBex.Services.Camera;
using ObneBex.Services.Camera.Sipsorcery;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// A session counts as active only when privateConferenceId holds non-whitespace text; the
        /// lock, key and capacity fields play no part.
        /// </summary>
        internal bool ConferencePrivateSessionActive
        {
            get
            {
                lock (privateConferenceSync)
                {
                    return !string.IsNullOrWhiteSpace(privateConferenceId);
                }
            }
        }

        /// <summary>
        /// The stored host is compared with the local username ignoring case, and a null username
        /// is compared as an empty string. The result can only be true while a session id is set.
        /// </summary>
        internal bool ConferencePrivateSessionIsHost
        {
            get
            {
                lock (privateConferenceSync)
                {
                    return !string.IsNullOrWhiteSpace(privateConferenceId) &&
                           string.Equals(privateConferenceHost, username ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        internal string ConferencePrivateSessionId
        {
            get
            {
                lock (privateConferenceSync)
                {
                    // Null fields are returned as empty strings, so callers of these getters never
                    // receive null.
                    return privateConferenceId ?? string.Empty;
                }
            }
        }

        internal string ConferencePrivateHost
        {
            get
            {
                lock (privateConferenceSync)
                {
                    return privateConferenceHost ?? string.Empty;
                }
            }
        }

        internal string ConferencePrivateJoinKey
        {
            get
            {
                lock (privateConferenceSync)
                {
                    return privateConferenceJoinKey ?? string.Empty;
                }
            }
        }

        internal bool ConferencePrivateLocked
        {
            get
            {
                lock (privateConferenceSync)
                {
                    return privateConferenceLocked;
                }
            }
        }

        internal bool ConferencePrivateKeyEnabled
        {
            get
            {
                lock (privateConferenceSync)
                {
                    return privateConferenceKeyEnabled;
                }
            }
        }

        internal int ConferencePrivateCapacity
        {
            get
            {
                lock (privateConferenceSync)
                {
                    // Capacity never reads below 2: a stored 0 or 1 is reported as 2, while a
                    // stored 10 is reported as 10.
                    return Math.Max(2, privateConferenceCapacity);
                }
            }
        }

        internal bool ConferenceUnifiedServerApiAvailable
        {
            get
            {
                lock (privateConferenceSync)
                {
                    return privateConferenceUnifiedApiAvailable;
                }
            }
        }

        internal bool ConferenceUnifiedServerApiChecked
        {
            get
            {
                lock (privateConferenceSync)
                {
                    return privateConferenceUnifiedApiChecked;
                }
            }
        }

        internal string ConferenceUnifiedServerApiVersion
        {
            get
            {
                lock (privateConferenceSync)
                {
                    return privateConferenceUnifiedApiVersion ?? string.Empty;
                }
            }
        }

        internal IList<string> ConferencePrivateMembers
        {
            get
            {
                lock (privateConferenceSync)
                {
                    // Returns a copy made under the lock, so a caller can enumerate it while other
                    // threads change the member list.
                    return new List<string>(privateConferenceMembers);
                }
            }
        }

        internal string ConferencePrivateStatusText
        {
            get
            {
                lock (privateConferenceSync)
                {
                    // With no session id the fixed text is returned and the role, lock state and
                    // counts are not computed.
                    if (string.IsNullOrWhiteSpace(privateConferenceId))
                    {
                        return "No server conference active";
                    }

                    string role = string.Equals(privateConferenceHost, username ?? string.Empty, StringComparison.OrdinalIgnoreCase) ? "HOST" : "MEMBER";
                    // A locked session reports "JOINING LOCKED" whatever the key flag says; the
                    // key flag decides only when the session is unlocked.
                    string lockState = privateConferenceLocked ? "JOINING LOCKED" : (privateConferenceKeyEnabled ? "INVITES + KEY OPEN" : "INVITE ONLY");
                    // Example: not host, unlocked, key enabled, 2 members and a stored capacity of
                    // 1 give "MEMBER  •  INVITES + KEY OPEN  •  2 / 2", since capacity is raised
                    // to 2.
                    return role + "  •  " + lockState + "  •  " + privateConferenceMembers.Count.ToString() + " / " + Math.Max(2, privateConferenceCapacity).ToString();
                }
            }
        }

        private static HttpClient CreatePrivateConferenceHttpClient()
        {
            // Each call returns a new client whose requests time out after 15 seconds.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        private void PrivateConferenceButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPrivateConferenceAccessWindow();
        }

        internal void ShowPrivateConferenceAccessWindow()
        {
            ShowPrivateConferenceAccessWindow(this);
        }

        internal void ShowPrivateConferenceAccessWindow(Window preferredOwner)
        {
            try
            {
                Window ownerWindow = preferredOwner;
                // Falls back to this main window when the preferred owner is null or not visible.
                if (ownerWindow == null || !ownerWindow.IsVisible)
                {
                    ownerWindow = this;
                }

                if (privateConferenceAccessWindow != null)
                {
                    try
                    {
                        // An open window that belongs to a different owner is closed and dropped,
                        // so a new one is built below under the requested owner.
                        if (privateConferenceAccessWindow.IsVisible && ownerWindow != null && !ReferenceEquals(privateConferenceAccessWindow.Owner, ownerWindow))
                        {
                            privateConferenceAccessWindow.Close();
                            privateConferenceAccessWindow = null;
                        }
                        else if (privateConferenceAccessWindow.IsVisible)
                        {
                            // A visible window with the same owner is restored if minimized,
                            // reloaded from this window's state and brought forward, and no second
                            // window is created.
                            if (privateConferenceAccessWindow.WindowState == WindowState.Minimized)
                            {
                                privateConferenceAccessWindow.WindowState = WindowState.Normal;
                            }

                            privateConferenceAccessWindow.RefreshFromMainWindow();
                            privateConferenceAccessWindow.Activate();
                            privateConferenceAccessWindow.Focus();
                            return;
                        }
                    }
                    catch
                    {
                        // Any exception while inspecting or closing the old window clears the
                        // reference, and execution continues to build a fresh window.
                        privateConferenceAccessWindow = null;
                    }
                }

                PrivateConferenceAccessWindow window = new PrivateConferenceAccessWindow(this);
                privateConferenceAccessWindow = window;
                window.Owner = ownerWindow;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                window.Closed += (s, evt) =>
                {
                    // The reference is cleared only if it still points at this window, so a
                    // replaced window that closes later cannot wipe out its successor.
                    if (ReferenceEquals(privateConferenceAccessWindow, window))
                    {
                        privateConferenceAccessWindow = null;
                    }
                };
                window.Show();
                window.Activate();
                window.Focus();
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShowPrivateConferenceAccessWindow failed.", ex);
                PlayErrorSound();
                // GetBaseException reports the innermost exception's message to the user.
                AddSystemMessage("[CONFERENCE] Access & Security could not open: " + ex.GetBaseException().Message);
            }
        }

        internal Task<PrivateConferenceClientResult> CreatePrivateConferenceAsync()
        {
            // Passes 10 to the overload that takes an int argument.
            return CreatePrivateConferenceAsync(10);
        }
    }
}
