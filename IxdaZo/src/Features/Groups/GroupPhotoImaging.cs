/*
 * Builds a group photo data URL from an image stream, plus a synthetic PNG that can stand in for a
 * real photo. The stream is decoded once, and GroupPhoto.DataUrlAsync calls back with each
 * candidate side and quality. The callback caches one square pixel buffer per side, so several
 * qualities at the same side reuse a single scale-and-crop. Any decode, crop or encode failure
 * becomes a null candidate instead of an exception.
 */
using Taltedex.Core.Groups;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace IxdaZo.Features.Groups;

/// <summary>DataUrlAsync and its helpers, which carry the Windows imaging work for group photos: BitmapDecoder scales and crops the user's photo and a JPEG encoder writes each candidate size.</summary>
public static class GroupPhotoImaging
{
    /// <summary>The shared avatar. Transparent parts of the photo are painted onto opaque white before encoding.</summary>
    public static async Task<string> DataUrlAsync(IRandomAccessStream stream)
    {
        BitmapDecoder decoder;
        // An undecodable stream returns null before GroupPhoto is called.
        try { decoder = await BitmapDecoder.CreateAsync(stream); }
        catch (Exception) { return null; }
        // Nulls are cached too, so a side that failed to crop is not tried again.
        Dictionary<int, byte[]> squares = [];
        return await GroupPhoto.DataUrlAsync(async (int side, double quality) =>
        {
            if (!squares.TryGetValue(side, out byte[]? pixels))
            {
                try { pixels = await SquareAsync(decoder, side); }
                catch (Exception) { pixels = null; }
                squares[side] = pixels;
            }
            if (pixels is null) return null;
            try { return await JpegAsync(pixels, side, quality); }
            catch (Exception) { return null; }
        }, 24000);
    }

    /// <summary>The frame, scaled to cover and cut to the middle at the requested side, as an opaque white-backed BGRA buffer.</summary>
    private static async Task<byte[]?> SquareAsync(BitmapDecoder decoder, int side)
    {
        // Opaque white fallback of side*side*4 bytes, for example 40000 for side 100; it is
        // returned when Square gives no fill or the decoded size is unexpected.
        var background = Enumerable.Repeat((byte)255, side * side * 4).ToArray();
        if (GroupPhoto.Square(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight, side) is not GroupPhoto.Fill fill)
            return background;
        // Each fill dimension is rounded and kept at least side, so the centred crop bounds fit
        // inside the scaled image.
        uint width = (uint)Math.Max((double)side, Math.Round(fill.Width));
        uint height = (uint)Math.Max((double)side, Math.Round(fill.Height));
        // Raw and oriented widths differ when EXIF orientation turns the image a quarter turn, and
        // then the scaled width and height are given as the swapped pair.
        bool swapped = decoder.PixelWidth != decoder.OrientedPixelWidth;
        var transform = new BitmapTransform
        {
            ScaledWidth = swapped ? height : width,
            ScaledHeight = swapped ? width : height,
            InterpolationMode = BitmapInterpolationMode.Fant,
            Bounds = new BitmapBounds
            {
                X = (width - (uint)side) / 2,
                Y = (height - (uint)side) / 2,
                Width = (uint)side,
                Height = (uint)side,
            },
        };
        var source = (await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb)).DetachPixelData();
        // Guards the loop below and the encoder against a buffer of unexpected size.
        if (source.Length != background.Length) return background;
        for (int i = 0; i < source.Length; i += 4)
        {
            // Pixels are premultiplied, so adding the missing coverage to each channel composites
            // over white: transparent (0,0,0,0) becomes 255 white, and red 128 at alpha 128
            // becomes 128+127=255.
            int empty = 255 - source[i + 3];
            source[i] = (byte)Math.Min(255, source[i] + empty);
            source[i + 1] = (byte)Math.Min(255, source[i + 1] + empty);
            source[i + 2] = (byte)Math.Min(255, source[i + 2] + empty);
            source[i + 3] = 255;
        }
        return source;
    }

    private static async Task<byte[]?> JpegAsync(byte[] pixels, int side, double quality)
    {
        using var output = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(
            BitmapEncoder.JpegEncoderId,
            output,
            new Windows.Graphics.Imaging.BitmapPropertySet
            {
                ["ImageQuality"] = new BitmapTypedValue((float)quality, Windows.Foundation.PropertyType.Single),
            });
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            (uint)side, (uint)side, 72, 72, pixels);
        await encoder.FlushAsync();
        return await ReadAllAsync(output);
    }

    private static async Task<byte[]> ReadAllAsync(IRandomAccessStream stream)
    {
        // The whole encoded stream is read from position 0, whatever its current position.
        byte[] bytes = new byte[(long)stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>A readable two-colour PNG of the given size, usable in place of a real photo.</summary>
    public static async Task<IRandomAccessStream> SyntheticPngAsync(int width, int height)
    {
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                // Cross-multiplied form of x/width > y/height, with no division; for example width
                // 4, height 2, x=3, y=0 gives 6 > 0, so the pixel is blue.
                bool cool = x * height > y * width;    // Upper-right half blue, the rest green.
                pixels[i] = (byte)(cool ? 230 : 77);
                pixels[i + 1] = (byte)(cool ? 132 : 185);
                pixels[i + 2] = (byte)(cool ? 10 : 48);
                pixels[i + 3] = 255;
            }
        }
        var memory = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, memory);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            (uint)width, (uint)height, 96, 96, pixels);
        await encoder.FlushAsync();
        // Rewound so the caller reads from the start; the caller owns and disposes the returned
        // stream.
        memory.Seek(0);
        return memory;
    }

}
