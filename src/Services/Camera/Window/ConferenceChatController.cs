/*
 * Connects a chat history list and an input box to a conference send delegate. Attach hooks the
 * Return key of the input box to SendCurrentAsync, which trims the text, awaits the delegate, adds
 * a "You: " row to the history and then clears the box. The controller holds at most one pair of
 * controls at a time, and Detach unhooks the key handler and forgets both. Status messages go
 * through an optional callback that may be null.
 */
using ObneBex.Services.Chat;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObneBex.Services.Camera.Window
{
    internal sealed class ConferenceChatController
    {
        private readonly Func<string, Task> sendAsync;
        private readonly Action<string, bool> setStatus;
        private ListBox historyList;
        private TextBox inputBox;

        public ConferenceChatController(Func<string, Task> sendAsync, Action<string, bool> setStatus)
        {
            this.sendAsync = sendAsync ?? throw new ArgumentNullException(nameof(sendAsync));
            this.setStatus = setStatus;
        }

        public void Attach(ListBox history, TextBox input)
        {
            // Detaching first unhooks any previous input box, so calling Attach twice with the
            // same box does not subscribe twice and send each message twice.
            Detach();
            historyList = history;
            inputBox = input;
            EmojiPaletteService.ConfigureColorEmojiHistory(historyList);
            if (inputBox != null) inputBox.KeyDown += InputBox_KeyDown;
        }

        public void Detach()
        {
            if (inputBox != null) inputBox.KeyDown -= InputBox_KeyDown;
            historyList = null;
            inputBox = null;
        }

        public async Task SendCurrentAsync()
        {
            // A missing input box counts as empty text, so an unattached controller reports a
            // status error and sends nothing.
            string raw = inputBox?.Text ?? "";
            if (string.IsNullOrWhiteSpace(raw))
            {
                setStatus?.Invoke("Enter a conference message first.", true);
                return;
            }

            string normalized = raw.Trim();
            // The history row is added only after the delegate completes, so a throwing send adds
            // no row and leaves the text in the box; resuming on the captured context lets the
            // control calls below run on the UI thread.
            await sendAsync(normalized).ConfigureAwait(true);
            if (historyList != null)
            {
                string text = "You: " + normalized;
                EmojiPaletteService.AppendColorEmojiHistoryRow(historyList, text);
            }
            if (inputBox != null)
            {
                inputBox.Clear();
                inputBox.Focus();
            }
        }

        public void AddSystemMessage(string message)
        {
            if (historyList == null || string.IsNullOrWhiteSpace(message)) return;
            EmojiPaletteService.AppendColorEmojiHistoryRow(historyList, message);
        }

        private async void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return sends. The key is marked handled so it is not processed further.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // Nothing awaits an async void handler, so failures must be caught here; they are
            // logged and shown as an error status using the innermost exception message.
            try { await SendCurrentAsync().ConfigureAwait(true); }
            catch (Exception ex) { AppLogger.Error("Conference chat send failed.", ex); setStatus?.Invoke("Conference message failed: " + ex.GetBaseException().Message, true); }
        }
    }
}
