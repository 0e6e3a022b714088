/*
 * Keeps a capped, auto-scrolling public chat list. Add appends to the shared collection, trims the
 * oldest entries beyond the cap, and can queue a scroll to the newest line. The ListBox's inner
 * ScrollViewer is found lazily by walking the visual tree, and its ScrollChanged event keeps
 * userIsNearBottom current, so a reader who has scrolled up is not pulled down.
 * QueueScrollToLatest merges repeated requests into one Background-priority dispatcher call, which
 * acts only if the user is still near the bottom. After Dispose, ScrollChanged is unhooked and
 * later calls return early.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObneBex.Services.Chat
{
    // Owns the public chat ItemsSource contract.
    // Must be constructed and used on the UI dispatcher.
    internal sealed class PublicChatListController : IDisposable
    {
        private readonly ObservableCollection<MainWindow.ChatLineItem> messages;
        /// <summary>
        /// At least 1 after the constructor's clamp, so a value of 0 or below still keeps the
        /// newest message.
        /// </summary>
        private readonly int maximumMessages;
        private readonly Dispatcher dispatcher;
        private readonly ListBox list;
        private readonly double nearBottomThresholdPixels;

        /// <summary>
        /// Cached and reused while loaded; scrollViewerHooked records whether ScrollChanged is
        /// attached, so detaching unsubscribes exactly once.
        /// </summary>
        private ScrollViewer scrollViewer;
        private bool scrollViewerHooked;
        /// <summary>
        /// True while one scroll callback is queued; further requests are merged into it.
        /// </summary>
        private bool scrollRequestPending;
        private bool disposed;

        // Start at the bottom until ScrollChanged shows the user has
        // moved away from the latest message.
        private bool userIsNearBottom = true;

        internal PublicChatListController(
            ObservableCollection<MainWindow.ChatLineItem> messages,
            int maximumMessages,
            Dispatcher dispatcher,
            ListBox list,
            double nearBottomThresholdPixels)
        {
            if (messages == null) throw new ArgumentNullException("messages");
            if (dispatcher == null) throw new ArgumentNullException("dispatcher");
            this.messages = messages;
            // Example: maximumMessages of 0 or -5 becomes 1. A negative threshold becomes 0 on the
            // next line.
            this.maximumMessages = Math.Max(1, maximumMessages);
            this.dispatcher = dispatcher;
            this.list = list;
            this.nearBottomThresholdPixels = Math.Max(0, nearBottomThresholdPixels);
        }

        internal void EnsureBinding()
        {
            // Do not replace an existing ItemsSource; only bind when none is set.
            if (disposed || list == null) return;
            if (list.ItemsSource == null) list.ItemsSource = messages;
        }

        /// <summary>
        /// Hooks ScrollChanged as soon as the template has produced a ScrollViewer. Before that the
        /// search finds nothing and a later call retries.
        /// </summary>
        internal void EnsureScrollViewerAttached()
        {
            if (disposed) return;
            GetScrollViewer();
        }

        // True if the user was already at the bottom before appending, or if the
        // chat has not been measured yet. This preserves reading position when
        // the user is reviewing older messages.
        internal bool IsNearBottom()
        {
            // An empty list, a missing ListBox or a viewer that is not built yet all count as
            // being at the bottom.
            if (disposed || list == null || messages.Count == 0) return true;
            ScrollViewer viewer = GetScrollViewer();
            if (viewer == null) return true;
            // Reads the live offsets instead of relying on the last ScrollChanged, which is
            // ignored while a scroll is pending.
            userIsNearBottom = IsNearBottom(viewer);
            return userIsNearBottom;
        }

        internal void Add(MainWindow.ChatLineItem item, bool requestAutoScroll)
        {
            if (disposed || item == null) return;
            EnsureBinding();
            messages.Add(item);
            // The trim runs after the add, so the count is back at the cap when Add returns.
            // Example: with a cap of 500, the 501st add removes index 0.
            TrimToLimit();
            if (requestAutoScroll)
            {
                // Forcing the flag lets the caller's choice win even if the user had scrolled up.
                userIsNearBottom = true;
                QueueScrollToLatest();
            }
        }

        internal void Clear()
        {
            if (disposed) return;
            // Keep the binding; clearing the collection is enough.
            messages.Clear();
            // An emptied list counts as at the bottom, so the next message scrolls.
            userIsNearBottom = true;
        }

        internal void QueueScrollToLatest()
        {
            // Several adds in one burst cost one scroll, because the callback scrolls to whatever
            // item is last when it runs.
            if (disposed || scrollRequestPending) return;
            scrollRequestPending = true;
            // Background priority is below layout and render, so the callback runs after the new
            // items are measured.
            dispatcher.BeginInvoke(new Action(delegate
            {
                // Cleared first, so a new request can queue even when this one returns early or
                // throws.
                scrollRequestPending = false;
                if (disposed || list == null || messages.Count == 0 || !userIsNearBottom) return;
                try
                {
                    ScrollViewer viewer = GetScrollViewer();
                    // Scroll the newest item into view first, then also move
                    // the viewport to its end.
                    list.ScrollIntoView(messages[messages.Count - 1]);
                    if (viewer != null)
                    {
                        viewer.ScrollToEnd();
                        userIsNearBottom = true;
                    }
                }
                catch (Exception ex) { AppLogger.Error("Public chat scroll-to-latest failed.", ex); }
            }), DispatcherPriority.Background);
        }

        private ScrollViewer GetScrollViewer()
        {
            if (disposed) return null;
            // An unloaded viewer, for example after a template change, is unhooked and searched
            // for again.
            if (scrollViewer != null && scrollViewer.IsLoaded) return scrollViewer;
            DetachScrollViewer();
            if (list == null) return null;
            scrollViewer = FindVisualChild<ScrollViewer>(list);
            if (scrollViewer != null)
            {
                scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
                scrollViewerHooked = true;
                // Seeds the flag from the viewer's current offsets when it is first hooked.
                userIsNearBottom = IsNearBottom(scrollViewer);
            }
            return scrollViewer;
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Ignored while a scroll is queued. Added items raise ScrollableHeight before the
            // scroll runs, and reading offsets then would wrongly report the user as scrolled up.
            if (disposed || scrollRequestPending) return;
            ScrollViewer viewer = sender as ScrollViewer;
            if (viewer != null) userIsNearBottom = IsNearBottom(viewer);
        }

        /// <summary>
        /// Example: ScrollableHeight 1000 with a threshold of 40 counts any offset of 960 or more;
        /// content that does not scroll always counts.
        /// </summary>
        private bool IsNearBottom(ScrollViewer viewer)
        {
            return viewer == null
                || viewer.ScrollableHeight <= 0
                || viewer.VerticalOffset >= viewer.ScrollableHeight - nearBottomThresholdPixels;
        }

        private void TrimToLimit()
        {
            while (messages.Count > maximumMessages) messages.RemoveAt(0);
        }

        private void DetachScrollViewer()
        {
            if (scrollViewer != null && scrollViewerHooked)
                scrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
            scrollViewer = null;
            scrollViewerHooked = false;
        }

        /// <summary>
        /// Searches depth-first, testing each child before descending into it, and returns the
        /// first ScrollViewer found.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                T typed = child as T;
                if (typed != null) return typed;
                T nested = FindVisualChild<T>(child);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Leaves the messages and ItemsSource untouched; only the ScrollChanged hook is released.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            DetachScrollViewer();
        }
    }
}
