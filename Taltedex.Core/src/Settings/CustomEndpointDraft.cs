/*
 * Turns an endpoint form's fields into the JSON body for saving a named endpoint. Text fields are
 * trimmed, optional keys appear only when they are set or explicitly cleared, and the body never
 * asks for the endpoint to become the default.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>What the person has typed to save or edit a named endpoint, before it becomes the exact wire body.</summary>
/// <remarks>
/// <paramref name="Id"/> empty means a new entry, anything else replaces the entry with that exact id (a second
/// save with the same id overwrites rather than duplicates).
/// <paramref name="ClearContextLength"/> only applies when <paramref name="ContextLength"/> is not a positive value,
/// so a blank field can genuinely unset a value that was set before, which an omitted key deliberately never can.
/// <paramref name="ApiKey"/> <c>null</c> and <c>""</c> mean the same as on the wire: leave whatever is stored untouched,
/// unless <paramref name="RemoveKey"/> asks for the stored key to be cleared.
/// </remarks>
public sealed record CustomEndpointDraft(
    string? Id,
    string Name,
    string BaseUrl,
    string Model,
    string ApiMode = "",
    int? ContextLength = null,
    bool ClearContextLength = false,
    bool DiscoverModels = true,
    string? ApiKey = null,
    bool RemoveKey = false)
{
    /// <summary>The body the save and add endpoints want.</summary>
    /// <remarks>`make_default` is always <c>false</c> here: a named endpoint is one choice among several, not a requirement that it becomes the provider's default, which is what that flag would silently mean on every save.</remarks>
    public JsonObject ToBody()
    {
        // BaseUrl loses surrounding spaces and every trailing slash, so " api/v1// " is sent as
        // "api/v1". ApiMode is sent exactly as typed, without trimming.
        var o = new JsonObject
        {
            ["name"] = Name.Trim(),
            ["base_url"] = BaseUrl.Trim().TrimEnd('/'),
            ["model"] = Model.Trim(),
            ["api_mode"] = ApiMode,
            ["discover_models"] = DiscoverModels,
            ["make_default"] = false,
        };
        if (!string.IsNullOrWhiteSpace(Id)) o["id"] = Id.Trim();

        var secret = ApiKey?.Trim() ?? "";
        // A typed key takes precedence over RemoveKey when both are set. With neither, no api_key
        // property is sent.
        if (secret.Length > 0) o["api_key"] = secret;
        else if (RemoveKey) o["api_key"] = null;

        // A zero or negative length is never sent. With ClearContextLength set, the property is
        // sent as JSON null; otherwise it is left out.
        if (ContextLength is > 0) o["context_length"] = ContextLength.Value;
        else if (ClearContextLength) o["context_length"] = null;
        return o;
    }
}
