/*
 * Defines the four Kanban board buckets that coding pipeline cards are sorted into, running from
 * queued work through to shipped work.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Coding;

/// <summary>Which bucket a Kanban card lands in on the board.</summary>
public enum CodingPipelineBucket
{
    Ready,      // queued work waiting for its turn
    NeedsYou,   // blocked on an approval / agent died -- the user has to unstick it
    InFlight,   // running, retrying, or waiting on another card to finish
    Shipped     // finished work we can hand back as a PR
}
