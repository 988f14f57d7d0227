/*
 * Alert answer results and the three kinds of input a question can need.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Questions;

public enum AlertAnswer
{
    Sent,
    Gone
}

public enum NeedsInput
{
    Approval,
    Reply,
    Waiting
}
