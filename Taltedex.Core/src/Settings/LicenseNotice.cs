/*
 * One dependency's license notice; Meta joins its non-empty version and license with a dot.
 */
namespace Taltedex.Core.Settings;

/// <summary>Dependency license notices.</summary>
public sealed record LicenseNotice(string Name, string Version, string License, string Text)
{
    public string Meta => string.Join(" · ", new[] { Version, License }.Where(s => s.Length > 0));
}
