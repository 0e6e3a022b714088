using System.Windows;
using System.Windows.Controls;
using ObneBex.Services.Diagnostics;
using ObneBex.Services.Updates;

namespace ObneBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The client's one version: the HELLO handshake sends it, the update check compares the
        /// signed manifest against it, and the assembly version (Version in ObneBex.csproj) that
        /// App hands to the startup-health record carries the same number.
        /// </summary>
        private const string CurrentClientVersion = ObneBex.Services.Networking.ClientProtocolHandshake.ClientVersion;

        // Built on first use by EnsureClientUpdateCoordinator / EnsureClientUpdateWindowPresenter
        // and dropped by DisposeClientUpdateCoordinator.
        private ClientUpdateCoordinator clientUpdateCoordinator;
        private ClientUpdateWindowPresenter clientUpdateWindowPresenter;

        // Set by InitializeRuntimeDiagnostics in the constructor.
        private RuntimeDiagnosticsCoordinator runtimeDiagnostics;

        // The CLIENT UPDATES row of the settings window's account page; that page sets both when it
        // builds them, and CheckUpdatesButton_Click works on them.
        private Button checkUpdatesButton;
        private TextBlock updateStatusText;

        /// <summary>
        /// The settings file of older builds, beside the executable; LoadSettings migrates it once
        /// into the versioned per-user settings.json.
        /// </summary>
        private const string SettingsFileName = "settings.txt";

        // SaveUserRoom: remember the username and room between runs (off until loaded).
        private bool saveUserRoomEnabled;

        // The account's edition, shared by the auth, voice and modular voice services; a new
        // manager is at the public edition.
        private ObneBex.Services.Premium.SubscriptionManager subscriptionManager;
        private ObneBex.Services.Auth.AuthSubscriptionService authSubscriptionService;
        private ObneBex.Services.Voice.VoiceSubscriptionProfile voiceSubscriptionProfile;
        private VoiceManager modularVoiceManager;
    }
}
