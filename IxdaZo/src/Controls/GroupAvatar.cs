namespace IxdaZo.Controls;

using Taltedex.Core.Groups;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage.Streams;

/// <summary>
/// A group's avatar: a set group image fills a circle; otherwise up to three bot heads are placed
/// on the layout's tiles, or a glyph is shown when the group has no faces.
/// </summary>
public sealed class GroupAvatar : Canvas
{
    public GroupAvatar(GroupRowModel room, double size, Func<string, Bot?>? bot = null)
    {
        Width = Height = size;
        IsHitTestVisible = false;
        // A set image fills the circle instead of the faces.
        var data = GroupAvatarLayout.ImageData(room.Image);
        // Null or empty image data falls through to the faces.
        if (data is { Length: > 0 })
        {
            var image = new Ellipse { Width = size, Height = size };
            Children.Add(image);
            // The circle shows at once and is filled once decoding ends. LoadAsync catches its own
            // exceptions, so the discarded task never ends in a fault.
            _ = LoadAsync(image, data);
            return;
        }
        var faces = room.Faces.Take(3).ToList();
        if (faces.Count == 0)
        {
            Children.Add(new FontIcon
            {
                Glyph = "\uE716", FontSize = size * 0.4, Width = size, Height = size,
                Foreground = ThemeBrushes.Get("HQLabel3Brush")
            });
            return;
        }
        // Placements must give at least one tile per face. Positions and sizes are fractions of
        // size rounded to whole pixels, so X 0.5 at size 40 lands at 20.
        var tiles = GroupAvatarLayout.Placements(faces.Count);
        for (var i = 0; i < faces.Count; i++)
        {
            var head = new BotHead { Width = Math.Round(size * tiles[i].Scale), Height = Math.Round(size * tiles[i].Scale) };
            var resolved = bot?.Invoke(faces[i].Profile);
            // With no resolver or no match, the head shows the profile string as its name.
            if (resolved != null) head.Bot = resolved; else head.DisplayName = faces[i].Profile;
            SetLeft(head, Math.Round(size * tiles[i].X));
            SetTop(head, Math.Round(size * tiles[i].Y));
            Children.Add(head);
        }
    }

    /// <summary>Writes the decoded image bytes through a random-access stream into the circle's fill.</summary>
    static async Task LoadAsync(Ellipse target, byte[] bytes)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                // Detaching keeps the writer's disposal from closing the stream that the image
                // still has to read.
                writer.DetachStream();
            }
            // Writing leaves the position at the end, and the image has to read from the start.
            stream.Seek(0);
            var image = new BitmapImage();
            await image.SetSourceAsync(stream);
            target.Fill = new ImageBrush { ImageSource = image, Stretch = Stretch.UniformToFill };
        }
        catch (Exception)
        {
            // A damaged image leaves the circle empty.
        }
    }
}
