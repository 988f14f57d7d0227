/*
 * Tags a memory trim with its cause, either pressure or going to the background.
 */
namespace Taltedex.Core.Diagnostics;

/// <summary>Why memory is being trimmed.</summary>
public enum MemoryTrimReason
{
    Pressure,
    Background
}
