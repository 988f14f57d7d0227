// Screens — Bot Page destinations and how they stack.

using System.Net.Http;
using System.Text.Json;
using IxdaZo.Services;
using Taltedex.Core.BotPages;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using FontIcon = Microsoft.UI.Xaml.Controls.FontIcon;
using Rpc = Taltedex.Core.Rpc;
using WinUiPlacement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// One destination in a page. A screen knows its title, what it puts in the
/// bottom bar, and when it becomes visible. `Host`
/// is the page it's in.
/// </summary>
public abstract class Screen
{
    /// <summary>The title bar next to the back button.</summary>
    public abstract string Title { get; }

    /// <summary>
    /// Called on every Draw, including each Redraw, and its result replaces the page body.
    /// </summary>
    public abstract UIElement Build();

    /// <summary>This screen's own bottom-bar controls, and the handlers that go
    /// with them.</summary>
    public virtual IEnumerable<UIElement> Bar() => [];

    /// <summary>This screen became the page's top destination.</summary>
    public virtual void Shown() { }

    /// <summary>This screen left the page's stack.</summary>
    public virtual void Left() { }

    /// <summary>
    /// Called by the Refresh button, Ctrl+R and KeyRefresh, and only on the top screen.
    /// </summary>
    public virtual void Refresh() { }

    /// <summary>
    /// Only Pop asks this. PopTo and navigating away don't.
    /// </summary>
    public virtual Task<bool> CanLeave() => Task.FromResult(true);

    /// <summary>Escape asks the top screen first; true means it used Escape
    /// for itself.</summary>
    public virtual bool Escape() => false;

    /// <summary>
    /// Set by Push before the first Build or Shown.
    /// </summary>
    public PageHost Host { get; internal set; } = null!;

    /// <summary>
    /// No-op unless this screen is on top, so a screen underneath can't replace the visible one.
    /// </summary>
    public void Redraw() { if (Host.Top == this) Host.Draw(); }
    public void RedrawBar() { if (Host.Top == this) Host.DrawBar(); }

    protected XamlRoot Root => Host.XamlRoot;
}
