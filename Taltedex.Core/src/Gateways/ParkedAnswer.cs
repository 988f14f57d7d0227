namespace Taltedex.Core.Gateways;

/// <summary>What one gateway had parked for a chat when it was asked.</summary>
public abstract record ParkedAnswer
{
    /// <summary>That gateway had a question in hand for that chat.</summary>
    public sealed record Session(System.Text.Json.Nodes.JsonNode Json) : ParkedAnswer;

    /// <summary>That gateway answered, and refused that chat.</summary>
    public sealed record Refused : ParkedAnswer;

    /// <summary>That gateway has nothing parked for that chat.</summary>
    public sealed record Missing : ParkedAnswer;
}
