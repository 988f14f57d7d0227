using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.PhoneCalls;

/// <summary>What went wrong with (or because of) our ElevenLabs API key.</summary>
public enum samplehostErrorKind
{
    /// <summary>There is no stored key to speak of.</summary>
    NoKey,
    /// <summary>The key did not validate with the local samplehost API.</summary>
    RejectedHost,
    /// <summary>The key is real but lacks Conversational AI access -- the usual "upgrade your plan".</summary>
    Unauthorized,
    /// <summary>Valid key, but request forbidden for this account.</summary>
    Forbidden,
    /// <summary>Resource not found.</summary>
    NotFound,
    /// <summary>Request conflicts with current state.</summary>
    CallEnded,
    /// <summary>Payment required or quota blocked.</summary>
    PaymentRequired,
    /// <summary>Too many requests right now.</summary>
    RateLimited,
    /// <summary>The service is having a moment.</summary>
    ServerError,
    /// <summary>Could not reach samplehost at all.</summary>
    Network,
    /// <summary>Response shape was not the expected JSON object.</summary>
    InvalidResponse,
    /// <summary>Generic non-success response.</summary>
    HttpError
}
