using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObneBex.Services.Chat;
using ObneBex.Services.Lifetime;
using ObneBex.Windows.DesignerEditable;

namespace ObneBex
{
    /// <summary>
    /// Rooms and public chat, invites, private rooms, the admin dashboard and moderation: the
    /// state the first-commit partials read and the joins between their entry points.
    /// </summary>
    public partial class MainWindow : Window
    {
        // ------------------------------------------------------------
        // ROOM JOIN
        // ------------------------------------------------------------

        /// <summary>
        /// Times a room switch waited for the Home session to close (JOINERR retry, at most 3).
        /// </summary>
        private int roomSwitchRetryCount;

        private ObneBex.Services.Rooms.RoomWorkflowCoordinator roomWorkflowCoordinator;

        /// <summary>
        /// Room transition (join, switch, return Home) armed by BeginRoomTransitionOperation;
        /// read with Interlocked.
        /// </summary>
        private long roomTransitionOperationGeneration;
        private bool roomTransitionOperationActive;

        /// <summary>
        /// The JOIN this connection expects JOINOK for, kept under roomJoinCorrelationSync.
        /// </summary>
        private int expectedRoomJoinGeneration;
        private bool expectedRoomJoinActive;

        /// <summary>
        /// 1 once the server settled the user's authority in the current room, else 0.
        /// </summary>
        private int roomAuthoritySettledValue;

        private ObneBex.Services.Permissions.HostActionPermissionController hostActionPermissionController;

        // ------------------------------------------------------------
        // PUBLIC CHAT
        // ------------------------------------------------------------

        /// <summary>
        /// Longest SYS line accepted from the server; it also caps a session token's length.
        /// </summary>
        private const int MaximumSystemChatCharacters = 2000;

        /// <summary>
        /// Longest MSG envelope accepted: a typed message may hold 2000 characters, and the
        /// envelope adds the sender and its separator ("sender: text").
        /// </summary>
        private const int MaximumPublicChatEnvelopeCharacters = 2200;

        /// <summary>
        /// Lines kept in the public chat list before the oldest are dropped.
        /// </summary>
        private const int MaxPublicChatMessages = 500;

        private ObneBex.Services.ChatMessageFactory chatMessageFactory;
        private ChatPresentationController chatPresentationController;
        private MessageComposerPresentationController messageComposerPresentationController;
        private PublicChatListController publicChatListController;
        private ObneBex.Services.Room.RoomConnectionPresentationController roomConnectionPresentationController;

        /// <summary>
        /// Set while a MSG send is awaited, so Enter pressed again cannot send the line twice.
        /// </summary>
        private bool publicMessageSendInProgress;

        // ------------------------------------------------------------
        // PARTICIPANTS AND ROLES
        // ------------------------------------------------------------

        private ObneBex.Services.Room.RoomParticipantListController roomParticipantListController;

        /// <summary>
        /// Advanced with Interlocked when a new roster begins; queued roster mutations compare
        /// it before applying.
        /// </summary>
        private int roomRosterGeneration;

        /// <summary>
        /// Maps a server or login role text to one of the account roles the login accepts. Aliases
        /// are folded ("Premium User" to Premium, "Friends" to Friend); a blank or unknown role is
        /// Member, which carries no authority.
        /// </summary>
        private static string NormalizeRoleName(string role)
        {
            string value = (role ?? string.Empty).Trim();
            if (value.Length == 0)
                return "Member";

            string[] knownRoles = { "Admin", "Moderator", "Premium", "VIP", "DJ", "Friend", "Guest", "Muted", "Member" };
            for (int i = 0; i < knownRoles.Length; i++)
            {
                if (string.Equals(value, knownRoles[i], StringComparison.OrdinalIgnoreCase))
                    return knownRoles[i];
            }

            if (string.Equals(value, "Premium User", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "PremiumUser", StringComparison.OrdinalIgnoreCase))
                return "Premium";

            if (string.Equals(value, "Friends", StringComparison.OrdinalIgnoreCase))
                return "Friend";

            return "Member";
        }

        /// <summary>
        /// The role last confirmed for a user by a ROLE packet, Member when none was received.
        /// </summary>
        private string GetUserRole(string user)
        {
            string cleanUser = CleanUserDisplayName(user ?? string.Empty);
            string role;
            if (!string.IsNullOrWhiteSpace(cleanUser) && userRoleMap.TryGetValue(cleanUser, out role))
                return NormalizeRoleName(role);

            return "Member";
        }

        /// <summary>
        /// The participant row text: the voice state icon, then the user name. The role itself
        /// is drawn as the row's badge.
        /// </summary>
        private string BuildRoleDisplayName(string user, string voiceIcon)
        {
            string cleanUser = CleanUserDisplayName(user ?? string.Empty);
            return string.IsNullOrWhiteSpace(voiceIcon) ? cleanUser : voiceIcon + " " + cleanUser;
        }

        private Color GetRoleColor(string role)
        {
            switch (NormalizeRoleName(role))
            {
                case "Admin":
                    return RczSkinManager.AdaptColor(Color.FromRgb(255, 82, 82));
                case "Moderator":
                    return RczSkinManager.AdaptColor(Color.FromRgb(255, 165, 0));
                case "VIP":
                    return RczSkinManager.AdaptColor(Color.FromRgb(255, 200, 90));
                case "Premium":
                    return RczSkinManager.AdaptColor(Color.FromRgb(190, 120, 255));
                case "DJ":
                    return RczSkinManager.AdaptColor(Color.FromRgb(0, 220, 255));
                case "Friend":
                    return RczSkinManager.AdaptColor(Color.FromRgb(0, 220, 90));
                case "Guest":
                case "Muted":
                    return RczSkinManager.AdaptColor(Color.FromRgb(131, 151, 160));
                default:
                    return RczSkinManager.AdaptColor(Color.FromRgb(220, 235, 240));
            }
        }

        // ------------------------------------------------------------
        // INVITES
        // ------------------------------------------------------------

        private long roomInviteOperationGeneration;
        private bool roomInviteOperationActive;
        private ConnectionSessionWorkTicket roomInviteSessionTicket;

        /// <summary>
        /// The room tools Invite button opens the invite dialog, prefilled with the participant
        /// selected in the users list.
        /// </summary>
        private async void InviteButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            await ShowPrivateRoomInviteWindow(GetSelectedUserFromListBox());
        }

        // ------------------------------------------------------------
        // PRIVATE ROOMS
        // ------------------------------------------------------------

        private long privateRoomAuthOperationGeneration;
        private bool privateRoomAuthOperationActive;
        private long privateRoomAuthorityGeneration;

        // ------------------------------------------------------------
        // ADMIN DASHBOARD AND MODERATION
        // ------------------------------------------------------------

        private ObneBex.Services.AdminCommandService adminCommandService;
        private ObneBex.Services.Administration.AdminModerationCoordinator adminModerationCoordinator;

        /// <summary>
        /// Advanced under moderationCommandCorrelationGate for each armed operation and on
        /// invalidation.
        /// </summary>
        private int moderationCommandGeneration;

        private void OpenAdminDashboard()
        {
            if (adminModerationCoordinator != null)
                adminModerationCoordinator.Open(roomUsers, userRoleMap);
        }

        private void RefreshAdminDashboardData()
        {
            if (adminModerationCoordinator != null)
                adminModerationCoordinator.Refresh(roomUsers, userRoleMap);
        }

        /// <summary>
        /// Sends one moderation command as the raw packet the reply handlers answer (KICK|user,
        /// BAN|user, ROLE|user|role, CLEARCHAT|, ...). The operation is armed first, so the
        /// KICKOK|/BANOK|/... reply finds it pending; a send that fails cancels it again.
        /// </summary>
        private void SendAdminCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return;

            int generation = ArmModerationCommandOperation(command);
            _ = SendArmedModerationCommandAsync(command, generation);
        }

        private async Task SendArmedModerationCommandAsync(string command, int generation)
        {
            try
            {
                await SendCurrentServerPacketAsync(command);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Moderation command send failed.", ex);
                CancelModerationCommandOperation(generation, "send failed: " + ex.Message);
                AddSystemMessage("Moderation command could not be sent: " + ex.Message);
            }
        }

        /// <summary>
        /// The dashboard's role change goes out as ROLE|user|role; the participant's role in the
        /// list changes when the server's ROLE packet confirms it.
        /// </summary>
        private void ApplyLocalRole(string user, string role)
        {
            SendAdminCommand("ROLE|" + CleanUserDisplayName(user) + "|" + NormalizeRoleName(role));
        }

        private async void KickButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            await ShowPrivateRoomKickWindow(GetSelectedUserFromListBox());
        }

        /// <summary>
        /// Kick dialog (KickUserDesignerWindow: user, reason). The kick goes out as
        /// KICK|user[|reason] through SendAdminCommand, whose armed operation the KICKOK|/KICKERR|
        /// reply consumes. Permission is checked before opening and again on confirm.
        /// </summary>
        private Task ShowPrivateRoomKickWindow(string prefillUser)
        {
            try
            {
                if (!CanCurrentUserKick() || writer == null)
                {
                    PlayErrorSound();
                    AddSystemMessage("Kick is not available for the current connection or account role.");
                    RefreshHostActionsAfterAuthorityChange("kick window denied");
                    return Task.CompletedTask;
                }

                KickUserDesignerWindow kickWindow = new KickUserDesignerWindow();
                RczSkinManager.PrepareWindow(kickWindow);
                kickWindow.Title = currentRoomIsPrivate ? "Kick From Private Room" : "Kick From Current Room";
                kickWindow.Owner = this;
                kickWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                kickWindow.KickUsernameTextBox.Text = CleanUserDisplayName(prefillUser ?? string.Empty);

                kickWindow.CancelKickButton.Click += (s, args) => kickWindow.Close();
                kickWindow.ConfirmKickButton.Click += (s, args) =>
                {
                    string target = CleanUserDisplayName(CleanNetworkText(kickWindow.KickUsernameTextBox.Text));
                    string reason = CleanNetworkText(kickWindow.KickReasonTextBox.Text ?? string.Empty).Trim();

                    if (!CanCurrentUserKick() || writer == null)
                    {
                        PlayErrorSound();
                        AddSystemMessage("Kick is not available for the current connection or account role.");
                        kickWindow.Close();
                        return;
                    }

                    string protectionFailure = GetModerationTargetProtectionFailure("Kick", target);
                    if (protectionFailure != null)
                    {
                        PlayErrorSound();
                        AddSystemMessage(protectionFailure);
                        return;
                    }

                    PlayButtonClickSound();
                    SendAdminCommand(string.IsNullOrWhiteSpace(reason) ? "KICK|" + target : "KICK|" + target + "|" + reason);
                    AddSystemMessage("Kick request sent for " + target + ". Waiting for server confirmation.");
                    kickWindow.Close();
                };

                kickWindow.Loaded += (s, args) =>
                {
                    kickWindow.KickUsernameTextBox.Focus();
                    kickWindow.KickUsernameTextBox.SelectAll();
                };
                kickWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                PlayErrorSound();
                AppLogger.Error("ShowPrivateRoomKickWindow failed.", ex);
                AddSystemMessage("Kick window failed: " + ex.Message);
            }

            return Task.CompletedTask;
        }

        // ------------------------------------------------------------
        // PUBLIC ROOM DIRECTORY (PublicRoomsDesignerWindow on the MainWindow.RoomInvites.cs session)
        // ------------------------------------------------------------

        private CancellationTokenSource publicRoomsWindowCancellation;
        private int publicRoomsWindowGeneration;
        private int publicRoomsRequestGeneration;
        private Window activePublicRoomsWindow;
        private Button activePublicRoomsRefreshButton;
        private TextBlock activePublicRoomsRefreshStatus;
        private bool publicRoomsJoinInProgress;

        // Header and most-populated card of the directory; PublicRoomsDesignerWindow has none of
        // them, so UpdatePublicRoomCountTextBlocks finds them null and skips them.
        private TextBlock publicRoomsHeaderPopulationText;
        private TextBlock publicRoomsHeaderRoomCountText;
        private TextBlock publicRoomsMostPopulatedNameText;
        private TextBlock publicRoomsMostPopulatedCountText;
        private TextBlock publicRoomsMostPopulatedDescriptionText;
        private Button publicRoomsMostPopulatedButton;

        /// <summary>
        /// The state MainWindow.SettingsWindowState.cs's handlers of the directory window read.
        /// </summary>
        private sealed partial class PublicRoomsWindowContext
        {
            internal MainWindow mainWindow;
            internal Window roomsWindow;
            internal bool initialPopulationRefreshStarted;
            internal Action processPublicRoomDirectoryBuildSlice;
            internal DispatcherTimer livePopulationTimer;
            internal string selectedPublicRoomCategory = "ALL ROOMS";
            internal List<Button> categoryButtons = new List<Button>();
            internal Action refreshPublicRoomFilter;
        }

        /// <summary>
        /// Opens the public room directory, or brings the open one forward. The list holds the
        /// rooms the server reported in ROOMCOUNTS| (and the current room); counts refresh live,
        /// the search box filters, and Join (button, double click) joins the selected or typed
        /// room.
        /// </summary>
        private async Task ShowPublicRoomsWindow()
        {
            try
            {
                if (TryActivateExistingPublicRoomsWindow())
                {
                    await RefreshPublicRoomsWindowAsync();
                    return;
                }

                PublicRoomsDesignerWindow roomsWindow = new PublicRoomsDesignerWindow();
                RczSkinManager.PrepareWindow(roomsWindow);
                roomsWindow.Owner = this;
                roomsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                int windowGeneration = BeginPublicRoomsWindowSession(roomsWindow, roomsWindow.RefreshRoomsButton, null);
                publicRoomCountTextBlocks.Clear();

                PublicRoomsWindowContext context = new PublicRoomsWindowContext();
                context.mainWindow = this;
                context.roomsWindow = roomsWindow;
                context.livePopulationTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(15) };
                context.livePopulationTimer.Tick += context.OnLivePopulationTimerTick;
                context.refreshPublicRoomFilter = () => FilterPublicRoomsList(roomsWindow);

                string listedRoomsSignature = null;
                context.processPublicRoomDirectoryBuildSlice = () =>
                {
                    string signature = BuildPublicRoomsListSignature();
                    if (string.Equals(signature, listedRoomsSignature, StringComparison.Ordinal))
                        return;

                    listedRoomsSignature = signature;
                    RebuildPublicRoomsList(roomsWindow);
                    context.refreshPublicRoomFilter();
                    UpdatePublicRoomCountTextBlocks();
                };

                // Rooms the server reports for the first time get their rows here; counts of
                // listed rooms are written at once by UpdatePublicRoomCountTextBlocks.
                DispatcherTimer rowSyncTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
                rowSyncTimer.Tick += (s, args) => context.processPublicRoomDirectoryBuildSlice();

                roomsWindow.Loaded += context.OnRoomsWindowLoaded;
                roomsWindow.Loaded += (s, args) => rowSyncTimer.Start();
                roomsWindow.RoomSearchTextBox.TextChanged += (s, args) => context.refreshPublicRoomFilter();
                roomsWindow.PublicRoomsListBox.SelectionChanged += (s, args) => ShowSelectedPublicRoom(roomsWindow);
                roomsWindow.RefreshRequested += (s, args) => RefreshPublicRoomsWindow_Click(s, new RoutedEventArgs());
                roomsWindow.JoinRequested += async (s, args) =>
                {
                    string selectedRoomName = roomsWindow.RequestedRoomName;
                    if (string.IsNullOrWhiteSpace(selectedRoomName))
                    {
                        PlayErrorSound();
                        SetPublicRoomsRefreshState(false, "Select or type a room to join.");
                        return;
                    }

                    if (!TryBeginPublicRoomJoin(selectedRoomName))
                    {
                        SetPublicRoomsRefreshState(true, "A room join is already in progress.");
                        return;
                    }

                    PlayButtonClickSound();
                    SetPublicRoomsRefreshState(true, "Joining " + selectedRoomName + "...");
                    bool joinWasStarted = await SwitchToPublicRoom(selectedRoomName);
                    if (joinWasStarted)
                    {
                        roomsWindow.Close();
                    }
                    else if (roomsWindow.IsVisible)
                    {
                        CompletePublicRoomJoinAttempt("Join was not started. Select a room to try again.");
                    }
                };
                roomsWindow.PrivateChatRoomButton.Click += async (s, args) =>
                {
                    PlayButtonClickSound();
                    // The directory closes before the private room setup opens, so both are never
                    // shown together.
                    roomsWindow.Close();
                    await ShowPrivateChatSetupWindow();
                };
                roomsWindow.Closed += (s, args) =>
                {
                    rowSyncTimer.Stop();
                    context.livePopulationTimer.Stop();
                    EndPublicRoomsWindowSession(windowGeneration);
                };

                roomsWindow.Show();
                roomsWindow.Activate();
            }
            catch (Exception ex)
            {
                PlayErrorSound();
                AppLogger.Error("ShowPublicRoomsWindow failed.", ex);
                AddSystemMessage("Public rooms window failed: " + ex.Message);
            }
        }

        private string BuildPublicRoomsListSignature()
        {
            List<string> names = GetPublicRoomsListNames();
            return string.Join("\n", names.ToArray());
        }

        // The rooms of the last ROOMCOUNTS| reply. publicRoomCounts also holds the current room's
        // roster size, whatever room that is, so it can't list the directory.
        private readonly HashSet<string> publicRoomDirectoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rooms reported by the last ROOMCOUNTS| reply, plus the room this window is in when it is
        /// a connected public room, sorted by name.
        /// </summary>
        private List<string> GetPublicRoomsListNames()
        {
            List<string> names = new List<string>(publicRoomDirectoryNames);
            string current = CleanDisplayText(roomName ?? string.Empty);
            if (!currentRoomIsPrivate &&
                IsConnectionActive(CurrentConnectionRoomState) &&
                !string.IsNullOrWhiteSpace(current) &&
                !current.StartsWith(HomeRoomPrefix, StringComparison.OrdinalIgnoreCase) &&
                !names.Exists(n => string.Equals(n, current, StringComparison.OrdinalIgnoreCase)))
            {
                names.Add(current);
            }

            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        private void RebuildPublicRoomsList(PublicRoomsDesignerWindow roomsWindow)
        {
            string selected = roomsWindow.PublicRoomsListBox.SelectedItem is ListBoxItem selectedItem
                ? Convert.ToString(selectedItem.Tag)
                : string.Empty;

            roomsWindow.PublicRoomsListBox.Items.Clear();
            publicRoomCountTextBlocks.Clear();

            foreach (string room in GetPublicRoomsListNames())
            {
                Grid row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                TextBlock nameText = new TextBlock
                {
                    Text = (IsFightRoomName(room) ? "⚡ " : "◆ ") + room,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                row.Children.Add(nameText);

                TextBlock populationText = new TextBlock
                {
                    Margin = new Thickness(12, 0, 0, 0),
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(populationText, 1);
                row.Children.Add(populationText);
                publicRoomCountTextBlocks[room] = populationText;

                ListBoxItem item = new ListBoxItem { Content = row, Tag = room, Padding = new Thickness(6, 4, 6, 4) };
                roomsWindow.PublicRoomsListBox.Items.Add(item);
                if (string.Equals(room, selected, StringComparison.OrdinalIgnoreCase))
                    roomsWindow.PublicRoomsListBox.SelectedItem = item;
            }
        }

        private void FilterPublicRoomsList(PublicRoomsDesignerWindow roomsWindow)
        {
            string search = (roomsWindow.RoomSearchTextBox.Text ?? string.Empty).Trim();
            foreach (object entry in roomsWindow.PublicRoomsListBox.Items)
            {
                ListBoxItem item = entry as ListBoxItem;
                if (item == null)
                    continue;

                string room = Convert.ToString(item.Tag);
                item.Visibility = search.Length == 0 || room.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        private void ShowSelectedPublicRoom(PublicRoomsDesignerWindow roomsWindow)
        {
            ListBoxItem item = roomsWindow.PublicRoomsListBox.SelectedItem as ListBoxItem;
            string room = item == null ? string.Empty : Convert.ToString(item.Tag);
            roomsWindow.SelectedRoomNameText.Text = room;

            int count;
            roomsWindow.SelectedRoomCountText.Text = string.IsNullOrEmpty(room)
                ? string.Empty
                : publicRoomCounts.TryGetValue(room, out count) ? count + " online" : "Population unknown";
            roomsWindow.SelectedRoomDescriptionText.Text = string.IsNullOrEmpty(room)
                ? string.Empty
                : IsFightRoomName(room) ? "Fight room: a disclaimer is shown before you enter." : "Public room.";

            if (!string.IsNullOrEmpty(room))
                roomsWindow.RoomNameTextBox.Text = room;
        }

        /// <summary>
        /// Text boxes inside the chat list show their text only: no background and no border.
        /// </summary>
        private static void ApplyInvisibleTextBoxesInVisualTree(DependencyObject root)
        {
            if (root == null)
                return;

            TextBox textBox = root as TextBox;
            if (textBox != null)
            {
                textBox.Background = Brushes.Transparent;
                textBox.BorderBrush = Brushes.Transparent;
                textBox.BorderThickness = new Thickness(0);
            }

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
                ApplyInvisibleTextBoxesInVisualTree(VisualTreeHelper.GetChild(root, i));
        }
    }
}
