/*
 * Keeps the app's shared colour resources, card brushes, window chrome and content scale in step
 * with the stored theme settings and the system's light, dark and high-contrast state. Setters
 * write a setting through the store, then Reload re-reads state and resolves the theme set.
 * Refresh then picks the element theme, and Paint recolours brushes that were registered once by
 * Install. Because the light and dark theme dictionaries share one brush per key, recolouring in
 * place updates every binding without swapping resources. Attach must run once a window has
 * content, so theme, scale and caption-button changes have a root to act on.
 */
using IxdaZo.Services;
using IxdaZo.Shell;
using System;
using System.Collections.Generic;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Transcript;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using Windows.System;
using Windows.UI.ViewManagement;

namespace IxdaZo.Features.Settings;

/// <summary>
/// All state is static and shared by the whole app, and Install must run before Paint, Refresh or
/// any setter, because Paint indexes Brushes for every Map key and the Brushes indexer throws on a
/// key that was never added.
/// </summary>
public static class ThemeService
{
    /// <summary>Backing brush for the <c>HQSoftCardBrush</c> resource.</summary>
    static AcrylicBrush? _softCardBrush;
    /// <summary>
    /// Backing brush for HQListSoftCardBrush, the list variant, which may be fully transparent
    /// under the soft style.
    /// </summary>
    static AcrylicBrush? _listSoftCardBrush;
    /// <summary>
    /// Stroke brushes for the two soft cards; they are also entered in Brushes so Painted can hand
    /// them out.
    /// </summary>
    static SolidColorBrush? _softCardStrokeBrush;
    static SolidColorBrush? _listSoftCardStrokeBrush;

    /// <summary>Every theme-stateful colour brush, keyed by its resource name.</summary>
    static readonly Dictionary<string, SolidColorBrush> Brushes = new();

    /// <summary>
    /// Persists skin, look and scale choices; the setters below all go through it and then call
    /// Reload.
    /// </summary>
    public static ThemeStore Store { get; } = new(FilePreferences.Shared);
    /// <summary>
    /// Last state loaded from Store; Reload keeps the previous value only long enough to notify
    /// density and bubble listeners.
    /// </summary>
    public static ThemeState State { get; private set; } = ThemeState.Default;
    /// <summary>
    /// Resolved theme set for State; it must be re-resolved whenever State changes, which Install
    /// and Reload both do.
    /// </summary>
    public static ThemeSet Set { get; private set; } = ThemeResolver.Resolve(ThemeState.Default);
    /// <summary>
    /// The user's light, dark or auto choice, which a skin can override through Appearance.ForcedBy
    /// in Refresh.
    /// </summary>
    public static AppearanceSetting Chosen { get; private set; } = AppearanceSetting.System;
    /// <summary>
    /// Set from the root's actual theme in Refresh, so under Auto it follows the system; it keeps
    /// its old value while no window is attached.
    /// </summary>
    public static bool Dark { get; private set; }
    public static ThemeTokens Tokens => Set.Tokens(Dark);
    /// <summary>
    /// Raised at the end of every Refresh, after brushes, window chrome and scale are updated.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Resource key to colour rule, evaluated against the current tokens on every Paint. Several
    /// rules also read State, Dark or the system contrast switch, so a Paint with the same tokens
    /// can still yield different colours. Alpha(0.9) and Alpha(0.8) give the pointer-over and
    /// pressed shades of the tint.
    /// </summary>
    static readonly (string Key, Func<ThemeTokens, Rgba> Value)[] Map =
    {
        ("TextFillColorPrimaryBrush", t => t.Label),
        ("TextFillColorSecondaryBrush", t => t.Label2),
        ("TextFillColorTertiaryBrush", t => t.Label3),
        ("AccentFillColorDefaultBrush", t => t.Tint),
        ("AccentFillColorSecondaryBrush", t => t.Tint.Alpha(0.9)),
        ("AccentFillColorTertiaryBrush", t => t.Tint.Alpha(0.8)),
        ("AccentTextFillColorPrimaryBrush", t => t.TintText),
        ("AccentTextFillColorSecondaryBrush", t => t.TintText),
        ("AccentTextFillColorTertiaryBrush", t => t.TintText.Alpha(0.8)),
        ("TextOnAccentFillColorPrimaryBrush", t => t.OnTint),
        ("ApplicationPageBackgroundThemeBrush", t => t.Page),
        ("SolidBackgroundFillColorBaseBrush", t => t.Page),
        ("LayerFillColorDefaultBrush", t => t.Page),
        ("CardBackgroundFillColorDefaultBrush", t => t.GroupedCard),
        ("CardStrokeColorDefaultBrush", t => t.Separator),
        ("DividerStrokeColorDefaultBrush", t => t.Separator),
        ("SurfaceStrokeColorDefaultBrush", t => t.StrokePrimary),
        ("SystemFillColorCriticalBrush", t => t.Red),
        ("SystemFillColorSuccessBrush", t => t.Green),
        ("SystemFillColorCautionBrush", t => t.Orange),
        ("ToggleSwitchFillOn", t => t.Tint),
        ("ToggleSwitchFillOnPointerOver", t => t.Tint.Alpha(0.9)),
        ("ToggleSwitchFillOnPressed", t => t.Tint.Alpha(0.8)),
        ("ToggleSwitchStrokeOn", t => t.Tint),
        ("ToggleSwitchKnobFillOn", t => t.OnTint),
        ("ToggleSwitchKnobFillOnPointerOver", t => t.OnTint),
        ("ToggleSwitchKnobFillOnPressed", t => t.OnTint),
        ("AccentButtonBackground", t => t.Tint),
        ("AccentButtonBackgroundPointerOver", t => t.Tint.Alpha(0.9)),
        ("AccentButtonBackgroundPressed", t => t.Tint.Alpha(0.8)),
        ("AccentButtonForeground", t => t.OnTint),
        ("AccentButtonForegroundPointerOver", t => t.OnTint),
        ("AccentButtonForegroundPressed", t => t.OnTint),
        ("ToggleButtonBackgroundChecked", t => t.Tint),
        ("ToggleButtonBackgroundCheckedPointerOver", t => t.Tint.Alpha(0.9)),
        ("ToggleButtonBackgroundCheckedPressed", t => t.Tint.Alpha(0.8)),
        ("ToggleButtonForegroundChecked", t => t.OnTint),
        ("ToggleButtonForegroundCheckedPointerOver", t => t.OnTint),
        ("ToggleButtonForegroundCheckedPressed", t => t.OnTint),
        ("RadioButtonOuterEllipseCheckedStroke", t => t.Tint),
        ("RadioButtonOuterEllipseCheckedFill", t => t.Tint),
        ("RadioButtonOuterEllipseCheckedStrokePointerOver", t => t.Tint.Alpha(0.9)),
        ("RadioButtonOuterEllipseCheckedFillPointerOver", t => t.Tint.Alpha(0.9)),
        ("CheckBoxCheckBackgroundFillChecked", t => t.Tint),
        ("CheckBoxCheckBackgroundStrokeChecked", t => t.Tint),
        ("CheckBoxCheckGlyphForegroundChecked", t => t.OnTint),
        ("HyperlinkButtonForeground", t => t.TintText),
        ("HyperlinkButtonForegroundPointerOver", t => t.TintText.Alpha(0.8)),
        ("ListViewItemSelectionIndicatorBrush", t => t.Tint),
        ("HQPageBrush", t => t.Page),
        ("HQSidebarBrush", t => t.Sidebar),
        ("HQSidebarPanelBrush", t => t.SidebarPanel),
        ("HQGroupedBrush", t => t.Grouped),
        ("HQCardBrush", t => t.GroupedCard),
        ("HQLabelBrush", t => t.Label),
        // Under the quavavan / ios skins (not under desktop look or high contrast)
        // reply text is a flat near-white / near-black.
        ("HQReplyTextBrush", t => !State.DesktopLook && !State.HighContrast && !SystemHighContrast && (State.SkinId == "quavavan" || State.SkinId == "ios")
            ? Dark ? Rgba.Hex(0xE3E3E3, 1) : Rgba.Hex(0x262626, 1)
            : t.Label),
        ("HQLabel2Brush", t => t.Label2),
        ("HQLabel3Brush", t => t.Label3),
        ("HQTintBrush", t => t.Tint),
        ("HQTintTextBrush", t => t.TintText),
        ("HQOnTintBrush", t => t.OnTint),
        ("HQSeparatorBrush", t => t.Separator),
        ("HQSettingsPaneLineBrush", t => SettingsColumnLayout.PaneLine(t, State.DesktopLook, Dark)),
        ("HQSettingsMarkBrush", t => DesktopLook.Accent(t.ChosenRow, Dark)),
        ("HQSettingsFieldBrush", t => t.Fill3),
        ("HQChosenRowBrush", t => t.ChosenRow.Alpha(t.ChosenRow.A * 0.22)),
        ("HQPressedBrush", t => t.CellPressed),
        ("HQBotBubbleBrush", t => t.BotBubble),
        // The reply strip's fill is flat under the quavavan / ios skins and keeps
        // the token under desktop look or contrast.
        ("HQReplyFillBrush", t => State.DesktopLook || State.HighContrast || SystemHighContrast || (State.SkinId != "quavavan" && State.SkinId != "ios") ? t.ReplyFill
            : Dark ? Rgba.Hex(0x1B1B1B, 1).Alpha(0.8)
            : Rgba.Hex(0xF7F7F7, 1).Alpha(0.92)),
        // The reply strip has no border under those skins, so the edge is cleared.
        ("HQReplyEdgeBrush", t => !State.DesktopLook && !State.HighContrast && !SystemHighContrast &&
            (State.SkinId == "quavavan" || State.SkinId == "ios") ? Rgba.Clear : t.ReplyEdge),
        ("HQPromptCardBrush", t => t.PromptCard),
        ("HQPromptEdgeBrush", t => t.PromptEdge),
        ("HQMeBubbleBrush", t => t.MeBubble),
        ("HQMeTextBrush", t => t.MeText),
        ("HQMeTimeBrush", t => t.MeTime),
        ("HQMeBorderBrush", t => t.MeBorder),
        ("HQCodeFillBrush", t => t.CodeFill),
        ("HQCodeTextBrush", t => t.CodeText),
        ("HQEditorBrush", t => t.Editor),
        ("HQRedBrush", t => t.Red),
        ("HQGreenBrush", t => t.Green),
        ("HQOrangeBrush", t => t.Orange),
        ("HQWhisperLineBrush", t => t.StrokeTertiary),
        ("HQFrostedBarBrush", _ => WindowTransparency.CanvasBarVeilColor(ThemeResolver.Resolve(State), Dark, WindowTransparency.IsEnabled && !SystemHighContrast)),
        ("HQGlassVeilBrush", _ => WindowTransparency.ShellBackdropColor(ThemeResolver.Resolve(State), Dark, WindowTransparency.IsEnabled && !SystemHighContrast)),
        ("HQGlassCanvasSurfaceBrush", _ => WindowTransparency.CanvasSurfaceColor(ThemeResolver.Resolve(State), Dark, WindowTransparency.IsEnabled && !SystemHighContrast)),
        ("HQGlassCanvasBorderBrush", _ => WindowTransparency.CanvasBorderColor(Dark)),
    };

    // ---------------------------------------------------------------------
    // Forced colours: under a contrast scheme the keys that
    // `HighContrastWalkProof` maps get their own brush in the HighContrast
    // theme dictionary, filled from the named system colour.
    // ---------------------------------------------------------------------
    static readonly Dictionary<string, (SolidColorBrush Brush, UIElementType System)> ContrastBrushes = new();

    /// Re-read every contrast-mapped brush from whichever system colour its key
    /// names right now.  Run inside `Paint`, which every theme change routes
    /// through; the brushes are mutated in place.
    internal static void RefreshContrastBrushes()
    {
        // Each contrast brush is recoloured in place, so resources already bound to it update
        // without being replaced.
        foreach (var (brush, element) in ContrastBrushes.Values)
        {
            try
            {
                brush.Color = SystemColours.UIElementColor(element);
            }
            catch (Exception ex)
            {
                // A failed read leaves that brush at its previous colour and moves on to the next
                // key.
                AppLog.Note("settings", $"contrast colour {element} not read: {ex.GetType().Name}");
            }
        }
    }

    public static void ApplyStartupTheme(Application app)
    {
        // Runs before Install and before any window exists, so it loads its own store instance; a
        // skin that forces an appearance wins over the saved choice.
        var chosen = Appearance.ForcedBy(new ThemeStore(FilePreferences.Shared).Load().Skin) ?? Appearance.Read(FilePreferences.Shared);
        // Under Auto nothing is set, so the application keeps following the system theme.
        if (chosen == AppearanceSetting.Light) app.RequestedTheme = ApplicationTheme.Light;
        else if (chosen == AppearanceSetting.Dark) app.RequestedTheme = ApplicationTheme.Dark;
    }

    /// <summary>
    /// Order matters: the preference stores must be wired before Load, State before Set, and every
    /// brush must be registered before Paint indexes Brushes.
    /// </summary>
    public static void Install()
    {
        Store.Migrate("quavavan", "quavavan");
        // These rows read and write through the shared file preferences, so they are pointed at
        // them before any reads below.
        WorkingRing.Store = FilePreferences.Shared;
        Taltedex.Core.Settings.ThinkingBarRow.Store = FilePreferences.Shared;
        Taltedex.Core.Settings.ChatsUnderBotsRow.Store = FilePreferences.Shared;
        Taltedex.Core.Settings.WindowTransparency.Store = FilePreferences.Shared;
        State = Store.Load();
        Chosen = Appearance.Read(FilePreferences.Shared);
        Set = ThemeResolver.Resolve(State);
        // Starts from the application's requested theme; the first Refresh after Attach replaces
        // this with the root's actual theme.
        Dark = Application.Current.RequestedTheme == ApplicationTheme.Dark;
        var resources = Application.Current.Resources;
        // Each theme dictionary is fetched or created, so Install works whether or not the XAML
        // already declares it.
        var light = ThemeDictionary(resources, "Light");
        var darkDict = ThemeDictionary(resources, "Dark");
        var contrastDict = ThemeDictionary(resources, "HighContrast");
        foreach (var (key, _) in Map)
        {
            // One brush instance serves both the light and dark dictionaries, so Paint only has to
            // set its Color.
            var brush = new SolidColorBrush();
            Brushes[key] = brush;
            light[key] = brush;
            darkDict[key] = brush;
            // The contrast theme dictionary gets its own brush, which Paint()
            // refills from the active system colour.
            if (HighContrastWalkProof.SystemColourFor(key) is { } element)
            {
                var adjusted = new SolidColorBrush();
                // Enum.Parse throws on a name that is not a UIElementType member, which would
                // abort Install.
                ContrastBrushes[key] = (adjusted, Enum.Parse<UIElementType>(element));
                contrastDict[key] = adjusted;
            }
        }
        // Both soft cards start as flat fallback colours; PaintSoftCards later switches the glass
        // style to real acrylic.
        _softCardBrush = new AcrylicBrush { AlwaysUseFallback = true };
        _listSoftCardBrush = new AcrylicBrush { AlwaysUseFallback = true };
        light["HQSoftCardBrush"] = _softCardBrush;
        darkDict["HQSoftCardBrush"] = _softCardBrush;
        light["HQListSoftCardBrush"] = _listSoftCardBrush;
        darkDict["HQListSoftCardBrush"] = _listSoftCardBrush;
        // Card stroke resources are painted state, refreshed in Paint.
        _softCardStrokeBrush = new SolidColorBrush();
        _listSoftCardStrokeBrush = new SolidColorBrush();
        Brushes["HQSoftCardStrokeBrush"] = _softCardStrokeBrush;
        Brushes["HQListSoftCardStrokeBrush"] = _listSoftCardStrokeBrush;
        light["HQSoftCardStrokeBrush"] = _softCardStrokeBrush;
        darkDict["HQSoftCardStrokeBrush"] = _softCardStrokeBrush;
        light["HQListSoftCardStrokeBrush"] = _listSoftCardStrokeBrush;
        darkDict["HQListSoftCardStrokeBrush"] = _listSoftCardStrokeBrush;
        // Same contrast registration as above for the four card resources, which are not in Map.
        foreach (var key in new[] { "HQSoftCardBrush", "HQListSoftCardBrush", "HQSoftCardStrokeBrush", "HQListSoftCardStrokeBrush" })
        {
            if (HighContrastWalkProof.SystemColourFor(key) is { } element)
            {
                var adjusted = new SolidColorBrush();
                ContrastBrushes[key] = (adjusted, Enum.Parse<UIElementType>(element));
                contrastDict[key] = adjusted;
            }
        }
        // First paint, so every registered brush holds a real colour before any UI reads it.
        Paint();
        // A backdrop setting change repaints the card resources right away.
        Taltedex.Core.Settings.BackdropPrefs.Changed -= OnBackdropChanged;
        Taltedex.Core.Settings.BackdropPrefs.Changed += OnBackdropChanged;
    }

    /// <summary>
    /// The backdrop event may be raised off the UI thread; brushes are only painted on the root's
    /// dispatcher thread.
    /// </summary>
    static void OnBackdropChanged()
    {
        if (AppShutdown.Stopping) return;
        // Before Attach there is no queue, and the paint then runs directly on the calling thread.
        var queue = _root?.DispatcherQueue;
        if (queue is not null && !queue.HasThreadAccess)
        {
            queue.TryEnqueue(() =>
            {
                // Stopping is checked again because shutdown may begin between enqueueing and
                // running.
                if (!AppShutdown.Stopping) Paint();
            });
            return;
        }
        Paint();
    }

    /// <summary>Paints the soft-card brushes and their strokes from the global
    /// backdrop settings.  With desktop look off, no system contrast and a
    /// backdrop source set, the chosen card style applies; otherwise the
    /// primary card is the air look and the list card the flat soft look.</summary>
    static void PaintSoftCards(ThemeTokens t)
    {
        // Only null before Install; returning early keeps a backdrop event from painting
        // unregistered brushes.
        if (_softCardBrush is null || _listSoftCardBrush is null) return;
        var global = new BackdropPrefs(FilePreferences.Shared).Load(BackdropPlace.App);
        // Card styles apply only with a backdrop source set, desktop look off and no system
        // contrast; otherwise both cards fall back to the plain looks.
        var desktop = !SystemHighContrast && !State.DesktopLook && global.Source is not null;
        // For example, with a source set and the glass style saved, baseStyle is whatever
        // CardStyles.Effective returns given the system reduce-transparency flag; with no source
        // set it is Off.
        var baseStyle = desktop ? CardStyles.Effective(global.Cards ? CardStyles.Parse(FilePreferences.Shared.Get(CardStyles.Key)) ?? CardStyle.Tinted : CardStyle.Off, GlassShell.SystemReduceTransparency) : CardStyle.Off;
        // The primary card uses Solid when styles are inactive, which falls to the default branch
        // and paints the grouped card colour.
        ApplySoftCard(_softCardBrush, t, desktop ? baseStyle : CardStyle.Solid, false);
        // The list card passes true, so under Off it turns transparent instead of filled.
        ApplySoftCard(_listSoftCardBrush, t, baseStyle, true);
        if (_softCardStrokeBrush is not null)
            _softCardStrokeBrush.Color = ToColor(CardStroke(t, desktop, baseStyle));
        if (_listSoftCardStrokeBrush is not null)
            _listSoftCardStrokeBrush.Color = ToColor(ListCardStroke(t, desktop, baseStyle));
    }

    /// Paint one soft-card brush from the active card style.
    static void ApplySoftCard(AcrylicBrush brush, ThemeTokens t, CardStyle style, bool transparentWhenOff)
    {
        // Every branch sets AlwaysUseFallback, because the brush is reused and must not keep the
        // previous style's mode.
        switch (style)
        {
            case CardStyle.Off:
                // Flat primary card; list twin stays clear so the Page strip shows.
                brush.AlwaysUseFallback = true;
                brush.FallbackColor = transparentWhenOff ? Colors.Transparent : ToColor(t.GroupedCard);
                break;
            case CardStyle.Glass:
                // Only the glass style lets the acrylic effect render; the fallback colour is
                // still set for when it cannot.
                brush.AlwaysUseFallback = false;
                brush.TintColor = Dark
                    ? Windows.UI.Color.FromArgb(0xFF, 0x1C, 0x1E, 0x24)
                    : Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
                brush.TintOpacity = Dark ? 0.22 : 0.16;
                brush.TintLuminosityOpacity = Dark ? 0.34 : 0.28;
                brush.FallbackColor = ToColor(t.Page.Alpha(Dark ? 0.42 : 0.48));
                break;
            case CardStyle.Tinted:
                // Accent-tinted flat card.
                var tintedFill = t.Tint.Alpha(Dark ? 0.14 : 0.10).Over(t.GroupedCard).Alpha(Dark ? 0.84 : 0.86);
                brush.AlwaysUseFallback = true;
                brush.FallbackColor = ToColor(tintedFill);
                break;
            default:
                brush.AlwaysUseFallback = true;
                brush.FallbackColor = ToColor(t.GroupedCard);
                break;
        }
    }

    /// The card stroke: the separator hairline while the look is off or soft,
    /// a white edge for glass and the tint for tinted.
    static Rgba CardStroke(ThemeTokens t, bool desktop, CardStyle style) => !desktop ? t.Separator : style switch
    {
        CardStyle.Off => t.Separator,
        CardStyle.Tinted => t.Tint.Alpha(Dark ? 0.14 : 0.10),
        CardStyle.Glass => Dark ? Rgba.White.Alpha(0.28) : Rgba.White.Alpha(0.88),
        _ => t.Separator,
    };

    /// <summary>
    /// The list card has no stroke under Off or when styles are inactive; otherwise it shares the
    /// primary card's stroke.
    /// </summary>
    static Rgba ListCardStroke(ThemeTokens t, bool active, CardStyle style)
        => active && style != CardStyle.Off ? CardStroke(t, active, style) : Rgba.Clear;

    static UISettings? _systemColours;
    /// <summary>
    /// Created on first use and reused for colour, text-scale and contrast reads.
    /// </summary>
    static UISettings SystemColours => _systemColours ??= new UISettings();

    /// <summary>True when the system text scale factor is at or above the large
    /// accessibility text threshold.  A read failure reports false.</summary>
    internal static bool AccessibilityTextSize
    {
        get
        {
            // Read on every access; any exception from the read reports false.
            try { return SystemColours.TextScaleFactor >= 1.6470588235294117; }
            catch { return false; }
        }
    }

    /// <summary>True iff the system high-contrast switch is on
    /// (SPI_GETHIGHCONTRAST, HCF_HIGHCONTRASTON).  A read failure is logged and
    /// reports false.</summary>
    const uint SpiGetHighContrast = 0x0042;
    /// <summary>
    /// Flag bit tested against the Flags field returned by the system call.
    /// </summary>
    const uint HcfHighContrastOn = 0x00000001;

    /// <summary>
    /// Field order and sizes must match the native HIGHCONTRAST structure, since the struct is
    /// passed by reference to the system call.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    struct HighContrastInfo
    {
        public uint Size;
        public uint Flags;
        /// <summary>
        /// Pointer-sized field for the native scheme-name pointer; it is never read here.
        /// </summary>
        public nint DefaultScheme;
    }

    /// <summary>
    /// SetLastError lets the failure branch report the Win32 error code.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint param, ref HighContrastInfo info, uint winIni);

    /// <summary>
    /// Queried from the OS on every access, with no caching; the Map rules alone read it several
    /// times per Paint.
    /// </summary>
    public static bool SystemHighContrast
    {
        get
        {
            // The call expects Size to hold the structure's byte size before it fills the other
            // fields.
            var info = new HighContrastInfo { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<HighContrastInfo>() };
            if (SystemParametersInfo(SpiGetHighContrast, info.Size, ref info, 0))
                return (info.Flags & HcfHighContrastOn) != 0;
            AppLog.Note("settings", $"contrast theme not read: error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}");
            // On failure the app behaves as if contrast were off.
            return false;
        }
    }

    /// Label text that stays readable under a contrast theme: the system
    /// window-text colour there, the given colour otherwise.
    public static Microsoft.UI.Xaml.Media.Brush Ink(Windows.UI.Color colour)
    {
        // Outside contrast a fresh brush of the given colour is returned each call, so callers get
        // no live updates from it.
        if (!SystemHighContrast) return new SolidColorBrush(colour);
        try
        {
            // The colour is read once; the brush does not follow later contrast scheme changes.
            return new SolidColorBrush(SystemColours.UIElementColor(UIElementType.WindowText));
        }
        catch (Exception ex)
        {
            AppLog.Note("settings", $"contrast text colour not read: {ex.GetType().Name}");
            return new SolidColorBrush(colour);
        }
    }

    /// The theme dictionary for <paramref name="theme"/>, created if missing.
    static ResourceDictionary ThemeDictionary(ResourceDictionary resources, string theme)
    {
        // A theme entry that exists but is not a ResourceDictionary is replaced by the new empty
        // dictionary.
        if (resources.ThemeDictionaries.TryGetValue(theme, out var existing) && existing is ResourceDictionary dictionary)
            return dictionary;
        var created = new ResourceDictionary();
        resources.ThemeDictionaries[theme] = created;
        return created;
    }

    /// <summary>
    /// Repeat calls with the same content return early, so handlers and accelerators are not added
    /// twice; a new root adds its own set.
    /// </summary>
    public static void Attach(Window window)
    {
        if (window.Content is not FrameworkElement root || _root == root) return;
        _root = root;
        // The scaled content is the first Frame directly inside a Panel root; with none,
        // ApplyScale and the font switch do nothing.
        _content = root is Panel p ? p.Children.OfType<Frame>().FirstOrDefault() : null;
        // An OS theme switch under Auto changes ActualTheme, and Refresh re-reads Dark and
        // repaints.
        root.ActualThemeChanged += (_, _) =>
        {
            if (!AppShutdown.Stopping) Refresh();
        };
        // Scaling depends on the host's size, so it is recomputed on every resize.
        root.SizeChanged += (_, _) =>
        {
            if (!AppShutdown.Stopping) ApplyScale();
        };
        // The main keyboard's = and - keys (VK_OEM_PLUS, VK_OEM_MINUS) and the keypad's.
        AddKey(root, (VirtualKey)187, 1);
        AddKey(root, VirtualKey.Add, 1);
        AddKey(root, (VirtualKey)189, -1);
        AddKey(root, VirtualKey.Subtract, -1);
        // Ctrl+0 passes a step of 0 to StepScale.
        AddKey(root, VirtualKey.Number0, 0);
        // First full refresh now that a root exists, so Dark comes from the root and scale and
        // chrome are applied.
        Refresh();
    }

    static void AddKey(UIElement root, VirtualKey key, int by)
    {
        // Each accelerator fires on Ctrl plus its key anywhere under the root.
        var accelerator = new KeyboardAccelerator
        {
            Key = key,
            Modifiers = VirtualKeyModifiers.Control,
        };
        accelerator.Invoked += (_, e) =>
        {
            // A null result, or one equal to the current scale, leaves the key unhandled, so it
            // still reaches other handlers.
            if (ThemeStore.StepScale(State.UiScalePercent, by) is { } value && value != State.UiScalePercent)
            {
                SetUiScale(value);
                e.Handled = true;
            }
        };
        // Hidden placement keeps these shortcuts out of tooltips.
        root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        root.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Appearance does not change State, so Refresh is enough and Reload is not needed.
    /// </summary>
    public static void SetAppearance(AppearanceSetting value)
    {
        Appearance.Write(FilePreferences.Shared, value);
        Chosen = value;
        AppLog.Note("settings", $"appearance {value}");
        Refresh();
    }

    /// <summary>
    /// Each setter follows the same order: write through the store, log, then Reload so State, Set
    /// and every brush follow.
    /// </summary>
    public static void PickSkin(string id) { Store.PickSkin(id); AppLog.Note("settings", $"theme {id}"); Reload(); }

    public static void SetDesktopLook(bool on) { Store.SetDesktopLook(on); AppLog.Note("settings", $"desktop look {(on ? "on" : "off")}"); Reload(); }

    /// <summary>
    /// Unlike the other setters, this one writes no log line.
    /// </summary>
    public static void SetHighContrast(bool on) { Store.SetHighContrast(on); Reload(); }
    public static void SetUiScale(int percent) { Store.SetUiScale(percent); AppLog.Note("settings", $"ui scale {percent}"); Reload(); }

    public static void SetDensity(ListDensity density)
    {
        Store.SetDensity(density);
        AppLog.Note("settings", $"density {ListDensities.Raw(density)}");
        Reload();
    }
    /// <summary>
    /// The corner write goes through ChatBubbles with the current State, and the log marks whether
    /// desktop look was on.
    /// </summary>
    public static void SetBubbleCorners(int points)
    {
        ChatBubbles.SetCorners(Store, State, points);
        AppLog.Note("settings", $"bubble corners {points}{(State.DesktopLook ? " desktop" : "")}");
        Reload();
    }
    public static void SetBubbleStyle(BubbleStyle style) { Store.SetBubbleStyle(style); AppLog.Note("settings", $"bubble style {BubbleStyles.Raw(style)}"); Reload(); }
    /// <summary>
    /// The log shows the radius clamped to 0 through 20 and rounded away from zero, so 20.5 logs as
    /// 20 and 2.5 as 3.
    /// </summary>
    public static void SetDesktopRadius(double radius) { Store.SetBubbleCorners((int)Math.Round(radius, MidpointRounding.AwayFromZero), desktop: true); AppLog.Note("settings", $"desktop radius {Math.Round(Math.Clamp(radius, 0, 20), MidpointRounding.AwayFromZero)}"); Reload(); }
    public static void ResetDesktopRadius() { Store.SetBubbleCorners(ThemeState.DefaultDesktopCorners, desktop: true); AppLog.Note("settings", "desktop radius reset"); Reload(); }
    public static void SetPlainReplies(bool plain) { Store.SetPlainReplies(plain); AppLog.Note("settings", $"reply bubbles {(plain ? "off" : "on")}"); Reload(); }
    /// <summary>
    /// Transparency lives outside State, so only Refresh runs; the glass rules in Map read
    /// WindowTransparency.IsEnabled directly.
    /// </summary>
    public static void SetWindowTransparency(bool enabled)
    {
        WindowTransparency.IsEnabled = enabled;
        AppLog.Note("settings", $"window transparency {(enabled ? "on" : "off")}");
        Refresh();
    }

    /// <summary>
    /// Besides the store, this also resets the rows kept outside the store, then reloads once.
    /// </summary>
    public static void ResetAppearance()
    {
        Store.Reset(); Chosen = AppearanceSetting.System;
        WorkingRing.IsOn = false;
        WindowTransparency.Reset();
        ThinkingBarRow.IsOn = true; ChatsUnderBotsRow.Current = ChatsUnderBotsChoice.Three;
        AppLog.Note("settings", "appearance reset");
        Reload();
    }

    /// <summary>
    /// previous is kept so density and bubble listeners can compare old and new state after the
    /// repaint.
    /// </summary>
    static void Reload()
    {
        var previous = State;
        State = Store.Load(); Set = ThemeResolver.Resolve(State);
        Refresh();
        DensitySizes.Notify(previous, State);
        ChatBubbles.Notify(previous, State);
    }

    public static void Refresh()
    {
        if (_root is not null)
        {
            // A skin that forces an appearance overrides the user's choice; Default lets the root
            // follow the system.
            var chosen = Appearance.ForcedBy(State.Skin) ?? Chosen;
            _root.RequestedTheme = chosen == AppearanceSetting.Dark ? ElementTheme.Dark
                : chosen == AppearanceSetting.Light ? ElementTheme.Light
                : ElementTheme.Default;
            // Reading ActualTheme right after setting RequestedTheme resolves Default to the
            // system's light or dark.
            Dark = _root.ActualTheme == ElementTheme.Dark;
        }
        // Paint runs after Dark is settled, because the tokens and several Map rules depend on it.
        Paint();
        if (Automation.Enabled) Automation.PaintShotGround(Dark);
        PaintWindow();
        ApplyScale();
        Changed?.Invoke();
    }

    /// <summary>
    /// Set by Attach; null until then, which turns off theme switching, window painting and
    /// scaling.
    /// </summary>
    static FrameworkElement? _root;
    static Frame? _content;
    /// True while the window root carries the painted opaque sidebar fill.
    static bool _paintedRoot;

    static void Paint()
    {
        // Every brush colour is recomputed from the current tokens; the contrast brushes are then
        // re-read from the system in the same pass.
        var t = Set.Tokens(Dark);
        foreach (var (key, value) in Map) Brushes[key].Color = ToColor(value(t));
        PaintSoftCards(t);
        RefreshContrastBrushes();
        // The corner resource is replaced with a new value rather than mutated, which can throw; a
        // failure is logged and painting goes on.
        try { Application.Current.Resources["BubbleCorner"] = new CornerRadius(State.AppliedBubbleCorners); }
        catch (Exception ex) { AppLog.Note("settings", $"bubble corner not set: {ex.GetType().Name}"); }
    }

    static void PaintWindow()
    {
        // Without effective transparency a non-standard look paints the root
        // with the sidebar colour; a standard look or effective transparency
        // hands the backdrop back.
        if (_root is Panel panel)
        {
            // A non-standard look without effective transparency gets the opaque sidebar fill on
            // the root.
            if (!Set.IsStandardLook && !GlassShell.IsTransparencyEffective)
            {
                panel.Background = Brushes["HQSidebarBrush"];
                _paintedRoot = true;
            }
            else if (_paintedRoot)
            {
                // Under automation the root gets its shot background instead of none.
                panel.Background = Automation.Enabled ? Automation.ShotBackground() : null;
                _paintedRoot = false;
            }
        }

        if (_content is not null)
        {
            // Only desktop look with a skin sans family sets the font; otherwise the local value
            // is cleared so the inherited font applies.
            if (State.DesktopLook && State.Skin.SansFamily is { } family)
                _content.FontFamily = new FontFamily(family);
            else
                _content.ClearValue(Control.FontFamilyProperty);
        }

        // Caption buttons in the OS title bar: label-coloured glyphs on a clear ground.
        var tb = App.Window?.AppWindow.TitleBar;
        // Null before the main window exists, in which case the caption buttons keep their current
        // colours.
        if (tb is not null)
        {
            var glyphColor = ToColor(Set.Tokens(Dark).Label);
            tb.ButtonForegroundColor = glyphColor;
            tb.ButtonHoverForegroundColor = glyphColor;
            tb.ButtonInactiveForegroundColor = ToColor(Set.Tokens(Dark).Label3);
            tb.ButtonBackgroundColor = Colors.Transparent;
            tb.ButtonInactiveBackgroundColor = Colors.Transparent;
        }
    }

    /// <summary>Scales the content Frame relative to the Grid that hosts it.</summary>
    static void ApplyScale()
    {
        // Scaling needs a Grid root; any other root leaves the content unscaled.
        if (_content is null || _root is not Grid host) return;
        var scale = State.Scale;
        // Scales within 0.001 of 1 undo a previous transform and its size and alignment overrides,
        // and do nothing if none was applied.
        if (Math.Abs(scale - 1) < 0.001)
        {
            if (_content.RenderTransform is ScaleTransform)
            {
                _content.RenderTransform = null;
                _content.ClearValue(FrameworkElement.WidthProperty);
                _content.ClearValue(FrameworkElement.HeightProperty);
                _content.HorizontalAlignment = HorizontalAlignment.Stretch;
                _content.VerticalAlignment = VerticalAlignment.Stretch;
                _content.ClearValue(FrameworkElement.MarginProperty);
            }
            return;
        }
        var contentRow = Grid.GetRow(_content);
        // Uses the Frame's row height when the grid defines that row, otherwise the whole host
        // height.
        double rowHeight = host.RowDefinitions.Count > contentRow ? host.RowDefinitions[contentRow].ActualHeight : host.ActualHeight;
        // Before the first layout pass the sizes are zero, so nothing is applied until SizeChanged
        // fires again.
        if (host.ActualWidth <= 0 || rowHeight <= 0) return;
        _content.HorizontalAlignment = HorizontalAlignment.Left;
        _content.VerticalAlignment = VerticalAlignment.Top;
        // The Frame is laid out at the host size divided by the scale and then scaled back up. For
        // example, a 1200 by 800 host at 0.8 lays out 1500 by 1000, and the negative margins of
        // 300 and 200 make its outer size 1200 by 800; at 1.25 it lays out 960 by 640 with zero
        // margins.
        _content.Width = host.ActualWidth / scale;
        _content.Height = rowHeight / scale;
        _content.Margin = new Thickness(0, 0, Math.Min(0, host.ActualWidth - host.ActualWidth / scale), Math.Min(0, rowHeight - rowHeight / scale));
        _content.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
    }

    /// <summary>
    /// Each channel goes through Rgba.Byte, in alpha, red, green, blue order.
    /// </summary>
    public static Windows.UI.Color ToColor(Rgba c) => Windows.UI.Color.FromArgb(Rgba.Byte(c.A), Rgba.Byte(c.R), Rgba.Byte(c.G), Rgba.Byte(c.B));

    /// <summary>Read a resource brush by key (call after Install).</summary>
    public static Microsoft.UI.Xaml.Media.Brush? BrushFor(string key) => ThemeBrushes.Get(key);

    /// Live painted brush by resource key, or null for a key that is not
    /// painted here.  Under a contrast scheme the contrast brush is returned,
    /// or null when the key has none.
    public static Microsoft.UI.Xaml.Media.Brush? Painted(string key) =>
        !Brushes.TryGetValue(key, out var brush) ? null
            : !SystemHighContrast ? brush
            : ContrastBrushes.TryGetValue(key, out var adjusted) ? adjusted.Brush : null;

    /// A system-coloured brush resolved now from a named UIElementType, or
    /// null when the name or its read fails.
    public static Microsoft.UI.Xaml.Media.SolidColorBrush? SystemBrush(string element)
    {
        // A bad name fails Enum.Parse and is caught like a failed colour read, so the caller gets
        // null.
        try { return new SolidColorBrush(SystemColours.UIElementColor(Enum.Parse<UIElementType>(element))); }
        catch (Exception ex)
        {
            AppLog.Note("settings", $"contrast colour {element} not read: {ex.GetType().Name}");
            return null;
        }
    }

    /// Under a contrast scheme, keep the element's own colours instead of the
    /// OS-forced palette.
    public static void ContrastWords(Microsoft.UI.Xaml.UIElement words)
    {
        // Outside contrast the element is left unchanged, and nothing restores it after contrast
        // is turned off.
        if (SystemHighContrast) words.HighContrastAdjustment = ElementHighContrastAdjustment.None;
    }
}
