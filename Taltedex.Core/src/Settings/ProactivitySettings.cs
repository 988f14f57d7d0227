/*
 * Declares the status tones, the two reasons proactivity can be missing, and the wake paces the
 * proactivity settings offer for background maintenance.
 */
using System.Security.Cryptography;

namespace Taltedex.Core.Settings;

public enum ProactivityTone
{
    On,
    Quiet,
    Busy,
    Warn,
    Off
}

public enum ProactivityMissingState
{
    NotInstalled,
    NeedsRestart
}

/// <summary>How often the background maintenance routine is asked to wake. Two of these
/// (Light/Attentive) correspond to fixed intervals; Standard and Custom both ride the same
/// "Every N minutes" number.</summary>
public enum ProactivityPace
{
    Light,
    Standard,
    Attentive,
    Custom
}
