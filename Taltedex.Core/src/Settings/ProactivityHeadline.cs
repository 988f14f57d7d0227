/*
 * Immutable positional record whose generated equality compares Words ordinally and Tone by value,
 * with no null checks.
 */
using System.Security.Cryptography;

namespace Taltedex.Core.Settings;

public sealed record ProactivityHeadline(string Words, ProactivityTone Tone);
