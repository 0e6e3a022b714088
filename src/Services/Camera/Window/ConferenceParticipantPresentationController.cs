/*
 * Builds the conference roster rows for a participant ListBox and copies them into an optional
 * admin ListBox. Present trims each row and appends [PINNED] and [SPEAKING] tags to the rows whose
 * user matches the pinned user or active speaker. It then hands the rows to the view model, whose
 * Rows collection is bound to the main list. The admin list is filled item by item from those
 * rows, keeps its selection by username across refreshes, and shows a placeholder row when empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Applies conference roster presentation, pinning, and speaking indicators.
    /// </summary>
    internal sealed class ConferenceParticipantPresentationController
    {
        private readonly ConferenceParticipantViewModel viewModel;
        private readonly ListBox participantList;
        private ListBox adminParticipantList;

        public ConferenceParticipantPresentationController(ConferenceParticipantViewModel viewModel,
            ListBox participantList, ListBox adminParticipantList)
        {
            // The view model is required because Rows and Present read it directly; both list
            // boxes are optional.
            this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            this.participantList = participantList;
            this.adminParticipantList = adminParticipantList;

            if (this.participantList != null)
                this.participantList.ItemsSource = this.viewModel.Rows;
        }

        public ObservableCollection<string> Rows
        {
            get { return viewModel.Rows; }
        }

        public void AttachAdminParticipantList(ListBox listBox)
        {
            adminParticipantList = listBox;
            RefreshAdminRoster();
        }

        public void Present(IEnumerable<string> participantRows, string pinnedUser, string activeSpeaker)
        {
            List<string> rows = new List<string>();
            if (participantRows != null)
            {
                foreach (string item in participantRows)
                {
                    if (string.IsNullOrWhiteSpace(item)) continue;
                    string localRow = item.Trim();
                    string localUser = ExtractUsername(localRow);
                    // The tag is added only if the row does not already contain the word, so rows
                    // that arrive already tagged are not tagged twice. For example, pinned "host"
                    // turns "host" into "host  [PINNED]".
                    if (!string.IsNullOrWhiteSpace(pinnedUser) &&
                        string.Equals(localUser, pinnedUser, StringComparison.OrdinalIgnoreCase) &&
                        localRow.IndexOf("PINNED", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        localRow += "  [PINNED]";
                    }
                    if (!string.IsNullOrWhiteSpace(activeSpeaker) &&
                        string.Equals(localUser, activeSpeaker, StringComparison.OrdinalIgnoreCase) &&
                        localRow.IndexOf("SPEAKING", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        localRow += "  [SPEAKING]";
                    }
                    rows.Add(localRow);
                }
            }

            // Rows are replaced before the admin roster refresh because that refresh copies from
            // viewModel.Rows.
            viewModel.Replace(rows);
            RefreshAdminRoster();
        }

        public string GetSelectedAdminParticipant()
        {
            if (adminParticipantList == null) return string.Empty;
            string selected = Convert.ToString(adminParticipantList.SelectedItem);
            if (string.IsNullOrWhiteSpace(selected) ||
                selected.StartsWith("No active", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return ExtractUsername(selected);
        }

        private void RefreshAdminRoster()
        {
            if (adminParticipantList == null) return;
            // Read before Items.Clear, which would otherwise drop the selection before it could be
            // restored.
            string current = GetSelectedAdminParticipant();
            adminParticipantList.Items.Clear();
            foreach (string row in viewModel.Rows)
                adminParticipantList.Items.Add(row);
            if (adminParticipantList.Items.Count == 0)
            {
                adminParticipantList.Items.Add("No active participants");
                return;
            }
            // The selection is matched by extracted username, so a row that gains or loses a tag
            // between refreshes stays selected.
            if (string.IsNullOrWhiteSpace(current)) return;
            foreach (object item in adminParticipantList.Items)
            {
                if (string.Equals(ExtractUsername(Convert.ToString(item)), current, StringComparison.OrdinalIgnoreCase))
                {
                    adminParticipantList.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the text before the first " [" marker. For example, "host  [PINNED]  [SPEAKING]"
        /// finds " [" at index 5, and "host " trims to "host".
        /// </summary>
        private static string ExtractUsername(string row)
        {
            if (string.IsNullOrWhiteSpace(row)) return string.Empty;
            int markerIndex = row.IndexOf(" [", StringComparison.Ordinal);
            if (markerIndex > 0) return row.Substring(0, markerIndex).Trim();
            int doubleSpaceMarker = row.IndexOf("  [", StringComparison.Ordinal);
            if (doubleSpaceMarker > 0) return row.Substring(0, doubleSpaceMarker).Trim();
            return row.Trim();
        }
    }
}
