/*
 * Fills in missing UI Automation names and help text for common WPF controls as they load, and
 * offers helpers that set these values explicitly. Initialize installs one class-level Loaded
 * handler per control type. Windows, context menus and menu items are handled inside the Loaded
 * event itself. Every other loaded control goes into a static queue that is drained in small
 * slices at ContextIdle priority on a dispatcher. A missing name is taken from the control's own
 * text, then its tooltip, then a fixed fallback. Names and help text are written only where none
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObneBex.Services
{
    internal static class DynamicAccessibilityService
    {
        /// <summary>
        /// Upper bound on elements handled in one pass; with 60 queued elements at least three
        /// passes run (24, 24, 12), more if the time budget ends a pass early.
        /// </summary>
        private const int DeferredMetadataSliceLimit = 24;
        /// <summary>
        /// Per-pass time budget; it is checked before each element, so one slow element can carry a
        /// pass past it.
        /// </summary>
        private const int DeferredMetadataSliceBudgetMilliseconds = 2;
        /// <summary>
        /// Elements waiting for deferred metadata, in Loaded order.
        /// </summary>
        private static readonly Queue<FrameworkElement> deferredMetadataQueue = new Queue<FrameworkElement>();
        /// <summary>
        /// Mirror of the queue that skips an element loading again while it still waits; entries
        /// are removed on dequeue, so a later Loaded can queue the element again.
        /// </summary>
        private static readonly HashSet<FrameworkElement> deferredMetadataQueuedElements = new HashSet<FrameworkElement>();
        private static bool initialized;
        /// <summary>
        /// True while a ProcessDeferredMetadataQueue call is posted and not yet run, so a burst of
        /// Loaded events schedules a single pass.
        /// </summary>
        private static bool deferredMetadataPassScheduled;

        /// <summary>
        /// Only controls that load after this call are handled, since the Loaded event has already
        /// fired for earlier ones; later calls return at once.
        /// </summary>
        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            // Class handlers also fire for subclasses of each listed type, so derived controls are
            // treated the same way.
            RegisterForType(typeof(Window));
            RegisterForType(typeof(ContextMenu));
            RegisterForType(typeof(MenuItem));
            RegisterForType(typeof(Button));
            RegisterForType(typeof(CheckBox));
            RegisterForType(typeof(RadioButton));
            RegisterForType(typeof(ComboBox));
            RegisterForType(typeof(PasswordBox));
            RegisterForType(typeof(TextBox));
            RegisterForType(typeof(ListBox));
        }

        /// <summary>
        /// Overwrites whatever name or help text is present; a null or whitespace argument leaves
        /// that property untouched rather than clearing it. Only surrounding whitespace is trimmed,
        /// and underscores are kept.
        /// </summary>
        public static void Configure(DependencyObject element, string accessibleName, string helpText = null)
        {
            if (element == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(accessibleName))
            {
                AutomationProperties.SetName(element, accessibleName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(helpText))
            {
                AutomationProperties.SetHelpText(element, helpText.Trim());
            }
        }

        /// <summary>
        /// Assertive maps to AutomationLiveSetting.Assertive and false to Polite; the live setting
        /// is applied even when accessibleName is empty and no name is set.
        /// </summary>
        public static void ConfigureLiveRegion(FrameworkElement element, string accessibleName, bool assertive)
        {
            if (element == null)
            {
                return;
            }

            Configure(element, accessibleName);
            AutomationProperties.SetLiveSetting(element, assertive ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
        }

        private static void RegisterForType(Type type)
        {
            // The final true is handledEventsToo, so the handler still runs when another handler
            // has already marked Loaded as handled.
            EventManager.RegisterClassHandler(
                type,
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnFrameworkElementLoaded),
                true);
        }

        private static void OnFrameworkElementLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element))
            {
                return;
            }

            if (element is Window || element is ContextMenu || element is MenuItem)
            {
                TryApplyMissingMetadata(element);
                return;
            }

            QueueDeferredMetadata(element);
        }

        private static void QueueDeferredMetadata(FrameworkElement element)
        {
            if (element == null)
            {
                return;
            }

            // HashSet.Add returns false for an element that is already waiting, so a control
            // loaded twice before the pass runs is processed once.
            if (!deferredMetadataQueuedElements.Add(element))
            {
                return;
            }

            deferredMetadataQueue.Enqueue(element);
            if (deferredMetadataPassScheduled)
            {
                return;
            }

            // The pass is posted to the dispatcher of the element that triggered it; ContextIdle
            // runs after pending input, layout and render work.
            deferredMetadataPassScheduled = true;
            try
            {
                element.Dispatcher.BeginInvoke(
                    new Action(ProcessDeferredMetadataQueue),
                    DispatcherPriority.ContextIdle);
            }
            catch (Exception ex)
            {
                // Clearing the flag lets the next queued element try scheduling again; the element
                // just enqueued stays in the queue until then.
                deferredMetadataPassScheduled = false;
                AppLogger.Error("Dynamic accessibility metadata scheduling failed.", ex);
            }
        }

        private static void ProcessDeferredMetadataQueue()
        {
            // Cleared on entry and set again below only if elements remain and a continuation is
            // posted.
            deferredMetadataPassScheduled = false;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // A pass stops at whichever comes first: an empty queue, 24 elements or 2 ms elapsed.
            for (var processed = 0;
                 deferredMetadataQueue.Count > 0
                 && processed < DeferredMetadataSliceLimit
                 && stopwatch.ElapsedMilliseconds < DeferredMetadataSliceBudgetMilliseconds;
                 processed++)
            {
                var element = deferredMetadataQueue.Dequeue();
                if (element != null)
                {
                    // Removed from the set before the IsLoaded check, so an element that unloaded
                    // while waiting is dropped and can be queued again if it loads later.
                    deferredMetadataQueuedElements.Remove(element);
                }

                if (element != null && element.IsLoaded)
                {
                    TryApplyMissingMetadata(element);
                }
            }

            if (deferredMetadataQueue.Count == 0)
            {
                return;
            }

            // The continuation runs on the dispatcher of the next waiting element; if that is
            // missing or shutting down, the whole queue is discarded, elements from any other
            // dispatcher included.
            var continuationTarget = deferredMetadataQueue.Peek();
            if (continuationTarget == null
                || continuationTarget.Dispatcher == null
                || continuationTarget.Dispatcher.HasShutdownStarted)
            {
                deferredMetadataQueue.Clear();
                deferredMetadataQueuedElements.Clear();
                return;
            }

            deferredMetadataPassScheduled = true;
            try
            {
                continuationTarget.Dispatcher.BeginInvoke(
                    new Action(ProcessDeferredMetadataQueue),
                    DispatcherPriority.ContextIdle);
            }
            catch (Exception ex)
            {
                deferredMetadataPassScheduled = false;
                AppLogger.Error("Dynamic accessibility metadata continuation failed.", ex);
            }
        }

        /// <summary>
        /// One failing element is logged without ending the current pass or the Loaded event.
        /// </summary>
        private static void TryApplyMissingMetadata(FrameworkElement element)
        {
            if (element == null)
            {
                return;
            }

            try
            {
                ApplyMissingMetadata(element);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Dynamic accessibility metadata application failed.", ex);
            }
        }

        /// <summary>
        /// The tooltip is both a name candidate and the help text. Example: a Button with Content
        /// "_Save", ToolTip "Save the file" and no name ends with Name "Save" and HelpText "Save
        /// the file".
        /// </summary>
        private static void ApplyMissingMetadata(FrameworkElement element)
        {
            var currentName = AutomationProperties.GetName(element);
            var tooltipText = GetTooltipText(element);

            if (string.IsNullOrWhiteSpace(currentName))
            {
                var inferred = InferAccessibleName(element, tooltipText);
                if (!string.IsNullOrWhiteSpace(inferred))
                {
                    AutomationProperties.SetName(element, inferred);
                }
            }

            var currentHelp = AutomationProperties.GetHelpText(element);
            if (string.IsNullOrWhiteSpace(currentHelp) && !string.IsNullOrWhiteSpace(tooltipText))
            {
                AutomationProperties.SetHelpText(element, tooltipText);
            }

            // Continue lets Tab and Ctrl+Tab move focus through and out of nested containers
            // across the window.
            if (element is Window window)
            {
                KeyboardNavigation.SetTabNavigation(window, KeyboardNavigationMode.Continue);
                KeyboardNavigation.SetControlTabNavigation(window, KeyboardNavigationMode.Continue);
                return;
            }

            // Cycle makes Tab wrap around inside the open menu.
            if (element is ContextMenu contextMenu)
            {
                KeyboardNavigation.SetTabNavigation(contextMenu, KeyboardNavigationMode.Cycle);
                return;
            }

            if (element is MenuItem menuItem)
            {
                AutomationProperties.SetIsRequiredForForm(menuItem, false);
            }
        }

        /// <summary>
        /// Each branch tries the control's own text, then the tooltip, then a fixed fallback, so
        /// every registered type except ContextMenu always yields a name; ContextMenu falls through
        /// to null and gets no inferred name.
        /// </summary>
        private static string InferAccessibleName(FrameworkElement element, string tooltipText)
        {
            if (element is Window window)
            {
                return FirstNonEmpty(window.Title, tooltipText, "Reapers Chat Zone window");
            }

            if (element is MenuItem menuItem)
            {
                return FirstNonEmpty(ExtractText(menuItem.Header), tooltipText, "Menu option");
            }

            if (element is Button button)
            {
                return FirstNonEmpty(ExtractText(button.Content), tooltipText, "Action button");
            }

            if (element is CheckBox checkBox)
            {
                return FirstNonEmpty(ExtractText(checkBox.Content), tooltipText, "Option");
            }

            if (element is RadioButton radioButton)
            {
                return FirstNonEmpty(ExtractText(radioButton.Content), tooltipText, "Choice");
            }

            // Input-style controls are named from their Tag when it holds text.
            if (element is ComboBox comboBox)
            {
                return FirstNonEmpty(ExtractText(comboBox.Tag), tooltipText, "Options list");
            }

            if (element is PasswordBox passwordBox)
            {
                return FirstNonEmpty(ExtractText(passwordBox.Tag), tooltipText, "Password");
            }

            if (element is TextBox textBox)
            {
                return FirstNonEmpty(ExtractText(textBox.Tag), tooltipText, "Text input");
            }

            if (element is ListBox listBox)
            {
                return FirstNonEmpty(ExtractText(listBox.Tag), tooltipText, "Items list");
            }

            return null;
        }

        private static string GetTooltipText(FrameworkElement element)
        {
            // ExtractText handles a plain string tooltip and unwraps a ToolTip through its
            // Content.
            var tooltip = ToolTipService.GetToolTip(element);
            return ExtractText(tooltip);
        }

        /// <summary>
        /// Returns normalized text for a string, TextBlock or AccessText and recurses into a
        /// ContentControl's Content, so a Label holding a TextBlock yields that block's text.
        /// Panels, images and whitespace-only strings give null. The Content != value test only
        /// guards against a control that is its own content.
        /// </summary>
        private static string ExtractText(object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is string text && !string.IsNullOrWhiteSpace(text))
            {
                return Normalize(text);
            }

            if (value is TextBlock textBlock)
            {
                return Normalize(textBlock.Text);
            }

            if (value is AccessText accessText)
            {
                return Normalize(accessText.Text);
            }

            if (value is ContentControl contentControl && contentControl.Content != value)
            {
                return ExtractText(contentControl.Content);
            }

            return null;
        }

        /// <summary>
        /// Returns the first argument that has visible characters, normalized; null when all are
        /// null or whitespace.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return Normalize(value);
                }
            }

            return null;
        }

        /// <summary>
        /// Every underscore is removed, not only the access-key marker, before trimming: "_Open
        /// file" becomes "Open file" and "my_file" becomes "myfile"; whitespace-only input becomes
        /// null.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Replace("_", string.Empty).Trim();
        }
    }
}
