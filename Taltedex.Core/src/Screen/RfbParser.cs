/*
 * Decodes the server side of an RFB session incrementally for a viewer. Feed appends incoming
 * bytes to an internal buffer, then calls Step repeatedly until it needs more. Each step is chosen
 * by the Phase value: the version and security handshake, ServerInit, then the message loop.
 * Framebuffer updates go through Rect, Tight and the resumable RawRows and Skip phases, all of
 * which use the shared head and count cursors. Replies are queued in Output.Send in the order they
 * must be written back. The second class maps pointer device facts to a button and tests wheel
 * deltas for whole notches.
 */
namespace Taltedex.Core.Screen;

/// <summary>
/// Incremental server-to-client state machine for RFB, player side.
/// </summary>
public sealed class RfbParser
{
    /// <summary>
    /// Result of one Feed call. Counters say what was consumed, and Send holds the queued replies.
    /// </summary>
    public sealed class Output : IEquatable<Output>
    {
        /// <summary>
        /// Set only by the step that completes ServerInit, so it is true just for that one Feed
        /// call.
        /// </summary>
        public bool Ready { get; set; }
        /// <summary>
        /// Counts finished updates, including zero-rectangle updates and updates ended early by
        /// LastRect.
        /// </summary>
        public int Updates { get; set; }
        /// <summary>
        /// Counts every finished rectangle, including LastRect and desktop-size pseudo-rectangles.
        /// </summary>
        public int Rects { get; set; }
        /// <summary>
        /// Set when a desktop-size rectangle replaced Framebuffer with different dimensions.
        /// </summary>
        public bool Resized { get; set; }
        /// <summary>Ready-made frames and requests, written back in order.</summary>
        public List<byte[]> Send { get; } = new();

        /// <summary>
        /// Equal when the flags and counts match and each Send buffer matches its counterpart byte
        /// for byte; Zip is only reached once both lists have the same length.
        /// </summary>
        public bool Equals(Output? other) => other is not null
            && Ready == other.Ready && Updates == other.Updates && Rects == other.Rects
            && Resized == other.Resized && Send.Count == other.Send.Count
            && Send.Zip(other.Send).All(pair => pair.First.AsSpan().SequenceEqual(pair.Second));

        public override bool Equals(object? obj) => Equals(obj as Output);

        /// <summary>
        /// Hashes Send.Count rather than the buffer contents, which stays consistent with Equals
        /// because equal outputs have equal counts.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(Ready, Updates, Rects, Resized, Send.Count);
    }

    /// <summary>
    /// Checked at the end of Feed, after compaction, so only the bytes still unread when parsing
    /// stops count against it.
    /// </summary>
    public const int MaxBuffer = 16 * 1024 * 1024;
    /// <summary>
    /// Cap on a Tight compact length, for both JPEG and zlib payloads.
    /// </summary>
    public const int MaxTight = 4 << 20;
    /// <summary>Ceiling on an opaque skipped blob, so a lying length fails cleanly instead of hanging.</summary>
    public const int MaxSkip = 16 * 1024 * 1024;

    /// <summary>Latest decoded image, null while unknown.</summary>
    public ScreenFramebuffer? Framebuffer { get; private set; }
    /// <summary>The host's name from <c>ServerInit</c>, empty until then.</summary>
    public string Name { get; private set; } = "";
    /// <summary>True while frames have applied but the update has not ended, the repaint edge.</summary>
    public bool MidUpdate { get; private set; }
    /// <summary>JPEG decodes that failed.</summary>
    public int FailedJpegs { get; private set; }

    /// <summary>
    /// Unread data lives in bytes[head..count); Append grows the array and Feed slides the unread
    /// tail back to index 0.
    /// </summary>
    private byte[] bytes = new byte[4096];
    private int count, head;
    private Phase phase;
    /// <summary>
    /// Negotiated minor version, 3, 7 or 8, set in the Version phase and used to choose the
    /// security path.
    /// </summary>
    private int minor = 8;
    /// <summary>
    /// Holds the four Tight zlib streams, whose state carries across rectangles until a control bit
    /// resets one.
    /// </summary>
    private readonly TightStreams streams = new();

    // resumable mid-blob state, so one feed may hold any number of compressed bytes
    private int rawX, rawY, rawW, rawH, rawRow;
    /// <summary>
    /// rectsLeft is what remains of the current update; jpegRun counts consecutive failed JPEG
    /// decodes.
    /// </summary>
    private int rectsLeft, jpegRun;
    /// <summary>
    /// Bytes still to discard in the Skip phase, which may span several Feed calls.
    /// </summary>
    private long skipLeft;
    private readonly IScreenJpegDecoder jpeg;

    /// <summary>
    /// Falls back to ScreenJpeg.Decoder when no decoder is given.
    /// </summary>
    public RfbParser(IScreenJpegDecoder? jpeg = null) => this.jpeg = jpeg ?? ScreenJpeg.Decoder;

    /// <summary>Push bytes in; returns what arrived, with anything to send back in order.</summary>
    public Output Feed(ReadOnlySpan<byte> data)
    {
        // Appends first so that each Step sees every byte received so far.
        Append(data);
        var output = new Output();
        while (Step(output)) { }

        // Compacts the buffer so the consumed prefix is not kept or copied again.
        if (head > 0)
        {
            Buffer.BlockCopy(bytes, head, bytes, 0, count - head);
            count -= head;
            head = 0;
        }
        if (count > MaxBuffer)
            throw new RfbException(RfbError.Overflow);
        return output;
    }

    /// <summary>
    /// Offsets below are relative to head, the first unread byte.
    /// </summary>
    private int Available => count - head;
    private int U8(int offset) => bytes[head + offset];
    private int U16(int offset) => (bytes[head + offset] << 8) | bytes[head + offset + 1];
    /// <summary>
    /// Big-endian, returned as long so 0xFFFFFFFF stays 4294967295; Rect casts it to int so
    /// encodings such as 0xFFFFFF20 read as -224.
    /// </summary>
    private long U32(int offset) => ((long)bytes[head + offset] << 24)
        | ((long)bytes[head + offset + 1] << 16) | ((long)bytes[head + offset + 2] << 8) | bytes[head + offset + 3];

    private void Append(ReadOnlySpan<byte> data)
    {
        if (count + data.Length > bytes.Length)
        {
            // Grows to the larger of double size or exact need: 4000 held in 4096 plus 5000
            // arriving gives max(8192, 9000) = 9000.
            var grown = new byte[Math.Max(bytes.Length * 2, count + data.Length)];
            Buffer.BlockCopy(bytes, 0, grown, 0, count);
            bytes = grown;
        }
        data.CopyTo(bytes.AsSpan(count));
        count += data.Length;
    }

    private static RfbException Fail(RfbError error) => new(error);

    /// <summary>Advance by one step; false when more bytes are needed.</summary>
    private bool Step(Output outp)
    {
        // Each case returns false before moving head when bytes are short, so the next Feed
        // retries the same case from the start.
        switch (phase)
        {
            case Phase.Version:
                if (Available < 12)
                    return false;
                // The version line is exactly 12 bytes, such as "RFB 003.008\n".
                var version = System.Text.Encoding.UTF8.GetString(bytes, head, 12);
                int major, minorDigits;
                // Accepts any major above 3, or major 3 with minor 3 or more; anything else throws
                // BadVersion.
                if (!version.StartsWith("RFB ", StringComparison.Ordinal) || !version.EndsWith('\n')
                    || version.Length != 12
                    || !int.TryParse(version[4..7], System.Globalization.NumberStyles.AllowLeadingSign,
                        System.Globalization.CultureInfo.InvariantCulture, out major)
                    || !int.TryParse(version[8..11], System.Globalization.NumberStyles.AllowLeadingSign,
                        System.Globalization.CultureInfo.InvariantCulture, out minorDigits)
                    || (major != 3 || minorDigits < 3) && major <= 3)
                    throw Fail(RfbError.BadVersion);
                head += 12;
                // 8 when asked; 7 keeps the auth shape, or 3 the answerless authentication
                minor = major > 3 || minorDigits >= 8 ? 8 : minorDigits == 7 ? 7 : 3;
                outp.Send.Add(System.Text.Encoding.UTF8.GetBytes($"RFB 003.00{minor}\n"));
                // Version 3.3 has the server choose the security type; 3.7 and 3.8 send a list.
                phase = minor == 3 ? Phase.LegacySecurity : Phase.SecurityTypes;
                return true;

            case Phase.SecurityTypes:
                if (Available < 1)
                    return false;
                // Local count of offered security types, which hides the buffer's count field
                // inside this section.
                int count = U8(0);
                // A list of zero types means a failure reason follows.
                if (count == 0)
                {
                    head += 1;
                    phase = Phase.FailReason;
                    return true;
                }
                if (Available < 1 + count)
                    return false;
                // Only type 1, None, is accepted, and the client replies with that single byte.
                bool offered = bytes.AsSpan(head + 1, count).Contains((byte)1);
                head += 1 + count;
                if (!offered)
                    throw Fail(RfbError.NoSecurity);
                outp.Send.Add(new byte[] { 1 });
                // Under 3.8 a SecurityResult word follows None, while 3.7 goes straight to
                // ClientInit.
                if (minor == 8)
                    phase = Phase.SecurityResult;
                else
                    ClientInit(outp);
                return true;

            case Phase.LegacySecurity:
                if (Available < 4)
                    return false;
                // In 3.3 the server sends its chosen type as a word: 0 means failure with a
                // reason, 1 means None, and any other value is refused.
                long answer = U32(0);
                head += 4;
                if (answer == 0)
                {
                    phase = Phase.FailReason;
                    return true;
                }
                if (answer != 1)
                    throw Fail(RfbError.NoSecurity);
                ClientInit(outp);
                return true;

            case Phase.SecurityResult:
                if (Available < 4)
                    return false;
                // Any nonzero result is a failure whose reason string follows.
                long result = U32(0);
                head += 4;
                if (result != 0)
                {
                    phase = Phase.FailReason;
                    return true;
                }
                ClientInit(outp);
                return true;

            case Phase.FailReason:
                if (Available < 4)
                    return false;
                long length = U32(0);
                // A reason longer than 4096 bytes throws at once with an empty reason instead of
                // waiting for it.
                if (length > 4096)
                    throw Fail(RfbError.SecurityFailed(""));
                if (Available < 4 + length)
                    return false;
                var reason = System.Text.Encoding.UTF8.GetString(bytes, head + 4, (int)length);
                head += 4 + (int)length;
                // This phase ends only by throwing, once the full reason has arrived.
                throw Fail(RfbError.SecurityFailed(reason));

            case Phase.ServerInit:
                // Fixed 24-byte header: width at 0, height at 2, a pixel format that is skipped,
                // and the name length at 20.
                if (Available < 24)
                    return false;
                int width = U16(0), height = U16(2);
                long nameLength = U32(20);
                if (nameLength > 4096)
                    throw Fail(RfbError.TooLong);
                if (Available < 24 + nameLength)
                    return false;
                Name = System.Text.Encoding.UTF8.GetString(bytes, head + 24, (int)nameLength);
                head += 24 + (int)nameLength;
                // A null from Create means the size was refused.
                Framebuffer = ScreenFramebuffer.Create(width, height) ?? throw Fail(RfbError.BadSize);
                outp.Ready = true;
                // Queued in order: SetPixelFormat, SetEncodings, then a non-incremental request
                // for the whole screen.
                outp.Send.Add(RfbMessage.SetPixelFormat());
                outp.Send.Add(RfbMessage.SetEncodings(null));
                outp.Send.Add(RfbMessage.UpdateRequest(false, width, height));
                phase = Phase.Message;
                return true;

            case Phase.Message:
                if (Available < 1)
                    return false;
                switch (U8(0))
                {
                    // FramebufferUpdate has type, padding and a 16-bit rectangle count; a count of
                    // zero finishes the update at once without setting MidUpdate.
                    case 0:
                        if (Available < 4)
                            return false;
                        rectsLeft = U16(2);
                        head += 4;
                        if (rectsLeft == 0)
                            outp.Updates += 1;
                        else
                        {
                            MidUpdate = true;
                            phase = Phase.Rect;
                        }
                        return true;

                    // SetColourMapEntries has a 6-byte header with the colour count at 4 and 6
                    // bytes per entry, all skipped; 256 colours means skipping 1536 bytes.
                    case 1:
                        if (Available < 6)
                            return false;
                        int colors = U16(4);
                        head += 6;
                        skipLeft = (long)colors * 6;
                        phase = Phase.Skip;
                        return true;

                    // Bell is a single byte.
                    case 2:
                        head += 1;
                        return true;

                    // ServerCutText has an 8-byte header with the text length at 4; the text is
                    // discarded, capped by MaxSkip.
                    case 3:
                        if (Available < 8)
                            return false;
                        long blob = U32(4);
                        if (blob > MaxSkip)
                            throw Fail(RfbError.TooLong);
                        head += 8;
                        skipLeft = blob;
                        phase = Phase.Skip;
                        return true;

                    default:
                        throw Fail(RfbError.UnknownMessage((byte)U8(0)));
                }

            case Phase.Skip:
                // A zero-length skip, such as no colours, goes straight back to Message.
                if (skipLeft == 0)
                {
                    phase = Phase.Message;
                    return true;
                }
                if (Available <= 0)
                    return false;
                // Discards whatever is buffered, up to skipLeft, so a long blob can span feeds.
                int take = (int)Math.Min(skipLeft, Available);
                head += take;
                if (take == skipLeft)
                    phase = Phase.Message;
                else
                    skipLeft -= take;
                return true;

            case Phase.Rect:
                return Rect(outp);

            case Phase.RawRows:
                return RawRows(outp);
            default:
                return true;
        }
    }

    private void ClientInit(Output outp)
    {
        // ClientInit is one byte, the shared flag, set to 1.
        outp.Send.Add(new byte[] { 1 });
        phase = Phase.ServerInit;
    }

    private void EndRect(Output outp)
    {
        outp.Rects += 1;
        rectsLeft--;
        // The last rectangle of the count ends the update; otherwise the next header is read.
        if (rectsLeft <= 0)
            EndUpdate(outp);
        else
            phase = Phase.Rect;
    }

    /// <summary>
    /// Also reached by LastRect, which ends the update whatever rectsLeft still holds.
    /// </summary>
    private void EndUpdate(Output outp)
    {
        rectsLeft = 0;
        MidUpdate = false;
        outp.Updates += 1;
        phase = Phase.Message;
    }

    private bool RawRows(Output outp)
    {
        // Raw pixels are 4 bytes each.
        int row = rawW * 4;
        // A zero width or height, or every row written, ends the rectangle without reading
        // anything.
        if (row == 0 || rawRow >= rawH)
        {
            EndRect(outp);
            return true;
        }
        // Writes only whole buffered rows: with w=100 each row is 400 bytes, so 1000 bytes
        // available writes 2 rows and leaves 200.
        int take = Math.Min(rawH - rawRow, Available / row);
        if (take <= 0 || Framebuffer is not { } frame)
            return false;
        frame.WriteRaw(rawX, rawY + rawRow, rawW, take, bytes.AsSpan(head, take * row));
        head += take * row;
        if (rawRow + take >= rawH)
            EndRect(outp);
        else
            rawRow += take;
        return true;
    }

    private bool Rect(Output outp)
    {
        // Header: x, y, w and h as 16-bit values, then the encoding as a signed 32-bit value.
        if (Available < 12 || Framebuffer is not { } frame)
            return false;
        int x = U16(0), y = U16(2), w = U16(4), h = U16(6);
        int encoding = (int)U32(8);
        // Pseudo-encodings are handled before the bounds check because their fields do not
        // describe a screen area.
        switch (encoding)
        {
            case -224: // LastRect
            {
                head += 12;
                outp.Rects += 1;
                EndUpdate(outp);
                return true;
            }
            case -308: // ExtendedDesktopSize
            case -223: // DesktopSize
            {
                int blob = 0;
                // ExtendedDesktopSize carries a screen count at byte 12, then 4 bytes plus 16 per
                // screen: 2 screens make 36 bytes.
                if (encoding == -308)
                {
                    if (Available < 16)
                        return false;
                    blob = 4 + 16 * U8(12);
                    if (Available < 12 + blob)
                        return false;
                }
                head += 12 + blob;
                // ExtendedDesktopSize resizes only when y, its status field, is zero; DesktopSize
                // always applies.
                if (encoding != -308 || y == 0)
                {
                    // A same-size notice keeps the existing framebuffer and its pixels.
                    if (w != frame.Width || h != frame.Height)
                    {
                        Framebuffer = ScreenFramebuffer.Create(w, h) ?? throw Fail(RfbError.BadSize);
                        outp.Resized = true;
                    }
                }
                EndRect(outp);
                return true;
            }
        }

        if (!frame.Contains(x, y, w, h))
            throw Fail(RfbError.RectOutside);
        switch (encoding)
        {
            case (int)EncodingId.Raw:
                // Only the header is consumed here; RawRows reads the pixels, possibly across
                // several feeds.
                head += 12;
                rawX = x; rawY = y; rawW = w; rawH = h; rawRow = 0;
                phase = Phase.RawRows;
                return true;

            case (int)EncodingId.CopyRect:
            {
                if (Available < 16)
                    return false;
                int source_x = U16(12), source_y = U16(14);
                // The source area must lie inside the framebuffer too, not just the destination.
                if (!frame.Contains(source_x, source_y, w, h))
                    throw Fail(RfbError.RectOutside);
                head += 16;
                frame.CopyRect(x, y, w, h, source_x, source_y);
                EndRect(outp);
                return true;
            }

            case (int)EncodingId.Tight:
                return Tight(outp, frame, x, y, w, h);

            default:
                throw Fail(RfbError.UnknownEncoding(encoding));
        }
    }

    /// <summary>The ragged compact length: seven bits, then eight, then eight.</summary>
    private (int, int)? Compact(int offset)
    {
        if (Available <= offset)
            return null;
        int value = U8(offset) & 0x7F;
        if ((U8(offset) & 0x80) == 0)
            return (value, 1);
        if (Available <= offset + 1)
            return null;
        value |= (U8(offset + 1) & 0x7F) << 7;
        if ((U8(offset + 1) & 0x80) == 0)
            return (value, 2);
        if (Available <= offset + 2)
            return null;
        // The third byte contributes all 8 bits, so values reach 22 bits.
        return (value | (U8(offset + 2) << 14), 3);
    }

    /// <summary>
    /// head moves only once the whole rectangle is buffered, so a short read re-enters through Rect
    /// and reparses the header.
    /// </summary>
    private bool Tight(Output outp, ScreenFramebuffer buffer, int x, int y, int w, int h)
    {
        if (Available < 13)
            return false;
        // The control byte's high nibble is the command, and its low four bits each reset one zlib
        // stream.
        int control = U8(12);
        int command = control >> 4;
        int cursor = 13;

        if (command == 8)
        {
            if (Available < cursor + 3)
                return false;
            ResetStreams(control);
            // Fill uses three colour bytes, one per channel.
            buffer.Fill(x, y, w, h, bytes[head + cursor], bytes[head + cursor + 1], bytes[head + cursor + 2]);
            head += cursor + 3;
            EndRect(outp);
            return true;
        }

        if (command == 9)
        {
            (int Length, int Used)? compact = Compact(cursor);
            (int Length, int Used) prefix;
            if (compact.HasValue)
                prefix = compact.GetValueOrDefault();
            else
                return false;
            if (prefix.Length > MaxTight)
                throw Fail(RfbError.TooLong);
            cursor += prefix.Used;
            if (Available < cursor + prefix.Length)
                return false;
            ResetStreams(control);
            // A failed decode still consumes its bytes; a success clears the failure run.
            bool decoded = buffer.DrawJpeg(bytes.AsSpan(head + cursor, prefix.Length), x, y, w, h, jpeg);
            head += cursor + prefix.Length;
            if (decoded)
                jpegRun = 0;
            else
            {
                // three failures in a row mean a failing host
                jpegRun++;
                FailedJpegs += 1;
                if (jpegRun >= 3)
                    throw Fail(RfbError.BadJpegs);
            }
            EndRect(outp);
            return true;
        }

        // Commands 10 to 15 are rejected.
        if (command >= 8)
            throw Fail(RfbError.BadFilter);

        // CopyFilter = 0, PaletteFilter = 1, GradientFilter = 2
        int stream = command & 0x3;
        int filter = 0;
        byte[] table = Array.Empty<byte>();
        if ((command & 0x4) != 0)
        {
            if (Available < cursor + 1)
                return false;
            filter = U8(cursor);
            cursor += 1;
        }
        // Default data is 3 bytes per pixel.
        int stride = w * h * 3;
        if (filter == 1)
        {
            if (Available < cursor + 1)
                return false;
            // The byte holds the colour count minus one, so a one-colour palette is rejected.
            int entries = U8(cursor) + 1;
            if (entries < 2)
                throw Fail(RfbError.BadFilter);
            if (Available < cursor + 1 + entries * 3)
                return false;
            table = bytes.AsSpan(head + cursor + 1, entries * 3).ToArray();
            cursor += 1 + entries * 3;
            // Two colours use one bit per pixel, with each row padded to a whole byte: w=10 and
            // h=4 give 2 * 4 = 8 bytes; larger palettes use a byte per pixel.
            stride = entries == 2 ? (w + 7) / 8 * h : w * h;
        }
        else if (filter != 0 && filter != 2)
            throw Fail(RfbError.BadFilter);

        byte[] pixels;
        // Data under 12 bytes is sent raw, with no length prefix.
        if (stride < 12)
        {
            if (Available < cursor + stride)
                return false;
            ResetStreams(control);
            pixels = bytes.AsSpan(head + cursor, stride).ToArray();
            cursor += stride;
        }
        else
        {
            (int Length, int Used)? prefix = Compact(cursor);
            (int Length, int Used) prefix2;
            if (prefix.HasValue)
                prefix2 = prefix.GetValueOrDefault();
            else
                return false;
            if (prefix2.Length > MaxTight)
                throw Fail(RfbError.TooLong);
            cursor += prefix2.Used;
            if (Available < cursor + prefix2.Length)
                return false;
            ResetStreams(control);
            // The inflated data is expected to hold exactly stride bytes.
            pixels = streams.Inflate(stream, bytes.AsSpan(head + cursor, prefix2.Length), stride);
            cursor += prefix2.Length;
        }
        head += cursor;
        byte[] rgb = filter switch
        {
            1 => TightFilter.Palette(pixels, table, w, h) ?? throw Fail(RfbError.BadFilter),
            2 => TightFilter.Gradient(pixels, w, h),
            _ => pixels,
        };
        // A zero-area rectangle still counts but writes nothing.
        if (w > 0 && h > 0)
            buffer.WriteRgb(x, y, w, h, rgb);
        EndRect(outp);
        return true;
    }

    private void ResetStreams(int control)
    {
        // Bit n of the control byte resets stream n, for n from 0 to 3.
        for (int index = 0; index < 4; index++)
            if ((control & (1 << index)) != 0)
                streams.Reset(index);
    }

    private enum Phase
    {
        Version, SecurityTypes, SecurityResult, LegacySecurity, FailReason,
        ServerInit, Message, Rect, RawRows, Skip,
    }
}

/// <summary>What a pointer event means from the app's shared alphabet.</summary>
public static class ScreenPointerButtons
{
    /// <summary>Delta per wheel notch, the classic Windows value.</summary>
    public const int WheelNotch = 120;

    /// <summary>
    /// Map the window-server facts to a button. A left press is the touchscreen's contact and
    /// the pen's tip alike; secondary or two-finger click is the right button; middle is the
    /// middle; the pen's side switch adds the right. Device kinds the alphabet does not cover
    /// report under their own device and contribute none.
    /// </summary>
    public static ScreenPointerButton From(ScreenPointerDevice device, bool left = false,
        bool right = false, bool middle = false, bool barrel = false)
    {
        // Touch is Primary whatever the flags say. Pen gives Secondary when the barrel button is
        // down and Primary otherwise, ignoring left. Any other device checks left, then right,
        // then middle.
        return device switch
        {
            ScreenPointerDevice.Touch => ScreenPointerButton.Primary,
            ScreenPointerDevice.Pen => barrel ? ScreenPointerButton.Secondary : ScreenPointerButton.Primary,
            _ => left ? ScreenPointerButton.Primary
                : right ? ScreenPointerButton.Secondary
                : middle ? ScreenPointerButton.Middle
                : ScreenPointerButton.None,
        };
    }

    /// <summary>True when a wheel delta is a whole stepped notch rather than continuous travel.</summary>
    public static bool Discrete(int delta) => delta != 0 && delta % WheelNotch == 0;
}
