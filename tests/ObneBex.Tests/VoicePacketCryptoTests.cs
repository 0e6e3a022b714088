/*
 * Checks VoicePacketCrypto only through its public calls. An audio frame encrypted under a header
 * and token must decrypt to the header, a line feed and the same audio bytes. Packets with a
 * changed header or body, a different token, or unencrypted input must be refused. The session id
 * derived from a token must be a fixed-length tag that does not contain the token.
 */
using System;
using System.Text;
using ObneBex.Services.Voice;
using Xunit;

namespace ObneBex.Tests
{
    public class VoicePacketCryptoTests
    {
        private const string Token = "voice-session-token";

        [Fact]
        public void VoicePacketRoundTripsUnderTheSessionToken()
        {
            // The fixed seed 7 gives the same 320 audio bytes on every run, so a failure can be
            // repeated.
            byte[] audio = new byte[320];
            new Random(7).NextBytes(audio);

            Assert.True(VoicePacketCrypto.TryEncryptPacket("VAUD|alice|42", audio, 0, audio.Length, Token, out byte[] packet));
            Assert.True(VoicePacketCrypto.TryDecryptToPlainPacket(packet, Token, out byte[] plain));

            // The decrypted packet is split at the header's 14 bytes ("VAUD|alice|42" plus the
            // line feed); everything after that must equal the original audio.
            byte[] header = Encoding.UTF8.GetBytes("VAUD|alice|42\n");
            Assert.Equal(header, plain.AsSpan(0, header.Length).ToArray());
            Assert.Equal(audio, plain.AsSpan(header.Length).ToArray());
        }

        [Fact]
        public void TamperedForeignOrMalformedPacketsAreRefused()
        {
            byte[] audio = Encoding.ASCII.GetBytes("pcm-frame-data");
            Assert.True(VoicePacketCrypto.TryEncryptPacket("VAUD|alice|1", audio, 0, audio.Length, Token, out byte[] packet));

            byte[] changedHeader = (byte[])packet.Clone();
            // One byte near the start is overwritten, and decryption must then fail instead of
            // returning a changed header.
            changedHeader[5] = (byte)'m';
            Assert.False(VoicePacketCrypto.TryDecryptToPlainPacket(changedHeader, Token, out _));

            byte[] changedBody = (byte[])packet.Clone();
            // Flipping the low bit of one byte 40 from the end must be detected, so altered audio
            // is never returned.
            changedBody[changedBody.Length - 40] ^= 0x01;
            Assert.False(VoicePacketCrypto.TryDecryptToPlainPacket(changedBody, Token, out _));

            Assert.False(VoicePacketCrypto.TryDecryptToPlainPacket(packet, "another-token", out _));
            // Plain bytes in header form that were never encrypted are refused as well.
            Assert.False(VoicePacketCrypto.TryDecryptToPlainPacket(Encoding.UTF8.GetBytes("VAUD|alice|1\nshort"), Token, out _));

            // Nothing is encrypted from a header with a line break, a range outside the audio or a
            // blank token.
            audio = new byte[16];
            Assert.False(VoicePacketCrypto.TryEncryptPacket("VAUD|a\nb", audio, 0, audio.Length, Token, out _));
            // Offset 8 plus count 9 is 17, one byte past the 16-byte buffer.
            Assert.False(VoicePacketCrypto.TryEncryptPacket("VAUD|a", audio, 8, 9, Token, out _));
            Assert.False(VoicePacketCrypto.TryEncryptPacket("VAUD|a", audio, 0, audio.Length, " ", out _));
        }

        [Fact]
        public void SessionIdIsAStableTagThatHidesTheToken()
        {
            string id = VoicePacketCrypto.GetSessionId(Token);

            // The id is always 32 characters, whatever the token's length.
            Assert.Equal(32, id.Length);
            // Leading and trailing spaces around the token are ignored, so the padded token gives
            // the same id; null gives an empty string.
            Assert.Equal(id, VoicePacketCrypto.GetSessionId("  " + Token + " "));
            Assert.DoesNotContain(Token, id);
            Assert.Equal(string.Empty, VoicePacketCrypto.GetSessionId(null));
        }
    }
}
