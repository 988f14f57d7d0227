using System;
using System.Collections.Generic;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;

namespace IxdaZo.Shell;

/// <summary>
/// The chat surface's extension seam, redesigned around a web-style contract — delegates, dispatch tables,
/// and attach events, not members and constructor injection (which couple a feature to the surface's
/// shape and defeat the loose coupling the architecture relies on). A feature reacts to a message kind
/// (<see cref="PartRenderers"/>), draws its own tool-call card (<see cref="ToolRenderers"/>), asks for a step
/// (<see cref="StepRequested"/>), and joins a surface when it opens (<see cref="OnOpen"/>) — reaching anything
/// it needs from the <see cref="ChatContext"/> it's handed then, never from a field on the view.
/// </summary>
public static class ChatExtensions
{
    /// <summary>
    /// Asked by a feature that wants to advance a pending tool call — the question, a job's next frame.
    /// The chat surface completes the call and continues the turn; what to send is the asker's business.
    /// One-way and intent-shaped: the extension requests, the surface owns the chat.
    /// </summary>
    public static event Action<ChatSession, ChatMessage, ToolCall>? StepRequested;

    /// <summary>Raises <see cref="StepRequested"/> for the given call.</summary>
    public static void RequestStep(ChatSession session, ChatMessage message, ToolCall call) =>
        StepRequested?.Invoke(session, message, call);

    /// <summary>
    /// The on-open seam: handlers run AFTER a chat surface's transcript/composer/controls are
    /// wired, with that surface's context — attach a transcript renderer, contribute a composer chip or
    /// a ⋯ flyout item, observe what opened. The context carries everything a feature used to reach
    /// into the view for. Absence of subscription is the off switch.
    /// </summary>
    public static readonly List<Action<ChatContext>> OnOpen = new();

    /// <summary>
    /// Renderers for one NON-TEXT part kind, looked up by the part's concrete type: a part with a
    /// registered renderer gets that control instead of the text remainder.
    /// Keys are CONCRETE part types: exact-type lookup, no walking the inheritance graph.
    /// </summary>
    public static readonly Dictionary<Type, Func<ChatPart, ChatMessage, UIElement>> PartRenderers = new();

    /// <summary>
    /// Per-tool drawers: the tool-call card looks up its tool's drawer by exact kind here —
    /// registered tools draw their own body, unregistered ones keep the default lines.
    /// </summary>
    public static readonly Dictionary<string, Func<ToolCall, ChatMessage, UIElement>> ToolRenderers = new();
}
