/*
 * A three-value tone enum whose zero default is Plain.
 */
namespace Taltedex.Core.Jobs;

public enum EdgeTone
{
    Plain,
    Late,
    Running
}
