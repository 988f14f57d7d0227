using System.Linq;
using System.Runtime.InteropServices;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using Taltedex.Core.Transcripts;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using ElementTheme = Microsoft.UI.Xaml.ElementTheme;
using Frame = Microsoft.UI.Xaml.Controls.Frame;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using UISettings = Windows.UI.ViewManagement.UISettings;

namespace IxdaZo.Features.Settings;

/// <summary>
/// Applies the theme: the theme tokens mirrored as brushes into the standard ResourceDictionary
/// theme dictionaries, plus the chosen appearance as RequestedTheme.
/// </summary>
public static class ThemeService
{
  /// <summary>
  /// Each row maps a resource key to the token it is painted from. Install creates one brush per
  /// row, so adding a key here is enough to have it themed and repainted. Keys also used by WinUI's
  /// own control templates override the stock colours for those controls.
  /// </summary>
  private static readonly (string key, System.Func<ThemeTokens, Rgba> pick)[] Map =
  [
    ("TextFillColorPrimaryBrush", t => t.Label),
    ("TextFillColorSecondaryBrush", t => t.Label2),
    ("TextFillColorTertiaryBrush", t => t.Label3),
    ("AccentFillColorDefaultBrush", t => t.Tint),
    ("AccentFillColorSecondaryBrush", t => t.Tint.Alpha(0.90)),
    ("AccentFillColorTertiaryBrush", t => t.Tint.Alpha(0.80)),
    ("AccentTextFillColorPrimaryBrush", t => t.TintText),
    ("AccentTextFillColorSecondaryBrush", t => t.TintText),
    ("AccentTextFillColorTertiaryBrush", t => t.TintText.Alpha(0.80)),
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
    // Toggle switches and checked controls take the theme's tint.
    ("ToggleSwitchFillOn", t => t.Tint),
    ("ToggleSwitchFillOnPointerOver", t => t.Tint.Alpha(0.90)),
    ("ToggleSwitchFillOnPressed", t => t.Tint.Alpha(0.80)),
    ("ToggleSwitchStrokeOn", t => t.Tint),
    ("ToggleSwitchKnobFillOn", t => t.OnTint),
    ("ToggleSwitchKnobFillOnPointerOver", t => t.OnTint),
    ("ToggleSwitchKnobFillOnPressed", t => t.OnTint),
    ("AccentButtonBackground", t => t.Tint),
    ("AccentButtonBackgroundPointerOver", t => t.Tint.Alpha(0.90)),
    ("AccentButtonBackgroundPressed", t => t.Tint.Alpha(0.80)),
    ("AccentButtonForeground", t => t.OnTint),
    ("AccentButtonForegroundPointerOver", t => t.OnTint),
    ("AccentButtonForegroundPressed", t => t.OnTint),
    ("ToggleButtonBackgroundChecked", t => t.Tint),
    ("ToggleButtonBackgroundCheckedPointerOver", t => t.Tint.Alpha(0.90)),
    ("ToggleButtonBackgroundCheckedPressed", t => t.Tint.Alpha(0.80)),
    ("ToggleButtonForegroundChecked", t => t.OnTint),
    ("ToggleButtonForegroundCheckedPointerOver", t => t.OnTint),
    ("ToggleButtonForegroundCheckedPressed", t => t.OnTint),
    ("RadioButtonOuterEllipseCheckedStroke", t => t.Tint),
    ("RadioButtonOuterEllipseCheckedFill", t => t.Tint),
    ("RadioButtonOuterEllipseCheckedStrokePointerOver", t => t.Tint.Alpha(0.90)),
    ("RadioButtonOuterEllipseCheckedFillPointerOver", t => t.Tint.Alpha(0.90)),
    ("CheckBoxCheckBackgroundFillChecked", t => t.Tint),
    ("CheckBoxCheckBackgroundStrokeChecked", t => t.Tint),
    ("CheckBoxCheckGlyphForegroundChecked", t => t.OnTint),
    ("HyperlinkButtonForeground", t => t.TintText),
    ("HyperlinkButtonForegroundPointerOver", t => t.TintText.Alpha(0.80)),
    ("ListViewItemSelectionIndicatorBrush", t => t.Tint),
    ("HQPageBrush", t => t.Page),
    ("HQSidebarBrush", t => t.Sidebar),
    ("HQSidebarPanelBrush", t => t.SidebarPanel),
    ("HQGroupedBrush", t => t.Grouped),
    ("HQCardBrush", t => t.GroupedCard),
    ("HQLabelBrush", t => t.Label),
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
    // reply chip: theme brushes repainted on switch.
    ("HQReplyFillBrush", t => t.ReplyFill),
    ("HQReplyEdgeBrush", t => t.ReplyEdge),
    // prompt card fill and edge.
    ("HQPromptCardBrush", t => t.PromptCard),
    ("HQPromptEdgeBrush", t => t.PromptEdge),
    // the user's own message bubble: fill, text, time and border.
    ("HQMeBubbleBrush", t => t.MeBubble),
    ("HQMeTextBrush", t => t.MeText),
    ("HQMeTimeBrush", t => t.MeTime),
    ("HQMeBorderBrush", t => t.MeBorder),
    ("HQCodeFillBrush", t => t.CodeFill),
    ("HQCodeTextBrush", t => t.CodeText),
    // the editor fill.
    ("HQEditorBrush", t => t.Editor),
    // state tints
    ("HQRedBrush", t => t.Red),
    ("HQGreenBrush", t => t.Green),
    ("HQOrangeBrush", t => t.Orange),
  ];

  /// <summary>
  /// Keyed by Map key and filled only in Install. Paint indexes it directly, so Install must run
  /// before any Refresh or Paint.
  /// </summary>
  private static readonly Dictionary<string, SolidColorBrush> Brushes = new();

  // Brushes for the HighContrast dictionary, each bound to the system element it takes its colour from.
  private static readonly Dictionary<string, (SolidColorBrush brush, Windows.UI.ViewManagement.UIElementType element)> ContrastBrushes = new();

  public static ThemeStore Store { get; } = new(FilePreferences.Shared);

  public static ThemeState State { get; private set; } = ThemeState.Default;

  /// <summary>The theme set State resolves to (the one chokepoint every painter reads through).</summary>
  public static ThemeSet Set { get; private set; } = ThemeResolver.Resolve(ThemeState.Default);

  public static AppearanceSetting Chosen { get; private set; } = AppearanceSetting.Automatic;

  /// <summary>The theme actually in effect right now, including Follow Windows.</summary>
  public static bool Dark { get; private set; }

  public static ThemeTokens Tokens => Set.Tokens(Dark);

  public static event System.Action? Changed;

  // Restore the user's theme choice onto the Application root before the window exists;
  // a skin that forces an appearance wins over the stored one. Call from OnLaunched before
  // the window is activated.
  public static void ApplyStartupTheme(Microsoft.UI.Xaml.Application app)
  {
    var preferences = new ThemeStore(FilePreferences.Shared);
    // A skin that forces an appearance overrides the stored appearance.
    var appearance = Appearance.ForcedBy(preferences.Load().Skin) ?? Appearance.Read(FilePreferences.Shared);
    switch (appearance)
    {
      // Automatic leaves the application theme unset, so it follows Windows. Contrast starts on
      // the dark theme.
      case AppearanceSetting.Standard:
        app.RequestedTheme = global::Microsoft.UI.Xaml.ApplicationTheme.Light;
        break;
      case AppearanceSetting.Contrast:
        app.RequestedTheme = global::Microsoft.UI.Xaml.ApplicationTheme.Dark;
        break;
    }
  }

  public static void Install()
  {
    // Migrate the stored theme choice.
    Store.Migrate("quavavan", "quavavan");
    // Point the shared settings rows at the shell's preferences store.
    WorkingRing.Store = FilePreferences.Shared;
    ThinkingBarRow.Store = FilePreferences.Shared;
    ChatsUnderBotsRow.Store = FilePreferences.Shared;
    State = Store.Load();
    Chosen = Appearance.Read(FilePreferences.Shared);
    Set = ThemeResolver.Resolve(State);
    // initial effective dark from the application's requested theme; Refresh reads the root's actual theme once attached.
    Dark = global::Microsoft.UI.Xaml.Application.Current.RequestedTheme == global::Microsoft.UI.Xaml.ApplicationTheme.Dark;

    var resources = global::Microsoft.UI.Xaml.Application.Current.Resources;
    var light = ThemeDictionary(resources, "Light");
    var dark = ThemeDictionary(resources, "Dark");
    var contrast = ThemeDictionary(resources, "HighContrast");

    foreach (var (key, _) in Map)
    {
      // One brush instance is shared by the Light and Dark dictionaries. A theme switch only
      // changes its Color, so every element already holding the brush repaints without looking the
      // resource up again.
      var brush = new SolidColorBrush();
      Brushes[key] = brush;
      light[key] = brush;
      dark[key] = brush;

      // Keys with a system colour also get a system-coloured brush in the HighContrast dictionary.
      var element = HighContrastWalkProof.SystemColourFor(key);
      if (element != null)
      {
        var brushCopy = new SolidColorBrush();
        // Enum.Parse throws when the name is not a UIElementType member, and that would stop
        // Install partway through.
        ContrastBrushes[key] = (brushCopy, System.Enum.Parse<Windows.UI.ViewManagement.UIElementType>(element));
        contrast[key] = brushCopy;
      }

    }
    // Paints once with the Dark value taken from the application theme; Attach refreshes again
    // once the root's actual theme is known.
    Paint();
  }

  /// <summary>
  /// Created once on first use and shared by every system colour read.
  /// </summary>
  static Windows.UI.ViewManagement.UISettings? _systemColours;
  static Windows.UI.ViewManagement.UISettings SystemColours =>
    _systemColours ??= new Windows.UI.ViewManagement.UISettings();

  // Accessibility text size: the system text scale factor reached the threshold for large text.
  // An unreadable factor reads as not-large.
  internal static bool AccessibilityTextSize
  {
    get
    {
      try { return SystemColours.TextScaleFactor >= 1.6470588235294117; }
      catch { return false; }
    }
  }

  // High contrast, read through SystemParametersInfo; a failed read is logged and reads as off.
  public static bool SystemHighContrast
  {
    get
    {
      // The call needs Size set to the struct's own size before it will fill the struct.
      var info = new HighContrastInfo { Size = (uint)Marshal.SizeOf<HighContrastInfo>() };
      if (SystemParametersInfo(SpiGetHighContrast, info.Size, ref info, 0))
        return (info.Flags & HcfHighContrastOn) != 0;
      // GetLastWin32Error carries the failure code because the import sets SetLastError.
      AppLog.Note("settings", $"contrast theme not read: error {Marshal.GetLastWin32Error()}");
      return false;
    }
  }

  // Under high contrast the system window text colour wins over a caller's own colour.
  public static Brush Ink(Windows.UI.Color colour)
  {
    if (!SystemHighContrast) return new SolidColorBrush(colour);
    try { return new SolidColorBrush(SystemColours.UIElementColor(Windows.UI.ViewManagement.UIElementType.WindowText)); }
    catch (Exception e) { AppLog.Note("settings", $"contrast text colour not read: {e.GetType().Name}"); return new SolidColorBrush(colour); }
  }

  static ResourceDictionary ThemeDictionary(ResourceDictionary resources, string theme)
  {
    // Reuses a theme dictionary already declared in XAML so its other entries stay, and creates
    // and registers one only when it is absent.
    if (resources.ThemeDictionaries.TryGetValue(theme, out var v) && v is ResourceDictionary rd) return rd;
    var created = new ResourceDictionary();
    resources.ThemeDictionaries[theme] = created;
    return created;
  }

  private static FrameworkElement? _root;
  private static Frame? _content;
  private static bool _paintedRoot;

  public static void Attach(Window window)
  {
    // Attaching the same root again returns early, so handlers and accelerators are never added
    // twice.
    if (window.Content is not FrameworkElement root || _root == root) return;
    _root = root;
    _content = (root as Panel)?.Children.OfType<Frame>().FirstOrDefault();
    root.ActualThemeChanged += (_, _) => { if (!AppShutdown.Stopping) Refresh(); };
    // Re-apply the UI scale whenever the window resizes.
    root.SizeChanged += (_, _) => { if (!AppShutdown.Stopping) ApplyScale(); };
    // Whole-UI scale: ctrl+= / ctrl+- / ctrl+0 step the scale presets; accelerators on the root
    // make them global shortcuts.
    AddKey(root, (VirtualKey)0xBB, +1);   // the '=/+' key
    // The numpad keys step the scale the same way as the main keyboard keys.
    AddKey(root, VirtualKey.Add, +1);
    AddKey(root, (VirtualKey)0xBD, -1);   // the '-' key
    AddKey(root, VirtualKey.Subtract, -1);
    AddKey(root, VirtualKey.Number0, 0);  // ctrl+0: back to 100
    Refresh();
  }

  private static void AddKey(UIElement root, VirtualKey key, int by)
  {
    var accel = new KeyboardAccelerator { Key = key, Modifiers = VirtualKeyModifiers.Control };
    accel.Invoked += (_, e) =>
    {
      var next = ThemeStore.StepScale(State.UiScalePercent, by);
      // Marked handled only when the scale actually moves. When StepScale gives null or the
      // current value, the key press passes on to other handlers.
      if (next is { } n && n != State.UiScalePercent) { SetUiScale(n); e.Handled = true; }
    };
    // Hidden keeps the accelerators working without showing them in tooltips.
    root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    root.KeyboardAccelerators.Add(accel);
  }

  public static void SetAppearance(AppearanceSetting value)
  {
    Appearance.Write(FilePreferences.Shared, value);
    Chosen = value;
    AppLog.Note("settings", $"appearance {value}");
    Refresh();
  }

  public static void PickSkin(string id)
  {
    Store.PickSkin(id);
    AppLog.Note("settings", $"theme {id}");
    Reload();
  }

  public static void SetDesktopLook(bool on)
  {
    Store.SetDesktopLook(on);
    AppLog.Note("settings", $"desktop look {(on ? "on" : "off")}");
    Reload();
  }

  public static void SetHighContrast(bool on)
  {
    Store.SetHighContrast(on);
    Reload();
  }

  public static void SetUiScale(int percent)
  {
    Store.SetUiScale(percent);
    AppLog.Note("settings", $"ui scale {percent}");
    Reload();
  }

  public static void SetDensity(ListDensity density)
  {
    Store.SetDensity(density);
    AppLog.Note("settings", $"density {ListDensities.Raw(density)}");
    Reload();
  }

  public static void SetBubbleCorners(int points)
  {
    ChatBubbles.SetCorners(Store, State, points);
    AppLog.Note("settings", $"bubble corners {points}{(State.DesktopLook ? " desktop" : "")}");
    Reload();
  }

  public static void SetBubbleStyle(BubbleStyle style)
  {
    Store.SetBubbleStyle(style);
    AppLog.Note("settings", $"bubble style {BubbleStyles.Raw(style)}");
    Reload();
  }

  /// <summary>After store writes: reloads the state, resolves the theme set, repaints, and tells the
  /// density and bubble listeners what changed.</summary>
  private static void Reload()
  {
    // The state from before the reload is kept so the listeners can compare old and new values and
    // react only to what changed.
    var before = State;
    State = Store.Load();
    Set = ThemeResolver.Resolve(State);
    Refresh();
    DensitySizes.Notify(before, State);
    ChatBubbles.Notify(before, State);
  }

  public static void Refresh()
  {
    if (_root is not null)
    {
      // a skin that forces an appearance wins over the user's pick.
      var forced = Appearance.ForcedBy(State.Skin);
      _root.RequestedTheme = (forced ?? Chosen) switch
      {
        AppearanceSetting.Standard => ElementTheme.Light,
        AppearanceSetting.Contrast => ElementTheme.Dark,
        _ => ElementTheme.Default,
      };
      // Read back after setting RequestedTheme, so Default resolves to whatever the system is
      // actually showing.
      Dark = _root.ActualTheme == ElementTheme.Dark;
    }
    // The order matters: brushes are painted before PaintWindow hands them out. Changed fires
    // last, so listeners see the new Dark, brushes and scale.
    Paint();
    if (Automation.Enabled) Automation.PaintShotGround(Dark);
    PaintWindow();
    ApplyScale();
    Changed?.Invoke();
  }

  private static void Paint()
  {
    var t = Set.Tokens(Dark);
    foreach (var (key, pick) in Map) Brushes[key].Color = ToColor(pick(t));

    // then the high contrast brushes from the system colours.
    RefreshContrastBrushes();

    // The bubble corner radius rides the same repaint as the theme.
    try { Application.Current.Resources["BubbleCorner"] = new Microsoft.UI.Xaml.CornerRadius(State.AppliedBubbleCorners); }
    catch (Exception e) { AppLog.Note("settings", $"bubble corner not set: {e.GetType().Name}"); }
  }

  internal static void RefreshContrastBrushes()
  {
    // A failed read is logged and leaves that brush on its previous colour. The remaining brushes
    // are still painted.
    foreach (var (brush, element) in ContrastBrushes.Values)
      try { brush.Color = SystemColours.UIElementColor(element); }
      catch (Exception e) { AppLog.Note("settings", $"contrast colour {element} not read: {e.GetType().Name}"); }
  }

  private static void PaintWindow()
  {
    if (_root is Panel panel)
    {
      // A theme other than the standard look paints the window ground; the standard look leaves it unpainted.
      if (!Set.IsStandardLook) { panel.Background = Brushes["HQSidebarBrush"]; _paintedRoot = true; }
      else if (_paintedRoot) { panel.Background = Automation.Enabled ? Automation.ShotBackground() : null; _paintedRoot = false; }
    }
    // the desktop look uses the skin's sans family when it has one.
    if (_content is not null)
    {
      // Frame is a Control, so the font family set here is inherited by the pages it hosts.
      if (State.DesktopLook && State.Skin.SansFamily is { } family) ((Control)_content).FontFamily = new FontFamily(family);
      else ((DependencyObject)_content).ClearValue(Control.FontFamilyProperty);
    }
    if (App.Window?.AppWindow.TitleBar is { } bar)
    {
      var label = ToColor(Set.Tokens(Dark).Label);
      bar.ButtonForegroundColor = label;
      bar.ButtonHoverForegroundColor = label;
      bar.ButtonInactiveForegroundColor = ToColor(Set.Tokens(Dark).Label3);
      // Transparent caption button backgrounds let the painted ground show behind them.
      bar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
      bar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
    }
  }

  private static void ApplyScale()
  {
    if (_content is null || _root is not Grid grid) return;
    var scale = State.Scale;
    // At 100 percent the layout is undone only when a scale transform is present, so an unscaled
    // window is left untouched.
    if (System.Math.Abs(scale - 1.0) < 0.001)
    {
      if (_content.RenderTransform is global::Microsoft.UI.Xaml.Media.ScaleTransform)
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
    var row = Grid.GetRow(_content);
    // When the content row has no definition, for example a grid with no RowDefinitions, the whole
    // grid height is used.
    var rowHeight = grid.RowDefinitions.Count > row ? grid.RowDefinitions[row].ActualHeight : grid.ActualHeight;
    // Sizes are zero before the first layout. SizeChanged runs this again once they are known.
    if (grid.ActualWidth <= 0 || rowHeight <= 0) return;
    _content.HorizontalAlignment = HorizontalAlignment.Left;
    _content.VerticalAlignment = VerticalAlignment.Top;
    // The content is laid out at the unscaled size and then scaled to fill the space. For example,
    // a width of 1200 at scale 1.25 lays out 960 wide and renders 1200 wide, and at 0.8 it lays
    // out 1500 wide.
    _content.Width = grid.ActualWidth / scale;
    _content.Height = rowHeight / scale;
    // A scale below 1 makes the content larger than its cell. The negative right and bottom margin
    // lets it lay out at that size (1200 − 1500 gives −300), while a scale above 1 gives 0.
    _content.Margin = new Microsoft.UI.Xaml.Thickness(0, 0,
      System.Math.Min(0.0, grid.ActualWidth - grid.ActualWidth / scale), System.Math.Min(0.0, rowHeight - rowHeight / scale));
    _content.RenderTransform = new global::Microsoft.UI.Xaml.Media.ScaleTransform { ScaleX = scale, ScaleY = scale };
  }

  public static Windows.UI.Color ToColor(Rgba c) => Windows.UI.Color.FromArgb(Rgba.Byte(c.A), Rgba.Byte(c.R), Rgba.Byte(c.G), Rgba.Byte(c.B));

  /// <summary>The shared theme brush for a key, or null.</summary>
  public static Brush? BrushFor(string key) => ThemeBrushes.Get(key);

  // The brush a key reads back: the themed brush normally, its system-coloured counterpart under
  // high contrast (null when it has none).
  public static Brush? Painted(string key)
  {
    if (!Brushes.TryGetValue(key, out var brush)) return null;
    if (!SystemHighContrast) return brush;
    // Under high contrast, a key with no system-coloured counterpart reads as null even though a
    // themed brush exists.
    if (!ContrastBrushes.TryGetValue(key, out var contrast)) return null;
    return contrast.brush;
  }

  // A system-coloured brush for a UIElementType name; null when the colour cannot be read.
  public static SolidColorBrush? SystemBrush(string element)
  {
    try { return new SolidColorBrush(SystemColours.UIElementColor(System.Enum.Parse<Windows.UI.ViewManagement.UIElementType>(element))); }
    catch (Exception e) { AppLog.Note("settings", $"contrast colour {element} not read: {e.GetType().Name}"); return null; }
  }

  // Text that stays themed opts out of the system's high contrast adjustment while high contrast is on.
  public static void ContrastWords(UIElement words)
  {
    // Only sets the opt-out while high contrast is on.
    if (SystemHighContrast) words.HighContrastAdjustment = ElementHighContrastAdjustment.None;
  }

  [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
  private static extern bool SystemParametersInfo(uint action, uint param, ref HighContrastInfo info, uint winIni);
  const uint SpiGetHighContrast = 0x0042;
  const uint HcfHighContrastOn = 0x00000001;
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private struct HighContrastInfo
  {
    public uint Size;
    public uint Flags;
    /// <summary>
    /// nint follows pointer size, so Marshal.SizeOf gives the correct struct size on both 32-bit
    /// and 64-bit processes.
    /// </summary>
    public nint DefaultScheme;
  }
}
