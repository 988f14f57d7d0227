/*
 * Four row tones, numbered in order from Label2 at zero.
 */
namespace Taltedex.Core.Jobs;

public enum JobRowTone { Label2, Tint, Red, Orange }
