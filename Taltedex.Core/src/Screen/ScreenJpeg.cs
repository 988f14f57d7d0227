using System.Runtime.CompilerServices;

namespace Taltedex.Core.Screen;

/// <summary>
/// A baseline JPEG decoder for the frames the host sends. It handles one sequential Huffman
/// scan per frame, one or three components, sampling factors from one to four, and the
/// restart intervals a frame may carry. Any other frame decodes to null.
/// </summary>
public sealed partial class ScreenJpeg : IScreenJpegDecoder
{
    /// <summary>The one decoder – stateless, so a share is all there need to be.</summary>
    public static readonly ScreenJpeg Decoder = new();

    /// <summary>
    /// Entry k is the row-major position (row × 8 + column) of the k-th coefficient in the stream's
    /// zig-zag order. For example, entry 2 is 8, which is row 1, column 0.
    /// </summary>
    private static readonly int[] ZigZag =
    [
        0,  1,  8, 16,  9,  2,  3, 10, 17, 24, 32, 25, 18, 11,  4,  5,
       12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13,  6,  7, 14, 21, 28,
       35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
       58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63
    ];

    /// <summary>
    /// The IDCT's cosine terms – <c>cos((2x+1)u·π/16)</c> with <c>c(0) = 1/√2</c> folded in –
    /// a row per sample position x, a column per frequency u.
    /// </summary>
    private static readonly float[,] Cosines = MakeCosines();

    /// <summary>Builds the <c>Cosines</c> table.</summary>
    private static float[,] MakeCosines()
    {
        float[,] cosines = new float[8, 8];
        for (int row = 0; row < 8; row++)
        {
            for (int column = 0; column < 8; column++)
            {
                // Column 0 carries the 1/√2 factor, so every entry in that column is √0.5 ≈ 0.7071
                // times the plain cosine.
                cosines[row, column] = (float)((column == 0 ? Math.Sqrt(0.5) : 1.0)
                                       * Math.Cos((2 * row + 1) * column * Math.PI / 16.0));
            }
        }
        return cosines;
    }

    /// <summary>The SPEC's EXTEND: a received magnitude of the given bit length turned into its signed value.</summary>
    private static int Extend(int value, int length)
    {
        if (length == 0) return 0;
        // A value whose top bit is set is positive as received, and anything smaller is negative.
        // For length 3, the value 5 stays 5, and 2 becomes 2 − 8 + 1 = −5.
        return value >= 1 << (length - 1) ? value : value - (1 << length) + 1;
    }

    /// <summary>
    /// A decoding table built from a <c>DHT</c> segment. For each code length it holds the
    /// largest code, the smallest code, and where that length's values start.
    /// </summary>
    private sealed class Huffman
    {
        /// <summary>
        /// Entries are indexed by code length 1..16. Index 0 is never written by the constructor.
        /// </summary>
        public readonly int[] MaxCode = new int[18];
        public readonly int[] ValPtr = new int[17];
        public readonly int[] MinCode = new int[17];
        public byte[] Values = [];

        /// <param name="counts">The per-length counts – the sixteen bytes after the table's class byte.</param>
        /// <param name="values">The values, in code order.</param>
        public Huffman(ReadOnlySpan<byte> counts, byte[] values)
        {
            Values = values;
            int code = 0, entry = 0;
            for (int length = 1; length <= 16; length++)
            {
                byte count = counts[length - 1];
                if (count == 0)
                {
                    // A length with no codes gets a maximum of −1, so any code at that length
                    // exceeds it and decoding moves on to the next length.
                    MaxCode[length] = -1;
                    // Canonical codes double at each longer length even when a length is empty.
                    // For counts 0, 2, 1, length 2 holds 00 and 01, and length 3 starts at (0 + 2)
                    // << 1 = 4, which is 100.
                    code <<= 1;
                    continue;
                }
                // ValPtr is the index into Values of this length's first code, so a code's value
                // is Values[ValPtr + code − MinCode].
                ValPtr[length] = entry;
                MinCode[length] = code;
                code += count;
                entry += count;
                MaxCode[length] = code - 1;
                code <<= 1;
            }
            MaxCode[17] = int.MaxValue;
        }
    }

    /// <summary>
    /// One frame component: its sampling factors, its table selectors, its DC predictor, and
    /// the plane its blocks assemble.
    /// </summary>
    private sealed class Component
    {
        public int Id, H, V, Tq;
        public int Td, Ta;
        public int Pred;
        public int BlocksPerLine, BlocksPerColumn;
        public byte[] Plane = [];
    }

    /// <summary>
    /// The entropy stream's reader. It reads one bit after another through the byte-stuffing,
    /// where <c>FF 00</c> is one entropy byte of <c>FF</c>. At the end of the data, or at a
    /// marker, it reads zeroes and counts the overrun.
    /// </summary>
    private ref struct Bits
    {
        private readonly ReadOnlySpan<byte> data;
        public int At;
        private int buffer;
        private int count;
        public int Overrun;

        public Bits(ReadOnlySpan<byte> data, int at)
        {
            this.data = data;
            At = at;
        }

        public int Bit()
        {
            if (count == 0)
            {
                int octet;
                if (At >= data.Length)
                {
                    octet = 0;
                    Overrun++;
                }
                else if (data[At] == 0xFF)
                {
                    // the byte-stuffing the file format reserves 0xFF for: "FF 00" is one
                    // eight-bit entropy byte holding FF; "FF" followed by a marker is the
                    // end of the segment's entropy stream, which the reader stops at.
                    int next = At + 1 >= data.Length ? 0xD9 : data[At + 1];
                    if (next == 0)
                    {
                        octet = 0xFF;
                        At += 2;
                    }
                    else
                    {
                        // At stays on the marker, so every later read also lands here and yields
                        // another zero byte. Each zero byte adds one to Overrun.
                        octet = 0;
                        Overrun++;
                    }
                }
                else
                {
                    octet = data[At++];
                }
                buffer = octet;
                count = 8;
            }
            count--;
            // Bits are taken from the most significant end of the byte first.
            return (buffer >> count) & 1;
        }

        public int Receive(int length)
        {
            int value = 0;
            // A length of zero reads nothing and returns 0.
            for (int bit = 0; bit < length; bit++) value = (value << 1) | Bit();
            return value;
        }

        /// <summary>Reads one Huffman code against the table, one bit per step, and returns its value.</summary>
        public int Decode(Huffman table)
        {
            int code = Bit(), length = 1;
            // The code grows one bit at a time until it is no larger than its length's largest
            // code, which is the first length it can belong to.
            while (code > table.MaxCode[length])
            {
                code = (code << 1) | Bit();
                length++;
                if (length > 16) throw new InvalidDataException("huffman");
            }
            int index = table.ValPtr[length] + code - table.MinCode[length];
            // A table whose counts run past its values fails here instead of reading outside the
            // array.
            if ((uint)index >= (uint)table.Values.Length) throw new InvalidDataException("huffman");
            return table.Values[index];
        }

        /// <summary>
        /// The restart at an interval's end. It skips, byte-aligned, past the next restart
        /// marker. If no marker is left, the data is invalid.
        /// </summary>
        public void Restart()
        {
            // Leftover bits of the current byte are dropped, because each interval's data starts
            // on a byte boundary.
            count = 0;
            while (At + 1 < data.Length && !(data[At] == 0xFF && data[At + 1] is >= 0xD0 and <= 0xD7)) At++;
            if (At + 1 >= data.Length) throw new InvalidDataException("restart");
            At += 2;
        }
    }
    /// <inheritdoc cref="IScreenJpegDecoder.Decode(ReadOnlySpan{byte})"/>
    public ScreenJpegImage? Decode(ReadOnlySpan<byte> data)
    {
        // The data must open with SOI (FF D8).
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return null;
        int[][] quant = new int[4][];
        Huffman[] dc = new Huffman[4], ac = new Huffman[4];
        List<Component> components = [];
        int width = 0, height = 0, interval = 0, hMax = 1, vMax = 1;
        bool scanned = false;
        int offset = 2;
        // Each pass needs a marker and its two-byte length. A shorter tail ends the loop.
        while (offset + 4 <= data.Length)
        {
            if (data[offset] != 0xFF) return null;
            byte marker = data[offset + 1];
            // A run of FF bytes is fill before a marker, so only one byte is skipped and the next
            // FF is looked at.
            if (marker == 0xFF) { offset++; continue; }
            if (marker == 0xD9) break;
            // RSTn and TEM are bare markers with no length field.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01)
            {
                offset += 2;
                continue;
            }
            int length = (data[offset + 2] << 8) | data[offset + 3];
            // The length counts its own two bytes, so the body is length − 2 bytes long.
            if (length < 2 || offset + 2 + length > data.Length) return null;
            ReadOnlySpan<byte> body = data.Slice(offset + 4, length - 2);
            switch (marker)
            {
                case 0xDB:                                                 // DQT – 8- or 16-bit entries
                    for (int at = 0; at < body.Length;)
                    {
                        // The high nibble is the precision: 0 means 8-bit entries, anything else
                        // means 16-bit entries. Only the low two bits of the destination are kept,
                        // so a destination always indexes the four tables.
                        int precision = body[at] >> 4, destination = body[at] & 3;
                        if (at + 1 + (precision == 0 ? 64 : 128) > body.Length) return null;
                        int[] table = new int[64];
                        for (int position = 0; position < 64; position++)
                            table[position] = precision == 0
                                ? body[at + 1 + position]
                                : (body[at + 1 + 2 * position] << 8) | body[at + 2 + 2 * position];
                        quant[destination] = table;
                        at += 1 + (precision == 0 ? 64 : 128);
                    }
                    break;
                case 0xC4:                                                 // DHT
                    for (int at = 0; at < body.Length;)
                    {
                        int tableClass = body[at] >> 4, destination = body[at] & 3;
                        // Seventeen bytes are needed: the class byte plus the sixteen counts.
                        if (at + 17 > body.Length) return null;
                        ReadOnlySpan<byte> counts = body.Slice(at + 1, 16);
                        int values = 0;
                        foreach (byte count in counts) values += count;
                        if (at + 17 + values > body.Length) return null;
                        Huffman table = new(counts, body.Slice(at + 17, values).ToArray());
                        // Class 0 is DC. Any other class is stored as AC.
                        if (tableClass == 0) dc[destination] = table; else ac[destination] = table;
                        at += 17 + values;
                    }
                    break;
                case 0xC0 or 0xC1:                                         // SOF0/SOF1 – baseline/extended sequential
                    if (body.Length < 6 || body[0] != 8) return null;      // 8-bit samples only
                    height = (body[1] << 8) | body[2];
                    width = (body[3] << 8) | body[4];
                    byte componentCount = body[5];
                    if (height <= 0 || width <= 0 || !ScreenFramebuffer.Allowed(width, height) || componentCount is not (1 or 3)) return null;
                    // A second frame header is rejected, and so is a header too short for its
                    // components.
                    if (components.Count != 0 || body.Length < 6 + 3 * componentCount) return null;
                    for (int index = 0; index < componentCount; index++)
                    {
                        Component component = new() { Id = body[6 + 3 * index], H = body[7 + 3 * index] >> 4, V = body[7 + 3 * index] & 15, Tq = body[8 + 3 * index] & 3 };
                        if (component.H is < 1 or > 4 || component.V is < 1 or > 4) return null;
                        components.Add(component);
                    }
                    hMax = components.Max(c => c.H);
                    vMax = components.Max(c => c.V);
                    // This is rounded up to whole MCUs. A width of 100 with hMax 2 gives MCUs 16
                    // samples wide, so (100 + 15) / 16 = 7.
                    int mcusPerLine = (width + 8 * hMax - 1) / (8 * hMax);
                    int mcusPerColumn = (height + 8 * vMax - 1) / (8 * vMax);
                    foreach (Component component in components)                  // planes padded to whole MCUs
                    {
                        // Each plane covers whole MCUs. With 7 MCUs and H = 2, that is 14 blocks,
                        // or 112 samples for 100 pixels.
                        component.BlocksPerLine = mcusPerLine * component.H;
                        component.BlocksPerColumn = mcusPerColumn * component.V;
                        component.Plane = new byte[component.BlocksPerLine * 8 * component.BlocksPerColumn * 8];
                    }
                    break;
                // 0xC4 is handled by its DHT case above. 0xC8 and 0xCC fall through to the default
                // skip.
                case >= 0xC2 and <= 0xCF and not 0xC8 and not 0xCC:       // the other SOFs – progressive, lossless, arithmetic
                    return null;
                case 0xDD:                                                 // DRI – restart interval
                    if (body.Length < 2) return null;
                    // An interval of 0 means no restarts, because DecodeScan only restarts when
                    // the interval is positive.
                    interval = (body[0] << 8) | body[1];
                    break;
                case 0xDA:                                                 // SOS
                    if (components.Count == 0 || body.Length < 1) return null;
                    byte scanCount = body[0];
                    // Each scan component takes two bytes, an id and the table selectors. The
                    // bytes after them are not read.
                    if (body.Length < 1 + 2 * scanCount) return null;
                    List<Component> scan = [];
                    for (int index = 0; index < scanCount; index++)
                    {
                        int wanted = body[1 + 2 * index];
                        Component? component = components.FirstOrDefault(x => x.Id == wanted);
                        if (component is null) return null;
                        component.Td = body[2 + 2 * index] >> 4;
                        component.Ta = body[2 + 2 * index] & 15;
                        if (component.Td > 3 || component.Ta > 3) return null;
                        scan.Add(component);
                    }
                    // The entropy data starts right after the SOS segment.
                    int after = DecodeScan(data, offset + 2 + length, scan, components, quant, dc, ac, interval,
                        width, height, hMax, vMax);
                    if (after < 0) return null;
                    offset = after;
                    scanned = true;
                    // The offset already points past the entropy data, so the segment step below
                    // is skipped.
                    continue;
                default:                                                   // APP, COM and the rest
                    break;
            }
            offset += 2 + length;
        }
        if (!scanned) return null;
        return new ScreenJpegImage(width, height, ToRgb(components, width, height, hMax, vMax));
    }

    /// <summary>
    /// Runs a frame's scan – its blocks in MCU order and the restart intervals between them –
    /// and returns the offset its entropy stream ends at.
    /// </summary>
    private static int DecodeScan(ReadOnlySpan<byte> data, int start, List<Component> scan, List<Component> all,
        int[][] quant, Huffman[] dc, Huffman[] ac, int interval, int width, int height, int hMax, int vMax)
    {
        foreach (Component component in scan)
        {
            // Each table named by the scan must already have been defined by an earlier DQT or DHT
            // segment.
            if (quant[component.Tq] is null || dc[component.Td & 3] is null || ac[component.Ta & 3] is null) return -1;
            component.Pred = 0;
        }
        Bits reader = new(data, start);
        int[] block = new int[64];
        int blocks = 0;
        if (scan.Count == 1)
        {
            // a scan of one component walks its own plane: its blocks arrive in raster order,
            // one block deep and the plane's width, and an MCU is one block a side.
            Component component = scan[0];
            // This is the component's own extent in samples, rounded up. Width 100 with H = 1 and
            // hMax = 2 gives 50 samples, which is 7 blocks.
            int perLine = (width * component.H + hMax - 1) / hMax;
            int blocksPerLine = (perLine + 7) / 8;
            int perColumn = (height * component.V + vMax - 1) / vMax;
            int blocksPerColumn = (perColumn + 7) / 8;
            for (int row = 0; row < blocksPerColumn; row++)
            {
                for (int column = 0; column < blocksPerLine; column++)
                {
                    // With an interval of 4, a restart comes before block 4, then before block 8,
                    // and so on. No restart comes before the first block.
                    if (interval > 0 && blocks > 0 && blocks % interval == 0) Resume(ref reader, scan);
                    DecodeBlock(ref reader, component, quant, dc, ac, block, column, row);
                    blocks++;
                }
            }
        }
        else
        {
            // an interleaved scan: each MCU holds every component's H×V blocks, and the MCUs
            // run in raster order over the frame.
            int mcusPerLine = (width + 8 * hMax - 1) / (8 * hMax);
            int mcusPerColumn = (height + 8 * vMax - 1) / (8 * vMax);
            for (int row = 0; row < mcusPerColumn; row++)
            {
                for (int column = 0; column < mcusPerLine; column++)
                {
                    if (interval > 0 && blocks > 0 && blocks % interval == 0) Resume(ref reader, scan);
                    foreach (Component component in scan)
                    {
                        for (int vertical = 0; vertical < component.V; vertical++)
                        {
                            for (int horizontal = 0; horizontal < component.H; horizontal++)
                            {
                                DecodeBlock(ref reader, component, quant, dc, ac, block,
                                    column * component.H + horizontal, row * component.V + vertical);
                            }
                        }
                    }
                    // In an interleaved scan the interval counts MCUs, not blocks.
                    blocks++;
                }
            }
        }
        // A small overrun is tolerated. Past 64 zero bytes, Decode throws InvalidDataException
        // rather than returning null.
        if (reader.Overrun > 64) throw new InvalidDataException("the scan ran out of data");
        // the stream ends where the stuffing does: at the FF that meets a marker.
        int ended = reader.At;
        // The search steps over stuffed FF 00 pairs and restart markers. If no other marker
        // follows, it stops at the last byte.
        while (ended + 1 < data.Length)
        {
            if (data[ended] != 0xFF || data[ended + 1] is 0x00 or (>= 0xD0 and <= 0xD7)) { ended++; continue; }
            break;
        }
        return ended;
    }

    /// <summary>
    /// One 8×8 block: its DC difference and AC run-lengths read against the component's tables,
    /// dequantised, turned back into samples by the IDCT and written into the component's plane
    /// at the given block column and row.
    /// </summary>
    private static void DecodeBlock(ref Bits reader, Component component, int[][] quant, Huffman[] dc, Huffman[] ac,
        int[] block, int column, int row)
    {
        Array.Clear(block);
        int[] table = quant[component.Tq];
        // The DC coefficient is sent as a difference from the previous block of this component.
        int size = reader.Decode(dc[component.Td & 3]);
        if (size > 16) throw new InvalidDataException("dc");
        component.Pred += Extend(reader.Receive(size), size);
        block[0] = component.Pred * table[0];
        Huffman acTable = ac[component.Ta & 3];
        for (int k = 1; k < 64;)
        {
            int symbol = reader.Decode(acTable);
            int run = symbol >> 4, bits = symbol & 15;
            if (bits == 0)
            {
                // 0xF0 is sixteen zeroes in a row; any other zero-sized symbol ends the block.
                if (run == 15) { k += 16; continue; }
                break;
            }
            k += run;
            if (k > 63) throw new InvalidDataException("coefficient");
            // The quantisation table is stored in the stream's zig-zag order, as the coefficients are.
            block[ZigZag[k]] = Extend(reader.Receive(bits), bits) * table[k];
            k++;
        }

        // The separable IDCT: rows first, then columns, each with the folded cosine terms.
        Span<float> rows = stackalloc float[64];
        for (int v = 0; v < 8; v++)
        {
            for (int x = 0; x < 8; x++)
            {
                float sum = 0;
                for (int u = 0; u < 8; u++) sum += Cosines[x, u] * block[v * 8 + u];
                rows[v * 8 + x] = sum;
            }
        }
        int stride = component.BlocksPerLine * 8;
        int origin = row * 8 * stride + column * 8;
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                float sum = 0;
                for (int v = 0; v < 8; v++) sum += Cosines[y, v] * rows[v * 8 + x];
                // The 1/4 of the 2-D transform, then the level shift back from signed samples.
                component.Plane[origin + y * stride + x] = (byte)Math.Clamp((int)MathF.Round(sum / 4f + 128f), 0, 255);
            }
        }
    }

    /// <summary>One restart's resume – the reader steps over its marker and every component's predictor starts their differences again.</summary>
    private static void Resume(ref Bits reader, List<Component> scan)
    {
        reader.Restart();
        foreach (Component component in scan) component.Pred = 0;
    }

    /// <summary>
    /// Converts the planes to packed RGB. A single plane becomes grey; three planes are read
    /// as YCbCr with JFIF's coefficients. Each sample is taken from the pixel's position
    /// scaled by the component's sampling.
    /// </summary>
    private static byte[] ToRgb(List<Component> components, int width, int height, int hMax, int vMax)
    {
        byte[] rgb = new byte[width * height * 3];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int at = (y * width + x) * 3;
                if (components.Count == 1)
                {
                    Component single = components[0];
                    // Samples are repeated, not interpolated. With H = 1 and hMax = 2, pixels x =
                    // 4 and x = 5 both read plane column 2.
                    byte grey = single.Plane[(y * single.V / vMax) * single.BlocksPerLine * 8 + x * single.H / hMax];
                    rgb[at] = rgb[at + 1] = rgb[at + 2] = grey;
                    continue;
                }
                float Sample(Component component) =>
                    component.Plane[y * component.V / vMax * component.BlocksPerLine * 8 + x * component.H / hMax];
                // The chroma planes centre on 128, so they are shifted to signed values before the
                // JFIF conversion.
                float luma = Sample(components[0]), chromaBlue = Sample(components[1]) - 128f,
                    chromaRed = Sample(components[2]) - 128f;
                rgb[at] = (byte)Math.Clamp((int)MathF.Round(luma + 1.402f * chromaRed), 0, 255);
                rgb[at + 1] = (byte)Math.Clamp((int)MathF.Round(luma - 0.344136f * chromaBlue - 0.714136f * chromaRed), 0, 255);
                rgb[at + 2] = (byte)Math.Clamp((int)MathF.Round(luma + 1.772f * chromaBlue), 0, 255);
            }
        }
        return rgb;
    }
}
