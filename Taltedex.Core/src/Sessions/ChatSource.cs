using System.Collections.Generic;

namespace Taltedex.Core.Sessions;

/// <summary>Which chats count as messaging rather than desktop/cron work by their origin, so that
/// every consumer agrees on one definition of "messaging".</summary>
public static class ChatSource
{
    /// <summary>The exact messaging source set - 20 canonical ids.</summary>
    public static readonly HashSet<string> Messaging = new()
    {
        "telegram", "discord", "slack", "mattermost", "matrix", "signal", "whatsapp", "bluebubbles",
        "photon", "homeassistant", "email", "sms", "webhook", "api_server", "weixin", "wecom", "qqbot",
        "yuanbao", "dingtalk", "feishu",
    };

    /// <summary>The source's id for classification. Trimmed and lowered so that differently cased
    /// spellings of a source classify alike.</summary>
    public static string Id(string? source) => (source ?? "").Trim().ToLowerInvariant();

    /// <summary>Whether the source id is a messaging platform.</summary>
    public static bool IsMessaging(string? source) => Messaging.Contains(Id(source));
}
