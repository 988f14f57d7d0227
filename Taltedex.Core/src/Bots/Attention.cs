using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Bots;

/// <summary>Why a bot's last turn failed in a way its row should show until a turn succeeds.</summary>
public enum Attention
{
    UsageLimit,
    Billing,
    ApiKey,
    ModelGone,
    ProviderDown,
    StartFailed
}

/// <summary>Reads an <see cref="Attention"/> off a failed turn, and words it for the row.</summary>
public static class AttentionReason
{
    /// <summary>The structured reason when the failure carried one, else the message, matched
    /// against the turn-error wordings; null when neither is a recognized reason.</summary>
    public static Attention? From(string? message, string? reason)
    {
        var text = string.IsNullOrWhiteSpace(reason) ? message : reason;
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (TurnErrors.Limit.Test(text)) return Attention.UsageLimit;
        if (TurnErrors.Billing.Test(text)) return Attention.Billing;
        if (TurnErrors.BadApiKey.Test(text)) return Attention.ApiKey;
        if (TurnErrors.ModelGone.Test(text)) return Attention.ModelGone;
        if (TurnErrors.ProviderDown.Test(text)) return Attention.ProviderDown;
        if (TurnErrors.Start.Test(text)) return Attention.StartFailed;
        return null;
    }

    /// <summary>The row's second line for the reason.</summary>
    public static string Words(Attention a) => a switch
    {
        Attention.UsageLimit => "Hit a usage limit",
        Attention.Billing => "Out of credits",
        Attention.ApiKey => "API key rejected",
        Attention.ModelGone => "Model not found",
        Attention.ProviderDown => "Provider unavailable",
        _ => "Couldn’t start",
    };
}
