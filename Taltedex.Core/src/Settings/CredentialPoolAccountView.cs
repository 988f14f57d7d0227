namespace Taltedex.Core.Settings;

/// <summary>
/// One pooled account's card: its name, kind badge, one-line detail, tone,
/// the fraction of its tightest usage window still left, and whether it is
/// the account used first.
/// </summary>
public sealed record CredentialPoolAccountView(
    CredentialPoolEntry Entry,
    string DisplayName,
    string KindBadge,
    string DetailLine,
    CredentialPoolAccountTone Tone,
    double? LeftFraction,
    bool IsPrimary);
