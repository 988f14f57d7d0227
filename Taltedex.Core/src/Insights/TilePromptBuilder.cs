namespace Taltedex.Core.Insights;

/// <summary>
/// The messages we send Taltedex when the user asks for a new tile, a change to one, or rolls
/// one back. This just writes the words so every app sends the same ask. The schedule
/// sentence comes from <c>TileScheduleChoice.PromptSentence</c>. Only English here for now.
/// </summary>
public static class TilePromptBuilder
{
    /// <param name="what">What the user wants on the tile, as typed.</param>
    /// <param name="size">The widget size the tile will sit in on the Dashboard, when known:
    /// one sentence naming its shape goes into the prompt.</param>
    /// <param name="schedule">How often it updates; omitted, <see cref="TileScheduleChoice.Auto"/>
    /// is used.</param>
    public static string NewTilePrompt(string what, TileSize? size = null, TileScheduleChoice? schedule = null)
    {
        // The sentence carries its own leading space, so no size adds nothing and leaves no double
        // space.
        var shape = size is { } given
            ? " Design it to look great especially at " + TileSizes.ShapeWords(given) + "."
            : "";
        // Always present: with no choice, the Auto sentence still goes in after the shape
        // sentence.
        var plan = (schedule ?? TileScheduleChoice.Auto).PromptSentence;
        // The user's words go in as typed, with no escaping. The reply is asked to end with a line
        // "MEDIA:" followed by an absolute path to the tile.
        return
            $"Make me a live tile for my IxdaZo Dashboard showing: {what}\n\n" +
            "Use the ixdazo-push:dashboard-tile skill (open it with skill_view first) and follow it: make the tile the way it says, with the " +
            "real numbers in, run its check_tile.py until it passes, and look at the pictures it makes." + shape + " " + plan + "\n\n" +
            "If that skill isn't there: one self-contained .html file that fills its window exactly " +
            "at any size from about 160×160 to 800×600 (100vw/100vh, text in em from a size that " +
            "grows with the window, charts in SVG with a viewBox, no scrolling, nothing loaded " +
            "from the network), with a light and a dark look.\n\n" +
            "When it's ready, end your reply with the page alone on its own line: MEDIA:/absolute/" +
            "path/to/the/tile.html (the app pins it to my Dashboard by itself, so don't tell me how " +
            "to pin it)";
    }

    /// <summary>
    /// The prompt that changes an existing tile in place.
    /// </summary>
    public static string ChangePrompt(string path, string what) =>
        $"Change my IxdaZo Dashboard tile {path}: {what}\n\n" +
        "Use the ixdazo-push:dashboard-tile skill (open it with skill_view first). Change that same tile " +
        "in place, the way the skill says: keep its path, its name (unless I asked for a new one), " +
        "the job that keeps it fresh (its <meta name=\"hq-tile-job\">) and everything I didn't ask to " +
        "change. If a scheduled job or a refresh script rewrites this tile, change it too so the next " +
        "update keeps the change. Run check_tile.py until it passes and look at the pictures it makes.\n\n" +
        "If you need something from me first (which data, a sign-in), ask me and leave out the " +
        "MEDIA line. When it's done, say in a line or two what you changed, then end your reply " +
        "with the page alone on its own line: MEDIA:" + path;

    /// <summary>
    /// The note back to Taltedex after rolling a tile back to an earlier version: the file on
    /// disk is already back, this just keeps the next scheduled update from bringing the
    /// newer look back.
    /// </summary>
    public static string RolledBackPrompt(string path, string name, int version) =>
        $"I rolled my IxdaZo tile “{name}” ({path}) back to its version {version}. The file is " +
        "already restored and looks the way I want: don't change its look, layout, <title> or " +
        "<meta> tags.\n\n" +
        "If a scheduled job or a refresh script rewrites this tile, make sure its next run keeps " +
        "this version's look and fills in the data this version shows (change the script or the " +
        "job's prompt if it would bring the newer look back). Then refresh the tile's data once " +
        "so it's current. Reply in a line or two.";
}
