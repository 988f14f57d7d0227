using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// <summary>
/// The backdrop’s groups: Solids (flat colors) and Gradients.
/// </summary>
public enum BackdropGroup
{
    Solids,
    Gradients,
}
