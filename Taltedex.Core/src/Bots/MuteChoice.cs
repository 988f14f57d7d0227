namespace Taltedex.Core.Bots;

/// <summary>The mute durations a menu offers, in menu order; <see cref="BotMutes"/> titles them
/// and turns one into a <see cref="BotMute"/>.</summary>
public enum MuteChoice
{
    Off,
    Hour,
    Hours8,
    Week,
    Always
}
