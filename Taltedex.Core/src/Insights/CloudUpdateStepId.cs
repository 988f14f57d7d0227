/*
 * Names the four stages of the cloud machine's own update, kept apart from the gateway's stage
 * names.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>
/// One stage of the cloud machine's own update -- the same four-stage shape the gateway has,
/// distinct names rather than reused ones to keep the two machines' copy from colliding.
/// </summary>
public enum CloudUpdateStepId
{
    Ask,
    Reinstall,
    Answer,
    Version
}
