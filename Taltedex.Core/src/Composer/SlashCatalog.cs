namespace Taltedex.Core.Composer;

/// <summary>
/// One slash-command catalog entry. <see cref="Surface"/> says what happens when the command is
/// chosen; <see cref="Aliases"/> and <see cref="ArgumentMode"/> are optional.
/// </summary>
public sealed record SlashSpec(
    string Name,
    string Description,
    SlashSurface Surface,
    string[]? Aliases = null,
    bool Hidden = false,
    string? ArgumentMode = null
);

/// <summary>
/// What choosing a slash command does on the composer: a local action, a picker, a server RPC,
/// an exec command, or an unavailable placeholder. <see cref="Exec"/> carries no spawn tokens.
/// </summary>
public abstract record SlashSurface
{
    /// <summary>Dispatches a renderer-owned LOCAL handler; no server round trip.</summary>
    public sealed record Action(string Name) : SlashSurface;

    /// <summary>Opens the named renderer picker.</summary>
    public sealed record Picker(string Name) : SlashSurface;

    /// <summary>Calls the server RPC method.</summary>
    public sealed record Rpc(string Method) : SlashSurface;

    /// <summary>Spawns a discovered exec command.</summary>
    public sealed record Exec : SlashSurface;

    /// <summary>Surfaced design or feature flag that is off, never hidden.</summary>
    public sealed record Unavailable(string Reason) : SlashSurface;
}

/// <summary>
/// One command row in a command list; <see cref="Skill"/> marks rows that come from a skill.
/// </summary>
public sealed record CommandRow(string Command, string Description, bool Skill);

/// <summary>
/// A grouped slash-command list.
/// </summary>
public sealed record CommandSection(string Title, IReadOnlyList<CommandRow> Rows);

/// <summary>
/// The copy for a confirm modal shown before a pick is applied.
/// </summary>
public sealed record PickConfirmation(string Title, string Message, string Button);
