/*
 * Describes one workspace item: its name, path and directory flag.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Workspace;
using Taltedex.Core.Net;

public sealed record WorkspaceEntry(string Name,string Path,bool IsDirectory);
