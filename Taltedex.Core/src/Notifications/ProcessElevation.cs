namespace Taltedex.Core.Notifications;

/// <summary>
/// The process token's elevation type and integrity level, described for
/// logs and diagnostics.
/// </summary>
public sealed record ProcessElevation(int ElevationType, uint IntegrityRid)
{
    /// <summary>Process integrity RID where elevation begins.</summary>
    public const uint HighRid = 0x3000; // SECURITY_MANDATORY_HIGH_RID

    /// <summary>The process runs at High integrity or above.</summary>
    public bool Elevated => IntegrityRid >= HighRid;

    /// <summary>One line naming both halves, for a log and for a diagnostic.</summary>
    public string Describe() =>
        $"{TypeName(ElevationType)} ({ElevationType}), integrity {LevelName(IntegrityRid)} (0x{IntegrityRid:X4})";

    /// <summary>
    /// The label an open gate's row wears. Callers hold the same
    /// <see cref="ProcessElevation"/> the rest of the client does, so this is
    /// the single source for "why" — a second copy elsewhere is one rename
    /// away from reading another process's state than the one shown.
    /// </summary>
    public static string GapLabel(ProcessElevation? process) =>
        process is null ? "open gap (elevation unknown)"
        : process.Elevated ? "open gap (elevated process)"
        : "open gap (MSIX needed)";

    /// <summary>
    /// The diagnostic and the getter's <c>Warnings</c> both say this, so a
    /// third copy could only drift.
    /// </summary>
    public static string Unsupported(ProcessElevation? process) =>
        "AppNotificationManager.IsSupported() is false (" + (process?.Describe() ?? "token unreadable") + ")";

    /// <summary>
    /// The same evidence in a log. One helper, because the hand-off burst
    /// decision and the log that explains it must not re-read the token
    /// independently and disagree.
    /// </summary>
    public static string LogLine(ProcessElevation? process) =>
        process is null ? "process token: unreadable"
        : "process token: " + process.Describe() + "; elevated: " + (process.Elevated ? "yes" : "no");

    /// <summary>
    /// Values 1 to 3 are the token elevation types; any other value keeps its number in the text,
    /// so a log never loses it.
    /// </summary>
    static string TypeName(int type) => type switch
    {
        1 => "TokenElevationTypeDefault",
        2 => "TokenElevationTypeFull",
        3 => "TokenElevationTypeLimited",
        _ => $"TokenElevationType {type}",
    };

    /// <summary>
    /// Only exact RIDs get a name, and an in-between value prints as hex. Elevated begins at 0x3000
    /// ("High"), so MediumPlus (0x2100) is not elevated.
    /// </summary>
    static string LevelName(uint rid) => rid switch
    {
        0 => "Untrusted",
        0x1000 => "Low",
        0x2000 => "Medium",
        0x2100 => "MediumPlus",
        0x3000 => "High",
        0x4000 => "System",
        0x5000 => "ProtectedProcess",
        _ => $"0x{rid:X4}",
    };
}
