/*
 * Defines the answers a person gives to a waiting order and the states an order can reach.
 */
namespace Taltedex.Core.Shopping;

/// <summary>The person's answer to an order waiting on them.</summary>
public enum OrderAnswer
{
    Pay,
    Cancel
}

/// <summary>Where an order stands.</summary>
public enum OrderState
{
    Waiting,
    Approved,
    Cancelled,
    Replaced
}
