/*
 * Settings categories, General first, and soft or hard top edges.
 */
namespace Taltedex.Core.Settings;

public enum SettingsCategory { General, Appearance, Chat, Sounds, Gateway, Account, Tools, About }

public enum TopEdge { Soft, Hard }
