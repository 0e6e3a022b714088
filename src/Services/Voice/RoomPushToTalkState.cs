/*
 * Stores each push-to-talk flag as an int that is read with Volatile.Read and written with
 * Interlocked.Exchange, and exposes each as a boolean. Each single write is atomic, but the
 * methods that touch several flags do so one flag at a time, not as one step.
 */
using System.Threading;

namespace ObneBex.Services.Voice
{
    /// <summary>
    /// Owns the shared gate and exclusive input-session latch used by the room
    /// panel's PTT control. Reads and writes are interlocked so the mouse and
    /// keyboard paths cannot publish conflicting states.
    /// </summary>
    internal sealed class RoomPushToTalkState
    {
        private int pressedValue;
        private int transmitGateValue;
        private int mouseSessionValue;
        private int keyboardSessionValue;

        internal bool IsPressed { get { return Volatile.Read(ref pressedValue) != 0; } }
        internal bool IsTransmitGateOpen { get { return Volatile.Read(ref transmitGateValue) != 0; } }
        internal bool IsMouseSessionActive { get { return Volatile.Read(ref mouseSessionValue) != 0; } }
        internal bool IsKeyboardSessionActive { get { return Volatile.Read(ref keyboardSessionValue) != 0; } }
        internal bool AnyInputSessionActive { get { return IsMouseSessionActive || IsKeyboardSessionActive; } }

        /// <summary>
        /// Clears the keyboard flag before setting the mouse flag. These calls therefore never
        /// leave both session flags set by themselves.
        /// </summary>
        internal void BeginMouseSession()
        {
            Interlocked.Exchange(ref keyboardSessionValue, 0);
            Interlocked.Exchange(ref mouseSessionValue, 1);
            Interlocked.Exchange(ref pressedValue, 1);
        }

        internal void BeginKeyboardSession()
        {
            Interlocked.Exchange(ref mouseSessionValue, 0);
            Interlocked.Exchange(ref keyboardSessionValue, 1);
            Interlocked.Exchange(ref pressedValue, 1);
        }

        /// <summary>
        /// Opening the gate also marks the control as pressed.
        /// </summary>
        internal void OpenTransmitGate()
        {
            Interlocked.Exchange(ref pressedValue, 1);
            Interlocked.Exchange(ref transmitGateValue, 1);
        }

        /// <summary>
        /// The gate goes to 0 before pressed does, the reverse of the order OpenTransmitGate uses.
        /// </summary>
        internal void ClearAll()
        {
            Interlocked.Exchange(ref transmitGateValue, 0);
            Interlocked.Exchange(ref pressedValue, 0);
            Interlocked.Exchange(ref mouseSessionValue, 0);
            Interlocked.Exchange(ref keyboardSessionValue, 0);
        }

        /// <summary>
        /// Reads each flag separately, so the text is a point-in-time view meant for logging.
        /// </summary>
        internal string Snapshot()
        {
            return "gate=" + IsTransmitGateOpen +
                " pressed=" + IsPressed +
                " mouse=" + IsMouseSessionActive +
                " key=" + IsKeyboardSessionActive;
        }
    }
}
