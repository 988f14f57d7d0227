/*
 * Separates update steps between the gateway and the cloud machine.
 */
namespace Taltedex.Core.Insights;

/// <summary>Which of the two update machines a step belongs to.</summary>
public enum TaltedexUpdateKind
{
    Gateway,
    Cloud
}
