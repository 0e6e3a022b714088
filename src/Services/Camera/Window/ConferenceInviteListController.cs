/*
 * Keeps the list of people who can be invited to a conference and mirrors it into a ListBox,
 * filtered by the text in a search box. Refresh rebuilds the candidates from room users and then
 * friends, skipping blanks, the current user and case-insensitive repeats, then refilters and
 * reselects what was selected before. Until Attach supplies the controls, the filter and selection
 * methods return early or do nothing. GetSelectedPeople falls back to the typed search text when
 * nothing is selected, so a name that is not listed can still be invited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Owns conference participant list, search, and selection behavior.
    /// </summary>
    internal sealed class ConferenceInviteListController
    {
        private readonly Func<string> currentUsernameProvider;
        /// <summary>
        /// Master candidate set; the ListBox Items hold only the filtered view that ApplySearch
        /// builds from it.
        /// </summary>
        private readonly ObservableCollection<string> availablePeople = new ObservableCollection<string>();
        private TextBox searchBox;
        private ListBox peopleList;

        public ConferenceInviteListController(Func<string> currentUsernameProvider)
        {
            this.currentUsernameProvider = currentUsernameProvider ?? (() => string.Empty);
        }

        public void Attach(TextBox search, ListBox list)
        {
            // Unhooks the previous search box before replacing it, so an old box no longer drives
            // filtering.
            if (searchBox != null) searchBox.TextChanged -= SearchBox_TextChanged;
            searchBox = search;
            peopleList = list;
            if (searchBox != null) searchBox.TextChanged += SearchBox_TextChanged;
            ApplySearch();
        }

        public void LoadDesignerSamples()
        {
            availablePeople.Clear();
            availablePeople.Add("Friend One");
            availablePeople.Add("Friend Two");
            availablePeople.Add("Room Member");
            ApplySearch();
        }

        public void Refresh(IEnumerable<string> roomUsers, IEnumerable<string> friends)
        {
            // Captured before the rebuild because ApplySearch clears the ListBox items, which
            // discards the selection.
            List<string> previous = GetSelectedPeople();
            availablePeople.Clear();
            // Room users are added first, so a name found in both sources keeps its room position
            // and the spelling it has there.
            AddUnique(roomUsers);
            AddUnique(friends);
            ApplySearch();
            RestoreSelection(previous);
        }

        public List<string> GetSelectedPeople()
        {
            List<string> selected = new List<string>();
            if (peopleList == null) return selected;
            foreach (object item in peopleList.SelectedItems)
            {
                string value = Convert.ToString(item);
                if (!string.IsNullOrWhiteSpace(value)) selected.Add(value.Trim());
            }

            // Fallback when nothing is selected: a typed name counts as the one selection unless
            // it equals the current username, ignoring case.
            if (selected.Count == 0 && searchBox != null)
            {
                string typedName = (searchBox.Text ?? string.Empty).Trim();
                string currentUsername = (currentUsernameProvider() ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(typedName) &&
                    !string.Equals(typedName, currentUsername, StringComparison.OrdinalIgnoreCase))
                {
                    selected.Add(typedName);
                }
            }
            return selected;
        }

        public void SelectByName(string username)
        {
            if (peopleList == null || string.IsNullOrWhiteSpace(username)) return;
            // Only the first case-insensitive match is selected and scrolled into view; with no
            // match the selection is left unchanged.
            for (int i = 0; i < peopleList.Items.Count; i++)
            {
                string value = Convert.ToString(peopleList.Items[i]);
                if (string.Equals(value, username, StringComparison.OrdinalIgnoreCase))
                {
                    peopleList.SelectedIndex = i;
                    peopleList.ScrollIntoView(peopleList.Items[i]);
                    return;
                }
            }
        }

        public void ApplyFilter()
        {
            ApplySearch();
        }

        public void SelectAll()
        {
            peopleList?.SelectAll();
        }

        public void ClearSelection()
        {
            peopleList?.UnselectAll();
        }

        public void SetMultiSelection(bool enabled)
        {
            // Called from the capability gate; Multiple mode lets clicks toggle items without
            // modifier keys.
            if (peopleList != null)
                peopleList.SelectionMode = enabled ? SelectionMode.Multiple : SelectionMode.Single;
        }

        public void Dispose()
        {
            if (searchBox != null) searchBox.TextChanged -= SearchBox_TextChanged;
            searchBox = null;
            peopleList = null;
            availablePeople.Clear();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearch();
        }

        private void AddUnique(IEnumerable<string> values)
        {
            if (values == null) return;
            string currentUsername = (currentUsernameProvider() ?? string.Empty).Trim();
            foreach (string value in values)
            {
                string name = (value ?? string.Empty).Trim();
                // Names are trimmed before comparison, so " user1 " and "user1" count as one
                // entry.
                if (name.Length == 0 || string.Equals(name, currentUsername, StringComparison.OrdinalIgnoreCase))
                    continue;

                bool exists = false;
                // A linear, case-insensitive scan keeps the first spelling seen, so "UserA"
                // followed by "usera" leaves only "UserA".
                for (int i = 0; i < availablePeople.Count; i++)
                {
                    if (string.Equals(availablePeople[i], name, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists) availablePeople.Add(name);
            }
        }

        private void ApplySearch()
        {
            if (peopleList == null) return;
            string filter = searchBox == null ? string.Empty : (searchBox.Text ?? string.Empty).Trim();
            // The view is rebuilt from scratch on every keystroke, which also clears any
            // selection; Refresh restores it afterwards.
            peopleList.Items.Clear();

            bool exactExists = false;
            for (int i = 0; i < availablePeople.Count; i++)
            {
                string value = availablePeople[i];
                // The exact-match flag looks at every candidate, and an exact match always passes
                // the substring test as well.
                if (string.Equals(value, filter, StringComparison.OrdinalIgnoreCase)) exactExists = true;
                if (filter.Length == 0 || value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    peopleList.Items.Add(value);
            }

            string currentUsername = (currentUsernameProvider() ?? string.Empty).Trim();
            // Appends the raw filter as an extra row when no candidate equals it. For example,
            // filter "user" with candidates "UserA" and "UserB" shows "UserA", "UserB", "user".
            if (filter.Length > 0 && !exactExists && !string.Equals(filter, currentUsername, StringComparison.OrdinalIgnoreCase))
                peopleList.Items.Add(filter);
        }

        private void RestoreSelection(IEnumerable<string> selected)
        {
            if (peopleList == null || selected == null) return;
            // Case-insensitive set, so a saved "USERA" reselects the row "UserA".
            HashSet<string> set = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < peopleList.Items.Count; i++)
            {
                string value = Convert.ToString(peopleList.Items[i]);
                if (!set.Contains(value ?? string.Empty)) continue;
                // In Single mode only the first remembered name found is reselected; in other
                // modes every matching row is added.
                if (peopleList.SelectionMode == SelectionMode.Single)
                {
                    peopleList.SelectedItem = peopleList.Items[i];
                    return;
                }
                peopleList.SelectedItems.Add(peopleList.Items[i]);
            }
        }
    }
}
