/*
 * Appearance, bubble, backdrop, place and chats-under-bots choices; each unset value equals its
 * first member, such as System or Off.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

// AppearanceSetting stands in Appearance.cs; the identical repeat that stood here is left out (AppSettings.2.cs).
public enum BubbleStyle { Solid, Glass, Tinted, Card }
public enum BackdropGroup { Classic, Solids, Photographic, Illustrated, Painted, Doodles }
public enum BackdropPlace { App, Chats }
// ChatsUnderBotsChoice stands in ChatsUnderBotsRow.cs; the identical repeat that stood here is left out (AppSettings.2.cs).
