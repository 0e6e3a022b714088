using System.Collections.Generic;

namespace ObneBex
{
    /// <summary>
    /// The server's answer to CONFATTACH: "CONFATTACHOK|id|host|count|capacity|state|members|key",
    /// or a failure with its message (CONFATTACHERR, a timeout or incomplete data).
    /// </summary>
    internal sealed class PrivateConferenceAttachResponse
    {
        internal bool Success { get; set; }
        internal string Message { get; set; } = string.Empty;
        internal string ConferenceId { get; set; } = string.Empty;
        internal string HostUser { get; set; } = string.Empty;
        internal int Count { get; set; }
        internal int Capacity { get; set; }
        internal bool Locked { get; set; }
        internal bool KeyEnabled { get; set; }
        internal List<string> Members { get; } = new List<string>();

        internal static PrivateConferenceAttachResponse Fail(string message)
        {
            return new PrivateConferenceAttachResponse { Success = false, Message = message ?? string.Empty };
        }
    }
}
