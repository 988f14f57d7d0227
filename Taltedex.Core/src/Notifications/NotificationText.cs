using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Notifications;

/// Banner text: who a message is from.
public sealed record NotificationWho(
    string Sender = "",
    string Chat = "",
    string Group = "",
    bool Bot = false);

/// The title, subtitle, and body a banner shows.
public sealed record NotificationCopy(string Title, string Subtitle, string Body);
