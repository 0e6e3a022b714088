/*
 * Runs one asynchronous conference action at a time, wrapping it in busy-state, status and refresh
 * callbacks supplied by the owner. RunAsync shows the working text, awaits the action, and reports
 * any exception as an error status. The finally block clears the busy flag, restores the
 * presentation and refreshes whether the action succeeded or failed.
 */
using System;
using System.Threading.Tasks;

namespace ObneBex.Services.Camera.Window
{
    /// <summary>
    /// Serializes conference UI actions and owns busy-state presentation/failure reporting.
    /// </summary>
    internal sealed class ConferenceActionCoordinator
    {
        private readonly Action<bool> setBusyPresentation;
        private readonly Action<string, bool> setStatus;
        private readonly Action refresh;

        public ConferenceActionCoordinator(Action<bool> setBusyPresentation, Action<string, bool> setStatus, Action refresh)
        {
            this.setBusyPresentation = setBusyPresentation;
            this.setStatus = setStatus;
            this.refresh = refresh;
        }

        public bool IsBusy { get; private set; }

        public async Task RunAsync(string workingText, Func<Task> action)
        {
            // A call made while another action is running returns at once without running its
            // action or touching status; it is not queued.
            if (IsBusy) return;
            IsBusy = true;
            setBusyPresentation?.Invoke(true);
            setStatus?.Invoke(workingText ?? string.Empty, false);
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the finally callbacks
                // run back on the caller's thread.
                if (action != null) await action().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                setStatus?.Invoke("Conference action failed: " + ex.GetBaseException().Message, true);
            }
            finally
            {
                IsBusy = false;
                setBusyPresentation?.Invoke(false);
                refresh?.Invoke();
            }
        }
    }
}
