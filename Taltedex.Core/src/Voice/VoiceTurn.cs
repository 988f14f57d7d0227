using System.Collections.Generic;

namespace Taltedex.Core.Voice;

public sealed record TalkIntroRow(string Glyph, string Title, string Detail);

// TalkIntroModel — the Let's-talk intro card's copy, as pure data so the
// dialog only has to paint and route the buttons.
public static class TalkIntroModel
{
    public const string InfoTitle = "How Voice Works";
    public const string StartButton = "Start Talking";
    public const string LaterButton = "Not Now";
    // Done is the Info variant's only button — no Start Talking to offer.
    public const string DoneButton = "Done";

    /// <summary>
    /// The name is appended as is, so an empty name leaves "Talk with " with a trailing space.
    /// </summary>
    public static string Title(string botName) => "Talk with " + botName;

    /// <summary>
    /// Four rows in fixed order. Only the third row's detail depends on isLiveOffered, and botName
    /// is inserted exactly as given.
    /// </summary>
    public static IReadOnlyList<TalkIntroRow> Rows(string botName, bool isLiveOffered) =>
    [
        new TalkIntroRow(
            "\uE720",
            "Hands-free conversation",
            "Speak naturally and " + botName + " replies out loud. Say \"stop\" or click End whenever you’re done."),
        new TalkIntroRow(
            "\uE995",
            "Interrupt any time",
            "Start talking while a reply is playing — or click Interrupt — to jump right in."),
        new TalkIntroRow(
            "\uE8BD",
            "Saved right in your chat",
            isLiveOffered
                ? "Your conversation stays in the transcript, and Live Voice can delegate tool tasks directly to Taltedex."
                : "Every turn stays in your chat transcript so you can pick up typing at any time."),
        new TalkIntroRow(
            "\uE72E",
            "Microphone stays under your control",
            "Mute at any time, or leave the chat and jump back from the floating voice pill."),
    ];
}
