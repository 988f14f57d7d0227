/*
 * The two host kinds, with Mac as the zero default.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Screen;

public enum ScreenHostKind { Mac, Windows }
