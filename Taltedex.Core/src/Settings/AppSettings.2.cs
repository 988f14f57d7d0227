using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

public enum AppearanceSetting { System, Light, Dark }

public enum ChatsUnderBotsChoice { Off, One, Three, Five, All }
