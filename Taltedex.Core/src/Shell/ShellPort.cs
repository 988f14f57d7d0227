/*
 * Enumerations naming a walk list, a reply phase, and shutdown stages with their progress.
 */
namespace Taltedex.Core.Shell;

// WalkList stands in WalkKeys.cs; the identical repeat that stood here is left out (ShellPort.2.cs).

public enum ReplyPhase { Warm, Cold }

public enum ShutdownStage { Timers, Gateway, Media, Windows, WebViews, Notifications, Drain }
public enum ShutdownProgress { Begin, Done, Threw, Timeout }
