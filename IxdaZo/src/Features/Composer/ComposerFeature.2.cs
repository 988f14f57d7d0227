using IxdaZo.Shell;
using Taltedex.Core.Composer;

namespace IxdaZo.Features.Composer;

/// <summary>
/// The composer: which sends and which slash commands exist, and the rows a chat says
/// back.
/// </summary>
public static class ComposerFeature
{
    public static void Register()
    {
        ChatExtensions.OnOpen.Add(ctx => new ComposerController(ctx));

        // The renderer table is keyed by exact runtime type. Assigning a key replaces any earlier
        // renderer for it, and the cast inside relies on that key.
        ChatExtensions.PartRenderers[typeof(SlashOutputPart)] =
            (part, _) => ComposerRows.Slash((SlashOutputPart)part);
        ChatExtensions.PartRenderers[typeof(SideResultPart)] =
            (part, _) => ComposerRows.Side((SideResultPart)part);
    }
}
