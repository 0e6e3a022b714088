// Stand-in for the SIPSorcery library, which no registry serves: see README.md.
// A data channel keeps its state and raises its events. With no transport it never opens, so it
// never carries, buffers or delivers data; it closes with its peer connection.
using System;

namespace SIPSorcery.Net
{
    public enum RTCDataChannelState
    {
        connecting,
        open,
        closed
    }

    /// <summary>The kind of a received message; a parameter type only, as no message arrives.</summary>
    public enum DataChannelPayloadProtocols
    {
    }

    public class RTCDataChannel
    {
        private readonly object sync = new object();

        internal RTCDataChannel(string label)
        {
            this.label = label ?? "";
            readyState = RTCDataChannelState.connecting;
        }

        public string label { get; private set; }
        public RTCDataChannelState readyState { get; private set; }

        /// <summary>Bytes queued for sending; nothing is ever queued.</summary>
        public ulong bufferedAmount
        {
            get { return 0; }
        }

#pragma warning disable CS0067 // Raised only by a transport, which the stand-in does not have.
        public event Action onopen;
        public event Action<string> onerror;
        public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]> onmessage;
#pragma warning restore CS0067
        public event Action onclose;

        public void send(byte[] data, int offset, int count)
        {
            if (readyState != RTCDataChannelState.open)
            {
                throw new InvalidOperationException("Data channel '" + label + "' is not open.");
            }
        }

        /// <summary>Called by the peer connection as it closes; raises onclose once.</summary>
        internal void Close()
        {
            lock (sync)
            {
                if (readyState == RTCDataChannelState.closed)
                {
                    return;
                }

                readyState = RTCDataChannelState.closed;
            }

            Action handler = onclose;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
