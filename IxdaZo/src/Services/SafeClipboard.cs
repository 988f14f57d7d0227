/*
 * The clipboard without its throws: another process holding the clipboard makes every call fail
 * with an exception, which here becomes false or null and a log line.
 */
using System;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Services;

public static class SafeClipboard
{
    public static bool TrySetText(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        return TrySetContent(package);
    }

    public static bool TrySetContent(DataPackage package)
    {
        try
        {
            Clipboard.SetContent(package);
            Clipboard.Flush();
            return true;
        }
        catch (Exception e) { AppLog.Error("clipboard", e); return false; }
    }

    public static DataPackageView? TryGetContent()
    {
        try { return Clipboard.GetContent(); }
        catch (Exception e) { AppLog.Error("clipboard", e); return null; }
    }

    public static bool TryContains(string format) => TryGetContent()?.Contains(format) == true;
}
