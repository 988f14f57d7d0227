namespace IxdaZo.Controls;

using System;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

/// <summary>
/// A bot's face, square, wherever a bot is shown. What it draws comes from <see cref="Renderer"/>,
/// which the heads feature sets at start; a bot not in the roster is drawn from its name alone.
/// </summary>
public sealed class BotHead : ContentControl
{
    /// <summary>Draws a face for the bot (or, without one, for the profile name) at the given side.</summary>
    public static Func<Bot?, string, double, UIElement>? Renderer { get; set; }

    Bot? _bot;
    string? _displayName;
    double _drawnSide = -1;

    public BotHead()
    {
        IsTabStop = false;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        SizeChanged += (_, _) => Draw();
    }

    public Bot? Bot
    {
        get => _bot;
        set { _bot = value; _drawnSide = -1; Draw(); }
    }

    /// <summary>The name a face is drawn from when no bot is set.</summary>
    public string? DisplayName
    {
        get => _displayName;
        set { _displayName = value; _drawnSide = -1; Draw(); }
    }

    void Draw()
    {
        var side = !double.IsNaN(Width) ? Width : ActualWidth;
        if (side <= 0 || side == _drawnSide || Renderer is not { } render) return;
        _drawnSide = side;
        Content = render(_bot, _bot?.Name ?? _displayName ?? "", side);
    }
}
