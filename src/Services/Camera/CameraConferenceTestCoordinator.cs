using System;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Holds the results of the camera conference self-tests: whether the engine check has run
    /// on its own, and the last quick test.
    /// </summary>
    internal sealed class CameraConferenceTestCoordinator
    {
        internal bool EngineAutoChecked { get; set; }

        internal string LastQuickTestResult { get; set; }

        internal DateTime LastQuickTestUtc { get; set; }

        /// <summary>
        /// Back to "not run", like the other idle status texts of the controller.
        /// </summary>
        internal void Reset()
        {
            EngineAutoChecked = false;
            LastQuickTestResult = "not run";
            LastQuickTestUtc = DateTime.MinValue;
        }
    }
}
