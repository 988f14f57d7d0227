using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// One open-source component's license text, for display in the app.
/// <see cref="Version"/> may be blank; <see cref="Name"/> and <see cref="Text"/> never are.
public sealed record LicenseNotice(string Name, string Version, string License, string Text);
