namespace Taltedex.Core.Settings;

/// <summary>A write asked of a config store opened read-only (a gateway this account may only look at).</summary>
public sealed class SettingsReadOnly() : Exception("This gateway’s settings can only be viewed here.");
