using System;

namespace ObneBex.Services.Networking
{
    /// <summary>
    /// Single routing decision for inbound server protocol lines. Reaction and
    /// conference signalling keep their dedicated pipelines; every other
    /// protocol line is delegated to the supplied general dispatcher so it is
    /// evaluated exactly once.
    /// </summary>
    internal sealed class ServerMessageRouter
    {
        private readonly Func<string, bool> reactionHandler;
        private readonly Action<string> conferenceSignalHandler;
        private readonly Action<string> generalHandler;

        internal ServerMessageRouter(
            Func<string, bool> reactionHandler,
            Action<string> conferenceSignalHandler,
            Action<string> generalHandler)
        {
            if (reactionHandler == null)
            {
                throw new ArgumentNullException(nameof(reactionHandler));
            }

            if (conferenceSignalHandler == null)
            {
                throw new ArgumentNullException(nameof(conferenceSignalHandler));
            }

            if (generalHandler == null)
            {
                throw new ArgumentNullException(nameof(generalHandler));
            }

            this.reactionHandler = reactionHandler;
            this.conferenceSignalHandler = conferenceSignalHandler;
            this.generalHandler = generalHandler;
        }

        /// <summary>
        /// Reactions are offered first, and the handler decides whether it consumed the line. Only
        /// unclaimed lines go on to the VIDEO check and then the general handler.
        /// </summary>
        internal void Route(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            if (reactionHandler(line))
            {
                return;
            }

            // The match is ordinal and case-sensitive, unlike the handshake reply checks.
            if (line.StartsWith("VIDEO|", StringComparison.Ordinal))
            {
                conferenceSignalHandler(line);
                return;
            }

            generalHandler(line);
        }
    }
}
