/*
 * Turns a background child's tail payload into a HelperTailReport of cleaned output, parsed steps
 * and touched files. Parse reads the loosely shaped JSON, using ParseSteps for the step list and
 * ParseFiles for file paths, and cleans the output text with BackgroundProcess.CleanTail. Combine
 * then merges that report with the child's own SubagentProgress. Tail data is used where it is
 * non-empty, and the child's stream, files and summary fill any gaps. ToSubagentTail reduces the
 * result to the output fields the timeline uses.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Activity;

#region Subagent helper tail
//
// The helper tail is the widget's live window into a background child
// session. A stopped/unloaded child reports `available == false` with the
// events already captured. These shapes clean what the child streamed
// BEFORE the widget sees it, so the UI never re-parses the raw tail.
#endregion

/// <summary>A bounded background-child tail, cleaned at the application seam.
/// Steps are already parsed; files are the child's own changed/changing
/// paths. Everything here is presentation data, not a session fact.</summary>
public sealed record HelperTailReport(
    string ChildId,
    bool Available,
    string Output,
    bool Truncated,
    ValueList<HelperTailStep> Steps,
    ValueList<HelperTailFile> Files,
    string? Summary = null)
{
    /// <summary>Projects the report to the bare tail the timeline renders.
    /// The report keeps its id and step kinds; the timeline needs the text.</summary>
    public SubagentTail ToSubagentTail() => new(Available, Output, Truncated);

    /// <summary>Decodes the helper-tail payload defensively. Accepts a bare
    /// output string, a step/stream array (`text`/`label`/`tool` or
    /// `tool_name` + `tool_preview`, with `at`/`timestamp`), and the older
    /// file shapes. A step without an explicit kind counts as `tool` only
    /// when a `tool_name` backs it.</summary>
    public static HelperTailReport Parse(string childId, JsonNode? result)
    {
        // Both this flag and truncated depend only on how ActivityJson.IsBool judges the node
        // against true, so a missing or non-boolean field gets that check's result, not a value
        // stored here.
        bool available = ActivityJson.IsBool(J.Get(result, "available"), true);
        // "text" takes precedence over "output", and a payload with neither yields an empty string
        // rather than null.
        string output =
            ActivityJson.StrOrNull(J.Get(result, "text")) ??
            ActivityJson.StrOrNull(J.Get(result, "output")) ??
            "";
        bool truncated = ActivityJson.IsBool(J.Get(result, "truncated"), true);
        string? summary = J.Text(result, "summary");
        // The "stream" key is consulted only when "steps" is absent entirely, so an empty "steps"
        // array wins over a populated "stream".
        List<HelperTailStep> steps = ParseSteps(J.Get(result, "steps") ?? J.Get(result, "stream"));
        List<HelperTailFile> files = ParseFiles(result);
        // Only the output goes through CleanTail here; step labels and file paths keep their own
        // trimming rules.
        return new HelperTailReport(
            childId, available, BackgroundProcess.CleanTail(output), truncated,
            new(steps), new(files), summary);
    }

    /// <summary>Combines already-projected child progress with a bounded
    /// helper tail. Tail steps win when present; otherwise the child's own
    /// preview stream is kept so the tree does not go blank between reports.</summary>
    public static HelperTailReport Combine(SubagentProgress child, HelperTailReport? tail)
    {
        // A tail with zero steps counts as having none, so a tail with 0 steps and a child with 3
        // stream entries yields those 3 entries mapped one-to-one.
        ValueList<HelperTailStep> steps = tail?.Steps is { Count: > 0 } s
            ? s
            : new(child.Stream.Select(static e =>
                new HelperTailStep(e.Text, e.Kind, e.At, e.IsError)));
        ValueList<HelperTailFile> files;
        if (tail?.Files is { Count: > 0 } f)
        {
            files = f;
        }
        else
        {
            // Written paths go first, then read paths, and unlike ParseFiles nothing is
            // de-duplicated, so a path both read and written appears twice.
            List<HelperTailFile> childFiles = new(child.FilesWritten.Count + child.FilesRead.Count);
            foreach (string p in child.FilesWritten) childFiles.Add(new(p, true));
            foreach (string p in child.FilesRead) childFiles.Add(new(p, false));
            files = new(childFiles);
        }
        // Output from an unavailable tail is dropped even if Parse captured some, which leaves the
        // timeline with empty text for a stopped child.
        string output = tail is { Available: true, Output.Length: > 0 } ? tail.Output : "";
        // An empty tail summary counts as missing, so the child's summary is used instead.
        string? summary = !string.IsNullOrEmpty(tail?.Summary) ? tail!.Summary : child.Summary;
        // With no tail at all, the report is unavailable and not truncated, while its steps and
        // files still come from the child.
        return new HelperTailReport(
            child.Id, tail?.Available ?? false, output, tail?.Truncated ?? false,
            steps, files, summary);
    }

    /// <summary>
    /// Anything other than a JSON array yields an empty list, and null items or items that resolve
    /// to an empty label are skipped rather than failing the whole parse.
    /// </summary>
    private static List<HelperTailStep> ParseSteps(JsonNode? node)
    {
        List<HelperTailStep> steps = [];
        if (node is not JsonArray a) return steps;
        foreach (JsonNode? item in a)
        {
            if (item is null) continue;
            // Bare string step: a plain summary line.
            if (ActivityJson.StrOrNull(item) is { Length: > 0 } raw)
            {
                steps.Add(new(raw, SubagentStreamKind.Summary));
                continue;
            }
            // Label sources are tried in order: text, then label, then tool; the first non-null
            // one wins even if it is empty, and an empty one drops the step below.
            string? label = J.Text(item, "text") ?? J.Text(item, "label") ?? J.Text(item, "tool");
            // A backing tool name stands in for a missing label.
            if (label is null && J.Text(item, "tool_name") is { } tn)
                label = SubagentRules.FormatTool(tn, J.Text(item, "tool_preview") ?? "");
            if (string.IsNullOrEmpty(label)) continue;
            // The kind match ignores case. An unknown or missing kind becomes Tool only when
            // tool_name exists, so {"tool_name":"grep"} is a Tool step while
            // {"text":"x","kind":"weird"} is a Summary.
            SubagentStreamKind kind = (J.Text(item, "kind") ?? "").ToLowerInvariant() switch
            {
                "tool" => SubagentStreamKind.Tool,
                "thinking" => SubagentStreamKind.Thinking,
                "summary" => SubagentStreamKind.Summary,
                _ when J.Text(item, "tool_name") is not null => SubagentStreamKind.Tool,
                _ => SubagentStreamKind.Summary,
            };
            // "at" is preferred over "timestamp", and the value stays null when neither yields a
            // number.
            double? at = ActivityJson.Num(J.Get(item, "at")) ?? ActivityJson.Num(J.Get(item, "timestamp"));
            // Either error flag alone marks the step as an error.
            bool isError =
                ActivityJson.IsBool(J.Get(item, "is_error"), true) ||
                ActivityJson.IsBool(J.Get(item, "error"), true);
            steps.Add(new(label, kind, at, isError));
        }
        return steps;
    }

    /// <summary>
    /// Entries are gathered in this order: files_written, files_read, then the mixed "files" array.
    /// The first occurrence of a path and mode keeps its place in the list.
    /// </summary>
    private static List<HelperTailFile> ParseFiles(JsonNode? result)
    {
        List<HelperTailFile> files = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        void Add(string? path, bool written)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // The mode prefix lets the same path appear once as read and once as written. For
            // example, "a.cs" listed in files_written and again in files with written true
            // produces a single entry.
            string key = (written ? "W:" : "R:") + path.Trim();
            if (!seen.Add(key)) return;
            files.Add(new(path.Trim(), written));
        }
        foreach (string p in ActivityJson.Strings(J.Get(result, "files_written"))) Add(p, true);
        foreach (string p in ActivityJson.Strings(J.Get(result, "files_read"))) Add(p, false);
        if (J.Get(result, "files") is JsonArray a)
        {
            foreach (JsonNode? item in a)
            {
                if (item is null) continue;
                // A bare string inside "files" carries no mode, so it is recorded as a read.
                if (ActivityJson.StrOrNull(item) is { Length: > 0 } p) { Add(p, false); continue; }
                string? path = J.Text(item, "path") ?? J.Text(item, "file");
                // Any one of the three markers makes the entry a write; an object with none of
                // them is a read.
                bool written =
                    ActivityJson.IsBool(J.Get(item, "written"), true) ||
                    string.Equals(J.Text(item, "mode"), "write", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(J.Text(item, "action"), "wrote", StringComparison.OrdinalIgnoreCase);
                Add(path, written);
            }
        }
        return files;
    }
}
