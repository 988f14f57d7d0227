/*
 * Reads the text of a ```mermaid fence into a MermaidDiagram. The first statement names the kind:
 * flowchart/graph, sequenceDiagram, stateDiagram(-v2) and pie are read into their structures;
 * any other kind, or a structured one in which nothing could be read, is kept as Generic lines.
 * Comments (%%) and blank lines are dropped; an empty fence gives null.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Parse normalises the fence into trimmed, non-comment lines, separates the header statement from
/// the body, and hands the body to the reader chosen by the header's first word. Each reader builds
/// its own local collections, with no state shared between calls, and returns null when it reads
/// nothing. Parse then falls back to a Generic kind that keeps the raw word and the body lines.
/// Flowchart and State share MermaidFlowNode and MermaidFlowEdge, so both produce nodes in
/// first-mention order plus an edge list.
/// </summary>
public static class MermaidParser
{
    /// <summary>Whether a fence's language word names a Mermaid block.</summary>
    public static bool IsMermaidLanguage(string? language) =>
        string.Equals(language?.Trim(), "mermaid", StringComparison.OrdinalIgnoreCase);

    public static MermaidDiagram? Parse(string source)
    {
        var lines = source.Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("%%", StringComparison.Ordinal))
            .ToList();
        if (lines.Count == 0) return null;
        var header = lines[0];
        var body = lines.Skip(1).ToList();
        // "graph TD; A-->B" keeps its first statements on the header line.
        if (header.IndexOf(';') is var semi and > 0)
        {
            // The remainder goes in untrimmed and may hold several statements; Flowchart splits on
            // ';' and trims each one. A ';' at index 0 is not treated as a split point.
            body.Insert(0, header[(semi + 1)..]);
            header = header[..semi].Trim();
        }
        // Generic keeps this word in its original case, while the switch below compares it
        // lower-cased, so "sequenceDiagram" and "SEQUENCEDIAGRAM" both match.
        var word = header.Split(' ', 2)[0];
        MermaidKind? kind = word.ToLowerInvariant() switch
        {
            "flowchart" or "graph" => Flowchart(header, body),
            "sequencediagram" => Sequence(body),
            "statediagram" or "statediagram-v2" => State(body),
            "pie" => Pie(header, body),
            _ => null,
        };
        return new MermaidDiagram(source, kind ?? new MermaidKind.Generic(word, body));
    }

    // ---- flowchart ----------------------------------------------------------------------------

    // An id, then optionally its shape and label: ((( ))), (( )), ([ ]), [( )], [[ ]], {{ }}, ( ), { }, [ ], > ].
    static readonly Regex NodeRx = new(
        @"^\s*([\p{L}\p{N}_]+)\s*(\(\(\((?<c>.*?)\)\)\)|\(\((?<c>.*?)\)\)|\(\[(?<s>.*?)\]\)|\[\((?<y>.*?)\)\]|\[\[(?<r>.*?)\]\]|\{\{(?<h>.*?)\}\}|\((?<o>.*?)\)|\{(?<d>.*?)\}|\[(?<r>.*?)\]|>(?<r>.*?)\])?",
        RegexOptions.Compiled);

    // A link: "-- text -->" forms first, then the plain arrows, each with an optional |label|.
    static readonly Regex LinkRx = new(
        @"^\s*(?:(?<op>--|==|-\.)\s+(?<t>[^|]+?)\s+(?<end>-{2,}[>xo]?|={2,}[>xo]?|\.-+[>xo]?)|(?<op><?(?:-{2,}[>xo]?|={2,}[>xo]?|-\.+-[>xo]?|~~~)))\s*(?:\|(?<l>[^|]*)\|)?",
        RegexOptions.Compiled);

    static readonly Regex SubgraphRx = new(@"^subgraph\s+([\p{L}\p{N}_\-]+)\s*(?:\[(.*)\])?\s*(.*)$", RegexOptions.Compiled);

    static MermaidKind? Flowchart(string header, List<string> body)
    {
        var parts = header.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A missing or unknown second word, "TB" included, falls to TopDown.
        var direction = (parts.Length > 1 ? parts[1].ToUpperInvariant() : "TD") switch
        {
            "BT" => MermaidDirection.BottomUp,
            "LR" => MermaidDirection.LeftRight,
            "RL" => MermaidDirection.RightLeft,
            _ => MermaidDirection.TopDown,
        };
        // Nodes are keyed by id, and order keeps first-mention order for the result. The open
        // stack holds the ids of the subgraphs still open, innermost on top.
        var nodes = new Dictionary<string, MermaidFlowNode>();
        var order = new List<string>();
        var edges = new List<MermaidFlowEdge>();
        var subgraphs = new List<MermaidFlowSubgraph>();
        var open = new Stack<string>();

        MermaidFlowNode Node(Match m)
        {
            var id = m.Groups[1].Value;
            string? label = null;
            var shape = MermaidNodeShape.Rect;
            // The regex reuses group names: ((( ))) and (( )) both fill "c", and [[ ]], [ ] and >
            // ] all fill "r". The first group that succeeded decides the shape.
            foreach (var (group, kind) in new[] { ("c", MermaidNodeShape.Circle), ("s", MermaidNodeShape.Stadium),
                ("y", MermaidNodeShape.Cylinder), ("h", MermaidNodeShape.Hexagon), ("o", MermaidNodeShape.Rounded),
                ("d", MermaidNodeShape.Diamond), ("r", MermaidNodeShape.Rect) })
                if (m.Groups[group].Success) { label = Label(m.Groups[group].Value); shape = kind; break; }
            if (nodes.TryGetValue(id, out var known))
            {
                // A later mention with a shape gives the node its label; a bare one changes nothing.
                if (label is null) return known;
                return nodes[id] = known with { Label = label, Shape = shape };
            }
            order.Add(id);
            // A node's subgraph is fixed at its first mention; a later mention inside another
            // subgraph does not move it.
            return nodes[id] = new MermaidFlowNode(id, label ?? id, shape, open.Count > 0 ? open.Peek() : null);
        }

        foreach (var statement in body.SelectMany(l => l.Split(';')).Select(s => s.Trim()).Where(s => s.Length > 0))
        {
            if (SubgraphRx.Match(statement) is { Success: true } sub)
            {
                // The title comes from the bracketed part, else from the text after the id, else
                // it is the id itself.
                var title = sub.Groups[2].Success ? sub.Groups[2].Value : sub.Groups[3].Value;
                subgraphs.Add(new MermaidFlowSubgraph(sub.Groups[1].Value, Label(title.Length > 0 ? title : sub.Groups[1].Value)));
                open.Push(sub.Groups[1].Value);
                continue;
            }
            // An "end" with no open subgraph is ignored rather than failing.
            if (statement == "end") { if (open.Count > 0) open.Pop(); continue; }
            if (Regex.IsMatch(statement, @"^(classDef|class|style|linkStyle|click|direction)\b")) continue;

            var rest = statement;
            var first = NodeRx.Match(rest);
            if (!first.Success) continue;
            // A chain such as "A --> B --> C" is read left to right. It yields the edges A→B and
            // B→C because each target becomes the next source.
            var from = Node(first);
            rest = rest[first.Length..];
            while (LinkRx.Match(rest) is { Success: true } link)
            {
                rest = rest[link.Length..];
                var next = NodeRx.Match(rest);
                // A link with no node after it ends the chain, and that link is dropped.
                if (!next.Success) break;
                var to = Node(next);
                rest = rest[next.Length..];
                var op = link.Groups["op"].Value + link.Groups["end"].Value;
                // The style is read from the joined operator. "==>" is Thick, "-.->" or "-. x .->"
                // is Dashed, "~~~" is Open, and "-- x -->", which joins to "---->", is Solid.
                var style = op.Contains('=') ? MermaidEdgeStyle.Thick : op.Contains('.') ? MermaidEdgeStyle.Dashed
                    : op == "~~~" ? MermaidEdgeStyle.Open : MermaidEdgeStyle.Solid;
                var text = link.Groups["l"].Success ? link.Groups["l"].Value : link.Groups["t"].Success ? link.Groups["t"].Value : null;
                edges.Add(new MermaidFlowEdge(from.Id, to.Id, string.IsNullOrWhiteSpace(text) ? null : Label(text),
                    style, op.EndsWith('>') || op.EndsWith('x') || op.EndsWith('o')));
                from = to;
            }
        }
        // No nodes at all sends the fence to the Generic fallback in Parse.
        return nodes.Count == 0 ? null
            : new MermaidKind.Flowchart(direction, order.Select(id => nodes[id]).ToList(), edges, subgraphs);
    }

    static string Label(string raw)
    {
        var text = raw.Trim();
        // Only one enclosing pair of quotes is stripped. For example, "\"a<br/>b\"" becomes "a", a
        // newline, and "b".
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"') text = text[1..^1];
        return Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase).Trim();
    }

    // ---- sequence -----------------------------------------------------------------------------

    static readonly Regex MessageRx = new(@"^(.+?)\s*(-->>|->>|--x|-x|--\)|-\)|-->|->)\s*[+-]?\s*(.+?)\s*:\s*(.*)$", RegexOptions.Compiled);
    static readonly Regex ParticipantRx = new(@"^(?:participant|actor)\s+(.+?)(?:\s+as\s+(.+))?$", RegexOptions.Compiled);

    static MermaidKind? Sequence(List<string> body)
    {
        // Names maps each id to its display name, and participants lists those display names in
        // first-seen order. Messages store display names, not ids.
        var names = new Dictionary<string, string>();
        var participants = new List<string>();
        var messages = new List<MermaidSequenceMessage>();
        string Name(string id)
        {
            id = id.Trim();
            if (!names.TryGetValue(id, out var name)) { names[id] = name = id; participants.Add(name); }
            return name;
        }
        foreach (var line in body)
        {
            if (ParticipantRx.Match(line) is { Success: true } p)
            {
                var id = p.Groups[1].Value.Trim();
                var name = p.Groups[2].Success ? p.Groups[2].Value.Trim() : id;
                // An alias declared after the id was already used in a message is ignored, because
                // the id is already mapped to itself.
                if (!names.ContainsKey(id)) { names[id] = name; participants.Add(name); }
                continue;
            }
            // The arrow alternatives are tried longest first so "-->>" is not read as "->". The
            // lazy sender group keeps the sender short, and a +/- activation mark before the
            // receiver is dropped.
            if (MessageRx.Match(line) is not { Success: true } m) continue;
            var arrow = m.Groups[2].Value;
            // The first flag is true for arrows starting "--". The second flag is true for every
            // arrow except those ending ">>".
            messages.Add(new MermaidSequenceMessage(Name(m.Groups[1].Value), Name(m.Groups[3].Value), m.Groups[4].Value.Trim(),
                arrow.StartsWith("--", StringComparison.Ordinal), !arrow.EndsWith(">>", StringComparison.Ordinal)));
        }
        return participants.Count == 0 ? null : new MermaidKind.Sequence(participants, messages);
    }

    // ---- state --------------------------------------------------------------------------------

    static readonly Regex TransitionRx = new(@"^(\[\*\]|[\p{L}\p{N}_]+)\s*-->\s*(\[\*\]|[\p{L}\p{N}_]+)\s*(?::\s*(.*))?$", RegexOptions.Compiled);
    static readonly Regex StateNameRx = new(@"^state\s+""(.+)""\s+as\s+([\p{L}\p{N}_]+)", RegexOptions.Compiled);
    static readonly Regex StateNoteRx = new(@"^([\p{L}\p{N}_]+)\s*:\s*(.+)$", RegexOptions.Compiled);

    static MermaidKind? State(List<string> body)
    {
        var nodes = new Dictionary<string, MermaidFlowNode>();
        var order = new List<string>();
        var edges = new List<MermaidFlowEdge>();
        // Both [*] endpoints are named "[*]", so the side decides the key. "[*] --> A" makes
        // "[*]start", and "A --> [*]" makes "[*]end".
        string Node(string id, bool from)
        {
            // The start and end pseudo-states are separate small circles.
            var (key, label, shape) = id == "[*]"
                ? (from ? "[*]start" : "[*]end", from ? "Start" : "End", MermaidNodeShape.Circle)
                : (id, id, MermaidNodeShape.Rounded);
            if (!nodes.ContainsKey(key)) { nodes[key] = new MermaidFlowNode(key, label, shape); order.Add(key); }
            return key;
        }
        foreach (var line in body)
        {
            // Transitions are tested first, so "A --> B : go" becomes a labelled edge and never a
            // note on A.
            if (TransitionRx.Match(line) is { Success: true } t)
            {
                var label = t.Groups[3].Success && t.Groups[3].Value.Trim().Length > 0 ? t.Groups[3].Value.Trim() : null;
                edges.Add(new MermaidFlowEdge(Node(t.Groups[1].Value, true), Node(t.Groups[2].Value, false), label,
                    MermaidEdgeStyle.Solid, true));
            }
            else if (StateNameRx.Match(line) is { Success: true } named)
            {
                var id = Node(named.Groups[2].Value, false);
                // "state \"Long name\" as S1" creates S1 if it is new and replaces its label.
                nodes[id] = nodes[id] with { Label = named.Groups[1].Value };
            }
            else if (StateNoteRx.Match(line) is { Success: true } note)
            {
                var id = Node(note.Groups[1].Value, false);
                // A note rebuilds the label from the id each time, so a later note on the same
                // state replaces an earlier one. It also replaces a label set by a "state … as"
                // line.
                nodes[id] = nodes[id] with { Label = id + "\n" + note.Groups[2].Value.Trim() };
            }
        }
        return nodes.Count == 0 ? null : new MermaidKind.State(order.Select(id => nodes[id]).ToList(), edges);
    }

    // ---- pie ----------------------------------------------------------------------------------

    static readonly Regex SliceRx = new(@"^""(.*)""\s*:\s*([-+]?[0-9]*\.?[0-9]+)$", RegexOptions.Compiled);

    static MermaidKind? Pie(string header, List<string> body)
    {
        // The header's first word was "pie", so dropping three characters leaves the options. For
        // "pie showData title Pets", showData is set and the title is "Pets".
        var rest = header[3..].Trim();
        var showData = false;
        string? title = null;
        if (rest.StartsWith("showData", StringComparison.Ordinal)) { showData = true; rest = rest[8..].Trim(); }
        if (rest.StartsWith("title", StringComparison.Ordinal)) title = rest[5..].Trim();
        var slices = new List<MermaidPieSlice>();
        foreach (var line in body)
        {
            // A title line in the body overrides the header's title, and the last such line wins.
            if (line.StartsWith("title", StringComparison.Ordinal)) title = line[5..].Trim();
            else if (line == "showData") showData = true;
            else if (SliceRx.Match(line) is { Success: true } s)
                slices.Add(new MermaidPieSlice(s.Groups[1].Value, double.Parse(s.Groups[2].Value, CultureInfo.InvariantCulture)));
        }
        // A title that ends up empty is stored as null.
        return slices.Count == 0 ? null : new MermaidKind.Pie(string.IsNullOrEmpty(title) ? null : title, showData, slices);
    }
}
