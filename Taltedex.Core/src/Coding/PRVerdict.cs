/*
 * Turns a PR's check status and diff size into one of four verdict cases, each rendered as display
 * words, spoken words and a tone. From chooses the case: a Failed, Running or Passed check state
 * decides it ahead of size, size alone yields SizeOnly, and with neither it returns null.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Coding;

public abstract record PRVerdict
{
    public sealed record Passed(SessionPRSize? DiffSize = null) : PRVerdict;
    public sealed record Failing(int Count) : PRVerdict;
    public sealed record Running : PRVerdict;
    public sealed record SizeOnly(SessionPRSize DiffSize) : PRVerdict;

    /// <summary>
    /// A Passed verdict that carries a size displays only the formatted delta, while Spoken still
    /// leads with "Checks passed".
    /// </summary>
    public string Words => this switch
    {
        Failing f => f.Count == 1 ? "1 check failing" : $"{f.Count} checks failing",
        Running => "checks running",
        Passed p when p.DiffSize is not null => p.DiffSize.FormattedDelta,
        Passed => "checks passed",
        SizeOnly s => s.DiffSize.FormattedDelta,
        _ => "",
    };

    public string Spoken => this switch
    {
        Failing f => f.Count == 1 ? "1 check failing" : $"{f.Count} checks failing",
        Running => "Checks running",
        Passed p when p.DiffSize is not null => $"Checks passed, {p.DiffSize.SpokenDelta}",
        Passed => "Checks passed",
        SizeOnly s => s.DiffSize.SpokenDelta,
        _ => "",
    };

    /// <summary>
    /// SizeOnly lands on Neutral.
    /// </summary>
    public PRVerdictTone Tone => this switch
    {
        Failing => PRVerdictTone.Critical,
        Running => PRVerdictTone.Active,
        Passed => PRVerdictTone.Positive,
        _ => PRVerdictTone.Neutral,
    };

    public static PRVerdict? From(SessionPRChecks? checks, SessionPRSize? size)
    {
        // A Failed state whose Failed count is zero still reports one failing check, so the text
        // never reads "0 checks failing".
        if (checks is not null)
            return checks.State switch
            {
                SessionPRCheckState.Failed => new Failing(System.Math.Max(1, checks.Failed)),
                SessionPRCheckState.Running => new Running(),
                SessionPRCheckState.Passed => new Passed(size),
                _ => size is not null ? new SizeOnly(size) : null,
            };
        return size is not null ? new SizeOnly(size) : null;
    }

    public static PRVerdict? From(SessionPRStatus status) => From(status.Checks, status.Size);
    public static PRVerdict? From(SessionPRItem item) => From(item.Checks, item.Size);
}
