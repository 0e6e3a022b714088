using System.Threading;

namespace ObneBex.Services.Camera
{
    /// <summary>
    /// Holds the conference state of the main window, guards against two startups at once and
    /// keeps the last capability check of ConferenceCapabilityGate.
    /// </summary>
    internal sealed class CameraConferenceLifecycleController
    {
        private readonly object syncRoot = new object();
        private readonly ConferenceCapabilityGate capabilityGate = new ConferenceCapabilityGate();
        private ConferenceState state = ConferenceState.Idle;
        private ConferenceCapabilitySnapshot capabilities = new ConferenceCapabilitySnapshot();
        private bool capabilitiesValid;
        private bool lastConnected;
        private bool lastWriterAvailable;
        private int startupInProgress;

        internal ConferenceState State
        {
            get { lock (syncRoot) { return state; } }
        }

        internal ConferenceCapabilitySnapshot Capabilities
        {
            get { lock (syncRoot) { return capabilities; } }
        }

        internal bool StartupInProgress
        {
            get { return Volatile.Read(ref startupInProgress) != 0; }
        }

        /// <summary>
        /// Sets the new state and returns the one it replaced.
        /// </summary>
        internal ConferenceState TransitionTo(ConferenceState nextState)
        {
            lock (syncRoot)
            {
                ConferenceState previous = state;
                state = nextState;
                return previous;
            }
        }

        /// <summary>
        /// False when another startup is still running.
        /// </summary>
        internal bool TryBeginStartup()
        {
            return Interlocked.CompareExchange(ref startupInProgress, 1, 0) == 0;
        }

        internal void EndStartup()
        {
            Interlocked.Exchange(ref startupInProgress, 0);
        }

        /// <summary>
        /// Returns the last check while it is valid and the connection and writer are unchanged;
        /// force, a change of either, or InvalidateCapabilities asks the gate again.
        /// </summary>
        internal ConferenceCapabilitySnapshot EvaluateCapabilities(
            bool force,
            bool connected,
            bool signalingWriterAvailable,
            CameraConferenceMediaService mediaService)
        {
            lock (syncRoot)
            {
                if (!force && capabilitiesValid && lastConnected == connected && lastWriterAvailable == signalingWriterAvailable)
                {
                    return capabilities;
                }

                capabilities = capabilityGate.Evaluate(connected, signalingWriterAvailable, mediaService);
                capabilitiesValid = true;
                lastConnected = connected;
                lastWriterAvailable = signalingWriterAvailable;
                return capabilities;
            }
        }

        internal void InvalidateCapabilities()
        {
            lock (syncRoot)
            {
                capabilitiesValid = false;
            }
        }
    }
}
