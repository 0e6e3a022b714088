/*
 * Composes a conference window out of controllers that each own one group of controls, and
 * connects them to the owning MainWindow through delegates. The constructor collects the named
 * XAML elements into a registry, then creates every controller, passing it getters and actions
 * from MainWindow and sinks from this class. User actions run through RunBusyAsync, whose
 * coordinator was built with SetBusyPresentation, SetStatus and RefreshFromMainWindow. The status
 * synchronizer reads MainWindow state and pushes it back through RefreshPeople,
 * UpdateParticipants, ApplyMediaState and RefreshWorkspace. The lifecycle controller ends the
 * window in CleanupWindowResources, which sets windowClosed so that later callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ObneBex.Services.Camera;
using ObneBex.Services.Camera.Window;

namespace ObneBex
{
    /// <summary>
    /// The Conference Command Center. It holds no conference state of its own beyond what the
    /// user is doing in it: every action goes to the MainWindow Conference* members, and
    /// RefreshFromMainWindow pulls the authoritative state back. The controllers in
    /// Services/Camera/Window own the wiring; this class only composes them.
    /// </summary>
    public partial class VideoConferenceWindow : System.Windows.Window
    {
        /// <summary>
        /// Owner and source of every conference operation and state read; the constructor throws
        /// rather than accept null, so later code uses it without null checks.
        /// </summary>
        private readonly MainWindow mainWindow;
        /// <summary>
        /// Local copy of the hands-free, push-to-talk, camera, screen-share and private-call flags,
        /// shared with the device panel and screen-share controllers and overwritten from
        /// MainWindow in ApplyMediaState.
        /// </summary>
        private readonly ConferenceWindowSessionState sessionState = new ConferenceWindowSessionState();
        private readonly ConferenceWindowStatePresenter statePresenter = new ConferenceWindowStatePresenter();
        private readonly ConferenceParticipantViewModel participantViewModel = new ConferenceParticipantViewModel();
        /// <summary>
        /// Built right after InitializeComponent; most later controllers take their controls from
        /// here, while a few XAML elements such as ChatTargetComboBox and the first and last page
        /// buttons are passed directly.
        /// </summary>
        private readonly ConferenceRuntimeControlRegistry controls;
        /// <summary>
        /// Its IsBusy flag is read by the device panel, the presenters and the camera grid render,
        /// so every busy action must go through RunBusyAsync to be counted.
        /// </summary>
        private readonly ConferenceActionCoordinator actionCoordinator;
        private readonly ConferenceWindowBootstrapController bootstrapController;
        private readonly ConferenceWindowPlacementController placementController;
        private readonly ConferenceWindowLifecycleController lifecycleController;
        private readonly ConferenceWorkspacePresentationController workspacePresentation;
        private readonly ConferenceTabNavigationController tabNavigation;
        private readonly ConferenceKeyboardCommandController keyboardCommands;
        private readonly ConferenceInviteListController inviteList;
        private readonly ConferenceParticipantPresentationController participantPresentation;
        private readonly ConferenceLocalPreviewTileCoordinator localPreviewTiles;
        private readonly ConferenceCameraTileExpansionController tileExpansion;
        private readonly ConferenceCameraPagingController pagingController;
        private readonly ConferenceCommandStateController commandState;
        private readonly ConferenceDevicePanelController devicePanel;
        private readonly ConferenceMediaViewerController mediaViewer;
        private readonly ConferenceScreenShareUiController screenShareUi;
        private readonly ConferenceChatController chatController;
        private readonly ConferenceEmojiMenuController emojiMenu;
        private readonly ConferenceAdminCommandController adminCommands;
        private readonly ConferenceToolbarController toolbarController;
        private readonly ConferencePrimaryCommandController primaryCommands;
        private readonly ConferenceStatusSynchronizationController statusSync;
        /// <summary>
        /// Tiles that already carry the double-click handler, with the name each one was last
        /// built for; tiles outlive a page change, so the handler is added once per tile.
        /// </summary>
        private readonly Dictionary<Border, string> tileNames = new Dictionary<Border, string>();
        /// <summary>
        /// Set only in CleanupWindowResources and never cleared; RefreshFromMainWindow, chat
        /// appends, grid renders and audio level updates all return early once it is true.
        /// </summary>
        private bool windowClosed;

        public VideoConferenceWindow(MainWindow owner)
        {
            // The null check runs before InitializeComponent, so no XAML is loaded for a window
            // without an owner.
            mainWindow = owner ?? throw new ArgumentNullException(nameof(owner));
            // Named XAML fields are null until this call, so the registry and every controller
            // below must be built after it.
            InitializeComponent();

            // The argument order must match the registry's constructor parameters; swapping two
            // controls of the same type would still compile but wire the wrong element.
            controls = new ConferenceRuntimeControlRegistry(
                WorkspaceTabsControl,
                RoomTextBlock,
                StatusTextBlock,
                DeviceTextBlock,
                IncomingInviteBanner,
                IncomingInviteTextBlock,
                IncomingAcceptButton,
                IncomingDeclineButton,
                ParticipantHintTextBlock,
                ParticipantListBox,
                ConferenceChatHistoryList,
                ConferenceChatInputBox,
                ConferenceEmojiButtonXaml,
                CameraTileUniformGrid,
                CameraPageTextBlock,
                PreviousCameraPageButtonXaml,
                NextCameraPageButtonXaml,
                ScreenSharePreviewPanel,
                ScreenSharePreviewImage,
                ScreenShareSourceTextBlock,
                SearchPeopleTextBox,
                PeopleListBox,
                RefreshConferenceButton,
                StartConferenceButton,
                FriendsTabListBox,
                AddFriendTextBox,
                HandsFreeButtonXaml,
                PushToTalkButtonXaml,
                CameraButtonXaml,
                ShareScreenButtonXaml,
                AcceptInviteButtonXaml,
                LeaveConferenceButtonXaml,
                CloseWindowButton,
                SelectAllPeopleButton,
                ClearPeopleButton,
                ReturnToConferenceButton,
                ConferenceSendButton);

            // SetStatus forwards to this presenter, so it is attached before any controller that
            // is handed SetStatus can report anything.
            statePresenter.Attach(
                controls.StatusText,
                controls.RoomText,
                controls.DeviceText,
                controls.HandsFreeButton,
                controls.PushToTalkButton,
                controls.CameraButton,
                controls.ShareButton,
                controls.ToolbarAcceptButton,
                StageIssueOverlay,
                StageIssueIconText,
                StageIssueTitleText,
                StageIssueDetailText);

            // The three callbacks are instance methods that reach commandState, statusSync and the
            // other controllers assigned further down, so they must not be invoked before the
            // constructor finishes.
            actionCoordinator = new ConferenceActionCoordinator(SetBusyPresentation, SetStatus, RefreshFromMainWindow);
            // Receives the load and closing handlers; it is disposed last in cleanup, after every
            // other controller has been released.
            bootstrapController = new ConferenceWindowBootstrapController(this, OnWindowLoadedAsync, OnWindowClosingAsync);
            placementController = new ConferenceWindowPlacementController(this, AppLogger.Error);
            // Gets a media state getter, MainWindow's leave call, the busy runner, Close and the
            // cleanup routine, so leaving and closing both end in CleanupWindowResources.
            lifecycleController = new ConferenceWindowLifecycleController(
                this,
                () => mainWindow.ConferenceCurrentMediaState,
                mainWindow.ConferenceLeaveAsync,
                RunBusyAsync,
                Close,
                CleanupWindowResources);

            workspacePresentation = new ConferenceWorkspacePresentationController(
                controls.WorkspaceTabs,
                controls.FriendsTabList,
                ChatTargetComboBox,
                controls.IncomingBanner,
                controls.IncomingText,
                controls.ParticipantHintText,
                controls.RoomText,
                controls.StatusText);
            tabNavigation = new ConferenceTabNavigationController(controls.WorkspaceTabs, ChatTargetComboBox);
            // The predicate is true only while the invite banner exists and is visible, which lets
            // the keyboard controller dismiss it through HideIncomingInvite.
            keyboardCommands = new ConferenceKeyboardCommandController(
                this,
                () => controls.IncomingBanner != null && controls.IncomingBanner.Visibility == Visibility.Visible,
                workspacePresentation.HideIncomingInvite);

            // Reads the current user lazily through a getter, so a later change of user in
            // MainWindow is seen on the next list refresh.
            inviteList = new ConferenceInviteListController(() => mainWindow.ConferenceCurrentUser);
            inviteList.Attach(controls.SearchBox, controls.PeopleList);
            participantPresentation = new ConferenceParticipantPresentationController(participantViewModel, controls.ParticipantList, AdminParticipantListBox);

            // Attach and detach belong to MainWindow, and the camera-on predicate reads
            // sessionState at call time, so the local preview follows the latest media state.
            localPreviewTiles = new ConferenceLocalPreviewTileCoordinator(
                mainWindow.ConferenceAttachLocalPreviewTile,
                mainWindow.ConferenceDetachLocalPreviewTile,
                () => sessionState.CameraOn);
            // Given RenderCameraGrid so collapsing an expanded tile can rebuild the grid;
            // RenderCameraGrid itself skips work while a tile is expanded.
            tileExpansion = new ConferenceCameraTileExpansionController(controls.CameraTileGrid, RenderCameraGrid, SetStatus);
            // The paging controller builds tiles through CreateCameraTile, clears any expansion
            // and reattaches the local preview as part of its own rendering.
            pagingController = new ConferenceCameraPagingController(
                controls.CameraTileGrid,
                controls.CameraPageText,
                FirstCameraPageButton,
                controls.PreviousCameraPageButton,
                controls.NextCameraPageButton,
                LastCameraPageButton,
                CreateCameraTile,
                tileExpansion.ClearExpansionState,
                localPreviewTiles.Reattach);

            // Start, share and select-all follow the capability gate, and the media buttons follow
            // the state presenter, so neither group is listed here.
            commandState = new ConferenceCommandStateController(
                new Button[]
                {
                    controls.RefreshButton,
                    controls.ClearPeopleButton,
                    controls.ConferenceSendButton,
                    controls.ConferenceEmojiButton,
                    ShareImageButton,
                    ShareFileButton,
                    InviteFriendButton,
                    AddFriendButton,
                    RetryDevicesButton,
                    PinParticipantButton,
                    HostMuteParticipantButton,
                    RemoveParticipantButton
                },
                controls.IncomingAcceptButton,
                controls.IncomingDeclineButton,
                pagingController);

            // Receives MainWindow's microphone and camera setters plus the busy predicate, the
            // busy runner and RefreshPresentation, so toggles are serialized and redrawn like
            // other actions.
            devicePanel = new ConferenceDevicePanelController(
                sessionState,
                mainWindow.ConferenceSetMicrophoneAsync,
                mainWindow.ConferenceSetCameraAsync,
                GetCameraAvailabilityText,
                () => actionCoordinator.IsBusy,
                RunBusyAsync,
                SetStatus,
                RefreshPresentation);

            mediaViewer = new ConferenceMediaViewerController(this, SetStatus);
            // Shares sessionState with the device panel; MainWindow's setter and frame publisher
            // do the network side, and the media viewer's Open shows a full preview.
            screenShareUi = new ConferenceScreenShareUiController(
                this,
                sessionState,
                controls.ScreenSharePreviewPanel,
                controls.ScreenSharePreviewImage,
                controls.ScreenShareSourceText,
                CameraStageGrid,
                mainWindow.ConferenceSetScreenShareAsync,
                mainWindow.ConferencePublishScreenShareFrame,
                RunBusyAsync,
                SetStatus,
                RefreshPresentation,
                mediaViewer.Open);

            // The send delegate chooses room or private chat from the chat target box, and
            // failures reach SetStatus.
            chatController = new ConferenceChatController(SendConferenceChatAsync, SetStatus);
            chatController.Attach(controls.ConferenceChatHistoryList, controls.ConferenceChatInput);
            emojiMenu = new ConferenceEmojiMenuController(controls.ConferenceEmojiButton, controls.ConferenceChatInput);

            // Commands go to the participant selected in the admin list at the moment they run,
            // through MainWindow's admin control call.
            adminCommands = new ConferenceAdminCommandController(
                participantPresentation.GetSelectedAdminParticipant,
                mainWindow.ConferenceAdminControlAsync,
                RunBusyAsync,
                SetStatus);

            // Creating a delegate from a method group on a null instance throws, so devicePanel,
            // screenShareUi, workspacePresentation and lifecycleController must already be
            // assigned here.
            toolbarController = new ConferenceToolbarController(
                devicePanel.ToggleHandsFreeAsync,
                devicePanel.PressPushToTalkAsync,
                devicePanel.ReleasePushToTalkAsync,
                devicePanel.ToggleCameraAsync,
                screenShareUi.ToggleAsync,
                () => mainWindow.ConferenceHasIncomingInvite,
                RunBusyAsync,
                mainWindow.ConferenceAcceptAsync,
                workspacePresentation.HideIncomingInvite,
                RefreshFromMainWindow,
                lifecycleController.LeaveAndCloseAsync,
                SetStatus);
            toolbarController.Attach(
                controls.HandsFreeButton,
                controls.PushToTalkButton,
                controls.CameraButton,
                controls.ShareButton,
                controls.ToolbarAcceptButton,
                controls.LeaveButton);

            // For the same reason inviteList, tabNavigation, pagingController and screenShareUi
            // must exist before this call; AddFriend is passed as a string action.
            primaryCommands = new ConferencePrimaryCommandController(
                controls.PeopleList,
                controls.SelectAllButton,
                controls.ClearPeopleButton,
                controls.ReturnToConferenceButton,
                controls.PreviousCameraPageButton,
                controls.NextCameraPageButton,
                controls.StartButton,
                controls.ConferenceSendButton,
                controls.RefreshButton,
                controls.IncomingAcceptButton,
                controls.IncomingDeclineButton,
                AddFriendButton,
                controls.AddFriendTextBox,
                controls.ScreenSharePreviewImage,
                StartSelectedAsync,
                inviteList.SelectAll,
                inviteList.ClearSelection,
                tabNavigation.ShowConference,
                pagingController.ShowPrevious,
                pagingController.ShowNext,
                SendCurrentChatAsync,
                RefreshConferenceAsync,
                AcceptIncomingAsync,
                DeclineIncomingAsync,
                AddFriend,
                screenShareUi.OpenViewer);
            // Event handlers are hooked here and released by Dispose in CleanupWindowResources.
            primaryCommands.Attach();

            // Every getter reads MainWindow when the refresh runs rather than now, and the results
            // flow into this class's RefreshPeople, UpdateParticipants, ApplyMediaState and
            // RefreshWorkspace.
            statusSync = new ConferenceStatusSynchronizationController(
                () => mainWindow.ConferenceRoomUsers,
                () => mainWindow.ConferenceFriends,
                () => mainWindow.ConferenceParticipantRows,
                () => mainWindow.ConferenceCurrentMediaState,
                () => mainWindow.ConferenceHasIncomingInvite,
                () => mainWindow.ConferenceIncomingUser,
                () => mainWindow.ConferencePinnedUser,
                () => mainWindow.ConferenceActiveSpeaker,
                RefreshPeople,
                UpdateParticipants,
                ApplyMediaState,
                workspacePresentation.ShowIncomingInvite,
                workspacePresentation.HideIncomingInvite,
                workspacePresentation.SetParticipantHint,
                RefreshWorkspace,
                SetStatus,
                inviteList,
                controls.StartButton,
                controls.ShareButton,
                controls.SelectAllButton,
                controls.StatusText);

            // Runs last because its handlers use pagingController, adminCommands and the other
            // controllers created above.
            WireWindowOnlyControls();
        }

        internal bool IsPrivateCallMode
        {
            // Reflects the flag stored by ConfigurePrivateCall.
            get { return sessionState.IsPrivateCall; }
        }

        internal void ApplyCapabilityGate(ConferenceCapabilitySnapshot capability)
        {
            // The synchronizer holds the start, share and select-all buttons, which follow the
            // capability gate rather than the command state controller.
            statusSync.ApplyCapabilityGate(capability);
        }

        internal void ConfigurePrivateCall(string targetUser)
        {
            // Session state is updated first; the invite list then selects
            // sessionState.PrivateCallTarget, the stored value, rather than the raw argument.
            sessionState.ConfigurePrivateCall(targetUser);
            workspacePresentation.ConfigurePrivateCall(targetUser);
            inviteList.SelectByName(sessionState.PrivateCallTarget);
        }

        /// <summary>
        /// Pulls people, roster, media state and the invite banner from MainWindow. A closed window
        /// ignores the call, since its controllers are already released.
        /// </summary>
        internal void RefreshFromMainWindow()
        {
            if (windowClosed) return;
            // The private-call flag is passed so the synchronizer can treat a private call
            // differently from a conference.
            statusSync.Refresh(sessionState.IsPrivateCall);
        }

        /// <summary>
        /// CONFCHATFROM rows of a private conference. The packet may be handled off the UI thread.
        /// </summary>
        internal void AppendPrivateConferenceChat(string sender, string message)
        {
            // Off the UI thread the call re-posts itself to the dispatcher and returns, so the
            // closed and empty checks below always run on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => AppendPrivateConferenceChat(sender, message)));
                return;
            }

            // Blank messages are dropped; a blank sender becomes "Conference", so sender null and
            // message " hi " add "Conference: hi".
            if (windowClosed || string.IsNullOrWhiteSpace(message)) return;
            string from = string.IsNullOrWhiteSpace(sender) ? "Conference" : sender.Trim();
            chatController.AddSystemMessage(from + ": " + message.Trim());
        }

        internal void PrepareForApplicationShutdown()
        {
            lifecycleController.PrepareForApplicationShutdown();
        }

        /// <summary>
        /// Steps run in order: fit the window, subscribe to audio levels, hand over the accept
        /// button, pull state, then refresh devices.
        /// </summary>
        private async Task OnWindowLoadedAsync()
        {
            try
            {
                placementController.FitInsideWorkingArea();
                // Removed again in CleanupWindowResources; without that removal MainWindow would
                // keep calling into the closed window.
                mainWindow.ConferenceAudioLevelChanged += MainWindow_ConferenceAudioLevelChanged;
                mainWindow.ConferenceAttachAcceptButton(controls.IncomingAcceptButton);
                RefreshFromMainWindow();
                await mainWindow.ConferenceRefreshDevicesAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Any failure in the steps above is reported to MainWindow before the window
                // closes itself.
                await mainWindow.HandleConferenceWindowStartupFailureAsync(ex).ConfigureAwait(true);
                Close();
            }
        }

        private Task OnWindowClosingAsync(CancelEventArgs e)
        {
            // The lifecycle controller decides whether closing proceeds and runs the cleanup.
            return lifecycleController.HandleClosingAsync(e);
        }

        private Task RunBusyAsync(string workingText, Func<Task> action)
        {
            // The working text and action go to the coordinator, whose busy changes come back
            // through SetBusyPresentation.
            return actionCoordinator.RunAsync(workingText, action);
        }

        private void SetStatus(string message, bool error)
        {
            statePresenter.SetStatus(message, error);
        }

        private void SetBusyPresentation(bool busy)
        {
            // The incoming-invite flag is passed along with the busy flag, so command enablement
            // is computed from both.
            commandState.SetBusy(busy, mainWindow.ConferenceHasIncomingInvite);
            RefreshPresentation();
        }

        private void RefreshPresentation()
        {
            // Combines the local toggles in sessionState with the busy flag and MainWindow's
            // invite and device-presence flags.
            statePresenter.PresentToggleState(
                sessionState.HandsFree,
                sessionState.PushToTalkHeld,
                sessionState.CameraOn,
                sessionState.ScreenSharing,
                actionCoordinator.IsBusy,
                mainWindow.ConferenceHasIncomingInvite,
                mainWindow.ConferenceHasCameraDevice,
                mainWindow.ConferenceHasMicrophoneDevice);
        }

        private string GetCameraAvailabilityText()
        {
            // With a camera present the text says startup failed; with none it says no camera was
            // detected and points to Retry Devices.
            return mainWindow.ConferenceHasCameraDevice
                ? "The camera could not be started. Close other apps using the webcam, allow Windows camera access, then try again."
                : "No camera was detected. Camera is Off. Connect a webcam, allow Windows camera access, then choose Retry Devices.";
        }

        private void RefreshPeople(IEnumerable<string> roomUsers, IEnumerable<string> friends)
        {
            // A null friends sequence becomes an empty list, and one copy is shared by the invite
            // list and the friend and chat target lists.
            List<string> friendList = friends == null ? new List<string>() : new List<string>(friends);
            inviteList.Refresh(roomUsers, friendList);
            workspacePresentation.RefreshFriendsAndChatTargets(friendList);
        }

        private void UpdateParticipants(IEnumerable<string> participantRows)
        {
            // Presenting first updates participantPresentation.Rows, which RenderCameraGrid reads
            // right after.
            participantPresentation.Present(participantRows, statusSync.PinnedUser, statusSync.ActiveSpeaker);
            RenderCameraGrid();
        }

        /// <summary>
        /// MainWindow's media state is authoritative. A share that ended there (hang-up, leave)
        /// also stops the local capture, so no capture keeps running with nothing published.
        /// </summary>
        private void ApplyMediaState(CameraConferenceMediaState state)
        {
            if (state == null) return;
            // Example: the local UI is sharing but MainWindow reports sharing off after a hang-up,
            // so capture is stopped and the share UI is reset before the flags are copied.
            if (screenShareUi.IsSharing && !state.ScreenShareEnabled)
            {
                screenShareUi.CaptureService.Stop();
                screenShareUi.ApplyState(false);
            }

            // Only the microphone, camera and share flags are copied; hands-free and push-to-talk
            // stay local.
            sessionState.ApplyMediaState(state.MicrophoneEnabled, state.CameraEnabled, state.ScreenShareEnabled);
            statePresenter.PresentMediaState(state, sessionState.HandsFree, mainWindow.ConferenceHasCameraDevice);
            RefreshPresentation();
        }

        private void RefreshWorkspace()
        {
            // Same as SetBusyPresentation but with the coordinator's current busy flag instead of
            // a new one.
            commandState.SetBusy(actionCoordinator.IsBusy, mainWindow.ConferenceHasIncomingInvite);
            RefreshPresentation();
        }

        /// <summary>
        /// Private conferences take the server capacity, a private call 10 and a public conference
        /// 25, as ConferenceStartUsersAsync counts them.
        /// </summary>
        private int GetMaximumUsers()
        {
            // Example: an active private session with a capacity of 12 returns 12; otherwise a
            // private call returns 10 and anything else returns 25.
            if (mainWindow.ConferencePrivateSessionActive) return mainWindow.ConferencePrivateCapacity;
            return sessionState.IsPrivateCall ? 10 : 25;
        }

        /// <summary>
        /// An expanded tile keeps the stage until it is double-clicked again, so refreshes leave
        /// the grid alone meanwhile.
        /// </summary>
        private void RenderCameraGrid()
        {
            // A closed window has released its tiles, so it skips rendering as well.
            if (windowClosed || tileExpansion.IsExpanded) return;
            pagingController.RebuildAndRender(
                mainWindow.ConferenceCurrentUser,
                participantPresentation.Rows,
                statusSync.PinnedUser,
                statusSync.ActiveSpeaker,
                GetMaximumUsers(),
                actionCoordinator.IsBusy);
        }

        /// <summary>
        /// The paging controller names the local tile "name (You)"; every other name is a remote
        /// participant, whose tile MainWindow owns and feeds with frames.
        /// </summary>
        private Border CreateCameraTile(string name)
        {
            // Example: "Ann (You)" ends with " (You)" in any letter case and gets the local
            // preview tile, while "Bob" or a null name goes to MainWindow's remote tile lookup.
            CameraConferenceVideoTile tile = name != null && name.EndsWith(" (You)", StringComparison.OrdinalIgnoreCase)
                ? localPreviewTiles.GetOrCreate(name)
                : mainWindow.ConferenceGetRemoteVideoTile(name);
            // A missing tile is returned as null to the paging controller without any handler
            // being added.
            if (tile == null) return null;

            // Tiles outlive page changes, so the handler is added only the first time a Border is
            // seen, which keeps one double-click from toggling twice.
            if (!tileNames.ContainsKey(tile))
                tile.MouseLeftButtonDown += CameraTile_MouseLeftButtonDown;
            // The name is overwritten on every build, so a reused Border expands under the name it
            // was last built for.
            tileNames[tile] = name;
            return tile;
        }

        private void CameraTile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Single clicks are ignored; the second click of a double-click arrives with a
            // ClickCount of 2.
            if (e.ClickCount < 2) return;
            Border tile = sender as Border;
            string name;
            if (tile == null || !tileNames.TryGetValue(tile, out name)) return;
            tileExpansion.Toggle(tile, name);
            // Marking the event handled keeps the double-click from reaching elements beneath the
            // tile.
            e.Handled = true;
        }

        private async Task StartSelectedAsync()
        {
            // The selection is read before the busy action starts; an empty list still starts the
            // conference and shows the "ready" message.
            List<string> selected = inviteList.GetSelectedPeople();
            await RunBusyAsync("Starting conference...", async () =>
            {
                await mainWindow.ConferenceStartUsersAsync(selected).ConfigureAwait(true);
                tabNavigation.ShowConference();
                SetStatus(selected.Count == 0 ? "Conference ready. Invite people when you are ready." : "Conference invitations sent.", false);
            }).ConfigureAwait(true);
        }

        /// <summary>
        /// The chat target is "Room" or a friend chosen in the chat tab (or typed, the box is
        /// editable); friends get a private message, the room gets conference chat.
        /// </summary>
        private Task SendConferenceChatAsync(string message)
        {
            // A null selection gives an empty string, and then the editable box's typed text is
            // used instead.
            string target = Convert.ToString(ChatTargetComboBox.SelectedItem);
            if (string.IsNullOrWhiteSpace(target)) target = ChatTargetComboBox.Text;
            target = (target ?? string.Empty).Trim();
            // Example: " Alice " trims to "Alice" and goes out as a private message, while "room"
            // in any case or an empty target goes to room chat.
            if (target.Length == 0 || string.Equals(target, "Room", StringComparison.OrdinalIgnoreCase))
                return mainWindow.ConferenceSendRoomChatAsync(message);
            return mainWindow.ConferenceSendPrivateChatAsync(target, message);
        }

        private async Task SendCurrentChatAsync()
        {
            try
            {
                // Exceptions are caught here so a failed send is logged and shown in the status
                // line instead of propagating to the caller.
                await chatController.SendCurrentAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Conference chat send failed.", ex);
                SetStatus("Conference message failed: " + ex.GetBaseException().Message, true);
            }
        }

        private Task RefreshConferenceAsync()
        {
            return RunBusyAsync("Refreshing conference...", async () =>
            {
                // Friends are refreshed before devices, one after the other, and the status is set
                // only when both succeed.
                await mainWindow.ConferenceRefreshFriendsAsync().ConfigureAwait(true);
                await mainWindow.ConferenceRefreshDevicesAsync().ConfigureAwait(true);
                SetStatus("Conference refreshed.", false);
            });
        }

        private Task AcceptIncomingAsync()
        {
            return RunBusyAsync("Accepting conference invitation...", async () =>
            {
                // The banner is hidden and the conference tab shown only after the accept call
                // returns; an exception skips both.
                await mainWindow.ConferenceAcceptAsync().ConfigureAwait(true);
                workspacePresentation.HideIncomingInvite();
                tabNavigation.ShowConference();
            });
        }

        private Task DeclineIncomingAsync()
        {
            return RunBusyAsync("Declining conference invitation...", async () =>
            {
                // As with accepting, the banner stays visible if the decline call throws.
                await mainWindow.ConferenceDeclineAsync().ConfigureAwait(true);
                workspacePresentation.HideIncomingInvite();
                SetStatus("Invitation declined.", false);
            });
        }

        /// <summary>
        /// The primary command controller takes this as a string action, so it is async void and
        /// its caller cannot await it.
        /// </summary>
        private async void AddFriend(string targetUser)
        {
            await RunBusyAsync("Sending friend request...", async () =>
            {
                await mainWindow.ConferenceAddFriendAsync(targetUser).ConfigureAwait(true);
                // The text box is cleared only after the request succeeds, so a failed request
                // keeps the typed name.
                if (controls.AddFriendTextBox != null) controls.AddFriendTextBox.Clear();
                SetStatus("Friend request sent to " + targetUser + ".", false);
            }).ConfigureAwait(true);
        }

        /// <summary>
        /// The controls no controller owns: close, the first and last page buttons, the friend
        /// list, chat sharing, the layout and device settings, the host buttons and the
        /// diagnostic windows.
        /// </summary>
        private void WireWindowOnlyControls()
        {
            controls.CloseButton.Click += (s, e) => Close();
            FirstCameraPageButton.Click += (s, e) => pagingController.ShowFirst();
            LastCameraPageButton.Click += (s, e) => pagingController.ShowLast();
            // A stage resize rebuilds the grid so tile layout matches the new size, unless a tile
            // is expanded.
            CameraStageGrid.SizeChanged += (s, e) => RenderCameraGrid();

            // The friends list may be absent, in which case no double-click handler is hooked.
            if (controls.FriendsTabList != null)
                controls.FriendsTabList.MouseDoubleClick += (s, e) =>
                {
                    string friend = GetSelectedFriend();
                    // Double-clicking a real friend opens chat aimed at that friend; the
                    // placeholder row yields an empty name and does nothing.
                    if (friend.Length > 0) tabNavigation.ShowChatForUser(friend);
                };
            InviteFriendButton.Click += async (s, e) =>
            {
                string friend = GetSelectedFriend();
                // With no friend selected an error status is shown and no busy action runs.
                if (friend.Length == 0)
                {
                    SetStatus("Select a friend first.", true);
                    return;
                }
                await RunBusyAsync("Inviting " + friend + "...", async () =>
                {
                    await mainWindow.ConferenceInviteUserAsync(friend).ConfigureAwait(true);
                    SetStatus("Conference invite sent to " + friend + ".", false);
                }).ConfigureAwait(true);
            };

            // The flag selects image sharing when true and file sharing when false.
            ShareImageButton.Click += async (s, e) => await RunBusyAsync("Sharing image...", () => mainWindow.ConferenceShareFileOrImageAsync(true)).ConfigureAwait(true);
            ShareFileButton.Click += async (s, e) => await RunBusyAsync("Sharing file...", () => mainWindow.ConferenceShareFileOrImageAsync(false)).ConfigureAwait(true);

            // Only a ComboBoxItem whose Tag parses as an integer changes the mode; a Tag of "4"
            // sets four slots, any other selection is ignored.
            TileCountComboBox.SelectionChanged += (s, e) =>
            {
                ComboBoxItem item = TileCountComboBox.SelectedItem as ComboBoxItem;
                int slots;
                if (item != null && int.TryParse(Convert.ToString(item.Tag), out slots))
                    pagingController.SetTileCountMode(slots);
            };
            // Turning follow-speaker on renders at once so the grid jumps to the speaker; turning
            // it off leaves the current page as it is.
            FollowSpeakerCheckBox.Checked += (s, e) => { pagingController.SetAutoFollowSpeaker(true); RenderCameraGrid(); };
            FollowSpeakerCheckBox.Unchecked += (s, e) => pagingController.SetAutoFollowSpeaker(false);

            RetryDevicesButton.Click += async (s, e) => await RunBusyAsync("Retrying devices...", async () =>
            {
                await mainWindow.ConferenceRefreshDevicesAsync().ConfigureAwait(true);
                SetStatus("Devices refreshed.", false);
            }).ConfigureAwait(true);
            // Each diagnostic window is shown with this window passed to MainWindow's show method.
            OpenTestGuideButton.Click += (s, e) => mainWindow.ShowCameraTestGuideWindow(this);
            OpenParticipantRosterButton.Click += (s, e) => mainWindow.ShowCameraParticipantRosterWindow(this);
            OpenEventHistoryButton.Click += (s, e) => mainWindow.ShowCameraEventHistoryWindow(this);

            // These buttons send the same PIN, HOSTMUTE and HOSTKICK verbs as the context menu, to
            // the currently selected admin participant.
            PinParticipantButton.Click += async (s, e) => await adminCommands.ExecuteSelectedAsync("PIN", "Pinning participant...").ConfigureAwait(true);
            HostMuteParticipantButton.Click += async (s, e) => await adminCommands.ExecuteSelectedAsync("HOSTMUTE", "Muting participant...").ConfigureAwait(true);
            RemoveParticipantButton.Click += async (s, e) => await adminCommands.ExecuteSelectedAsync("HOSTKICK", "Removing participant...").ConfigureAwait(true);
            AdminParticipantListBox.ContextMenuOpening += AdminParticipantListBox_ContextMenuOpening;
        }

        private string GetSelectedFriend()
        {
            // A missing list or a null selection ends as an empty string, so callers check Length
            // and never see null.
            string friend = controls.FriendsTabList == null ? string.Empty : Convert.ToString(controls.FriendsTabList.SelectedItem);
            // A selected row starting with "No friends" is treated as no selection.
            if (string.IsNullOrWhiteSpace(friend) || friend.StartsWith("No friends", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            return friend.Trim();
        }

        /// <summary>
        /// The host menu is built for the participant selected when it opens.
        /// </summary>
        private void AdminParticipantListBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            string participant = participantPresentation.GetSelectedAdminParticipant();
            if (string.IsNullOrWhiteSpace(participant))
            {
                // With nothing selected the event is marked handled, so no host menu opens.
                e.Handled = true;
                return;
            }

            // A new menu is built on each opening and replaces the previous one, so its item
            // labels always name the current selection.
            ContextMenu menu = new ContextMenu();
            menu.Items.Add(adminCommands.CreateMenuItem("Pin " + participant, "PIN", participant));
            menu.Items.Add(adminCommands.CreateMenuItem("Host mute " + participant, "HOSTMUTE", participant));
            menu.Items.Add(adminCommands.CreateMenuItem("Remove " + participant, "HOSTKICK", participant));
            AdminParticipantListBox.ContextMenu = menu;
        }

        private void MainWindow_ConferenceAudioLevelChanged(object sender, CameraConferenceAudioLevelEventArgs e)
        {
            // Only local audio levels move the bar; remote levels and events after close are
            // ignored.
            if (e == null || !e.IsLocal || windowClosed) return;
            ConferenceAudioLevelBar.Value = e.LevelPercent;
        }

        /// <summary>
        /// Runs once, from the lifecycle controller, on close or application shutdown. Each step
        /// is guarded so one failure does not keep the rest from being released.
        /// </summary>
        private void CleanupWindowResources()
        {
            // Set before anything is released, so refreshes or chat that arrive during cleanup
            // return early instead of touching disposed controllers.
            windowClosed = true;
            // MainWindow's event and accept button are released first, so MainWindow stops calling
            // into this window before its controllers go away.
            SafeCleanup("audio level", () => mainWindow.ConferenceAudioLevelChanged -= MainWindow_ConferenceAudioLevelChanged);
            SafeCleanup("accept button", () => mainWindow.ConferenceReleaseAcceptButton(controls.IncomingAcceptButton));
            SafeCleanup("toolbar", toolbarController.Dispose);
            SafeCleanup("primary commands", primaryCommands.Dispose);
            SafeCleanup("keyboard", keyboardCommands.Dispose);
            SafeCleanup("emoji menu", emojiMenu.Dispose);
            SafeCleanup("screen share", screenShareUi.Dispose);
            SafeCleanup("media viewer", mediaViewer.Dispose);
            SafeCleanup("chat", chatController.Detach);
            SafeCleanup("invite list", inviteList.Dispose);
            // The local preview is detached before the grid children are cleared.
            SafeCleanup("local preview", localPreviewTiles.Detach);
            SafeCleanup("tile expansion", tileExpansion.ClearExpansionState);
            // The remote tiles belong to MainWindow and are placed again by the next window.
            SafeCleanup("camera grid", () => controls.CameraTileGrid.Children.Clear());
            // The bootstrap controller, which holds the load and closing handlers, is released
            // last.
            SafeCleanup("bootstrap", bootstrapController.Dispose);
        }

        /// <summary>
        /// Any exception is logged with the step name and swallowed, so the next step in
        /// CleanupWindowResources still runs.
        /// </summary>
        private static void SafeCleanup(string step, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Conference window cleanup failed: " + step + ".", ex);
            }
        }
    }
}
