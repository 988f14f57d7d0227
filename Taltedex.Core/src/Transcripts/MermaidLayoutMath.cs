/*
 * Assigns every node of a flow diagram a column number, putting each node one column past its
 * furthest predecessor. It first merges listed nodes with any node named only in an edge, and
 * builds adjacency lists without self-loops. A depth-first pass then marks the edges that close
 * cycles. A topological pass over the remaining edges computes the longest path from any source.
 * Every node in the input appears in the result.
 */
namespace Taltedex.Core.Transcripts;

/// <summary>
/// Pure layout math for the Mermaid flow renderer: longest-path ranking via
/// Kahn's algorithm. No Avalonia / I/O dependencies so it's unit-testable in
/// isolation. Back-edges (the cycle-closing edges taltedex's agent flow stages
/// routinely carry) are broken with an iterative DFS first — without that,
/// Kahn would silently drop every node on the cycle.
/// </summary>
public static class MermaidLayoutMath
{
    /// <summary>
    /// Assigns each node a rank (column index in a left-to-right flowchart):
    /// rank(u) = max(rank(p)) + 1 over incoming edges, rank(source) = 0.
    /// </summary>
    public static Dictionary<string, int> FlowRanks(
        IReadOnlyList<string> nodes, IReadOnlyList<(string From, string To)> edges)
    {
        // Keeps the caller's node order, then appends nodes that only edges name, so those still
        // get a rank and traversal order stays stable.
        var known = new HashSet<string>(nodes, StringComparer.Ordinal);
        var all = new List<string>(nodes);
        foreach (var (from, to) in edges)
        {
            if (known.Add(from)) all.Add(from);
            if (known.Add(to)) all.Add(to);
        }

        var outgoing = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var indeg = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (from, to) in edges)
        {
            // Self-loops never enter outgoing or indeg, so a node whose only incoming edge is
            // itself stays a root at column 0.
            if (from == to) continue; // self-loop is a back-edge already
            if (!outgoing.TryGetValue(from, out var list)) outgoing[from] = list = new List<string>();
            list.Add(to);
            indeg[to] = indeg.GetValueOrDefault(to) + 1;
        }

        // --- Break cycles: DFS, mark back edges, compute a longest path on
        //     the resulting DAG via Kahn.
        var state = new Dictionary<string, byte>(StringComparer.Ordinal);
        // In state, a missing entry means unvisited, 1 means on the current DFS path and 2 means
        // finished; an edge into a node in state 1 closes a cycle and is recorded here.
        var back = new HashSet<(string From, string To)>();
        foreach (var n in all)
            if (indeg.GetValueOrDefault(n) == 0) Dfs(n);
        // For A→B, B→C, C→A no node has in-degree zero, so this loop starts at A, and C→A becomes
        // the back edge, giving A=0, B=1, C=2.
        foreach (var n in all) Dfs(n); // handle nodes not reachable from a zero-indeg root

        // --- Kahn on the back-edge-free graph. A node's rank is the longest
        //     path from any source, computed as a forward pass over the topo
        //     order: rank[u] = max(rank[p] + 1) over incoming edges.
        var dagOut = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var dagIn = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (from, list) in outgoing)
            foreach (var to in list)
                if (!back.Contains((from, to)))
                {
                    if (!dagOut.TryGetValue(from, out var l)) dagOut[from] = l = new List<string>();
                    l.Add(to);
                    dagIn[to] = dagIn.GetValueOrDefault(to) + 1;
                }

        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        var queue = new List<string>();
        foreach (var n in all)
            if (dagIn.GetValueOrDefault(n) == 0)
            {
                queue.Add(n);
                rank[n] = 0;
            }

        var i = 0;
        while (i < queue.Count)
        {
            var u = queue[i++];
            if (!dagOut.TryGetValue(u, out var targets)) continue;
            var ru = rank.GetValueOrDefault(u);
            foreach (var v in targets)
            {
                // With A→B, A→C and C→B, B is first set to 1 and later raised to 2.
                rank[v] = Math.Max(rank.GetValueOrDefault(v), ru + 1);
                // v is queued only after all its kept in-edges are processed, so its rank is final
                // before it propagates.
                var left = dagIn.GetValueOrDefault(v, 1) - 1;
                dagIn[v] = left;
                if (left == 0) queue.Add(v);
            }
        }

        // Any node still unranked falls back to column 0.
        foreach (var n in all) rank.TryAdd(n, 0);
        return rank;

        void Dfs(string root)
        {
            if (state.ContainsKey(root)) return;
            // Each stack entry holds a node and its next child index, so traversal depth is not
            // limited by the call stack.
            var stack = new List<(string, int)> { (root, 0) };
            state[root] = 1;
            while (stack.Count > 0)
            {
                var (node, next) = stack[^1];
                var children = outgoing.TryGetValue(node, out var list) ? list : null;
                if (children is not null && next < children.Count)
                {
                    // Advancing the index before pushing the child lets the parent resume at its
                    // next sibling.
                    stack[^1] = (node, next + 1);
                    var child = children[next];
                    if (!state.TryGetValue(child, out var s))
                    {
                        state[child] = 1;
                        stack.Add((child, 0));
                    }
                    else if (s == 1) back.Add((node, child));
                }
                else
                {
                    // Edges reaching a finished node later are not cycles and stay in the ranking
                    // graph.
                    state[node] = 2;
                    stack.RemoveAt(stack.Count - 1);
                }
            }
        }
    }
}
