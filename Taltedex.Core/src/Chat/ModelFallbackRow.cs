/*
 * How a model fallback or recovery notice reads in the transcript: a card for a failure the user
 * can act on, a pill for one that passes by itself, a plain pill when the primary model is back.
 * Made from a live ModelFallback, or read back from the notice text a transcript keeps.
 */
namespace Taltedex.Core.Chat;

public sealed record ModelFallbackRow(
    ModelFallbackRow.PresentationKind Presentation,
    string Title,
    string? Subtitle,
    ModelFallbackRow.DetailModel? Detail)
{
    public enum PresentationKind { TransientPill, ActionableCard, Restored }

    /// <summary>What a screen reader says for the row.</summary>
    public string Spoken => string.IsNullOrEmpty(Subtitle) ? Title : Title + ". " + Subtitle;

    /// <summary>The detail behind a notice: the fallback itself and the fix command its reason named.</summary>
    public sealed record DetailModel(ModelFallback Fallback)
    {
        /// <summary>The first command the reason quotes, for copying.</summary>
        public string? PrimaryCommand => Fallback.ExtractedCommands.FirstOrDefault();

        /// <summary>That command when it can be run as it is in a shell; null otherwise.</summary>
        public string? RunnableCommand => SanitizeInitialCommand(PrimaryCommand);

        /// <summary>
        /// A command fit to be typed into a fresh shell: trimmed, a leading "$ " prompt and
        /// surrounding backticks taken off; null when empty, several lines, or holding control
        /// characters.
        /// </summary>
        public static string? SanitizeInitialCommand(string? command)
        {
            var text = command?.Trim().Trim('`').Trim();
            if (string.IsNullOrEmpty(text)) return null;
            if (text.StartsWith("$ ", StringComparison.Ordinal)) text = text[2..].Trim();
            if (text.Length == 0 || text.Length > 1000 || text.Any(char.IsControl)) return null;
            return text;
        }
    }

    public static ModelFallbackRow FromFallback(ModelFallback fallback)
    {
        var using_ = fallback.FallbackProvider is { } provider ? $"{fallback.Fallback} via {provider}" : fallback.Fallback;
        var detail = new DetailModel(fallback);
        // A limit, a busy provider or a slow answer passes by itself; anything else wants a fix.
        if (fallback.Category is ModelFallbackCategory.RateLimit or ModelFallbackCategory.Busy or ModelFallbackCategory.Timeout)
            return new ModelFallbackRow(PresentationKind.TransientPill,
                $"{fallback.Primary} unavailable · using {using_}", fallback.Reason, detail);
        var fix = fallback.Category switch
        {
            ModelFallbackCategory.Auth => "Sign in to its provider again or update its key.",
            ModelFallbackCategory.Billing => "Check the billing of its provider.",
            ModelFallbackCategory.NotFound => "Choose a model the provider still offers.",
            _ => detail.PrimaryCommand is { } command ? $"Run `{command}` to fix it."
                : fallback.HttpStatus is { } status ? $"It failed with {status}." : "It failed.",
        };
        return new ModelFallbackRow(PresentationKind.ActionableCard,
            $"{fallback.Primary} didn’t reply · {using_} answered", fix, detail);
    }

    /// <summary>The row a kept notice text reads as; null when the text is no fallback notice.</summary>
    public static ModelFallbackRow? Parse(string? text)
    {
        if (ModelFallback.Restores(text))
            return new ModelFallbackRow(PresentationKind.Restored,
                $"Back on {ModelFallback.RestoredModel(text)}", null, null);
        return ModelFallback.Parse(text) is { } fallback ? FromFallback(fallback) : null;
    }
}
