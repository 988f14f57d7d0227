namespace Taltedex.Core.Settings;

/// <summary>The gateway answered a settings write with <c>"ok": false</c>: it heard the change and didn't take it.</summary>
public sealed class SettingsSaveRefused() : Exception("Your gateway didn’t accept the change.");
