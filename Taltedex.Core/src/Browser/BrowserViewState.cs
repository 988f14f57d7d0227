/*
 * Holds immutable snapshots of a browser view (tabs, selected tab, control state, field focus,
 * optional page dialog) and of a captured JPEG frame, plus a parser for dialog kind strings.
 * Records carrying lists or byte arrays override equality to compare contents, and hash only
 * collection lengths so hashes stay consistent with that equality.
 */
#nullable enable
#pragma warning disable 8618

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taltedex.Core.Browser;

public sealed record BrowserPageFields(
    BrowserFieldKind? Under,
    BrowserFieldKind? Focus
);

public static class BrowserPageDialogKinds {
    /// <summary>
    /// A null or unrecognized string yields null rather than throwing, so callers must handle an
    /// unknown kind.
    /// </summary>
    public static BrowserPageDialogKind? Parse(string? raw) {
        switch (raw) {
            case "alert": return BrowserPageDialogKind.Alert;
            case "confirm": return BrowserPageDialogKind.Confirm;
            case "prompt": return BrowserPageDialogKind.Prompt;
            case "leave": return BrowserPageDialogKind.Leave;
            case "accounts": return BrowserPageDialogKind.Accounts;
            case "signin": return BrowserPageDialogKind.Signin;
            case "signin_error": return BrowserPageDialogKind.SigninError;
            default: return null;
        }
    }
}

public sealed record BrowserDialogAccount(
    string Name,
    string Email
);

public sealed record BrowserPageDialog(
    int Id,
    BrowserPageDialogKind Kind,
    string Site,
    string Message,
    string DefaultText,
    string Title,
    System.Collections.Generic.IReadOnlyList<BrowserDialogAccount> Accounts
) {
    /// <summary>
    /// Default record equality would compare Accounts by reference; SequenceEqual compares each
    /// account record by value instead.
    /// </summary>
    public bool Equals(BrowserPageDialog? other) =>
        other is not null
        && Id == other.Id
        && Kind == other.Kind
        && Site == other.Site
        && Message == other.Message
        && DefaultText == other.DefaultText
        && Title == other.Title
        && Accounts.SequenceEqual(other.Accounts);

    /// <summary>
    /// Hashing Accounts.Count instead of the list keeps equal dialogs with separate list instances
    /// hashing alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Kind, Site, Message, DefaultText, Title, Accounts.Count);
}

public sealed record BrowserViewState(
    System.Collections.Generic.IReadOnlyList<BrowserTab> Tabs,
    string Tab,
    bool Follow,
    BrowserControlState Control,
    string Ask,
    BrowserPageFields Field,
    BrowserPageDialog? Dialog = null
) {
    /// <summary>
    /// Yields null when Tab matches no tab id; being derived from Tabs and Tab, it is left out of
    /// JSON.
    /// </summary>
    [JsonIgnore]
    public BrowserTab? CurrentTab => Tabs.FirstOrDefault(t => t.Id == Tab);

    public bool Equals(BrowserViewState? other) =>
        other is not null
        && Tabs.SequenceEqual(other.Tabs)
        && Tab == other.Tab
        && Follow == other.Follow
        && Control == other.Control
        && Ask == other.Ask
        && Field == other.Field
        && Dialog == other.Dialog;

    public override int GetHashCode() =>
        HashCode.Combine(Tabs.Count, Tab, Follow, Control, Ask, Field, Dialog);
}

public sealed record BrowserFrame(
    int Seq,
    string Tab,
    int? Epoch,
    double Width,
    double Height,
    byte[] Jpeg
) {
    public bool Equals(BrowserFrame? other) =>
        other is not null
        && Seq == other.Seq
        && Tab == other.Tab
        && Epoch == other.Epoch
        && Width.Equals(other.Width)
        && Height.Equals(other.Height)
        && Jpeg.AsSpan().SequenceEqual(other.Jpeg);

    public override int GetHashCode() =>
        HashCode.Combine(Seq, Tab, Epoch, Width, Height, Jpeg.Length);
}
