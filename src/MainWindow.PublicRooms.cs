/*
 * Builds and maintains the public room directory, joins public rooms, and joins private rooms from
 * the current window. Each room button created by AddPublicRoomButton registers its population
 * TextBlock in publicRoomCountTextBlocks under the room's exact name. Population numbers live in
 * publicRoomCounts. SeedCurrentRoomPopulationFromRoster writes the local roster size into that
 * map, and UpdatePublicRoomCountTextBlocks copies the map onto the tiles and the header summary.
 * Buttons keep "name\ndescription" in Tag, and ApplyPublicRoomBrowserFilter reads that back for
 * search and category filtering. A click goes through SwitchToPublicRoom to JoinPublicRoomAsync.
 * The private-room path uses a generation number to drop work that a newer request has superseded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObneBex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Records the size of the current roster as the population of the room this window is in.
        /// It uses the matching directory key when one exists, so the count lands on a visible
        /// tile. Otherwise it stores the count under the cleaned room name, where it still counts
        /// toward the header total. Exceptions are logged and swallowed.
        /// </summary>
        private void SeedCurrentRoomPopulationFromRoster()
        {
            try
            {
                if (roomUsers == null)
                    return;

                string currentRoom = CleanDisplayText(roomName);
                if (string.IsNullOrWhiteSpace(currentRoom))
                    return;

                // The roster count goes under the directory's own key, not the local name. Tile
                // lookups in UpdatePublicRoomCountTextBlocks use that exact key with no fuzzy
                // matching.
                string directoryKey = ResolvePublicRoomDirectoryKey(currentRoom);
                if (string.IsNullOrWhiteSpace(directoryKey))
                {
                    publicRoomCounts[currentRoom] = roomUsers.Count;
                    return;
                }

                publicRoomCounts[directoryKey] = roomUsers.Count;
            }
            catch (Exception exc)
            {
                AppLogger.Error("SeedCurrentRoomPopulationFromRoster failed.", exc);
            }
        }

        /// <summary>
        /// Maps a room name, as this client knows it, onto a key of publicRoomCountTextBlocks. It
        /// returns "" when no key matches. The three passes run from strictest to loosest, and each
        /// pass returns the first key its enumeration yields.
        /// </summary>
        private string ResolvePublicRoomDirectoryKey(string candidateRoom)
        {
            string cleaned = CleanDisplayText(candidateRoom);
            if (string.IsNullOrWhiteSpace(cleaned))
                return "";

            // First pass: the names are equal after display cleaning, ignoring case.
            foreach (string key in publicRoomCountTextBlocks.Keys)
            {
                if (string.Equals(CleanDisplayText(key), cleaned, StringComparison.OrdinalIgnoreCase))
                    return key;
            }

            // Second pass: only letters and digits are compared. "general-chat 3" and "General
            // Chat 3" both reduce to "GENERALCHAT3".
            string comparable = BuildPublicRoomComparableName(cleaned);
            foreach (string key in publicRoomCountTextBlocks.Keys)
            {
                if (string.Equals(BuildPublicRoomComparableName(key), comparable, StringComparison.OrdinalIgnoreCase))
                    return key;
            }

            // Third pass: match by trailing number alone. For "Room 3", the key "General Chat 3"
            // qualifies because both end in 3. The prefix check below then accepts it, since the
            // candidate starts with "Room ".
            int trailingRoomNumber = ExtractTrailingRoomNumber(cleaned);
            if (trailingRoomNumber >= 0)
            {
                foreach (string key in publicRoomCountTextBlocks.Keys)
                {
                    int keyRoomNumber = ExtractTrailingRoomNumber(key);
                    if (keyRoomNumber != trailingRoomNumber)
                        continue;

                    // A number-only match is accepted only if one of three things holds: the key
                    // starts with "Reapers Chat Zone ", the key starts with "General Chat ", or
                    // the candidate starts with "Room ". In that last case any key with the same
                    // trailing number matches.
                    if (key.StartsWith("Reapers Chat Zone ", StringComparison.OrdinalIgnoreCase) ||
                        key.StartsWith("General Chat ", StringComparison.OrdinalIgnoreCase) ||
                        cleaned.StartsWith("Room ", StringComparison.OrdinalIgnoreCase))
                    {
                        return key;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Reduces a name to its letters and digits, upper-cased with the invariant culture, for
        /// punctuation- and spacing-insensitive comparison. "Reapers Chat Zone #2" becomes
        /// "REAPERSCHATZONE2". Null or blank input gives "".
        /// </summary>
        private static string BuildPublicRoomComparableName(string room)
        {
            if (string.IsNullOrWhiteSpace(room))
                return "";

            StringBuilder sb = new StringBuilder(room.Length);
            for (int i = 0; i < room.Length; i++)
            {
                char ch = room[i];
                if (char.IsLetterOrDigit(ch))
                    sb.Append(char.ToUpperInvariant(ch));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the integer formed by the digits at the end of the name, ignoring trailing
        /// whitespace. It returns -1 when there are none or when they do not fit in an int.
        /// </summary>
        private static int ExtractTrailingRoomNumber(string room)
        {
            if (string.IsNullOrWhiteSpace(room))
                return -1;

            // Trailing whitespace is skipped first. For "General Chat 12  ", end stops on the '2'.
            int end = room.Length - 1;
            while (end >= 0 && char.IsWhiteSpace(room[end]))
                end--;

            int digitEnd = end;
            int digitStart = digitEnd;
            // Walks left over the digits. In the example, digitStart stops on the space before
            // "12", so the substring taken is "12" and the result is 12. A '-' before the digits
            // is not a digit, so "Room-5" yields 5, never -5.
            while (digitStart >= 0 && char.IsDigit(room[digitStart]))
                digitStart--;

            // No digit was passed over, as with "Lobby", so there is no number.
            if (digitStart == digitEnd)
                return -1;

            // TryParse fails on runs too long for an int, and that case also returns -1. When the
            // whole string is digits, digitStart ends at -1 and the substring starts at 0.
            if (!int.TryParse(room.Substring(digitStart + 1, digitEnd - digitStart), out int parsed))
                return -1;

            return parsed;
        }

        /// <summary>
        /// Refreshes the current room's population. The tile texts are redrawn only when a
        /// directory has registered tiles. UpdatePublicRoomCountTextBlocks seeds the roster count
        /// itself as well.
        /// </summary>
        private void UpdateCurrentRoomPopulationInOpenDirectory()
        {
            try
            {
                SeedCurrentRoomPopulationFromRoster();
                if (publicRoomCountTextBlocks.Count > 0)
                    UpdatePublicRoomCountTextBlocks();
            }
            catch (Exception exc)
            {
                AppLogger.Error("UpdateCurrentRoomPopulationInOpenDirectory failed.", exc);
            }
        }

        /// <summary>
        /// Redraws every population tile and the directory summary from publicRoomCounts: total
        /// online, room count, and the busiest room with its count, description and button state.
        /// It seeds the local roster count first, so the current room shows the live roster size
        /// even before the server reports it.
        /// </summary>
        private void UpdatePublicRoomCountTextBlocks()
        {
            try
            {
                SeedCurrentRoomPopulationFromRoster();

                foreach (KeyValuePair<string, TextBlock> item in publicRoomCountTextBlocks)
                {
                    if (item.Value == null) continue;
                    int count = 0;
                    // A tile with no reported count shows "--" while connected and "OFFLINE"
                    // otherwise. The same placeholder text is set when the tile is built.
                    if (publicRoomCounts.TryGetValue(item.Key, out count))
                        item.Value.Text = "POPULATION\n" + count + " ONLINE";
                    else
                        item.Value.Text = IsConnectionActive(CurrentConnectionRoomState) ? "POPULATION\n--" : "POPULATION\nOFFLINE";
                }

                // The total sums every positive entry in publicRoomCounts. This includes entries
                // seeded under a raw room name that has no tile, so it can exceed the sum of the
                // visible tiles.
                int totalOnlineInRooms = 0;
                foreach (KeyValuePair<string, int> entry in publicRoomCounts)
                {
                    if (entry.Value > 0)
                        totalOnlineInRooms += entry.Value;
                }

                if (publicRoomsHeaderPopulationText != null)
                    publicRoomsHeaderPopulationText.Text = totalOnlineInRooms.ToString() + " ONLINE";

                if (publicRoomsHeaderRoomCountText != null)
                    publicRoomsHeaderRoomCountText.Text = publicRoomCountTextBlocks.Count.ToString() + " ROOMS";

                string mostPopulatedRoomName = "";
                // Starting at -1 lets a room with 0 users still win. The count stays -1, and the
                // name stays "", only when no tile has a reported count.
                int mostPopulatedCount = -1;

                foreach (KeyValuePair<string, TextBlock> item in publicRoomCountTextBlocks)
                {
                    int count = 0;
                    if (!publicRoomCounts.TryGetValue(item.Key, out count))
                        continue;

                    // Highest count wins. On a tie, the name that sorts first by ordinal,
                    // case-insensitive comparison wins: with "General Chat 2" and "Music 1" both
                    // at 5, "General Chat 2" is chosen.
                    if (count > mostPopulatedCount ||
                        (count == mostPopulatedCount &&
                         string.Compare(item.Key, mostPopulatedRoomName, StringComparison.OrdinalIgnoreCase) < 0))
                    {
                        mostPopulatedRoomName = item.Key;
                        mostPopulatedCount = count;
                    }
                }

                // The winner is kept in a field as well as shown, so later code can read which
                // room the busiest-room card refers to.
                publicRoomsMostPopulatedRoomName = mostPopulatedRoomName;

                if (publicRoomsMostPopulatedNameText != null)
                    publicRoomsMostPopulatedNameText.Text = string.IsNullOrWhiteSpace(mostPopulatedRoomName)
                        ? "Waiting for live room data..."
                        : mostPopulatedRoomName;

                if (publicRoomsMostPopulatedCountText != null)
                    publicRoomsMostPopulatedCountText.Text = mostPopulatedCount >= 0
                        ? mostPopulatedCount.ToString() + " ONLINE"
                        : "LIVE COUNT PENDING";

                if (publicRoomsMostPopulatedDescriptionText != null)
                    publicRoomsMostPopulatedDescriptionText.Text = string.IsNullOrWhiteSpace(mostPopulatedRoomName)
                        ? "The busiest public room will appear here as soon as the server reports room populations."
                        : "Currently the busiest public room. Live population updates automatically.";

                // The busiest-room button is enabled only when a winner exists, so it cannot be
                // pressed without a target.
                if (publicRoomsMostPopulatedButton != null)
                    publicRoomsMostPopulatedButton.IsEnabled = !string.IsNullOrWhiteSpace(mostPopulatedRoomName);
            }
            catch (Exception exc)
            {
                AppLogger.Error("UpdatePublicRoomCountTextBlocks failed.", exc);
            }
        }

        /// <summary>
        /// Builds a category tab from the footer button with secondary styling. It overrides the
        /// size and padding, and stores the label in Tag. The selected look is then applied through
        /// the button tone.
        /// </summary>
        private Button CreatePublicRoomsCategoryButton(string text, bool selected)
        {
            Button button = CreatePublicRoomsFooterButton(text, false);
            button.Tag = text;
            button.Height = 40;
            button.MinWidth = 0;
            button.Padding = new Thickness(8, 4, 8, 4);
            button.FontSize = 10;
            SetPublicRoomsCategoryButtonSelected(button, selected);
            return button;
        }

        /// <summary>
        /// Switches a category button between the primary tone (selected) and the secondary tone. A
        /// null button is ignored.
        /// </summary>
        private void SetPublicRoomsCategoryButtonSelected(Button button, bool selected)
        {
            if (button == null)
                return;

            RczSkinManager.ApplyUnifiedButtonTone(button, selected ? RczButtonTone.Primary : RczButtonTone.Secondary);
        }

        /// <summary>
        /// Shows or collapses the directory children for a search string and a category. A blank
        /// category means "ALL ROOMS". The category is upper-cased so it can be compared with the
        /// upper-case names IsPublicRoomCategoryMatch switches on. The search is only trimmed,
        /// since comparisons below ignore case.
        /// </summary>
        private void ApplyPublicRoomBrowserFilter(StackPanel roomsPanel, string searchText, string category)
        {
            if (roomsPanel == null)
                return;

            string search = (searchText ?? "").Trim();
            string selectedCategory = string.IsNullOrWhiteSpace(category)
                ? "ALL ROOMS"
                : category.Trim().ToUpperInvariant();

            foreach (UIElement child in roomsPanel.Children)
            {
                Button roomButton = child as Button;
                if (roomButton != null)
                {
                    // Room buttons carry "name\ndescription" in Tag, as set in
                    // AddPublicRoomButton. The "__MOST_POPULATED__" tag marks a button that stays
                    // visible under every filter.
                    string rawRoomTag = Convert.ToString(roomButton.Tag) ?? "";
                    if (string.Equals(rawRoomTag, "__MOST_POPULATED__", StringComparison.Ordinal))
                    {
                        roomButton.Visibility = Visibility.Visible;
                        continue;
                    }

                    // The split is limited to two parts, so any further newlines stay inside the
                    // description.
                    string[] roomTagParts = rawRoomTag.Split(new[] { '\n' }, 2);
                    string roomDisplayName = roomTagParts.Length > 0 ? roomTagParts[0] : "";
                    string roomDescription = roomTagParts.Length > 1 ? roomTagParts[1] : "";
                    // An empty search matches everything. Otherwise the text may appear anywhere
                    // in the name or the description.
                    bool searchMatches =
                        search.Length == 0 ||
                        roomDisplayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        roomDescription.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool categoryMatches =
                        selectedCategory == "ALL ROOMS" ||
                        IsPublicRoomCategoryMatch(roomDisplayName, roomDescription, selectedCategory);

                    roomButton.Visibility = searchMatches && categoryMatches
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    continue;
                }

                // Section headers are the Border children that AddPublicRoomHeader adds. They
                // appear only in the unfiltered view, because after filtering a header could sit
                // above no visible rooms. Children that are neither Button nor Border are left as
                // they are.
                Border headerBorder = child as Border;
                if (headerBorder != null)
                {
                    headerBorder.Visibility = selectedCategory == "ALL ROOMS" && search.Length == 0
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Decides category membership by substring search over the upper-cased name and
        /// description together. A short keyword such as "DJ" therefore matches inside longer words
        /// too. "VOICE" and any unlisted category accept every room.
        /// </summary>
        private bool IsPublicRoomCategoryMatch(string roomDisplayName, string roomDescription, string category)
        {
            string text = ((roomDisplayName ?? "") + " " + (roomDescription ?? "")).ToUpperInvariant();

            switch (category)
            {
                case "GAMING":
                    return text.Contains("CALL OF DUTY") || text.Contains("BATTLEFIELD") || text.Contains("FORTNITE") ||
                           text.Contains("PUBG") || text.Contains("GTA") || text.Contains("HITMAN") ||
                           text.Contains("COMPANY OF HEROES") || text.Contains("GAMING");
                case "MUSIC":
                    return text.Contains("MUSIC") || text.Contains("DJ") || text.Contains("PLAYLIST");
                case "SOCIAL":
                    return text.Contains("GENERAL CHAT") || text.Contains("JUST CHILLING") || text.Contains("DATING") ||
                           text.Contains("CAR ENTHUSIASTS") || text.Contains("COOKING") || text.Contains("MOVIES") ||
                           text.Contains("SPORTS") || text.Contains("POLITICS") || text.Contains("FIGHT ROOM") ||
                           text.Contains("REAPERS CHAT ZONE");
                case "VOICE":
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Creates a plain text button. The style is a dynamic resource reference, so the button
        /// follows theme changes made after it is created.
        /// </summary>
        private Button CreatePublicRoomsFooterButton(string text, bool primary)
        {
            Button button = new Button
            {
                Content = text,
                Height = 40,
                MinWidth = 88,
                Padding = new Thickness(14, 5, 14, 5),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };

            button.SetResourceReference(
                FrameworkElement.StyleProperty,
                primary ? "RczPrimaryButtonStyle" : "RczSecondaryButtonStyle");

            return button;
        }

        /// <summary>
        /// Defers creating a section header by adding an action to the build queue. Queue order is
        /// FIFO, so headers and rooms are created in the order they were queued. A null header
        /// becomes "".
        /// </summary>
        private void QueuePublicRoomHeader(Queue<Action> buildQueue,
                                           StackPanel parentPanel,
                                           string headerText)
        {
            if (buildQueue == null || parentPanel == null)
                return;

            string capturedHeader = headerText ?? "";
            buildQueue.Enqueue(() => AddPublicRoomHeader(parentPanel, capturedHeader));
        }

        /// <summary>
        /// Queues one button per numbered room: "General Chat" with count 3 and description "Talk"
        /// yields "General Chat 1" to "General Chat 3", described "Talk • Room 1" and so on.
        /// Math.Max turns a count of 0 or less into a single room.
        /// </summary>
        private void QueuePublicRoomSeries(Queue<Action> buildQueue,
                                           StackPanel parentPanel,
                                           Window roomsWindow,
                                           string roomBaseName,
                                           int roomCount,
                                           string description)
        {
            if (buildQueue == null || parentPanel == null || roomsWindow == null || string.IsNullOrWhiteSpace(roomBaseName))
                return;

            int totalRooms = Math.Max(1, roomCount);
            for (int i = 1; i <= totalRooms; i++)
            {
                // The name and description are built inside the loop body before the lambda
                // captures them. A `for` loop variable is one variable shared by every closure, so
                // capturing i directly would give each action the value i has after the loop ends.
                string capturedRoomName = roomBaseName + " " + i;
                string capturedDescription = (description ?? "") + " • Room " + i;
                buildQueue.Enqueue(() => AddPublicRoomButton(parentPanel, roomsWindow, capturedRoomName, capturedDescription));
            }
        }

        /// <summary>
        /// Immediate counterpart of QueuePublicRoomSeries: it adds the numbered buttons right away.
        /// A count below 1 is raised to 1. A null description concatenates as "".
        /// </summary>
        private void AddPublicRoomSeries(StackPanel parentPanel,
                                         Window roomsWindow,
                                         string roomBaseName,
                                         int roomCount,
                                         string description)
        {
            if (parentPanel == null || roomsWindow == null || string.IsNullOrWhiteSpace(roomBaseName))
                return;

            if (roomCount < 1)
                roomCount = 1;

            for (int i = 1; i <= roomCount; i++)
            {
                string roomNumberedName = roomBaseName + " " + i;
                string roomNumberedDescription = description + " • Room " + i;
                AddPublicRoomButton(parentPanel, roomsWindow, roomNumberedName, roomNumberedDescription);
            }
        }

        /// <summary>
        /// Adds a section header as a Border with a bottom divider line.
        /// ApplyPublicRoomBrowserFilter identifies headers by that Border type.
        /// </summary>
        private void AddPublicRoomHeader(StackPanel parentPanel, string headerText)
        {
            Border headerBorder = new Border
            {
                Margin = new Thickness(0, 10, 0, 8),
                Padding = new Thickness(2, 0, 2, 6),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            headerBorder.SetResourceReference(Border.BorderBrushProperty, "RczDivider");

            TextBlock headerTextBlock = new TextBlock
            {
                Text = headerText,
                FontSize = 11,
                FontWeight = FontWeights.Bold
            };
            headerTextBlock.SetResourceReference(TextBlock.ForegroundProperty, "RczUiAccent");

            headerBorder.Child = headerTextBlock;
            parentPanel.Children.Add(headerBorder);
        }

        /// <summary>
        /// Builds one room tile: a logo glyph, the name and description, a population badge and an
        /// arrow, laid out in a grid with auto, star and auto columns. It registers the badge for
        /// population updates, wires the join click, and appends the tile to the panel. The button
        /// is added only after everything else succeeds, so a build exception is logged and leaves
        /// no tile in the panel.
        /// </summary>
        private void AddPublicRoomButton(StackPanel parentPanel, Window roomsWindow, string roomToJoin, string description)
        {
            try
            {
                Button roomButton = new Button
                {
                    Height = 78,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Cursor = Cursors.Hand,
                    ToolTip = description,
                    Tag = roomToJoin + "\n" + description,
                    FocusVisualStyle = Application.Current != null ? Application.Current.TryFindResource("RczKeyboardFocusVisualStyle") as Style : null,
                    Padding = new Thickness(14, 12, 14, 12)
                };
                roomButton.SetResourceReference(FrameworkElement.StyleProperty, "RczSecondaryButtonStyle");

                Grid roomButtonContent = new Grid();
                roomButtonContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                roomButtonContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                roomButtonContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Border logoBorder = new Border
                {
                    Width = 48,
                    Height = 48,
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1.5),
                    VerticalAlignment = VerticalAlignment.Center
                };
                logoBorder.SetResourceReference(Border.BackgroundProperty, "RczInputSurface");
                logoBorder.SetResourceReference(Border.BorderBrushProperty, "RczUiAccent");

                TextBlock logoText = new TextBlock
                {
                    Text = IsFightRoomName(roomToJoin) ? "⚡" : "◆",
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                logoText.SetResourceReference(TextBlock.ForegroundProperty, "RczUiAccent");

                logoBorder.Child = logoText;
                roomButtonContent.Children.Add(logoBorder);

                StackPanel roomTextPanel = new StackPanel
                {
                    Margin = new Thickness(12, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                TextBlock roomNameText = new TextBlock
                {
                    Text = roomToJoin,
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                roomNameText.SetResourceReference(TextBlock.ForegroundProperty, "RczTextPrimary");

                TextBlock roomDescriptionText = new TextBlock
                {
                    Text = description,
                    FontSize = 11,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                roomDescriptionText.SetResourceReference(TextBlock.ForegroundProperty, "RczTextSecondary");

                roomTextPanel.Children.Add(roomNameText);
                roomTextPanel.Children.Add(roomDescriptionText);
                Grid.SetColumn(roomTextPanel, 1);
                roomButtonContent.Children.Add(roomTextPanel);

                StackPanel rightSidePanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };

                Border populationBorder = new Border
                {
                    MinWidth = 132,
                    MinHeight = 48,
                    Padding = new Thickness(11, 7, 11, 7),
                    CornerRadius = new CornerRadius(15),
                    BorderThickness = new Thickness(1)
                };
                populationBorder.SetResourceReference(Border.BackgroundProperty, "RczInputSurface");
                populationBorder.SetResourceReference(Border.BorderBrushProperty, "RczBorder");

                TextBlock populationText = new TextBlock
                {
                    Text = IsConnectionActive(CurrentConnectionRoomState) ? "POPULATION\n--" : "POPULATION\nOFFLINE",
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold,
                    LineHeight = 16,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                populationText.SetResourceReference(TextBlock.ForegroundProperty, "RczUiAccent");

                populationBorder.Child = populationText;
                rightSidePanel.Children.Add(populationBorder);

                TextBlock arrowText = new TextBlock
                {
                    Text = "›",
                    FontSize = 24,
                    Margin = new Thickness(10, 0, 2, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                arrowText.SetResourceReference(TextBlock.ForegroundProperty, "RczUiAccent");

                rightSidePanel.Children.Add(arrowText);
                Grid.SetColumn(rightSidePanel, 2);
                roomButtonContent.Children.Add(rightSidePanel);
                // The badge is keyed by the exact room name, and ResolvePublicRoomDirectoryKey
                // returns these keys. A second tile with the same name replaces the first tile's
                // entry, so only the later tile receives updates.
                publicRoomCountTextBlocks[roomToJoin] = populationText;

                roomButton.Content = roomButtonContent;

                RegisterPublicRoomButton(roomButton);

                // Click flow: ignore disabled buttons, and claim the single join slot through
                // TryBeginPublicRoomJoin so that overlapping clicks are refused with a status
                // message. Then attempt the switch. The window closes once a join has started. If
                // the switch declines and the window is still open, the attempt is finished with a
                // retry message.
                roomButton.Click += async (s, e) =>
                {
                    if (!roomButton.IsEnabled)
                        return;

                    string selectedRoomName = roomToJoin;
                    if (!TryBeginPublicRoomJoin(selectedRoomName))
                    {
                        SetPublicRoomsRefreshState(true, "A room join is already in progress.");
                        return;
                    }

                    PlayButtonClickSound();
                    SetPublicRoomsRefreshState(true, "Joining " + selectedRoomName + "...");
                    bool joinWasStarted = await SwitchToPublicRoom(selectedRoomName);
                    if (joinWasStarted)
                    {
                        roomsWindow.Close();
                    }
                    else if (roomsWindow.IsVisible)
                    {
                        CompletePublicRoomJoinAttempt("Join was not started. Select a room to try again.");
                    }
                };

                parentPanel.Children.Add(roomButton);
            }
            catch (Exception exc)
            {
                AppLogger.Error("AddPublicRoomButton failed.", exc);
            }
        }

		/// <summary>
		/// Returns true when a join was started or the user is already in the requested room. It
		/// returns false, with a system message, in several cases: Home is handling navigation,
		/// this is a private-room window, the name cleans to empty, a room change is already
		/// running, or an exception occurs. The checks run in that order, so the Home and
		/// private-window refusals take precedence over name validation.
		/// </summary>
		private async Task<bool> SwitchToPublicRoom(string selectedRoomName)
		{
			try
			{
				string returnHomeTarget;
				if (TryGetActiveReturnHomeTarget(out returnHomeTarget))
				{
					AddSystemMessage("Returning to Home. Wait for Home to finish before selecting another room.");
					AppLogger.Info("Public Rooms navigation suppressed while Home owns routing. Requested=" + CleanDisplayText(selectedRoomName) + "; Home=" + returnHomeTarget + ".");
					return false;
				}
				if (isPrivateRoomWindowInstance)
				{
					PlayErrorSound();
					AddSystemMessage("Public room switching is only for the main public chat window.");
					return false;
				}

				string cleanRoomToJoin = CleanDisplayText(selectedRoomName);
				if (string.IsNullOrWhiteSpace(cleanRoomToJoin))
				{
					PlayErrorSound();
					AddSystemMessage("Public room name was empty.");
					return false;
				}

				if (IsRoomSwitchingState(CurrentConnectionRoomState))
				{
					AddSystemMessage("A room change is already in progress.");
					return false;
				}

				// Rejoining the room you are already in, while connected, counts as success. The
				// caller then closes the directory, just as it does for a real switch.
				if (IsConnectionActive(CurrentConnectionRoomState) &&
					string.Equals(roomName, cleanRoomToJoin, StringComparison.OrdinalIgnoreCase))
				{
					AddSystemMessage("You are already in " + cleanRoomToJoin + ".");
					return true;
				}

				// The room box is filled with the target and unlocked before the join. The
				// private-room path leaves it locked.
				if (RoomNameTextBox != null)
				{
					RoomNameTextBox.Text = cleanRoomToJoin;
					RoomNameTextBox.IsEnabled = true;
					RoomNameTextBox.IsReadOnly = false;
				}

				// Success here means JoinPublicRoomAsync returned without throwing. Its own
				// outcome is not inspected.
				await JoinPublicRoomAsync(cleanRoomToJoin, false);
				return true;
			}
			catch (Exception exc)
			{
				PlayErrorSound();
				AddSystemMessage("Public room switch failed: " + exc.Message);
				return false;
			}
		}
        /// <summary>
        /// Leaves the current room and connects to a password-protected room in this window. A
        /// generation number from BeginPrivateRoomAuthOperation is checked after each await. If a
        /// newer private-room request has started in the meantime, this one stops before it changes
        /// state or credentials.
        /// </summary>
        private async Task JoinPrivateRoomInCurrentWindow(string privateRoomName, string enteredPassword)
        {
            try
            {
                // Both the name and the password are display-cleaned before the blank checks, so
                // whitespace-only input is rejected.
                privateRoomName = CleanDisplayText(privateRoomName);
                enteredPassword = CleanDisplayText(enteredPassword);

                if (string.IsNullOrWhiteSpace(privateRoomName))
                {
                    PlayErrorSound();
                    AddSystemMessage("Enter a private room name.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(enteredPassword))
                {
                    PlayErrorSound();
                    AddSystemMessage("Enter a private room password.");
                    return;
                }

                // An account login is required unless the user is the creator. If
                // EnsureAccountLoginReady cannot provide one, the method returns silently.
                if (!IsCreatorName(username) && !HasActiveAccountLogin())
                {
                    bool loginReady = await EnsureAccountLoginReady();
                    if (!loginReady)
                        return;
                }

                long privateAuthGeneration = BeginPrivateRoomAuthOperation(
                    privateRoomName,
                    "private-room join requested");

                // Voice is stopped before the connection is torn down or replaced.
                StopPrivateVoice();
                StopVoice();

                // Any active state, writer or client counts as connected, so a half-open
                // connection is released too.
                bool wasConnectedOrSwitching =
                    IsConnectionActive(CurrentConnectionRoomState) ||
                    writer != null ||
                    client != null;

                if (wasConnectedOrSwitching)
                {
                    AddSystemMessage(IsHomeWaitingState(CurrentConnectionRoomState)
                        ? "Leaving Home and creating private room..."
                        : "Leaving current room and creating private room...");

                    // Home, return-home and room-switch states are cleared, and the pending switch
                    // is reset, before the old room is released. Otherwise a queued public switch
                    // or return home could act on the new connection.
                    SetHomeWaitingState(false, "left Home");
                    CompleteReturningHomeState("return-to-Home transition completed");
                    CompleteRoomSwitchState("room switch completed or cancelled");
                    pendingRoomSwitchName = "";
                    roomSwitchRetryCount = 0;
                    await GracefullyReleaseCurrentRoomAsync();
                    // Releasing the old room awaits, so a newer request may have taken over by
                    // now.
                    if (!IsCurrentPrivateRoomAuthOperation(
                            privateAuthGeneration,
                            privateRoomName,
                            "continuing after releasing the previous room"))
                    {
                        return;
                    }
                }
                else
                {
                    SetHomeWaitingState(false, "left Home");
                    CompleteReturningHomeState("return-to-Home transition completed");
                }

                if (!IsCurrentPrivateRoomAuthOperation(
                        privateAuthGeneration,
                        privateRoomName,
                        "arming private-room credentials"))
                {
                    return;
                }

                // Credentials are set only after the last generation check before connecting. The
                // room flags are reset to false here and are not set from the join request.
                privateRoomEnabled = true;
                privateRoomPassword = enteredPassword;

                currentRoomIsPrivate = false;
                currentUserIsPrivateRoomHost = false;
                currentUserIsCreator = false;
                isPrivateRoomWindowInstance = false;
                accountSession.ConfigurePrivateRoomSession(false);

                roomName = privateRoomName;

                if (RoomNameTextBox != null)
                {
                    RoomNameTextBox.Text = privateRoomName;
                    RoomNameTextBox.IsEnabled = false;
                    RoomNameTextBox.IsReadOnly = true;
                }

                AddSystemMessage("Creating private room: " + privateRoomName);

                // ConnectToServer runs with privateRoomEnabled and the stored password in place
                // and roomName set to the target.
                await ConnectToServer();

                if (!IsCurrentPrivateRoomAuthOperation(
                        privateAuthGeneration,
                        privateRoomName,
                        "finishing private-room connection"))
                {
                    return;
                }
            }
            catch (Exception exc)
            {
                // On failure, every pending private-room operation is invalidated and the stored
                // credentials are cleared. A logged-in user is sent back to Home, so the window is
                // not left without a room.
                InvalidatePrivateRoomAuthOperations("private-room join failed");
                privateRoomEnabled = false;
                privateRoomPassword = "";
                AddSystemMessage("Private room join failed: " + exc.Message);

                if (HasActiveAccountLogin())
                {
                    AddSystemMessage("Returning to Home.");
                    await EnterHomeWaitingRoomAsync();
                }
            }
        }

        /// <summary>
        /// Reports whether a non-blank account password is stored. Exceptions are logged and
        /// treated as false.
        /// </summary>
        private bool HasPrivateRoomPasswordFallback()
        {
            try
            {
                return !string.IsNullOrWhiteSpace(accountPassword);
            }
            catch (Exception exc)
            {
                AppLogger.Error("HasPrivateRoomPasswordFallback failed.", exc);
                return false;
            }
        }
    }
}
