using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Model;

namespace Taltedex.Core.Chat;

// A side thread's replies are invisible to its main chat. This makes the last few thread messages
// readable from the main chat's next prompt.
public static class ThreadContextNote
{
    public const string Marker = "[Side thread context — handled while this chat was busy; use only as background for the message below]";

    public const int MaxCharacters = 2400;

    // One long reply must not take the whole budget for one thread.
    public const int PerLineCharacters = 400;

    public static string Format(IReadOnlyList<(string Title, IReadOnlyList<ChatMessage> Spoken)> threads, int maxCharacters = MaxCharacters)
    {
        var lines = new List<string>();
        // Reserves room for the marker and its separators. With 80 or fewer characters left, no
        // note is produced.
        var budget = maxCharacters - Marker.Length - 4;
        if (budget <= 80) return null;
        foreach (var (title, messages) in threads)
        {
            // Only the last six usable messages of each thread are considered.
            var shown = messages.Where(m => m.Role != Role.System && m.Error == null && !m.IsStreaming)
                                .TakeLast(6).ToList();
            if (shown.Count == 0) continue;
            var header = false;
            var name = string.IsNullOrWhiteSpace(title) || title.Trim() == ThreadRules.DefaultTitle ? null : title.Trim();
            foreach (var m in shown)
            {
                var text = m.Text.Trim();
                if (text.Length == 0) continue;
                var who = m.Role == Role.User ? "User" : "Assistant";
                // Newlines are flattened so each message stays on a single line.
                var clipped = ThreadSeed.Clipped(text.Replace('\n', ' '), PerLineCharacters);
                var line = "- " + who + ": " + clipped;
                // The extra 1 is the joining newline.
                var need = line.Length + 1;
                string head = null;
                // The header is charged together with the thread's first line, so it never appears
                // alone.
                if (!header && name is not null)
                {
                    head = "Thread “" + name + "”:";
                    need += head.Length + 1;
                }
                // This stops only the current thread; later threads may still fit.
                if (need > budget) break;
                if (head is not null) { lines.Add(head); header = true; }
                lines.Add(line);
                budget -= need;
            }
        }
        if (lines.Count == 0) return null;
        return Marker + "\n" + string.Join("\n", lines);
    }

    // Blank leaves the prompt untouched.
    public static string Appended(string prompt, string note) =>
        prompt.Trim().Length > 0 && note.Length > 0 ? prompt.Trim() + "\n\n" + note : prompt;

    /// <summary>
    /// The marker counts only after a blank line, exactly as Appended writes it.
    /// </summary>
    public static bool HasNote(string stored) =>
        stored.Contains("\n\n" + Marker, StringComparison.Ordinal);

    // The user's line with the note removed, for display. Null when this is not one of our notes.
    public static string Stripped(string stored)
    {
        var index = stored.IndexOf("\n\n" + Marker, StringComparison.Ordinal);
        if (index < 0) return null;
        var visible = stored[..index].Trim();
        // Also null when nothing but the note was stored.
        return visible.Length > 0 ? visible : null;
    }
}
