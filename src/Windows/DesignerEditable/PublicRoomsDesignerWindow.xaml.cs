/*
 * Runs a startup loading window on its own STA thread with its own dispatcher, so the window can
 * keep painting while the calling thread is busy. It also defines the public rooms window, which
 * raises refresh and join events and can swap its editable layout for supplied body content. Show
 * creates the host, and Start blocks until the loader thread signals that it is ready. After that,
 * SetStatus and Close queue work onto the loader's dispatcher without waiting. Closing the loader
 * window shuts that dispatcher down, which ends the thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObneBex.Services;
namespace ObneBex.Windows.DesignerEditable
{
    internal sealed class StartupLoadingWindowHost : IDisposable
    {
        private Thread uiThread;
        private Dispatcher uiDispatcher;
        private StartupLoadingWindow window;
        private Exception startupException;
        /// <summary>
        /// Acts as a 0/1 flag that Close sets atomically, so only the first call does any work.
        /// </summary>
        private int closeRequested;
        /// <summary>
        /// Set in the thread's finally block whether window creation worked or failed, so Start's
        /// wait always has a signal to wait for.
        /// </summary>
        private readonly ManualResetEventSlim ready = new ManualResetEventSlim(false);

        private StartupLoadingWindowHost()
        {
        }

        internal static StartupLoadingWindowHost Show(string initialStatus)
        {
            StartupLoadingWindowHost host = new StartupLoadingWindowHost();
            // The skin key is read on the caller's thread and passed into the loader thread, so
            // the loader window is built with the current skin.
            string skinKeyForThread = RczSkinManager.CurrentSkinKey;
            host.Start(initialStatus, skinKeyForThread);
            return host;
        }

        private void Start(string initialStatus, string skinKey)
        {
            uiThread = new Thread(new ThreadStart(delegate
            {
                try
                {
                    // Reading CurrentDispatcher on the new thread creates that thread's
                    // dispatcher. SetStatus and Close later post work to it.
                    uiDispatcher = Dispatcher.CurrentDispatcher;
                    window = new StartupLoadingWindow(skinKey);
                    window.SetStatus(initialStatus);
                    // Closing the window starts shutdown of the loader dispatcher. That makes
                    // Dispatcher.Run return, and the thread then exits.
                    window.Closed += new EventHandler(delegate
                    {
                        if (!uiDispatcher.HasShutdownStarted &&
                            !uiDispatcher.HasShutdownFinished)
                        {
                            uiDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                        }
                    });
                    window.Show();
                }
                catch (Exception ex)
                {
                    startupException = ex;
                }
                finally
                {
                    ready.Set();
                }

                // The message loop runs only if the window was created. On failure the thread ends
                // right after signalling.
                if (startupException == null)
                {
                    Dispatcher.Run();
                }
            }));

            uiThread.Name = "RCZ Startup Loader";
            // As a background thread, it does not keep the process alive after the foreground
            // threads finish.
            uiThread.IsBackground = true;
            // WPF windows need an STA thread.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();

            // If the thread has not signalled within 5 seconds, Start throws. The thread itself is
            // not stopped.
            if (!ready.Wait(TimeSpan.FromSeconds(5)))
            {
                throw new TimeoutException("The startup loading window did not become ready in time.");
            }

            if (startupException != null)
            {
                throw new InvalidOperationException(
                    "The startup loading window could not be created.",
                    startupException);
            }
        }

        internal void SetStatus(string message)
        {
            // The fields are copied into locals so that the checks and the queued delegate use the
            // same objects.
            Dispatcher dispatcher = uiDispatcher;
            StartupLoadingWindow loadingWindow = window;
            if (dispatcher == null ||
                loadingWindow == null ||
                dispatcher.HasShutdownStarted ||
                dispatcher.HasShutdownFinished)
            {
                return;
            }

            // BeginInvoke queues the update at DataBind priority and does not block the caller. An
            // InvalidOperationException is ignored, so status updates are best effort.
            try
            {
                dispatcher.BeginInvoke(
                    new Action(delegate
                    {
                        loadingWindow.SetStatus(message);
                    }),
                    DispatcherPriority.DataBind);
            }
            catch (InvalidOperationException)
            {
            }
        }

        internal void Close()
        {
            // Exchange returns the old value. Only the call that sees 0 goes on; every later call
            // returns at once.
            if (Interlocked.Exchange(ref closeRequested, 1) != 0)
            {
                return;
            }

            Dispatcher dispatcher = uiDispatcher;
            StartupLoadingWindow loadingWindow = window;
            if (dispatcher == null ||
                dispatcher.HasShutdownStarted ||
                dispatcher.HasShutdownFinished)
            {
                return;
            }

            try
            {
                // The close is queued at Send priority, the highest. If closing the window throws,
                // the dispatcher is shut down directly so the loader thread still ends.
                dispatcher.BeginInvoke(
                    new Action(delegate
                    {
                        try
                        {
                            if (loadingWindow != null)
                            {
                                loadingWindow.Close();
                            }
                        }
                        catch
                        {
                            if (!dispatcher.HasShutdownStarted &&
                                !dispatcher.HasShutdownFinished)
                            {
                                dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                            }
                        }
                    }),
                    DispatcherPriority.Send);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Close only queues the shutdown and does not wait for it. The ready event is used only
        /// during Start, so it is disposed here.
        /// </summary>
        public void Dispose()
        {
            Close();
            ready.Dispose();
        }
    }

    public partial class PublicRoomsDesignerWindow : Window
    {
        /// <summary>
        /// Both events pass EventArgs.Empty, so handlers must read any details, such as
        /// RequestedRoomName, from the window itself.
        /// </summary>
        public event EventHandler RefreshRequested;
        public event EventHandler JoinRequested;

        public static readonly DependencyProperty BodyContentProperty =
            DependencyProperty.Register(
                "BodyContent",
                typeof(object),
                typeof(PublicRoomsDesignerWindow),
                new PropertyMetadata(null, new PropertyChangedCallback(OnBodyContentChanged)));

        public object BodyContent
        {
            get
            {
                return GetValue(BodyContentProperty);
            }
            set
            {
                SetValue(BodyContentProperty, value);
            }
        }

        public PublicRoomsDesignerWindow()
        {
            InitializeComponent();
            // Skin preparation is skipped when the window is shown in the XAML designer.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                RczSkinManager.PrepareWindowForFirstPaint(this);
            }
        }

        public string RequestedRoomName
        {
            get
            {
                // A null text box value is treated as empty, and surrounding spaces are removed.
                // For example, "  Lobby " becomes "Lobby".
                return (RoomNameTextBox.Text ?? string.Empty).Trim();
            }
        }

        private static void OnBodyContentChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            PublicRoomsDesignerWindow window = (PublicRoomsDesignerWindow)d;

            // Any non-null content hides the designer background image; null shows it again.
            bool hasLegacyContent = e.NewValue != null;

            if (window != null && window.DesignerBackgroundImage != null)
            {
                window.DesignerBackgroundImage.Visibility = hasLegacyContent
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            // Only non-null content switches the view: it fills the legacy host, shows it, and
            // collapses the editable layout. Setting null changes only the background image.
            if (e.NewValue != null)
            {
                window.LegacyBodyHost.Content = e.NewValue;
                window.LegacyBodyHost.Visibility = Visibility.Visible;
                window.EditableLayout.Visibility = Visibility.Collapsed;
            }
        }
        private void RefreshRoomsButton_Click(object sender, RoutedEventArgs e)
        {
            if (RefreshRequested != null) RefreshRequested(this, EventArgs.Empty);
        }

        private void JoinRoomButton_Click(object sender, RoutedEventArgs e)
        {
            if (JoinRequested != null) JoinRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// A double-click on the list raises the same JoinRequested event as the Join button.
        /// </summary>
        private void PublicRoomsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (JoinRequested != null) JoinRequested(this, EventArgs.Empty);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
