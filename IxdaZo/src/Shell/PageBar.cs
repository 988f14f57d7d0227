using IxdaZo.Features.Settings;
using Taltedex.Core.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;

namespace IxdaZo.Shell;

public static class PageBar
{
    /// <summary>
    /// The automation id of a page title, e.g. "sessions" gives "sessions.title".
    /// </summary>
    public static string TitleId(string page) => page + ".title";

    public static void Title(TextBlock title, string? page = null)
    {
        title.FontSize = DesktopLook.PageTitleSize(ThemeService.State.DesktopLook);
        title.FontWeight = new Windows.UI.Text.FontWeight { Weight = 600 };
        // A null page leaves the title without an automation id.
        if (page != null) AutomationProperties.SetAutomationId(title, TitleId(page));
    }

    public static void Glyph(FontIcon glyph) => glyph.FontSize = 15;

    public static Thickness Padding(double top, double bottom)
        => new(20, top, DesktopLook.BarTrailingPad, bottom);

    /// <summary>
    /// Puts a veil behind the bar while the content under it is scrolled, so text passing beneath
    /// stays legible; disposing it takes the veil and the watch away.
    /// </summary>
    public static IDisposable AttachScrollVeil(Panel bar, ScrollViewer scroller)
    {
        void Update() => bar.Background = scroller.VerticalOffset > 0 ? ThemeBrushes.Get("HQPageBrush") : null;
        EventHandler<ScrollViewerViewChangedEventArgs> changed = (_, _) => Update();
        scroller.ViewChanged += changed;
        Update();
        return new Veil(() => { scroller.ViewChanged -= changed; bar.Background = null; });
    }

    sealed class Veil(Action remove) : IDisposable
    {
        Action? _remove = remove;
        public void Dispose() { _remove?.Invoke(); _remove = null; }
    }
}
