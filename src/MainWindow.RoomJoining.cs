/*
 * Moves this window between the user's personal Home waiting room, public rooms and a private-chat
 * setup, and keeps the public room-count directory up to date. Each room move sets a switching or
 * returning-home connection state and opens a transition operation identified by a generation and
 * a target. It then releases any live connection and re-checks that operation after every await,
 * so a newer move quietly supersedes an older one before ConnectToServer runs. Failed public joins
 * go through a bounded retry that falls back to Home, and fight-room entry is gated by a
 * disclaimer whose acceptance is cached per session and saved per account in a local settings
 * file. Room counts arrive either over the live connection or over a short-lived separate TLS
 * connection, and are parsed into shared count and directory collections.
 */
namespace ObneBex
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using System.Windows;
    using ObneBex.Services.Rooms;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Moves the signed-in user into their personal Home room by reconnecting with a forced
        /// target. It returns once the join request has gone out, not when JOINOK arrives.
        /// </summary>
        private async Task EnterHomeWaitingRoomAsync()
        {
            // A Home return already in progress owns routing, so a second call does nothing rather
            // than start a competing transition.
            if (IsReturningHomeState(CurrentConnectionRoomState))
            {
                return;
            }

            // A locally verified login with a stored password counts as a usable session even when
            // neither the application-session check nor the active-login check passes.
            bool preserveAccountSession = accountLoginVerifiedLocally && !string.IsNullOrWhiteSpace(accountPassword);
            bool authenticated = HasAuthenticatedApplicationSession();
            // Home needs some form of session and also a username, because the Home room name is
            // built from the username.
            if ((!authenticated && !HasActiveAccountLogin() && !preserveAccountSession) || string.IsNullOrWhiteSpace(username))
            {
                AppLogger.Warn("Home entry rejected because no authenticated application session was available. User=" + CleanDisplayText(username) + "; Creator=" + currentUserIsCreator + "; State=" + CurrentConnectionRoomState);
                AddSystemMessage("Sign in before entering Home.");
                return;
            }

            // Stops automatic reconnection so it cannot race this explicit move.
            CancelAutomaticNetworkRecovery("explicit return to Home");

            string homeTransitionTarget = GetPersonalHomeRoomName();
            // Every later IsCurrentRoomTransitionOperation check compares against this generation
            // and target. If another move starts meanwhile, those checks fail and this method
            // stops without touching state.
            long homeTransitionGeneration = BeginRoomTransitionOperation("return-home", homeTransitionTarget);
            BeginReturningHomeState("returning to Home");
            // Clearing the pending switch name and retry count keeps RetryPendingRoomSwitchAsync
            // from resuming an abandoned public-room join.
            pendingRoomSwitchName = string.Empty;
            roomSwitchRetryCount = 0;
            // Set only after the connection is confirmed live; the finally block uses it to decide
            // whether the transition stays open.
            bool homeHandshakeStarted = false;

            try
            {
                if (IsConnectionActive(CurrentConnectionRoomState))
                {
                    // While in the returning-home state, the release counts as a planned
                    // transition, so it does not drop the state to Offline.
                    await GracefullyReleaseCurrentRoomAsync();
                }

                // Re-checked after the await because a newer transition may have started while the
                // old connection was closing.
                if (!IsCurrentRoomTransitionOperation(homeTransitionGeneration, homeTransitionTarget, "preparing Home connection"))
                {
                    return;
                }

                // Home is never private, so all private-room flags and the private account session
                // are reset before connecting.
                privateRoomEnabled = false;
                privateRoomPassword = string.Empty;
                accountSession.ConfigurePrivateRoomSession(false);
                currentRoomIsPrivate = false;
                currentUserIsPrivateRoomHost = false;
                roomName = homeTransitionTarget;

                // GetPersonalHomeRoomName returns empty when the username is blank. That case is
                // refused here and reported through the catch block.
                if (string.IsNullOrWhiteSpace(roomName))
                {
                    throw new InvalidOperationException("Home could not be created because the account username is missing.");
                }

                // The room box is emptied and locked during the move; ApplyHomeRoomUiState is the
                // method that unlocks it again.
                if (RoomNameTextBox != null)
                {
                    RoomNameTextBox.Text = string.Empty;
                    RoomNameTextBox.IsEnabled = false;
                    RoomNameTextBox.IsReadOnly = true;
                    RoomNameTextBox.ToolTip = "Returning to your private Home waiting room...";
                }

                UpdateCurrentRoomDisplay(HomeRoomDisplayName);
                SetConnectionStatusPresentation("ENTERING HOME...");
                SetConnectionExperienceState("RETURNING HOME…", "Leaving the current room and reconnecting to your private Home session.", true, false);
                AppLogger.Info("Home transition connecting to forced target. Generation=" + homeTransitionGeneration + "; Target=" + homeTransitionTarget + ".");

                await ConnectToServer();

                // The transition may have been superseded during the connect, so ownership is
                // checked before the connection state is judged.
                if (!IsCurrentRoomTransitionOperation(homeTransitionGeneration, homeTransitionTarget, "waiting for Home JOINOK"))
                {
                    return;
                }

                // The handshake counts as started only if the client socket is still connected and
                // the state is still returning-home. Otherwise the throw sends control to the
                // error path.
                homeHandshakeStarted = client != null && client.Connected && IsReturningHomeState(CurrentConnectionRoomState);
                if (!homeHandshakeStarted)
                {
                    throw new InvalidOperationException("The Home connection did not remain active long enough for server approval.");
                }

                AddSystemMessage("Home connection requested. Waiting for server approval...");
                AppLogger.Info("Home transition handshake sent; waiting for authoritative JOINOK. Generation=" + homeTransitionGeneration + ".");
            }
            catch (Exception ex)
            {
                // Failures inside the try block are reported to the user and logged, not rethrown.
                PlayErrorSound();
                AddSystemMessage("Could not enter Home: " + ex.Message);
                AppLogger.Error("EnterHomeWaitingRoomAsync failed.", ex);
            }
            finally
            {
                // Cleanup runs only while this call still owns the current transition, so a
                // superseded call never closes a newer move's state.
                if (IsCurrentRoomTransitionOperation(homeTransitionGeneration, homeTransitionTarget, "finalizing Home transition request"))
                {
                    // With the handshake sent, the returning-home state and the transition
                    // operation are left open for the server's reply; only the controls are
                    // refreshed.
                    if (homeHandshakeStarted && IsReturningHomeState(CurrentConnectionRoomState))
                    {
                        UpdateControlState();
                    }
                    else if (!IsHomeWaitingState(CurrentConnectionRoomState))
                    {
                        // The request ended without a handshake and Home was not reached, so both
                        // the returning-home state and the transition operation are closed to free
                        // routing for later joins. If the state is already Home-waiting, nothing
                        // is closed here.
                        CompleteReturningHomeState("return-to-Home request ended before JOINOK");
                        CompleteRoomTransitionOperation(homeTransitionGeneration, "return-to-Home request ended before JOINOK");
                        UpdateControlState();
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when the user may enter the fight room: either acceptance of the current
        /// disclaimer version is already known, or the user accepts the modal dialog now.
        /// Declining, a non-true dialog result, or any exception returns false.
        /// </summary>
        private bool ShowFightRoomDisclaimerWindow(string fightRoomName)
        {
            try
            {
                fightRoomName = CleanDisplayText(fightRoomName);
                // Skips the dialog when the session flag is set or the stored acceptance matches
                // the current version.
                if (HasAcceptedCurrentFightRoomDisclaimer())
                {
                    AddSystemMessage("Fight Room acknowledgement already on file for the current disclaimer version.");
                    return true;
                }

                ObneBex.Windows.DesignerEditable.FightRoomDisclaimerDesignerWindow disclaimer = new ObneBex.Windows.DesignerEditable.FightRoomDisclaimerDesignerWindow();
                // Skinning is applied before the owner and properties are set and before the
                // dialog is shown.
                RczSkinManager.PrepareWindow(disclaimer);
                disclaimer.Title = "Reapers Chat Zone — Fight Room Disclaimer";
                disclaimer.Owner = this;
                disclaimer.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                disclaimer.ShowInTaskbar = false;
                disclaimer.FightRoomName = fightRoomName;
                // This version string must match the one compared in
                // HasAcceptedCurrentFightRoomDisclaimer and the one written by
                // RecordFightRoomDisclaimerAcceptance. Changing one without the others makes
                // stored acceptances look stale, or makes a new acceptance never match.
                disclaimer.DisclaimerVersion = "2026-08-20.1";

                // ShowDialog blocks until the window closes. Both a true result and the window's
                // Accepted flag are required, so closing the window any other way counts as
                // declining.
                bool? result = disclaimer.ShowDialog();
                if (result == true && disclaimer.Accepted)
                {
                    // Acceptance is recorded before returning, so the next fight-room join in this
                    // session takes the early-return path.
                    RecordFightRoomDisclaimerAcceptance();
                    AddSystemMessage("Fight Room disclaimer accepted. This version will not be shown again for this account unless the disclaimer changes.");
                    return true;
                }

                AddSystemMessage("Fight Room entry cancelled. Disclaimer was not accepted.");
                return false;
            }
            catch (Exception ex)
            {
                PlayErrorSound();
                AppLogger.Error("Fight Room disclaimer failed.", ex);
                AddSystemMessage("Fight Room disclaimer failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns this window into a dedicated private-chat window. The coordinator supplies the
        /// cleaned username, room and password, and the window's identity controls are locked to
        /// them. Exceptions are only logged.
        /// </summary>
        private void PreparePrivateRoomWindow(string startUsername, string privateRoomName, string password)
        {
            try
            {
                PrivateRoomWindowConfiguration plan = roomWorkflowCoordinator.ConfigurePrivateWindow(CleanDisplayText(startUsername), CleanDisplayText(privateRoomName), CleanDisplayText(password));
                accountSession.ConfigurePrivateRoomSession(true);
                // Room authority is reset so no role from an earlier room carries into the private
                // room.
                accountAuthority.ResetRoomAuthority();
                // These two flags are set together with the hidden, unchecked save checkbox below,
                // so this window offers no way to save its user and room.
                skipSettingsSave = true;
                saveUserRoomEnabled = false;
                username = plan.Username;
                roomName = plan.RoomName;
                privateRoomPassword = plan.Password;
                Title = "Private Chat - " + roomName;
                if (UsernameTextBox != null) { UsernameTextBox.Text = username; UsernameTextBox.IsEnabled = false; }
                if (RoomNameTextBox != null) { RoomNameTextBox.Text = roomName; RoomNameTextBox.IsEnabled = false; RoomNameTextBox.ToolTip = "Private chat window room name."; }
                if (SaveUserRoomCheckBox != null) { SaveUserRoomCheckBox.IsChecked = false; SaveUserRoomCheckBox.IsEnabled = false; SaveUserRoomCheckBox.Visibility = Visibility.Collapsed; }
                if (PrivateChatMessagePanelButton != null) { PrivateChatMessagePanelButton.Content = "PRIVATE WINDOW"; PrivateChatMessagePanelButton.IsEnabled = false; PrivateChatMessagePanelButton.ToolTip = "This is already a private chat window."; }
                if (PublicRoomsMessagePanelButton != null) { PublicRoomsMessagePanelButton.Visibility = Visibility.Collapsed; PublicRoomsMessagePanelButton.IsEnabled = false; PublicRoomsMessagePanelButton.ToolTip = "Public rooms are controlled from the main public chat window."; }
                // The join and leave buttons keep their current enabled state and only change
                // their labels.
                if (JoinRoomButton != null) { SetJoinRoomActionPresentation("JOIN PRIVATE", JoinRoomButton.IsEnabled, true); }
                if (DisconnectButton != null) { SetLeaveRoomActionPresentation("CLOSE", DisconnectButton.IsEnabled, true); }
                UpdateControlState();
                if (ConnectionStatusText != null) { SetConnectionStatusPresentation("PRIVATE READY"); UpdateHeaderUsername(); UpdateHeaderOnlineStatus(); }
                UpdateCurrentRoomDisplay("");
                AddClientStatusMessage("Private chat window opened.");
                AddClientStatusMessage("Room: " + roomName);
                AddClientStatusMessage("Public chat remains separate from private chat.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("PreparePrivateRoomWindow failed.", ex);
            }
        }

        /// <summary>
        /// Fight-room detection is done by the coordinator. A failure there is logged and treated
        /// as not a fight room, so the disclaimer is skipped in that case.
        /// </summary>
        private bool IsFightRoomName(string value)
        {
            try
            {
                return roomWorkflowCoordinator.IsFightRoomName(CleanDisplayText(value));
            }
            catch (Exception ex)
            {
                AppLogger.Error("IsFightRoomName failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the acceptance file path under the per-user local application data folder,
        /// creating the folder on every call so later load and save calls find it.
        /// </summary>
        private string GetFightRoomDisclaimerAcceptancePath()
        {
            string appFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string folder = System.IO.Path.Combine(appFolder, "Reapers Chat Zone");
            System.IO.Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, "fight-room-disclaimer.json");
        }

        /// <summary>
        /// Derives the per-account storage key: the cleaned username is upper-cased, UTF-8 encoded,
        /// then Base64 encoded in URL-safe form with padding removed. For example, ab becomes AB,
        /// whose bytes encode to QUI= and then to QUI. Case variants of one name therefore share a
        /// key, and a blank name yields an empty key.
        /// </summary>
        private string GetFightRoomDisclaimerAccountKey()
        {
            string cleanUser = CleanNetworkText(username ?? "");
            if (string.IsNullOrWhiteSpace(cleanUser))
            {
                return "";
            }
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(cleanUser.ToUpperInvariant());
            return System.Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Checks the session flag first, then the saved file. A match against the current version
        /// is copied into the session flag, so after one success the file is not read again this
        /// session.
        /// </summary>
        private bool HasAcceptedCurrentFightRoomDisclaimer()
        {
            try
            {
                if (fightRoomDisclaimerAcceptedThisSession)
                {
                    return true;
                }

                string accountKey = GetFightRoomDisclaimerAccountKey();
                // Without a username there is no key to look up, so acceptance can only come from
                // the session flag.
                if (string.IsNullOrWhiteSpace(accountKey))
                {
                    return false;
                }

                // Any failure while loading falls through to the catch and reads as not accepted.
                System.Collections.Generic.IDictionary<string, string> settings = new ObneBex.Services.VersionedSettingsStore().Load(GetFightRoomDisclaimerAcceptancePath(), "");
                string acceptedVersion;
                if (!settings.TryGetValue("AcceptedVersion." + accountKey, out acceptedVersion))
                {
                    return false;
                }

                // Ordinal comparison means only an exact match with the current version counts; an
                // older stored version requires accepting again.
                bool accepted = string.Equals(acceptedVersion, "2026-08-20.1", StringComparison.Ordinal);
                if (accepted)
                {
                    fightRoomDisclaimerAcceptedThisSession = true;
                    AppLogger.Info("Fight Room disclaimer acknowledgement restored for the current account. Version=2026-08-20.1");
                }
                return accepted;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Fight Room disclaimer acknowledgement lookup failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Saves acceptance for the current account and always marks the session as accepted, even
        /// when there is no account key or the save throws. Either way, the dialog is not shown
        /// again this session.
        /// </summary>
        private void RecordFightRoomDisclaimerAcceptance()
        {
            try
            {
                string accountKey = GetFightRoomDisclaimerAccountKey();
                if (string.IsNullOrWhiteSpace(accountKey))
                {
                    AppLogger.Info("Fight Room disclaimer was accepted for this session, but no account key was available for persistence.");
                    fightRoomDisclaimerAcceptedThisSession = true;
                    return;
                }

                string path = GetFightRoomDisclaimerAcceptancePath();
                System.Collections.Generic.IDictionary<string, string> existingSettings = new ObneBex.Services.VersionedSettingsStore().Load(path, "");
                // Existing entries are copied into a case-insensitive dictionary, so other
                // accounts' entries survive the save and this account's three keys replace their
                // earlier values.
                System.Collections.Generic.Dictionary<string, string> settings = new System.Collections.Generic.Dictionary<string, string>(existingSettings, System.StringComparer.OrdinalIgnoreCase);
                string resolvedVersion = "2026-08-20.1";
                settings["AcceptedVersion." + accountKey] = resolvedVersion;
                // The acceptance time is stored as a round-trip UTC string formatted with the
                // invariant culture.
                settings["AcceptedUtc." + accountKey] = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
                // A fixed description string is stored as the acceptance method, alongside the
                // version and time.
                settings["AcceptanceMethod." + accountKey] = "ScrolledToEnd+ExplicitCheckbox+AcceptButton";
                new ObneBex.Services.VersionedSettingsStore().Save(path, settings);
                fightRoomDisclaimerAcceptedThisSession = true;
                AppLogger.Info("Fight Room disclaimer acknowledgement saved. Version=2026-08-20.1");
            }
            catch (Exception ex)
            {
                fightRoomDisclaimerAcceptedThisSession = true;
                AppLogger.Error("Fight Room disclaimer acknowledgement save failed.", ex);
            }
        }

        /// <summary>
        /// Home's network room name is the prefix followed by the cleaned, upper-cased username. A
        /// blank username gives an empty name, which EnterHomeWaitingRoomAsync refuses.
        /// </summary>
        private string GetPersonalHomeRoomName()
        {
            string cleanUser = CleanNetworkText(username ?? "");
            if (string.IsNullOrWhiteSpace(cleanUser))
            {
                return "";
            }
            return HomeRoomPrefix + cleanUser.ToUpperInvariant();
        }

        private bool IsPersonalHomeRoom(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            // Compared case-insensitively, so any casing of the Home name matches. An empty Home
            // name cannot match, because blank values have already returned false.
            return string.Equals(CleanNetworkText(value), GetPersonalHomeRoomName(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blocks public joins to the Home display name or to any name with the Home prefix. This
        /// covers every user's Home room, not just this user's.
        /// </summary>
        private bool IsReservedHomeRoomName(string value)
        {
            string cleanValue = CleanNetworkText(value ?? "");
            return string.Equals(cleanValue, HomeRoomDisplayName, StringComparison.OrdinalIgnoreCase) || cleanValue.StartsWith(HomeRoomPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the user's Home room name, or any name while in the Home-waiting state, to the Home
        /// display name for messages and logs. Other names pass through unchanged, and null becomes
        /// empty.
        /// </summary>
        private string GetVisibleRoomName(string value)
        {
            if (IsHomeWaitingState(CurrentConnectionRoomState) || IsPersonalHomeRoom(value))
            {
                return HomeRoomDisplayName;
            }
            return value ?? "";
        }

        /// <summary>
        /// Puts the window into the Home-waiting presentation: the room box is unlocked and cleared
        /// for typing a public room, the join and panel buttons are shown, and leave is disabled.
        /// roomName is reset to the Home name so later joins compare against it.
        /// </summary>
        private void ApplyHomeRoomUiState()
        {
            SetHomeWaitingState(true, "entered Home");
            if (RoomNameTextBox != null)
            {
                RoomNameTextBox.IsReadOnly = false;
                RoomNameTextBox.IsEnabled = true;
                RoomNameTextBox.Text = "";
                RoomNameTextBox.ToolTip = "You are signed in at Home. Type a public room name here, then press Join Room.";
            }
            roomName = GetPersonalHomeRoomName();
            UpdateCurrentRoomDisplay(HomeRoomDisplayName);
            // The status text depends on whether the connection is already live when this runs.
            SetConnectionStatusPresentation(IsConnectionActive(CurrentConnectionRoomState) ? "SIGNED IN • HOME" : "ENTERING HOME...");
            if (JoinRoomButton != null)
            {
                JoinRoomButton.Content = "JOIN ROOM";
                JoinRoomButton.IsEnabled = true;
                JoinRoomButton.Visibility = Visibility.Visible;
            }
            if (PublicRoomsMessagePanelButton != null)
            {
                PublicRoomsMessagePanelButton.IsEnabled = true;
                PublicRoomsMessagePanelButton.Visibility = Visibility.Visible;
            }
            if (PrivateChatMessagePanelButton != null)
            {
                PrivateChatMessagePanelButton.IsEnabled = true;
                PrivateChatMessagePanelButton.Visibility = Visibility.Visible;
            }
            if (DisconnectButton != null)
            {
                // Leave is disabled at Home because there is no public room to leave.
                SetLeaveRoomActionPresentation("LEAVE ROOM", false, true);
            }
            RefreshHeaderAccountPresentation();
        }

        /// <summary>
        /// Clears the Home-waiting flag and unlocks the room box. The leave button is enabled only
        /// in the ConnectedRoom state, so it stays disabled during a switch.
        /// </summary>
        private void LeaveHomeUiState()
        {
            SetHomeWaitingState(false, "left Home");
            if (RoomNameTextBox != null)
            {
                RoomNameTextBox.IsReadOnly = false;
                RoomNameTextBox.ToolTip = "Enter the room name you want to join.";
            }
            if (DisconnectButton != null)
            {
                SetLeaveRoomActionPresentation("LEAVE ROOM", CurrentConnectionRoomState == ConnectionRoomState.ConnectedRoom, true);
            }
        }

        /// <summary>
        /// Closes the current room connection without signing the account out. Planned moves
        /// (SwitchingRoom or ReturningHome) keep their state; any other state goes to Disconnecting
        /// and then Offline.
        /// </summary>
        private async Task GracefullyReleaseCurrentRoomAsync()
        {
            int releaseGeneration = CurrentConnectionGeneration;
            ConnectionRoomState releaseState = CurrentConnectionRoomState;
            // During a switch or a Home return the caller owns the connection state, so this
            // method must not move it to Offline and undo that transition.
            bool plannedTransition = releaseState == ConnectionRoomState.SwitchingRoom || releaseState == ConnectionRoomState.ReturningHome;
            if (!plannedTransition)
            {
                TransitionConnectionState(ConnectionRoomState.Disconnecting, "releasing current room connection");
            }

            int transitionGeneration = releaseGeneration;
            // A new generation is begun only if none has started since the capture. If the
            // generation already moved on, the finally block's check will not match and leaves the
            // state alone.
            if (releaseGeneration == CurrentConnectionGeneration)
            {
                transitionGeneration = BeginNewConnectionGeneration();
            }

            try
            {
                AppLogger.Info("Releasing room connection without signing out. Room=" + GetVisibleRoomName(roomName));
                // Voice streams are stopped before the text client is closed.
                StopPrivateVoice();
                StopVoice();
                SafeCloseClient();
                if (!plannedTransition)
                {
                    TransitionConnectionState(ConnectionRoomState.Offline, "room connection released");
                }
                // The 175 ms pause delays the caller's next connect after the close.
                await Task.Delay(175);
            }
            catch (Exception ex)
            {
                AppLogger.Error("GracefullyReleaseCurrentRoomAsync failed.", ex);
            }
            finally
            {
                // Forces Offline only if this release's generation is still current, the move was
                // not planned, and the state is still Disconnecting. This covers an exception
                // thrown before the Offline transition in the try block.
                if (CurrentConnectionGeneration == transitionGeneration && !plannedTransition && CurrentConnectionRoomState == ConnectionRoomState.Disconnecting)
                {
                    TransitionConnectionState(ConnectionRoomState.Offline, "room release finalized");
                }
            }
        }

        /// <summary>
        /// Joins a named public room. It validates the request, opens a room-switch transition,
        /// releases any live connection and resets private and creator flags. It then gates fight
        /// rooms behind the disclaimer, makes sure the account login is ready for non-creator
        /// names, and connects. A declined disclaimer or failed login falls back to Home, and
        /// exceptions go to the retry path.
        /// </summary>
        private async Task JoinPublicRoomAsync(string requestedRoom, bool playClickSound)
        {
            if (playClickSound)
            {
                PlayButtonClickSound();
            }

            string activeHomeTarget;
            // While a Home return is active, Home owns routing and public joins are refused
            // outright.
            if (TryGetActiveReturnHomeTarget(out activeHomeTarget))
            {
                AddSystemMessage("Returning to Home. Wait for Home to finish before joining another room.");
                AppLogger.Info("Public-room join suppressed while Home owns routing. Requested=" + CleanDisplayText(requestedRoom) + "; Home=" + activeHomeTarget + ".");
                return;
            }

            if (IsRoomSwitchingState(CurrentConnectionRoomState))
            {
                AddSystemMessage("A room switch is already in progress.");
                return;
            }

            requestedRoom = CleanDisplayText(requestedRoom);

            if (string.IsNullOrWhiteSpace(requestedRoom))
            {
                AddSystemMessage("Type a public room name first.");
                return;
            }

            // Home names are reserved so a typed room cannot collide with a Home room.
            if (IsReservedHomeRoomName(requestedRoom))
            {
                AddSystemMessage("Home is your private waiting room. Enter a different room name.");
                return;
            }

            // Re-joining the room already connected is refused. Names are compared
            // case-insensitively, so Lobby and lobby count as the same room.
            if (IsConnectionActive(CurrentConnectionRoomState) && !IsHomeWaitingState(CurrentConnectionRoomState) && string.Equals(CleanDisplayText(roomName), requestedRoom, StringComparison.OrdinalIgnoreCase))
            {
                AddSystemMessage("You are already in " + requestedRoom + ".");
                return;
            }

            // The switching state, pending name and zero retry count are set before the transition
            // begins; RetryPendingRoomSwitchAsync depends on both the pending name and the
            // switching state.
            BeginRoomSwitchState("room switch started");
            pendingRoomSwitchName = requestedRoom;
            roomSwitchRetryCount = 0;
            long roomSwitchGeneration = BeginRoomTransitionOperation("room-switch", requestedRoom);

            try
            {
                // Captured before the release, because roomName is overwritten afterwards.
                string oldRoomDisplay = GetVisibleRoomName(roomName);

                if (RoomNameTextBox != null)
                {
                    RoomNameTextBox.Text = requestedRoom;
                }

                if (IsConnectionActive(CurrentConnectionRoomState))
                {
                    if (IsHomeWaitingState(CurrentConnectionRoomState))
                    {
                        AddSystemMessage("Leaving Home and joining " + requestedRoom + "...");
                    }
                    else
                    {
                        AddSystemMessage("Leaving " + oldRoomDisplay + " and joining " + requestedRoom + "...");
                    }

                    await GracefullyReleaseCurrentRoomAsync();
                }

                if (!IsCurrentRoomTransitionOperation(roomSwitchGeneration, requestedRoom, "preparing public room connection"))
                {
                    return;
                }

                // All private, creator and authority flags are cleared before joining, so the new
                // room starts with no elevated role.
                LeaveHomeUiState();
                privateRoomEnabled = false;
                privateRoomPassword = "";
                accountSession.ConfigurePrivateRoomSession(false);
                currentRoomIsPrivate = false;
                currentUserIsPrivateRoomHost = false;
                currentUserIsCreator = false;
                accountAuthority.CurrentUserIsCreator = false;
                roomName = requestedRoom;

                if (RoomNameTextBox != null)
                {
                    RoomNameTextBox.Text = requestedRoom;
                    RoomNameTextBox.IsEnabled = true;
                    RoomNameTextBox.IsReadOnly = false;
                }

                // Private-chat window instances skip the fight-room check.
                if (!isPrivateRoomWindowInstance && IsFightRoomName(roomName))
                {
                    bool disclaimerAccepted = ShowFightRoomDisclaimerWindow(roomName);
                    if (!disclaimerAccepted)
                    {
                        // The switch transition is closed before a separate Home transition is
                        // started.
                        CompleteFailedOrCancelledRoomTransition(roomSwitchGeneration, requestedRoom, "fight-room disclaimer declined");
                        await EnterHomeWaitingRoomAsync();
                        return;
                    }

                    AddSystemMessage("Fight rooms are public vent rooms. No threats, doxxing, illegal content, or real harassment.");
                }

                // Names recognised as creator skip the account-login step.
                if (!IsCreatorName(username))
                {
                    bool loginReady = await EnsureAccountLoginReady();
                    // Login preparation is awaited, so ownership of the transition is checked
                    // again before its result is acted on.
                    if (!IsCurrentRoomTransitionOperation(roomSwitchGeneration, requestedRoom, "continuing public room authentication"))
                    {
                        return;
                    }

                    if (!loginReady)
                    {
                        CompleteFailedOrCancelledRoomTransition(roomSwitchGeneration, requestedRoom, "account login preparation was cancelled or failed");
                        await EnterHomeWaitingRoomAsync();
                        return;
                    }
                }

                // The account session is marked as joining before the final ownership check and
                // the connect.
                accountSession.TransitionTo(AccountSessionPhase.JoiningRoom, "Joining public room: " + requestedRoom);
                AppLogger.Info("Joining public room with preserved account session. Room=" + requestedRoom + "; HasToken=" + (!string.IsNullOrWhiteSpace(accountSessionToken)));
                if (!IsCurrentRoomTransitionOperation(roomSwitchGeneration, requestedRoom, "opening public room connection"))
                {
                    return;
                }

                await ConnectToServer();
            }
            catch (Exception ex)
            {
                AppLogger.Error("JoinPublicRoomAsync failed.", ex);
                AddSystemMessage("Room switch error: " + ex.Message);
                // Any exception during the join goes to the bounded retry, which either reconnects
                // or, once three retries are used, returns Home.
                await RetryPendingRoomSwitchAsync(ex.Message);
            }
        }

        /// <summary>
        /// Retries a pending public-room switch up to three times. Each call checks ownership, then
        /// either gives up and returns Home, or increments the count, releases the connection and
        /// reconnects to the pending room. It does nothing if Home owns routing, the state is no
        /// longer switching, or no room is pending.
        /// </summary>
        private async Task RetryPendingRoomSwitchAsync(string reason)
        {
            try
            {
                string activeHomeTarget;
                if (TryGetActiveReturnHomeTarget(out activeHomeTarget))
                {
                    AppLogger.Info("Suppressed stale public-room retry because Home owns routing. Target=" + activeHomeTarget + ".");
                    return;
                }

                if (!IsRoomSwitchingState(CurrentConnectionRoomState) || string.IsNullOrWhiteSpace(pendingRoomSwitchName))
                {
                    return;
                }

                // Captures the current transition generation instead of starting a new one, so the
                // retry continues the original switch and a newer move still supersedes it.
                long retryTransitionGeneration = CaptureRoomTransitionOperation();
                string retryTransitionTarget = CleanDisplayText(pendingRoomSwitchName);
                if (!IsCurrentRoomTransitionOperation(retryTransitionGeneration, retryTransitionTarget, "starting room-switch retry"))
                {
                    return;
                }

                // The limit is checked before incrementing: calls with counts 0, 1 and 2 retry as
                // attempts 1 to 3, and the next call, with the count at 3, abandons the switch and
                // returns Home.
                if (roomSwitchRetryCount >= 3)
                {
                    string failedTarget = pendingRoomSwitchName;
                    CompleteFailedOrCancelledRoomTransition(retryTransitionGeneration, retryTransitionTarget, "maximum room-switch retries reached");
                    AddSystemMessage("Could not join " + failedTarget + " after several attempts.");
                    AddSystemMessage("Returning to Home.");
                    await EnterHomeWaitingRoomAsync();
                    return;
                }

                roomSwitchRetryCount = roomSwitchRetryCount + 1;
                // Copied so the reconnect targets the pending name as it stood at this point.
                string retryRoom = pendingRoomSwitchName;

                AddSystemMessage("Room switch is waiting for the Home session to close. Retrying " + roomSwitchRetryCount + " of 3...");

                await GracefullyReleaseCurrentRoomAsync();
                if (!IsCurrentRoomTransitionOperation(retryTransitionGeneration, retryTransitionTarget, "continuing room-switch retry after release"))
                {
                    return;
                }

                roomName = retryRoom;
                // The Home-waiting flag is cleared directly, without the button and tooltip
                // changes that LeaveHomeUiState makes.
                SetHomeWaitingState(false, "left Home");

                if (RoomNameTextBox != null)
                {
                    RoomNameTextBox.Text = retryRoom;
                    RoomNameTextBox.IsEnabled = true;
                    RoomNameTextBox.IsReadOnly = false;
                }

                if (!IsCurrentRoomTransitionOperation(retryTransitionGeneration, retryTransitionTarget, "opening retried room connection"))
                {
                    return;
                }

                await ConnectToServer();
            }
            catch (Exception ex)
            {
                // A failure here ends the switch state instead of retrying again, so retries
                // cannot chain without limit.
                AppLogger.Error("RetryPendingRoomSwitchAsync failed. Reason=" + reason, ex);
                CompleteRoomSwitchState("room switch retry failed");
                AddSystemMessage("Room switch retry failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Button handler that only checks for a busy switch and an empty box; JoinPublicRoomAsync
        /// does the rest of the validation.
        /// </summary>
        private async void JoinRoomButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsRoomSwitchingState(CurrentConnectionRoomState))
            {
                AddSystemMessage("A room change is already in progress.");
                return;
            }

            // A missing room box is treated as an empty request.
            string requested = RoomNameTextBox == null ? "" : RoomNameTextBox.Text;

            if (string.IsNullOrWhiteSpace(requested))
            {
                AddSystemMessage("Enter a room name before pressing Join Room.");
                if (RoomNameTextBox != null)
                {
                    RoomNameTextBox.Focus();
                }
                return;
            }

            await JoinPublicRoomAsync(requested, true);
        }

        private async void PublicRoomsButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            await ShowPublicRoomsWindow();
        }

        /// <summary>
        /// Refreshes public room counts for the rooms window. Over a live connection it sends
        /// ROOMCOUNTS and waits 3.5 s to see whether the counts timestamp advanced, without reading
        /// the reply here. Without a live connection it opens a temporary connection and parses the
        /// reply itself. Each stage re-checks the request generation and token, so a superseded
        /// refresh changes nothing.
        /// </summary>
        private async Task RequestPublicRoomCountsAsync(System.Threading.CancellationToken cancellationToken, int requestGeneration)
        {
            try
            {
                if (!IsCurrentPublicRoomsRequest(requestGeneration, cancellationToken))
                {
                    return;
                }

                SetPublicRoomsRefreshState(true, "Refreshing room activity...");

                if (IsConnectionActive(CurrentConnectionRoomState) && writer != null)
                {
                    // Captured before sending; if counts arrive during the wait, the timestamp
                    // moves past this value.
                    DateTime countsTimestampBeforeRequest = GetPublicRoomCountsTimestamp();
                    await SendCurrentServerPacketAsync("ROOMCOUNTS|");
                    if (!IsCurrentPublicRoomsRequest(requestGeneration, cancellationToken)) return;
                    SetPublicRoomsRefreshState(true, "Waiting for room activity...");
                    // Cancellation during this delay throws OperationCanceledException, which the
                    // first catch swallows silently.
                    await System.Threading.Tasks.Task.Delay(3500, cancellationToken);

                    if (!IsCurrentPublicRoomsRequest(requestGeneration, cancellationToken)) return;
                    // No newer counts arrived within 3.5 s, so the existing counts are redrawn and
                    // the user is told to retry.
                    if (GetPublicRoomCountsTimestamp() <= countsTimestampBeforeRequest)
                    {
                        UpdatePublicRoomCountTextBlocks();
                        SetPublicRoomsRefreshState(false, "No room-count response received. Press Refresh to retry.");
                    }

                    return;
                }

                string receivedCounts = await RequestPublicRoomCountsTemporaryAsync(cancellationToken);
                // Throws if cancellation was requested, even though the temporary request
                // returned.
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsCurrentPublicRoomsRequest(requestGeneration, cancellationToken)) return;

                if (!string.IsNullOrWhiteSpace(receivedCounts) && receivedCounts.StartsWith("ROOMCOUNTS|", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(11) strips the 11-character ROOMCOUNTS| prefix, leaving only the
                    // entries for HandleRoomCounts.
                    HandleRoomCounts(receivedCounts.Substring(11));
                    SetPublicRoomsRefreshState(false, "Room activity updated.");
                }
                else
                {
                    UpdatePublicRoomCountTextBlocks();
                    SetPublicRoomsRefreshState(false, "Room activity is temporarily unavailable.");
                }
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (TimeoutException)
            {
                // TimeoutException comes from the temporary connection's connect timeout and is
                // reported only if this refresh is still current.
                if (IsCurrentPublicRoomsRequest(requestGeneration, cancellationToken))
                {
                    UpdatePublicRoomCountTextBlocks();
                    SetPublicRoomsRefreshState(false, "Room activity request timed out. Press Refresh to retry.");
                }
            }
            catch (Exception ex)
            {
                if (IsCurrentPublicRoomsRequest(requestGeneration, cancellationToken))
                {
                    AppLogger.Error("RequestPublicRoomCounts failed.", ex);
                    UpdatePublicRoomCountTextBlocks();
                    SetPublicRoomsRefreshState(false, "Could not refresh room activity.");
                }
            }
        }

        /// <summary>
        /// Opens a one-off TLS text connection to the configured server, runs the client handshake
        /// and sends ROOMCOUNTS. It returns the first inbound line that passes the trust policy and
        /// starts with ROOMCOUNTS|, or empty if none arrives. Connect, TLS and handshake each get
        /// 10 s, and reading allows up to 8 lines with 2.5 s each, so reading alone can last 20 s.
        /// </summary>
        private async Task<string> RequestPublicRoomCountsTemporaryAsync(System.Threading.CancellationToken cancellationToken)
        {
            using (TcpClient tempClient = new TcpClient())
            {
                // NoDelay sends the short request line without Nagle buffering.
                tempClient.NoDelay = true;
                System.Threading.Tasks.Task connectTask = tempClient.ConnectAsync(ObneBex.Services.Configuration.EndpointConfigurationService.Current.ServerAddress, ObneBex.Services.Configuration.EndpointConfigurationService.Current.TextPort);
                // Races the connect against a 10 s delay. The delay is tied to the token, so
                // cancellation also ends the race early.
                System.Threading.Tasks.Task firstTask = await System.Threading.Tasks.Task.WhenAny(connectTask, System.Threading.Tasks.Task.Delay(10000, cancellationToken));

                if (firstTask != connectTask)
                {
                    // Separates cancellation from a real timeout: a cancelled token throws
                    // OperationCanceledException, otherwise a TimeoutException is raised.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException("Connection timed out.");
                }

                // Awaiting the completed connect task surfaces any socket error it ended with.
                await connectTask;

                using (System.IO.Stream tempSecureStream = await ObneBex.Services.Networking.SecureTextTransport.AuthenticateClientAsync(tempClient, ObneBex.Services.Configuration.EndpointConfigurationService.Current.TextTlsServerName, 10000, cancellationToken))
                using (StreamReader tempReader = new StreamReader(tempSecureStream, System.Text.Encoding.UTF8))
                using (StreamWriter tempWriter = new StreamWriter(tempSecureStream, new System.Text.UTF8Encoding(false)))
                {
                    tempWriter.AutoFlush = true;
                    // The protocol handshake must finish before any request line is sent.
                    await ObneBex.Services.Networking.ClientProtocolHandshake.PerformAsync(tempReader, tempWriter, 10000, cancellationToken);
                    await tempWriter.WriteLineAsync("ROOMCOUNTS|");
                    await tempWriter.FlushAsync();

                    // Other lines may arrive before the counts reply, so up to eight lines are
                    // read and non-matching ones are skipped.
                    for (int attempt = 0; attempt < 8; attempt++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        System.Threading.Tasks.Task<string> readTask = tempReader.ReadLineAsync();
                        System.Threading.Tasks.Task finished = await System.Threading.Tasks.Task.WhenAny(readTask, System.Threading.Tasks.Task.Delay(2500, cancellationToken));

                        // A 2.5 s gap with no line ends the search with an empty result rather
                        // than a timeout, unless the token was cancelled.
                        if (finished != readTask)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            break;
                        }

                        string result = await readTask;
                        string validationError;
                        // A line is returned only if it is non-blank, passes
                        // ServerPacketTrustPolicy validation and starts with ROOMCOUNTS| in any
                        // case; the validation error text is not used.
                        if (!string.IsNullOrWhiteSpace(result) && ObneBex.Services.Networking.ServerPacketTrustPolicy.TryValidateInbound(result, out validationError) && result.StartsWith("ROOMCOUNTS|", StringComparison.OrdinalIgnoreCase))
                        {
                            return result;
                        }
                    }
                }
            }

            // Reached when the read window lapses or eight lines pass without a valid counts line.
            return string.Empty;
        }

        /// <summary>
        /// Replaces the shared count and directory collections with the payload's entries, then
        /// marks counts received and refreshes the display. Entries are split on ';' or ','. Each
        /// entry splits at its last '=', else its last ':', else its last '|', so a name may
        /// contain earlier separators. For example, Lobby=4;Games:2 gives Lobby 4 and Games 2,
        /// while =5 or Chat=x is skipped with a warning.
        /// </summary>
        private void HandleRoomCounts(string countPayload)
        {
            try
            {
                // Both collections are cleared first, so an empty or blank payload leaves no rooms
                // listed but still counts as an update.
                publicRoomCounts.Clear();
                publicRoomDirectoryNames.Clear();
                if (!string.IsNullOrWhiteSpace(countPayload))
                {
                    string[] entries = countPayload.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string entry in entries)
                    {
                        if (string.IsNullOrWhiteSpace(entry))
                        {
                            continue;
                        }

                        int equalsIndex = entry.LastIndexOf('=');
                        // An index of 0 means the separator is the first character and there is no
                        // name, so it is treated like a missing separator.
                        if (equalsIndex <= 0)
                        {
                            equalsIndex = entry.LastIndexOf(':');
                        }
                        if (equalsIndex <= 0)
                        {
                            equalsIndex = entry.LastIndexOf('|');
                        }
                        if (equalsIndex <= 0)
                        {
                            AppLogger.Warn("Ignored malformed public-room count entry: " + entry);
                            continue;
                        }

                        string name = CleanDisplayText(entry.Substring(0, equalsIndex));
                        string countText = entry.Substring(equalsIndex + 1).Trim();
                        int count;
                        // Non-numeric and negative counts are skipped.
                        if (!int.TryParse(countText, out count) || count < 0)
                        {
                            AppLogger.Warn("Ignored invalid public-room count. Room=" + name + "; Value=" + countText + ".");
                            continue;
                        }

                        // A name that cleans to blank is dropped, and a repeated name overwrites
                        // its earlier count.
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            publicRoomCounts[name] = count;
                            publicRoomDirectoryNames.Add(name);
                        }
                    }
                }

                // Counts are marked received even when no entry parsed.
                MarkPublicRoomCountsReceived();
                UpdatePublicRoomCountTextBlocks();
                SetPublicRoomsRefreshState(false, "Room activity updated.");
            }
            catch (Exception ex)
            {
                // Errors are only logged; the collections may then hold only the entries parsed
                // before the failure.
                AppLogger.Error("HandleRoomCounts failed.", ex);
            }
        }
    }
}
