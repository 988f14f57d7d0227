using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Taltedex.Core.Model;
using IxdaZo.Controls;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.ChatFind;

/// <summary>
/// What the find bar needs from the surface it searches: the transcript it sits over, the messages
/// to search, older history to load, the drawn rows it owns, and the surface's change and close
/// events.
/// </summary>
internal interface IChatFindHost
{
    /// <summary>The transcript control; the bar is placed over it and pushes its top padding down.</summary>
    Control Transcript { get; }

    IReadOnlyList<ChatMessage> Messages { get; }

    /// <summary>True while older history can still be loaded, so no result may only mean "not yet".</summary>
    bool HasOlder { get; }

    Task LoadOlderAsync();

    /// <summary>Where the keyboard goes once the bar closes; <paramref name="rest"/> is the bar's
    /// invisible landing.</summary>
    void KeyboardAfterClose(Control rest);

    /// <summary>Whether a drawn message row belongs to this surface.</summary>
    bool Owns(MessageView view);

    void BringIntoView(string messageId);

    ScrollViewer? Scroller { get; }

    /// <summary>The messages changed: the bar searches again, keeping its current match.</summary>
    event Action Changed;

    /// <summary>The surface closed: the bar lets go of it.</summary>
    event Action Closed;
}
