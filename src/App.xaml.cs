/*
 * Runs the client's startup as an async gate: it shows a loading window, starts logging, crash
 * diagnostics and the global exception handlers, runs a runtime preflight, and requires a stored
 * agreement acceptance before it builds and shows the main window. The loading window is closed
 * only after the main window loads or first renders, and the dispatcher watchdog is created at
 * that point. Once the main window exists, a startup-health checkpoint arms a 15-second timer that
 * marks the running version healthy, and an idle-priority pass may offer a verified recovery
 * installer. The exception handlers keep UI errors from closing the app, and they share a
 * once-only emergency release of main-window resources with session end and exit.
 */
using Emoji.Wpf;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Windows.Threading;
using ObneBex.Services;
using ObneBex.Windows.DesignerEditable;
using WpfApplication = System.Windows.Application;

namespace ObneBex
{
    /// <summary>
    /// Client startup and diagnostics.
    /// </summary>
    public partial class App : WpfApplication
    {
        /// <summary>
        /// Registered as a class handler for every Button's Loaded event. The as-cast means a
        /// sender that is not a Button is passed on as null.
        /// </summary>
        private static void UnifiedButton_Loaded(object sender, RoutedEventArgs e) => RczSkinManager.NormalizeLoadedButton(sender as System.Windows.Controls.Button);
        /// <summary>
        /// Runs for each Window's Loaded event and prepares the skin before the first paint, then
        /// queues a later theme pass.
        /// </summary>
        private static void ThemeAwareWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Window window = sender as Window;
            if (window == null) return;
            // Skips windows owned by a dispatcher other than the application's, so skin work only
            // touches windows on the main UI thread. When no Application exists, the check is
            // bypassed.
            if (System.Windows.Application.Current != null && !ReferenceEquals(window.Dispatcher, System.Windows.Application.Current.Dispatcher)) return;

            RczSkinManager.PrepareWindowForFirstPaint(window);
            RczSkinManager.ScheduleDeferredWindowThemePass(window);
        }
        /// <summary>
        /// The lock and the two fields after it throttle repeated dispatcher-exception message
        /// boxes that carry the same text.
        /// </summary>
        private readonly object uiExceptionNotificationSync = new object();
        private DateTime lastUiExceptionNotificationUtc = DateTime.MinValue;
        private string lastUiExceptionNotificationMessage = string.Empty;
        /// <summary>
        /// Stays 0 until ShutdownMainWindowResources first runs. The Interlocked exchange to 1 lets
        /// that method's body run once per process.
        /// </summary>
        private int emergencyShutdownRequested;
        /// <summary>
        /// Created lazily by StartStartupHealthTimer and torn down in OnExit.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer updateStartupHealthTimer;
        /// <summary>
        /// Stays empty until OnStartup reads the assembly version. An empty value stops the health
        /// timer from arming.
        /// </summary>
        private string updateStartupRunningVersion = string.Empty;
        /// <summary>
        /// Stays false if the preflight fails or throws, and in either case the health checkpoint
        /// is never armed.
        /// </summary>
        private bool runtimePreflightPassed;
        /// <summary>
        /// Guards AttachStartupHealthCheckpoint so the ContentRendered and Closed handlers are
        /// attached only once.
        /// </summary>
        private bool startupHealthCheckpointAttached;
        /// <summary>
        /// Created once, inside the loader hand-off, and disposed in OnExit.
        /// </summary>
        private ObneBex.Services.Diagnostics.UiDispatcherWatchdog uiDispatcherWatchdog;

        /// <summary>
        /// Declared async void so each await yields to the dispatcher and the loading window can
        /// repaint between stages. Any exception from the stages is caught by the outer catch,
        /// which shuts down.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Explicit shutdown keeps the process alive while the loader and the agreement dialog
            // open and close with no main window. The mode is switched to OnMainWindowClose once
            // the main window is assigned.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Passing true for handledEventsToo makes these handlers run even when a Loaded event
            // was already marked handled.
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Button), FrameworkElement.LoadedEvent, new RoutedEventHandler(UnifiedButton_Loaded), true);
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(ThemeAwareWindow_Loaded), true);

            try { RczSkinManager.EnsureSkinResourcesLoaded(); }
            catch (Exception themeException) { AppLogger.Error("Early application theme preparation failed. Startup will continue with fallback resources.", themeException); }

            StartupLoadingWindowHost loadingWindow = null;

            try
            {
                loadingWindow = StartupLoadingWindowHost.Show("Starting secure runtime...");
                // The short delay lets the loading window render before the synchronous
                // initialization work blocks the UI thread.
                await Task.Delay(80);

                AppLogger.BeginApplicationRun();
                ObneBex.Services.Diagnostics.CrashDiagnosticsService.Initialize();
                updateStartupRunningVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // The same version string is later passed to MarkCurrentStartupHealthy, which
                // pairs this startup record with its healthy checkpoint.
                ObneBex.Services.Updates.ClientUpdateStartupHealthService.BeginCurrentStartup(updateStartupRunningVersion);
                // The handlers are attached from here on. Exceptions thrown before this point
                // reach only the outer catch.
                DispatcherUnhandledException += App_DispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                loadingWindow.SetStatus("Loading interface and accessibility services...");
                DynamicAccessibilityService.Initialize();
                ActionFeedbackService.Initialize();
                Services.UI.ProfessionalEditContextMenuService.Initialize();
                EnsureCoreFallbackResources();
                await Task.Delay(60);

                // Always keep usable emergency resources in place before a theme or preflight
                // problem can prevent the normal startup path from finishing.
                try
                {
                    EnsureCoreFallbackResources();
                    loadingWindow.SetStatus("Checking local runtime and installation...");
                    // A failed preflight shows a warning but startup goes on.
                    // runtimePreflightPassed stays false, so the health checkpoint is never armed
                    // for this run.
                    Services.Diagnostics.RuntimePreflightResult startupRuntimePreflight = Services.Diagnostics.RuntimePreflightService.Run(this);
                    runtimePreflightPassed = startupRuntimePreflight.Passed;
                    if (!startupRuntimePreflight.Passed) RczMessageBox.Show("Reapers Chat Zone detected a local runtime problem before startup. Some features may not work until the installation or local data-folder permissions are repaired.\n\n" + string.Join("\n", startupRuntimePreflight.Errors.ToArray()), "Startup Check", MessageBoxButton.OK, MessageBoxImage.Warning);
                    AppLogger.Info("Application theme and runtime preflight initialized successfully.");
                }
                catch (Exception themeException)
                {
                    AppLogger.Error("Application theme initialization failed. Core fallback resources remain active.", themeException);
                }

                loadingWindow.SetStatus("Preparing account security and user agreement...");
                await Task.Delay(80);
                // When acceptance is missing, the loader is closed first so it does not sit over
                // the modal agreement dialog. A fresh loader is shown after acceptance. The same
                // version string is used for the check, the dialog and the record.
                if (!Services.Auth.AccountAgreementAcceptanceStore.IsAccepted("2026-08-20.1"))
                {
                    loadingWindow.Close();
                    loadingWindow = null;

                    AccountCreationAgreementDesignerWindow agreementWindow = new AccountCreationAgreementDesignerWindow();
                    agreementWindow.AgreementVersion = "2026-08-20.1";
                    agreementWindow.StartupGateMode = true;
                    agreementWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    bool? dialogResult = agreementWindow.ShowDialog();
                    // Both a true dialog result and Accepted are required. Closing the window
                    // returns false or null, which ends startup.
                    if (dialogResult != true || !agreementWindow.Accepted)
                    {
                        AppLogger.Info("Application startup ended because the required User Agreement was declined or closed.");
                        // With explicit shutdown mode and no main window yet, this call is what
                        // ends the process.
                        Shutdown();
                        return;
                    }

                    string agreementPersistenceError;
                    // If the acceptance cannot be saved, the app closes rather than continuing, so
                    // the next launch asks for the agreement again.
                    if (!Services.Auth.AccountAgreementAcceptanceStore.TryRecordAcceptance("2026-08-20.1", out agreementPersistenceError))
                    {
                        RczMessageBox.Show((string.IsNullOrWhiteSpace(agreementPersistenceError) ? "The agreement acceptance could not be saved. Reapers Chat Zone will now close." : agreementPersistenceError + " Reapers Chat Zone will now close."), "Agreement Acceptance Could Not Be Saved", MessageBoxButton.OK, MessageBoxImage.Error);
                        Shutdown();
                        return;
                    }

                    AppLogger.Info("Required first-use User Agreement accepted for version 2026-08-20.1.");
                    loadingWindow = StartupLoadingWindowHost.Show("Agreement accepted. Opening Reapers Chat Zone...");
                    await Task.Delay(120);
                }
                else
                {
                    loadingWindow.SetStatus("Startup checks complete. Opening Reapers Chat Zone...");
                    await Task.Delay(80);
                }

                if (loadingWindow != null) loadingWindow.SetStatus("Building Main Chat workspace...");
                DateTime mainWindowCreateStartedUtc = DateTime.UtcNow;
                AppLogger.Info("Startup stage: MainWindow construction started.");
                var mainWindow = new MainWindow();
                // The elapsed milliseconds are clamped at zero, so a clock that moves backwards
                // logs 0 instead of a negative time.
                AppLogger.Info("Startup stage: MainWindow construction completed in " + Math.Max(0, (int)(DateTime.UtcNow - mainWindowCreateStartedUtc).TotalMilliseconds) + " ms.");
                if (loadingWindow != null) loadingWindow.SetStatus("Finalizing Main Chat workspace...");
                this.MainWindow = mainWindow;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                // The loader is captured in its own local because loadingWindow is cleared after
                // Show. The hand-off lambda then owns closing it.
                StartupLoadingWindowHost loaderToClose = loadingWindow;
                bool startupLoaderClosed = false;
                EventHandler closeLoaderAfterFirstRender = null;
                RoutedEventHandler closeLoaderAfterLoaded = null;
                // Whichever path fires first closes the loader, unsubscribes both handlers and
                // creates the watchdog. The startupLoaderClosed flag turns the second call into a
                // no-op. Both paths run on the UI thread, so a plain bool is enough.
                Action closeStartupLoader = () =>
                {
                    if (startupLoaderClosed) return;
                    startupLoaderClosed = true;
                    mainWindow.ContentRendered -= closeLoaderAfterFirstRender;
                    mainWindow.Loaded -= closeLoaderAfterLoaded;
                    if (loaderToClose != null)
                    {
                        loaderToClose.SetStatus("Ready. Opening Reapers Chat Zone...");
                        loaderToClose.Close();
                    }
                    if (uiDispatcherWatchdog == null)
                    {
                        uiDispatcherWatchdog = new ObneBex.Services.Diagnostics.UiDispatcherWatchdog(mainWindow.Dispatcher);
                    }
                };
                closeLoaderAfterFirstRender = (_, __) => closeStartupLoader();
                // The Loaded path is deferred to ContextIdle so the loader stays up until pending
                // layout and render work has drained. It covers the case where ContentRendered
                // does not come first.
                closeLoaderAfterLoaded = (_, __) => mainWindow.Dispatcher.BeginInvoke(closeStartupLoader, System.Windows.Threading.DispatcherPriority.ContextIdle);
                mainWindow.ContentRendered += closeLoaderAfterFirstRender;
                mainWindow.Loaded += closeLoaderAfterLoaded;
                mainWindow.Show();
                AppLogger.Info("Startup stage: MainWindow.Show completed; waiting for visible hand-off.");
                // Cleared so the catch block below cannot close a loader that the hand-off lambda
                // now owns.
                loadingWindow = null;
                // At Loaded priority the checkpoint attaches after pending layout. The recovery
                // prompt waits for ApplicationIdle, after the UI has settled.
                Dispatcher.BeginInvoke(new Action(AttachStartupHealthCheckpoint), DispatcherPriority.Loaded);
                Dispatcher.BeginInvoke(new Action(ShowUpdateRecoveryPromptIfRequired), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Application startup gate failed.", ex);
                // Closing the loader ignores its own errors so the error message box is still
                // shown.
                try { if (loadingWindow != null) loadingWindow.Close(); } catch { }
                RczMessageBox.Show("Reapers Chat Zone could not complete startup safely. The client will now close.\n\n" + ex.GetBaseException().Message, "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// If MainWindow is not assigned yet, the method queues itself again at ApplicationIdle
        /// until it is.
        /// </summary>
        private void AttachStartupHealthCheckpoint()
        {
            if (startupHealthCheckpointAttached) return;
            Window readyWindow = MainWindow;
            if (readyWindow == null)
            {
                Dispatcher.BeginInvoke(new Action(AttachStartupHealthCheckpoint), DispatcherPriority.ApplicationIdle);
                return;
            }

            startupHealthCheckpointAttached = true;
            readyWindow.ContentRendered += MainWindow_ContentRenderedForStartupHealth;
            readyWindow.Closed += MainWindow_ClosedBeforeStartupHealth;
            // If the window is already loaded and visible, ContentRendered may have fired already,
            // so the timer is started here. A later ContentRendered restarts it.
            if (readyWindow.IsLoaded && readyWindow.IsVisible) StartStartupHealthTimer();
        }

        private void MainWindow_ContentRenderedForStartupHealth(object sender, EventArgs e)
        {
            StartStartupHealthTimer();
        }

        /// <summary>
        /// The timer arms only with a passed preflight and a known version. Stop followed by Start
        /// restarts the full 15 s countdown. For example, an arm at attach and a ContentRendered 2
        /// s later give a tick about 17 s after attach. ApplicationIdle priority delays the tick
        /// while the UI is busy.
        /// </summary>
        private void StartStartupHealthTimer()
        {
            if (!runtimePreflightPassed || string.IsNullOrWhiteSpace(updateStartupRunningVersion))
            {
                AppLogger.Warn("Startup health checkpoint was not armed because runtime preflight did not pass.");
                return;
            }

            if (updateStartupHealthTimer == null)
            {
                updateStartupHealthTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle, Dispatcher);
                updateStartupHealthTimer.Interval = TimeSpan.FromSeconds(15);
                updateStartupHealthTimer.Tick += UpdateStartupHealthTimer_Tick;
            }
            updateStartupHealthTimer.Stop();
            updateStartupHealthTimer.Start();
        }

        private void UpdateStartupHealthTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot. When the window is not ready, the mark is
            // withheld and not re-armed here, but the handlers stay attached, so a later
            // ContentRendered can arm it again.
            updateStartupHealthTimer.Stop();
            Window readyWindow = MainWindow;
            if (readyWindow == null || !readyWindow.IsLoaded || !readyWindow.IsVisible)
            {
                AppLogger.Warn("Startup health checkpoint was withheld because the main window was not ready.");
                return;
            }
            ObneBex.Services.Updates.ClientUpdateStartupHealthService.MarkCurrentStartupHealthy(updateStartupRunningVersion);
            AppLogger.Info("Startup health checkpoint completed after the main window rendered and remained responsive.");
            // Detaching after the mark means the version is marked healthy only once per run.
            DetachStartupHealthCheckpoint();
        }

        /// <summary>
        /// Closing the window before the tick cancels the timer and detaches, so this startup is
        /// never marked healthy.
        /// </summary>
        private void MainWindow_ClosedBeforeStartupHealth(object sender, EventArgs e)
        {
            if (updateStartupHealthTimer != null) updateStartupHealthTimer.Stop();
            DetachStartupHealthCheckpoint();
        }

        /// <summary>
        /// Handlers are removed only while MainWindow is still set. The flag is cleared in every
        /// case, which also makes a repeat call from OnExit harmless.
        /// </summary>
        private void DetachStartupHealthCheckpoint()
        {
            Window readyWindow = MainWindow;
            if (readyWindow != null && startupHealthCheckpointAttached)
            {
                readyWindow.ContentRendered -= MainWindow_ContentRenderedForStartupHealth;
                readyWindow.Closed -= MainWindow_ClosedBeforeStartupHealth;
            }
            startupHealthCheckpointAttached = false;
        }

        private void ShowUpdateRecoveryPromptIfRequired()
        {
            try
            {
                ObneBex.Services.Updates.ClientUpdateRecoveryOption recoveryOption;
                // Returns without a prompt when no recovery option is available or the option is
                // null.
                if (!ObneBex.Services.Updates.ClientUpdateStartupHealthService.TryTakeRecoveryOption(out recoveryOption) || recoveryOption == null) return;

                // The prompt defaults to No. The app shuts down only after the rollback launch
                // reports success, and any exception is logged while the app stays open.
                MessageBoxResult recoveryChoice = RczMessageBox.Show(
                    "The updated build has started " + recoveryOption.FailedStartupAttempts + " times without reaching its healthy-startup checkpoint.\n\n" +
                    "A previously verified Reapers Chat Zone installer is available for recovery:\n" + recoveryOption.InstallerFileName + " (version " + recoveryOption.Version + ")\n\n" +
                    "Launch the verified recovery installer now? Nothing will be installed automatically.",
                    "Reapers Chat Zone Update Recovery",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (recoveryChoice != MessageBoxResult.Yes)
                {
                    AppLogger.Info("Update recovery installer was offered and declined by the user.");
                    return;
                }

                string recoveryError;
                if (!ObneBex.Services.Updates.ClientUpdateStartupHealthService.TryLaunchVerifiedRollback(recoveryOption, out recoveryError))
                {
                    RczMessageBox.Show("The recovery installer was not launched because verification failed:\n\n" + recoveryError, "Update Recovery", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                Shutdown();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Update recovery presentation failed safely.", exception);
            }
        }

        /// <summary>
        /// If any one of the four keys is missing, the fallback dictionary is inserted at index 0.
        /// WPF searches merged dictionaries from last to first, so index 0 has the lowest
        /// precedence and theme resources that are present still win. Once the insert succeeds, the
        /// keys are found on a repeat call, so that call returns early.
        /// </summary>
        private void EnsureCoreFallbackResources()
        {
            string[] requiredKeys = { "RczPrimaryButtonStyle", "RczDangerButtonStyle", "RczMeterShellStyle", "RczIncomingMeterShellStyle" };
            bool missing = false;
            foreach (string key in requiredKeys) { if (TryFindResource(key) == null) { missing = true; break; } }
            if (!missing) return;

            try
            {
                ResourceDictionary fallback = new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/CoreFallback.xaml", UriKind.Absolute) };
                Resources.MergedDictionaries.Insert(0, fallback);
                AppLogger.Info("Core fallback button and meter resources were restored.");
            }
            catch (Exception exception) { AppLogger.Error("EnsureCoreFallbackResources failed.", exception); }
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            // Main-window resources are released before the base handler runs.
            ShutdownMainWindowResources("Application.OnSessionEnding:" + e.ReasonSessionEnding);
            base.OnSessionEnding(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Teardown order is watchdog, health timer, checkpoint handlers, then main-window
            // resources, which do nothing if already released. The run log is then completed and
            // the global handlers unhooked last.
            if (uiDispatcherWatchdog != null) { uiDispatcherWatchdog.Dispose(); uiDispatcherWatchdog = null; }
            if (updateStartupHealthTimer != null) { updateStartupHealthTimer.Stop(); updateStartupHealthTimer.Tick -= UpdateStartupHealthTimer_Tick; updateStartupHealthTimer = null; }
            DetachStartupHealthCheckpoint();
            ShutdownMainWindowResources("Application.OnExit");
            AppLogger.CompleteApplicationRun("Application.OnExit");
            DispatcherUnhandledException -= App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
            base.OnExit(e);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            AppLogger.Error("Unhandled UI dispatcher exception. The application will remain open.", e.Exception);
            string diagnosticReportFile = ObneBex.Services.Diagnostics.CrashDiagnosticsService.RecordUnhandled(
                "WPF.DispatcherUnhandledException",
                e.Exception,
                false);
            // Marking the exception handled keeps the app running.
            e.Handled = true;
            try
            {
                string message = e.Exception.GetBaseException().Message ?? "Unknown feature error.";
                bool shouldNotify = true;
                // Identical text within 15 s of the last shown box is suppressed, and the
                // timestamp is not refreshed. With messages at t=0, t=10 and t=16, the first is
                // shown, the second suppressed and the third shown, since it is compared with t=0.
                // A different message is always shown and becomes the new baseline.
                lock (uiExceptionNotificationSync)
                {
                    DateTime utcNow = DateTime.UtcNow;
                    if (string.Equals(lastUiExceptionNotificationMessage, message, StringComparison.Ordinal) &&
                        utcNow - lastUiExceptionNotificationUtc < TimeSpan.FromSeconds(15)) shouldNotify = false;
                    else
                    {
                        lastUiExceptionNotificationMessage = message;
                        lastUiExceptionNotificationUtc = utcNow;
                    }
                }

                if (shouldNotify) RczMessageBox.Show("A window or feature encountered an error and was stopped safely. Reapers Chat Zone will remain open.\n\n" + message + (string.IsNullOrWhiteSpace(diagnosticReportFile) ? string.Empty : "\n\nA private diagnostic report was saved locally."), "Feature Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                else AppLogger.Warn("Repeated UI exception notification was suppressed: " + message);
            }
            catch (Exception notificationFailure) { AppLogger.Error("Unhandled UI exception notification failed.", notificationFailure); }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This handler cannot stop termination. It passes IsTerminating to the report and then
            // releases main-window resources, possibly from a non-UI thread.
            Exception exception = e.ExceptionObject as Exception ?? new Exception("Unknown unhandled exception object.");
            AppLogger.Error("Unhandled application-domain exception.", exception);
            ObneBex.Services.Diagnostics.CrashDiagnosticsService.RecordUnhandled(
                "AppDomain.UnhandledException",
                exception,
                e.IsTerminating);
            ShutdownMainWindowResources("AppDomain.UnhandledException");
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // Tolerates null event args, and SetObserved marks the task exception as handled for
            // the runtime.
            Exception exception = e == null ? null : e.Exception;
            AppLogger.Error("Unobserved background task exception was contained.", exception ?? new Exception("Unknown unobserved task exception."));
            ObneBex.Services.Diagnostics.CrashDiagnosticsService.RecordUnhandled(
                "TaskScheduler.UnobservedTaskException",
                exception,
                false);
            if (e != null) e.SetObserved();
        }

        private void ShutdownMainWindowResources(string reason)
        {
            // The flag is set even when the method then returns early with no main window, so
            // every later call does nothing. From another thread, Invoke at Send priority blocks
            // until the release finishes, and it is skipped once the dispatcher has begun shutting
            // down.
            if (Interlocked.Exchange(ref emergencyShutdownRequested, 1) != 0) return;
            try
            {
                MainWindow mainWindow = this.MainWindow as MainWindow;
                if (mainWindow == null) return;
                System.Windows.Threading.Dispatcher dispatcher = mainWindow.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
                if (dispatcher.CheckAccess())
                    mainWindow.ShutdownManagedResourceLifetimes(reason);
                else
                    dispatcher.Invoke(() => mainWindow.ShutdownManagedResourceLifetimes(reason), System.Windows.Threading.DispatcherPriority.Send);
            }
            catch (Exception shutdownFailure) { AppLogger.Error("Emergency managed-resource shutdown failed. Reason: " + reason, shutdownFailure); }
        }
    }
}
