/*
 * Pulls current conference data through getter delegates and pushes it into the view through
 * action delegates, so one refresh pass runs in a fixed order. Refresh updates the invite people
 * lists, the roster, media state, the incoming-invite banner and the capacity hint, then the
 * workspace. It turns any exception into an error status instead of throwing. ApplyCapabilityGate
 * sets the start, share and select-all buttons and the invite list's selection mode from a
 * capability snapshot, and logs failures rather than rethrowing them. Every delegate and the
 * invite list controller are required at construction; the buttons and status text may be null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Coordinates conference status refresh across people lists, roster, invitation prompts, and capability presentation.
    /// </summary>
    internal sealed class ConferenceStatusSynchronizationController
    {
        private readonly Func<IEnumerable<string>> getRoomUsers;
        private readonly Func<IEnumerable<string>> getFriends;
        private readonly Func<IEnumerable<string>> getParticipants;
        private readonly Func<CameraConferenceMediaState> getMediaState;
        private readonly Func<bool> hasIncomingInvite;
        private readonly Func<string> getIncomingUser;
        private readonly Func<string> getPinnedUser;
        private readonly Func<string> getActiveSpeaker;
        private readonly Action<IEnumerable<string>, IEnumerable<string>> refreshPeople;
        private readonly Action<IEnumerable<string>> updateParticipants;
        private readonly Action<CameraConferenceMediaState> applyMediaState;
        private readonly Action<string> showIncomingInvite;
        private readonly Action hideIncomingInvite;
        private readonly Action<string> updateParticipantHint;
        private readonly Action refreshWorkspace;
        private readonly Action<string, bool> setStatus;
        private readonly ConferenceInviteListController inviteListController;
        private readonly Button startButton;
        private readonly Button shareButton;
        private readonly Button selectAllButton;
        private readonly TextBlock statusText;

        public ConferenceStatusSynchronizationController(Func<IEnumerable<string>> getRoomUsers,
            Func<IEnumerable<string>> getFriends,
            Func<IEnumerable<string>> getParticipants,
            Func<CameraConferenceMediaState> getMediaState,
            Func<bool> hasIncomingInvite,
            Func<string> getIncomingUser,
            Func<string> getPinnedUser,
            Func<string> getActiveSpeaker,
            Action<IEnumerable<string>, IEnumerable<string>> refreshPeople,
            Action<IEnumerable<string>> updateParticipants,
            Action<CameraConferenceMediaState> applyMediaState,
            Action<string> showIncomingInvite,
            Action hideIncomingInvite,
            Action<string> updateParticipantHint,
            Action refreshWorkspace,
            Action<string, bool> setStatus,
            ConferenceInviteListController inviteListController,
            Button startButton,
            Button shareButton,
            Button selectAllButton,
            TextBlock statusText)
        {
            // Each required dependency is checked here, so the methods below call them without
            // null checks; a missing one fails when the controller is built, not during a refresh.
            this.getRoomUsers = getRoomUsers ?? throw new ArgumentNullException(nameof(getRoomUsers));
            this.getFriends = getFriends ?? throw new ArgumentNullException(nameof(getFriends));
            this.getParticipants = getParticipants ?? throw new ArgumentNullException(nameof(getParticipants));
            this.getMediaState = getMediaState ?? throw new ArgumentNullException(nameof(getMediaState));
            this.hasIncomingInvite = hasIncomingInvite ?? throw new ArgumentNullException(nameof(hasIncomingInvite));
            this.getIncomingUser = getIncomingUser ?? throw new ArgumentNullException(nameof(getIncomingUser));
            this.getPinnedUser = getPinnedUser ?? throw new ArgumentNullException(nameof(getPinnedUser));
            this.getActiveSpeaker = getActiveSpeaker ?? throw new ArgumentNullException(nameof(getActiveSpeaker));
            this.refreshPeople = refreshPeople ?? throw new ArgumentNullException(nameof(refreshPeople));
            this.updateParticipants = updateParticipants ?? throw new ArgumentNullException(nameof(updateParticipants));
            this.applyMediaState = applyMediaState ?? throw new ArgumentNullException(nameof(applyMediaState));
            this.showIncomingInvite = showIncomingInvite ?? throw new ArgumentNullException(nameof(showIncomingInvite));
            this.hideIncomingInvite = hideIncomingInvite ?? throw new ArgumentNullException(nameof(hideIncomingInvite));
            this.updateParticipantHint = updateParticipantHint ?? throw new ArgumentNullException(nameof(updateParticipantHint));
            this.refreshWorkspace = refreshWorkspace ?? throw new ArgumentNullException(nameof(refreshWorkspace));
            this.setStatus = setStatus ?? throw new ArgumentNullException(nameof(setStatus));
            this.inviteListController = inviteListController ?? throw new ArgumentNullException(nameof(inviteListController));
            this.startButton = startButton;
            this.shareButton = shareButton;
            this.selectAllButton = selectAllButton;
            this.statusText = statusText;
        }

        /// <summary>
        /// Normalizes a null result from the getter to an empty string.
        /// </summary>
        public string PinnedUser
        {
            get { return getPinnedUser() ?? string.Empty; }
        }

        public string ActiveSpeaker
        {
            get { return getActiveSpeaker() ?? string.Empty; }
        }

        public void Refresh(bool privateCallMode)
        {
            // A throw partway through leaves earlier steps applied and skips the later ones. For
            // example, if applyMediaState throws, the people lists and roster are already updated,
            // but the banner and hint keep their old values.
            try
            {
                // Both sources are read fresh on every pass and passed together, so the people
                // list is rebuilt from one consistent pair.
                refreshPeople(getRoomUsers(), getFriends());
                updateParticipants(getParticipants());
                applyMediaState(getMediaState());

                // Every pass either shows or hides the banner, so it follows the current invite
                // state and never stays stale.
                if (hasIncomingInvite()) showIncomingInvite(getIncomingUser()); else hideIncomingInvite();
                // The hint is chosen only by the privateCallMode flag; the participant limits in
                // it are display text and are not enforced here.
                updateParticipantHint(privateCallMode
                    ? "PRIVATE CONFERENCE • Up to 10 participants.\nLocal preview stays pinned while remote cameras page automatically."
                    : "PUBLIC CONFERENCE • Up to 25 participants.\nLocal preview stays pinned; remote cameras page five at a time.");
                // Runs last so the workspace refresh sees the already updated lists, roster and
                // media state.
                refreshWorkspace();
            }
            catch (Exception ex)
            {
                setStatus("Conference refresh failed: " + ex.GetBaseException().Message, true);
            }
        }

        public void ApplyCapabilityGate(ConferenceCapabilitySnapshot capability)
        {
            try
            {
                // A null snapshot leaves every control as it was.
                if (capability == null) return;

                if (startButton != null)
                {
                    startButton.IsEnabled = capability.IsAvailable;
                    // When the feature is unavailable, the tooltip repeats the snapshot's
                    // StatusText, which is also written to the status line below.
                    startButton.ToolTip = capability.IsAvailable
                        ? "Start a conference with the selected participant or participants."
                        : capability.StatusText;
                }

                if (shareButton != null)
                {
                    shareButton.IsEnabled = capability.ScreenShareAvailable;
                    // Besides being disabled, an unavailable share button is dimmed to 0.48
                    // opacity.
                    shareButton.Opacity = capability.ScreenShareAvailable ? 1.0 : 0.48;
                    shareButton.ToolTip = capability.ScreenShareAvailable
                        ? "Share a selected screen or window."
                        : "Screen sharing is unavailable until conference signaling is connected.";
                }

                if (selectAllButton != null)
                {
                    selectAllButton.IsEnabled = capability.MultiParticipantAvailable;
                    selectAllButton.ToolTip = capability.MultiParticipantAvailable
                        ? "Select multiple conference participants."
                        : "Multi-participant selection is unavailable until conference signaling is connected.";
                }

                // Selection mode follows the same flag as the select-all button, so without
                // multi-participant support the invite list is in single-selection mode.
                inviteListController.SetMultiSelection(capability.MultiParticipantAvailable);
                if (statusText != null) statusText.Text = capability.StatusText;
            }
            catch (Exception ex)
            {
                // Logged rather than shown in the status text, unlike Refresh failures.
                AppLogger.Error("ConferenceStatusSynchronizationController.ApplyCapabilityGate failed.", ex);
            }
        }
    }
}
