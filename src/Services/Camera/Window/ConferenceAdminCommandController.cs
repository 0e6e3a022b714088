/*
 * Turns administrator actions on a conference participant into commands sent through the injected
 * sendCommandAsync delegate. Each command runs inside the runBusyAsync wrapper, so busy state and
 * failure reporting come from the owner. ExecuteSelectedAsync takes the participant from the
 * selectedParticipant provider. CreateMenuItem builds a styled menu entry whose click calls
 * ExecuteAsync with a fixed action and participant.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Owns administrator participant command routing and inline menu construction.
    /// </summary>
    internal sealed class ConferenceAdminCommandController
    {
        private readonly Func<string> selectedParticipant;
        private readonly Func<string, string, Task> sendCommandAsync;
        private readonly Func<string, Func<Task>, Task> runBusyAsync;
        private readonly Action<string, bool> setStatus;

        public ConferenceAdminCommandController(Func<string> selectedParticipant,
            Func<string, string, Task> sendCommandAsync,
            Func<string, Func<Task>, Task> runBusyAsync,
            Action<string, bool> setStatus)
        {
            this.selectedParticipant = selectedParticipant;
            this.sendCommandAsync = sendCommandAsync;
            this.runBusyAsync = runBusyAsync;
            this.setStatus = setStatus;
        }

        public async Task ExecuteSelectedAsync(string action, string workingText)
        {
            string participant = selectedParticipant?.Invoke() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(participant))
            {
                setStatus?.Invoke("Select a participant first.", true);
                return;
            }
            // Uses a generic completion text, while menu items name both the action and the
            // participant.
            await ExecuteAsync(action, participant, workingText, "Admin action completed.").ConfigureAwait(true);
        }

        public async Task ExecuteAsync(string action, string participant, string workingText, string completedText)
        {
            // Checked again here because menu items call this method directly and skip
            // ExecuteSelectedAsync.
            if (string.IsNullOrWhiteSpace(participant))
            {
                setStatus?.Invoke("Select a participant first.", true);
                return;
            }

            // runBusyAsync is called without a null check, so it must be supplied. The completion
            // status is set inside the wrapped action, so it appears only when the send finishes
            // without throwing.
            await runBusyAsync(workingText, async delegate
            {
                await sendCommandAsync(action, participant).ConfigureAwait(true);
                setStatus?.Invoke(completedText, false);
            }).ConfigureAwait(true);
        }

        public MenuItem CreateMenuItem(string header, string action, string participant)
        {
            MenuItem item = new MenuItem
            {
                Header = header,
                Foreground = new SolidColorBrush(Color.FromRgb(230, 242, 246)),
                Background = new SolidColorBrush(RczSkinManager.AdaptColor(Color.FromRgb(18, 29, 39))),
                Padding = new Thickness(10, 6, 10, 6)
            };
            // The handler captures header, action and participant at creation. For example, header
            // "Mute" with participant "user1" shows "Mute..." while running, then "Mute completed
            // for user1.".
            item.Click += async delegate
            {
                await ExecuteAsync(action, participant, header + "...", header + " completed for " + participant + ".").ConfigureAwait(true);
            };
            return item;
        }
    }
}
