using System.Security.Cryptography;
using System.Text;

namespace Taltedex.Core.BotPages;

/// <summary>One attempt's text, plus the hash of the server version it was based on.</summary>
public sealed record SoulDraft(string Text, string BaseHash)
{
    /// SHA-256 of the text as the editor's buffer holds it — a pure function of a `String`.
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}


/// <summary>The Instructions editor's unsaved drafts, one file per connection and profile.</summary>
public sealed class SoulDraftStore
{
    private const string Header = "hq-soul-draft base=";

    public SoulDraftStore(string directory) => Directory = directory;

    public string Directory { get; }

    /// Named for the connection and the profile — the bare profile name when it is already safe, a hash of the raw value when it is not — so a typed name cannot turn this one folder into an arbitrary file path.

    public static string FileName(string account, string profile)
    {
        // The first 16 hex characters of the account's hash (64 bits), so the raw account never
        // appears in the file name.
        var accountHash = SoulDraft.Hash(account)[..16];
        // char.IsLetterOrDigit also admits uppercase and non-ASCII letters; none of them is a path
        // separator.
        var safe = profile.Length is > 0 and <= 64 && profile.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
        var token = safe ? profile : SoulDraft.Hash(profile)[..16];
        return $"soul-draft-{accountHash}-{token}.txt";
    }

    public string PathFor(string account, string profile) => System.IO.Path.Combine(Directory, FileName(account, profile));

    /// The file's text — the header line, then the text exactly as typed, no trailing-newline normalisation, so a reopen's text is the text that was kept.

    public static string Encode(SoulDraft draft) => Header + draft.BaseHash + "\n" + draft.Text;

    /// Parses the file's text; a file that is not one — no header, no hash, no line end — is no draft.

    public static SoulDraft? Decode(string whole)
    {
        // Ordinal, so the header must match byte for byte.
        if (!whole.StartsWith(Header, StringComparison.Ordinal)) return null;
        var newline = whole.IndexOf('\n');
        if (newline < 0) return null;
        // Only the first newline ends the header; the text after it may hold any number of
        // newlines.
        var hash = whole[Header.Length..newline];
        // 64 is the hex length of a SHA-256; anything else is no draft.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) return null;
        return new SoulDraft(whole[(newline + 1)..], hash);
    }

    /// Overwrites the draft for this connection and profile, creating the folder first - every IO failure ignored, the pile being a convenience.

    public void Write(SoulDraft draft, string account, string profile)
    {
        try
        {
            // The folder is created first so the first draft on a fresh machine can be written.
            System.IO.Directory.CreateDirectory(Directory);
            var path = PathFor(account, profile);
            var temp = path + ".tmp";
            // The text is written to a sibling `.tmp` and moved over the old file, so a failed
            // write leaves the previous draft whole, not truncated.
            File.WriteAllText(temp, Encode(draft));
            File.Move(temp, path, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// This connection's and profile's draft if there is a decodable one — a missing, unreadable or undecodable file reads as none.

    public SoulDraft? Read(string account, string profile)
    {
        try
        {
            var path = PathFor(account, profile);
            // A file deleted between Exists and the read throws an IOException, which reads as no
            // draft.
            return File.Exists(path) ? Decode(File.ReadAllText(path)) : null;
        }
        catch (IOException) { return null; }
    }

    /// Removes the draft if it exists — IO failures ignored.

    public void Remove(string account, string profile)
    {
        try { File.Delete(PathFor(account, profile)); }
        catch (IOException) { }
    }

    /// Removes every draft this connection named.

    public void RemoveAll(string account)
    {
        // The same prefix FileName builds, trailing hyphen included; leftover `.tmp` files match
        // it as well and go with the drafts.
        var prefix = "soul-draft-" + SoulDraft.Hash(account)[..16] + "-";
        try
        {
            if (!System.IO.Directory.Exists(Directory)) return;
            foreach (var file in System.IO.Directory.GetFiles(Directory, prefix + "*")) File.Delete(file);
        }
        catch (IOException) { }
    }
}
