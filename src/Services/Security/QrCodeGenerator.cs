/*
 * Renders a text string as a square grayscale QR code bitmap, using a fixed version 9 symbol with
 * error-correction level M and mask pattern 0. Encode turns the UTF-8 bytes into data codewords
 * and interleaves them with Reed–Solomon error codewords. It then draws the function patterns and
 * format and version information into an int matrix where -1 means unset. Data bits go only into
 * the cells still unset, so every pattern must be placed before MapData runs. The static
 * constructor fills the shared Galois-field tables that ReedSolomon and GfMultiply read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneBex.Services.Security
{
    internal static class QrCodeGenerator
    {
        /// <summary>
        /// The size, the data capacity and the alignment centres all belong to version 9; changing
        /// Version alone would give an invalid symbol.
        /// </summary>
        private const int Version = 9;
        private const int Size = 53;
        private const int DataCodewords = 182;
        private const int ErrorCodewordsPerBlock = 22;
        private const int QuietZoneModules = 4;
        private static readonly int[] AlignmentPositions = { 6, 26, 46 };
        /// <summary>
        /// GfExp has 512 entries so that GfMultiply can index by the sum of two logarithms (at most
        /// 254 + 254 = 508) without reducing modulo 255.
        /// </summary>
        private static readonly byte[] GfExp = new byte[512];
        private static readonly byte[] GfLog = new byte[256];

        /// <summary>
        /// Builds the GF(256) tables by repeatedly doubling and reducing by the polynomial 0x11d,
        /// so GfExp[i] is the generator raised to i and GfLog is its inverse.
        /// </summary>
        static QrCodeGenerator()
        {
            int value = 1;
            for (int i = 0; i < 255; i++)
            {
                GfExp[i] = (byte)value;
                GfLog[value] = (byte)i;
                value <<= 1;
                if ((value & 0x100) != 0)
                {
                    value ^= 0x11d;
                }
            }
            // Copies the first 255 powers into the upper half, so GfExp[i] equals GfExp[i - 255].
            for (int i = 255; i < GfExp.Length; i++)
            {
                GfExp[i] = GfExp[i - 255];
            }
        }

        /// <summary>
        /// The returned bitmap is frozen, so it can be shared across threads. Its side is always a
        /// whole number of pixels per module.
        /// </summary>
        internal static BitmapSource CreateBitmap(string text, int requestedPixels)
        {
            var modules = Encode(text ?? string.Empty);
            int totalModules = Size + (QuietZoneModules * 2);
            // Each module is at least 4 pixels; for example, 300 requested pixels over 61 modules
            // gives scale 4 and a 244-pixel image, and 600 gives scale 9 and 549 pixels.
            int scale = Math.Max(4, requestedPixels / totalModules);
            int pixels = totalModules * scale;
            var bytes = new byte[pixels * pixels];

            // Starts all white; this also produces the four-module quiet zone, because only dark
            // modules are drawn below.
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = 255;
            }

            for (int row = 0; row < Size; row++)
            {
                for (int column = 0; column < Size; column++)
                {
                    if (!modules[row, column])
                    {
                        continue;
                    }

                    int top = (row + QuietZoneModules) * scale;
                    int left = (column + QuietZoneModules) * scale;
                    for (int y = 0; y < scale; y++)
                    {
                        // Row-major offset into the Gray8 buffer, where the stride equals the
                        // width because each pixel takes one byte.
                        int offset = ((top + y) * pixels) + left;
                        for (int x = 0; x < scale; x++)
                        {
                            bytes[offset + x] = 0;
                        }
                    }
                }
            }

            // 0 is black and 255 is white in Gray8; the stride argument is pixels bytes per row.
            var bitmap = BitmapSource.Create(
                pixels,
                pixels,
                96,
                96,
                PixelFormats.Gray8,
                null,
                bytes,
                pixels);
            bitmap.Freeze();
            return bitmap;
        }

        private static bool[,] Encode(string text)
        {
            var payload = Encoding.UTF8.GetBytes(text);
            // 180 bytes is the byte-mode limit for 182 codewords: a 4-bit mode plus an 8-bit count
            // plus 180 × 8 bits is 1452 bits, which leaves room for the 4-bit terminator within
            // 1456.
            if (payload.Length > 180)
            {
                throw new ArgumentException("The QR enrollment payload is too large.", nameof(text));
            }

            var data = BuildDataCodewords(payload);
            var codewords = AddErrorCorrection(data);
            // -1 marks a free cell; MapData later relies on this to tell data cells from function
            // patterns.
            var matrix = new int[Size, Size];
            for (int row = 0; row < Size; row++)
            {
                for (int column = 0; column < Size; column++)
                {
                    matrix[row, column] = -1;
                }
            }

            // Finder patterns sit at the top-left, bottom-left and top-right corners, each with
            // its light separator ring.
            SetupPositionProbe(matrix, 0, 0);
            SetupPositionProbe(matrix, Size - 7, 0);
            SetupPositionProbe(matrix, 0, Size - 7);
            SetupAlignmentPatterns(matrix);
            SetupTimingPatterns(matrix);
            // Mask 0 here must match the mask that MapData applies, or readers would decode wrong
            // data.
            SetupTypeInfo(matrix, 0);
            SetupVersionInfo(matrix);
            MapData(matrix, codewords, 0);

            // The reserved dark module and every pattern value of 1 become true; everything else
            // is light.
            var modules = new bool[Size, Size];
            for (int row = 0; row < Size; row++)
            {
                for (int column = 0; column < Size; column++)
                {
                    modules[row, column] = matrix[row, column] == 1;
                }
            }
            return modules;
        }

        /// <summary>
        /// Produces exactly DataCodewords bytes: a byte-mode header, the payload, up to four
        /// terminator zeros, zero bits up to a byte boundary, then alternating 0xEC and 0x11 pad
        /// bytes.
        /// </summary>
        private static byte[] BuildDataCodewords(byte[] payload)
        {
            var bits = new List<int>(1456);
            AppendBits(bits, 0x4, 4); // Byte mode.
            // The character count is 8 bits wide, which is the byte-mode width for versions 1 to
            // 9.
            AppendBits(bits, payload.Length, 8);
            foreach (byte value in payload)
            {
                AppendBits(bits, value, 8);
            }

            int capacityBits = DataCodewords * 8;
            // The terminator is shortened when capacity is nearly full; with a 180-byte payload
            // exactly 4 bits remain, which gives 1456 bits.
            int terminator = Math.Min(4, capacityBits - bits.Count);
            for (int i = 0; i < terminator; i++)
            {
                bits.Add(0);
            }
            while ((bits.Count & 7) != 0)
            {
                bits.Add(0);
            }

            var codewords = new List<byte>(DataCodewords);
            for (int offset = 0; offset < bits.Count; offset += 8)
            {
                int value = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value << 1) | bits[offset + bit];
                }
                codewords.Add((byte)value);
            }

            // For a 10-byte payload, 92 bits plus the terminator fill 12 codewords, and the
            // remaining 170 are pad bytes starting with 0xEC.
            bool pad = true;
            while (codewords.Count < DataCodewords)
            {
                codewords.Add(pad ? (byte)0xec : (byte)0x11);
                pad = !pad;
            }
            if (codewords.Count > DataCodewords)
            {
                throw new ArgumentException("The QR enrollment payload is too large.");
            }
            return codewords.ToArray();
        }

        /// <summary>
        /// Returns 292 bytes: the data codewords interleaved by column across the blocks, followed
        /// by the 22 error codewords of each block, interleaved the same way.
        /// </summary>
        private static byte[] AddErrorCorrection(byte[] data)
        {
            // Version 9, ECC M: five blocks of 36 or 37 data codewords,
            // 182 data codewords in total.
            int[] blockSizes = { 36, 36, 36, 37, 37 };
            var dataBlocks = new byte[blockSizes.Length][];
            var errorBlocks = new byte[blockSizes.Length][];
            int offset = 0;
            for (int block = 0; block < blockSizes.Length; block++)
            {
                dataBlocks[block] = new byte[blockSizes[block]];
                Buffer.BlockCopy(data, offset, dataBlocks[block], 0, blockSizes[block]);
                offset += blockSizes[block];
                errorBlocks[block] = ReedSolomon(dataBlocks[block], ErrorCodewordsPerBlock);
            }

            var result = new List<byte>(DataCodewords + (blockSizes.Length * ErrorCodewordsPerBlock));
            // The longest block has 37 codewords; the last column therefore takes data only from
            // the two 37-codeword blocks.
            int maxData = 37;
            for (int word = 0; word < maxData; word++)
            {
                for (int block = 0; block < dataBlocks.Length; block++)
                {
                    if (word < dataBlocks[block].Length)
                    {
                        result.Add(dataBlocks[block][word]);
                    }
                }
            }
            for (int word = 0; word < ErrorCodewordsPerBlock; word++)
            {
                for (int block = 0; block < errorBlocks.Length; block++)
                {
                    result.Add(errorBlocks[block][word]);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Computes the remainder of the data polynomial, shifted by degree, divided by the
        /// generator; the returned array holds the degree error codewords, highest-order first.
        /// </summary>
        private static byte[] ReedSolomon(byte[] data, int degree)
        {
            // The generator is the product of (x + α^i) for i from 0 to degree − 1, stored with
            // its leading coefficient of 1 at index 0.
            var generator = new byte[] { 1 };
            for (int i = 0; i < degree; i++)
            {
                var next = new byte[generator.Length + 1];
                for (int j = 0; j < generator.Length; j++)
                {
                    next[j] ^= generator[j];
                    next[j + 1] ^= GfMultiply(generator[j], GfExp[i]);
                }
                generator = next;
            }

            // Works as a shift register: each data byte, XORed with the leading remainder term,
            // scales the generator tail that is added into the shifted remainder.
            var error = new byte[degree];
            foreach (byte value in data)
            {
                byte factor = (byte)(value ^ error[0]);
                for (int i = 0; i < degree - 1; i++)
                {
                    error[i] = error[i + 1];
                }
                error[degree - 1] = 0;
                for (int i = 0; i < degree; i++)
                {
                    error[i] ^= GfMultiply(generator[i + 1], factor);
                }
            }
            return error;
        }

        private static byte GfMultiply(byte x, byte y)
        {
            if (x == 0 || y == 0)
            {
                return 0;
            }
            // Multiplication becomes addition of logarithms; zero has no logarithm, which is why
            // it is handled above.
            return GfExp[GfLog[x] + GfLog[y]];
        }

        /// <summary>
        /// Draws a 7×7 finder with its 3×3 centre plus a one-module light border; border cells that
        /// fall outside the symbol are skipped.
        /// </summary>
        private static void SetupPositionProbe(int[,] matrix, int row, int col)
        {
            for (int r = -1; r <= 7; r++)
            {
                if (row + r < 0 || row + r >= Size) continue;
                for (int c = -1; c <= 7; c++)
                {
                    if (col + c < 0 || col + c >= Size) continue;
                    // The outer ring and the 3×3 core are dark, and the ring between them is
                    // light.
                    bool dark = (r >= 0 && r <= 6 && (c == 0 || c == 6))
                        || (c >= 0 && c <= 6 && (r == 0 || r == 6))
                        || (r >= 2 && r <= 4 && c >= 2 && c <= 4);
                    matrix[row + r, col + c] = dark ? 1 : 0;
                }
            }
        }

        private static void SetupAlignmentPatterns(int[,] matrix)
        {
            for (int i = 0; i < AlignmentPositions.Length; i++)
            {
                int row = AlignmentPositions[i];
                for (int j = 0; j < AlignmentPositions.Length; j++)
                {
                    int column = AlignmentPositions[j];
                    // Skips centres already taken by finder patterns, namely (6,6), (6,46) and
                    // (46,6), which leaves six alignment patterns.
                    if (matrix[row, column] != -1)
                    {
                        continue;
                    }
                    for (int r = -2; r <= 2; r++)
                    {
                        for (int c = -2; c <= 2; c++)
                        {
                            bool dark = r == -2 || r == 2 || c == -2 || c == 2 || (r == 0 && c == 0);
                            matrix[row + r, column + c] = dark ? 1 : 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Alternating modules along row 6 and column 6 between the finders, dark on even indices;
        /// cells already set by alignment patterns are kept.
        /// </summary>
        private static void SetupTimingPatterns(int[,] matrix)
        {
            for (int i = 8; i < Size - 8; i++)
            {
                if (matrix[i, 6] == -1) matrix[i, 6] = i % 2 == 0 ? 1 : 0;
            }
            for (int i = 8; i < Size - 8; i++)
            {
                if (matrix[6, i] == -1) matrix[6, i] = i % 2 == 0 ? 1 : 0;
            }
        }

        /// <summary>
        /// Writes the 15 format bits twice: down column 8 beside the top-left finder and continuing
        /// at the bottom-left, and along row 8 from the top-right back to the top-left.
        /// </summary>
        private static void SetupTypeInfo(int[,] matrix, int maskPattern)
        {
            int errorCorrectionBits = 0; // ECC M.
            // Level M is encoded as 00, so data equals the mask number.
            int data = (errorCorrectionBits << 3) | maskPattern;
            int bits = BchTypeInfo(data);

            for (int i = 0; i < 15; i++)
            {
                int value = ((bits >> i) & 1) != 0 ? 1 : 0;
                if (i < 6)
                {
                    matrix[i, 8] = value;
                }
                else if (i < 8)
                {
                    matrix[i + 1, 8] = value;
                }
                else
                {
                    // Bits 8 to 14 fill rows 46 to 52 of column 8, below the bottom-left finder.
                    matrix[Size - 15 + i, 8] = value;
                }
            }

            for (int i = 0; i < 15; i++)
            {
                int value = ((bits >> i) & 1) != 0 ? 1 : 0;
                if (i < 8)
                {
                    matrix[8, Size - i - 1] = value;
                }
                else if (i < 9)
                {
                    // Bit 8 lands in column 7, and bits 9 to 14 go to columns 5 down to 0,
                    // stepping over the timing column 6.
                    matrix[8, 15 - i] = value;
                }
                else
                {
                    matrix[8, 15 - i - 1] = value;
                }
            }
            // The single always-dark module beside the bottom-left finder, at (45, 8).
            matrix[Size - 8, 8] = 1;
        }

        /// <summary>
        /// Writes the 18 version bits as two 6×3 blocks, one near the top-right finder and one near
        /// the bottom-left finder, mirrored across the diagonal.
        /// </summary>
        private static void SetupVersionInfo(int[,] matrix)
        {
            int bits = BchTypeNumber(Version);
            for (int i = 0; i < 18; i++)
            {
                int value = ((bits >> i) & 1) != 0 ? 1 : 0;
                matrix[i / 3, (i % 3) + Size - 11] = value;
                matrix[(i % 3) + Size - 11, i / 3] = value;
            }
        }

        /// <summary>
        /// Fills free cells in the standard zigzag order: two-column strips from the right edge,
        /// alternating upward and downward, with bits taken most significant first.
        /// </summary>
        private static void MapData(int[,] matrix, byte[] data, int maskPattern)
        {
            int inc = -1;
            int row = Size - 1;
            int bitIndex = 7;
            int byteIndex = 0;

            for (int col = Size - 1; col > 0; col -= 2)
            {
                // Strips left of the vertical timing column shift one column left so that column 6
                // is never part of a strip.
                int column = col <= 6 ? col - 1 : col;
                while (true)
                {
                    for (int c = 0; c < 2; c++)
                    {
                        int currentCol = column - c;
                        if (matrix[row, currentCol] != -1)
                        {
                            continue;
                        }

                        bool dark = false;
                        // After 292 codewords the version has 7 remainder bits left over; they are
                        // written light before masking.
                        if (byteIndex < data.Length)
                        {
                            dark = ((data[byteIndex] >> bitIndex) & 1) != 0;
                        }
                        if (Mask(maskPattern, row, currentCol))
                        {
                            dark = !dark;
                        }
                        matrix[row, currentCol] = dark ? 1 : 0;

                        bitIndex--;
                        if (bitIndex < 0)
                        {
                            byteIndex++;
                            bitIndex = 7;
                        }
                    }

                    row += inc;
                    // At the top or bottom edge the row steps back inside and the direction
                    // reverses for the next strip.
                    if (row < 0 || row >= Size)
                    {
                        row -= inc;
                        inc = -inc;
                        break;
                    }
                }
            }
        }

        private static bool Mask(int pattern, int row, int col)
        {
            // Pattern 0, as encoded in the format information above.
            return (row + col) % 2 == 0;
        }

        /// <summary>
        /// BCH(15,5) format code: the 5 data bits followed by the remainder of polynomial division
        /// by 0x537, XORed with 0x5412.
        /// </summary>
        private static int BchTypeInfo(int data)
        {
            int result = data << 10;
            const int generator = 0x537;
            // The loop stops once the remainder is shorter than the 11-bit generator, including
            // when it reaches 0, which has length 0.
            while (BitLength(result) - BitLength(generator) >= 0)
            {
                result ^= generator << (BitLength(result) - BitLength(generator));
            }
            return ((data << 10) | result) ^ 0x5412;
        }

        /// <summary>
        /// BCH(18,6) version code: the 6-bit version followed by a 12-bit remainder modulo 0x1f25,
        /// with no XOR mask applied.
        /// </summary>
        private static int BchTypeNumber(int data)
        {
            int result = data << 12;
            const int generator = 0x1f25;
            while (BitLength(result) - BitLength(generator) >= 0)
            {
                result ^= generator << (BitLength(result) - BitLength(generator));
            }
            return (data << 12) | result;
        }

        /// <summary>
        /// Counts significant bits; for example, 0x537 has length 11, and 0 has length 0.
        /// </summary>
        private static int BitLength(int value)
        {
            int length = 0;
            while (value != 0)
            {
                length++;
                value >>= 1;
            }
            return length;
        }

        /// <summary>
        /// Appends the low length bits of value as 0 and 1 entries, most significant first.
        /// </summary>
        private static void AppendBits(List<int> bits, int value, int length)
        {
            for (int i = length - 1; i >= 0; i--)
            {
                bits.Add((value >> i) & 1);
            }
        }
    }
}
