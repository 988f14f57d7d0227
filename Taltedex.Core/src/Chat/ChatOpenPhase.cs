namespace Taltedex.Core.Chat;

/// <summary>Where opening a chat's history stands; the intro reads it (<see cref="ChatIntro.ModeFor"/>).</summary>
public enum ChatOpenPhase
{
    Ready,
    Loading,
    Failed
}
