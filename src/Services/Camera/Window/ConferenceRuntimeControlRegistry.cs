/*
 * Holds references to every named control of the conference window and checks at construction that
 * the required ones are present. The constructor stores all thirty-seven controls in properties
 * that are read-only from outside. It then checks twenty-five of them and throws one exception
 * naming each missing control, so a layout with several gaps reports them all at once instead of
 * failing at first use. The other twelve, among them the invite banner, the screen-share controls
 * and the friends-tab controls, may be null, and users of the registry must check them before use.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Resolves the named Conference window controls once and validates the complete
    /// control vocabulary before runtime behavior attaches to the XAML. A stale or
    /// partially-updated layout should fail immediately instead of surfacing later as
    /// an obscure null-reference exception.
    /// </summary>
    internal sealed class ConferenceRuntimeControlRegistry
    {
        /// <summary>
        /// Arguments are stored as given, with no per-argument null checks. Validation runs only
        /// after every property is set, so a single message can cover all the gaps.
        /// </summary>
        public ConferenceRuntimeControlRegistry(
            TabControl workspaceTabs,
            TextBlock roomText,
            TextBlock statusText,
            TextBlock deviceText,
            Border incomingBanner,
            TextBlock incomingText,
            Button incomingAcceptButton,
            Button incomingDeclineButton,
            TextBlock participantHintText,
            ListBox participantList,
            ListBox conferenceChatHistoryList,
            TextBox conferenceChatInput,
            Button conferenceEmojiButton,
            UniformGrid cameraTileGrid,
            TextBlock cameraPageText,
            Button previousCameraPageButton,
            Button nextCameraPageButton,
            Border screenSharePreviewPanel,
            Image screenSharePreviewImage,
            TextBlock screenShareSourceText,
            TextBox searchBox,
            ListBox peopleList,
            Button refreshButton,
            Button startButton,
            ListBox friendsTabList,
            TextBox addFriendTextBox,
            Button handsFreeButton,
            Button pushToTalkButton,
            Button cameraButton,
            Button shareButton,
            Button toolbarAcceptButton,
            Button leaveButton,
            Button closeButton,
            Button selectAllButton,
            Button clearPeopleButton,
            Button returnToConferenceButton,
            Button conferenceSendButton)
        {
            // Many parameters share a type, so arguments passed in the wrong position still
            // compile and still pass validation, and the properties then hold different controls
            // than their names suggest.
            WorkspaceTabs = workspaceTabs;
            RoomText = roomText;
            StatusText = statusText;
            DeviceText = deviceText;
            IncomingBanner = incomingBanner;
            IncomingText = incomingText;
            IncomingAcceptButton = incomingAcceptButton;
            IncomingDeclineButton = incomingDeclineButton;
            ParticipantHintText = participantHintText;
            ParticipantList = participantList;
            ConferenceChatHistoryList = conferenceChatHistoryList;
            ConferenceChatInput = conferenceChatInput;
            ConferenceEmojiButton = conferenceEmojiButton;
            CameraTileGrid = cameraTileGrid;
            CameraPageText = cameraPageText;
            PreviousCameraPageButton = previousCameraPageButton;
            NextCameraPageButton = nextCameraPageButton;
            ScreenSharePreviewPanel = screenSharePreviewPanel;
            ScreenSharePreviewImage = screenSharePreviewImage;
            ScreenShareSourceText = screenShareSourceText;
            SearchBox = searchBox;
            PeopleList = peopleList;
            RefreshButton = refreshButton;
            StartButton = startButton;
            FriendsTabList = friendsTabList;
            AddFriendTextBox = addFriendTextBox;
            HandsFreeButton = handsFreeButton;
            PushToTalkButton = pushToTalkButton;
            CameraButton = cameraButton;
            ShareButton = shareButton;
            ToolbarAcceptButton = toolbarAcceptButton;
            LeaveButton = leaveButton;
            CloseButton = closeButton;
            SelectAllButton = selectAllButton;
            ClearPeopleButton = clearPeopleButton;
            ReturnToConferenceButton = returnToConferenceButton;
            ConferenceSendButton = conferenceSendButton;

            // Because this runs inside the constructor, any registry that exists has all
            // twenty-five required controls, and callers may rely on those properties being
            // non-null.
            ValidateRequiredControls();
        }

        /// <summary>
        /// Setters are private and only the constructor assigns them, so each reference is fixed
        /// for the registry's lifetime.
        /// </summary>
        public TabControl WorkspaceTabs { get; private set; }
        public TextBlock RoomText { get; private set; }
        public TextBlock StatusText { get; private set; }
        public TextBlock DeviceText { get; private set; }
        public Border IncomingBanner { get; private set; }
        public TextBlock IncomingText { get; private set; }
        public Button IncomingAcceptButton { get; private set; }
        public Button IncomingDeclineButton { get; private set; }
        public TextBlock ParticipantHintText { get; private set; }
        public ListBox ParticipantList { get; private set; }
        public ListBox ConferenceChatHistoryList { get; private set; }
        public TextBox ConferenceChatInput { get; private set; }
        public Button ConferenceEmojiButton { get; private set; }
        public UniformGrid CameraTileGrid { get; private set; }
        public TextBlock CameraPageText { get; private set; }
        public Button PreviousCameraPageButton { get; private set; }
        public Button NextCameraPageButton { get; private set; }
        public Border ScreenSharePreviewPanel { get; private set; }
        public Image ScreenSharePreviewImage { get; private set; }
        public TextBlock ScreenShareSourceText { get; private set; }
        public TextBox SearchBox { get; private set; }
        public ListBox PeopleList { get; private set; }
        public Button RefreshButton { get; private set; }
        public Button StartButton { get; private set; }
        public ListBox FriendsTabList { get; private set; }
        public TextBox AddFriendTextBox { get; private set; }
        public Button HandsFreeButton { get; private set; }
        public Button PushToTalkButton { get; private set; }
        public Button CameraButton { get; private set; }
        public Button ShareButton { get; private set; }
        public Button ToolbarAcceptButton { get; private set; }
        public Button LeaveButton { get; private set; }
        public Button CloseButton { get; private set; }
        public Button SelectAllButton { get; private set; }
        public Button ClearPeopleButton { get; private set; }
        public Button ReturnToConferenceButton { get; private set; }
        public Button ConferenceSendButton { get; private set; }

        /// <summary>
        /// Collects missing names in check order and throws once at the end. The reported labels
        /// differ from the property names in several cases; for example, a missing CloseButton and
        /// ConferenceSendButton produce "Missing controls: CloseWindowButton,
        /// ConferenceSendButton".
        /// </summary>
        private void ValidateRequiredControls()
        {
            List<string> missing = new List<string>();

            // Not checked: RoomText, DeviceText, IncomingBanner, IncomingText,
            // IncomingAcceptButton, IncomingDeclineButton, ParticipantHintText,
            // ScreenSharePreviewPanel, ScreenSharePreviewImage, ScreenShareSourceText,
            // FriendsTabList and AddFriendTextBox.
            AddIfMissing(missing, WorkspaceTabs, "WorkspaceTabsControl");
            AddIfMissing(missing, StatusText, "StatusTextBlock");
            AddIfMissing(missing, ParticipantList, "ParticipantListBox");
            AddIfMissing(missing, ConferenceChatHistoryList, "ConferenceChatHistoryList");
            AddIfMissing(missing, ConferenceChatInput, "ConferenceChatInputBox");
            AddIfMissing(missing, ConferenceEmojiButton, "ConferenceEmojiButtonXaml");
            AddIfMissing(missing, CameraTileGrid, "CameraTileUniformGrid");
            AddIfMissing(missing, CameraPageText, "CameraPageTextBlock");
            AddIfMissing(missing, PreviousCameraPageButton, "PreviousCameraPageButtonXaml");
            AddIfMissing(missing, NextCameraPageButton, "NextCameraPageButtonXaml");
            AddIfMissing(missing, SearchBox, "SearchPeopleTextBox");
            AddIfMissing(missing, PeopleList, "PeopleListBox");
            AddIfMissing(missing, RefreshButton, "RefreshConferenceButton");
            AddIfMissing(missing, StartButton, "StartConferenceButton");
            AddIfMissing(missing, HandsFreeButton, "HandsFreeButtonXaml");
            AddIfMissing(missing, PushToTalkButton, "PushToTalkButtonXaml");
            AddIfMissing(missing, CameraButton, "CameraButtonXaml");
            AddIfMissing(missing, ShareButton, "ShareScreenButtonXaml");
            AddIfMissing(missing, ToolbarAcceptButton, "AcceptInviteButtonXaml");
            AddIfMissing(missing, LeaveButton, "LeaveConferenceButtonXaml");
            AddIfMissing(missing, CloseButton, "CloseWindowButton");
            AddIfMissing(missing, SelectAllButton, "SelectAllPeopleButton");
            AddIfMissing(missing, ClearPeopleButton, "ClearPeopleButton");
            AddIfMissing(missing, ReturnToConferenceButton, "ReturnToConferenceButton");
            AddIfMissing(missing, ConferenceSendButton, "ConferenceSendButton");

            // An empty list means every required control was supplied, and construction completes
            // normally.
            if (missing.Count > 0)
            {
                // The exception escapes the constructor, so no registry instance is produced for
                // an incomplete layout.
                throw new InvalidOperationException(
                    "Camera Conference XAML is incomplete. Missing controls: " + string.Join(", ", missing));
            }
        }

        /// <summary>
        /// Takes object so every control type can share one check. Only null counts as missing; a
        /// control that exists but is hidden or disabled passes.
        /// </summary>
        private static void AddIfMissing(ICollection<string> missing, object control, string controlName)
        {
            if (control == null)
            {
                missing.Add(controlName);
            }
        }
    }
}
