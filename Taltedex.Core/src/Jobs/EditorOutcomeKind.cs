/*
 * Editor outcomes; an unset outcome reads as Created, not Failed.
 */
using Taltedex.Core.Questions;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Jobs;

public enum EditorOutcomeKind { Created, Saved, Failed }
