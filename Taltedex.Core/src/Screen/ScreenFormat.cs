/*
 * Screen tone and kind enums, both Unknown by default, plus an asynchronous reader of health JSON.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Screen;

public enum ScreenTone { Unknown, Unavailable, Unsupported, Missing, Off, Live, Human, Other }

public enum ScreenKind { Unknown, Live, Screenshots }

public interface IScreenHealthReader
{
    System.Threading.Tasks.Task<JsonNode> ReadAsync();
}
