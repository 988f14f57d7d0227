namespace Taltedex.Core.Screen;

/// <summary>The words on the control bar's take button.</summary>
public static class ControlWords
{
    /// <summary>A hold kept from an earlier visit is resumed; otherwise control is taken fresh.</summary>
    public static string TakeLabel(bool held) => held ? "Resume Control" : "Take Control";
}
