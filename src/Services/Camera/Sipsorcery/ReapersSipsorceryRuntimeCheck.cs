/*
 * Reports as text whether the SIPSorcery peer connection type can be resolved from its assembly,
 * and includes the assembly version when it can.
 */
using System;

namespace ObneBex.Services.Camera.Sipsorcery
{
    public static class ReapersSipsorceryRuntimeCheck
    {
        public static string GetStatus()
        {
            try
            {
                System.Reflection.Assembly assembly = typeof(SIPSorcery.Net.RTCPeerConnection).Assembly;
                Type peerType = assembly.GetType(typeof(SIPSorcery.Net.RTCPeerConnection).FullName, throwOnError: false);
                if (peerType == null)
                {
                    return "SIPSorcery runtime check failed: RTCPeerConnection type is unavailable.";
                }

                return "SIPSorcery RTCPeerConnection ready. Assembly " + assembly.GetName().Version + ".";
            }
            catch (Exception ex)
            {
                // Any exception raised inside the try becomes a failure message with its type name
                // and text instead of propagating.
                return "SIPSorcery runtime check failed: " + ex.GetType().Name + " - " + ex.Message;
            }
        }
    }
}
