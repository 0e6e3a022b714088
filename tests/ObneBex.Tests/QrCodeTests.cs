/*
 * Checks QrCodeGenerator's module matrix by acting as a small scanner for version 9, error level
 * M, mask 0. Encode reaches the generator's private static method by reflection. IsFunctionModule
 * marks the cells that carry no data, ReadCodewords walks the remaining cells in zigzag order and
 * removes the mask, and Multiply supplies the GF(256) arithmetic. The test uses that arithmetic to
 * check every Reed-Solomon block before it rebuilds the byte-mode payload.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using ObneBex.Services.Security;
using Xunit;

namespace ObneBex.Tests
{
    /// <summary>
    /// QrCodeGenerator.CreateBitmap draws a WPF bitmap, which can't load here, so these tests read
    /// the module matrix it draws (its Encode step) and decode it back as a scanner would.
    /// </summary>
    public class QrCodeTests
    {
        /// <summary>
        /// A version 9 symbol is 17 + 4 × 9 = 53 modules on a side.
        /// </summary>
        private const int Size = 53;

        private static bool[,] Encode(string text)
        {
            MethodInfo encode = typeof(QrCodeGenerator).GetMethod("Encode", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                return (bool[,])encode.Invoke(null, new object[] { text });
            }
            catch (TargetInvocationException exception)
            {
                // Rethrowing the inner exception lets Assert.Throws see the generator's
                // ArgumentException instead of the reflection wrapper.
                throw exception.InnerException;
            }
        }

        private static bool IsFunctionModule(int row, int column)
        {
            // These are the finder patterns with their separators and format bits: 9×9 at top
            // left, 9×8 at top right and 8×9 at bottom left, which also takes in the dark module
            // at row 45, column 8.
            if ((row < 9 && column < 9) || (row < 9 && column >= Size - 8) || (row >= Size - 8 && column < 9)) return true;
            if (row == 6 || column == 6) return true;
            if ((row < 6 && column >= Size - 11 && column < Size - 8) || (column < 6 && row >= Size - 11 && row < Size - 8)) return true;
            // These are the alignment centres for version 9; every pairing gets a 5×5 pattern
            // except the three that would overlap a finder.
            int[] centres = { 6, 26, 46 };
            foreach (int r in centres)
            {
                foreach (int c in centres)
                {
                    bool finder = (r == 6 && c == 6) || (r == 6 && c == 46) || (r == 46 && c == 6);
                    if (!finder && Math.Abs(row - r) <= 2 && Math.Abs(column - c) <= 2) return true;
                }
            }
            return false;
        }

        private static byte[] ReadCodewords(bool[,] modules)
        {
            List<byte> codewords = new List<byte>();
            int current = 0, count = 0;
            bool upward = true;
            for (int right = Size - 1; right > 0; right -= 2)
            {
                // Column 6 is the vertical timing line, so the walk shifts left by one there and
                // finishes on columns 1 and 0.
                if (right == 6) right = 5;
                for (int step = 0; step < Size; step++)
                {
                    int row = upward ? Size - 1 - step : step;
                    for (int c = 0; c < 2; c++)
                    {
                        int column = right - c;
                        if (IsFunctionModule(row, column)) continue;
                        // Mask 0 inverts the cells where row + column is even, so the XOR restores
                        // the stored bit; bits are packed most significant first.
                        bool dark = modules[row, column] ^ ((row + column) % 2 == 0);
                        current = (current << 1) | (dark ? 1 : 0);
                        if (++count == 8)
                        {
                            codewords.Add((byte)current);
                            current = count = 0;
                        }
                    }
                }
                upward = !upward;
            }
            return codewords.ToArray();
        }

        private static byte Multiply(byte x, byte y)
        {
            int result = 0;
            for (int a = x, b = y; b != 0; b >>= 1)
            {
                if ((b & 1) != 0) result ^= a;
                a <<= 1;
                // When a shift reaches bit 8, the value is reduced by 0x11d so that products stay
                // inside the 256-element field.
                if ((a & 0x100) != 0) a ^= 0x11d;
            }
            return (byte)result;
        }

        [Fact]
        public void TwoFactorUriEncodesToAReadableVersion9Code()
        {
            string uri = "otpauth://totp/Chat:alice?secret=JBFHX9CSUMMI2IFV&issuer=Chat&digits=6&period=30";
            bool[,] modules = Encode(uri);

            // Format information: level M (00) with mask 0, BCH protected and masked with 0x5412.
            int format = 0;
            for (int i = 0; i < 15; i++)
            {
                // Bits 0–5 sit in rows 0–5, bits 6 and 7 skip the timing row to land in rows 7 and
                // 8, and bits 8–14 fill rows 46–52.
                int row = i < 6 ? i : i < 8 ? i + 1 : Size - 15 + i;
                if (modules[row, 8]) format |= 1 << i;
            }
            Assert.Equal(0x5412, format);

            byte[] codewords = ReadCodewords(modules);
            int[] blockSizes = { 36, 36, 36, 37, 37 };
            byte[][] blocks = new byte[5][];
            for (int b = 0; b < 5; b++) blocks[b] = new byte[blockSizes[b] + 22];
            int index = 0;
            // Data words are interleaved one per block in turn; the 36-word blocks run out at word
            // 36, so the last round takes only the two longer blocks, and 182 + 110 = 292
            // codewords are consumed.
            for (int word = 0; word < 37; word++)
                for (int b = 0; b < 5; b++)
                    if (word < blockSizes[b]) blocks[b][word] = codewords[index++];
            for (int word = 0; word < 22; word++)
                for (int b = 0; b < 5; b++)
                    blocks[b][blockSizes[b] + word] = codewords[index++];

            // Every block is a Reed-Solomon code word: its syndromes at a^0..a^21 are zero.
            List<byte> data = new List<byte>();
            for (int b = 0; b < 5; b++)
            {
                byte alpha = 1;
                for (int s = 0; s < 22; s++)
                {
                    byte syndrome = 0;
                    // Horner's rule evaluates the block polynomial at a^s, and a valid code word
                    // shares the generator's roots a^0 to a^21.
                    foreach (byte value in blocks[b]) syndrome = (byte)(Multiply(syndrome, alpha) ^ value);
                    Assert.Equal(0, syndrome);
                    alpha = Multiply(alpha, 2);
                }
                for (int i = 0; i < blockSizes[b]; i++) data.Add(blocks[b][i]);
            }

            Assert.Equal(0x4, data[0] >> 4);
            // The 8-bit length straddles the first two data bytes, so each payload byte is rebuilt
            // from two nibbles.
            int length = ((data[0] & 0x0f) << 4) | (data[1] >> 4);
            byte[] payload = new byte[length];
            for (int i = 0; i < length; i++) payload[i] = (byte)(((data[i + 1] & 0x0f) << 4) | (data[i + 2] >> 4));
            Assert.Equal(uri, Encoding.UTF8.GetString(payload));
        }

        [Fact]
        public void PayloadOver180BytesIsRefused()
        {
            // 180 bytes fills version 9-M: 182 data codewords give 1456 bits, and after the 4-bit
            // mode and the 8-bit length, (1456 − 12) / 8 leaves 180 whole bytes.
            Encode(new string('a', 180));
            Assert.Throws<ArgumentException>(() => Encode(new string('a', 181)));
        }
    }
}
