using System;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Puts the camera conference test session back to idle: it stops the accept flash, the
    /// taskbar alert and the loopback test, resets the test state (incoming request, call fields,
    /// test results, counters and history), then refreshes every status text and the tiles and
    /// records the reset. Each step runs on its own, so one failing step does not stop the rest.
    /// </summary>
    internal sealed class CameraConferenceSessionResetCoordinator
    {
        private readonly Action[] stopSteps;
        private readonly Action resetTestState;
        private readonly Action[] refreshSteps;
        private readonly Action<string> addHistory;
        private readonly Action<string> addSystemMessage;

        internal CameraConferenceSessionResetCoordinator(
            Action stopAcceptFlash,
            Action stopTaskbarAttention,
            Action stopLoopbackTest,
            Action resetTestState,
            Action updateIncomingStatus,
            Action updateCallReadiness,
            Action updateSignalStatus,
            Action updateQuickTest,
            Action updateDiagnostics,
            Action refreshVideoTiles,
            Action<string> addHistory,
            Action<string> addSystemMessage)
        {
            stopSteps = new[] { stopAcceptFlash, stopTaskbarAttention, stopLoopbackTest };
            this.resetTestState = resetTestState;
            refreshSteps = new[] { updateIncomingStatus, updateCallReadiness, updateSignalStatus, updateQuickTest, updateDiagnostics, refreshVideoTiles };
            this.addHistory = addHistory ?? (_ => { });
            this.addSystemMessage = addSystemMessage ?? (_ => { });
        }

        internal void Reset(string reason)
        {
            string safeReason = string.IsNullOrWhiteSpace(reason) ? "reset requested" : reason.Trim();
            for (int i = 0; i < stopSteps.Length; i++)
            {
                Run(stopSteps[i]);
            }

            // The history is cleared by the test state reset, so the reset row below is the first
            // row of the new session.
            Run(resetTestState);
            for (int i = 0; i < refreshSteps.Length; i++)
            {
                Run(refreshSteps[i]);
            }

            addHistory("SESSION RESET " + safeReason);
            addSystemMessage("[CAMERA] Camera conference test session reset.");
        }

        private static void Run(Action step)
        {
            if (step == null)
            {
                return;
            }

            try
            {
                step();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Camera conference session reset step failed.", ex);
            }
        }
    }
}
