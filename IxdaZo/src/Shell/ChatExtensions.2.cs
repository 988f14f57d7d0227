using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;

// PartRenderers/ToolRenderers return WinUI controls — the transcript itself is one — so these
// registries live in the app rather than in the core library.

namespace IxdaZo.Shell;

/// <summary>
/// Registration tables a feature writes to, so that a new part or tool kind needs no edit
/// inside the chat page.
/// </summary>
public static class ChatExtensions
{
    /// Raised by a card's chevron.
    public static event Action<ChatSession, ChatMessage, ToolCall>? StepRequested;

    /// <summary>
    /// Runs the handlers synchronously on the caller's thread. With no subscriber the request goes
    /// nowhere.
    /// </summary>
    public static void RequestStep(ChatSession session, ChatMessage message, ToolCall call) =>
        StepRequested?.Invoke(session, message, call);

    /// Runs once a conversation is opened and its session is bound.
    public static readonly List<Action<ChatContext>> OnOpen = [];
    /// <summary>
    /// Keys are part types and tool names. Adding an existing key with Add throws
    /// ArgumentException.
    /// </summary>
    public static readonly Dictionary<Type, Func<ChatPart, ChatMessage, UIElement>> PartRenderers = [];
    public static readonly Dictionary<string, Func<ToolCall, ChatMessage, UIElement>> ToolRenderers = [];
}
