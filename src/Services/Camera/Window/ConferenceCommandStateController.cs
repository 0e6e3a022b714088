/*
 * Applies one enablement rule to a fixed set of conference buttons. Every standard button follows
 * the busy flag, the accept and decline buttons also need a pending invite, and the paging
 * controller is told the same busy state. The constructor drops null and repeated buttons, so each
 * button is toggled once per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Centralizes conference command enablement so individual handlers do not duplicate busy-state policy.
    /// </summary>
    internal sealed class ConferenceCommandStateController
    {
        private readonly List<Button> standardButtons = new List<Button>();
        private readonly Button incomingAcceptButton;
        private readonly Button incomingDeclineButton;
        private readonly ConferenceCameraPagingController pagingController;

        public ConferenceCommandStateController(IEnumerable<Button> buttons,
            Button incomingAcceptButton,
            Button incomingDeclineButton,
            ConferenceCameraPagingController pagingController)
        {
            if (buttons != null)
            {
                foreach (Button button in buttons)
                {
                    // Reference equality on Button, so passing the same control twice adds it
                    // once.
                    if (button != null && !standardButtons.Contains(button))
                        standardButtons.Add(button);
                }
            }

            this.incomingAcceptButton = incomingAcceptButton;
            this.incomingDeclineButton = incomingDeclineButton;
            this.pagingController = pagingController;
        }

        public bool IsBusy { get; private set; }

        public void SetBusy(bool busy, bool hasIncomingInvite)
        {
            IsBusy = busy;
            bool enabled = !busy;
            foreach (Button button in standardButtons)
                button.IsEnabled = enabled;

            if (incomingAcceptButton != null)
                incomingAcceptButton.IsEnabled = enabled && hasIncomingInvite;
            if (incomingDeclineButton != null)
                incomingDeclineButton.IsEnabled = enabled && hasIncomingInvite;

            // Paging is kept in step with the buttons so camera paging cannot change during a busy
            // action.
            pagingController?.SetBusy(busy);
        }
    }
}
