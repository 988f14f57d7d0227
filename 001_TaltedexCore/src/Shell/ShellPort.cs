/*
 * Enumerations naming a walk list, a reply phase, and shutdown stages with their progress.
 */
namespace Taltedex.Core.Shell;

public enum WalkList { None, Bots, Sessions }

public enum ReplyPhase { Warm, Cold }

public enum ShutdownStage { Timers, Gateway, Media, Windows, WebViews, Notifications, Drain }
public enum ShutdownProgress { Begin, Done, Threw, Timeout }
