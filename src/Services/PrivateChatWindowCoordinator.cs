/*
 * Keeps at most one private chat window per target user in the shared registry. It reuses a live
 * registered window or builds a new one through the supplied factory and configure callback, then
 * shows it. When asked, it also restores, activates and marks the conversation read. For every
 * window it creates, it subscribes its own Activated and Closed handlers and records them so the
 * exact delegates can be removed again, either when the window closes or on disposal. Dispose runs
 * once: it detaches those handlers, closes the windows whose dispatcher is still running, and
 * empties both its handler map and the registry. After that, OpenOrActivate returns null.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace ObneBex.Services
{
    internal sealed class PrivateChatWindowCoordinator : IDisposable
    {
        /// <summary>
        /// Holds the exact delegate instances subscribed to one window, because unsubscribing only
        /// works with the same instances that were added.
        /// </summary>
        private sealed class WindowHandlers
        {
            internal EventHandler Activated;
            internal EventHandler Closed;
        }

        private readonly WindowRegistryService<PrivateChatRuntimeWindow> registry;
        private readonly Func<string, PrivateChatRuntimeWindow> createWindow;
        private readonly Action<string, PrivateChatRuntimeWindow> configureWindow;
        private readonly Action<string, PrivateChatRuntimeWindow> activated;
        private readonly Action<string, PrivateChatRuntimeWindow> closed;
        private readonly Func<string, bool> isBlocked;
        private readonly Action<string> markRead;
        /// <summary>
        /// Only windows created by this coordinator appear here, so Dispose closes these and not
        /// other windows that may sit in the registry.
        /// </summary>
        private readonly Dictionary<PrivateChatRuntimeWindow, WindowHandlers> handlers = new Dictionary<PrivateChatRuntimeWindow, WindowHandlers>();
        private bool disposed;

        public PrivateChatWindowCoordinator(
            WindowRegistryService<PrivateChatRuntimeWindow> registry,
            Func<string, PrivateChatRuntimeWindow> createWindow,
            Action<string, PrivateChatRuntimeWindow> configureWindow,
            Action<string, PrivateChatRuntimeWindow> activated,
            Action<string, PrivateChatRuntimeWindow> closed,
            Func<string, bool> isBlocked,
            Action<string> markRead)
        {
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
            this.createWindow = createWindow ?? throw new ArgumentNullException(nameof(createWindow));
            this.configureWindow = configureWindow ?? throw new ArgumentNullException(nameof(configureWindow));
            this.activated = activated ?? throw new ArgumentNullException(nameof(activated));
            this.closed = closed ?? throw new ArgumentNullException(nameof(closed));
            this.isBlocked = isBlocked ?? throw new ArgumentNullException(nameof(isBlocked));
            this.markRead = markRead ?? throw new ArgumentNullException(nameof(markRead));
        }

        public PrivateChatRuntimeWindow OpenOrActivate(string targetUser, bool activateWindow)
        {
            if (disposed || string.IsNullOrWhiteSpace(targetUser))
            {
                return null;
            }

            PrivateChatRuntimeWindow existingWindow;
            // The registry's TryGetValue also drops an entry whose dispatcher is shutting down, so
            // a dead window falls through to building a new one.
            if (registry.TryGetValue(targetUser, out existingWindow) && existingWindow != null)
            {
                // Blocked state and voice wiring are refreshed on every reuse, not only on
                // creation, so a reopened window reflects the current blocked list.
                existingWindow.SetBlockedState(isBlocked(targetUser));
                existingWindow.EnsurePrivateVoiceControlWiringPublic();

                if (!existingWindow.IsVisible)
                {
                    existingWindow.Show();
                }

                if (activateWindow)
                {
                    RestoreAndActivate(existingWindow);
                    // The conversation is marked read only when the window is brought forward; a
                    // background open with activateWindow false leaves it unread.
                    markRead(targetUser);
                }

                return existingWindow;
            }

            PrivateChatRuntimeWindow privateChat = createWindow(targetUser);
            if (privateChat == null)
            {
                return null;
            }

            // With ShowActivated false, the Show call below displays the window without taking
            // focus from the current one.
            privateChat.ShowActivated = activateWindow;
            configureWindow(targetUser, privateChat);
            privateChat.SetBlockedState(isBlocked(targetUser));

            var windowHandlers = new WindowHandlers();
            windowHandlers.Activated = delegate
            {
                activated(targetUser, privateChat);
            };
            windowHandlers.Closed = delegate
            {
                // Handlers are detached before the closed callback runs, so the closed window no
                // longer references this coordinator's delegates.
                DetachWindowHandlers(privateChat);
                closed(targetUser, privateChat);
            };
            // The handlers are stored before being subscribed so that DetachWindowHandlers can
            // find them whenever Closed fires.
            handlers[privateChat] = windowHandlers;
            privateChat.Activated += windowHandlers.Activated;
            privateChat.Closed += windowHandlers.Closed;

            // Setting the key replaces any earlier entry for this user, and the registry adds its
            // own Closed handler that removes the entry when the window closes.
            registry[targetUser] = privateChat;
            privateChat.RefreshPrivateFxFromSharedState();
            privateChat.EnsurePrivateVoiceControlWiringPublic();
            // Show comes after the Activated subscription, so an activation raised while showing
            // already reaches the activated callback.
            privateChat.Show();

            if (activateWindow)
            {
                RestoreAndActivate(privateChat);
                markRead(targetUser);
            }

            return privateChat;
        }

        /// <summary>
        /// Does nothing for null or unknown windows, so the second call for a window (Closed
        /// followed by Dispose, for example) is harmless.
        /// </summary>
        private void DetachWindowHandlers(PrivateChatRuntimeWindow window)
        {
            if (window == null)
            {
                return;
            }

            WindowHandlers windowHandlers;
            if (!handlers.TryGetValue(window, out windowHandlers))
            {
                return;
            }

            try
            {
                window.Activated -= windowHandlers.Activated;
            }
            catch
            {
            }

            try
            {
                window.Closed -= windowHandlers.Closed;
            }
            catch
            {
            }

            handlers.Remove(window);
        }

        /// <summary>
        /// Activate alone does not restore a minimized window, so the state is set back to Normal
        /// first.
        /// </summary>
        private static void RestoreAndActivate(PrivateChatRuntimeWindow window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;

            // The keys are copied because DetachWindowHandlers removes entries from handlers while
            // this loop runs.
            var windows = new List<PrivateChatRuntimeWindow>(handlers.Keys);
            for (int i = 0; i < windows.Count; i++)
            {
                PrivateChatRuntimeWindow window = windows[i];
                // Detaching before Close means closing during disposal does not invoke the closed
                // callback.
                DetachWindowHandlers(window);

                try
                {
                    // Close is attempted only while the window's dispatcher is running, and an
                    // InvalidOperationException from a window in an unclosable state is ignored.
                    if (window != null &&
                        window.Dispatcher != null &&
                        !window.Dispatcher.HasShutdownStarted &&
                        !window.Dispatcher.HasShutdownFinished)
                    {
                        window.Close();
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }

            handlers.Clear();
            // The registry is cleared too, which also detaches its own Closed handlers from any
            // windows it still holds.
            registry.Clear();
        }
    }
}
