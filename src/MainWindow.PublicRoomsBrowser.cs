/*
 * Opens the public rooms browser, either by bringing back an already loaded window or by building
 * a new one from designer data. Reopening retries script loading, restarts the live population
 * timer and refreshes room counts, using cached counts when it can. A new window first has to
 * claim the single active session. It then wires its search box, category buttons and action
 * buttons, and builds the room directory in small dispatcher slices so the window stays
 * responsive. Closing the window clears the shared header and most-populated fields and ends the
 * session by the generation number claimed at open. Solo Play PC activation is guarded by a busy
 * flag and retried once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using ObneBex.Windows.DesignerEditable;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs in one of two paths: reuse the existing loaded window and return, or build and wire
        /// a new window. Fields such as publicRoomsWindow, the live population timer and the
        /// most-populated controls are shared between both paths.
        /// </summary>
        public async void ShowPublicRoomsWindow()
        {
            PlayButtonClickSound();
            ConfigurePublicRoomsWindowLifecycle();
            if (publicRoomsWindow != null && publicRoomsWindow.IsLoaded)
            {
                // If the script did not load, it is retried once with false; when that also fails,
                // the window is left as it is and no refresh happens.
                if (!publicRoomsWindowLoaded) publicRoomsWindowLoaded = EnsurePublicRoomsScriptLoaded(false);
                if (!publicRoomsWindowLoaded) return;
                if (!publicRoomsWindow.IsVisible) publicRoomsWindow.Show();
                publicRoomsWindow.WindowState = WindowState.Normal;
                if (publicRoomsLivePopulationTimer != null) publicRoomsLivePopulationTimer.Start();
                publicRoomsWindow.Activate();
                publicRoomsWindow.Focus();
                // Cached counts are tried first, and the awaited network refresh runs only when
                // TryReuseCachedPublicRoomCounts returns false.
                if (TryReuseCachedPublicRoomCounts(true)) return;
                await RefreshPublicRoomsWindowPopulationCountsAsync(false);
                return;
            }

            DesignerEditableWindowData packageData = DesignerEditableWindowData.Load(this);
            DesignerEditablePopup roomsDesignData = packageData.FindByType("PublicRoomsWindow");
            // Without the PublicRoomsWindow design entry no window is created; the user sees a
            // message and nothing else changes.
            if (roomsDesignData == null) { RczMessageBox.Show("PublicRoomsWindow.cs is missing or failed to load."); return; }

            // When the package reports itself as a running visible package, the menu is shown
            // instead and no rooms window is built.
            if (packageData.IsRunningVisiblePackage) { ShowMenu(); return; }

            DesignerEditableWindowData loadedData = packageData.Merge(roomsDesignData);

            PublicRoomsDesignerWindow roomsWindow = new PublicRoomsDesignerWindow();
            // publicRoomsWindow points at the new window before the session claim. If the claim
            // fails, that window is closed before anything is wired to it.
            publicRoomsWindow = roomsWindow;
            // The generation returned here is captured by the Closed handler and passed to
            // EndPublicRoomsWindowSession, so the end call names this exact session.
            bool ownsPublicRoomsWindowSession = TryBeginPublicRoomsWindowSession(roomsWindow, out int publicRoomsWindowGeneration);
            if (!ownsPublicRoomsWindowSession)
            {
                AppLogger.Warn("Public Rooms directory did not become the only active UI instance; closing this duplicate window.");
                roomsWindow.Close();
                return;
            }
            roomsWindow.RceDesignerData = loadedData;
            roomsWindow.RceRunAppNavigationButtons = "PublicRooms";
            roomsWindow.Owner = this;
            roomsWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            PositionPublicRoomsWindowOnSameMonitor(roomsWindow);
            // A size of 100 or less falls back to the default: for example, a width of 0 becomes
            // 620, while a width of 800 is kept.
            roomsWindow.Width = roomsWindow.Width > 100 ? roomsWindow.Width : 620;
            roomsWindow.Height = roomsWindow.Height > 100 ? roomsWindow.Height : 650;
            roomsWindow.ResizeMode = ShouldMakePublicRoomsManuallyResizable(roomsDesignData) ? ResizeMode.CanResize : ResizeMode.NoResize;
            roomsWindow.RceProtectDesignerRoot = true;

            // Each control is looked up with FindName first, then by a name or text search.
            // privateChatButton has no fallback, so any of these can be null, and every later use
            // checks for that.
            StackPanel roomsPanel = (roomsWindow.FindName("RoomsPanel") as StackPanel) ?? FindPanelByName(roomsWindow, "RoomsPanel");
            Button closeButton = (roomsWindow.FindName("RoomsCloseButton") as Button) ?? FindButtonByText(roomsWindow, "X");
            Button privateChatButton = (roomsWindow.FindName("PrivateChatRoomButton") as Button);
            TextBox roomSearchBox = (roomsWindow.FindName("RoomSearchBox") as TextBox) ?? FindTextBoxByName(roomsWindow, "RoomSearchBox");
            // This captured local is shared by the filter lambda, the category callback and the
            // build slices. A category click therefore changes what all of them filter by.
            string selectedPublicRoomCategory = "ALL ROOMS";
            Action refreshPublicRoomFilter = () => ApplyPublicRoomBrowserFilter(roomsPanel, roomSearchBox == null ? "" : roomSearchBox.Text, selectedPublicRoomCategory);
            // The list is declared before it is assigned so that the callback lambda can capture
            // it. When a button is clicked, the callback sees the list that
            // WirePublicRoomCategoryButtons returned.
            List<Button> categoryButtons = null;
            categoryButtons = WirePublicRoomCategoryButtons(roomsWindow, (category, button) =>
            {
                selectedPublicRoomCategory = category;
                HighlightPublicRoomCategoryButton(categoryButtons, button);
                refreshPublicRoomFilter();
            });

            // Solo Play PC is an access scope, not a config room and not a call type.
            // The Configuration Designer hides its row by default; enabling it makes this button appear.
            Button soloPlayButton = (FindButtonByText(roomsWindow, "Solo Play PC") ?? FindButtonByText(roomsWindow, "Solo PC"))
                                    ?? FindButtonByContentText(roomsWindow, "PC / SOLO PLAY", "PC/SOLO PLAY", "SOLO PLAY PC", "SOLO PLAY");

            for (int i = 0; i < loadedData.Items.Count; i++)
            {
                DesignerEditableRenderedItem rendered = loadedData.Items[i];
                // Only rendered items whose element is a FrameworkElement get hover wiring. Each
                // gets its own item type, open room and call type, plus the shared close, panel
                // and private chat controls.
                if (rendered.Element is FrameworkElement element)
                {
                    AttachPublicRoomsHover(element, rendered.Item.ItemType, rendered.Item.OpenRoom, rendered.Item.CallType, closeButton, roomsPanel, privateChatButton);
                }
            }

            // This flag limits the awaited population refresh to at most one start per window,
            // even if ContentRendered fires again. Cached counts are still checked on every
            // firing.
            bool initialPopulationRefreshStarted = false;
            roomsWindow.ContentRendered += async (sender, e) =>
            {
                // An empty search box reapplies the filter, so that the selected category alone
                // decides which rows are shown.
                if (string.IsNullOrWhiteSpace(roomSearchBox == null ? "" : roomSearchBox.Text)) refreshPublicRoomFilter();
                if (TryReuseCachedPublicRoomCounts(false)) return;
                if (!initialPopulationRefreshStarted)
                {
                    initialPopulationRefreshStarted = true;
                    await RefreshPublicRoomsWindowPopulationCountsAsync(false);
                }
            };
            if (roomsPanel != null)
            {
                // The returned queue holds one build action per directory step, and these actions
                // are drained over several dispatcher passes below.
                System.Collections.Generic.Queue<Action> publicRoomDirectoryBuildQueue = BeginPublicRoomDirectoryOpen(roomsPanel);
                Action processPublicRoomDirectoryBuildSlice = null;
                // The lambda is assigned after its variable is declared as null so that it can
                // reschedule itself by name.
                processPublicRoomDirectoryBuildSlice = () =>
                {
                    // The dispatcher also wakes after the window closes; skip that stale work.
                    if (!roomsWindow.IsVisible)
                    {
                        return;
                    }

                    // A slice runs at most 4 steps and stops early once 3 ms have passed. For
                    // example, with 2 ms steps, the first step ends at 2 ms (under 3), the second
                    // runs and ends at 4 ms, and the slice stops after two steps. Null steps are
                    // dequeued and still counted.
                    Stopwatch sliceWatch = Stopwatch.StartNew();
                    int built = 0;
                    while (publicRoomDirectoryBuildQueue.Count > 0 &&
                           built < 4 &&
                           sliceWatch.ElapsedMilliseconds < 3)
                    {
                        Action buildStep = publicRoomDirectoryBuildQueue.Dequeue();
                        if (buildStep != null) buildStep();
                        built++;
                    }

                    // The filter is reapplied after each slice so newly built rows follow an
                    // active search or category; a missing roomSearchBox counts as an empty search.
                    if (!string.IsNullOrWhiteSpace(roomSearchBox == null ? "" : roomSearchBox.Text) ||
                        !string.Equals(selectedPublicRoomCategory, "ALL ROOMS", StringComparison.OrdinalIgnoreCase))
                    {
                        ApplyPublicRoomBrowserFilter(roomsPanel, roomSearchBox == null ? "" : roomSearchBox.Text, selectedPublicRoomCategory);
                    }

                    // Remaining work is queued at Background priority, so input and rendering are
                    // handled between slices. The count text blocks are updated only after the
                    // slice that empties the queue.
                    if (publicRoomDirectoryBuildQueue.Count > 0)
                    {
                        roomsWindow.Dispatcher.BeginInvoke(processPublicRoomDirectoryBuildSlice, DispatcherPriority.Background);
                    }
                    else
                    {
                        UpdatePublicRoomCountTextBlocks();
                    }
                };

                roomsWindow.Dispatcher.BeginInvoke(processPublicRoomDirectoryBuildSlice, DispatcherPriority.Background);
            }
            if (roomSearchBox != null)
            {
                // Each keystroke reruns the filter with the current text and the captured
                // category.
                roomSearchBox.TextChanged += (sender, e) =>
                {
                    refreshPublicRoomFilter();
                };
            }

            if (closeButton != null)
            {
                closeButton.Click += (sender, e) =>
                {
                    PlayButtonClickSound();
                    roomsWindow.Close();
                };
            }

            if (privateChatButton != null)
            {
                // The rooms window is closed, and its Closed handler runs, before the private chat
                // setup is awaited.
                privateChatButton.Click += async (sender, e) =>
                {
                    PlayButtonClickSound();
                    roomsWindow.Close();
                    await ShowPrivateChatSetupWindow();
                };
            }

            // This field is wired only if it is already set at this point. The Closed handler
            // later sets it to null.
            if (publicRoomsMostPopulatedButton != null)
            {
                publicRoomsMostPopulatedButton.Click += async (sender, e) =>
                {
                    // The room name is read when the button is clicked, not when it is wired, so
                    // it follows the latest count refresh; an empty name does nothing.
                    string roomName = publicRoomsMostPopulatedRoomName;
                    if (string.IsNullOrWhiteSpace(roomName)) return;
                    // TryBeginPublicRoomJoin lets only one join run at a time. A second click
                    // during a join shows a status message and returns before the click sound.
                    if (!TryBeginPublicRoomJoin(roomName))
                    {
                        SetPublicRoomsRefreshState(true, "A room join is already in progress.");
                        return;
                    }
                    PlayButtonClickSound();
                    SetPublicRoomsRefreshState(true, "Joining " + roomName + "...");
                    bool joined = await SwitchToPublicRoom(roomName);
                    // A successful join closes the browser. A failed join reports the attempt as
                    // finished only while the window is still visible.
                    if (joined)
                    {
                        roomsWindow.Close();
                    }
                    else if (roomsWindow.IsVisible)
                    {
                        CompletePublicRoomJoinAttempt("Join was not started. Select a room to try again.");
                    }
                };
            }

            if (soloPlayButton != null)
            {
                soloPlayButton.Click += (sender, e) =>
                {
                    PlayButtonClickSound();
                    PromptAndUseSoloPlayPcRoom();
                };
            }

            if (roomSearchBox != null)
            {
                // The callback given here reapplies the filter with the live search text and
                // category, and does nothing when no rooms panel was found.
                ConfigurePublicRoomSearchBox(roomsWindow, roomSearchBox, () => { if (roomsPanel != null) ApplyPublicRoomBrowserFilter(roomsPanel, roomSearchBox.Text, selectedPublicRoomCategory); });
            }


            // Closing stops the population timer, drops the references to this window's header and
            // most-populated controls, resets the room name to an empty string, and then ends the
            // session claimed at open.
            roomsWindow.Closed += (sender, e) =>
            {
                if (publicRoomsLivePopulationTimer != null) publicRoomsLivePopulationTimer.Stop();
                publicRoomsHeaderPopulationText = null;
                publicRoomsHeaderRoomCountText = null;
                publicRoomsMostPopulatedNameText = null;
                publicRoomsMostPopulatedCountText = null;
                publicRoomsMostPopulatedDescriptionText = null;
                publicRoomsMostPopulatedButton = null;
                publicRoomsMostPopulatedRoomName = "";
                EndPublicRoomsWindowSession(publicRoomsWindowGeneration);
            };
            roomsWindow.Show();
        }

        /// <summary>
        /// The busy flag turns away clicks that arrive while an activation is running, and the
        /// finally block clears it. Activation is tried with false first; it is tried again with
        /// true only if the first try failed and the current room is not already
        /// PC_PUBLIC_ROOM_KEY.
        /// </summary>
        private async void PromptAndUseSoloPlayPcRoom()
        {
            try
            {
                if (soloPlayPcButtonBusy)
                    return;

                soloPlayPcButtonBusy = true;

                bool activatedImmediately = await PromptAndActivateSoloPlayPcRoomAsync(false);
                if (activatedImmediately)
                    return;

                if (currentPublicRoom == PC_PUBLIC_ROOM_KEY)
                    return;

                bool activatedAfterLeavingPrivateChat =
                    await PromptAndActivateSoloPlayPcRoomAsync(true);

                // The fallback message is written only if the second try also fails, no LastError
                // is set and the error text block exists.
                if (!activatedAfterLeavingPrivateChat && LastError == "" && ErrorMessageText != null)
                    ErrorMessageText.Text = "Solo Play PC stayed off. Your normal room was not changed.";
            }
            finally
            {
                soloPlayPcButtonBusy = false;
            }
        }
    }
}
