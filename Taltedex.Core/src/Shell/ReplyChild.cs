namespace Taltedex.Core.Shell;

/// The shell row-children the reply proofs read: what answers the reply shape
/// spells and what names has.
public sealed record ReplyChild(string Role, string Name, string Id,
    bool Local, bool Password, bool Interactive);
