/*
 * Enumerates three walk list choices: None, Bots or Sessions.
 */
namespace Taltedex.Core.Shell;

public enum WalkList { None, Bots, Sessions }
