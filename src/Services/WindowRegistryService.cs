/*
 * Maps case-insensitive string keys to WPF windows under a lock, where one window may sit under
 * several keys. Each registered window gets a single Closed handler that removes every key still
 * pointing at it, and removing a window's last key unsubscribes that handler. Lookups and
 * enumeration prune entries whose dispatcher has begun or finished shutting down. Enumeration
 * returns copies, so callers iterate outside the lock. Clear empties the map but leaves it usable,
 * whereas after Dispose the setter throws and reads return nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ObneBex.Services
{
    internal sealed class WindowRegistryService<TWindow> : IEnumerable<KeyValuePair<string, TWindow>>, IDisposable
        where TWindow : Window
    {
        private readonly object syncRoot = new object();
        private readonly Dictionary<string, TWindow> windows;
        /// <summary>
        /// Holds at most one handler per window, kept so the same delegate can later be
        /// unsubscribed.
        /// </summary>
        private readonly Dictionary<TWindow, EventHandler> closedHandlers;
        private bool disposed;

        public WindowRegistryService()
        {
            windows = new Dictionary<string, TWindow>(StringComparer.OrdinalIgnoreCase);
            closedHandlers = new Dictionary<TWindow, EventHandler>();
        }

        public TWindow this[string key]
        {
            get
            {
                TWindow existingWindow;
                // A missing or dead key yields null rather than an exception.
                return TryGetValue(key, out existingWindow) ? existingWindow : null;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    throw new ArgumentException("A window registry key is required.", nameof(key));
                }

                lock (syncRoot)
                {
                    ThrowIfDisposed();
                    // The old mapping is dropped first. For example, setting "alice" from window A
                    // to window B detaches A's handler if no other key holds A, and setting null
                    // simply removes the key.
                    RemoveKeyLocked(key);

                    if (value == null)
                    {
                        return;
                    }

                    windows[key] = value;

                    // A window shared by several keys keeps the one Closed handler it already has.
                    if (closedHandlers.ContainsKey(value))
                    {
                        return;
                    }

                    // The variable is declared first so the delegate can capture itself and pass
                    // itself to HandleWindowClosed for unsubscription.
                    EventHandler closedHandler = null;
                    closedHandler = delegate
                    {
                        // The captured key is the one from first registration only; cleanup
                        // removes entries by window reference, so later keys for the same window
                        // are also covered.
                        HandleWindowClosed(key, value, closedHandler);
                    };

                    closedHandlers[value] = closedHandler;
                    value.Closed += closedHandler;
                }
            }
        }

        public ICollection<TWindow> Values
        {
            get
            {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return new List<TWindow>();
                    }

                    // Dead entries are pruned before the copy, so the returned list holds only
                    // windows whose dispatcher is running.
                    PruneClosedWindowsLocked();
                    return windows.Values.ToList();
                }
            }
        }

        public bool TryGetValue(string key, out TWindow window)
        {
            window = null;

            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                // A lookup that finds a dead window removes its key as a side effect.
                if (!windows.TryGetValue(key, out window) || !IsUsable(window))
                {
                    RemoveKeyLocked(key);
                    window = null;
                    return false;
                }

                return true;
            }
        }

        public bool ContainsKey(string key)
        {
            TWindow ignored;
            return TryGetValue(key, out ignored);
        }

        public bool Remove(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                return RemoveKeyLocked(key);
            }
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                DetachAllLocked();
                // Clear does not check the disposed flag, so calling it after Dispose is harmless.
                windows.Clear();
            }
        }

        public List<TWindow> Snapshot()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return new List<TWindow>();
                }

                PruneClosedWindowsLocked();
                return windows.Values.ToList();
            }
        }

        public IEnumerator<KeyValuePair<string, TWindow>> GetEnumerator()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return new List<KeyValuePair<string, TWindow>>().GetEnumerator();
                }

                PruneClosedWindowsLocked();
                return windows.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Runs on the window's Closed event. It removes only the entries that still map to this
        /// same window instance, because keys may have been reassigned since.
        /// </summary>
        private void HandleWindowClosed(string key, TWindow window, EventHandler handler)
        {
            try
            {
                lock (syncRoot)
                {
                    if (handler != null)
                    {
                        try
                        {
                            // The handler removes itself here, so the window releases its
                            // reference to this registry once closed.
                            window.Closed -= handler;
                        }
                        catch
                        {
                        }
                    }

                    closedHandlers.Remove(window);

                    // Matching keys are collected into a list before removal, because a dictionary
                    // cannot be modified while it is enumerated.
                    foreach (string staleKey in windows.Where(entry => ReferenceEquals(entry.Value, window)).Select(entry => entry.Key).ToList())
                    {
                        windows.Remove(staleKey);
                    }
                }
            }
            catch (Exception ex)
            {
                // This runs inside the window's Closed event, so failures are logged rather than
                // thrown into the window's close path.
                AppLogger.Error("WindowRegistryService closed-window cleanup failed.", ex);
            }
        }

        private bool RemoveKeyLocked(string key)
        {
            TWindow existingWindow;
            if (!windows.TryGetValue(key, out existingWindow))
            {
                return false;
            }

            windows.Remove(key);
            // The handler stays while another key still maps to the window; with W under "a" and
            // "b", removing "a" keeps it and removing "b" then detaches it.
            if (!windows.ContainsValue(existingWindow))
            {
                DetachWindowLocked(existingWindow);
            }

            return true;
        }

        private void DetachWindowLocked(TWindow window)
        {
            if (window == null)
            {
                return;
            }

            EventHandler handler;
            if (closedHandlers.TryGetValue(window, out handler))
            {
                try
                {
                    window.Closed -= handler;
                }
                catch
                {
                }

                closedHandlers.Remove(window);
            }
        }

        private void DetachAllLocked()
        {
            // Iterates a copy so that closedHandlers can be cleared afterwards in one step.
            foreach (KeyValuePair<TWindow, EventHandler> entry in closedHandlers.ToList())
            {
                try
                {
                    entry.Key.Closed -= entry.Value;
                }
                catch
                {
                }
            }

            closedHandlers.Clear();
        }

        private void PruneClosedWindowsLocked()
        {
            List<string> keysToRemove = null;

            // Keys are collected first because RemoveKeyLocked changes the dictionary.
            foreach (KeyValuePair<string, TWindow> entry in windows)
            {
                if (!IsUsable(entry.Value))
                {
                    if (keysToRemove == null)
                    {
                        keysToRemove = new List<string>();
                    }

                    keysToRemove.Add(entry.Key);
                }
            }

            if (keysToRemove == null)
            {
                return;
            }

            for (int i = 0; i < keysToRemove.Count; i++)
            {
                RemoveKeyLocked(keysToRemove[i]);
            }
        }

        /// <summary>
        /// A window counts as usable while its dispatcher is not shutting down; any exception from
        /// reading the dispatcher marks it unusable.
        /// </summary>
        private static bool IsUsable(TWindow window)
        {
            if (window == null)
            {
                return false;
            }

            try
            {
                return window.Dispatcher != null &&
                       !window.Dispatcher.HasShutdownStarted &&
                       !window.Dispatcher.HasShutdownFinished;
            }
            catch
            {
                return false;
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                // The flag is set under the lock before detaching, so no setter call can register
                // a window once disposal starts.
                disposed = true;
                DetachAllLocked();
                windows.Clear();
            }
        }
    }
}
