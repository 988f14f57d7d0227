/*
 * Registers a hook that builds a ComposerController for each chat as it opens, and maps the
 * slash-output and side-result part types to the ComposerRows builders that draw them in the chat.
 */
using System.Collections.Concurrent;
using IxdaZo.Shell;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace IxdaZo.Features.Composer;

/// Installs the composer on chat open, and the renderers for the results it produces.
public static class ComposerFeature
{
    public static void Register()
    {
        ChatExtensions.OnOpen.Add(ctx => new ComposerController(ctx));
        ChatExtensions.PartRenderers[typeof(SlashOutputPart)] = (p, _) => ComposerRows.Slash((SlashOutputPart)p);
        ChatExtensions.PartRenderers[typeof(SideResultPart)] = (p, _) => ComposerRows.Side((SideResultPart)p);
    }
}
