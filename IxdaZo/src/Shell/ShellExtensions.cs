using Taltedex.Core;
using Taltedex.Core.Groups;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Shell;

/// <summary>
/// Optional HQ-only chrome the desktop contract does not own.
/// Windows set these hooks at startup; pages read them.
/// </summary>
public static class ShellExtensions
{
    /// <summary>Footer element built for a client.</summary>
    public static Func<TaltedexClient,FrameworkElement>? GatewayFoot { get; set; }

    /// <summary>Signs out from the given XamlRoot.</summary>
    public static Func<XamlRoot,Task>? SignOut { get; set; }

    /// <summary>Turn on a visible, accessible status surface for transport failures.</summary>
    public static Func<TaltedexClient,InfoBar,IDisposable>? ConnectionNotice { get; set; }

    /// <summary>The destination to open first for the given bots.</summary>
    public static Func<IReadOnlyList<Bot>,Destination>? FirstDestination { get; set; }

    /// <summary>Runs when the session ends.</summary>
    public static Action? SessionEnded { get; set; }

    /// <summary>Shell search: a query and the bots to the hits to show.</summary>
    public static Func<string,IReadOnlyList<Bot>,IReadOnlyList<ShellSearchHit>>? Search { get; set; }

    /// <summary>Adds a room row's items to its context menu.</summary>
    public static Action<IList<MenuFlyoutItemBase>,GroupRowModel,XamlRoot>? RoomMenu { get; set; }

    /// <summary>Each factory returns a FRESH item — a MenuFlyoutItem is a XAML
    /// element and cannot live in two menus at once.</summary>
    public static readonly List<Func<MenuFlyoutItemBase>> AccountMenu = new();
}

/// <summary>
/// Record equality compares Open as a delegate, so two hits with the same text but different
/// actions are not equal.
/// </summary>
public sealed record ShellSearchHit(string Title,string Detail,Action Open,bool IsStart=false)
{
    /// <summary>
    /// An empty Detail shows the title alone, while "Jobs" with "Tools" reads "Jobs  ·  Tools".
    /// Detail must not be null.
    /// </summary>
    public override string ToString()=>Detail.Length>0?Title+"  ·  "+Detail:Title;
}
