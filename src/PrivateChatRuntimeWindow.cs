/*
 * Runtime side of a designer-built private chat window with one target user, layered onto the
 * PrivateChatWindow layout. The constructor sizes the window from the screen work area and calls
 * InitializeDesignerBackedPrivateChat, which copies the designer controls into fields and wires
 * their handlers. Only after that does it post the opening system messages and load session
 * history, because those writes go through chatBox. The mic and playback sliders are wired once,
 * after the first render, and pass their values to the owning MainWindow. Per-message avatar
 * images are tracked by username so that RefreshProfileAvatar can swap them later, and public
 * events let the host handle sends, file shares, voice, blocking and camera.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ObneBex.Windows.DesignerEditable;
using SIPSorceryMedia.Abstractions;

namespace ObneBex
{
    internal sealed partial class PrivateChatRuntimeWindow : PrivateChatWindow
    {
        /// <summary>
        /// Guard for InitializePrivateAudioControls, so slider and mute handlers are attached at
        /// most once even if content rendering happens again.
        /// </summary>
        private bool privateAudioControlsWired;
        private readonly string targetUser;
        private readonly string localDisplayName;
        private readonly string localProfileUsername;
        /// <summary>
        /// Optional lookup from the caller, tried before the built-in avatar fallback; it may
        /// return null for unknown users.
        /// </summary>
        private readonly Func<string, ImageSource> privateMessageAvatarResolver;
        private bool adjustingPrivateAspectRatio;
        private double previousPrivateWindowWidth;
        private double previousPrivateWindowHeight;
        private bool privateInitialClientAspectApplied;

        /// <summary>
        /// Avatar Image elements from rendered messages, grouped by username with a
        /// case-insensitive key so differently cased names share one list; lists only shrink
        /// through ClearPrivateMessageAvatarReferences or null pruning during refresh.
        /// </summary>
        private readonly Dictionary<string, List<Image>> privateMessageAvatarImages = new Dictionary<string, List<Image>>(StringComparer.OrdinalIgnoreCase);

        private RichTextBox chatBox;
        private TextBox messageBox;
        private Button sendButton;
        private Button emojiButton;
        private Button privateImageButton;
        private Button privateFileButton;
        private Button privateCameraButton;
        private Button screenshotButton;
        private Button saveLogButton;
        private Button nudgeButton;
        private Button inviteButton;
        private Button muteButton;
        private Button blockButton;
        private Button clearButton;
        private Button privateVoiceButton;
        private Button privatePushToTalkButton;
        private CheckBox privateHandsFreeCheckBox;
        private TextBlock privateVoiceStatusText;
        private TextBlock privateVoiceLevelText;
        private Border privateVoiceLevelBar;
        private Border privateVoiceLevelFill;
        private Border privateIncomingVoiceLevelBar;
        private Border privateIncomingVoiceLevelFill;
        private TextBlock privateIncomingVoiceLevelText;
        private TextBlock privateMicLevelText;
        private TextBlock privateIncomingLevelText;
        private Border micMeterFill;
        private long lastPrivateMicMeterUiUpdateTicks;
        private long lastPrivateIncomingMeterUiUpdateTicks;
        private CheckBox handsFreeCheckBox;
        private CheckBox pushToTalkCheckBox;
        private Canvas privateEffectsCanvas;
        private ProfessionalMagicOverlayWindow privateProfessionalMagicOverlay;
        private Rectangle privateShineSweep;
        private bool privateShineActive;
        private double privateShineX = -260;
        private int privateShineCooldownTicks = 150;
        private readonly Random privateFxRandom = new Random();
        private readonly List<PrivateParticle> privateParticles = new List<PrivateParticle>();
        private DispatcherTimer privateParticleTimer;
        private int lastSeenSharedFxVersion = -1;
        private DateTime lastPrivateMouseParticleTime = DateTime.MinValue;
        private DateTime privateLastProfessionalMagicTrailTime = DateTime.MinValue;
        private bool privateVoiceOn;
        private bool privateHandsFree;
        private bool privatePushHeld;
        private bool privatePushMouseSessionActive;
        private bool privatePushKeyboardSessionActive;
        private bool privatePushReleaseInProgress;
        private DispatcherTimer privatePushToTalkSafetyTimer;
        private bool suppressPrivateVoiceCheckEvents;
        private bool muted;
        private bool blocked;
        private bool loadingPrivateSessionHistory;
        private bool privateWindowClosed;
        private bool privateShouldRemainTopmost;

        /// <summary>
        /// Win32 key-state query; the high bit of the returned short is set while the key or button
        /// is currently down.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int virtualKey);

        /// <summary>
        /// Standard Windows virtual-key codes for the left mouse button and the space bar.
        /// </summary>
        private const int PrivateVoiceVirtualKeyLeftMouseButton = 0x01;
        private const int PrivateVoiceVirtualKeySpace = 0x20;

        private const int MaxPrivateTranscriptBlocks = 750;
        private const int MaxPrivateSessionHistoryMessages = 10;
        private const int MaxPrivateSessionHistoryUsers = 64;
        /// <summary>
        /// Design proportions of the layout, about 1.633 width per unit of height.
        /// </summary>
        private const double PrivateDesignAspectRatio = 1280.0 / 784.0;
        private bool privateFileButtonsEnabled = true;
        private readonly CancellationTokenSource privateWindowLifetimeCancellation = new CancellationTokenSource();
        private string lastPrivateImageViewerSource = string.Empty;
        private DateTime lastPrivateImageViewerRequestUtc = DateTime.MinValue;
        private readonly Dictionary<Border, string> privateImagePreviewTargets = new Dictionary<Border, string>();
        /// <summary>
        /// Message keys are matched exactly, while image URLs are matched ignoring case, so two
        /// URLs differing only in letter case count as the same image.
        /// </summary>
        private readonly Dictionary<string, DateTime> locallyRenderedPrivateImageMessages = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> locallyRenderedPrivateImageUrls = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private bool privateMessageSendInProgress;
        private readonly List<string> privateSessionMembers = new List<string>();
        private string privateSessionId = string.Empty;
        private string privateSessionOwner = string.Empty;
        /// <summary>
        /// Volatile.Read gives a reader on another thread the current mute flag rather than a stale
        /// cached value.
        /// </summary>
        internal bool IsPrivateChatLocallyMuted => Volatile.Read(ref muted);

        private PrivateChatImageViewerWindow activePrivateImageViewer;
        private CancellationTokenSource activePrivateImageViewerCancellation;
        private int privateImageViewerGeneration;

        public event Func<string, string, Task<bool>> SendRequested;
        public event Func<string, bool, PrivateChatRuntimeWindow, Task> PrivateFileShareRequested;
        public event Action<string, PrivateChatRuntimeWindow> PrivateVoiceStartRequested;
        public event Action<string> PrivateVoiceStopRequested;
        public event Action<string, bool> PrivateHandsFreeChanged;
        public event Action<string, bool> PrivatePushToTalkChanged;
        public event Action<string, bool> BlockStateChanged;
        public event Action<string> PrivateCameraRequested;

        /// <summary>
        /// Audio controls are set up here rather than in the constructor, after the first render;
        /// the guard in InitializePrivateAudioControls makes repeat calls harmless.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            InitializePrivateAudioControls();
        }

        /// <summary>
        /// Prefers the explicit Owner, then the application's main window; the 'as' cast yields
        /// null when that window is not a MainWindow, so every caller must handle null.
        /// </summary>
        private MainWindow ResolvePrivateAudioOwner()
        {
            if (Owner is MainWindow ownerWindow)
            {
                return ownerWindow;
            }

            if (Application.Current != null)
            {
                return Application.Current.MainWindow as MainWindow;
            }

            return null;
        }

        /// <summary>
        /// The slider values are loaded from the owner before the ValueChanged handlers are
        /// attached, so this initial load does not echo straight back into
        /// SetPrivateChatMicVolumePercent or SetPrivateChatPlaybackVolumePercent.
        /// </summary>
        private void InitializePrivateAudioControls()
        {
            if (privateAudioControlsWired)
            {
                return;
            }

            privateAudioControlsWired = true;
            // Overrides the font of the FlowDocument that InitializeDesignerBackedPrivateChat
            // created, making transcript text 24 units and semi-bold.
            if (chatBox != null && chatBox.Document != null)
            {
                chatBox.Document.FontSize = 24;
                chatBox.Document.FontWeight = FontWeights.SemiBold;
            }

            MainWindow ownerWindow = ResolvePrivateAudioOwner();
            // With no owner, the sliders keep their designer defaults and the labels below show
            // those values.
            if (ownerWindow != null)
            {
                RuntimePrivateMicVolumeSlider.Value = ownerWindow.GetPrivateChatMicVolumePercent();
                RuntimePrivateChatVolumeSlider.Value = ownerWindow.GetPrivateChatPlaybackVolumePercent();
            }

            UpdatePrivateAudioLabels();
            RuntimePrivateMicVolumeSlider.ValueChanged += PrivateMicVolumeSlider_ValueChanged;
            RuntimePrivateChatVolumeSlider.ValueChanged += PrivateChatVolumeSlider_ValueChanged;
            RuntimeRightMuteChatButton.Click += PrivateRightMuteChatButton_Click;
        }

        /// <summary>
        /// Labels use Math.Round, which rounds halves to even: 72.6 shows "73%" but 72.5 shows
        /// "72%".
        /// </summary>
        private void UpdatePrivateAudioLabels()
        {
            if (RuntimePrivateMicVolumeValueText != null && RuntimePrivateMicVolumeSlider != null)
            {
                RuntimePrivateMicVolumeValueText.Text = ((int)Math.Round(RuntimePrivateMicVolumeSlider.Value)).ToString() + "%";
            }

            if (RuntimePrivateChatVolumeValueText != null && RuntimePrivateChatVolumeSlider != null)
            {
                RuntimePrivateChatVolumeValueText.Text = ((int)Math.Round(RuntimePrivateChatVolumeSlider.Value)).ToString() + "%";
            }

            UpdatePrivateMuteChatPresentation();
        }

        /// <summary>
        /// The caption names the action the button will take, so it reads UNMUTE CHAT while muted
        /// is true.
        /// </summary>
        private void UpdatePrivateMuteChatPresentation()
        {
            if (RuntimeRightMuteChatButton != null)
            {
                RuntimeRightMuteChatButton.Content = muted ? "UNMUTE CHAT" : "MUTE CHAT";
            }
        }

        /// <summary>
        /// Pushes the new mic level to the owner, then updates the label; the label still updates
        /// when no owner is found, so the UI can show a value that was never applied.
        /// </summary>
        private void PrivateMicVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            MainWindow ownerWindow = ResolvePrivateAudioOwner();
            if (ownerWindow != null)
            {
                ownerWindow.SetPrivateChatMicVolumePercent(e.NewValue);
            }

            if (RuntimePrivateMicVolumeValueText != null)
            {
                RuntimePrivateMicVolumeValueText.Text = ((int)Math.Round(e.NewValue)).ToString() + "%";
            }
        }

        /// <summary>
        /// Same pattern as the mic slider, but for playback volume of the private chat audio.
        /// </summary>
        private void PrivateChatVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            MainWindow ownerWindow = ResolvePrivateAudioOwner();
            if (ownerWindow != null)
            {
                ownerWindow.SetPrivateChatPlaybackVolumePercent(e.NewValue);
            }

            if (RuntimePrivateChatVolumeValueText != null)
            {
                RuntimePrivateChatVolumeValueText.Text = ((int)Math.Round(e.NewValue)).ToString() + "%";
            }
        }

        /// <summary>
        /// Reuses the main mute toggle, then refreshes this second button's caption from the
        /// resulting muted value so both controls stay in step.
        /// </summary>
        private void PrivateRightMuteChatButton_Click(object sender, RoutedEventArgs e)
        {
            MuteButton_Click(sender, e);
            UpdatePrivateMuteChatPresentation();
        }

        /// <summary>
        /// Only updates local state and the caption; it does not raise BlockStateChanged, so it
        /// suits state pushed in from the host.
        /// </summary>
        public void SetBlockedState(bool isBlocked)
        {
            blocked = isBlocked;
            if (blockButton != null)
            {
                blockButton.Content = blocked ? "UNBLOCK" : "BLOCK";
            }
        }

        /// <summary>
        /// The requested state is stored even after the window has closed, but Topmost is only
        /// applied while it is open.
        /// </summary>
        internal void SetMainWindowTopmostCompatibility(bool mainWindowTopmost)
        {
            privateShouldRemainTopmost = mainWindowTopmost;
            try
            {
                if (!privateWindowClosed)
                {
                    Topmost = privateShouldRemainTopmost;
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private-chat topmost compatibility update failed.", ex);
            }
        }

        /// <summary>
        /// Sizing example: a 1920x1040 work area gives visible 1888x1008, a fit scale of min(1.18,
        /// 1.029) and a startup scale capped at 0.8, so 1280x784, the design ratio. A 1366x728 area
        /// gives visible 1334x696, a scale of 0.710, so 1136x696.
        /// </summary>
        public PrivateChatRuntimeWindow(string target, string localName, string localProfileName = null, Func<string, ImageSource> messageAvatarResolver = null)
        {
            RczSkinManager.PrepareWindow(this);
            targetUser = target;
            // Blank local names fall back to "Me", and a blank profile name falls back to the
            // display name, so avatar lookups always get a non-empty key.
            localDisplayName = string.IsNullOrWhiteSpace(localName) ? "Me" : localName;
            localProfileUsername = string.IsNullOrWhiteSpace(localProfileName) ? localDisplayName : localProfileName.Trim();
            privateMessageAvatarResolver = messageAvatarResolver;
            Title = "Private Chat - " + targetUser;
            // The 960x588 floors match MinWidth and MinHeight, so on very small screens the start
            // size is computed as if the work area were at least that large.
            double visibleWidth = Math.Max(960, SystemParameters.WorkArea.Width - 32);
            double visibleHeight = Math.Max(588, SystemParameters.WorkArea.Height - 32);
            double scaleToFit = Math.Min(visibleWidth / 1600.0, visibleHeight / 980.0);
            double startupScale = Math.Min(0.8, scaleToFit);
            Width = Math.Round(1600 * startupScale);
            Height = Math.Round(980 * startupScale);
            MinWidth = 960;
            MinHeight = 588;
            MaxWidth = SystemParameters.WorkArea.Width;
            MaxHeight = SystemParameters.WorkArea.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            SizeToContent = SizeToContent.Manual;
            Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(1, 2, 3)));
            FontFamily = new FontFamily("Segoe UI");
            AllowsTransparency = false;

            // Designer binding must run first, because it assigns chatBox and the other fields
            // that later steps and AddMessage use.
            InitializeDesignerBackedPrivateChat();
            InitializePrivateSessionExperience();

            // Centering waits for SourceInitialized, when the native window handle exists, rather
            // than running during construction.
            SourceInitialized += (s, e) => CenterPrivateWindowAboveOwner();
            Loaded += PrivateChatWindow_Loaded;
            SizeChanged += PrivateChatWindow_SizeChanged;
            Closed += PrivateChatWindow_Closed;

            EnsurePrivateVoiceControlWiring();
            InitializePrivatePushToTalkSafety();
            // The opening notice is written before the stored history loads, and the tools line
            // after it, so history sits between the two system messages.
            AddMessage("[SYSTEM] Private chat opened with " + targetUser + ".");
            LoadPrivateSessionHistory();
            AddMessage("[SYSTEM] Tools ready: emoji, image, file, open cam, screenshot, save log, nudge, invite, mute, block, clear, private voice.");
        }

        /// <summary>
        /// A session with more than two members shows the generic fallback image in the header
        /// instead of the target's avatar. Each member's, the target's and the local user's message
        /// avatars are then re-resolved, and any failure is logged rather than thrown.
        /// </summary>
        internal void RefreshProfileAvatar()
        {
            try
            {
                bool groupSession = HasPrivateSession && privateSessionMembers.Count > 2;
                ImageSource avatar = groupSession ? Services.ReaperVisualIdentity.AvatarFallbackImage : ResolvePrivateProfileAvatar(targetUser);
                if (RuntimeConversationAvatarPicture != null)
                {
                    RuntimeConversationAvatarPicture.Source = avatar;
                }

                if (RuntimeProfileAvatarPicture != null)
                {
                    RuntimeProfileAvatarPicture.Source = avatar;
                }

                for (int i = 0; i < privateSessionMembers.Count; i++)
                {
                    RefreshPrivateMessageAvatarImages(privateSessionMembers[i]);
                }

                RefreshPrivateMessageAvatarImages(targetUser);
                RefreshPrivateMessageAvatarImages(localProfileUsername);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Private chat profile avatar refresh failed.", ex);
            }
        }

        /// <summary>
        /// A non-null result from the caller's resolver wins; otherwise the shared visual identity
        /// supplies an avatar or brand image.
        /// </summary>
        private ImageSource ResolvePrivateProfileAvatar(string profileUsername)
        {
            if (privateMessageAvatarResolver != null)
            {
                ImageSource resolved = privateMessageAvatarResolver(profileUsername);
                if (resolved != null)
                {
                    return resolved;
                }
            }

            return Services.ReaperVisualIdentity.ResolveAvatarOrBrand(profileUsername);
        }

        /// <summary>
        /// Blank names and null images are ignored. Nothing prevents the same Image from being
        /// registered twice, and each list grows with every message until the view is cleared.
        /// </summary>
        private void RegisterPrivateMessageAvatarImage(string profileUsername, Image avatarImage)
        {
            if (string.IsNullOrWhiteSpace(profileUsername) || avatarImage == null)
            {
                return;
            }

            if (!privateMessageAvatarImages.TryGetValue(profileUsername, out List<Image> images))
            {
                images = new List<Image>();
                privateMessageAvatarImages[profileUsername] = images;
            }

            images.Add(avatarImage);
        }

        /// <summary>
        /// The avatar is resolved once and applied to every tracked image for that user. Iterating
        /// backwards lets RemoveAt drop null entries without skipping the element that slides into
        /// the removed slot.
        /// </summary>
        private void RefreshPrivateMessageAvatarImages(string profileUsername)
        {
            if (string.IsNullOrWhiteSpace(profileUsername))
            {
                return;
            }

            if (!privateMessageAvatarImages.TryGetValue(profileUsername, out List<Image> images) || images == null)
            {
                return;
            }

            ImageSource avatar = ResolvePrivateProfileAvatar(profileUsername);
            for (int i = images.Count - 1; i >= 0; i--)
            {
                Image image = images[i];
                if (image == null)
                {
                    images.RemoveAt(i);
                    continue;
                }

                image.Source = avatar;
            }
        }

        /// <summary>
        /// Called when the transcript is cleared, so images from removed messages are no longer
        /// held or updated.
        /// </summary>
        private void ClearPrivateMessageAvatarReferences()
        {
            privateMessageAvatarImages.Clear();
        }

        /// <summary>
        /// Several field pairs point at the same control (handsFreeCheckBox and
        /// privateHandsFreeCheckBox, micMeterFill and privateVoiceLevelFill, the level text
        /// fields), so changing one alias changes what the other sees.
        /// </summary>
        private void InitializeDesignerBackedPrivateChat()
        {
            RuntimeSubtitleText.Text = targetUser;
            RuntimeProfileNameText.Text = targetUser;
            ImageSource profileAvatar = ResolvePrivateProfileAvatar(targetUser);
            if (RuntimeConversationAvatarPicture != null)
            {
                RuntimeConversationAvatarPicture.Source = profileAvatar;
            }
            if (RuntimeProfileAvatarPicture != null)
            {
                RuntimeProfileAvatarPicture.Source = profileAvatar;
            }

            chatBox = RuntimeChatBox;
            chatBox.IsReadOnly = true;
            chatBox.IsDocumentEnabled = true;
            chatBox.IsHitTestVisible = true;
            chatBox.Focusable = true;
            // The handler is registered with handledEventsToo set to true, so mouse-down in the
            // read-only RichTextBox reaches the transcript handler even after the control marks
            // the event handled.
            chatBox.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(PrivateChatTranscript_PreviewMouseLeftButtonDown), true);
            messageBox = RuntimeMessageBox;
            sendButton = RuntimeSendButton;
            emojiButton = RuntimeEmojiButton;
            privateImageButton = RuntimeImageButton;
            privateFileButton = RuntimeFileButton;
            privateCameraButton = RuntimeCameraButton;
            saveLogButton = RuntimeSaveButton;
            muteButton = RuntimeMuteButton;
            blockButton = RuntimeBlockButton;
            clearButton = RuntimeClearButton;
            privateVoiceButton = RuntimeVoiceToggleButton;
            privatePushToTalkButton = RuntimePushToTalkButton;
            handsFreeCheckBox = RuntimeHandsFreeCheckBox;
            privateHandsFreeCheckBox = RuntimeHandsFreeCheckBox;
            privateVoiceStatusText = RuntimeVoiceStatusText;
            privateMicLevelText = RuntimeMicLevelText;
            privateIncomingLevelText = RuntimeIncomingLevelText;
            privateVoiceLevelText = RuntimeMicLevelText;
            privateIncomingVoiceLevelText = RuntimeIncomingLevelText;
            privateVoiceLevelBar = RuntimeMicMeterFrame;
            privateVoiceLevelFill = RuntimeMicMeterFill;
            privateIncomingVoiceLevelBar = RuntimeIncomingMeterFrame;
            privateIncomingVoiceLevelFill = RuntimeIncomingMeterFill;
            micMeterFill = RuntimeMicMeterFill;
            privateEffectsCanvas = RuntimeEffectsCanvas;

            // Replaces whatever document the designer supplied with an empty, unpadded,
            // transparent one; later font settings in InitializePrivateAudioControls apply to this
            // document.
            chatBox.Document = new FlowDocument();
            chatBox.Document.PagePadding = new Thickness(0);
            chatBox.Document.Background = Brushes.Transparent;
            Style privateScrollStyle = CreateModernPrivateScrollBarStyle();
            if (privateScrollStyle != null)
            {
                // Keying the style by the ScrollBar type makes it an implicit style for scroll
                // bars inside chatBox only, not across the whole window.
                chatBox.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = privateScrollStyle;
            }

            privateShineSweep = CreatePrivateShineSweep();
            if (privateShineSweep != null)
            {
                // Assumes the designer effects canvas exists; a missing canvas would throw here
                // while a null sweep is simply skipped.
                privateEffectsCanvas.Children.Add(privateShineSweep);
            }

            RuntimeHeader.MouseLeftButtonDown += PrivateHeader_MouseLeftButtonDown;
            RuntimeMinimizeButton.Click += (s, e) => WindowState = WindowState.Minimized;
            RuntimeMaximizePlaceholderButton.Click += (s, e) => FitPrivateWindowToWorkArea();
            RuntimeCloseButton.Click += (s, e) => Close();
            RuntimePrivateCallButton.Click += (s, e) => OpenPrivateCameraSuite();
            RuntimeSearchButton.Click += (s, e) => ShowPrivateConversationSearch();
            RuntimeViewProfileButton.Click += (s, e) => RczMessageBox.Show(this, targetUser + "\n\nPresence: Online\nChannel: Private\nSession: RCZ authenticated", "User Profile", MessageBoxButton.OK, MessageBoxImage.Information);

            // The static skin is applied first. The resource references then keep background,
            // border and text colours tied to the named resources, so they follow later changes to
            // those resources.
            ContextMenu toolsMenu = new ContextMenu();
            ApplyCurrentSkinToContextMenu(toolsMenu);
            toolsMenu.SetResourceReference(Control.BackgroundProperty, "RczCardSurface");
            toolsMenu.SetResourceReference(Control.BorderBrushProperty, "RczBorderHot");
            toolsMenu.BorderThickness = new Thickness(1);
            toolsMenu.SetResourceReference(Control.ForegroundProperty, "RczTextPrimary");
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Emoji", "Emoji"));
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Share Image", "Share Image"));
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Share File", "Share File"));
            toolsMenu.Items.Add(new Separator());
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Private Voice", "Private Voice"));
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Open Cam", "Open Cam"));
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Save Log", "Save Log"));
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Clear Chat", "Clear Chat"));
            toolsMenu.Items.Add(new Separator());
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Nudge", "Nudge"));
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Invite", "Invite"));
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Mute Toggle", "Mute Toggle"));
            toolsMenu.Items.Add(CreatePrivateActionMenuItem("Block Toggle", "Block Toggle"));
            RuntimeToolsButton.ContextMenu = toolsMenu;
            // A context menu normally opens on right-click; this sets its target and placement and
            // opens it directly below the button on an ordinary click.
            RuntimeToolsButton.Click += (s, e) => { toolsMenu.PlacementTarget = RuntimeToolsButton; toolsMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; toolsMenu.IsOpen = true; };

            messageBox.KeyDown += MessageBox_KeyDown;
            sendButton.Click += SendButton_Click;
            emojiButton.Click += (s, e) => ShowPrivateEmojiPalette();
            privateImageButton.Click += PrivateImageButton_Click;
            privateFileButton.Click += PrivateFileButton_Click;
            if (privateCameraButton != null) privateCameraButton.Click += (s, e) => OpenPrivateCameraSuite();
            saveLogButton.Click += SaveLogButton_Click;
            muteButton.Click += MuteButton_Click;
            blockButton.Click += BlockButton_Click;
            // Clears the blocks and the avatar tracking together so no stale Image references
            // remain, then the system notice becomes the first block of the new transcript.
            clearButton.Click += (s, e) => { chatBox.Document.Blocks.Clear(); ClearPrivateMessageAvatarReferences(); AddMessage("[SYSTEM] Chat view cleared."); };
            handsFreeCheckBox.Click += HandsFreePrivateVoiceCheckBox_Click;
            privatePushToTalkButton.PreviewMouseDown += PrivatePushToTalkButton_PreviewMouseDown;
            privatePushToTalkButton.PreviewMouseUp += PrivatePushToTalkButton_PreviewMouseUp;
            privatePushToTalkButton.MouseLeave += PrivatePushToTalkButton_MouseLeave;

            // These buttons are built in code with the current accent colour rather than taken
            // from the designer layout.
            screenshotButton = CreateElitePrivateButton("SHOT", RczSkinManager.CurrentUiAccentColor, 10);
            screenshotButton.Click += (s, e) => AddMessage("[SYSTEM] Screenshot tool ready. Use Windows Snipping Tool, then send it with IMAGE.");
            nudgeButton = CreateElitePrivateButton("NUDGE", RczSkinManager.CurrentUiAccentColor, 10);
            // The async lambda returns void, so an exception from SendSpecialMessageAsync is not
            // observed by any caller of this handler.
            nudgeButton.Click += async (s, e) => await SendSpecialMessageAsync("[NUDGE]");
            inviteButton = CreateElitePrivateButton("INVITE", RczSkinManager.CurrentUiAccentColor, 10);
            inviteButton.Click += (s, e) => RequestPrivateSessionInvite();
            // Hidden and checked from the start, so push-to-talk is the assumed mode without any
            // visible toggle for it.
            pushToTalkCheckBox = new CheckBox { Content = "Push To Talk", Visibility = Visibility.Collapsed, IsChecked = true };
            pushToTalkCheckBox.Click += PushToTalkPrivateCheckBox_Click;
            privateVoiceButton = RuntimeVoiceToggleButton;
        }
    }
}
