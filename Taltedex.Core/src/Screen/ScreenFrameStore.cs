/*
 * Who holds the screen, a pausable disposable frame link, and a ticker that starts a link around a
 * tick callback.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Taltedex.Core.Rpc;
using Taltedex.Core.Shell;

namespace Taltedex.Core.Screen;

public enum ScreenHolder { Agent, Human, None }

public interface IScreenFrameLink : IDisposable
{
    bool Paused { get; set; }
}

public interface IScreenFrameTicks
{
    IScreenFrameLink Start(Action tick);
}
