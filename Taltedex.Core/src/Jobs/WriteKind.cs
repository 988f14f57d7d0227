/*
 * Write outcomes; an unset outcome reads as Done, not Failed.
 */
using Taltedex.Core.Insights;
using Taltedex.Core.Questions;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Jobs;

public enum WriteKind { Done, Refused, Failed }
