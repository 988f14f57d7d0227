/*
 * Remembers up to Limit recent pairs of prompt text and the title sent for it, keyed by
 * whitespace-collapsed prompt text and guarded by a single lock. Note records pairs and evicts the
 * oldest by first insertion. Title looks up a title from a prompt, and Prompt looks up a prompt
 * from a title. Applied replaces the text of matching user messages with their title.
 */
using Taltedex.Core.Model;
 
namespace Taltedex.Core.Chat;
 /// Learns <c>/title</c> without inventing history names.
public sealed class SentTitles
{
   public const int Limit = 8;
   readonly object _lock = new();
   readonly Dictionary<string, string> _titles = new();
   readonly Dictionary<string, string> _prompts = new();
   readonly List<string> _order = [];
   public bool IsEmpty { get { lock (_lock) return _titles.Count == 0; } }

   public static SentTitles Shared { get; } = new();

   public static IReadOnlyList<(string Text, string Title)> FixedPairs { get; } = [];

   public void Note(string text, string title)
   {
       var key = Flat(text);
       // Skips empty input and any title equal to the prompt after flattening. Noting an existing
       // key again updates it but keeps its original place in eviction order.
       if (key.Length == 0 || title.Length == 0 || key == Flat(title)) return;
       lock (_lock)
       {
           if (!_titles.ContainsKey(key)) _order.Add(key);
           _titles[key] = title;
           _prompts[key] = text;
           // With Limit 8, a ninth distinct key evicts the first one noted.
           while (_order.Count > Limit)
           {
               var oldest = _order[0];
               _order.RemoveAt(0);
               _titles.Remove(oldest);
               _prompts.Remove(oldest);
           }
       }
   }

   public void NoteFixedPairs()
   {
       foreach (var (text, title) in FixedPairs) Note(text, title);
   }

   public string? Title(string stored) { lock (_lock) return _titles.GetValueOrDefault(Flat(stored)); }

   /// Full prompt for the retitle affordance.
   public string? Prompt(string typed)
   {
       var key = Flat(typed);
       if (key.Length == 0) return null;
       lock (_lock)
           for (var index = _order.Count - 1; index >= 0; index--)
               if (Flat(_titles[_order[index]]) == key) return _prompts[_order[index]];
       return null;
   }

   // Fold one /title turn into the user prompt so it can never show both halves.
   public IReadOnlyList<ChatMessage> Applied(IReadOnlyList<ChatMessage> messages)
   {
       if (IsEmpty) return messages;
       var output = new List<ChatMessage>(messages.Count);
       foreach (var message in messages)
       {
           if (message.Role == Role.User && Title(message.Text) is { } title)
           {
               var parts = new List<ChatPart>();
               // Non-text parts are kept and placed ahead of the title text.
               parts.AddRange(message.Parts.Where(p => p is not TextPart));
               parts.Add(new TextPart(title));
               output.Add(message with { Parts = parts });
           }
           else output.Add(message);
       }
       return output;
   }

   /// <summary>
   /// Splits on any whitespace and joins with single spaces, so " a\t b\n" becomes "a b".
   /// </summary>
   public static string Flat(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
