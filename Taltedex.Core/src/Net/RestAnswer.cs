using System.Text.Json.Nodes;

namespace Taltedex.Core.Net;

/// <summary>A REST answer handed through a gateway seam (lists, pages): status and body text.</summary>
public sealed record RestAnswer(int Status, string Body)
{
    public bool Ok => Status is >= 200 and < 300;
    public JsonNode? Json => J.Parse(Body);
}
