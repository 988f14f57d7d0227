namespace Taltedex.Core.Attachments;

/// <summary>
/// The largest file attached or previewed here: one setting on this PC for every bot, in whole
/// megabytes, kept by the app's <see cref="Store"/>.
/// </summary>
public static class AttachmentLimit
{
    /// <summary>Where the setting lives; null when nothing was stored.</summary>
    public interface IStore
    {
        int? Read();
        void Write(int? value);
    }

    public const int DefaultMegabytes = 100;
    public const int MinMegabytes = 1;
    public const int MaxMegabytes = 100;

    private static int? _megabytes;

    /// <summary>The app's store. Replacing it drops the value read from the old one.</summary>
    public static IStore? Store
    {
        get => _store;
        set { _store = value; _megabytes = null; }
    }
    private static IStore? _store;

    /// <summary>The limit in megabytes, kept within 1 to 100; setting the default stores nothing.</summary>
    public static int Megabytes
    {
        get => _megabytes ??= Math.Clamp(_store?.Read() ?? DefaultMegabytes, MinMegabytes, MaxMegabytes);
        set
        {
            int clamped = Math.Clamp(value, MinMegabytes, MaxMegabytes);
            _megabytes = clamped;
            _store?.Write(clamped == DefaultMegabytes ? null : clamped);
        }
    }

    public static long Bytes => Megabytes * 1024L * 1024;

    /// <summary>Why <paramref name="name"/> can't go: it is over the limit, with its own size when known.</summary>
    public static string Refusal(string name, long? size, string app) =>
        $"“{name}”{(size is > 0 and { } s ? " (" + Workspace.WorkspaceRoot.FileSize(s) + ")" : "")} is larger than {Megabytes} MB, the most {app} can send.";
}
