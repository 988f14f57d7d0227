using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Bots;

/// <summary>One profile as the server reports it: identity, model, the last/worker/canonical
/// conversation references, and the raw <c>ui_meta</c> passthrough. A row without a usable
/// name yields no profile.</summary>
public sealed class RosterProfile
{
    public string Name { get; }
    public bool IsDefault { get; }
    public string? DisplayName { get; }
    public string? Description { get; }
    public string? Title { get; }
    public string? Model { get; }
    public string? Provider { get; }
    public RosterSessionRef? LastSession { get; }
    public RosterSessionRef? WorkerSession { get; }
    public RosterSessionRef? CanonicalSession { get; }
    public JsonObject UiMeta { get; }
    public bool HasAvatar { get; }
    public JsonObject Raw { get; }

    private RosterProfile(string name, JsonObject o)
    {
        Name = name;
        Raw = o;
        // An explicit is_default that Bool reads wins. Only when Bool yields null does the trimmed
        // name "default" decide, compared case-sensitively.
        IsDefault = RosterText.Bool(o["is_default"]) ?? name == "default";
        DisplayName = RosterText.Trimmed(o["display_name"]);
        Description = RosterText.Trimmed(o["description"]);
        Title = RosterText.Trimmed(o["title"]);
        Model = RosterText.Trimmed(o["model"]);
        Provider = RosterText.Trimmed(o["provider"]);
        LastSession = RosterSessionRef.From(o["last_session"]);
        WorkerSession = RosterSessionRef.From(o["worker_session"]);
        CanonicalSession = RosterSessionRef.From(o["canonical_session"]);
        // This is never null. A missing or non-object ui_meta becomes a fresh JsonObject, so
        // ServerMeta and Head can index it directly. That fresh object is not attached to Raw.
        UiMeta = o["ui_meta"] as JsonObject ?? new JsonObject();
        // Only a value Bool reads as true sets this; null or false leave it off.
        HasAvatar = RosterText.Bool(o["has_avatar"]) == true;
    }

    public static RosterProfile? From(JsonNode? json)
    {
        if (json is null) return null;
        // The result of CleanRow must be an object; anything else yields no profile.
        if (RosterText.CleanRow(json) is not JsonObject o) return null;
        string? name = RosterText.Trimmed(o["name"]);
        return name is null ? null : new RosterProfile(name, o);
    }

    /// <summary>The <c>ui_meta["taltedex-bots"]</c> block, or null when absent.</summary>
    public JsonObject? ServerMeta => UiMeta["taltedex-bots"] as JsonObject;

    /// <summary>The <c>ui_meta["dispatch-head"]</c> node (optionally any JSON), or null.</summary>
    public JsonNode? Head => UiMeta["dispatch-head"];

    /// <summary>The canonical session's identifiers, or none when there is no canonical session.</summary>
    public IReadOnlyList<string> CanonicalIds => CanonicalSession?.Ids ?? Array.Empty<string>();

    /// <summary>The URL-safe handle for this profile's bot conversation.</summary>
    public string Handle => RosterRules.Handle(Name);

    /// <summary>The profile's write counter under <c>ui_meta_revisions</c>; 0 when absent
    /// or negative.</summary>
    public long Revision(string key) =>
        RosterText.Count(Raw["ui_meta_revisions"]?[key]) is { } c && c >= 0 ? c : 0;

    /// <summary>The server's bot projection (or one built from this profile), with the display
    /// name and the metadata's pin, hide and section name applied.</summary>
    public Taltedex.Core.Model.Bot ToModel(string displayName, BotMeta meta) =>
        (Taltedex.Core.Model.Bot.From(Raw) ?? new Taltedex.Core.Model.Bot(Name, displayName, null, Model, IsDefault, false, false, null, HasAvatar, null, null))
            with
        {
            // These four always replace the projection's values, even with null. The pin state
            // comes from EffectivePinned, not from the server row.
            DisplayName = displayName,
            Pinned = meta.EffectivePinned,
            Hidden = meta.Hidden,
            SectionName = meta.SectionName,
        };
}
