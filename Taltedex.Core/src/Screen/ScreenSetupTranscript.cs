/*
 * The chat and host contracts that screen setup drives: close covers, open a chat or bot chat,
 * attach a named data URL, send a bundle, load the bundle, and report notes or failures.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Taltedex.Core.Offline;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Screen;

public interface IScreenSetupChat
{
    object Session { get; }
    string Profile { get; }
    bool IsBotChat { get; }
    string RuntimeId { get; }
    bool HasQueuedSetup { get; }
    /// <summary>
    /// Returns two strings as an unnamed tuple, so callers rely on their order.
    /// </summary>
    Task<(string RefText, string RuntimeId)> AttachAsync(string name, string dataUrl);
    void Send(string refText, ScreenSetupBundle bundle);
}

public interface IScreenSetupHost
{
    string AccountId { get; }
    Task CloseCoversAsync();
    IScreenSetupChat OpenChat();
    void OpenBotChat(string profile);
    /// <summary>
    /// Returns an IDisposable handle tied to the opening display for the given chat.
    /// </summary>
    IDisposable ShowOpening(IScreenSetupChat chat);
    void Failed(ScreenSetupError failure, IScreenSetupChat chat);
    Task<ScreenSetupBundle> LoadBundleAsync();
    void Note(string line);
}
