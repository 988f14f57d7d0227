using Taltedex.Core.Gateways;

namespace Taltedex.Core.Browser;

/// <summary>
/// How the browser pages name the computer the gateway runs on, inside a sentence and at its start:
/// the gateway's own title when it has one (<see cref="HostWord.GatewayName"/>).
/// </summary>
public static class HostWords
{
    public static string Phrase => HostWord.GatewayName ?? "the computer running Taltedex";

    public static string Sentence => HostWord.GatewayName ?? "The computer running Taltedex";
}
