/*
 * Holds the participant list rows as an observable collection, so bound controls update as rows
 * change. Replace trims and copies non-blank names and adds a single "No active participants" row
 * when none remain; the paging controller's name normalizer treats that row as empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ObneBex.Services.Camera.Window
{
    internal sealed class ConferenceParticipantViewModel
    {
        private readonly ObservableCollection<string> rows = new ObservableCollection<string>();

        public ObservableCollection<string> Rows
        {
            get { return rows; }
        }

        public void Replace(IEnumerable<string> users)
        {
            rows.Clear();
            if (users != null)
            {
                foreach (string user in users)
                {
                    if (!string.IsNullOrWhiteSpace(user))
                        rows.Add(user.Trim());
                }
            }

            if (rows.Count == 0)
                rows.Add("No active participants");
        }

        /// <summary>
        /// Fixed sample rows that bypass Replace and its placeholder logic.
        /// </summary>
        public void LoadDesignerSamples()
        {
            rows.Clear();
            rows.Add("Local User  •  Camera On");
            rows.Add("Participant 2  •  Connected");
        }
    }
}
