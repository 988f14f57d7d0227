/*
 * Wires the artifacts feature into the shell by registering its page as a place, resetting its hub
 * whenever the client changes, and routing file windows.
 */
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.Artifacts;

/// <summary>Registrations for the Artifacts feature.</summary>
public static class ArtifactsFeature
{
    public static void Register()
    {
        Places.Register("artifacts", typeof(ArtifactsPage));
        AppState.ClientChanged += _ => ArtifactsHub.Reset();
        FileWindows.Open = ArtifactFileWindow.OpenRouted;
    }
}
