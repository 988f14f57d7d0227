/*
 * Four control kinds, numbered zero to three in order, Time first.
 */
namespace Taltedex.Core.Jobs;

public enum BlueprintControl
{
    Time,
    Choice,
    Deliver,
    Text
}
