/*
 * Holds the mode of a private voice session as int flags, read with Volatile.Read and written with
 * Interlocked.Exchange, so threads can share it without a lock. While the session is enabled,
 * hands-free and a held push-to-talk key exclude each other. A separate counter hands out packet
 * sequence numbers.
 */
using System.Threading;

namespace ObneBex.Services.Voice
{
    internal sealed class PrivateVoiceSessionState
    {
        private int enabledValue;
        private int handsFreeValue;
        private int pushToTalkHeldValue;
        private int handsFreePreferenceValue;
        private long packetSequenceValue;

        public bool IsEnabled => Volatile.Read(ref enabledValue) != 0;
        public bool IsHandsFree => Volatile.Read(ref handsFreeValue) != 0;
        public bool IsPushToTalkHeld => Volatile.Read(ref pushToTalkHeldValue) != 0;
        public bool HandsFreePreference => Volatile.Read(ref handsFreePreferenceValue) != 0;

        public void SetMode(bool enabled, bool handsFree, bool pushToTalkHeld)
        {
            if (!enabled)
            {
                // Disabling clears every flag, including the hands-free preference, so a later
                // SetMode starts from its arguments alone.
                Interlocked.Exchange(ref enabledValue, 0);
                Interlocked.Exchange(ref handsFreeValue, 0);
                Interlocked.Exchange(ref pushToTalkHeldValue, 0);
                Interlocked.Exchange(ref handsFreePreferenceValue, 0);
                return;
            }

            bool enableHandsFree = handsFree;
            // Hands-free wins over a held push-to-talk key: SetMode(true, true, true) stores
            // hands-free on and hold off.
            bool holdActive = pushToTalkHeld && !enableHandsFree;
            Interlocked.Exchange(ref handsFreePreferenceValue, enableHandsFree ? 1 : 0);
            Interlocked.Exchange(ref handsFreeValue, enableHandsFree ? 1 : 0);
            Interlocked.Exchange(ref pushToTalkHeldValue, holdActive ? 1 : 0);
            Interlocked.Exchange(ref enabledValue, 1);
        }

        public void SetHandsFree(bool enabled)
        {
            // The preference is stored even while disabled, but the active hands-free flag changes
            // only once the session is enabled.
            Interlocked.Exchange(ref handsFreePreferenceValue, enabled ? 1 : 0);
            if (!IsEnabled)
                return;

            Interlocked.Exchange(ref handsFreeValue, enabled ? 1 : 0);
            if (enabled)
                Interlocked.Exchange(ref pushToTalkHeldValue, 0);
        }

        public void SetPushToTalkHeld(bool held)
        {
            if (!IsEnabled)
            {
                Interlocked.Exchange(ref pushToTalkHeldValue, 0);
                return;
            }

            if (held)
            {
                // Pressing push-to-talk switches off both hands-free and its stored preference.
                Interlocked.Exchange(ref handsFreePreferenceValue, 0);
                Interlocked.Exchange(ref handsFreeValue, 0);
            }

            Interlocked.Exchange(ref pushToTalkHeldValue, held ? 1 : 0);
        }

        public long NextPacketSequence()
        {
            // Returns 1 first after construction or ResetPacketSequence, because the increment
            // happens before the value is returned.
            return Interlocked.Increment(ref packetSequenceValue);
        }

        public void ResetPacketSequence()
        {
            Interlocked.Exchange(ref packetSequenceValue, 0L);
        }
    }
}
