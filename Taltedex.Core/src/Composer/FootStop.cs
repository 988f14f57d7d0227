namespace Taltedex.Core.Composer;

/// <summary>The model settings foot's keyboard stops, left to right (<see cref="ModelSettingsFoot.TabStops"/>).</summary>
public enum FootStop
{
    Bar,
    Fast,
    Yolo,
    Approvals
}
