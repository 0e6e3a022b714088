/*
 * Sends each non-blank server line to exactly one of six handler delegates. It checks the line's
 * leading command word against fixed prefix groups in a set order: authentication, social, room
 * chat, room actions, private messages, and finally a fallback for anything unmatched. Matching is
 * ordinal and case-sensitive, and every prefix ends in a pipe, so only a whole command word
 * followed by its separator matches. The handlers are supplied once at construction and never
 * replaced.
 */
using System;

namespace ObneBex.Services.Networking
{
    /// <summary>
    /// Canonical dispatch boundary for server control packets after special
    /// reaction and conference-signalling traffic has been isolated. The
    /// existing protocol handlers retain their behaviour while the chain of
    /// responsibility makes routing and ownership explicit.
    /// </summary>
    internal sealed class GeneralServerPacketRouter
    {
        private readonly Action<string> authHandler;
        private readonly Action<string> socialAuthorityHandler;
        private readonly Action<string> roomChatHandler;
        private readonly Action<string> roomActionHandler;
        private readonly Action<string> privateMessageHandler;
        private readonly Action<string> fallbackHandler;

        internal GeneralServerPacketRouter(
            Action<string> authHandler,
            Action<string> socialAuthorityHandler,
            Action<string> roomChatHandler,
            Action<string> roomActionHandler,
            Action<string> privateMessageHandler,
            Action<string> fallbackHandler)
        {
            // Every handler is required; a null one throws before any field is assigned, so a
            // router with a missing route cannot be constructed.
            if (authHandler == null)
            {
                throw new ArgumentNullException(nameof(authHandler));
            }

            if (socialAuthorityHandler == null)
            {
                throw new ArgumentNullException(nameof(socialAuthorityHandler));
            }

            if (roomChatHandler == null)
            {
                throw new ArgumentNullException(nameof(roomChatHandler));
            }

            if (roomActionHandler == null)
            {
                throw new ArgumentNullException(nameof(roomActionHandler));
            }

            if (privateMessageHandler == null)
            {
                throw new ArgumentNullException(nameof(privateMessageHandler));
            }

            if (fallbackHandler == null)
            {
                throw new ArgumentNullException(nameof(fallbackHandler));
            }

            this.authHandler = authHandler;
            this.socialAuthorityHandler = socialAuthorityHandler;
            this.roomChatHandler = roomChatHandler;
            this.roomActionHandler = roomActionHandler;
            this.privateMessageHandler = privateMessageHandler;
            this.fallbackHandler = fallbackHandler;
        }

        internal void Route(string line)
        {
            // Blank or whitespace-only lines are dropped here and never reach the fallback
            // handler.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            // Groups are tested top to bottom and the first match returns, so a prefix listed in
            // two groups would always go to the earlier one.
            if (StartsWithAny(
                line,
                "JOINOK|",
                "JOINERR|",
                "LOGINOK|",
                "LOGINERR|",
                "TOKENERR|",
                "REGISTEROK|",
                "REGISTERERR|",
                "VERIFYOK|",
                "VERIFYERR|",
                "CREATOR2FA_SETUP|",
                "CREATOR2FA_REQUIRED|",
                "CREATOR2FA_RETRY|",
                "CREATOR2FA_RECOVERY|",
                "CREATOR2FA_OK|",
                "CREATOR2FA_RECOVERY_USED|",
                "CREATOR2FA_TOKENERR|",
                "CREATOR2FA_ERROR|",
                "CREATOR2FA_REVOKED|",
                "USER2FA_REQUIRED|",
                "USER2FA_RETRY|",
                "USER2FA_OK|",
                "USER2FA_RECOVERY_USED|",
                "USER2FA_CANCELLED|",
                "USER2FA_ERROR|"))
            {
                authHandler(line);
                return;
            }

            // ROLE| lands here, while ROLEOK| and ROLEERR| fall through to the room-action group,
            // because the fifth character of those lines is O or E rather than the pipe.
            if (StartsWithAny(
                line,
                "ROLE|",
                "FRIENDLIST|",
                "FRIENDREQ|",
                "FRIENDOK|",
                "FRIENDERR|"))
            {
                socialAuthorityHandler(line);
                return;
            }

            // VOICE| and VOICEAUTH| are separate entries, because VOICEAUTH|... does not start
            // with VOICE|: the pipe position holds A.
            if (StartsWithAny(
                line,
                "SYS|",
                "MSG|",
                "USERLIST|",
                "USERJOIN|",
                "USERLEAVE|",
                "ROOMCOUNTS|",
                "ROOMCAPACITY|",
                "VOICE|",
                "VOICEAUTH|",
                "PVCODEC|",
                "UPLOADAUTH|",
                "TURNCONFIG|",
                "TURNCONFIGERR|",
                "PONG|",
                "PROFILE|",
                "PROFILEUPDATED|",
                "PROFILEAVATAR_REMOVED|",
                "PROFILEERR|"))
            {
                roomChatHandler(line);
                return;
            }

            // CLEARCHAT| and CLEARCHATOK| both sit in this group and stay distinct for the same
            // reason: the pipe in CLEARCHAT| must come right after the word.
            if (StartsWithAny(
                line,
                "ROOMINVITE|",
                "PRIVATEINVITE|",
                "PRIVATEHOST|",
                "PRIVATEROOMCLOSED|",
                "CLEARCHAT|",
                "CONFHTTPTICKET|",
                "CONFATTACHOK|",
                "CONFATTACHERR|",
                "CONFMEMBER|",
                "CONFCHATFROM|",
                "CONFACCESS|",
                "CONFKEYACCESS|",
                "CONFKEYROTATED|",
                "CONFINFO|",
                "CONFKICKED|",
                "CONFCLOSED|",
                "CONFERROR|",
                "INVITEOK|",
                "INVITEERR|",
                "KICKOK|",
                "KICKERR|",
                "KICKED|",
                "BANOK|",
                "BANERR|",
                "UNBANOK|",
                "UNBANERR|",
                "BLACKLISTOK|",
                "BLACKLISTERR|",
                "UNBLACKLISTOK|",
                "UNBLACKLISTERR|",
                "MUTEOK|",
                "MUTEERR|",
                "UNMUTEOK|",
                "UNMUTEERR|",
                "ROLEOK|",
                "ROLEERR|",
                "ANNOUNCEOK|",
                "ANNOUNCEERR|",
                "CLEARCHATOK|",
                "CLEARCHATERR|",
                "LOCKROOMOK|",
                "LOCKROOMERR|",
                "UNLOCKROOMOK|",
                "UNLOCKROOMERR|"))
            {
                roomActionHandler(line);
                return;
            }

            // Private-message prefixes are checked last before the fallback; PMSESSIONFROM| cannot
            // be caught by PMFROM| because the two strings differ from the third character on.
            if (StartsWithAny(
                line,
                "PMFROM|",
                "PMTO|",
                "PMERR|",
                "PMUSERLIST|",
                "PMSESSIONSTATE|",
                "PMSESSIONFROM|",
                "PMSESSIONTO|",
                "PMSESSIONERR|",
                "PMSESSIONCLOSED|"))
            {
                privateMessageHandler(line);
                return;
            }

            // Reached by any non-blank line with an unlisted command word, including lines with no
            // pipe at all and lower-case versions of listed prefixes.
            fallbackHandler(line);
        }

        /// <summary>
        /// Scans the prefixes in order and returns on the first ordinal match; the params array is
        /// built afresh on each call, so adding a prefix means editing the list at the call site.
        /// </summary>
        private static bool StartsWithAny(string line, params string[] prefixes)
        {
            for (int index = 0; index < prefixes.Length; index++)
            {
                if (line.StartsWith(prefixes[index], StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
