using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Kanban;
using IxdaZo.Services;
using Lock = System.Threading.Lock;

namespace IxdaZo.Features.Kanban;

// Board choices kept in a json file under the app's own folder, such as which board the kanban page is on.
// Each write re-reads the file first, so keys written by another window are kept.
internal sealed class FileKanbanPrefs : IKanbanPrefs
{
    private static readonly string FilePath = Path.Combine(AppPaths.Root, "kanban-prefs.json");
    /// <summary>
    /// The lock is static, so every instance shares it around the read-modify-write.
    /// </summary>
    private static readonly Lock Gate = new();

    public string? Get(string key)
    {
        lock (Gate)
        {
            try
            {
                // A missing file or a read failure reads as no value.
                return File.Exists(FilePath) ? J.Str(J.Parse(File.ReadAllText(FilePath)), key) : null;
            }
            catch (IOException) { return null; }
        }
    }

    public void Set(string key, string value)
    {
        lock (Gate)
        {
            // A failed write is logged by exception type only, and the value is not kept.
            try
            {
                // Content that isn't a JSON object is replaced by a fresh object and lost.
                var current = File.Exists(FilePath) ? J.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
                var obj = current ?? new JsonObject();
                obj[key] = value;
                // The folder may not exist on first run.
                Directory.CreateDirectory(AppPaths.Root);
                File.WriteAllText(FilePath, obj.ToJsonString());
            }
            catch (IOException ex) { AppLog.Note("kanban", "couldn't keep the board: " + ex.GetType().Name); }
        }
    }
}
