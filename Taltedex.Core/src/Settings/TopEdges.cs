/*
 * Converts TopEdge values to stored strings and back; unrecognized strings parse to null.
 */
namespace Taltedex.Core.Settings;

public static class TopEdges
{
    /// <summary>
    /// Any value other than Soft is stored as "hard".
    /// </summary>
    public static string Raw(this TopEdge e) => e != TopEdge.Soft ? "hard" : "soft";

    public static TopEdge? Parse(string raw) => raw switch
    {
        "soft" => TopEdge.Soft,
        "hard" => TopEdge.Hard,
        _ => null,
    };
}
