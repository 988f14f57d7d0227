/*
 * Turns a plugin health JSON node, plus an optional ScreenStatus, into one sentence to show the
 * person. Message runs a fixed order of checks and returns at the first that fails. Because of
 * that order, problems with the plugin itself (loaded, platform, compatibility, enabled) hide
 * later helper and permission problems. A blocker reported by health or status outranks every
 * helper check, and Ready comes back only when every check passes.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Screen;

/// <summary>Version-tolerant plugin readiness plus a specific sentence from indeterminate.</summary>
public static class MacScreenReadiness
{
    public const string Ready =
        "Viewing and control are ready. Open Screen, then click Take Control to use the pointer and keyboard.";

    private static JsonNode? At(JsonNode node, string key) => node is JsonObject obj && obj.TryGetPropertyValue(key, out var value) ? value : null;

    /// <summary>
    /// Yields null when AsString gives nothing or Plain leaves it empty, so a blank blocker or
    /// capture error falls through to the next check.
    /// </summary>
    private static string? Text(JsonNode? value) => ScreenJson.AsString(value) is { } raw ? ScreenWire.Plain(raw) is { Length: > 0 } text ? text : null : null;

    /// <summary>Prefer the Mac plugin's canonical reason; fall back to the status blocker.</summary>
    public static string Message(JsonNode health, ScreenStatus? status)
    {
        if (ScreenJson.Bool(health, "installed") != true) return "The Mac screen plugin is not loaded in this gateway yet.";
        if (ScreenJson.Str(health, "platform") != "darwin") return "Live Mac screen sharing needs a Mac gateway.";
        // A missing drift field counts as incompatible; only a present, empty array passes.
        if (ScreenJson.Bool(health, "ok") != true || At(health, "drift") is not JsonArray drift || drift.Count > 0)
            return "The screen plugin could not verify compatibility with this Taltedex version.";
        if (ScreenJson.Bool(health, "enabled") != true) return "Screen sharing is not enabled on the Mac yet.";
        // The health node's blocker wins; status.Blocker is used only when health has none and it
        // is non-empty.
        if ((Text(At(health, "blocker")) ?? (status?.Blocker is { Length: > 0 } own ? own : null)) is { } blocker) return blocker;
        // A null status fails here, so status is non-null on every later line.
        if (status?.Supported != true) return "This bot does not have access to the Mac’s screen.";
        if (status.Installed == false || status.Missing.Count > 0 || status.IsMac == false)
            return "This gateway has not finished loading the Mac screen setup.";
        if (At(health, "helper") is not JsonObject { Count: > 0 } helper)
            return "The Mac screen helper has not answered yet. Open Screen to start it.";
        if (ScreenJson.Bool(helper, "ok") != true) return "The Mac screen helper has not reported a healthy status yet.";
        var tcc = At(helper, "tcc");
        if (ScreenJson.Bool(tcc, "screen") != true) return "Allow Screen Recording for IxdaZo Screen on the Mac.";
        if (ScreenJson.Bool(helper, "paused") == true) return "Resume sharing from IxdaZo Screen’s menu on the Mac.";
        if (Text(At(helper, "capture_error")) is { } helperError) return helperError;
        // Only operator input is gated on Accessibility.
        if (ScreenJson.Bool(health, "control") != true) return "Viewing is ready. Finish setup with Taltedex to enable pointer, clicks, and typing.";
        if (ScreenJson.Bool(tcc, "events") != true) return "Allow Accessibility for IxdaZo Screen on the Mac to use control.";
        if (!status.Running) return "The Mac screen helper is ready. Open Screen to start sharing.";
        return Ready;
    }
}
