// Stand-in for the JPEG library the program was written against (namespaces ViscomsoftImageExt
// and ViscomsoftImageExt.IO.Jpeg), which can't be had. It holds only the members MainPage calls:
// WriteableBitmap.ToImage() and a baseline JPEG encoder (JFIF, 8-bit Y Cb Cr without
// subsampling, the quantisation and Huffman tables of ITU T.81 Annex K).
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace ViscomsoftImageExt
{
    public class ExtendedImage
    {
        public ExtendedImage(int width, int height, byte[] pixels)
        {
            PixelWidth = width;
            PixelHeight = height;
            Pixels = pixels;
        }

        public int PixelWidth { get; private set; }

        public int PixelHeight { get; private set; }

        // Red, green and blue bytes, row by row, not premultiplied.
        public byte[] Pixels { get; private set; }
    }

    public static class ImageExtensions
    {
        public static ExtendedImage ToImage(this WriteableBitmap bitmap)
        {
            int[] source = bitmap.Pixels;
            byte[] pixels = new byte[source.Length * 3];
            for (int i = 0; i < source.Length; i++)
            {
                int p = source[i];
                int a = (p >> 24) & 0xFF;
                for (int c = 0; c < 3; c++)
                {
                    int value = (p >> (16 - 8 * c)) & 0xFF;
                    pixels[i * 3 + c] = (byte)(a == 0 ? 0 : Math.Min(255, value * 255 / a));
                }
            }
            return new ExtendedImage(bitmap.PixelWidth, bitmap.PixelHeight, pixels);
        }
    }
}

namespace ViscomsoftImageExt.IO.Jpeg
{
    public class JpegEncoder
    {
        private static readonly int[] ZigZag =
        {
            0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
            12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
            35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
            58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
        };

        private static readonly int[] LuminanceTable =
        {
            16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55,
            14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
            18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92,
            49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99
        };

        private static readonly int[] ChrominanceTable =
        {
            17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99,
            24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99
        };

        private static readonly byte[] DcLuminanceBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcChrominanceBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        private static readonly byte[] DcValues = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        private static readonly byte[] AcLuminanceBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        private static readonly byte[] AcLuminanceValues =
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
            0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
            0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
            0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
            0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
            0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5,
            0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa
        };
        private static readonly byte[] AcChrominanceBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        private static readonly byte[] AcChrominanceValues =
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
            0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0,
            0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48,
            0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68,
            0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5,
            0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3,
            0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa
        };

        // cos((2x + 1) u pi / 16) * C(u) / 2, indexed [u * 8 + x].
        private static readonly double[] Cosines = MakeCosines();

        private int _quality = 100;
        private Stream _stream;
        private int _bitBuffer;
        private int _bitCount;

        // 1-100; the Annex K tables are scaled by it as the IJG library does.
        public int Quality
        {
            get { return _quality; }
            set { _quality = value; }
        }

        public string EncodeToString(WriteableBitmap bitmap)
        {
            MemoryStream stream = new MemoryStream();
            Encode(bitmap.ToImage(), stream);
            return Convert.ToBase64String(stream.ToArray());
        }

        public void Encode(ExtendedImage image, Stream stream)
        {
            _stream = stream;
            _bitBuffer = 0;
            _bitCount = 0;
            int width = image.PixelWidth;
            int height = image.PixelHeight;
            int[][] quant = { ScaleTable(LuminanceTable), ScaleTable(ChrominanceTable) };

            // SOI, then APP0: JFIF 1.01, no density units, 1:1, no thumbnail.
            WriteBytes(0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0, 1, 1, 0, 0, 1, 0, 1, 0, 0);

            // DQT: both tables, in zigzag order.
            WriteBytes(0xFF, 0xDB, 0, 132);
            for (int t = 0; t < 2; t++)
            {
                _stream.WriteByte((byte)t);
                for (int k = 0; k < 64; k++)
                {
                    _stream.WriteByte((byte)quant[t][ZigZag[k]]);
                }
            }

            // SOF0: 8-bit, three components without subsampling; Y takes table 0, Cb and Cr table 1.
            WriteBytes(0xFF, 0xC0, 0, 17, 8, height >> 8, height & 0xFF, width >> 8, width & 0xFF, 3,
                1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1);

            // DHT: DC 0, AC 0 (luminance), DC 1, AC 1 (chrominance).
            WriteHuffmanTable(0x00, DcLuminanceBits, DcValues);
            WriteHuffmanTable(0x10, AcLuminanceBits, AcLuminanceValues);
            WriteHuffmanTable(0x01, DcChrominanceBits, DcValues);
            WriteHuffmanTable(0x11, AcChrominanceBits, AcChrominanceValues);

            // SOS: the three components interleaved, DC/AC tables 0 for Y and 1 for Cb and Cr.
            WriteBytes(0xFF, 0xDA, 0, 12, 3, 1, 0x00, 2, 0x11, 3, 0x11, 0, 63, 0);

            int[][][] dc = { MakeCodes(DcLuminanceBits, DcValues), MakeCodes(DcChrominanceBits, DcValues) };
            int[][][] ac = { MakeCodes(AcLuminanceBits, AcLuminanceValues), MakeCodes(AcChrominanceBits, AcChrominanceValues) };
            int[] previousDc = new int[3];
            double[][] blocks = { new double[64], new double[64], new double[64] };
            byte[] pixels = image.Pixels;

            for (int top = 0; top < height; top += 8)
            {
                for (int left = 0; left < width; left += 8)
                {
                    // Pixels past the right and bottom edges repeat the edge pixels.
                    for (int k = 0; k < 64; k++)
                    {
                        int x = Math.Min(left + k % 8, width - 1);
                        int y = Math.Min(top + k / 8, height - 1);
                        int at = (y * width + x) * 3;
                        double r = pixels[at], g = pixels[at + 1], b = pixels[at + 2];
                        blocks[0][k] = 0.299 * r + 0.587 * g + 0.114 * b - 128;
                        blocks[1][k] = -0.168736 * r - 0.331264 * g + 0.5 * b;
                        blocks[2][k] = 0.5 * r - 0.418688 * g - 0.081312 * b;
                    }
                    for (int c = 0; c < 3; c++)
                    {
                        int table = c == 0 ? 0 : 1;
                        previousDc[c] = EncodeBlock(blocks[c], quant[table], previousDc[c], dc[table], ac[table]);
                    }
                }
            }

            // Fill the last byte with 1 bits, then EOI.
            if (_bitCount > 0)
            {
                WriteBits(0xFF, 8 - _bitCount);
            }
            WriteBytes(0xFF, 0xD9);
            _stream.Flush();
        }

        private int[] ScaleTable(int[] table)
        {
            int quality = Math.Min(100, Math.Max(1, _quality));
            int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
            int[] scaled = new int[64];
            for (int i = 0; i < 64; i++)
            {
                scaled[i] = Math.Min(255, Math.Max(1, (table[i] * scale + 50) / 100));
            }
            return scaled;
        }

        // Forward DCT, quantisation and Huffman coding of one 8x8 block; returns its DC value.
        private int EncodeBlock(double[] block, int[] quant, int previousDc, int[][] dcCodes, int[][] acCodes)
        {
            double[] rows = new double[64];
            for (int y = 0; y < 8; y++)
            {
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int x = 0; x < 8; x++)
                    {
                        sum += Cosines[u * 8 + x] * block[y * 8 + x];
                    }
                    rows[y * 8 + u] = sum;
                }
            }
            int[] coefficients = new int[64];
            for (int v = 0; v < 8; v++)
            {
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int y = 0; y < 8; y++)
                    {
                        sum += Cosines[v * 8 + y] * rows[y * 8 + u];
                    }
                    coefficients[v * 8 + u] = (int)Math.Round(sum / quant[v * 8 + u]);
                }
            }

            int dc = coefficients[0];
            WriteValue(dcCodes, 0, dc - previousDc);
            int run = 0;
            for (int k = 1; k < 64; k++)
            {
                int value = coefficients[ZigZag[k]];
                if (value == 0)
                {
                    run++;
                    continue;
                }
                while (run > 15)
                {
                    WriteBits(acCodes[0xF0][0], acCodes[0xF0][1]);
                    run -= 16;
                }
                WriteValue(acCodes, run << 4, value);
                run = 0;
            }
            if (run > 0)
            {
                WriteBits(acCodes[0x00][0], acCodes[0x00][1]);
            }
            return dc;
        }

        // The Huffman code of (run << 4) | size, then the size low bits of the value.
        private void WriteValue(int[][] codes, int runBits, int value)
        {
            int magnitude = Math.Abs(value);
            int size = 0;
            while (magnitude >> size != 0)
            {
                size++;
            }
            int[] code = codes[runBits | size];
            WriteBits(code[0], code[1]);
            if (size > 0)
            {
                WriteBits(value > 0 ? value : value + (1 << size) - 1, size);
            }
        }

        private void WriteBits(int bits, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                _bitBuffer = (_bitBuffer << 1) | ((bits >> i) & 1);
                _bitCount++;
                if (_bitCount == 8)
                {
                    _stream.WriteByte((byte)_bitBuffer);
                    if (_bitBuffer == 0xFF)
                    {
                        _stream.WriteByte(0);
                    }
                    _bitBuffer = 0;
                    _bitCount = 0;
                }
            }
        }

        private void WriteHuffmanTable(int classAndId, byte[] bits, byte[] values)
        {
            int length = 2 + 1 + 16 + values.Length;
            WriteBytes(0xFF, 0xC4, length >> 8, length & 0xFF, classAndId);
            _stream.Write(bits, 0, bits.Length);
            _stream.Write(values, 0, values.Length);
        }

        private void WriteBytes(params int[] bytes)
        {
            foreach (int b in bytes)
            {
                _stream.WriteByte((byte)b);
            }
        }

        // {code, length} for each symbol, from the counts of codes of each length (Annex C).
        private static int[][] MakeCodes(byte[] bits, byte[] values)
        {
            int[][] codes = new int[256][];
            int code = 0;
            int k = 0;
            for (int length = 1; length <= 16; length++)
            {
                for (int i = 0; i < bits[length - 1]; i++)
                {
                    codes[values[k++]] = new int[] { code++, length };
                }
                code <<= 1;
            }
            return codes;
        }

        private static double[] MakeCosines()
        {
            double[] cosines = new double[64];
            for (int u = 0; u < 8; u++)
            {
                for (int x = 0; x < 8; x++)
                {
                    cosines[u * 8 + x] = (u == 0 ? Math.Sqrt(0.5) : 1) / 2 * Math.Cos((2 * x + 1) * u * Math.PI / 16);
                }
            }
            return cosines;
        }
    }
}
