namespace Taltedex.Core.Browser;

/// <summary>Seals a kept last page before it is written to disk, and opens it again.</summary>
public interface IBrowserLastPageProtector
{
    /// <summary>Throws when the page cannot be sealed.</summary>
    byte[] Protect(byte[] plain);

    /// <summary>Null when the stored bytes cannot be opened.</summary>
    byte[]? Unprotect(byte[] stored);
}
