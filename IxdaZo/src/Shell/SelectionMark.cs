using Taltedex.Core.Shell;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace IxdaZo.Shell;

/// <summary>
/// Desktop-Look row selection and pane focus, WinUI side. The decision rules
/// live in <see cref="DesktopLook"/>; the list resources and the brushes they
/// point at live here.
/// </summary>
public static class SelectionMark
{
    /// <summary>
    /// Makes repeat Install calls attach the theme and Activated handlers only once. The pointer
    /// handlers above are still added on every call.
    /// </summary>
    static bool _hooked;
    /// <summary>Whether the window is the active one.</summary>
    public static bool WindowActive { get; private set; } = true;
    /// <summary>The last pane the user was working in.</summary>
    public static DesktopLook.Pane Focus { get; private set; } = DesktopLook.Pane.Sidebar;

    /// <summary>The mark the sidebar's selected row paints, decided from the pane
    /// in focus and whether the window is active.</summary>
    public static DesktopLook.Mark SidebarMark => DesktopLook.Fill(
        true, false, DesktopLook.Pane.Sidebar, Focus, WindowActive);

    // Shared by every row of both panes, so changing them repaints every row.
    static readonly SolidColorBrush Selected = new(), Pressed = new();

    /// <summary>The colour the selected rows currently paint.</summary>
    public static Color SelectedColor   => Selected.Color;

    /// <summary>
    /// Derives the highlight tokens from the current theme instead of naming them,
    /// re-applies on every theme change, and switches off the WinUI marker the
    /// design replaces.
    /// </summary>
    public static void Install(ListView list, UIElement sidebar, UIElement detail)
    {
        var resources = list.Resources;
        // Every selected state maps to the one Selected brush, so hover, press and disabled leave
        // a selected row's colour unchanged.
        resources["ListViewItemSelectionIndicatorVisualEnabled"] = false;
        resources["ListViewItemBackgroundSelected"] = Selected;
        resources["ListViewItemBackgroundSelectedPointerOver"] = Selected;
        resources["ListViewItemBackgroundSelectedPressed"] = Selected;
        resources["ListViewItemBackgroundPressed"] = Pressed;
        resources["ListViewItemBackgroundSelectedDisabled"] = Selected;

        // handledEventsToo, so a press that a row already handled still moves the focus.
        sidebar.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(
            (_, _) => SetFocus(DesktopLook.Pane.Sidebar)), handledEventsToo: true);
        detail.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(
            (_, _) => SetFocus(DesktopLook.Pane.Detail)), handledEventsToo: true);

        if (!_hooked)
        {
            _hooked = true;
            ThemeService.Changed += Paint;
            // If no window exists yet, the Activated hook is never attached, because _hooked is
            // already set. WindowActive then stays true.
            var window = App.Window;
            if (window != null)
            {
                window.Activated += (_, e) =>
                {   // Nothing to repaint once the app is shutting down.
                    if (AppShutdown.Stopping) return;
                    SetWindowActive(e.WindowActivationState
                        != WindowActivationState.Deactivated);
                };
            }
        }
        // Paint now so the shared brushes have colours before any theme or focus change.
        Paint();
    }

    /// <summary>Re-paints only when the pane actually changes.</summary>
    public static void SetFocus(DesktopLook.Pane pane)
    {
        // Every pointer press in either pane calls this, so a press in the pane already in focus
        // returns without repainting.
        if (pane == Focus) return;
        Focus = pane;
        Paint();
    }

    /// <summary>The same for the window's foreground state.</summary>
    public static void SetWindowActive(bool active)
    {
        if (active == WindowActive) return;
        WindowActive = active;
        Paint();
    }

    /// <summary>Called once per freshly-built row: rounds it to the Desktop Look
    /// mark radius and spaces it from its neighbours.</summary>
    public static void Shape(ListViewItem row)
    {
        // The radius is read once here and Paint never touches it, so a later Desktop Look change
        // leaves existing rows with their old radius.
        row.CornerRadius = new(DesktopLook.MarkRadius(ThemeService.State.DesktopLook));
        row.Margin = new(0, 2, 0, 2);
    }

    static void Paint()
    {
        if (AppShutdown.Stopping) return;
        var tokens = ThemeService.Tokens;
        var dark = ThemeService.Dark;
        var graphite = DesktopLook.Grey(tokens.Label, dark);

        // Uses the accent only when the sidebar mark asks for it. Otherwise it uses graphite, the
        // same grey as a pressed unselected row.
        Selected.Color = ThemeService.ToColor(SidebarMark == DesktopLook.Mark.Accent
            ? DesktopLook.Accent(tokens.ChosenRow, dark) : graphite);
        Pressed.Color = ThemeService.ToColor(graphite);
    }
}
