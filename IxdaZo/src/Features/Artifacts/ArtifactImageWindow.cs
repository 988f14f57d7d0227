using IxdaZo.Features.Attachments;
using Taltedex.Core.Artifacts;

namespace IxdaZo.Features.Artifacts;

/// <summary>Pictures at full size in one window of their own, stepping through the pictures that
/// were on screen: the photo viewer's window, fed with each picture's full-size file.</summary>
internal static class ArtifactImageWindow
{
    public static void Show(IReadOnlyList<ArtifactRecord> set, int index, ArtifactPreviews? previews)
    {
        if (previews is null) return;
        MediaViewerWindow.Show([.. set.Select(record => new ViewerItem(record.Label,
            async () => (string?)await previews.FullAsync(record), ex => ArtifactFiles.FailureText(ex, true)))], index);
    }

    /// <summary>Closes the window when one is open — for quitting the app.</summary>
    public static void CloseOpen() => MediaViewerWindow.CloseOpen();
}
