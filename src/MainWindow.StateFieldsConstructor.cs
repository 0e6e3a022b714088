/*
 * Builds the main chat window: it holds the window's shared state as fields and wires the
 * collaborating services in the constructor. Most fields start at neutral defaults: empty strings,
 * -1 counters, DateTime.MinValue times, 1.0 multipliers. Many are paired with a lock object named
 * for the same feature. The constructor runs in a fixed order. First come the services that only
 * take delegates. Then InitializeComponent creates the named controls, followed by the controllers
 * that need those controls. Next come event handlers, the voice pipeline and the timers, and
 * finally LoadSettings and the initial status text. Most delegates are lambdas over fields, so
 * each call reads the field's current value rather than a copy taken at construction.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using Emoji.Wpf;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Linq;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both private chat volumes start at 100 percent; being ints, they only hold whole-percent
        /// steps.
        /// </summary>
        private int privateChatMicVolumePercent = 100;
        private int privateChatPlaybackVolumePercent = 100;
        /// <summary>
        /// Lock object named for the Opus 48 fields that follow; it only serialises access where
        /// the code touching those fields takes it.
        /// </summary>
        private readonly object privateVoiceOpus48Sync = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "USER" and "user" share one codec entry.
        /// </summary>
        private readonly Dictionary<string, string> privateVoicePeerCodecByUser = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Buffers 16-bit samples in a growable list. It is readonly, so the same list instance is
        /// reused for the window's whole life.
        /// </summary>
        private readonly System.Collections.Generic.List<short> privateVoiceOpus48EncodeAccumulator = new System.Collections.Generic.List<short>();
        private string privateVoiceOpus48DecoderStream = string.Empty;
        /// <summary>
        /// Starts at -1, below every non-negative sequence number.
        /// </summary>
        private long privateVoiceOpus48LastDecodedSequence = -1;
        private int privateVoiceHardwareSampleRate = 16000;

        /// <summary>
        /// Starts at -1, which no real device count can equal, so the first count read always
        /// differs from it.
        /// </summary>
        private int cameraDeviceRecoveryLastCount = -1;
        private string cameraDeviceRecoveryFaultDetail = "";
        private readonly ObneBex.Services.Camera.CameraConferenceLifecycleController conferenceLifecycle =
            new ObneBex.Services.Camera.CameraConferenceLifecycleController();
        /// <summary>
        /// Preset definitions are kept in a plain list, while active IDs and runtime settings use
        /// case-insensitive keys. IDs that differ only in case therefore hit one entry in the set
        /// and map but can appear twice in the list.
        /// </summary>
        private readonly List<CustomParticlePresetDefinition> customParticlePresetDefinitions = new List<CustomParticlePresetDefinition>();
        private readonly HashSet<string> customParticlePresetActiveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CustomParticlePresetRuntimeSettings> customParticlePresetRuntimeSettings = new Dictionary<string, CustomParticlePresetRuntimeSettings>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The workspace and mode fields below hold upper-case label strings, which start at the
        /// defaults shown.
        /// </summary>
        private string customParticleStudioWorkspace = "CUSTOM";
        private string customParticleCloudSelectedId = string.Empty;
        private string customParticleCloudStatus = "Cloud preset catalog has not been loaded yet.";
        /// <summary>
        /// DateTime.MinValue lies before any real time, so the elapsed time since it is roughly two
        /// thousand years.
        /// </summary>
        private DateTime customParticleCloudLastRefreshUtc = DateTime.MinValue;
        private int customParticlePresetPreviewIndex = -1;
        private string customParticleFlowMode = "RAIN DOWN";
        private string customParticleDriftMode = "NO WIND";
        private string customParticleSpawnPattern = "FLOW EDGE";
        private string customParticleShape = "SOFT DOT";
        private string customParticleColorMode = "SOLID";
        private string customParticleFadeMode = "SMOOTH";
        /// <summary>
        /// The fractional strengths and variations start between 0.20 and 0.35. The multipliers
        /// start at 1.00, which leaves a value unchanged when multiplied.
        /// </summary>
        private double customParticleWindStrength = 0.35;
        private double customParticleTurbulenceStrength = 0.25;
        private double customParticleSpeedVariation = 0.20;
        private double customParticleSizeVariation = 0.25;
        private double customParticleLifetimeMultiplier = 1.00;
        private int customParticleAmountLimit = 80;
        private double customParticleDensityMultiplier = 1.00;
        private double customParticleSpeedMultiplier = 1.00;
        private double customParticleOpacityMultiplier = 1.00;
        private double customParticleSizeMultiplier = 1.00;
        /// <summary>
        /// Both tints are WPF #AARRGGBB strings whose alpha byte is FF, meaning fully opaque.
        /// </summary>
        private string customParticleTintHex = "#FFFFFFFF";
        private string customParticleSecondaryTintHex = "#FFB57CFF";
        private string customParticleImagePath = string.Empty;
        /// <summary>
        /// The reference is readonly, but the object's properties are not. It starts unsaved and
        /// inactive with ImageEnabled set.
        /// </summary>
        private readonly CustomParticleFavorite customParticleImageCreatorLayer = new CustomParticleFavorite
        {
            Name = "Custom Image Layer",
            Saved = false,
            Active = false,
            ImageEnabled = true
        };
        /// <summary>
        /// Not readonly: the static factory supplies the initial array, and the field can later be
        /// replaced as a whole.
        /// </summary>
        private CustomParticleFavorite[] customParticleFavorites = CreateDefaultCustomParticleFavorites();
        private double particleControlSpeedMultiplier = 1.00;
        private double particleControlAmountMultiplier = 1.00;
        private double particleControlOpacityMultiplier = 1.00;
        private double particleControlSizeMultiplier = 1.00;
        private DateTime mainLastProfessionalMagicTrailTime = DateTime.MinValue;
        /// <summary>
        /// Lock object named for the managed private chat window set just below.
        /// </summary>
        private readonly object privateWindowLifetimeSync = new object();
        private readonly HashSet<PrivateChatRuntimeWindow> managedPrivateChatWindows = new HashSet<PrivateChatRuntimeWindow>();
        private readonly ObneBex.Services.Lifetime.ApplicationShutdownCoordinator applicationShutdownCoordinator =
            new ObneBex.Services.Lifetime.ApplicationShutdownCoordinator();
        private readonly object soundPreferencesSync = new object();
        private bool soundEffectsEnabled = true;
        private bool notificationSoundsEnabled = true;
        private DateTime lastSettingsSaveFailureNoticeUtc = DateTime.MinValue;
        private readonly ObneBex.Services.FxStateService fxStateService = new ObneBex.Services.FxStateService();
        /// <summary>
        /// Keys compare ordinally, so they are case-sensitive. Each key holds a first-in, first-out
        /// queue of timestamps, so the oldest entry for a key is dequeued first.
        /// </summary>
        private readonly object pendingLocalPublicChatEchoSync = new object();
        private readonly Dictionary<string, Queue<DateTime>> pendingLocalPublicChatEchoes = new Dictionary<string, Queue<DateTime>>(StringComparer.Ordinal);
        private readonly object systemMessageThrottleSync = new object();
        /// <summary>
        /// Throttle entries are keyed case-insensitively, unlike the ordinal echo keys above.
        /// </summary>
        private readonly Dictionary<string, SystemMessageThrottleEntry> systemMessageThrottle = new Dictionary<string, SystemMessageThrottleEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly object publicRoomsWindowSync = new object();
        private readonly List<Button> activePublicRoomButtons = new List<Button>();
        private string publicRoomsJoinTarget = "";
        private DateTime publicRoomsLastCountsUtc = DateTime.MinValue;
        private string activeRoomTransitionKind = string.Empty;
        private string activeRoomTransitionTarget = string.Empty;
        /// <summary>
        /// Lock object for the three moderation maps: pending operations keyed by an int
        /// generation, the latest generation per action name, and the time of the last response per
        /// action.
        /// </summary>
        private readonly object moderationCommandCorrelationGate = new object();
        private readonly Dictionary<int, PendingModerationOperation> pendingModerationByGeneration = new Dictionary<int, PendingModerationOperation>();
        private readonly Dictionary<string, int> latestModerationGenerationByAction = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> recentModerationResponseUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private string currentPrivateRoomHostName = string.Empty;
        private readonly object privateRoomAuthOperationSync = new object();
        /// <summary>
        /// The expected room and sender strings start empty until an operation records a value.
        /// </summary>
        private string privateRoomAuthExpectedRoom = string.Empty;
        private readonly object roomInviteOperationSync = new object();
        private readonly Dictionary<string, DateTime> recentRoomInviteFingerprints = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private string roomInviteExpectedRoom = string.Empty;
        private string roomInviteExpectedSender = string.Empty;
        private readonly object roomJoinCorrelationSync = new object();
        private string expectedRoomJoinUsername = string.Empty;
        private string expectedRoomJoinName = string.Empty;
        /// <summary>
        /// Both device counts start at -1, so neither can match a real count of zero or more.
        /// </summary>
        private int audioDeviceRecoveryLastInputCount = -1;
        private int audioDeviceRecoveryLastOutputCount = -1;
        private string audioDeviceRecoveryFaultDetail = "";
        private DateTime roomVoiceLastToggleUtc = DateTime.MinValue;
        /// <summary>
        /// -1 is not a valid array index, so it cannot collide with a real favorite slot.
        /// </summary>
        private int customParticleCreatorFavoriteEditSlot = -1;
        private string customParticleCreatorTuningTarget = "REGULAR PARTICLES";
        private DateTime conferenceLastSpeakerActivityUtc = DateTime.MinValue;
        private readonly object cameraConferenceSignalOperationSync = new object();
        /// <summary>
        /// Three case-insensitive maps keyed by peer name hold a token, a room and a call ID for
        /// each peer.
        /// </summary>
        private readonly Dictionary<string, int> cameraConferenceSignalTokenByPeer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> cameraConferenceSignalRoomByPeer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> cameraConferenceSignalCallIdByPeer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object cameraConferenceSignalReplaySync = new object();
        /// <summary>
        /// Replay keys compare ordinally, which is case-sensitive, unlike the peer-keyed maps
        /// above.
        /// </summary>
        private readonly Dictionary<string, DateTime> cameraConferenceSignalReplayUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly object privateConferenceSync = new object();
        private string pendingPrivateConferenceAttachId = string.Empty;
        private string privateConferenceId = string.Empty;
        private string privateConferenceHost = string.Empty;
        private string privateConferenceJoinKey = string.Empty;
        /// <summary>
        /// Conference capacity starts at 10.
        /// </summary>
        private int privateConferenceCapacity = 10;
        private string privateConferenceUnifiedApiVersion = string.Empty;
        private DateTime privateConferenceUnifiedApiCheckedUtc = DateTime.MinValue;
        private readonly List<string> privateConferenceMembers = new List<string>();

        private string pendingAccountVerificationUsername = string.Empty;
        private string pendingAccountVerificationEmail = string.Empty;
        private readonly object profileAvatarRequestSync = new object();
        private readonly Dictionary<string, DateTime> profileAvatarRequestedUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both generations start at -1, below any non-negative generation number.
        /// </summary>
        private int profileAvatarRequestGeneration = -1;
        private int legacyProfileMigrationAttemptedGeneration = -1;
        /// <summary>
        /// Created once per window and readonly, so cancelling it cannot be undone for this window.
        /// </summary>
        private readonly CancellationTokenSource profileAvatarLifetimeCancellation = new CancellationTokenSource();
        private string profileAvatarRemoveUsername = string.Empty;
        private readonly object automaticNetworkRecoverySync = new object();
        private readonly object notificationReliabilitySync = new object();
        /// <summary>
        /// Delivery keys compare ordinally, so keys that differ only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, DateTime> recentNotificationDeliveries = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, PrivateChatRuntimeWindow> privateMessageSessionWindows = new Dictionary<string, PrivateChatRuntimeWindow>(StringComparer.OrdinalIgnoreCase);
        private string privateSessionInviteSourceTarget = string.Empty;
        /// <summary>
        /// A separate SharedVoiceHardwareSession instance from sharedVoiceHardware further down;
        /// the two objects do not share state by reference.
        /// </summary>
        private readonly ObneBex.Services.Voice.SharedVoiceHardwareSession passivePrivateVoiceHardware = new ObneBex.Services.Voice.SharedVoiceHardwareSession();
        private readonly object dedicatedPrivateReceiveSync = new object();
        /// <summary>
        /// The last sequence and both device numbers start at -1, which lies outside the range of
        /// non-negative indices and sequences.
        /// </summary>
        private long dedicatedPrivateLastReceivedSequence = -1;
        private string dedicatedPrivateLastReceivedStream = string.Empty;
        private int dedicatedPrivateInputDeviceNumber = -1;
        private int dedicatedPrivateOutputDeviceNumber = -1;
        private string passivePrivateVoiceTarget = string.Empty;
        /// <summary>
        /// Two lock objects each sit beside a case-insensitive map keyed by stream. One holds the
        /// last sequence per stream, the other one pending byte[] frame per stream.
        /// </summary>
        private readonly object privateSessionVoiceSequenceLockV92 = new object();
        private readonly Dictionary<string, long> privateSessionVoiceLastSequenceByStreamV92 = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly object privateSessionVoiceMixLockV92 = new object();
        private readonly Dictionary<string, byte[]> privateSessionVoicePendingFramesV92 = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly List<GlobalPrivateChatDirectoryEntry> globalPrivateChatDirectoryEntries = new List<GlobalPrivateChatDirectoryEntry>();
        private readonly ObneBex.Services.Lifetime.ConnectionSessionLifecycleCoordinator connectionSessionLifecycleCoordinator =
            new ObneBex.Services.Lifetime.ConnectionSessionLifecycleCoordinator();
        private readonly object conferenceRecoverySync = new object();
        private string conferenceRecoveryRoom = string.Empty;
        private string conferenceRecoveryUser = string.Empty;

        private string pendingReplyPrefix = "";
        private bool minimizeToTrayEnabled = true;
        private readonly Dictionary<string, RoomNotificationProfile> roomNotificationProfiles = new Dictionary<string, RoomNotificationProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Outer and inner keys are both ordinal; each outer key maps to its own dictionary of int
        /// counts.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> messageReactionCache = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        private readonly HashSet<string> pendingReactionOperations = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> userRoleMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An ObservableCollection, so adds and removes raise CollectionChanged. The constructor
        /// binds it as the chat ItemsSource and listens for those changes.
        /// </summary>
        private readonly ObservableCollection<ChatLineItem> publicChatMessages = new ObservableCollection<ChatLineItem>();
        private readonly List<string> recentStormEmojis = new List<string>();
        /// <summary>
        /// Seeded with ten emoji entries. The set is readonly but its contents are not, so entries
        /// can still be added or removed.
        /// </summary>
        private readonly HashSet<string> favoriteStormEmojis = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "⚡", "🌩️", "💀", "☠️", "👑", "🔥", "💠", "💎", "🖤", "🔮"
        };
        /// <summary>
        /// The constructor subscribes to this session's DataAvailable and HardwareFaulted events,
        /// and the voice receive coordinator takes its UdpClient and AddPlaybackSamples.
        /// </summary>
        private readonly ObneBex.Services.Voice.SharedVoiceHardwareSession sharedVoiceHardware = new ObneBex.Services.Voice.SharedVoiceHardwareSession();
        private readonly ObneBex.Services.Auth.AccountIdentityState accountIdentity =
            new ObneBex.Services.Auth.AccountIdentityState();
        private readonly ObneBex.Services.Auth.AccountAuthorityState accountAuthority =
            new ObneBex.Services.Auth.AccountAuthorityState();
        /// <summary>
        /// Credential, token and two-factor values are held as plain strings that start empty. The
        /// expiry values are strings too, not DateTime, so any time comparison needs them parsed
        /// first.
        /// </summary>
        private string accountPassword = "";
        private string protectedSessionPassword = "";
        private string protectedCreatorSessionPassword = "";
        private string creatorElevationToken = "";
        private string creatorElevationExpiresUtc = "";
        private string creatorTrustedDeviceToken = "";
        private string creatorTrustedDeviceExpiresUtc = "";
        private string creatorTwoFactorCorrelationId = "";
        private string creatorTwoFactorSetupSecret = "";
        private string creatorTwoFactorSetupUri = "";
        private string creatorTwoFactorChallengeExpiresUtc = "";
        private string creatorTwoFactorMode = "";
        private string userTwoFactorCorrelationId = "";
        private string userTwoFactorChallengeExpiresUtc = "";
        private string userTwoFactorMode = "";
        private readonly AccountSessionStateMachine accountSession = new AccountSessionStateMachine();
        private bool rememberAccountUsername = true;
        private string rememberedAccountUsername = "";
        private string rememberedAccountToken = "";
        private string rememberedAccountTokenExpiresUtc = "";
        /// <summary>
        /// Starts empty, which matches no room name.
        /// </summary>
        private string pendingRoomSwitchName = "";
        private readonly ObneBex.Services.Voice.RoomPushToTalkReleaseCoordinator
            roomPushToTalkReleaseCoordinator =
                new ObneBex.Services.Voice.RoomPushToTalkReleaseCoordinator();
        private readonly ObneBex.Services.Voice.RoomPushToTalkState roomPushToTalkState =
            new ObneBex.Services.Voice.RoomPushToTalkState();
        private readonly ObneBex.Services.Camera.CameraConferenceController cameraConferenceController =
            new ObneBex.Services.Camera.CameraConferenceController();
        private readonly ObneBex.Services.Camera.CameraConferenceUiRegistry cameraConferenceUi =
            new ObneBex.Services.Camera.CameraConferenceUiRegistry();
        private readonly ObneBex.Services.Voice.PrivateVoiceSessionState privateVoiceSessionState =
            new ObneBex.Services.Voice.PrivateVoiceSessionState();
        private readonly ObneBex.Services.Voice.PrivateVoiceTargetCoordinator privateVoiceTargetCoordinator =
            new ObneBex.Services.Voice.PrivateVoiceTargetCoordinator();
        /// <summary>
        /// Both tokens start empty. voiceAuthToken is read through a lambda by the voice receive
        /// coordinator, so later assignments reach it.
        /// </summary>
        private string voiceAuthToken = string.Empty;
        private string fileUploadAuthToken = string.Empty;
        private readonly object voiceRegistrationSync = new object();
        private DateTime lastRoomVoiceRegistrationUtc = DateTime.MinValue;
        private DateTime lastPrivateVoiceRegistrationUtc = DateTime.MinValue;
        private string lastRoomVoiceRegistrationSignature = string.Empty;
        private string lastPrivateVoiceRegistrationSignature = string.Empty;
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any current time.
        /// </summary>
        private DateTime accountLoginBlockedUntilUtc = DateTime.MinValue;
        private DateTime lastAccountLoginSubmissionUtc = DateTime.MinValue;
        private double micVolumeMultiplier = 1.0;
        private double speakerVolumeMultiplier = 1.0;
        /// <summary>
        /// The selected output device starts at -1, which is not a non-negative device index.
        /// </summary>
        private int selectedOutputDeviceNumber = -1;
        /// <summary>
        /// These collections are not readonly, so they can be replaced wholesale. Lambdas such as
        /// the blocked-user and muted-user checks read the field at call time and see any
        /// replacement.
        /// </summary>
        private List<string> friendNames = new List<string>();
        private HashSet<string> onlineFriends = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<string> pendingFriendRequests = new List<string>();
        private HashSet<string> blockedUserNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool friendActivityNotificationsEnabled = true;
        private bool showProfileImagesInChat = true;
        private HashSet<string> creatorUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> mutedVoiceUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> voiceActiveUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each user, case-insensitively, to a DateTime.
        /// </summary>
        private Dictionary<string, DateTime> talkingUsers = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly ObneBex.Services.WindowRegistryService<PrivateChatRuntimeWindow>
            privateChatWindows = new ObneBex.Services.WindowRegistryService<PrivateChatRuntimeWindow>();
        private readonly ObneBex.Services.VersionedSettingsStore settingsStore =
            new ObneBex.Services.VersionedSettingsStore();
        private string currentTalkingName = "";
        private DateTime currentTalkingTime = DateTime.MinValue;
        private DateTime lastOutgoingVoiceLevelTime = DateTime.MinValue;
        private DateTime lastIncomingVoiceLevelTime = DateTime.MinValue;
        private DateTime lastPrivateIncomingVoiceLevelTime = DateTime.MinValue;
        private readonly ObneBex.Services.Rooms.RoomMembershipState roomMembershipState =
            new ObneBex.Services.Rooms.RoomMembershipState();
        private readonly ObneBex.Services.Rooms.RoomWorkflowState roomWorkflowState =
            new ObneBex.Services.Rooms.RoomWorkflowState();
        private readonly ObneBex.Services.UI.AppearanceFxState appearanceFxState =
            new ObneBex.Services.UI.AppearanceFxState("Custom");
        private readonly List<DropShadowEffect> activeButtonGlowEffects = new List<DropShadowEffect>();
        private readonly List<Button> activeButtonSweepButtons = new List<Button>();
        /// <summary>
        /// Holds weak references, so registered buttons can still be garbage collected.
        /// TryGetTarget then returns false for entries whose button is gone.
        /// </summary>
        private readonly List<WeakReference<Button>> registeredGlobalFxButtons = new List<WeakReference<Button>>();
        /// <summary>
        /// Field initialisers run before the constructor body. This value is read before
        /// RczSkinManager.EnsureSkinResourcesLoaded is called below.
        /// </summary>
        private Color currentFxAccentColor = RczSkinManager.CurrentUiAccentColor;
        private double fullscreenFrameInset = 10.0;
        private string selectedScreenSizeProfile = "HD 1280 x 720";
        /// <summary>
        /// Restore bounds start at left 100, top 100, width 1200 and height 800, in WPF
        /// device-independent units.
        /// </summary>
        private double restoreLeft = 100;
        private double restoreTop = 100;
        private double restoreWidth = 1200;
        private double restoreHeight = 800;
        /// <summary>
        /// Lock object for the active sound player list. The two warning sets record sound names
        /// case-insensitively, so each name is kept only once.
        /// </summary>
        private readonly object soundPlayersLock = new object();
        private readonly List<IWavePlayer> activeSoundPlayers = new List<IWavePlayer>();
        private readonly HashSet<string> missingSoundWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> brokenSoundWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, int> publicRoomCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, System.Windows.Controls.TextBlock> publicRoomCountTextBlocks = new Dictionary<string, System.Windows.Controls.TextBlock>(StringComparer.OrdinalIgnoreCase);
        private string publicRoomsMostPopulatedRoomName = string.Empty;
        /// <summary>
        /// One Random instance, reused across calls.
        /// </summary>
        private readonly Random reaperFxRandom = new Random();
        private DateTime lastAutoLowFxTransitionUtc = DateTime.MinValue;
        private readonly Dictionary<string, int> unreadPrivateMessagesByUser = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The call order matters. Anything that touches a named control must run after
        /// InitializeComponent, and mainUiReady becomes true only after every coordinator exists
        /// and the control check passes.
        /// </summary>
        public MainWindow()
        {
            // Runs before InitializeComponent, so the class handlers exist before any button from
            // the markup is created.
            RegisterGlobalButtonFxClassHandlers();
            chatMessageFactory = CreateChatMessageFactory();
            // VerifyEmailRequest is accessed through the type name, so it is static. A second
            // MainWindow would overwrite this assignment.
            ObneBex.Services.Auth.LiveEmailAuthenticationServerBridge.VerifyEmailRequest = VerifyEmailOnServer;
            // The writer lambda reads the field on each call, so the service sees later
            // connections instead of the value at construction.
            adminCommandService = new ObneBex.Services.AdminCommandService(
                CanCurrentUserOpenAdminDashboard,
                () => IsConnectionActive(CurrentConnectionRoomState),
                () => writer,
                message =>
                {
                    // The callback may run on any thread. On the UI thread the message is added at
                    // once; elsewhere BeginInvoke queues it asynchronously, so it appears after
                    // the caller continues.
                    if (Dispatcher.CheckAccess()) AddSystemMessage(message);
                    else Dispatcher.BeginInvoke(new Action(() => AddSystemMessage(message)));
                });
            cameraConferenceDiagnosticsPresenter = new ObneBex.Services.Camera.CameraConferenceDiagnosticsPresenter(cameraConferenceController);
            // Username and call target are passed as lambdas, so each call reads the current
            // values.
            cameraConferenceLoopbackController = new ObneBex.Services.Camera.CameraConferenceLoopbackController(
                cameraConferenceController,
                EnsureCameraMediaEngineReady,
                () => username,
                () => cameraConferenceController.CallTarget,
                UpdateCameraConferenceDiagnosticsText,
                AddSystemMessage);
            // Runs before InitializeComponent, so whatever it loads is in place when the window's
            // markup is built.
            RczSkinManager.EnsureSkinResourcesLoaded();
            // Creates the named controls from markup. Controllers that take UsersListBox or other
            // controls must come after this line.
            InitializeComponent();
            InitializeProfileSystem();
            roomWorkflowCoordinator = new ObneBex.Services.Rooms.RoomWorkflowCoordinator(roomWorkflowState);
            adminModerationCoordinator = new ObneBex.Services.Administration.AdminModerationCoordinator(
                this,
                CanCurrentUserOpenAdminDashboard,
                CleanUserDisplayName,
                GetModerationTargetProtectionFailure,
                SendAdminCommand,
                ApplyLocalRole,
                AddSystemMessage,
                () => publicChatMessages.Clear(),
                RefreshAdminDashboardData);
            // The factory lambda runs once per opened window, so GetLocalChatDisplayName is read
            // when each window is created, not now. The blocked check reads blockedUserNames at
            // call time.
            privateChatWindowCoordinator = new ObneBex.Services.PrivateChatWindowCoordinator(
                privateChatWindows,
                targetUser => new PrivateChatRuntimeWindow(
                    targetUser,
                    GetLocalChatDisplayName(),
                    username,
                    ResolveProfileAvatarForUi),
                ConfigurePrivateChatWindow,
                HandlePrivateChatWindowActivated,
                HandlePrivateChatWindowClosed,
                targetUser => blockedUserNames.Contains(targetUser),
                MarkPrivateChatRead);
            InitializeRuntimeDiagnostics();
            friendActionCoordinator = new ObneBex.Services.Social.FriendActionCoordinator(
                Dispatcher,
                HandleFriendActionTimeout);
            // Takes the UsersListBox instance created by InitializeComponent, together with
            // delegates for names, roles, colors, presence and avatars.
            roomParticipantListController = new ObneBex.Services.Room.RoomParticipantListController(
                UsersListBox,
                CleanUserDisplayName,
                IsCreatorName,
                GetUserRole,
                BuildRoleDisplayName,
                GetRoleColor,
                GetRoomParticipantPresenceText,
                GetRoomParticipantPresenceColor,
                ResolveProfileAvatarForUi,
                ApplySpeakingUserVisual);
            // cameraConferenceUi.CallHistoryListBox is read once here, so the controller keeps
            // whatever the property returns at this moment.
            cameraConferenceHistoryController = new ObneBex.Services.Camera.CameraConferenceHistoryController(
                cameraConferenceController,
                cameraConferenceDiagnosticsPresenter,
                this,
                cameraConferenceUi.CallHistoryListBox,
                AddSystemMessage,
                PlayButtonClickSound,
                CleanDisplayText);
            // The ResetTestState method group binds to the SessionController instance current at
            // this line. A later replacement of SessionController would not be seen by this
            // delegate.
            cameraConferenceSessionResetCoordinator = new ObneBex.Services.Camera.CameraConferenceSessionResetCoordinator(
                StopCameraConferenceAcceptFlash,
                StopReapersTaskbarAttention,
                StopCameraConferenceLoopbackRenderTest,
                cameraConferenceController.SessionController.ResetTestState,
                UpdateCameraConferenceIncomingStatusText,
                UpdateCameraConferenceCallReadinessText,
                UpdateCameraConferenceSignalStatusText,
                UpdateCameraConferenceQuickTestText,
                UpdateCameraConferenceDiagnosticsText,
                RefreshCameraConferenceVideoTiles,
                AddCameraConferenceHistory,
                AddSystemMessage);
            // If validation throws, the next line never runs and mainUiReady stays false.
            ValidateRequiredMainWindowControls();
            mainUiReady = true;

            if (DisconnectButton != null)
                DisconnectButton.Content = "LEAVE ROOM";

            // Keeps the push-to-talk button hit-testable and focusable. ZIndex 3300 puts it above
            // siblings with a lower ZIndex in the same Panel.
            if (PushToTalkButton != null)
            {
                PushToTalkButton.IsHitTestVisible = true;
                PushToTalkButton.Focusable = true;
                Panel.SetZIndex(PushToTalkButton, 3300);
            }

            // A static event keeps a reference to this window for as long as the handler stays
            // subscribed.
            RczSkinManager.SkinChanged += RczSkinManager_SkinChanged;

            if (ChatItemsControl != null)
            {
                ChatItemsControl.ItemsSource = publicChatMessages;
                ConfigureChatContextMenu();
            }

            // The handler only fires on later changes, so the empty-state view is also updated
            // once directly for the initial empty collection.
            publicChatMessages.CollectionChanged += (s, e) => UpdateChatEmptyState();
            UpdateChatEmptyState();
            SetConnectionExperienceState("DISCONNECTED", "Sign in and join a room to begin chatting.", false, false);

            ApplyTaskbarSafeLimits();
            Loaded += MainWindow_Loaded;
            EnsurePublicChatItemsBinding();
            // Passing true for handledEventsToo means these handlers still run when a child
            // control has already marked the event handled.
            AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(MainWindow_PreviewKeyDown), true);
            AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(MainWindow_GlobalPreviewMouseUp), true);
            AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(MainWindow_ProfessionalMagicTrailMove), true);
            AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(MainWindow_ProfessionalMagicClick), true);
            AddHandler(Keyboard.PreviewKeyUpEvent, new KeyEventHandler(MainWindow_GlobalPreviewKeyUp), true);
            AddHandler(Keyboard.PreviewLostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(MainWindow_GlobalPreviewLostKeyboardFocus), true);
            Deactivated += MainWindow_PushToTalkSafetyDeactivated;
            // Created with Send priority and a 35 ms interval but not started here.
            roomPushToTalkSafetyTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Send);
            roomPushToTalkSafetyTimer.Interval = TimeSpan.FromMilliseconds(35);
            roomPushToTalkSafetyTimer.Tick += RoomPushToTalkSafetyTimer_Tick;
            SizeChanged += MainWindow_SizeChanged;
            StateChanged += MainWindow_StateChanged;
            LocationChanged += MainWindow_LocationChanged;
            WireHoverSounds();
            EnsureAnimationLayersStayVisible();

            // Sets voiceFormat to 16-bit mono PCM at the PrivateVoiceLegacyPcmSampleRate constant.
            voiceFormat = new NAudio.Wave.WaveFormat(PrivateVoiceLegacyPcmSampleRate, 16, 1);

            sharedVoiceHardware.DataAvailable += WaveIn_DataAvailable;
            sharedVoiceHardware.HardwareFaulted += SharedVoiceHardware_HardwareFaulted;
            InitializeAudioDeviceRecoveryMonitor();
            InitializeCameraDeviceRecoveryMonitor();
            // Every getter reads its field at call time. The two timestamp lambdas write local
            // time through DateTime.Now, not UTC, so comparisons against those fields must also
            // use local time.
            voiceReceiveCoordinator = new ObneBex.Services.Voice.VoiceReceiveCoordinator(
                () => sharedVoiceHardware.UdpClient,
                () => voiceEnabled,
                () => privateVoiceEnabled,
                () => muteVoice,
                () => username,
                () => roomName,
                () => privateVoiceTargetCoordinator.TargetUser,
                () => voiceAuthToken,
                sender => mutedVoiceUsers.Contains(sender),
                CleanUserDisplayName,
                MarkUserTalking,
                ShowPrivateVoiceReceiving,
                ApplySpeakerVolume,
                CalculateVoiceLevel,
                SetIncomingVoiceMeter,
                SetPrivateIncomingVoiceMeter,
                () => lastIncomingVoiceLevelTime = DateTime.Now,
                () => lastPrivateIncomingVoiceLevelTime = DateTime.Now,
                sharedVoiceHardware.AddPlaybackSamples);
            InitializePassivePrivateVoiceReceive();

            // The talking-icon timer ticks every 700 ms and the meter-decay timer every 120 ms.
            // Both use Background priority and both start immediately.
            talkingIconTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
            talkingIconTimer.Interval = TimeSpan.FromMilliseconds(700);
            talkingIconTimer.Tick += TalkingIconTimer_Tick;
            talkingIconTimer.Start();

            voiceMeterDecayTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
            voiceMeterDecayTimer.Interval = TimeSpan.FromMilliseconds(120);
            voiceMeterDecayTimer.Tick += VoiceMeterDecayTimer_Tick;
            voiceMeterDecayTimer.Start();

            // The friend request flash timer is configured at 450 ms but left stopped here.
            friendRequestFlashTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
            friendRequestFlashTimer.Interval = TimeSpan.FromMilliseconds(450);
            friendRequestFlashTimer.Tick += FriendRequestFlashTimer_Tick;

            // Runs after all field defaults and handlers are in place, so any field it assigns
            // replaces the default above.
            LoadSettings();
            UpdateCurrentRoomDisplay("");
            AddClientStatusMessage("Reapers Chat Zone initialized.");
            AddClientStatusMessage("Text chat ready.");
            AddClientStatusMessage("Voice subsystem ready.");
            AddClientStatusMessage("Private chat and voice services ready.");
            ResetPublicChatForFreshClientStart();
            UpdateControlState();
            // Sets both the outgoing and incoming voice meters to zero before the live status text
            // is refreshed.
            SetVoiceMeter(0);
            SetIncomingVoiceMeter(0);
            RefreshAllLiveStatusText();
        }
    }
}
