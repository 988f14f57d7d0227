/*
 * Three merge modes for tile syncing, with Replace as the zero default.
 */
using System.Buffers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

public enum TileSyncMerge
{
    Replace,
    FirstContact,
    Rebase
}
