/*
 * Manages this window's connection to the chat text server: a one-off email check on a temporary
 * socket, connecting and joining a room, reading server lines, sending packets and leaving a room.
 * ConnectToServer resolves the target room, opens TCP, wraps it in TLS and runs the protocol
 * handshake. It then builds one join or login packet from the account and creator state, sends it,
 * and starts ReceiveLoop, which passes each line through HandleServerLine to the lazily built
 * routers. A connection generation number and a session work ticket are shared across these paths,
 * so a stale attempt, loop or callback can see it no longer owns client, reader and writer and
 * back off. Sends go through ServerWriterSynchronization with a check that the writer captured by
 * the caller is still the live one.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using global::Concentus;
using global::Concentus.Enums;
using global::Concentus.Structs;
using Microsoft.VisualBasic.FileIO;
using NAudio.Wave;
using Emoji.Wpf;
using ObneBex.Services.Configuration;
using ObneBex.Services.Networking;
using ObneBex.Services.Lifetime;
using AppSecureTextTransport = ObneBex.Services.Networking.SecureTextTransport;
using AppTemporaryTcpRequestCoordinator = ObneBex.Services.Networking.TemporaryTcpRequestCoordinator;
using Microsoft.Win32;
using File = System.IO.File;
using DrawingColor = System.Drawing.Color;
using DrawingRectangle = System.Drawing.Rectangle;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaMatrix = System.Windows.Media.Matrix;
using MediaPixelFormats = System.Windows.Media.PixelFormats;
using MediaPoint = System.Windows.Point;

namespace ObneBex
{
    /// <summary>
    /// Main chat window.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sends an email verification code to the server before the main client socket exists.
        /// The server remains the sole authority for the result.
        /// This uses a temporary socket, never the primary chat connection.
        /// </summary>
        private async Task<string> VerifyEmailOnServer(string verifyUsername, string verifyCode, CancellationToken cancellationToken = default)
        {
            // Every outcome comes back as a string rather than an exception: success is "OK|" plus
            // whatever followed the server's success prefix, and every other case is a readable
            // message. A caller can therefore tell success by the "OK|" prefix alone.
            try
            {
                // Both user values go through CleanNetworkText before they are joined, because the
                // request is a single '|'-separated line sent on a short-lived socket, not on the
                // chat connection.
                string response = await TemporaryTcpRequestCoordinator.SendLineAndReadLineAsync(
                    EndpointConfigurationService.Current.ServerAddress,
                    EndpointConfigurationService.Current.TextPort,
                    "VERIFYEMAIL|" + CleanNetworkText(verifyUsername) + "|" + CleanNetworkText(verifyCode),
                    10000,
                    15000,
                    cancellationToken);

                // An empty or whitespace reply is reported as "no response" instead of being
                // treated as success or as a server error.
                if (string.IsNullOrWhiteSpace(response))
                    return "No response from server.";

                // Prefix matching ignores case. For example, a reply of "verifyok|abc" becomes
                // "OK|abc", and "VERIFYERR|Code expired" on the next check becomes just "Code
                // expired", with no prefix for the caller to strip.
                if (response.StartsWith("VERIFYOK|", StringComparison.OrdinalIgnoreCase))
                    return "OK|" + response.Substring("VERIFYOK|".Length);

                if (response.StartsWith("VERIFYERR|", StringComparison.OrdinalIgnoreCase))
                    return response.Substring("VERIFYERR|".Length);

                // Any other reply is passed back to the caller as it is.
                return response;
            }
            catch (OperationCanceledException)
            {
                // Cancellation through the token becomes a message, so callers do not need their
                // own catch for OperationCanceledException.
                return "Email verification cancelled.";
            }
            catch (TimeoutException timeoutException)
            {
                // The timeout text from the coordinator is kept and extended, so the user sees
                // what timed out and during which step.
                return timeoutException.Message + " while verifying email.";
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions are logged. Cancellation and timeout are returned
                // without a log entry.
                AppLogger.Error("VerifyEmailOnServer failed.", ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Reconnects using the in-memory password session instead of the saved token.
        /// </summary>
        private void ReconnectWithCurrentPasswordSession(string reason)
        {
            // Declared outside the try so the queued lambda below captures the ticket taken after
            // the disconnect, not an earlier one.
            ConnectionSessionWorkTicket reconnectTicket;

            try
            {
                // This path needs a password held in memory. Without one, the user is told to log
                // in again and nothing else changes: no refresh is started and the connection
                // stays as it is.
                if (string.IsNullOrWhiteSpace(accountPassword))
                {
                    AddSystemMessage("No current password session is available. Login once again to refresh your session.");
                    return;
                }

                // TryBeginTokenRefresh acts as a gate. When it declines, the method returns
                // without a message, disconnect or reconnect.
                if (!accountSession.TryBeginTokenRefresh(hasRestoredCredential: true, reason: reason))
                    return;

                AddSystemMessage(reason);
                AddClientStatusMessage("Reconnecting with current password session...");

                // Force the next join to use the saved password session instead of a stale token.
                accountSessionToken = "";
                // Clearing token and expiry while setting the verified-locally flag steers
                // ConnectToServer's locally verified branch past all token cases to a password
                // LOGIN packet, unless an earlier branch of its packet ladder matches first.
                accountSessionExpiresUtc = "";
                accountLoginUsingSavedToken = false;
                accountLoginVerifiedLocally = true;

                // Tear down first and capture the ticket afterwards, so the queued reconnect is
                // tied to the session that follows this reset and not to the one being closed.
                DisconnectFromServer(false, ConnectionSessionResetKind.Reconnect);
                reconnectTicket = CaptureConnectionSessionWorkTicket();

                // The reconnect is queued at Background priority, so this method returns before it
                // runs. The async lambda is fire-and-forget, so its own try/catch is the only
                // handler for its failures.
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        await ReconnectIfSessionWorkIsCurrentAsync(reconnectTicket, 0, "password-session reconnect");
                    }
                    catch (Exception ex)
                    {
                        // If another session has replaced this one by the time the reconnect
                        // fails, the failure is only logged. The refresh is not completed and no
                        // chat message appears, so the newer session is left alone.
                        if (!IsCurrentConnectionSessionWork(reconnectTicket))
                        {
                            AppLogger.Info("Ignored stale password-session reconnect failure: " + ex.Message);
                            return;
                        }

                        AppLogger.Error("ReconnectWithCurrentPasswordSession failed.", ex);
                        // Closes the refresh begun above and then reports the failure in chat.
                        accountSession.CompleteTokenRefresh("password-session reconnect failed");
                        AddSystemMessage("Reconnect failed: " + ex.Message);
                    }
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // A synchronous failure, for example from DisconnectFromServer, also closes the
                // refresh and is logged, but it shows no chat message.
                accountSession.CompleteTokenRefresh("expired-token reconnect completed");
                AppLogger.Error("ReconnectWithCurrentPasswordSession failed.", ex);
            }
        }

        /// <summary>
        /// Connects to the text server and sends one join or login packet. Validation and cancelled
        /// creator prompts return before a generation is taken. After that, every await is followed
        /// by an ownership check, so an attempt overtaken by a newer one closes only its own socket
        /// and exits quietly. On success it marks the connection established and starts ReceiveLoop
        /// without awaiting it. Failures are reported only if this attempt still owns the
        /// connection.
        /// </summary>
        private async Task ConnectToServer()
        {
            // Zero means no generation has been taken yet. The catch block treats zero as "does
            // not own the connection", so early failures never reset the shared state.
            int thisConnectionGeneration = 0;
            // This attempt's socket and streams are kept in locals, so cleanup closes exactly
            // these objects even after the shared fields point to a newer connection.
            TcpClient attemptedClient = null;
            StreamReader attemptedReader = null;
            StreamWriter attemptedWriter = null;

            try
            {
                string returnHomeTarget;
                // Any one of four conditions forces a Home bootstrap: an active return-home
                // target, the home-waiting state, the returning-home state, or a current room that
                // is already the personal Home.
                bool hasActiveReturnHomeTarget = TryGetActiveReturnHomeTarget(out returnHomeTarget);
                bool isHomeBootstrap =
                    hasActiveReturnHomeTarget ||
                    IsHomeWaitingState(CurrentConnectionRoomState) ||
                    IsReturningHomeState(CurrentConnectionRoomState) ||
                    IsPersonalHomeRoom(roomName);

                if (isHomeBootstrap)
                {
                    // An active return-home target takes precedence over the computed personal
                    // Home name. An empty result stops the attempt with an exception before any
                    // socket is opened.
                    string personalHome = hasActiveReturnHomeTarget
                        ? returnHomeTarget
                        : GetPersonalHomeRoomName();

                    roomName = personalHome;

                    if (string.IsNullOrWhiteSpace(roomName))
                        throw new InvalidOperationException("Home routing was requested but the personal Home room could not be resolved.");

                    AppLogger.Info("ConnectToServer locked to personal Home. State=" + CurrentConnectionRoomState.ToString() + "; ActiveReturnHome=" + hasActiveReturnHomeTarget.ToString() + "; Target=" + GetVisibleRoomName(roomName));
                }
                else
                {
                    // Keep the current requested room by default. Only apply a row click when we are
                    // deliberately switching rooms; otherwise Settings/create/private/home can
                    // collapse to Main and force the user to click their chat row again.
                    string requestedRoomBeforeLoad = (IsRoomSwitchingState(CurrentConnectionRoomState) && !string.IsNullOrWhiteSpace(pendingRoomSwitchName))
                        ? pendingRoomSwitchName
                        : roomName;

                    // The requested room is sampled before ReadSettingsFromUi, which can replace
                    // roomName, and is written back to both the field and the text box afterwards.
                    ReadSettingsFromUi();

                    // Reserved Home names are never restored through this non-Home path. A stale
                    // Home name from a row click leaves whatever ReadSettingsFromUi produced.
                    if (!string.IsNullOrWhiteSpace(requestedRoomBeforeLoad) && !IsReservedHomeRoomName(requestedRoomBeforeLoad))
                    {
                        roomName = requestedRoomBeforeLoad;
                        if (RoomNameTextBox != null)
                            RoomNameTextBox.Text = requestedRoomBeforeLoad;
                    }

                    // Saved after the requested room is restored, so the persisted settings name
                    // the room this attempt joins.
                    SaveSettings();
                }

                // Keep Creator's exact first letter authoritative for reconnect and join packets.
                username = NormalizeCreatorLoginName(username);
                // Only creator names are written back to the text box, so the box shows the
                // normalized spelling used in packets.
                if (UsernameTextBox != null && IsCreatorName(username))
                    UsernameTextBox.Text = username;

                // These checks come after Home resolution and before any state transition, so a
                // missing name or room leaves the connection state unchanged.
                if (string.IsNullOrWhiteSpace(username))
                {
                    RczMessageBox.Show("Enter your username.", "Missing Username");
                    return;
                }

                if (string.IsNullOrWhiteSpace(roomName))
                {
                    RczMessageBox.Show("Enter a room name.", "Missing Room");
                    return;
                }

                // Creator sign-in is bound to the account identity with the correct password.
                // The server verifies the account, password and admin authorization.
                string creatorPassword = "";
                bool normalAccountAuthPending =
                    accountSession.Phase == AccountSessionPhase.AuthenticatingPassword ||
                    accountSession.Phase == AccountSessionPhase.AuthenticatingToken;
                // Initial creator sign-in needs four things at once: the creator name, a pending
                // creator login, the password authentication phase, and a password in memory.
                bool initialCreatorSignIn =
                    IsCreatorName(username) &&
                    creatorLoginAttemptPending &&
                    accountSession.Phase == AccountSessionPhase.AuthenticatingPassword &&
                    !string.IsNullOrWhiteSpace(accountPassword);
                bool hasCreatorTrustedDeviceCredential =
                    initialCreatorSignIn &&
                    HasUsableCreatorTrustedDeviceCredential(username);
                // A usable elevation token, when present, wins over every other packet choice
                // below.
                bool hasCreatorElevationSession =
                    IsCreatorName(username) &&
                    HasUsableCreatorElevationToken();
                // Elevation is only attempted to upgrade a session the server has already
                // authenticated. It is skipped when a token exists, during initial sign-in, and
                // while a password or token login is still pending.
                bool mayAttemptCreatorElevation =
                    IsCreatorName(username) &&
                    serverAuthenticatedApplicationSession &&
                    !hasCreatorElevationSession &&
                    !initialCreatorSignIn &&
                    !normalAccountAuthPending;

                if (initialCreatorSignIn)
                {
                    creatorPassword = accountPassword;
                }
                else if (mayAttemptCreatorElevation)
                {
                    // The stored creator password is reused only when it was verified locally and
                    // restores successfully. Otherwise the user is prompted, and a newly entered
                    // password is saved. A cancelled prompt returns before any generation or
                    // socket exists.
                    if (!(creatorVerifiedLocally && TryRestoreProtectedCreatorSessionPassword(out creatorPassword)))
                    {
                        if (!PromptForCreatorPassword(out creatorPassword))
                        {
                            AddSystemMessage("Creator verification cancelled.");
                            return;
                        }
                        SaveProtectedCreatorSessionPassword(creatorPassword);
                    }
                }

                // Mark this as ours before we touch the UI/network objects.
                // If the user switches rooms/windows/names, this prevents an older ReceiveLoop
                // from flipping the fresh connection back to "Connecting" after the server says JOINED.
                thisConnectionGeneration = BeginNewConnectionGeneration();

                // SwitchingRoom and ReturningHome are left in place rather than overwritten with
                // Connecting, so ReceiveLoop's teardown checks still recognize a planned
                // transition.
                if (!(CurrentConnectionRoomState == MainWindow.ConnectionRoomState.SwitchingRoom ||
                      CurrentConnectionRoomState == MainWindow.ConnectionRoomState.ReturningHome))
                {
                    TransitionConnectionState(MainWindow.ConnectionRoomState.Connecting, "ConnectToServer started");
                }

                // Voice and the previous socket are torn down, and room-scoped state and the room
                // display are cleared, before the new socket is created. Nothing from the old room
                // survives into this attempt.
                StopPrivateVoice();
                StopVoice();
                SafeCloseClient();
                ClearRoomScopedConnectionState();
                UpdateCurrentRoomDisplay("");

                AddClientStatusMessage("Connecting to Reaper Chat Zone server...");
                AddClientStatusMessage("Room: " + GetVisibleRoomName(roomName));

                if (ConnectionStatusText != null)
                {
                    SetConnectionStatusPresentation("CONNECTING...");
                }


                // A non-error, visible overlay is shown while connecting. The catch block replaces
                // it with an error version.
                SetConnectionExperienceState(
                    "CONNECTING…",
                    "Establishing a secure connection and joining " + GetVisibleRoomName(roomName) + ".",
                    visible: true,
                    isError: false);

                UpdateControlState();

                // A fresh TcpClient is created for every attempt. Sockets are never reused across
                // generations.
                attemptedClient = new TcpClient();

                // Chats should feel immediate. Disable Nagle so small commands are sent at once.
                attemptedClient.NoDelay = true;

                // Publish the socket immediately so an explicit Leave can dispose it
                // if it races with the connect/TLS/handshake awaits below.
                client = attemptedClient;

                try
                {
                    // Only a timeout is turned into a message naming the text port. Other connect
                    // exceptions propagate unchanged to the outer catch.
                    await ConnectTcpClientWithTimeoutAsync(
                        attemptedClient,
                        EndpointConfigurationService.Current.ServerAddress,
                        EndpointConfigurationService.Current.TextPort,
                        10000);
                }
                catch (TimeoutException)
                {
                    // This attempt is closed before the rethrow. The outer catch then decides
                    // whether it still owns the connection and should report the failure.
                    SafeCloseOwnedConnection(thisConnectionGeneration, attemptedClient, attemptedReader, attemptedWriter);

                    throw new Exception(
                        "Connection timed out. Make sure the server is running and TCP port " +
                        EndpointConfigurationService.Current.TextPort +
                        " is open.");
                }

                // A newer attempt has started while the connect was pending. This one closes its
                // own objects without touching the shared fields and returns without any message.
                if (thisConnectionGeneration != CurrentConnectionGeneration)
                {
                    CloseDetachedConnection(attemptedClient, attemptedReader, attemptedWriter);
                    return;
                }

                if (attemptedClient == null || !attemptedClient.Connected)
                    throw new Exception("TCP client did not connect.");

                // TLS is negotiated with the configured server name. From here on, all reads and
                // writes use the returned stream, not the raw socket.
                Stream secureStream = await AppSecureTextTransport.AuthenticateClientAsync(
                    attemptedClient,
                    EndpointConfigurationService.Current.TextTlsServerName,
                    10000,
                    CancellationToken.None);

                attemptedReader = new StreamReader(secureStream, Encoding.UTF8);
                // UTF8Encoding(false) writes no byte-order mark, so the first bytes on the stream
                // are protocol text. AutoFlush sends each line as soon as it is written.
                attemptedWriter = new StreamWriter(secureStream, new UTF8Encoding(false));
                attemptedWriter.AutoFlush = true;

                // The protocol handshake runs on the local reader and writer before they are
                // published, so no other code can send on this stream until it has completed.
                await ClientProtocolHandshake.PerformAsync(
                    attemptedReader,
                    attemptedWriter,
                    10000,
                    CancellationToken.None);

                // Publishing reader and writer here is what lets SendServerPacketAsync and the
                // handshake send below recognize this connection as the current one.
                reader = attemptedReader;
                writer = attemptedWriter;

                string userCleaned = CleanNetworkText(username);
                string roomCleaned = CleanNetworkText(roomName);

                string privateSuffix = "";

                // The private suffix is appended to every packet variant below. For example, a
                // plain join becomes "JOIN|name|room|PRIVATE|secret".
                if (privateRoomEnabled)
                {
                    string privateCleaned = CleanNetworkText(privateRoomPassword);

                    privateSuffix = "|PRIVATE|" + privateCleaned;

                    AppLogger.Info("Private room authentication request prepared for room: " + roomCleaned);
                }

                // The first matching branch wins, in this order: elevation token, trusted device,
                // initial creator password, password phase, token phase, creator elevation, copied
                // private-room session, locally verified account, and finally a plain JOIN. For
                // example, in the token phase with token "t" the packet is
                // "TOKEN_LOGIN|user|t|room".
                string packet;
                if (hasCreatorElevationSession)
                {
                    accountLoginUsingSavedToken = false;
                    creatorTrustedDeviceAttemptPending = false;
                    packet = "JOINCREATOR_TOKEN|" + userCleaned + "|" + roomCleaned + "|" + CleanNetworkText(creatorElevationToken) + privateSuffix;
                }
                else if (initialCreatorSignIn && hasCreatorTrustedDeviceCredential)
                {
                    // This device already holds a trusted-device credential for this account.
                    accountLoginUsingSavedToken = false;
                    creatorTrustedDeviceAttemptPending = true;
                    // This packet carries both the password and the device credential. The pending
                    // flag is set only on this branch and is cleared on both other creator
                    // branches.
                    packet = "JOINCREATOR_TRUSTED|" + userCleaned + "|" + roomCleaned + "|" + CleanNetworkText(accountPassword) + "|" + CleanNetworkText(creatorTrustedDeviceToken) + privateSuffix;
                }
                else if (initialCreatorSignIn)
                {
                    accountLoginUsingSavedToken = false;
                    creatorTrustedDeviceAttemptPending = false;
                    packet = "JOINCREATOR|" + userCleaned + "|" + roomCleaned + "|" + CleanNetworkText(creatorPassword) + privateSuffix;
                }
                else if (accountSession.Phase == AccountSessionPhase.AuthenticatingPassword && !string.IsNullOrWhiteSpace(accountPassword))
                {
                    accountLoginUsingSavedToken = false;
                    packet = "LOGIN|" + userCleaned + "|" + CleanNetworkText(accountPassword) + "|" + roomCleaned + privateSuffix;
                }
                else if (accountSession.Phase == AccountSessionPhase.AuthenticatingToken && !string.IsNullOrWhiteSpace(accountSessionToken))
                {
                    accountLoginUsingSavedToken = true;
                    packet = "TOKEN_LOGIN|" + userCleaned + "|" + CleanNetworkText(accountSessionToken) + "|" + roomCleaned + privateSuffix;
                }
                else if (mayAttemptCreatorElevation)
                {
                    // Reached only when no account authentication is pending. The password comes
                    // from the restore or prompt step earlier.
                    packet = "JOINCREATOR|" + userCleaned + "|" + roomCleaned + "|" + CleanNetworkText(creatorPassword) + privateSuffix;
                }
                else if (accountSession.CanUseCopiedPrivateRoomSession(isPrivateRoomWindowInstance, attemptedWriter != null))
                {
                    // A private-room window reuses the account session copied from the main client.
                    // If the session token is unusable, fall back to a password login.
                    AddClientStatusMessage("Private chat is using the current authenticated session.");
                    accountSession.ResetPrivateRoomAttempt();
                    if (HasUsablePrivateRoomSessionToken())
                    {
                        accountLoginUsingSavedToken = true;
                        packet = "TOKEN_LOGIN|" + userCleaned + "|" + CleanNetworkText(accountSessionToken) + "|" + roomCleaned + privateSuffix;
                    }
                    else if (!string.IsNullOrWhiteSpace(accountPassword))
                    {
                        accountLoginUsingSavedToken = false;
                        AddClientStatusMessage("Refreshing private-room authentication from the current session.");
                        packet = "LOGIN|" + userCleaned + "|" + CleanNetworkText(accountPassword) + "|" + roomCleaned + privateSuffix;
                    }
                    else if (TryRestoreProtectedSessionPassword("private-room join"))
                    {
                        accountLoginUsingSavedToken = false;
                        AddClientStatusMessage("Refreshing the secure account session for the private room...");
                        packet = "LOGIN|" + userCleaned + "|" + CleanNetworkText(accountPassword) + "|" + roomCleaned + privateSuffix;
                    }
                    else
                    {
                        // On this abandon path the socket is closed and the state marked offline,
                        // and the method returns without throwing, so the catch block's
                        // "CONNECTION FAILED" presentation does not appear.
                        accountLoginUsingSavedToken = false;
                        AddSystemMessage("The account session must be refreshed. Please sign in again, then retry the private room.");
                        SafeCloseOwnedConnection(thisConnectionGeneration, attemptedClient, attemptedReader, attemptedWriter);
                        MarkConnectionOffline("connection cleared");
                        CompleteDisconnectState("disconnect completed");
                        UpdateControlState();
                        return;
                    }
                }
                else if (accountLoginVerifiedLocally)
                {
                    // A saved token is used when it exists and either no expiry is stored or the
                    // expiry has not passed. With token "abc" and an empty expiry, the packet is
                    // "TOKEN_LOGIN|user|abc|room".
                    if (!string.IsNullOrWhiteSpace(accountSessionToken) && (string.IsNullOrWhiteSpace(accountSessionExpiresUtc) || !IsSavedTokenExpired(accountSessionExpiresUtc)))
                    {
                        AddClientStatusMessage("Using saved login token for server validation.");
                        // Near expiry changes only the status text. The saved token is still sent
                        // as a TOKEN_LOGIN.
                        if (IsSavedTokenNearExpiry(accountSessionExpiresUtc))
                        {
                            AddClientStatusMessage("Saved token is near expiry; refresh requested on successful login.");
                        }

                        accountLoginUsingSavedToken = true;
                        packet = "TOKEN_LOGIN|" + userCleaned + "|" + CleanNetworkText(accountSessionToken) + "|" + roomCleaned + privateSuffix;
                    }
                    else if (!string.IsNullOrWhiteSpace(accountSessionToken) && !string.IsNullOrWhiteSpace(accountSessionExpiresUtc) && IsSavedTokenExpired(accountSessionExpiresUtc) && !string.IsNullOrWhiteSpace(accountPassword))
                    {
                        AddClientStatusMessage("Expired token is being refreshed from the current session.");
                        accountLoginUsingSavedToken = false;
                        accountSession.TryBeginTokenRefresh(hasRestoredCredential: true, reason: "Expired token is being refreshed with the current password session.");
                        packet = "LOGIN|" + userCleaned + "|" + CleanNetworkText(accountPassword) + "|" + roomCleaned + privateSuffix;
                    }
                    else if (!string.IsNullOrWhiteSpace(accountSessionToken) && !string.IsNullOrWhiteSpace(accountSessionExpiresUtc) && IsSavedTokenExpired(accountSessionExpiresUtc))
                    {
                        // An expired token and no password in memory: the protected password is
                        // restored if possible. Otherwise the user must sign in again, and the
                        // attempt is closed the same way as the private-room abandon path.
                        if (TryRestoreProtectedSessionPassword("expired-token room join"))
                        {
                            AddClientStatusMessage("Refreshing the expired secure session before joining the room...");
                            accountLoginUsingSavedToken = false;
                            accountSession.TryBeginTokenRefresh(hasRestoredCredential: true, reason: "Expired token is being refreshed from the protected credential.");
                            packet = "LOGIN|" + userCleaned + "|" + CleanNetworkText(accountPassword) + "|" + roomCleaned + privateSuffix;
                        }
                        else
                        {
                            AddSystemMessage("Saved login token expired. Please sign in again to refresh the session.");
                            SafeCloseOwnedConnection(thisConnectionGeneration, attemptedClient, attemptedReader, attemptedWriter);
                            MarkConnectionOffline("connection cleared");
                            CompleteDisconnectState("disconnect completed");
                            UpdateControlState();
                            return;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(accountPassword))
                    {
                        // No token but a password in memory: the password LOGIN is expected to
                        // return a new session token.
                        AddClientStatusMessage("Requesting a secure session token.");
                        accountLoginUsingSavedToken = false;
                        packet = "LOGIN|" + userCleaned + "|" + CleanNetworkText(accountPassword) + "|" + roomCleaned + privateSuffix;
                    }
                    else
                    {
                        // Locally verified but holding neither a token nor a password, the window
                        // falls back to an unauthenticated JOIN.
                        packet = "JOIN|" + userCleaned + "|" + roomCleaned + privateSuffix;
                    }
                }
                else
                {
                    packet = "JOIN|" + userCleaned + "|" + roomCleaned + privateSuffix;
                }

                // The chosen packet is recorded with the session and the expected join is armed
                // before sending. Both exist by the time any reply is read.
                accountSession.PrepareForConnectionHandshake(
                    packet,
                    "connection generation " + thisConnectionGeneration.ToString() + " handshake");

                ArmExpectedRoomJoin(thisConnectionGeneration, userCleaned, roomCleaned, packet);

                // The send goes ahead only while this generation, client and writer are still
                // current and the application is not shutting down, and it is cancelled after 10
                // s.
                await SendConnectionHandshakePacketAsync(
                    thisConnectionGeneration,
                    attemptedClient,
                    attemptedWriter,
                    packet);

                // Ownership is checked again after the send, because a Leave or a newer attempt
                // may have replaced the connection during the await.
                if (!OwnsConnection(thisConnectionGeneration, attemptedClient, attemptedReader))
                {
                    CloseDetachedConnection(attemptedClient, attemptedReader, attemptedWriter);
                    return;
                }

                // "Established" means the packet was sent. The server's approval or rejection
                // arrives later through ReceiveLoop.
                MarkConnectionEstablished("connection established");
                CompleteDisconnectState("disconnect completed");

                AddClientStatusMessage("Join request sent; waiting for server approval.");

                if (ConnectionStatusText != null)
                {
                    SetConnectionStatusPresentation("CONNECTED");
                    UpdateHeaderUsername();
                    UpdateHeaderOnlineStatus();
                }

                UpdateChatEmptyState();
                UpdateControlState();

                // The locals are copied and ReceiveLoop's task is discarded without awaiting, so
                // this method returns while reading continues. Loop errors are handled inside
                // through the coordinator callbacks.
                TcpClient receiveClient = attemptedClient;
                StreamReader receiveReader = attemptedReader;
                _ = ReceiveLoop(thisConnectionGeneration, receiveClient, receiveReader);
            }
            catch (Exception ex)
            {
                // The failure is reported only if this attempt took a generation, that generation
                // is still current, and the client field still holds this attempt's socket.
                // Otherwise it closes its own objects and logs at info level.
                bool ownsFailedAttempt =
                    thisConnectionGeneration != 0 &&
                    thisConnectionGeneration == CurrentConnectionGeneration &&
                    client == attemptedClient;

                if (!ownsFailedAttempt)
                {
                    CloseDetachedConnection(attemptedClient, attemptedReader, attemptedWriter);
                    AppLogger.Info("Ignored failure from stale connection generation " + thisConnectionGeneration.ToString() + ": " + ex.Message);
                    return;
                }

                // An update-required rejection skips the JOIN ERROR chat lines and shows "UPDATE
                // REQUIRED". The update prompt is presented only after the UI has been reset.
                ClientUpdateRequiredException updateRequired = ex as ClientUpdateRequiredException;

                AppLogger.Error("ConnectToServer failed.", ex);
                // Automatic network recovery is told this join failed before the state is marked
                // offline.
                SignalAutomaticNetworkRecoveryJoin(false, "ConnectToServer failed: " + ex.Message);
                MarkConnectionOffline("connection cleared");
                CompleteDisconnectState("disconnect completed");
                PlayErrorSound();

                if (updateRequired == null)
                {
                    AddSystemMessage("JOIN ERROR:");
                    AddSystemMessage(ex.Message);

                    if (ex.InnerException != null)
                    {
                        AddSystemMessage("Inner: " + ex.InnerException.Message);
                    }
                }

                if (ConnectionStatusText != null)
                {
                    SetConnectionStatusPresentation(updateRequired == null ? "FAILED" : "UPDATE REQUIRED");
                    UpdateHeaderUsername();
                    UpdateHeaderOnlineStatus();
                }

                SetConnectionExperienceState(
                    updateRequired == null ? "CONNECTION FAILED" : "UPDATE REQUIRED",
                    updateRequired == null ? "The server could not be reached. Check your connection and try again." : "A newer signed Reapers Chat Zone client is required before this server will accept a session.",
                    visible: true,
                    isError: true);

                // The reset kind is NetworkFailure in both cases. Only the reason text
                // distinguishes a version rejection from other failures.
                ResetConnectionSessionState(
                    ConnectionSessionResetKind.NetworkFailure,
                    updateRequired == null ? "connection attempt failed" : "minimum client version rejected");
                // This attempt's objects are closed again after the reset, for paths that threw
                // before their own close.
                CloseDetachedConnection(attemptedClient, attemptedReader, attemptedWriter);
                UpdateControlState();

                if (updateRequired != null)
                {
                    // Awaited last, so the prompt opens over an already reset, offline window.
                    await PresentRequiredClientUpdateAsync(updateRequired.MinimumVersion);
                }
            }
        }
        /// <summary>
        /// Reads server lines for one connection until it ends. The coordinator is given, in order:
        /// a check that the connection is active, an ownership check against this generation,
        /// client, reader and ticket, the line handler, an error handler, a logger for rejected
        /// packets, and an end-of-loop handler. Every handler checks ownership again, so a loop
        /// from an older connection neither shows errors nor starts recovery.
        /// </summary>
        private async Task ReceiveLoop(int loopGeneration, TcpClient loopClient, StreamReader loopReader)
        {
            // The ticket is captured once, when the loop starts. A later session reset makes every
            // ownership check below false for this loop.
            ConnectionSessionWorkTicket receiveTicket = CaptureConnectionSessionWorkTicket();

            NetworkReceiveCoordinator receiveCoordinator = new NetworkReceiveCoordinator(
                this.Dispatcher,
                () =>
                {
                    return IsConnectionActive(CurrentConnectionRoomState) &&
                           loopClient != null &&
                           loopReader != null;
                },
                () =>
                {
                    return OwnsConnection(loopGeneration, loopClient, loopReader) &&
                           IsCurrentConnectionSessionWork(receiveTicket);
                },
                HandleServerLine,
                ex =>
                {
                    // Dispose, IO and socket exceptions are treated as normal teardown when the
                    // loop is stale or the state is disconnecting, switching, returning Home or
                    // inactive. For example, Leave disposes the socket, the pending read throws
                    // ObjectDisposedException, and only an info line is logged.
                    bool ownsLoop =
                        OwnsConnection(loopGeneration, loopClient, loopReader) &&
                        IsCurrentConnectionSessionWork(receiveTicket);
                    bool connectionIsShuttingDown =
                        !ownsLoop ||
                        IsDisconnectingState(CurrentConnectionRoomState) ||
                        IsRoomSwitchingState(CurrentConnectionRoomState) ||
                        IsReturningHomeState(CurrentConnectionRoomState) ||
                        !IsConnectionActive(CurrentConnectionRoomState);

                    bool expectedSocketTeardown =
                        ex is ObjectDisposedException ||
                        ex is IOException ||
                        ex is SocketException;

                    if (connectionIsShuttingDown && expectedSocketTeardown)
                    {
                        AppLogger.Info("Receive loop ended during connection teardown: " + ex.GetType().Name + ": " + ex.Message);
                        return;
                    }

                    AppLogger.Error("ReceiveLoop failed.", ex);

                    // Other exceptions are always logged as errors, but the user sees "Connection
                    // lost" only when this loop still owns the connection and no disconnect is in
                    // progress.
                    if (ownsLoop && !IsDisconnectingState(CurrentConnectionRoomState))
                    {
                        AddSystemMessage("Connection lost.");
                        AddSystemMessage(ex.Message);
                    }
                },
                (rejectionReason, rejectedPacket) =>
                {
                    // Rejected packets are never shown in chat. Only the safe preview is written
                    // to the log.
                    AppLogger.Warn(
                        "Rejected untrusted server packet. Reason=" +
                        rejectionReason +
                        "; Preview=" +
                        ServerPacketTrustPolicy.GetSafeLogPreview(rejectedPacket));
                },
                () =>
                {
                    // Automatic recovery starts only if this loop still owns an active connection
                    // outside any disconnect, room switch or return Home. Planned transitions are
                    // only logged, and stale loops do nothing.
                    bool ownsLoop =
                        OwnsConnection(loopGeneration, loopClient, loopReader) &&
                        IsCurrentConnectionSessionWork(receiveTicket);

                    if (ownsLoop &&
                        IsConnectionActive(CurrentConnectionRoomState) &&
                        !IsDisconnectingState(CurrentConnectionRoomState) &&
                        !IsRoomSwitchingState(CurrentConnectionRoomState) &&
                        !IsReturningHomeState(CurrentConnectionRoomState))
                    {
                        BeginAutomaticNetworkRecovery("TCP receive loop ended unexpectedly");
                    }
                    else if (ownsLoop &&
                             (IsRoomSwitchingState(CurrentConnectionRoomState) || IsReturningHomeState(CurrentConnectionRoomState)))
                    {
                        AppLogger.Info("Receive loop ended during a planned room transition; disconnect UI was suppressed.");
                    }
                });

            await receiveCoordinator.RunAsync(loopReader);
        }

        /// <summary>
        /// Created on first use and reused for every later line. The three handlers are fixed when
        /// the router is built.
        /// </summary>
        private ServerMessageRouter EnsureServerMessageRouter()
        {
            if (serverMessageRouter == null)
            {
                serverMessageRouter = new ServerMessageRouter(
                    HandleReactionPacket,
                    HandleCameraConferenceSignal,
                    HandleGeneralServerLine);
            }

            return serverMessageRouter;
        }

        private void HandleServerLine(string line)
        {
            // Keep the public network boundary here, but delegate routing to a small
            // service. The MainWindow owns side effects and UI updates; the service only
            // decides which small handler family receives the line.
            EnsureServerMessageRouter().Route(line);
        }

        /// <summary>
        /// Built once, like the top-level router. The unknown-packet handler is the last argument
        /// and receives lines that match no family.
        /// </summary>
        private GeneralServerPacketRouter EnsureGeneralServerPacketRouter()
        {
            if (generalServerPacketRouter == null)
            {
                generalServerPacketRouter = new GeneralServerPacketRouter(
                    HandleAuthServerPacket,
                    HandleSocialAuthorityServerPacket,
                    HandleRoomChatServerPacket,
                    HandleRoomActionsServerPacket,
                    HandlePrivateMessagesServerPacket,
                    HandleUnknownGeneralServerPacket);
            }

            return generalServerPacketRouter;
        }

        private void HandleUnknownGeneralServerPacket(string line)
        {
            // Blank lines are dropped silently.
            if (string.IsNullOrWhiteSpace(line))
                return;

            // Only bare display notices may be shown directly. A structured but
            // unknown packet is an out-of-sync command and must not become chat spam.
            if (line.IndexOf('|') >= 0)
            {
                AppLogger.Warn(
                    "Ignored unknown structured server packet. Preview=" +
                    ServerPacketTrustPolicy.GetSafeLogPreview(line));
                return;
            }

            // For example, "Server restarting soon" appears as a system message, while "FOO|x" is
            // only logged and dropped.
            AddSystemMessage(line);
        }

        private void HandleGeneralServerLine(string line)
        {
            // These packets mostly represent normal chat/room traffic or known command
            // families. Keep the concrete handlers in their existing files/method names;
            // this service only routes by packet prefix.
            EnsureGeneralServerPacketRouter().Route(line);
        }

        /// <summary>
        /// Centralized protocol writer for the current server connection.
        /// The underlying StreamWriter calls are serialized so one frame
        /// cannot interleave with another command.
        /// </summary>
        private Task SendCurrentServerPacketAsync(string packet)
        {
            // The writer is read once, so the packet is aimed at the connection that was current
            // at call time. If the writer is replaced before the send, the check in
            // SendServerPacketAsync no longer matches.
            StreamWriter targetWriter = writer;
            return SendServerPacketAsync(targetWriter, packet, CancellationToken.None);
        }

        private async Task SendCurrentServerPacketWithTimeoutAsync(string packet, int timeoutMilliseconds)
        {
            StreamWriter targetWriter = writer;

            // With no connection, the send is skipped silently instead of failing.
            if (targetWriter == null)
                return;

            // The token cancels the send after the given time. Leave uses 500 ms, for example, so
            // a dead connection cannot hold the window open.
            using (CancellationTokenSource timeout = new CancellationTokenSource(timeoutMilliseconds))
            {
                await SendServerPacketAsync(targetWriter, packet, timeout.Token);
            }
        }

        private Task SendServerPacketAsync(
            StreamWriter expectedWriter,
            string packet,
            CancellationToken cancellationToken)
        {
            // The lambda is the send's condition: the captured writer must still be the live one,
            // the connection state active, and the dispatcher not shutting down.
            return ServerWriterSynchronization.SendAsync(
                expectedWriter,
                packet,
                () =>
                {
                    return ReferenceEquals(expectedWriter, writer) &&
                           IsConnectionActive(CurrentConnectionRoomState) &&
                           Dispatcher != null &&
                           !Dispatcher.HasShutdownStarted &&
                           !Dispatcher.HasShutdownFinished;
                },
                cancellationToken);
        }

        private async Task SendConnectionHandshakePacketAsync(
            int expectedGeneration,
            TcpClient expectedClient,
            StreamWriter expectedWriter,
            string packet)
        {
            // The condition uses generation, client and writer identity rather than
            // IsConnectionActive, because MarkConnectionEstablished runs only after this send
            // completes.
            using (CancellationTokenSource timeout = new CancellationTokenSource(10000))
            {
                await ServerWriterSynchronization.SendAsync(
                    expectedWriter,
                    packet,
                    () =>
                    {
                        return expectedGeneration == CurrentConnectionGeneration &&
                               ReferenceEquals(expectedClient, client) &&
                               ReferenceEquals(expectedWriter, writer) &&
                               expectedClient != null &&
                               expectedClient.Connected &&
                               !applicationShutdownStarted;
                    },
                    timeout.Token);
            }
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            await SendMessage();
        }

        private async Task SendMessage()
        {
            // The flag makes the method non-reentrant. A second Enter or click during the await
            // returns without doing anything.
            if (publicMessageSendInProgress)
                return;

            string text = MessageInput != null ? MessageInput.Text.Trim() : "";

            if (string.IsNullOrWhiteSpace(text))
            {
                MessageInput?.Focus();
                return;
            }

            // Both the state and the writer must be ready. The writer field can be null briefly
            // around a reconnect even when the state looks active.
            if (!IsConnectionActive(CurrentConnectionRoomState) || writer == null)
            {
                PlayErrorSound();
                AddSystemMessage("You are not connected. Login/JOIN must be accepted before sending.");
                MessageInput?.Focus();
                return;
            }

            // The writer is captured once, so the send and the disconnect decision in the catch
            // refer to the same connection.
            StreamWriter messageWriter = writer;

            try
            {
                publicMessageSendInProgress = true;
                RefreshMessageComposerPresentation();

                // Public chat uses a single MSG|... control packet. Embedded line breaks would
                // desynchronize the stream protocol, so they are replaced with spaces.
                string protocolSafeMessage = System.Text.RegularExpressions.Regex.Replace(text, @"[\r\n]+", " ").Trim();
                if (messageWriter == null)
                    throw new System.IO.IOException("The message connection closed before sending.");

                // The limit applies after line breaks are collapsed and the text trimmed. For
                // example, "a\r\n\r\nb" becomes "a b" (3 characters). A 2001-character result is
                // refused, and the input is left intact.
                if (protocolSafeMessage.Length > 2000)
                {
                    PlayErrorSound();
                    AddSystemMessage(
                        "Message is too long. The maximum is " +
                        2000 +
                        " characters.");
                    return;
                }

                // The echo is registered, the local chat line added and the input cleared only
                // after the send succeeds. A failed send leaves all three undone.
                await SendServerPacketAsync(
                    messageWriter,
                    "MSG|" + protocolSafeMessage,
                    CancellationToken.None);
                RegisterPendingLocalPublicChatEcho(protocolSafeMessage);

                AddChatMessage(GetLocalChatDisplayName() + ": " + protocolSafeMessage);

                if (MessageInput != null)
                {
                    MessageInput.Text = "";
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("SendMessage failed. Preserving the unsent message and resetting the connection state.", ex);
                PlayErrorSound();
                AddSystemMessage("Message was not sent. Your text has been kept so you can reconnect and try again.");
                // The connection is dropped only if the failing writer is still the live one, so a
                // failure on an old connection does not disconnect a newer one.
                if (ReferenceEquals(messageWriter, writer))
                    DisconnectFromServer(true);
            }
            finally
            {
                // Runs on every path, including the length refusal, so the composer is never left
                // locked in its sending state.
                publicMessageSendInProgress = false;
                RefreshMessageComposerPresentation();
                EnsureMessageComposerPresentationController().FocusComposer();
            }
        }

        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeated clicks during a disconnect are ignored before any sound, log entry or state
            // change.
            if (IsDisconnectingState(CurrentConnectionRoomState))
                return;

            // The room disclaimer belongs to the current local room window/session.
            fightRoomDisclaimerAcceptedThisSession = false;

            PlayButtonClickSound();

            AppLogger.Info(
                "Leave Room requested. State=" + CurrentConnectionRoomState.ToString() +
                "; Room=" + GetVisibleRoomName(roomName) +
                "; PrivateWindow=" + isPrivateRoomWindowInstance.ToString());

            // The sender may not be a Button. In that case the label and enabled state are handled
            // only by the finally block.
            Button leaveButton = sender as Button;
            bool restoreEnabledState = false;

            try
            {
                if (leaveButton != null)
                {
                    restoreEnabledState = leaveButton.IsEnabled;
                    leaveButton.IsEnabled = false;
                    leaveButton.Content = "LEAVING...";
                }

                // A private-room window sends QUIT with a 500 ms limit and closes whether or not
                // the send succeeds. The finally block below still runs after Close.
                if (isPrivateRoomWindowInstance)
                {
                    TransitionConnectionState(MainWindow.ConnectionRoomState.Disconnecting, "private-room window closing");

                    // Private room window should exit the room connection but should NOT
                    // send the window back to Home. Tell the server this TCP connection is
                    // quitting, then close this private-room window.
                    try
                    {
                        if (writer != null)
                        {
                            await SendCurrentServerPacketWithTimeoutAsync("QUIT|", 500);
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("DisconnectButton_Click failed.", ex);
                    }

                    Close();
                    return;
                }

                // Leaving is refused when no room connection is active or the window is already
                // waiting at Home.
                if (!IsConnectionActive(CurrentConnectionRoomState) || IsHomeWaitingState(CurrentConnectionRoomState))
                {
                    AddSystemMessage("You are not currently inside a room.");
                    return;
                }


                // The leave sound plays only if the return Home completes without throwing.
                await ReturnToHomeAsync();
                PlayLeaveSound();
                return;
            }
            catch (Exception ex)
            {
                AppLogger.Error("DisconnectButton_Click failed.", ex);
                PlayErrorSound();
                AddSystemMessage("Unable to leave the room: " + ex.Message);
            }
            finally
            {
                // This runs on every path, including the early returns and the private-window
                // close.
                CompleteDisconnectState("disconnect completed");

                if (DisconnectButton != null)
                {
                    // A private window re-enables its button only if it is still connected and the
                    // button was enabled before the click. The main window re-enables whenever it
                    // is connected to a room.
                    bool shouldRestoreEnabled =
                        isPrivateRoomWindowInstance
                            ? (CurrentConnectionRoomState == MainWindow.ConnectionRoomState.ConnectedRoom && restoreEnabledState)
                            : (CurrentConnectionRoomState == MainWindow.ConnectionRoomState.ConnectedRoom);

                    SetLeaveRoomActionPresentation(
                        isPrivateRoomWindowInstance ? "CLOSE" : "LEAVE ROOM",
                        shouldRestoreEnabled,
                        true);
                }

                UpdateControlState();
            }
        }
    }
}
