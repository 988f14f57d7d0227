/*
 * Appearance, bubble, backdrop, place and chats-under-bots choices; each unset value equals its
 * first member, such as System or Off.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

public enum AppearanceSetting { System, Light, Dark }
public enum BubbleStyle { Solid, Glass, Tinted, Card }
public enum BackdropGroup { Classic, Solids, Photographic, Illustrated, Painted, Doodles }
public enum BackdropPlace { App, Chats }
public enum ChatsUnderBotsChoice { Off, One, Three, Five, All }
