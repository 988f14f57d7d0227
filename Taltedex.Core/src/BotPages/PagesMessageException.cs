/*
 * Defines an exception that carries nothing but the message it passes to Exception.
 */
using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.BotPages;

public sealed class PagesMessageException : Exception { public PagesMessageException(string message) : base(message) { } }
