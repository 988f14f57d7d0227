using System.Text.Json.Nodes;

namespace Taltedex.Core.Questions;

/// <summary>
/// What a prompt sheet of a given <see cref="PromptKind"/> says, and how to turn its fields
/// into the answer.
///
/// Pure mapping: no UI types, so a test can assert the table without standing up a toolkit.
/// </summary>
/// <param name="Title">Window title.</param>
/// <param name="Text">The sentence under the title.</param>
/// <param name="Command">The command the bot named; null when it named none.</param>
/// <param name="CommandMissing">The line a sudo prompt says instead of the command when the
/// bot sent none. Null otherwise.</param>
/// <param name="Key">The environment-variable name (secret prompts only).</param>
/// <param name="Fields">In display order.</param>
/// <param name="Primary">Primary button.</param>
/// <param name="Decline">Decline button.</param>
/// <param name="Chip">Short summary line for the request.</param>
public sealed record PromptSheetCopy(
    string Title,
    string Text,
    string? Command,
    string? CommandMissing,
    string? Key,
    IReadOnlyList<PromptField> Fields,
    string Primary,
    string Decline,
    string Chip)
{
    /// <summary>Where the secret actually lands.</summary>
    public const string HostPhrase = "the computer running Taltedex";

    /// <param name="botName">The user's name for their bot. When present it replaces "the bot"
    /// in the sentences that say what receives the secret. Null or blank keeps the generic
    /// wording.</param>
    public static PromptSheetCopy Make(ValuePrompt prompt, string? botName = null)
    {
        var p = prompt.Params;

        // What receives the secret.
        var who = botName?.Trim();
        // There are three forms because the name fills different slots: mid-sentence, sentence
        // start, and a title-case window title. A given name is used unchanged in all three. Only
        // the generic wording changes case.
        string receiver = (who is { Length: > 0 } name) ? name : "the bot";
        string receiverSent = (who is { Length: > 0 } name2) ? name2 : "The bot";
        string me = who is { Length: > 0 } name3 ? name3 : "Your Bot";

        // A parameter that is blank or only whitespace is treated as absent, so the ?? fallbacks
        // below also cover blank values. Present values come back trimmed.
        string? S(string k)
        {
            var v = J.Str(p, k)?.Trim();
            return v is { Length: > 0 } ? v : null;
        }

        // An unrecognised kind gets empty wording and no fields. Answer then takes its
        // single-field path.
        return prompt.Kind switch
        {
            PromptKind.Sudo => new(
                Title: "Administrator Password",
                Text: $"Your password is sent to {receiver} to run this, and kept for this session.",
                Command: S("command"),
                CommandMissing: S("command") is null
                    ? $"{receiverSent} didn’t say which command. Choose Don’t Send if you can’t check it in the conversation."
                    : null,
                Key: null,
                Fields: [new PromptField(PromptFieldKind.Secure, "sudo password")],
                Primary: "Send",
                Decline: "Don’t Send",
                Chip: "Password requested"),

            PromptKind.Secret => new(
                Title: $"{me} Needs a Key",
                Text: S("prompt") ?? $"{receiverSent} needs a key to continue.",
                Command: null,
                CommandMissing: null,
                Key: S("env_var"),
                Fields: [new PromptField(PromptFieldKind.Secure, S("env_var") ?? "secret value")],
                Primary: "Send",
                Decline: "Don’t Send",
                Chip: S("env_var") is { } chipKey ? chipKey + " requested" : "Secret requested"),

            PromptKind.VaultUnlock => new(
                Title: "Unlock " + (S("display_name") ?? S("backend") ?? "Password Manager"),
                Text: $"{receiverSent} wants to sign into a site with a login saved in " +
                    $"{(S("display_name") ?? S("backend") ?? "your password manager")}. " +
                    $"Enter your master password to unlock it for this session — it goes straight to " +
                    $"{S("display_name") ?? S("backend") ?? "your password manager"} on {HostPhrase} and is " +
                    $"never stored or shown to {receiver}.",
                Command: null, CommandMissing: null, Key: null,
                Fields: [new PromptField(PromptFieldKind.Secure, "Master password")],
                Primary: "Unlock",
                Decline: "Keep Locked",
                Chip: (S("display_name") ?? S("backend")) is { } unlockName ? "Unlock " + unlockName : "Unlock password manager"),

            PromptKind.VaultSaveLogin => new(
                Title: "Save Your " + (SiteHost(S("site") ?? S("origin")) ?? "Site") + " Login?",
                Text: $"{receiverSent} reached a sign-in page at {S("origin") ?? SiteHost(S("site") ?? S("origin")) ?? "this site"} and has no login for it. Enter it once here; it is encrypted on {HostPhrase} and filled into the page without {receiver} ever seeing the password.",
                Command: null, CommandMissing: null, Key: null,
                Fields: [
                    new PromptField(PromptFieldKind.Username, "you@example.com", "Email or username"),
                    new PromptField(PromptFieldKind.Password, "Password", "Password")],
                Primary: "Save and Sign In",
                Decline: "Don’t Save",
                Chip: SiteHost(S("site") ?? S("origin")) is { } loginSite ? "Save login for " + loginSite + "?" : "Save login?"),

            PromptKind.VaultCode => new(
                Title: "Verification Code for " + (S("site") ?? "This Site"),
                Text: (S("site") ?? "The site") + $" is asking for a one-time code (text message, email or authenticator app). Enter it here and it’s typed into the page; {receiver} never sees it.",
                Command: null, CommandMissing: null, Key: null,
                Fields: [new PromptField(PromptFieldKind.Code, "123 456", "Code")],
                Primary: "Enter Code",
                Decline: "Skip",
                Chip: S("site") is { } codeSite ? "Code for " + codeSite + " requested" : "Code requested"),

            _ => new("", "", null, null, null, [], "", "", ""),
        };
    }

    /// <summary>The answer to send back for the sheet's fields, in field order, or null when they
    /// don't amount to one (a required field left blank).
    ///
    /// Per-kind joining: a login is a single JSON-encoded credential, a code is one field with
    /// its separators stripped, a secret is the raw value.</summary>
    public static string? Answer(PromptKind kind, IReadOnlyList<string> values)
    {
        // Values are matched by position to the fields Make built. Entries past the end of the
        // list count as empty strings.
        switch (kind)
        {
            case PromptKind.VaultSaveLogin:
                {
                    // The user/email field goes under `identifier`.
                    // JsonObject, not string interpolation: a password is free text, and an
                    // apostrophe or backslash must be escaped. JsonObject escapes it.
                    var username = values.ElementAtOrDefault(0)?.Trim() ?? "";
                    // The password is not trimmed, because leading or trailing spaces may be part
                    // of it. The username is trimmed, so one typed as only spaces counts as blank.
                    var password = values.ElementAtOrDefault(1) ?? "";
                    // Both fields are required. If either is empty, there is no answer at all,
                    // never a half-filled credential.
                    return username.Length == 0 || password.Length == 0
                        ? null
                        : new JsonObject { ["identifier"] = username, ["password"] = password }.ToJsonString();
                }

            case PromptKind.VaultCode:
                {
                    // Codes group with separators when shown ("123 456", "698-522") — strip the
                    // separators, keep what's left.
                    var code = new string((values.ElementAtOrDefault(0) ?? "").Where(c => c != ' ' && c != '-' && !char.IsWhiteSpace(c)).ToArray());
                    // Input made only of separators counts as blank, so no answer is sent.
                    return code.Length == 0 ? null : code;
                }

            default:
                // Sudo / Secret / VaultUnlock are single-field.
                var value = values.ElementAtOrDefault(0) ?? "";
                // Not trimmed, so a value of only spaces is sent as typed. Only an empty or absent
                // value yields null.
                return value.Length == 0 ? null : value;
        }
    }

    /// <summary>"www.example.com" -> "example.com". The sheet copy needs a human noun for the
    /// page being signed into.</summary>
    private static string? SiteHost(string? site)
    {
        // A null site stays null, so the callers' ?? chains fall through to their generic noun.
        if (site is null)
        {
            return null;
        }
        return site.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? site[4..] : site;
    }
}
