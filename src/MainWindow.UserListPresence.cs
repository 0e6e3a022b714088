/*
 * Drives the main window's room user list menu and header account presence, plus helpers they rely
 * on. A right-click climbs the visual tree to the row, cleans its text into a bare name with
 * CleanUserDisplayName, and builds a fresh skinned menu whose items depend on connection state,
 * room role and the mute, friend and pending-request collections. Presence lives in the shared
 * headerPresenceState field. SetHeaderPresence and RefreshHeaderPresencePresentation set it,
 * repaint the dot and re-render the list, where only the local row shows it. Other helpers read
 * JSON values by regex, compare versions, list NAudio devices, load a viewer image asynchronously
 * and swap failed images for fallbacks.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using ObneBex.Voice;
namespace ObneBex {
public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// Reads one value by key from raw JSON text without a parser. The first string property
        /// with this key wins, then the first boolean. Anything else yields an empty string,
        /// including numbers, null, empty input or a regex failure. The key match is
        /// case-insensitive and can hit a key at any nesting depth.
        /// </summary>
        private string ExtractJsonValue(string json, string key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key))
                {
                    return "";
                }

                // Matches "key" : "..." where the body is any run of escape pairs (backslash plus
                // one character) or non-quote characters, so an escaped quote inside the value
                // does not end the match. Regex.Escape keeps key characters such as '.' from
                // acting as pattern syntax.
                string stringPattern =
                    "\"" + System.Text.RegularExpressions.Regex.Escape(key) +
                    "\"\\s*:\\s*\"(?<value>(?:\\\\.|[^\"])*)\"";

                var stringMatch = System.Text.RegularExpressions.Regex.Match(
                    json,
                    stringPattern,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                );

                if (stringMatch.Success)
                {
                    string value = stringMatch.Groups["value"].Value;
                    value = value.Replace("\\n", Environment.NewLine);
                    value = value.Replace("\\r", "");
                    value = value.Replace("\\\"", "\"");
                    value = value.Replace("\\\\", "\\");
                    return value;
                }

                // Booleans are tried only when no string value matched. Because the pattern is
                // case-insensitive, TRUE or False in the text are returned with their original
                // casing.
                string booleanPattern =
                    "\"" + System.Text.RegularExpressions.Regex.Escape(key) +
                    "\"\\s*:\\s*(?<value>true|false)";

                var booleanMatch = System.Text.RegularExpressions.Regex.Match(
                    json,
                    booleanPattern,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                );

                if (booleanMatch.Success)
                {
                    return booleanMatch.Groups["value"].Value;
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("ExtractJsonValue failed.", ex);
            }

            return "";
        }

        /// <summary>
        /// Returns a negative, zero or positive number as latestVersion is older than, equal to or
        /// newer than currentVersion. When both parse as System.Version the parts are compared
        /// numerically, so "1.10" against "1.9" gives a positive result. If either fails to parse,
        /// for example with a leading "v" or null, it falls back to a case-insensitive ordinal
        /// string comparison.
        /// </summary>
        private int CompareVersionStrings(string latestVersion, string currentVersion)
        {
            try
            {
                System.Version latest;
                System.Version current;

                if (System.Version.TryParse(latestVersion, out latest) &&
                    System.Version.TryParse(currentVersion, out current))
                {
                    return latest.CompareTo(current);
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("CompareVersionStrings failed.", ex);
            }

            return string.Compare(latestVersion, currentVersion, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Enumerates NAudio capture devices by index from 0 to DeviceCount - 1, labelling each as
        /// index plus product name, for example "0 - &lt;product name&gt;". DeviceNumber keeps the
        /// raw index so the device can be opened later.
        /// </summary>
        private System.Collections.Generic.List<AudioDeviceItem> GetInputDevices()
        {
            var devices = new System.Collections.Generic.List<AudioDeviceItem>();

            try
            {
                int count = WaveInEvent.DeviceCount;

                for (int i = 0; i < count; i++)
                {
                    WaveInCapabilities caps = WaveInEvent.GetCapabilities(i);

                    AudioDeviceItem item = new AudioDeviceItem();
                    item.DeviceNumber = i;
                    item.Name = i.ToString() + " - " + caps.ProductName;

                    devices.Add(item);
                }
            }
            catch (System.Exception ex)
            {
                // Devices read before a failure stay in the list; the failure is only logged.
                AppLogger.Error("GetInputDevices failed.", ex);
            }

            // The list is never returned empty. With no devices, or a failure before the first
            // one, a single placeholder entry with DeviceNumber 0 is added so bindings always have
            // something to select.
            if (devices.Count == 0)
            {
                AudioDeviceItem item = new AudioDeviceItem();
                item.DeviceNumber = 0;
                item.Name = "No microphone devices found";

                devices.Add(item);
            }

            return devices;
        }

        /// <summary>
        /// Builds the playback device list. Unlike the input list it always starts with a -1 entry
        /// for the default output, so it is never empty even when enumeration yields nothing or
        /// fails. Real devices follow with their own index, so list position is device number plus
        /// one.
        /// </summary>
        private System.Collections.Generic.List<AudioDeviceItem> GetOutputDevices()
        {
            var devices = new System.Collections.Generic.List<AudioDeviceItem>();

            AudioDeviceItem defaultItem = new AudioDeviceItem();
            defaultItem.DeviceNumber = -1;
            defaultItem.Name = "Default Windows Output";

            devices.Add(defaultItem);

            try
            {
                int count = WaveOut.DeviceCount;

                for (int i = 0; i < count; i++)
                {
                    WaveOutCapabilities caps = WaveOut.GetCapabilities(i);

                    AudioDeviceItem item = new AudioDeviceItem();
                    item.DeviceNumber = i;
                    item.Name = i.ToString() + " - " + caps.ProductName;

                    devices.Add(item);
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("GetOutputDevices failed.", ex);
            }

            return devices;
        }

        /// <summary>
        /// Resolves the stored input index to the product name the driver reports now. The index is
        /// checked against the current DeviceCount, so a negative or out-of-range value falls
        /// through to the generic label, as does a lookup failure.
        /// </summary>
        private string GetSelectedInputDeviceName()
        {
            try
            {
                if (selectedInputDeviceNumber >= 0 &&
                    selectedInputDeviceNumber < WaveInEvent.DeviceCount)
                {
                    WaveInCapabilities caps = WaveInEvent.GetCapabilities(selectedInputDeviceNumber);
                    return caps.ProductName;
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("GetSelectedInputDeviceName failed.", ex);
            }

            return "Default microphone";
        }

        /// <summary>
        /// Output names follow the same scheme as GetOutputDevices. A value of -1 maps to the
        /// default label before any device query, a valid index yields the live product name, and
        /// anything else also returns the default label.
        /// </summary>
        private string GetSelectedOutputDeviceName()
        {
            try
            {
                if (selectedOutputDeviceNumber == -1)
                {
                    return "Default Windows Output";
                }

                if (selectedOutputDeviceNumber >= 0 &&
                    selectedOutputDeviceNumber < WaveOut.DeviceCount)
                {
                    return WaveOut.GetCapabilities(selectedOutputDeviceNumber).ProductName;
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("GetSelectedOutputDeviceName failed.", ex);
            }

            return "Default Windows Output";
        }
        /// <summary>
        /// Styles a context menu from the current skin: first the shared style resource if the
        /// application has one, then explicit background, text, border and padding values taken
        /// from RczSkinManager.CurrentSkin. With no current skin it returns after the style step
        /// and attaches no Opened handler.
        /// </summary>
        private static void ApplyCurrentSkinToContextMenu(System.Windows.Controls.ContextMenu menu)
        {
            if (menu == null)
            {
                return;
            }

            System.Windows.Style menuStyle = System.Windows.Application.Current != null
                ? System.Windows.Application.Current.TryFindResource("RczProfessionalContextMenuStyle") as System.Windows.Style
                : null;

            if (menuStyle != null)
            {
                menu.Style = menuStyle;
            }

            var skin = RczSkinManager.CurrentSkin;
            if (skin == null)
            {
                return;
            }

            menu.Background = RczSkinManager.CreateCleanPanelBrush(skin);
            menu.Foreground = new System.Windows.Media.SolidColorBrush(skin.TextPrimary);
            menu.BorderBrush = new System.Windows.Media.SolidColorBrush(skin.BorderColor);
            menu.BorderThickness = new System.Windows.Thickness(1);
            menu.Padding = new System.Windows.Thickness(4);

            // The right-click handler calls this on an empty menu and adds items afterwards. For
            // that reason each direct MenuItem child is skinned when the menu opens, and the
            // background is rebuilt from whatever skin is current at that moment. Children that
            // are not MenuItems are left alone.
            menu.Opened += (s, args) =>
            {
                menu.Background = RczSkinManager.CreateCleanPanelBrush(RczSkinManager.CurrentSkin);

                for (int i = 0; i < menu.Items.Count; i++)
                {
                    System.Windows.Controls.MenuItem childItem = menu.Items[i] as System.Windows.Controls.MenuItem;

                    if (childItem != null)
                    {
                        ApplyCurrentSkinToMenuItem(childItem);
                    }
                }
            };
        }

        /// <summary>
        /// Per-item counterpart of ApplyCurrentSkinToContextMenu. It applies the shared item style
        /// when found, then skin colors and a 12 by 7 padding. A null item stops it at once; no
        /// current skin stops it after the style step.
        /// </summary>
        private static void ApplyCurrentSkinToMenuItem(System.Windows.Controls.MenuItem item)
        {
            if (item == null)
            {
                return;
            }

            System.Windows.Style itemStyle = System.Windows.Application.Current != null
                ? System.Windows.Application.Current.TryFindResource("RczProfessionalMenuItemStyle") as System.Windows.Style
                : null;

            if (itemStyle != null)
            {
                item.Style = itemStyle;
            }

            var skin = RczSkinManager.CurrentSkin;
            if (skin == null)
            {
                return;
            }

            item.Background = RczSkinManager.CreateCleanPanelBrush(skin);
            item.Foreground = new System.Windows.Media.SolidColorBrush(skin.TextPrimary);
            item.BorderBrush = new System.Windows.Media.SolidColorBrush(skin.BorderColor);
            item.Padding = new System.Windows.Thickness(12, 7, 12, 7);
        }

        /// <summary>
        /// Every entry in the user menu is made here so all share the same font and skin treatment;
        /// skinning runs again when the menu opens.
        /// </summary>
        private System.Windows.Controls.MenuItem CreateCyberContextMenuItem(string header)
        {
            System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
            item.Header = header;
            item.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            item.FontWeight = System.Windows.FontWeights.SemiBold;

            ApplyCurrentSkinToMenuItem(item);

            return item;
        }

        /// <summary>
        /// Handles the tunnelling right-button press on the room user list by building a new
        /// context menu for the row under the pointer. The menu is rebuilt on each press, so labels
        /// such as mute or friend status reflect state at that moment. Each action closure captures
        /// the cleaned name rather than the list item. Any failure is logged and reported as a
        /// system chat message, including an original source that is not a DependencyObject.
        /// </summary>
        private void UsersListBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // OriginalSource is usually an inner element of the row template, so the walk
                // climbs to the enclosing ListBoxItem. A press outside any row returns early and
                // leaves default handling untouched.
                System.Windows.Controls.ListBoxItem clickedItem =
                    FindVisualParent<System.Windows.Controls.ListBoxItem>((System.Windows.DependencyObject)e.OriginalSource);

                if (clickedItem == null)
                {
                    return;
                }

                // The row is selected explicitly so the clicked user is also the list's selection
                // while the menu is open.
                clickedItem.IsSelected = true;

                string text = GetDisplayTextFromListItem(clickedItem);
                string selectedUser = CleanUserDisplayName(text);

                if (string.IsNullOrWhiteSpace(selectedUser))
                {
                    return;
                }

                // The local name is cleaned separately. Each self check below compares against it
                // case-insensitively, so no call, invite, kick, mute or friend entries appear for
                // the user's own row.
                string myName = CleanNetworkText(username);

                System.Windows.Controls.ContextMenu userMenu = new System.Windows.Controls.ContextMenu();
                ApplyCurrentSkinToContextMenu(userMenu);

                // Disabled header row showing whose menu this is; it triggers nothing.
                System.Windows.Controls.MenuItem headerItem = CreateCyberContextMenuItem("☠ " + selectedUser);
                headerItem.IsEnabled = false;
                userMenu.Items.Add(headerItem);

                System.Windows.Controls.MenuItem privateItem = CreateCyberContextMenuItem("Private Message");

                privateItem.Click += (s, args) =>
                {
                    OpenPrivateMessageWindow(selectedUser, true);
                };

                userMenu.Items.Add(privateItem);

                // Call and invite entries appear only while the connection state counts as active
                // and the target is someone else.
                if (IsConnectionActive(CurrentConnectionRoomState) &&
                    !string.Equals(selectedUser, myName, System.StringComparison.OrdinalIgnoreCase))
                {
                    System.Windows.Controls.MenuItem conferenceItem = CreateCyberContextMenuItem("Invite To Camera Conference");
                    // The click is marked handled and the menu closed before awaiting, so the menu
                    // does not stay open while the invite call runs.
                    conferenceItem.Click += async (s, args) =>
                    {
                        if (args != null)
                        {
                            args.Handled = true;
                        }

                        userMenu.IsOpen = false;
                        PlayButtonClickSound();
                        await InviteRoomRosterUserToCameraConferenceAsync(selectedUser);
                    };
                    userMenu.Items.Add(conferenceItem);

                    System.Windows.Controls.MenuItem privateCameraItem = CreateCyberContextMenuItem("Start 1-on-1 Private Camera Call");
                    privateCameraItem.ToolTip = "Start a private camera call with this user. You can invite friends afterward, up to 10 people total.";
                    privateCameraItem.Click += async (s, args) =>
                    {
                        PlayButtonClickSound();
                        await StartPrivateCameraConferenceFromUserMenuAsync(selectedUser);
                    };
                    userMenu.Items.Add(privateCameraItem);

                    // The label reflects whether the current room is private; the same send method
                    // is used either way.
                    System.Windows.Controls.MenuItem inviteItem = CreateCyberContextMenuItem(currentRoomIsPrivate ? "Invite To Private Room" : "Invite To Current Room");
                    inviteItem.Click += async (s, args) =>
                    {
                        await SendPrivateRoomInvite(selectedUser);
                    };
                    userMenu.Items.Add(inviteItem);
                }

                // Kick rights come from being the creator in any room, or from hosting a private
                // room. The private-host flag counts only while the current room is private.
                bool canKickThisUser =
                    currentUserIsCreator ||
                    (currentRoomIsPrivate && currentUserIsPrivateRoomHost);

                if (canKickThisUser)
                {
                    if (!string.Equals(selectedUser, myName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        System.Windows.Controls.MenuItem kickItem = CreateCyberContextMenuItem(currentRoomIsPrivate ? "Kick From Private Room" : "Kick From Current Room");
                        kickItem.Click += async (s, args) =>
                        {
                            await ShowPrivateRoomKickWindow(selectedUser);
                        };
                        userMenu.Items.Add(kickItem);
                    }
                }

                if (!string.Equals(selectedUser, myName, System.StringComparison.OrdinalIgnoreCase))
                {
                    // The label is fixed when the menu is built: it offers unmute if the name is
                    // already in mutedVoiceUsers. The toggle itself runs on click.
                    bool alreadyMuted = mutedVoiceUsers.Contains(selectedUser);

                    System.Windows.Controls.MenuItem muteItem = CreateCyberContextMenuItem(alreadyMuted ? "Unmute for This Session" : "Mute for This Session Only");
                    muteItem.ToolTip = "Locally mutes this person's room voice until Reapers Chat Zone is closed.";
                    muteItem.Click += (s, args) =>
                    {
                        ToggleUserVoiceMute(selectedUser);
                    };
                    userMenu.Items.Add(muteItem);
                }
                if (!string.Equals(selectedUser, myName, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Both lists may be null and hold decorated names, so each entry is cleaned
                    // before a case-insensitive comparison with the target.
                    bool isAlreadyFriend = friendNames != null &&
                        friendNames.Exists(friendName => string.Equals(CleanUserDisplayName(friendName), selectedUser, System.StringComparison.OrdinalIgnoreCase));
                    bool hasPendingRequest = pendingFriendRequests != null &&
                        pendingFriendRequests.Exists(requestName => string.Equals(CleanUserDisplayName(requestName), selectedUser, System.StringComparison.OrdinalIgnoreCase));

                    string friendMenuText = isAlreadyFriend
                        ? "Already Friends"
                        : hasPendingRequest
                            ? "Friend Request Pending"
                            : "Add as Friend";

                    var friendRequestItem = CreateCyberContextMenuItem(friendMenuText);
                    // The item is added even when a request is not possible. It is then disabled,
                    // and the label and tooltip say why. A disconnected state also disables it but
                    // keeps the Add as Friend wording.
                    friendRequestItem.IsEnabled = !isAlreadyFriend && !hasPendingRequest && IsConnectionActive(CurrentConnectionRoomState);
                    friendRequestItem.ToolTip = isAlreadyFriend
                        ? selectedUser + " is already in your Friends List."
                        : hasPendingRequest
                            ? "A friend request involving " + selectedUser + " is already pending."
                            : "Send a friend request to " + selectedUser + ".";
                    friendRequestItem.Click += async (s, args) =>
                    {
                        PlayButtonClickSound();
                        await SendFriendCommand("REQUEST", selectedUser);
                    };
                    userMenu.Items.Add(friendRequestItem);
                }
                System.Windows.Controls.MenuItem cancelItem = CreateCyberContextMenuItem("Cancel");

                cancelItem.Click += (s, args) =>
                {
                    userMenu.IsOpen = false;
                };

                userMenu.Items.Add(cancelItem);

                // The menu is attached to the clicked row and opened immediately in code, and the
                // press is marked handled so the same click is not processed further.
                clickedItem.ContextMenu = userMenu;
                userMenu.IsOpen = true;

                e.Handled = true;
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("UsersListBox_PreviewMouseRightButtonDown failed.", ex);
                AddSystemMessage("[SYSTEM] User menu failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the nearest element of type T, starting with child itself, or null at the root.
        /// VisualTreeHelper.GetParent throws for objects that are not visuals, and here that
        /// exception reaches the caller, unlike in FindAncestorControl.
        /// </summary>
        private T FindVisualParent<T>(System.Windows.DependencyObject child) where T : System.Windows.DependencyObject
        {
            while (child != null)
            {
                T parent = child as T;
                if (parent != null)
                {
                    return parent;
                }

                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }

            return null;
        }

        /// <summary>
        /// Reacts to the push-to-talk control of a private voice window. A press disables
        /// hands-free, makes sure private voice is running for this user, then turns on
        /// push-to-talk and sends a join. A release turns push-to-talk off and zeroes the local
        /// meter. The window state is refreshed on every path past the empty-name check.
        /// </summary>
        private void MainPrivatePushToTalkChanged(string user, bool ptt)
        {
            try
            {
                user = CleanUserDisplayName(user);

                if (string.IsNullOrWhiteSpace(user))
                {
                    return;
                }

                if (ptt)
                {
                    SetPrivateHandsFree(false, "private hands-free disabled");

                    // Starts or retargets the private voice session when it is off or aimed at
                    // someone else, using the voice window for this user.
                    if (!privateVoiceEnabled || !string.Equals(privateVoiceTargetCoordinator.TargetUser, user, System.StringComparison.OrdinalIgnoreCase))
                    {
                        StartPrivateVoiceForUser(user, GetPrivateVoiceWindowForTarget(user));
                    }

                    // The same test runs again because starting may not succeed. If voice is still
                    // off or aimed elsewhere, push-to-talk is not switched on and only the window
                    // state is updated.
                    if (!privateVoiceEnabled || !string.Equals(privateVoiceTargetCoordinator.TargetUser, user, System.StringComparison.OrdinalIgnoreCase))
                    {
                        UpdatePrivateVoiceWindowState();
                        return;
                    }

                    SetPrivatePushToTalk(true, "private PTT pressed after session start");
                    SendPrivateVoiceJoin(false);
                }
                else
                {
                    SetPrivatePushToTalk(false, "private PTT released");
                    SetPrivateLocalVoiceMeter(0);
                }

                UpdatePrivateVoiceWindowState();
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("MainPrivatePushToTalkChanged failed.", ex);
            }
        }

        /// <summary>
        /// Picks the user an action should apply to. It uses the room list's selection if that
        /// yields a name, otherwise the friends list selection with its online and offline markers
        /// removed. The friends placeholder row and the local user are rejected, and an empty
        /// string means nothing usable is selected.
        /// </summary>
        private string GetSelectedUserFromList()
        {
            try
            {
                string selectedFromListBox = GetSelectedUserFromListBox();

                if (!string.IsNullOrWhiteSpace(selectedFromListBox))
                {
                    return selectedFromListBox;
                }

                if (friendsListBox != null && friendsListBox.SelectedItem != null)
                {
                    string text = friendsListBox.SelectedItem.ToString();

                    if (!string.IsNullOrWhiteSpace(text) && !text.Contains("No friends yet"))
                    {
                        text = text.Replace("🟢 ONLINE", "").Replace("⚫ OFFLINE", "").Trim();
                        text = CleanUserDisplayName(text);

                        if (!string.IsNullOrWhiteSpace(text) &&
                            !string.Equals(text, username, System.StringComparison.OrdinalIgnoreCase))
                        {
                            return text;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("GetSelectedUserFromList failed.", ex);
            }

            return "";
        }

        /// <summary>
        /// Scales recorded bytes through VoiceService by micVolumeMultiplier. The multiplier is
        /// read on each call, so a change applies from the next buffer.
        /// </summary>
        private byte[] ApplyMicVolume(byte[] buffer, int bytesRecorded)
        {
            return VoiceService.ApplyMicVolume(buffer, bytesRecorded, micVolumeMultiplier);
        }

        /// <summary>
        /// Re-renders the participant list from the shared room, creator, muted, voice-active and
        /// talking sets, and does nothing until the list controller exists. The presence methods
        /// below call this so the local user's presence shows in the list.
        /// </summary>
        private void RefreshUserListDisplay()
        {
            if (roomParticipantListController == null)
            {
                return;
            }

            roomParticipantListController.Render(
                roomUsers,
                creatorUsers,
                mutedVoiceUsers,
                voiceActiveUsers,
                talkingUsers
            );
        }

        /// <summary>
        /// Asks the list controller for the row's user name when there is one; otherwise it falls
        /// back to the item's string form, cleaned.
        /// </summary>
        private string GetDisplayTextFromListItem(object item)
        {
            if (roomParticipantListController != null)
            {
                return roomParticipantListController.GetUserName(item);
            }

            return item == null ? string.Empty : CleanUserDisplayName(Convert.ToString(item));
        }

        /// <summary>
        /// Strips decorations from a list or network label to leave a plain user name. Example: "👑
        /// CREATOR:user1 [MUTED]" loses the [MUTED] and CREATOR: tokens, then the crown, and trims
        /// to "user1". Null gives an empty string.
        /// </summary>
        private string CleanUserDisplayName(string value)
        {
            if (value == null)
            {
                return "";
            }

            // These token removals are case-sensitive and apply anywhere in the text, not just at
            // the start, so they also remove the same text from inside a name.
            value = value.Replace("[MUTED]", "");
            value = value.Replace("CREATOR:", "");
            value = value.Replace("ADMIN:", "");
            value = value.Replace("MODERATOR:", "");
            value = value.Replace("OWNER:", "");
            value = value.Replace("VIP:", "");
            value = value.Replace("DJ:", "");
            value = value.Replace("PREMIUM:", "");
            value = value.Replace("FRIEND:", "");
            value = value.Replace("USER:", "");

            // A ListBoxItem's default string form is its type name, a colon and its content, so
            // everything up to and including "ListBoxItem:" is dropped. Example:
            // "System.Windows.Controls.ListBoxItem: user1" becomes " user1".
            int listBoxIndex = value.IndexOf("ListBoxItem:", StringComparison.OrdinalIgnoreCase);
            if (listBoxIndex >= 0)
            {
                value = value.Substring(listBoxIndex + "ListBoxItem:".Length);
            }

            // Removes one or more leading bracketed tags, so "[VIP] [DJ] user1" becomes "user1";
            // brackets later in the text stay.
            value = System.Text.RegularExpressions.Regex.Replace(value, @"^\s*(\[[^\]]+\]\s*)+", "");
            // Removes one leading role word followed by a dash or colon, case-insensitively, so
            // "member - user1" becomes "user1". Only the first such prefix is taken.
            value = System.Text.RegularExpressions.Regex.Replace(
                value,
                @"^\s*(Admin|Moderator|Owner|VIP|DJ|Premium|Friend|Member|Guest)\s*[-:]\s*",
                "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            value = value.Replace("🟢", "");
            value = value.Replace("👑", "");
            // The forms with a variation selector are removed before the bare symbols so no stray
            // U+FE0F is left behind.
            value = value.Replace("🛡\uFE0F", "");
            value = value.Replace("🛡", "");
            value = value.Replace("🤝", "");
            value = value.Replace("💠", "");
            value = value.Replace("💎", "");
            value = value.Replace("🎧", "");
            value = value.Replace("👤", "");
            value = value.Replace("🟡", "");
            value = value.Replace("🔇", "");
            value = value.Replace("🎤", "");
            value = value.Replace("🎙\uFE0F", "");
            value = value.Replace("🎙", "");
            value = value.Replace("🔴", "");
            value = value.Replace("🔊", "");

            // Line breaks, tabs, pipes and equals signs become spaces. The loop then collapses
            // runs of spaces until none remain, so "a|b", a newline and "  c" end as "a b c".
            value = value.Replace("\r", " ");
            value = value.Replace("\n", " ");
            value = value.Replace("\t", " ");

            value = value.Replace("|", " ");
            value = value.Replace("=", " ");
            value = value.Trim();

            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            return value;
        }
        /// <summary>
        /// Opens a non-modal viewer owned by this window, at once and in a loading state, then
        /// loads the image asynchronously with a token tied to the window's lifetime. Closing the
        /// window cancels the load. If the load fails, the error appears in the viewer while it is
        /// loaded; otherwise the address goes to OpenChatUrl.
        /// </summary>
        private async System.Threading.Tasks.Task ShowImageZoomViewerAsync(string imageUrl)
        {
            imageUrl = TrimChatUrl(imageUrl);
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                AppLogger.Warn("Image viewer was requested without an image source.");
                return;
            }

            // One token source per viewer. It is disposed in finally when this method ends, though
            // the window can still be closed later.
            var loadCancellation = new System.Threading.CancellationTokenSource();
            Windows.DesignerEditable.ImageViewerDesignerWindow viewer = null;
            bool viewerClosed = false;

            try
            {
                viewer = new Windows.DesignerEditable.ImageViewerDesignerWindow
                {
                    Title = "Image Viewer - Loading",
                    Width = 980.0,
                    Height = 720.0,
                    MinWidth = 520.0,
                    MinHeight = 380.0,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    ResizeMode = ResizeMode.CanResize
                };

                viewer.SetSourceUrl(imageUrl);
                viewer.SetLoading("Please wait…");
                viewer.OpenLinkRequested += OpenChatUrl;
                // Closing unhooks the link handler and cancels any pending load. The
                // ObjectDisposedException catch covers a close that happens after finally has
                // already disposed the token source.
                viewer.Closed += (sender, args) =>
                {
                    viewerClosed = true;
                    viewer.OpenLinkRequested -= OpenChatUrl;
                    try
                    {
                        if (!loadCancellation.IsCancellationRequested)
                        {
                            loadCancellation.Cancel();
                        }
                    }
                    catch (System.ObjectDisposedException)
                    {
                    }
                };

                viewer.Show();
                AppLogger.Info("Image viewer opened; loading source: " + imageUrl);

                var image = await Services.AsyncImageLoader.LoadViewerImageAsync(imageUrl, loadCancellation.Token);

                // The window may have been closed during the await, so nothing is written to it
                // unless it is still open and loaded and the load was not cancelled.
                if (viewerClosed || loadCancellation.IsCancellationRequested || viewer == null || !viewer.IsLoaded)
                {
                    return;
                }

                viewer.SetImage(image, "IMAGE VIEWER");
                viewer.Title = "Image Viewer";
                AppLogger.Info("Image viewer loaded image successfully: " + image.PixelWidth + "x" + image.PixelHeight + ".");
            }
            catch (System.OperationCanceledException)
            {
                // A cancellation, whether from closing the window or raised by the loader, is
                // logged as information only.
                AppLogger.Info("ShowImageZoomViewer image load cancelled.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("ShowImageZoomViewer failed for source: " + imageUrl + ".", ex);

                // If the viewer was closed or never loaded, the address is opened through
                // OpenChatUrl instead.
                if (viewer != null && viewer.IsLoaded)
                {
                    viewer.Title = "Image Viewer - Load Failed";
                    viewer.SetFailure(
                        "The image could not be loaded. The source may no longer exist or the file server may be unavailable.\n\n" + ex.Message);
                }
                else
                {
                    OpenChatUrl(imageUrl);
                }
            }
            finally
            {
                loadCancellation.Dispose();
            }
        }

        /// <summary>
        /// Same upward visual-tree walk as FindVisualParent, including source itself, but any
        /// exception from the walk is logged and turned into a null result.
        /// </summary>
        private T FindAncestorControl<T>(DependencyObject source) where T : DependencyObject
        {
            try
            {
                DependencyObject current = source;
                while (current != null)
                {
                    T match = current as T;
                    if (match != null)
                    {
                        return match;
                    }

                    current = VisualTreeHelper.GetParent(current);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("FindAncestorControl failed.", ex);
            }

            return null;
        }


        /// <summary>
        /// Applies only the whitespace and separator normalisation from CleanUserDisplayName,
        /// without removing tags, roles or symbols. Null gives an empty string.
        /// </summary>
        private string CleanDisplayText(string value)
        {
            if (value == null)
            {
                return "";
            }

            value = value.Replace("\r", " ");
            value = value.Replace("\n", " ");
            value = value.Replace("\t", " ");

            value = value.Replace("|", " ");
            value = value.Replace("=", " ");
            value = value.Trim();

            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            return value;
        }
        /// <summary>
        /// Detaches a private chat window from the main window after registering it. In WPF an
        /// owned window stays above its owner and closes with it, so clearing Owner lets it live on
        /// its own. ShowInTaskbar gives it its own taskbar entry, and the topmost setting comes
        /// from IsPrivateChatTopmostCompatibilityRequired.
        /// </summary>
        private void MakePrivateWindowIndependent(PrivateChatRuntimeWindow privateWindow)
        {
            try
            {
                if (privateWindow == null)
                {
                    return;
                }

                RegisterManagedPrivateChatWindow(privateWindow);

                privateWindow.Owner = null;
                privateWindow.ShowInTaskbar = true;
                privateWindow.SetMainWindowTopmostCompatibility(IsPrivateChatTopmostCompatibilityRequired());
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("MakePrivateWindowIndependent failed.", ex);
            }
        }
        /// <summary>
        /// Handles load failures of theme images. The error is logged with the element's name, the
        /// source is cleared, and a known image is swapped for its fallback element. Names are
        /// matched exactly and case-sensitively; any other image only loses its source.
        /// </summary>
        private void CriticalThemeImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            System.Windows.Controls.Image failedImage = sender as System.Windows.Controls.Image;
            string imageName = failedImage?.Name ?? "UnnamedImage";

            AppLogger.Error(
                "Critical UI image failed to load: " + imageName,
                e.ErrorException);

            if (failedImage == null)
            {
                return;
            }

            failedImage.Source = null;

            if (string.Equals(imageName, "ActiveThemeWindowImage", System.StringComparison.Ordinal))
            {
                // The window background image is hidden and replaced by a solid dark background on
                // the main frame plus the fallback surface, each touched only if present.
                failedImage.Visibility = System.Windows.Visibility.Collapsed;

                if (MainFrameBorder != null)
                {
                    MainFrameBorder.Background = new System.Windows.Media.SolidColorBrush(
                        RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(2, 5, 7)));
                }

                if (CriticalThemeFallbackSurface != null)
                {
                    CriticalThemeFallbackSurface.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else if (string.Equals(imageName, "HeaderLogo", System.StringComparison.Ordinal))
            {
                failedImage.Visibility = System.Windows.Visibility.Collapsed;

                if (HeaderLogoFallback != null)
                {
                    HeaderLogoFallback.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Public entry for changing the account presence. The requested state is kept only while
        /// the connection counts as active; otherwise Offline is stored, so an Away request while
        /// disconnected shows Offline. The dot and the user list are then refreshed from the stored
        /// value.
        /// </summary>
        public void SetHeaderPresence(HeaderPresenceState state)
        {
            headerPresenceState = IsConnectionActive(CurrentConnectionRoomState)
                ? state
                : HeaderPresenceState.Offline;
            ApplyHeaderPresenceDot();
            RefreshUserListDisplay();
        }

        /// <summary>
        /// Only the local user's row reflects headerPresenceState, matched case-insensitively after
        /// cleaning both names. Every other participant reads as Online, and so does any target
        /// when the local name is blank.
        /// </summary>
        private string GetRoomParticipantPresenceText(string targetUser)
        {
            string cleanTarget = CleanUserDisplayName(targetUser ?? string.Empty);
            string localUser = CleanUserDisplayName(username ?? string.Empty);

            if (!string.IsNullOrWhiteSpace(localUser) &&
                string.Equals(cleanTarget, localUser, System.StringComparison.OrdinalIgnoreCase))
            {
                switch (headerPresenceState)
                {
                    case HeaderPresenceState.Away:
                        return "Away";

                    case HeaderPresenceState.DoNotDisturb:
                        return "Do Not Disturb";

                    case HeaderPresenceState.Offline:
                        return "Offline";

                    default:
                        return "Online";
                }
            }

            return "Online";
        }

        /// <summary>
        /// Maps the presence text to a row color. Away gets a fixed amber and Do Not Disturb a
        /// fixed red-pink, while the Offline and Online colors pass through
        /// RczSkinManager.AdaptColor.
        /// </summary>
        private System.Windows.Media.Color GetRoomParticipantPresenceColor(string targetUser)
        {
            string presenceText = GetRoomParticipantPresenceText(targetUser);

            if (string.Equals(presenceText, "Away", System.StringComparison.OrdinalIgnoreCase))
            {
                return System.Windows.Media.Color.FromRgb(255, 190, 61);
            }

            if (string.Equals(presenceText, "Do Not Disturb", System.StringComparison.OrdinalIgnoreCase))
            {
                return System.Windows.Media.Color.FromRgb(255, 92, 125);
            }

            if (string.Equals(presenceText, "Offline", System.StringComparison.OrdinalIgnoreCase))
            {
                return RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(113, 128, 138));
            }

            return RczSkinManager.AdaptColor(System.Windows.Media.Color.FromRgb(131, 174, 184));
        }

        /// <summary>
        /// Brings header presence in line with sign-in and connection state, then repaints the dot,
        /// the user list and the notification badge. Signed out forces Offline and the default
        /// avatar. Signed in but disconnected also forces Offline. Once connected, Offline is
        /// lifted to Online while a chosen Away or Do Not Disturb is kept. Example: Away, then a
        /// connection drop stores Offline, and reconnecting through this method gives Online, not
        /// Away.
        /// </summary>
        private void RefreshHeaderPresencePresentation(bool signedIn, string displayName, char fallbackInitial)
        {
            if (!signedIn)
            {
                headerPresenceState = HeaderPresenceState.Offline;
                ApplyHeaderDefaultAvatar();
            }
            else
            {
                if (!IsConnectionActive(CurrentConnectionRoomState))
                {
                    headerPresenceState = HeaderPresenceState.Offline;
                }
                else if (headerPresenceState == HeaderPresenceState.Offline)
                {
                    headerPresenceState = HeaderPresenceState.Online;
                }

                TryLoadHeaderAvatar(displayName);
            }

            ApplyHeaderPresenceDot();
            RefreshUserListDisplay();
            UpdateHeaderNotificationBadge();
        }

        /// <summary>
        /// Shows the profile avatar for displayName, or the shared fallback image when none
        /// resolves. If an error is thrown, the default avatar is restored and the error logged.
        /// With no image element this does nothing.
        /// </summary>
        private void TryLoadHeaderAvatar(string displayName)
        {
            try
            {
                if (HeaderAvatarImage == null)
                {
                    return;
                }

                System.Windows.Media.ImageSource avatarImage =
                    ResolveProfileAvatarForUi(displayName) ??
                    Services.ReaperVisualIdentity.AvatarFallbackImage;

                // Any opacity animation is cleared first because an active WPF animation overrides
                // a local value, and the Opacity of 1.0 set next would otherwise not take effect.
                HeaderAvatarImage.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                HeaderAvatarImage.Source = avatarImage;
                HeaderAvatarImage.Opacity = 1.0;
                HeaderAvatarImage.Visibility = System.Windows.Visibility.Visible;

                // The initial-letter text is hidden whenever an image is shown.
                if (HeaderAvatarInitialText != null)
                {
                    HeaderAvatarInitialText.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch (System.Exception ex)
            {
                ApplyHeaderDefaultAvatar();
                AppLogger.Error("Header profile avatar load failed.", ex);
            }
        }

        /// <summary>
        /// Shows the shared fallback image at full opacity, clearing any opacity animation, and
        /// hides the initial-letter text; each element is optional.
        /// </summary>
        private void ApplyHeaderDefaultAvatar()
        {
            if (HeaderAvatarImage != null)
            {
                HeaderAvatarImage.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                HeaderAvatarImage.Source = Services.ReaperVisualIdentity.AvatarFallbackImage;
                HeaderAvatarImage.Opacity = 1.0;
                HeaderAvatarImage.Visibility = System.Windows.Visibility.Visible;
            }

            if (HeaderAvatarInitialText != null)
            {
                HeaderAvatarInitialText.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs when the avatar image fails to render after its source was set. The default is
        /// restored first, and the log level depends on whether an exception came with the event.
        /// </summary>
        private void HeaderAvatarImage_ImageFailed(object sender, System.Windows.ExceptionRoutedEventArgs e)
        {
            ApplyHeaderDefaultAvatar();

            if (e != null && e.ErrorException != null)
            {
                AppLogger.Error("Header profile avatar image failed; default Reaper restored.", e.ErrorException);
            }
            else
            {
                AppLogger.Info("Header profile avatar image failed; default Reaper restored.");
            }
        }

        /// <summary>
        /// Shows the default fallback image through ApplyHeaderDefaultAvatar, which keeps the
        /// initial-letter text hidden.
        /// </summary>
        private void ResetHeaderAvatarToInitial()
        {
            ApplyHeaderDefaultAvatar();
        }
        /// <summary>
        /// Paints the header dot from headerPresenceState and sets a matching tooltip and
        /// accessibility name. Online and Offline colors go through RczSkinManager.AdaptColor,
        /// while Away and Do Not Disturb use fixed colors. The default branch covers Offline and
        /// any other value.
        /// </summary>
        private void ApplyHeaderPresenceDot()
        {
            if (HeaderPresenceDot == null)
            {
                return;
            }

            string label;
            Color color;

            switch (headerPresenceState)
            {
                case HeaderPresenceState.Online:
                    label = "Online";
                    color = RczSkinManager.AdaptColor(Color.FromRgb(0, 255, 133));
                    break;
                case HeaderPresenceState.Away:
                    label = "Away";
                    color = Color.FromRgb(255, 190, 61);
                    break;
                case HeaderPresenceState.DoNotDisturb:
                    label = "Do not disturb";
                    color = Color.FromRgb(255, 74, 102);
                    break;
                default:
                    label = "Offline";
                    color = RczSkinManager.AdaptColor(Color.FromRgb(113, 128, 138));
                    break;
            }
            HeaderPresenceDot.Fill = new SolidColorBrush(color);
            HeaderPresenceDot.ToolTip = label;
            System.Windows.Automation.AutomationProperties.SetName(HeaderPresenceDot, "Account presence: " + label);
        }

        /// <summary>
        /// Creates the notification presentation controller on first use, handing it the header,
        /// private chat and social menu badge elements, and returns the same instance afterward.
        /// The controller keeps the elements that were present at the first call.
        /// </summary>
        private Services.Notifications.SocialNotificationPresentationController EnsureSocialNotificationPresentationController()
        {
            if (socialNotificationPresentationController == null)
            {
                socialNotificationPresentationController = new Services.Notifications.SocialNotificationPresentationController(
                    HeaderNotificationBadge,
                    HeaderNotificationBadgeText,
                    PrivateChatUnreadBadge,
                    PrivateChatUnreadBadgeText,
                    SocialPendingBadge,
                    SocialPendingBadgeText,
                    SocialPrivateMessageCountText,
                    SocialPendingMenuCountText,
                    SocialPrivateMessageCountTextOverflow,
                    SocialPendingMenuCountTextOverflow,
                    SocialMenuButton);
            }

            return socialNotificationPresentationController;
        }

}
}
