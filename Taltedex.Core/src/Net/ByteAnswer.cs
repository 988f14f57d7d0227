using System.Net.Http.Headers;

namespace Taltedex.Core.Net;

/// <summary>One HTTP answer whose body is kept as bytes.</summary>
public sealed record ByteAnswer(int Status, byte[] Body, HttpResponseHeaders Headers)
{
    public bool Ok => Status is >= 200 and < 300;
}
