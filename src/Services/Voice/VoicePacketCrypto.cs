/*
 * Seals a voice packet as a plaintext header line followed by a binary envelope and a MAC, and
 * opens such packets again, with both keys taken from the voice-session token. TryEncryptPacket
 * and TryDecryptToPlainPacket both run DeriveKeys on the trimmed token, so sender and receiver
 * need equal tokens or the MAC check fails. The layout is: header, newline, one version byte, a
 * 16-byte IV, AES-256-CBC ciphertext with PKCS7 padding, then a 32-byte HMAC-SHA256 over
 * everything before it. Key arrays are cleared in finally blocks when each call ends.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObneBex.Services.Voice
{
    /// <summary>
    /// Symmetric envelope for voice packets, keyed by the authenticated voice-session token.
    /// </summary>
    internal static class VoicePacketCrypto
    {
        /// <summary>
        /// Compared against the first envelope byte on decrypt; any other value is rejected before
        /// keys are derived.
        /// </summary>
        private const byte EnvelopeVersion = 1;
        private const int IvBytes = 16;
        private const int MacBytes = 32;

        /// <summary>
        /// Derives a non-secret session tag from the voice-session token (UTF-8 + SHA-256) so the
        /// full bearer token never appears in packet headers or logs.
        /// </summary>
        internal static string GetSessionId(string voiceToken)
        {
            if (string.IsNullOrWhiteSpace(voiceToken))
                return string.Empty;

            byte[] tokenBytes = null;
            byte[] hash = null;
            try
            {
                tokenBytes = Encoding.UTF8.GetBytes(voiceToken.Trim());

                using (SHA256 sha256 = SHA256.Create())
                    hash = sha256.ComputeHash(tokenBytes);

                var builder = new StringBuilder(32);
                // Only the first 16 hash bytes are kept, giving 32 lowercase hex characters, which
                // is exactly the shape the receive side accepts as a session id.
                for (int i = 0; i < 16; i++)
                    builder.Append(hash[i].ToString("x2"));

                return builder.ToString();
            }
            catch (CryptographicException)
            {
                // A hashing failure yields an empty tag rather than an exception.
                return string.Empty;
            }
            finally
            {
                Zero(tokenBytes);
                Zero(hash);
            }
        }

        internal static bool TryEncryptPacket(
            string headerWithoutNewline,
            byte[] plaintext,
            int offset,
            int count,
            string voiceToken,
            out byte[] packet)
        {
            packet = null;

            // The header may not contain a newline because the receiver treats the first newline
            // as the end of the header; count must be positive, so empty audio is refused.
            if (string.IsNullOrWhiteSpace(headerWithoutNewline) ||
                headerWithoutNewline.IndexOf('\n') >= 0 ||
                string.IsNullOrWhiteSpace(voiceToken) ||
                plaintext == null ||
                offset < 0 ||
                count <= 0 ||
                offset + count > plaintext.Length)
            {
                return false;
            }

            byte[] encryptionKey = null;
            byte[] macKey = null;
            try
            {
                DeriveKeys(voiceToken, out encryptionKey, out macKey);

                // A fresh random IV per packet means the same audio under the same token produces
                // different ciphertext.
                byte[] iv = new byte[IvBytes];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                    random.GetBytes(iv);

                byte[] ciphertext;
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.BlockSize = 128;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = encryptionKey;
                    aes.IV = iv;

                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                        ciphertext = encryptor.TransformFinalBlock(plaintext, offset, count);
                }

                // The newline is appended here so the MAC and the packet cover the header exactly
                // as the receiver will find it.
                byte[] headerBytes = Encoding.UTF8.GetBytes(headerWithoutNewline + "\n");

                // Encrypt-then-MAC: the MAC covers the plaintext header and the entire encrypted
                // envelope. Header fields stay plaintext but routing later verifies the MAC first.
                byte[] envelope = new byte[1 + IvBytes + ciphertext.Length];
                envelope[0] = EnvelopeVersion;
                Buffer.BlockCopy(iv, 0, envelope, 1, IvBytes);
                Buffer.BlockCopy(ciphertext, 0, envelope, 1 + IvBytes, ciphertext.Length);

                byte[] authenticated = new byte[headerBytes.Length + envelope.Length];
                Buffer.BlockCopy(headerBytes, 0, authenticated, 0, headerBytes.Length);
                Buffer.BlockCopy(envelope, 0, authenticated, headerBytes.Length, envelope.Length);

                byte[] mac;
                using (var hmac = new HMACSHA256(macKey))
                    mac = hmac.ComputeHash(authenticated);

                // Example: headerBytes of 20 bytes (newline included) with 10 audio bytes give 20
                // + 1 + 16 + 16 + 32 = 85 bytes.
                packet = new byte[headerBytes.Length + envelope.Length + mac.Length];
                Buffer.BlockCopy(headerBytes, 0, packet, 0, headerBytes.Length);
                Buffer.BlockCopy(envelope, 0, packet, headerBytes.Length, envelope.Length);
                Buffer.BlockCopy(mac, 0, packet, headerBytes.Length + envelope.Length, mac.Length);
                return true;
            }
            catch (CryptographicException)
            {
                packet = null;
                return false;
            }
            finally
            {
                Zero(encryptionKey);
                Zero(macKey);
            }
        }

        internal static bool TryDecryptToPlainPacket(
            byte[] encryptedPacket,
            string voiceToken,
            out byte[] plainPacket)
        {
            plainPacket = null;

            if (encryptedPacket == null || encryptedPacket.Length == 0 || string.IsNullOrWhiteSpace(voiceToken))
                return false;

            int headerNewlineIndex = FindHeaderEnd(encryptedPacket);
            // A packet with no newline, or one that starts with a newline and so has an empty
            // header, is refused.
            if (headerNewlineIndex <= 0)
                return false;

            int envelopeStart = headerNewlineIndex + 1;
            int envelopeLength = encryptedPacket.Length - envelopeStart;

            // Minimum envelope: version + IV + one AES block + MAC.
            if (envelopeLength < 1 + IvBytes + 16 + MacBytes)
                return false;

            if (encryptedPacket[envelopeStart] != EnvelopeVersion)
                return false;

            // Example: 97 bytes after the newline leave 97 - 1 - 16 - 32 = 48 bytes of ciphertext,
            // three blocks.
            int ciphertextLength = envelopeLength - 1 - IvBytes - MacBytes;
            // CBC ciphertext must be a whole number of 16-byte blocks.
            if (ciphertextLength <= 0 || ciphertextLength % 16 != 0)
                return false;

            byte[] encryptionKey = null;
            byte[] macKey = null;
            try
            {
                DeriveKeys(voiceToken, out encryptionKey, out macKey);

                // The MAC is checked over header, newline and envelope before any decryption, so a
                // modified packet or one under a different token never reaches the AES decryptor.
                int authenticatedLength = encryptedPacket.Length - MacBytes;
                byte[] expectedMac;
                using (var hmac = new HMACSHA256(macKey))
                    expectedMac = hmac.ComputeHash(encryptedPacket, 0, authenticatedLength);

                int macStart = encryptedPacket.Length - MacBytes;
                if (!FixedTimeEquals(expectedMac, 0, encryptedPacket, macStart, MacBytes))
                    return false;

                var iv = new byte[IvBytes];
                Buffer.BlockCopy(encryptedPacket, envelopeStart + 1, iv, 0, IvBytes);

                var ciphertext = new byte[ciphertextLength];
                Buffer.BlockCopy(
                    encryptedPacket,
                    envelopeStart + 1 + IvBytes,
                    ciphertext,
                    0,
                    ciphertextLength);

                byte[] plaintext;
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.BlockSize = 128;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = encryptionKey;
                    aes.IV = iv;

                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                        plaintext = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                }

                // The result is the original header line, newline included, followed by the
                // decrypted audio, so callers can parse it exactly like an unsealed packet.
                int plainHeaderLength = headerNewlineIndex + 1;
                plainPacket = new byte[plainHeaderLength + plaintext.Length];
                Buffer.BlockCopy(encryptedPacket, 0, plainPacket, 0, plainHeaderLength);
                Buffer.BlockCopy(plaintext, 0, plainPacket, plainHeaderLength, plaintext.Length);
                return true;
            }
            catch (CryptographicException)
            {
                plainPacket = null;
                return false;
            }
            finally
            {
                Zero(encryptionKey);
                Zero(macKey);
            }
        }

        private static void DeriveKeys(string token, out byte[] encryptionKey, out byte[] macKey)
        {
            byte[] tokenBytes = Encoding.UTF8.GetBytes(token.Trim());

            // Each key is HMAC-SHA256 of a fixed label, keyed by the trimmed token. This gives two
            // 32-byte keys that differ only by label, and the 32-byte encryption key matches the
            // 256-bit AES key size set in the callers.
            using (var hkdf = new HMACSHA256(tokenBytes))
            {
                encryptionKey = hkdf.ComputeHash(Encoding.UTF8.GetBytes("RCZ-VOICE-ENC-v1"));
                macKey = hkdf.ComputeHash(Encoding.UTF8.GetBytes("RCZ-VOICE-MAC-v1"));
            }

            Zero(tokenBytes);
        }

        /// <summary>
        /// Returns the index of the first newline anywhere in the packet, or -1; unlike the
        /// receiver's FindHeaderEnd, it has no length cap.
        /// </summary>
        private static int FindHeaderEnd(byte[] packet)
        {
            for (int i = 0; i < packet.Length; i++)
            {
                if (packet[i] == (byte)'\n')
                    return i;
            }

            return -1;
        }

        private static bool FixedTimeEquals(
            byte[] left,
            int leftOffset,
            byte[] right,
            int rightOffset,
            int count)
        {
            // Invalid ranges return false instead of throwing.
            if (left == null ||
                right == null ||
                leftOffset < 0 ||
                rightOffset < 0 ||
                count < 0 ||
                leftOffset + count > left.Length ||
                rightOffset + count > right.Length)
            {
                return false;
            }

            // All count bytes are compared without an early exit, so the time spent does not
            // depend on where the first difference lies.
            int difference = 0;
            for (int i = 0; i < count; i++)
                difference |= left[leftOffset + i] ^ right[rightOffset + i];

            return difference == 0;
        }

        private static void Zero(byte[] bytes)
        {
            if (bytes == null)
                return;

            Array.Clear(bytes, 0, bytes.Length);
        }
    }
}
