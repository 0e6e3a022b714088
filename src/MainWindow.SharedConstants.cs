/*
 * Shared static settings and small UI helpers for the main window. It holds timeouts, animation
 * lengths, retry delays, chat colors, fonts, a link pattern and fixed lists of message texts and
 * button names. Static readonly fields are set up once for the type, so every window instance
 * shares the same brushes, regex and HTTP clients. The helpers build or restyle controls by
 * pointing their Style at resource keys rather than copying styles in, so the look comes from the
 * resource dictionaries.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Security.Cryptography;
using Emoji.Wpf;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Net.WebSockets;
using Microsoft.VisualBasic;
using WinForms = System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        #region Protocol, security, and audit hardening contracts

        private static readonly TimeSpan FileUploadTimeout = TimeSpan.FromMinutes(20);

        private static readonly Duration VoicePresencePulseDuration =
            new Duration(TimeSpan.FromMilliseconds(760));

        /// <summary>
        /// Each entry is literal text. The trailing spaces and colons are part of the entry, so
        /// editing one changes which messages it lines up with.
        /// </summary>
        private static readonly string[] SilentSystemEventPrefixes =
        {
            "Home connection requested.",
            "Account login verified.",
            "Connected to ",
            "Room joined:",
            "Your name:",
            "Voice relay available.",
            "Server pong.",
            "Using current in-memory login session.",
            "Using your current secure sign-in session.",
            "Private account auth accepted.",
            "Returning to Home.",
            "Leaving room and returning to Home",
            "Leaving Home and joining ",
            "Friend dashboard refreshed.",
            "Audio devices changed:",
            "Audio input/output device list refreshed.",
            "Input devices found:",
            "Input:",
            "Output:",
            "Screen size:",
            "Notification profile for ",
            "Settings saved.",
            "Particle Control Center reset.",
            "Low FX mode disabled for manual FX control"
        };

        private static readonly TimeSpan PendingLocalPublicChatEchoLifetime = TimeSpan.FromSeconds(20);

        private static readonly TimeSpan ModerationResponseDuplicateWindow = TimeSpan.FromSeconds(5);

        private static readonly TimeSpan ModerationOperationTimeout = TimeSpan.FromSeconds(20);
        private static readonly HttpClient PrivateConferenceHttpClient = CreatePrivateConferenceHttpClient();

        private static readonly TimeSpan ProfileAvatarRequestLifetime = TimeSpan.FromMinutes(2);

        private static readonly HttpClient ProfileAvatarHttpClient = CreateProfileAvatarHttpClient();
        /// <summary>
        /// Five waits that double from 1 s to 8 s and then stop at 15 s. Running through all of
        /// them adds up to 30 s of waiting.
        /// </summary>
        private static readonly int[] AutomaticNetworkRecoveryDelaysMilliseconds = new int[]
        {
            1000,
            2000,
            4000,
            8000,
            15000
        };
        /// <summary>
        /// Each call passes red, green and blue bytes. These static brushes are shared by every
        /// window instance, so callers must not change them after creation.
        /// </summary>
        private static readonly Brush PublicChatNormalBrush = CreateFrozenChatBrush(242, 255, 250);
        private static readonly Brush PublicChatSystemBrush = CreateFrozenChatBrush(201, 255, 255);
        private static readonly Brush PublicChatLinkBrush = CreateFrozenChatBrush(0, 255, 255);
        private static readonly Brush PublicChatAdminBrush = CreateFrozenChatBrush(45, 110, 220);
        private static readonly FontFamily PublicChatTextFontFamily = new FontFamily("Segoe UI");
        private static readonly FontFamily PublicChatEmojiFontFamily = new FontFamily("Segoe UI Emoji");
        private static readonly Regex PublicChatUrlRegex = new Regex(
            @"https?://[^\s<>""]+",
            RegexOptions.Compiled |
            RegexOptions.CultureInvariant |
            RegexOptions.IgnoreCase);
        private static readonly Duration StateOverlayFadeInDuration =
            new Duration(TimeSpan.FromMilliseconds(190));
        private static readonly Duration StateOverlayFadeOutDuration =
            new Duration(TimeSpan.FromMilliseconds(170));
        /// <summary>
        /// Case-insensitive set, so "sendbutton" and "SendButton" count as the same name.
        /// </summary>
        private static readonly HashSet<string> GlossyCommandButtonNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "HeaderSignInButton",
                "DisconnectButton",
                "SendButton",
                "AttachmentDockButton",
                "CameraConferenceButton",
                "PublicRoomsMessagePanelButton",
                "PrivateChatMessagePanelButton",
                "VoiceToggleButton",
                "MuteVoiceButton",
                "PushToTalkButton",
                "QuickAddFriendButton",
                "SkinSelectorButton",
                "InviteButton",
                "KickButton",
                "AdminButton",
                "JoinRoomButton"
            };

        /// <summary>
        /// As an async void handler, any exception from the refresh goes to the dispatcher instead
        /// of back to the caller. The click sound plays before the refresh starts, so it is not
        /// delayed by the await.
        /// </summary>
        private async void RefreshPublicRoomsWindow_Click(object sender, RoutedEventArgs e)
        {
            PlayButtonClickSound();
            await RefreshPublicRoomsWindowAsync();
        }

        internal static System.Windows.Controls.TextBlock CreateNoteText(string text)
        {
            // Every call makes a new brush and TextBlock, so no instance is shared. The 5-unit
            // bottom margin spaces out notes stacked in a panel.
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(0xDA, 0xEC, 0xF0)),
                FontSize = 10.7,
                FontWeight = FontWeights.Bold,
                LineHeight = 14,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                Margin = new Thickness(0, 0, 0, 5)
            };
        }

        /// <summary>
        /// Width and height default to 150 by 34; mauve selects the danger style, otherwise the
        /// primary style.
        /// </summary>
        internal static Button CreateActionButton(string text, bool mauve, double width = 150, double height = 34)
        {
            var button = new Button
            {
                Content = text,
                Width = width,
                Height = height,
                Cursor = Cursors.Hand,
                FontSize = 12,
                FontWeight = FontWeights.ExtraBold
            };
            // The style is found by resource key at run time and follows later changes to that
            // resource. If the key is not found, the button keeps its default look and no error is
            // thrown. The Width, Height and font values set above are local values, so they win
            // over any matching setters in the style.
            button.SetResourceReference(FrameworkElement.StyleProperty, mauve ? "RczDangerButtonStyle" : "RczPrimaryButtonStyle");
            return button;
        }

        /// <summary>
        /// Changes an existing button in place, so calling it again with the other flag switches
        /// between the active and inactive look. The fixed height, padding and margin are local
        /// values and override whatever either style sets. An inactive tab is dimmed to 0.88
        /// opacity, while an active tab is fully opaque.
        /// </summary>
        internal static void ApplyTabButtonStyle(Button button, bool active)
        {
            button.Cursor = Cursors.Hand;
            button.FontWeight = FontWeights.ExtraBold;
            button.FontSize = 12;
            button.Height = 40;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Padding = new Thickness(12, 0, 10, 0);
            button.Margin = new Thickness(0, 0, 0, 8);
            button.Opacity = active ? 1.0 : 0.88;
            button.SetResourceReference(FrameworkElement.StyleProperty, active ? "RczPrimaryButtonStyle" : "RczSecondaryButtonStyle");
        }
        #endregion
    }
}
