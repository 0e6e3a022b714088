/*
 * Lays out a paged grid of camera tiles in which the local user's tile comes first on every page
 * and remote participants fill the remaining slots. RebuildAndRender parses participant rows into
 * an ordered remote list (pinned first, then speaking, then everyone else), caps it by a user
 * limit, picks a page and calls Render. Render asks GetEffectiveTileSlots how many tiles fit,
 * which depends on the grid's actual pixel size and the chosen tile mode. It then slices the
 * remote list for the current page, shapes the UniformGrid and fills it through the caller's tile
 * factory. The navigation methods move the page index and re-render, and the four buttons are
 * enabled only when not busy and the move is possible.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObneBex.Services.Camera.Window
{
    internal sealed class ConferenceCameraPagingController
    {
        /// <summary>
        /// Remote participants in display order. The local user is never stored here, and names are
        /// kept unique ignoring case.
        /// </summary>
        private readonly List<string> remoteUsers = new List<string>();
        private readonly Func<string, Border> tileFactory;
        private readonly Action beforeRender;
        private readonly Action afterRender;
        private readonly UniformGrid tileGrid;
        private readonly TextBlock pageText;
        private readonly Button firstButton;
        private readonly Button previousButton;
        private readonly Button nextButton;
        private readonly Button lastButton;
        /// <summary>
        /// Zero-based page index; CurrentPageNumber exposes it one-based.
        /// </summary>
        private int currentPage;
        /// <summary>
        /// Zero means automatic sizing; otherwise it is one of 6, 9, 12, 16 or 25 total tiles,
        /// local tile included.
        /// </summary>
        private int tileCountMode;
        private bool busy;
        /// <summary>
        /// Guards Render against re-entry, for example when beforeRender or the tile factory
        /// triggers another render.
        /// </summary>
        private bool rendering;
        private string localUserDisplayName = "You (You)";
        /// <summary>
        /// Total participant cap including the local user; RebuildAndRender clamps it to 1..100.
        /// </summary>
        private int maximumUsers = 25;
        private bool autoFollowSpeaker = true;

        public ConferenceCameraPagingController(
            UniformGrid tileGrid,
            TextBlock pageText,
            Button firstButton,
            Button previousButton,
            Button nextButton,
            Button lastButton,
            Func<string, Border> tileFactory,
            Action beforeRender,
            Action afterRender)
        {
            this.tileGrid = tileGrid;
            this.pageText = pageText;
            this.firstButton = firstButton;
            this.previousButton = previousButton;
            this.nextButton = nextButton;
            this.lastButton = lastButton;
            this.tileFactory = tileFactory;
            this.beforeRender = beforeRender;
            this.afterRender = afterRender;
        }

        public bool CanShowPrevious { get { return currentPage > 0; } }
        public bool CanShowNext { get { return currentPage < GetPageCount() - 1; } }
        public int CurrentPageNumber { get { return currentPage + 1; } }
        public int PageCount { get { return GetPageCount(); } }
        public int TileCountMode { get { return tileCountMode; } }
        public int EffectiveTileCount { get { return GetEffectiveTileSlots(); } }
        public bool AutoFollowSpeaker { get { return autoFollowSpeaker; } }

        public void SetAutoFollowSpeaker(bool enabled)
        {
            autoFollowSpeaker = enabled;
        }

        /// <summary>
        /// Unsupported values fall back to automatic mode, so 10 becomes 0. Setting the current
        /// mode again returns without rendering.
        /// </summary>
        public void SetTileCountMode(int totalSlots)
        {
            switch (totalSlots)
            {
                case 0:
                case 6:
                case 9:
                case 12:
                case 16:
                case 25:
                    break;
                default:
                    totalSlots = 0;
                    break;
            }

            if (tileCountMode == totalSlots)
                return;

            tileCountMode = totalSlots;
            int pageCount = GetPageCount();
            // A different tile count changes the page count, so the current page is clamped to one
            // that still exists.
            if (currentPage >= pageCount)
                currentPage = Math.Max(0, pageCount - 1);
            Render();
        }

        /// <summary>
        /// The remote list is rebuilt from scratch on every call, so the previous order is
        /// discarded.
        /// </summary>
        public void RebuildAndRender(
            string localUser,
            IEnumerable<string> participantRows,
            string pinnedUser,
            string activeSpeaker,
            int maximumUsers,
            bool busy)
        {
            this.maximumUsers = Math.Max(1, Math.Min(100, maximumUsers));
            this.busy = busy;
            remoteUsers.Clear();

            string local = NormalizeParticipantName(localUser);
            // NormalizeParticipantName has already stripped any " (You)" suffix, so it appears
            // only once here.
            localUserDisplayName = string.IsNullOrWhiteSpace(local) ? "You (You)" : local + " (You)";

            if (participantRows != null)
            {
                List<string> pinnedUsers = new List<string>();
                List<string> speakingUsers = new List<string>();
                List<string> otherUsers = new List<string>();
                foreach (string row in participantRows)
                {
                    string participant = NormalizeParticipantName(row);
                    // Skips blank rows, placeholder rows that start with "No active", and the
                    // local user.
                    if (string.IsNullOrWhiteSpace(participant) || IsLocalUser(participant, local))
                        continue;

                    // Pinned if the raw row contains PINNED anywhere or the name matches
                    // pinnedUser. Pinned is tested before speaking, so a pinned speaker lands in
                    // the pinned group.
                    bool isPinned = (row != null && row.IndexOf("PINNED", StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (!string.IsNullOrWhiteSpace(pinnedUser) &&
                         string.Equals(participant, pinnedUser.Trim(), StringComparison.OrdinalIgnoreCase));
                    bool isSpeaking = (row != null && row.IndexOf("SPEAKING", StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (!string.IsNullOrWhiteSpace(activeSpeaker) &&
                         string.Equals(participant, activeSpeaker.Trim(), StringComparison.OrdinalIgnoreCase));

                    if (isPinned)
                        pinnedUsers.Add(participant);
                    else if (isSpeaking)
                        speakingUsers.Add(participant);
                    else
                        otherUsers.Add(participant);
                }

                // Groups are appended in priority order, so when the limit is reached the
                // remaining "other" users are the first to be dropped.
                AddRemoteCandidates(pinnedUsers);
                AddRemoteCandidates(speakingUsers);
                AddRemoteCandidates(otherUsers);
            }

            int pageCount = GetPageCount();
            // Fewer participants can leave the old page index out of range.
            if (currentPage >= pageCount)
                currentPage = Math.Max(0, pageCount - 1);

            string speaker = NormalizeParticipantName(activeSpeaker);
            // Moves to the page that holds the active speaker. This is skipped when auto-follow is
            // off, no speaker is named, or the speaker is the local user.
            if (autoFollowSpeaker && !string.IsNullOrWhiteSpace(speaker) && !IsLocalUser(speaker, local))
            {
                int speakerIndex = IndexOfRemoteUser(speaker);
                if (speakerIndex >= 0)
                {
                    int remoteSlots = Math.Max(1, GetEffectiveTileSlots() - 1);
                    // With 9 slots, 8 remotes fit per page, so speaker index 10 gives page 10 / 8
                    // = 1, the second page.
                    currentPage = Math.Max(0, Math.Min(GetPageCount() - 1, speakerIndex / remoteSlots));
                }
            }

            Render();
        }

        /// <summary>
        /// Only changes button availability; it does not re-render.
        /// </summary>
        public void SetBusy(bool value)
        {
            busy = value;
            UpdateNavigationState();
        }

        public void ShowFirst()
        {
            if (currentPage == 0)
                return;
            currentPage = 0;
            Render();
        }

        public void ShowPrevious()
        {
            if (!CanShowPrevious)
                return;
            currentPage--;
            Render();
        }

        public void ShowNext()
        {
            if (!CanShowNext)
                return;
            currentPage++;
            Render();
        }

        public void ShowLast()
        {
            // Index of the last page, never below zero.
            int pageCount = Math.Max(0, GetPageCount() - 1);
            if (currentPage == pageCount)
                return;
            currentPage = pageCount;
            Render();
        }

        public void Render()
        {
            if (rendering)
                return;

            // With no grid or factory there is nothing to draw, but the buttons and afterRender
            // still run so callers see a consistent state.
            if (tileGrid == null || tileFactory == null)
            {
                UpdateNavigationState();
                if (afterRender != null)
                    afterRender();
                return;
            }

            rendering = true;
            try
            {
                if (beforeRender != null)
                    beforeRender();

                // Tiles are removed and re-added on each render, and AddTileToGrid copes with tile
                // instances the factory hands back again.
                tileGrid.Children.Clear();

                int pageCount = GetPageCount();
                // Clamped again because the viewport capacity may have changed since the page was
                // chosen.
                currentPage = Math.Max(0, Math.Min(currentPage, pageCount - 1));
                int slotCount = GetEffectiveTileSlots();
                int remoteSlots = Math.Max(1, slotCount - 1);
                // With 12 slots, 11 remotes fit per page. For page index 1 and 15 remotes this
                // covers indexes 11..14, giving 4 remote tiles plus the local tile, so 5 visible.
                int startIndex = currentPage * remoteSlots;
                int endExclusive = Math.Min(startIndex + remoteSlots, remoteUsers.Count);
                int visibleTiles = 1 + Math.Max(0, endExclusive - startIndex);

                ApplyGridForVisibleTiles(visibleTiles);
                AddTileToGrid(tileFactory(localUserDisplayName));
                for (int i = startIndex; i < endExclusive; i++)
                    AddTileToGrid(tileFactory(remoteUsers[i]));

                if (pageText != null)
                {
                    int participants = 1 + remoteUsers.Count;
                    // Auto mode shows the current fit. A fixed mode larger than the viewport
                    // allows shows both values, for example "9 FIT / 16 MAX".
                    string capacityText = tileCountMode == 0
                        ? "AUTO ≤ " + slotCount
                        : (slotCount < tileCountMode
                            ? slotCount + " FIT / " + tileCountMode + " MAX"
                            : tileCountMode + " MAX");
                    pageText.Text = "PAGE " + (currentPage + 1) +
                        " / " + pageCount +
                        "  •  " + participants + "/" + maximumUsers + " USERS" +
                        "  •  " + visibleTiles + " VISIBLE" +
                        "  •  " + capacityText;
                }

                UpdateNavigationState();
            }
            finally
            {
                // Resetting the flag in finally means an exception from the tile factory cannot
                // leave Render refusing to run; afterRender also runs in every case.
                rendering = false;
                if (afterRender != null)
                    afterRender();
            }
        }

        /// <summary>
        /// A fixed mode is capped by the viewport. Auto mode picks the smallest step of 6, 9, 12 or
        /// 16 that covers the participant count, also capped by the viewport, and above 16 uses the
        /// full viewport. For example, 11 participants need 12, but a viewport that fits only 9
        /// gives 9.
        /// </summary>
        private int GetEffectiveTileSlots()
        {
            int viewportCapacity = GetViewportTileCapacity();

            if (tileCountMode != 0)
                return Math.Max(1, Math.Min(tileCountMode, viewportCapacity));

            int participants = Math.Max(1, Math.Min(maximumUsers, 1 + remoteUsers.Count));
            if (participants <= 6)
                return Math.Min(viewportCapacity, 6);
            if (participants <= 9)
                return Math.Min(viewportCapacity, 9);
            if (participants <= 12)
                return Math.Min(viewportCapacity, 12);
            if (participants <= 16)
                return Math.Min(viewportCapacity, 16);
            return viewportCapacity;
        }

        private int GetViewportTileCapacity()
        {
            double width = tileGrid == null ? 0 : tileGrid.ActualWidth;
            double height = tileGrid == null ? 0 : tileGrid.ActualHeight;

            // Before the first layout pass the grid can report zero or one pixel. Use the
            // six-visible minimum so the UI never collapses.
            if (width <= 1 || height <= 1)
                return 6;

            // Each threshold needs both dimensions, so a 1000x700 grid gets 16 because its width
            // misses 1080.
            if (width >= 1080 && height >= 690)
                return 25;
            if (width >= 900 && height >= 560)
                return 16;
            if (width >= 760 && height >= 455)
                return 12;
            if (width >= 610 && height >= 355)
                return 9;
            return 6;
        }

        /// <summary>
        /// Picks the first row and column shape from a fixed table that holds the tiles, after
        /// clamping the count to 1..25. For example, 7 tiles get 3x3 and 21 tiles get 5x5.
        /// </summary>
        private void ApplyGridForVisibleTiles(int visibleTiles)
        {
            if (tileGrid == null)
                return;

            visibleTiles = Math.Max(1, Math.Min(25, visibleTiles));
            if (visibleTiles <= 1)
            {
                tileGrid.Columns = 1;
                tileGrid.Rows = 1;
                return;
            }
            if (visibleTiles <= 2)
            {
                tileGrid.Columns = 2;
                tileGrid.Rows = 1;
                return;
            }
            if (visibleTiles <= 4)
            {
                tileGrid.Columns = 2;
                tileGrid.Rows = 2;
                return;
            }
            if (visibleTiles <= 6)
            {
                tileGrid.Columns = 3;
                tileGrid.Rows = 2;
                return;
            }
            if (visibleTiles <= 9)
            {
                tileGrid.Columns = 3;
                tileGrid.Rows = 3;
                return;
            }
            if (visibleTiles <= 12)
            {
                tileGrid.Columns = 4;
                tileGrid.Rows = 3;
                return;
            }
            if (visibleTiles <= 16)
            {
                tileGrid.Columns = 4;
                tileGrid.Rows = 4;
                return;
            }
            if (visibleTiles <= 20)
            {
                tileGrid.Columns = 5;
                tileGrid.Rows = 4;
                return;
            }

            tileGrid.Columns = 5;
            tileGrid.Rows = 5;
        }

        /// <summary>
        /// Ceiling division of remote users by remote slots per page, with at least one page even
        /// when there are no remotes. For example, 17 remotes with 9 slots (8 per page) give 3
        /// pages.
        /// </summary>
        private int GetPageCount()
        {
            int remoteSlots = Math.Max(1, GetEffectiveTileSlots() - 1);
            return Math.Max(1, (remoteUsers.Count + remoteSlots - 1) / remoteSlots);
        }

        private void AddRemoteCandidates(IEnumerable<string> candidates)
        {
            if (candidates == null)
                return;

            // The local user takes one place of the limit, so a limit of 1 admits no remotes.
            int remoteLimit = Math.Max(0, maximumUsers - 1);
            foreach (string candidate in candidates)
            {
                if (remoteUsers.Count >= remoteLimit)
                    return;

                // Blank names and case-insensitive duplicates are skipped.
                if (!string.IsNullOrWhiteSpace(candidate) && !ContainsRemoteUser(candidate))
                    remoteUsers.Add(candidate);
            }
        }

        private void AddTileToGrid(Border tile)
        {
            if (tileGrid == null || tile == null)
                return;

            // A reused tile may still sit in another panel, and an element can have only one
            // parent panel, so it is detached before being added here.
            System.Windows.DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(tile);
            Panel parentPanel = parent as Panel;
            if (parentPanel != null && !ReferenceEquals(parentPanel, tileGrid))
                parentPanel.Children.Remove(tile);

            // Skips a tile that is already present, keeping the grid free of duplicate children.
            if (!tileGrid.Children.Contains(tile))
                tileGrid.Children.Add(tile);
        }

        private void UpdateNavigationState()
        {
            // First and Previous share one condition; Next and Last share another.
            bool canPrevious = !busy && CanShowPrevious;
            bool canNext = !busy && CanShowNext;
            if (firstButton != null) firstButton.IsEnabled = canPrevious;
            if (previousButton != null) previousButton.IsEnabled = canPrevious;
            if (nextButton != null) nextButton.IsEnabled = canNext;
            if (lastButton != null) lastButton.IsEnabled = canNext;
        }

        private int IndexOfRemoteUser(string candidate)
        {
            for (int i = 0; i < remoteUsers.Count; i++)
            {
                // Stored names are trimmed before the case-insensitive comparison.
                if (string.Equals(remoteUsers[i].Trim(), candidate, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private bool ContainsRemoteUser(string candidate)
        {
            return IndexOfRemoteUser(candidate) >= 0;
        }

        private static bool IsLocalUser(string candidate, string localUser)
        {
            return !string.IsNullOrWhiteSpace(localUser) &&
                   string.Equals(candidate.Trim(), localUser.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a display row into a bare name. For example, "Alice  [PINNED]" becomes "Alice",
        /// "Bob (You)" becomes "Bob", and "No active participants" becomes empty.
        /// </summary>
        private static string NormalizeParticipantName(string row)
        {
            if (string.IsNullOrWhiteSpace(row) || row.StartsWith("No active", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            string value = row.Trim();

            int separator = value.IndexOf("  [", StringComparison.Ordinal);
            if (separator >= 0)
                value = value.Substring(0, separator).Trim();

            if (value.EndsWith(" (You)", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(0, value.Length - 6).Trim();

            return value;
        }
    }
}
