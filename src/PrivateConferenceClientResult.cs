using System.Collections.Generic;

namespace ObneBex
{
    /// <summary>
    /// Result of a private conference request (create, join, key, lock, close): the parsed
    /// "OK|action|id|key|token|host|count|capacity|state|members|key" reply of the HTTPS gateway,
    /// or a failure with its message.
    /// </summary>
    internal sealed class PrivateConferenceClientResult
    {
        internal bool Success { get; set; }
        internal string Message { get; set; } = string.Empty;
        internal string Action { get; set; } = string.Empty;
        internal string ConferenceId { get; set; } = string.Empty;
        internal string JoinKey { get; set; } = string.Empty;
        internal string AttachToken { get; set; } = string.Empty;
        internal string HostUser { get; set; } = string.Empty;
        internal int Count { get; set; }
        internal int Capacity { get; set; }
        internal bool Locked { get; set; }
        internal bool KeyEnabled { get; set; }
        internal List<string> Members { get; } = new List<string>();

        internal static PrivateConferenceClientResult Ok()
        {
            return new PrivateConferenceClientResult { Success = true };
        }

        internal static PrivateConferenceClientResult Fail(string message)
        {
            return new PrivateConferenceClientResult { Success = false, Message = message ?? string.Empty };
        }
    }
}
