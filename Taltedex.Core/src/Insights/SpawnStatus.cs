/*
 * A four-state enum whose zero default is Running.
 */
namespace Taltedex.Core.Insights;

public enum SpawnStatus { Running, Queued, Done, Failed }
