using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Net;

/// <summary>One HTTP answer as text: its status, body and headers; Json is the body parsed,
/// null when it is not JSON.</summary>
public sealed record HttpAnswer(int Status, string Body, HttpResponseHeaders Headers)
{
    private JsonNode? _json;
    private bool _parsed;
    public bool Ok => Status is >= 200 and < 300;
    public JsonNode? Json
    {
        get
        {
            if (!_parsed) { _json = J.Parse(Body); _parsed = true; }
            return _json;
        }
    }
}
