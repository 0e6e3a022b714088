/*
 * Wires six WPF toolbar buttons to asynchronous conference callbacks supplied by the owner, adding
 * reentrancy guards, error reporting and push-to-talk press/release pairing. The constructor only
 * stores callbacks, Attach subscribes to a set of buttons after detaching any earlier set, Detach
 * unsubscribes, and Dispose starts a push-to-talk release before detaching. Push-to-talk state
 * lives in two flags. Mouse-down sets the pressed flag and captures the mouse, and every release
 * path funnels into SafeReleasePushToTalkAsync, so releasePushToTalkAsync runs at most once per
 * accepted press. Most handlers catch failures, log them and show the base exception's message
 * through setStatus.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObneBex.Services.Camera.Window
{
    // File-owner hard rule:
    // ConferenceToolbarController owns toolbar button command wiring only.
    internal sealed class ConferenceToolbarController : IDisposable
    {
        /// <summary>
        /// Callbacks supplied by the owner; the constructor rejects null for every one.
        /// </summary>
        private readonly Func<Task> toggleHandsFreeAsync;
        private readonly Func<Task> pressPushToTalkAsync;
        private readonly Func<Task> releasePushToTalkAsync;
        private readonly Func<Task> toggleCameraAsync;
        private readonly Func<Task> toggleScreenShareAsync;
        private readonly Func<bool> hasIncomingInvite;
        private readonly Func<string, Func<Task>, Task> runBusyAsync;
        private readonly Func<Task> acceptInviteAsync;
        private readonly Action hideIncomingBanner;
        private readonly Action refreshConference;
        private readonly Func<Task> leaveAndCloseAsync;
        private readonly Action<string, bool> setStatus;

        /// <summary>
        /// The buttons currently subscribed. Any of them may be null, and all are cleared by
        /// Detach.
        /// </summary>
        private Button handsFreeButton;
        private Button pushToTalkButton;
        private Button cameraButton;
        private Button shareButton;
        private Button acceptButton;
        private Button leaveButton;
        /// <summary>
        /// Lets Detach do nothing when no subscription exists.
        /// </summary>
        private bool attached = false;
        /// <summary>
        /// True from an accepted mouse-down until a release starts; a release only calls
        /// releasePushToTalkAsync while this is set.
        /// </summary>
        private bool pushToTalkPressed = false;
        /// <summary>
        /// True while a release is awaiting; it blocks new presses and duplicate releases,
        /// including the LostMouseCapture raised by the release itself.
        /// </summary>
        private bool pushToTalkReleaseRunning = false;
        /// <summary>
        /// Each of these flags blocks a second run of its command while the first is still
        /// awaiting.
        /// </summary>
        private bool cameraToggleRunning = false;
        private bool screenShareToggleRunning = false;
        private bool leaveRunning = false;

        // File-owner hard rule: constructor stores callbacks only; it must not subscribe to UI yet.
        internal ConferenceToolbarController(
            Func<Task> toggleHandsFreeAsync,
            Func<Task> pressPushToTalkAsync,
            Func<Task> releasePushToTalkAsync,
            Func<Task> toggleCameraAsync,
            Func<Task> toggleScreenShareAsync,
            Func<bool> hasIncomingInvite,
            Func<string, Func<Task>, Task> runBusyAsync,
            Func<Task> acceptInviteAsync,
            Action hideIncomingBanner,
            Action refreshConference,
            Func<Task> leaveAndCloseAsync,
            Action<string, bool> setStatus)
        {
            // Each missing callback throws ArgumentNullException naming the parameter, so the
            // controller is never built half-wired.
            this.toggleHandsFreeAsync = toggleHandsFreeAsync ?? throw new ArgumentNullException("toggleHandsFreeAsync");
            this.pressPushToTalkAsync = pressPushToTalkAsync ?? throw new ArgumentNullException("pressPushToTalkAsync");
            this.releasePushToTalkAsync = releasePushToTalkAsync ?? throw new ArgumentNullException("releasePushToTalkAsync");
            this.toggleCameraAsync = toggleCameraAsync ?? throw new ArgumentNullException("toggleCameraAsync");
            this.toggleScreenShareAsync = toggleScreenShareAsync ?? throw new ArgumentNullException("toggleScreenShareAsync");
            this.hasIncomingInvite = hasIncomingInvite ?? throw new ArgumentNullException("hasIncomingInvite");
            this.runBusyAsync = runBusyAsync ?? throw new ArgumentNullException("runBusyAsync");
            this.acceptInviteAsync = acceptInviteAsync ?? throw new ArgumentNullException("acceptInviteAsync");
            this.hideIncomingBanner = hideIncomingBanner ?? throw new ArgumentNullException("hideIncomingBanner");
            this.refreshConference = refreshConference ?? throw new ArgumentNullException("refreshConference");
            this.leaveAndCloseAsync = leaveAndCloseAsync ?? throw new ArgumentNullException("leaveAndCloseAsync");
            this.setStatus = setStatus ?? throw new ArgumentNullException("setStatus");
        }

        // File-owner hard rule: Attach owns toolbar button event subscriptions only.
        internal void Attach(
            Button handsFree,
            Button pushToTalk,
            Button camera,
            Button share,
            Button accept,
            Button leave)
        {
            // Detaching first means calling Attach again moves the subscriptions rather than
            // adding duplicate handlers to the old buttons.
            Detach();

            this.handsFreeButton = handsFree;
            this.pushToTalkButton = pushToTalk;
            this.cameraButton = camera;
            this.shareButton = share;
            this.acceptButton = accept;
            this.leaveButton = leave;

            if (handsFreeButton != null)
            {
                handsFreeButton.Click += HandsFreeButton_Click;
            }

            if (pushToTalkButton != null)
            {
                // Tunneling Preview events are used, and the handlers mark them handled. This
                // keeps the bubbling mouse events from reaching ordinary handlers, so press and
                // release timing is driven here rather than by Click.
                pushToTalkButton.PreviewMouseLeftButtonDown += PushToTalkButton_PreviewMouseLeftButtonDown;
                pushToTalkButton.PreviewMouseLeftButtonUp += PushToTalkButton_PreviewMouseLeftButtonUp;
                // Losing mouse capture or unloading the toolbar also ends a held press, so talking
                // cannot stay on after the pointer escapes or the button disappears.
                pushToTalkButton.LostMouseCapture += PushToTalkButton_LostMouseCapture;
                pushToTalkButton.Unloaded += PushToTalkButton_Unloaded;
            }

            if (cameraButton != null)
            {
                cameraButton.Click += CameraButton_Click;
            }

            if (shareButton != null)
            {
                shareButton.Click += ShareButton_Click;
            }

            if (acceptButton != null)
            {
                acceptButton.Click += AcceptButton_Click;
            }

            if (leaveButton != null)
            {
                leaveButton.Click += LeaveButton_Click;
            }

            // Set even when every button is null, so a later Detach still clears state.
            this.attached = true;
        }

        // File-owner hard rule: Detach removes toolbar button event subscriptions only.
        internal void Detach()
        {
            // Calling Detach before Attach, or twice in a row, does nothing.
            if (!this.attached)
            {
                return;
            }

            if (handsFreeButton != null)
            {
                handsFreeButton.Click -= HandsFreeButton_Click;
            }

            if (pushToTalkButton != null)
            {
                pushToTalkButton.PreviewMouseLeftButtonDown -= PushToTalkButton_PreviewMouseLeftButtonDown;
                pushToTalkButton.PreviewMouseLeftButtonUp -= PushToTalkButton_PreviewMouseLeftButtonUp;
                pushToTalkButton.LostMouseCapture -= PushToTalkButton_LostMouseCapture;
                pushToTalkButton.Unloaded -= PushToTalkButton_Unloaded;
            }

            if (cameraButton != null)
            {
                cameraButton.Click -= CameraButton_Click;
            }

            if (shareButton != null)
            {
                shareButton.Click -= ShareButton_Click;
            }

            if (acceptButton != null)
            {
                acceptButton.Click -= AcceptButton_Click;
            }

            if (leaveButton != null)
            {
                leaveButton.Click -= LeaveButton_Click;
            }

            // Dropping the references lets the handlers' null checks skip button work after
            // detaching.
            this.handsFreeButton = null;
            this.pushToTalkButton = null;
            this.cameraButton = null;
            this.shareButton = null;
            this.acceptButton = null;
            this.leaveButton = null;
            this.attached = false;
        }

        /// <summary>
        /// Any exception from the hands-free toggle is logged and reported through setStatus.
        /// </summary>
        private async void HandsFreeButton_Click(object sender, RoutedEventArgs e)
        {
            // An exception escaping an async void handler would be rethrown on the dispatcher, so
            // every failure is caught here and shown through setStatus instead.
            try
            {
                await this.toggleHandsFreeAsync();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Conference hands-free toggle failed safely.", exception);

                setStatus(
                    "Hands-free could not change: " + exception.GetBaseException().Message,
                    true);
            }
        }

        private async void PushToTalkButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled before the guards, so even an ignored press is consumed.
            e.Handled = true;

            // A second press while already pressed, or while a release is still awaiting, is
            // ignored.
            if (pushToTalkPressed ||
                pushToTalkReleaseRunning)
            {
                return;
            }

            // Set before any await, so a repeated mouse-down during pressPushToTalkAsync is
            // ignored, and a mouse-up during it still finds a press to release.
            pushToTalkPressed = true;

            try
            {
                if (pushToTalkButton != null &&
                    !pushToTalkButton.IsMouseCaptured)
                {
                    // Capturing the mouse keeps the mouse-up routed to this button even if the
                    // pointer moves off it before release.
                    pushToTalkButton.CaptureMouse();
                }

                await pressPushToTalkAsync();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Conference push-to-talk press failed safely.", exception);

                setStatus(
                    "Push-to-talk could not start: " + exception.GetBaseException().Message,
                    true);

                // The pressed flag is still set here, so the failed press is undone through the
                // normal release path, including the release callback and dropping the capture.
                await SafeReleasePushToTalkAsync("press failure");
            }
        }

        private async void PushToTalkButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            await SafeReleasePushToTalkAsync("mouse released");
        }

        private async void PushToTalkButton_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // The release itself drops capture while pushToTalkReleaseRunning is still true, so
            // this nested call returns at once.
            await SafeReleasePushToTalkAsync("mouse capture lost");
        }

        private async void PushToTalkButton_Unloaded(object sender, RoutedEventArgs e)
        {
            await SafeReleasePushToTalkAsync("toolbar unloaded");
        }

        /// <summary>
        /// Only the first caller after a press runs releasePushToTalkAsync. For example, mouse-up
        /// followed by the lost capture it causes gives one release, not two.
        /// </summary>
        private async Task SafeReleasePushToTalkAsync(string reason)
        {
            if (pushToTalkReleaseRunning)
            {
                return;
            }

            // With no press held, it only drops any leftover capture, which covers a press that
            // was ignored while capture was taken.
            if (!pushToTalkPressed)
            {
                ReleaseMouseCaptureSafely();
                return;
            }

            pushToTalkReleaseRunning = true;
            // Clearing the pressed flag before the await means a release that fails still leaves
            // local state released; the catch only reports it.
            pushToTalkPressed = false;

            try
            {
                await releasePushToTalkAsync();
                AppLogger.Info("Conference push-to-talk released safely: " + reason + ".");
            }
            catch (Exception exception)
            {
                AppLogger.Error("Conference push-to-talk release failed: " + reason + ".", exception);
                setStatus("Push-to-talk release was forced locally.", true);
            }
            finally
            {
                // Runs before clearing the running flag, so the LostMouseCapture this triggers
                // sees a release in progress and returns.
                ReleaseMouseCaptureSafely();
                pushToTalkReleaseRunning = false;
            }
        }

        /// <summary>
        /// Capture errors are only logged, so a release path cannot throw from here.
        /// </summary>
        private void ReleaseMouseCaptureSafely()
        {
            try
            {
                if (pushToTalkButton != null &&
                    pushToTalkButton.IsMouseCaptured)
                {
                    pushToTalkButton.ReleaseMouseCapture();
                }
            }
            catch (Exception exception)
            {
                AppLogger.Error("Conference push-to-talk mouse capture release failed.", exception);
            }
        }

        private async void CameraButton_Click(object sender, RoutedEventArgs e)
        {
            if (cameraToggleRunning)
            {
                return;
            }

            cameraToggleRunning = true;

            try
            {
                if (cameraButton != null)
                {
                    // Disabling the button also blocks clicks while the toggle runs; the flag
                    // covers the same window when the button reference is null.
                    cameraButton.IsEnabled = false;
                }

                await toggleCameraAsync();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Camera button startup failed safely.", exception);

                setStatus(
                    "Camera could not start: " + exception.GetBaseException().Message,
                    true);
            }
            finally
            {
                // The finally block re-enables the button whether the toggle succeeded or threw.
                cameraToggleRunning = false;

                if (cameraButton != null)
                {
                    cameraButton.IsEnabled = true;
                }
            }
        }

        private async void ShareButton_Click(object sender, RoutedEventArgs e)
        {
            if (screenShareToggleRunning)
            {
                return;
            }

            screenShareToggleRunning = true;

            try
            {
                if (shareButton != null)
                {
                    shareButton.IsEnabled = false;
                }

                // Same guard and disable pattern as the camera button, with its own flag so the
                // camera and screen-share toggles do not block each other.
                await toggleScreenShareAsync();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Conference screen-share toggle failed safely.", exception);

                setStatus(
                    "Screen share could not change: " + exception.GetBaseException().Message,
                    true);
            }
            finally
            {
                screenShareToggleRunning = false;

                if (shareButton != null)
                {
                    shareButton.IsEnabled = true;
                }
            }
        }

        private async void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a pending invite, only a status message is shown and no accept work starts.
            if (!hasIncomingInvite())
            {
                setStatus("There is no incoming invitation to accept.", true);
                return;
            }

            // runBusyAsync receives the busy message and the work. The banner is hidden and the
            // conference refreshed only after acceptInviteAsync completes without throwing.
            await this.runBusyAsync(
                "Accepting conference invitation...",
                async () =>
                {
                    await acceptInviteAsync();
                    hideIncomingBanner();
                    refreshConference();
                });
        }

        private async void LeaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (leaveRunning)
            {
                return;
            }

            leaveRunning = true;

            try
            {
                if (leaveButton != null)
                {
                    leaveButton.IsEnabled = false;
                }

                // Any held push-to-talk is released before leaving, so the release callback runs
                // while the conference still exists.
                await SafeReleasePushToTalkAsync("leaving conference");
                await leaveAndCloseAsync();
            }
            catch (Exception exception)
            {
                AppLogger.Error("Conference leave command failed safely.", exception);

                setStatus(
                    "Conference could not close cleanly: " + exception.GetBaseException().Message,
                    true);
            }
            finally
            {
                // Re-enables the leave button even after a successful leave, in case the window
                // stays open.
                leaveRunning = false;

                if (leaveButton != null)
                {
                    leaveButton.IsEnabled = true;
                }
            }
        }

        public void Dispose()
        {
            // The release is not awaited. Its own exceptions are caught inside, so the
            // continuation logs only faults from elsewhere, such as setStatus or logging.
            Task releaseTask = SafeReleasePushToTalkAsync("toolbar disposed");
            releaseTask.ContinueWith(
                task => AppLogger.Error(
                    "Conference push-to-talk dispose release failed.",
                    task.Exception),
                TaskContinuationOptions.OnlyOnFaulted);
            // Detach runs as soon as the release reaches its first await, without waiting for it
            // to complete.
            Detach();
        }
    }
}
