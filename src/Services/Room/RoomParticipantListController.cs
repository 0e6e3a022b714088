/*
 * Rebuilds the participant ListBox from scratch on each Render call, turning the caller's user
 * list and voice sets into one ListBoxItem per user. Every lookup that depends on app state
 * arrives as a delegate: name cleaning, the creator check, role, role colour, presence text and
 * colour, avatar, and the speaking highlight. The constructor swaps any null delegate for a
 * fallback, so the rest of the class calls them without checks. Render gathers per-user flags and
 * hands them to CreateRow, which lays out the row visuals. GetUserName reads a row back to a
 * cleaned name, which lets Render keep the selection across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneBex.Services.Room
{
    /// <summary>
    /// Builds the visual rows of the room's participant list from state
    /// resolved by the caller.
    /// </summary>
    internal sealed class RoomParticipantListController
    {
        private readonly ListBox usersListBox;
        private readonly Func<string, string> cleanUserDisplayName;
        private readonly Func<string, bool> isCreatorName;
        private readonly Func<string, string> getUserRole;
        private readonly Func<string, string, string> buildRoleDisplayName;
        private readonly Func<string, Color> getRoleColor;
        private readonly Func<string, string> getPresenceText;
        private readonly Func<string, Color> getPresenceColor;
        private readonly Func<string, ImageSource> resolveAvatar;
        private readonly Action<ListBoxItem, bool> applySpeakingUserVisual;

        internal RoomParticipantListController(
            ListBox usersListBox,
            Func<string, string> cleanUserDisplayName,
            Func<string, bool> isCreatorName,
            Func<string, string> getUserRole,
            Func<string, string, string> buildRoleDisplayName,
            Func<string, Color> getRoleColor,
            Func<string, string> getPresenceText,
            Func<string, Color> getPresenceColor,
            Func<string, ImageSource> resolveAvatar,
            Action<ListBoxItem, bool> applySpeakingUserVisual)
        {
            this.usersListBox = usersListBox;
            // Fallbacks are as follows. Names pass through unchanged, with null becoming empty,
            // and nobody is a creator. Everyone is a "Member", and the display name is icon,
            // space, user. Role colour is white, presence is "Online", the avatar is null, and the
            // speaking visual does nothing.
            this.cleanUserDisplayName = cleanUserDisplayName ?? (value => value ?? string.Empty);
            this.isCreatorName = isCreatorName ?? (_ => false);
            this.getUserRole = getUserRole ?? (_ => "Member");
            this.buildRoleDisplayName = buildRoleDisplayName ?? ((user, icon) => icon + " " + user);
            this.getRoleColor = getRoleColor ?? (_ => Colors.White);
            this.getPresenceText = getPresenceText ?? (_ => "Online");
            this.getPresenceColor = getPresenceColor ?? (_ => RczSkinManager.AdaptColor(Color.FromRgb(131, 151, 160)));
            this.resolveAvatar = resolveAvatar ?? (_ => null);
            this.applySpeakingUserVisual = applySpeakingUserVisual ?? ((_, __) => { });
        }

        internal void Clear()
        {
            if (usersListBox != null)
                usersListBox.Items.Clear();
        }

        /// <summary>
        /// Resolves a list entry to a cleaned user name. It tries a ListBoxItem's Tag first, then
        /// its Content, then the object's own string form, and a Tag that cleans to blank falls
        /// through to Content. Null gives empty, and any exception is logged and also yields empty,
        /// so callers never see a throw.
        /// </summary>
        internal string GetUserName(object item)
        {
            try
            {
                if (item == null)
                    return string.Empty;

                ListBoxItem listItem = item as ListBoxItem;
                if (listItem != null)
                {
                    if (listItem.Tag != null)
                    {
                        string tagged = cleanUserDisplayName(Convert.ToString(listItem.Tag));
                        if (!string.IsNullOrWhiteSpace(tagged))
                            return tagged;
                    }

                    if (listItem.Content != null)
                        return cleanUserDisplayName(Convert.ToString(listItem.Content));
                }

                return cleanUserDisplayName(Convert.ToString(item));
            }
            catch (Exception ex)
            {
                AppLogger.Error("RoomParticipantListController.GetUserName failed.", ex);
                return string.Empty;
            }
        }

        internal void Render(
            IList<string> roomUsers,
            ISet<string> creatorUsers,
            ISet<string> mutedVoiceUsers,
            ISet<string> voiceActiveUsers,
            IDictionary<string, DateTime> talkingUsers)
        {
            if (usersListBox == null)
                return;

            // The selected name is read before Items.Clear drops the selection, and below it is
            // matched case-insensitively against each new row.
            string selected = GetUserName(usersListBox.SelectedItem);
            usersListBox.Items.Clear();

            // A null user list leaves the box empty rather than keeping the old rows.
            if (roomUsers == null)
                return;

            for (int index = 0; index < roomUsers.Count; index++)
            {
                string user = roomUsers[index];
                // Blank entries are skipped. Duplicates are not filtered, so a repeated name
                // yields a repeated row.
                if (string.IsNullOrWhiteSpace(user))
                    continue;

                // A user counts as creator if listed in creatorUsers or if the name check says so.
                // && binds tighter than ||, so a null set still consults the name check.
                bool isCreator = creatorUsers != null && creatorUsers.Contains(user) || isCreatorName(user);
                bool hasVoiceActive = voiceActiveUsers != null && voiceActiveUsers.Contains(user);
                // Only the presence of the key matters here; the DateTime values in talkingUsers
                // are not read.
                bool isTalking = talkingUsers != null && talkingUsers.ContainsKey(user);
                bool isMuted = mutedVoiceUsers != null && mutedVoiceUsers.Contains(user);
                // Talking outranks voice-active, which outranks idle, in choosing the icon passed
                // to the display-name builder.
                string voiceIcon = isTalking ? "🟢🎙️" : (hasVoiceActive ? "🎙️" : "🔴");
                string role = getUserRole(user);
                string displayName = buildRoleDisplayName(user, voiceIcon);
                // The mute marker appended here is what CreateRow looks for to add its mute icon.
                // CreateRow reads displayName for nothing else.
                if (isMuted)
                    displayName += " 🔇";

                ListBoxItem row = CreateRow(user, displayName, role, isCreator, hasVoiceActive, isTalking);
                usersListBox.Items.Add(row);

                // If more than one row matches the saved name, the last one added ends up
                // selected.
                if (!string.IsNullOrWhiteSpace(selected) &&
                    string.Equals(selected, user, StringComparison.OrdinalIgnoreCase))
                {
                    usersListBox.SelectedItem = row;
                }
            }
        }

        /// <summary>
        /// Builds one row as a four-column grid: the avatar, the role badge, a stretching column
        /// with the name and status line, and trailing talking and mute indicators. Tag holds the
        /// raw user, so GetUserName can recover the name even though Content is the grid.
        /// </summary>
        private ListBoxItem CreateRow(string user, string displayName, string role, bool isCreator, bool hasVoiceActive, bool isTalking)
        {
            ListBoxItem item = new ListBoxItem();
            item.Tag = user;
            item.FontFamily = new FontFamily("Segoe UI");
            item.FontSize = 13;
            item.Padding = new System.Windows.Thickness(4, 5, 4, 5);
            item.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;

            // Status text examples: talking gives "Speaking now", and voice-active with presence
            // "Away" gives "Away • Voice ready". Otherwise the presence is used alone, with blank
            // presence replaced by "Online".
            string presenceText = getPresenceText(user);
            if (string.IsNullOrWhiteSpace(presenceText))
                presenceText = "Online";

            string statusText = isTalking
                ? "Speaking now"
                : (hasVoiceActive ? presenceText + " • Voice ready" : presenceText);

            item.ToolTip = new System.Windows.Controls.ToolTip
            {
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = "Role: " + role + Environment.NewLine + "Status: " + statusText + Environment.NewLine + "Last seen: Online now",
                    Foreground = new SolidColorBrush(Color.FromRgb(225, 250, 255)),
                    FontSize = 12,
                    LineHeight = 18
                },
                Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(9, 17, 25))),
                BorderBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(53, 75, 89))),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(9, 7, 9, 7),
                Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse
            };
            // The tooltip stays up for 12000 ms and opens after a 350 ms hover.
            System.Windows.Controls.ToolTipService.SetShowDuration(item, 12000);
            System.Windows.Controls.ToolTipService.SetInitialShowDelay(item, 350);
            Color roleColor = getRoleColor(role);
            SolidColorBrush badgeBrush = new SolidColorBrush(roleColor);
            SolidColorBrush nameBrush = new SolidColorBrush(Color.FromRgb(235, 245, 248));
            SolidColorBrush muteBrush = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(131, 151, 160)));

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The avatar delegate's result fills the circle. With the default resolver the
            // ImageBrush has no image source, so only the stroke shows.
            System.Windows.Shapes.Ellipse avatar = new System.Windows.Shapes.Ellipse
            {
                Width = 36,
                Height = 36,
                Stroke = new SolidColorBrush(RczSkinManager.AccentPrimaryWithAlpha(105)),
                StrokeThickness = 1,
                Margin = new System.Windows.Thickness(0, 0, 9, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                SnapsToDevicePixels = true,
                Fill = new ImageBrush { ImageSource = resolveAvatar(user), Stretch = System.Windows.Media.Stretch.UniformToFill }
            };
            Grid.SetColumn(avatar, 0);
            grid.Children.Add(avatar);

            // The badge background and border reuse the role colour at alpha 40 and 90. The badge
            // is collapsed for the "Member" role in any letter case, so only other roles get a
            // visible tag.
            Border badgeHost = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(40, roleColor.R, roleColor.G, roleColor.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(90, roleColor.R, roleColor.G, roleColor.B)),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(8, 3, 8, 3),
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = string.Equals(role, "Member", StringComparison.OrdinalIgnoreCase)
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible
            };
            badgeHost.Child = new TextBlock
            {
                Text = role.ToUpperInvariant(),
                Foreground = badgeBrush,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(badgeHost, 1);
            grid.Children.Add(badgeHost);

            StackPanel accountStack = new StackPanel();
            accountStack.Orientation = System.Windows.Controls.Orientation.Vertical;
            accountStack.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            StackPanel nameRow = new StackPanel();
            nameRow.Orientation = System.Windows.Controls.Orientation.Horizontal;
            nameRow.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            TextBlock text = new TextBlock();
            text.Text = cleanUserDisplayName(user);
            // Members get the neutral name brush at 13.5 semi-bold. Other roles take the role
            // colour at 13 bold, matching their badge.
            text.Foreground = string.Equals(role, "Member", StringComparison.OrdinalIgnoreCase) ? nameBrush : badgeBrush;
            text.FontFamily = new FontFamily("Segoe UI");
            text.FontSize = string.Equals(role, "Member", StringComparison.OrdinalIgnoreCase) ? 13.5 : 13;
            text.FontWeight = string.Equals(role, "Member", StringComparison.OrdinalIgnoreCase) ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Bold;
            // Wrapping with MaxWidth 132 makes long names break onto extra lines instead of being
            // cut off.
            text.TextWrapping = System.Windows.TextWrapping.Wrap;
            text.TextTrimming = System.Windows.TextTrimming.None;
            text.MaxWidth = 132;
            text.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            nameRow.Children.Add(text);

            // The microphone colour follows the same order as the icon: talking, then
            // voice-active, then idle. Both path shapes share this brush.
            Color voiceColor = isTalking
                ? RczSkinManager.AdaptColor(Color.FromRgb(0, 230, 140))
                : (hasVoiceActive ? RczSkinManager.AdaptColor(Color.FromRgb(110, 215, 230)) : RczSkinManager.AdaptColor(Color.FromRgb(91, 108, 118)));
            SolidColorBrush voiceBrush = new SolidColorBrush(voiceColor);

            Grid voiceGlyph = new Grid
            {
                Width = 16,
                Height = 18,
                Margin = new System.Windows.Thickness(7, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = isTalking ? "Speaking now" : (hasVoiceActive ? "Voice enabled" : "Voice idle")
            };
            System.Windows.Shapes.Path microphoneBody = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 8,1 C 6.35,1 5,2.35 5,4 L 5,8 C 5,9.65 6.35,11 8,11 C 9.65,11 11,9.65 11,8 L 11,4 C 11,2.35 9.65,1 8,1 Z"),
                Fill = voiceBrush,
                Stretch = System.Windows.Media.Stretch.None,
                SnapsToDevicePixels = true
            };
            System.Windows.Shapes.Path microphoneStand = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 3,7 L 3,8 C 3,10.75 5.24,13 8,13 C 10.76,13 13,10.75 13,8 L 13,7 L 11.5,7 L 11.5,8 C 11.5,9.93 9.93,11.5 8,11.5 C 6.07,11.5 4.5,9.93 4.5,8 L 4.5,7 Z M 7.25,13 L 8.75,13 L 8.75,15.5 L 11,15.5 L 11,17 L 5,17 L 5,15.5 L 7.25,15.5 Z"),
                Fill = voiceBrush,
                Stretch = System.Windows.Media.Stretch.None,
                SnapsToDevicePixels = true
            };
            voiceGlyph.Children.Add(microphoneBody);
            voiceGlyph.Children.Add(microphoneStand);
            // Only a talking user's glyph gets the zero-depth glow.
            if (isTalking)
            {
                voiceGlyph.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = RczSkinManager.AdaptColor(Color.FromRgb(0, 235, 145)),
                    BlurRadius = 9,
                    ShadowDepth = 0,
                    Opacity = 0.82
                };
            }
            nameRow.Children.Add(voiceGlyph);

            accountStack.Children.Add(nameRow);

            Color presenceColor = getPresenceColor(user);
            // A talking user's status line uses the talking green instead of the presence colour
            // from the delegate.
            TextBlock statusLine = new TextBlock
            {
                Text = statusText,
                Foreground = isTalking
                    ? new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0, 220, 145)))
                    : new SolidColorBrush(presenceColor),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10.5,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
                Visibility = System.Windows.Visibility.Visible
            };
            accountStack.Children.Add(statusLine);
            Grid.SetColumn(accountStack, 2);
            grid.Children.Add(accountStack);

            StackPanel statusStack = new StackPanel();
            statusStack.Orientation = System.Windows.Controls.Orientation.Horizontal;
            statusStack.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            statusStack.Margin = new System.Windows.Thickness(8, 0, 0, 0);

            if (isTalking)
            {
                TextBlock presenceDot = new TextBlock
                {
                    Text = "●",
                    Foreground = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(0, 220, 145))),
                    FontSize = 12,
                    FontWeight = System.Windows.FontWeights.Bold,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 4, 0)
                };
                statusStack.Children.Add(presenceDot);
            }

            // The mute icon depends on the marker Render appended to displayName, not on a
            // separate flag.
            if (displayName != null && displayName.Contains("🔇"))
            {
                TextBlock muteIcon = new TextBlock
                {
                    Text = "🔇",
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 155, 155)),
                    FontFamily = new FontFamily("Segoe UI Emoji"),
                    FontSize = 12,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                statusStack.Children.Add(muteIcon);
            }

            Grid.SetColumn(statusStack, 3);
            grid.Children.Add(statusStack);

            item.Content = grid;
            // Row font weight steps down from bold when talking, to semi-bold when voice-active,
            // to normal otherwise.
            if (isTalking)
            {
                item.FontWeight = System.Windows.FontWeights.Bold;
            }
            else if (hasVoiceActive)
            {
                item.FontWeight = System.Windows.FontWeights.SemiBold;
            }
            else
            {
                item.FontWeight = System.Windows.FontWeights.Normal;
            }

            // Runs last so the caller's speaking visual can override anything set above.
            applySpeakingUserVisual(item, isTalking);

            return item;
        }
    }
}
