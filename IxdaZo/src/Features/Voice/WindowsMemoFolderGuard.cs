using Taltedex.Core.Voice;

namespace IxdaZo.Features.Voice;

/// <summary>
/// Marks the memo folder NTFS "not content indexed" so memos stay out of
/// Windows Search. Best-effort: the feature must never fail a memo over
/// filesystem attributes.
/// </summary>
public sealed class WindowsMemoFolderGuard : IMemoFolderGuard
{
    public void Protect(string folder)
    {
        try
        {
            // A missing folder is skipped, not created.
            if (!Directory.Exists(folder)) return;
            var attrs = File.GetAttributes(folder);
            // The attribute is written only when the flag is absent, and the other attributes are
            // kept.
            if ((attrs & FileAttributes.NotContentIndexed) == 0)
                File.SetAttributes(folder, attrs | FileAttributes.NotContentIndexed);
        }
        catch (Exception)
        {
            // Attribute unsupported on this filesystem — no-op.
        }
    }
}
