namespace Taltedex.Core.Screen;

public readonly record struct ScreenPointerArgs(
    uint Id, int DeviceType, ScreenPoint At,
    bool Left = false, bool Right = false, bool Middle = false, bool Barrel = false,
    int WheelDelta = 0,
    bool HorizontalWheel = false, bool Ctrl = false, bool Shift = false);

public sealed class ScreenStageInput
{
    // the WinUI PointerDeviceType values the view carries across the bridge
    public const int Touch = 0;
    public const int Pen = 1;
    public const int Mouse = 2;
    public const int Touchpad = 3;

    private ScreenStageState stage;

    public ScreenStageInput(ScreenStageState stage)
    {
        this.stage = stage;
    }

    public ScreenStageState Stage => stage;

    // WinUI reads Mouse.IsSupported when it infers a device from the pointer id,
    // which is always true on a real desktop: a Surface pen resolves to Mouse and
    // its Pen arm is dead. The view passes the device on the event instead.
    public static ScreenPointerDevice Device(int deviceType)
    {
        // Touchpad and any unknown value are treated as Mouse.
        return deviceType switch
        {
            Touch => ScreenPointerDevice.Touch,
            Pen => ScreenPointerDevice.Pen,
            _ => ScreenPointerDevice.Mouse,
        };
    }

    public static ScreenPointerButton Button(ScreenPointerArgs e)
    {
        return ScreenPointerButtons.From(Device(e.DeviceType), e.Left, e.Right, e.Middle, e.Barrel);
    }

    public bool Pressed(ScreenPointerArgs e)
    {
        return stage.Pressed(e.Id, Button(e), e.At);
    }

    public void Moved(ScreenPointerArgs e)
    {
        stage.Moved(e.Id, e.At);
    }

    public void Released(ScreenPointerArgs e)
    {
        stage.Released(e.Id);
    }

    /// <summary>
    /// A lost pointer is canceled on the stage rather than released.
    /// </summary>
    public void Lost(ScreenPointerArgs e)
    {
        stage.Canceled(e.Id);
    }

    public void Wheel(ScreenPointerArgs e)
    {
        // Shift alone turns a vertical wheel horizontal, while Ctrl+Shift keeps it as reported.
        // Only a touchpad forces discrete to false; every other device passes null.
        stage.Wheel(
            e.WheelDelta,
            e.At,
            zoom: e.Ctrl,
            horizontal: e.HorizontalWheel || (e.Shift && !e.Ctrl),
            discrete: e.DeviceType == Touchpad ? false : null);
    }
}
