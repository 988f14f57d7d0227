namespace Taltedex.Core.Chat;

/// <summary>
/// What an empty transcript shows (<see cref="ChatIntro.ModeFor"/>): nothing (None), the loading
/// or failed state, the intro circle (Empty) or the plain line when the splash is off (Blank).
/// </summary>
public enum ChatIntroMode
{
    None,
    Loading,
    Failed,
    Empty,
    Blank
}
