/*
 * Keeps profile and stored-id marks in one shared set under a lock; Take removes the mark it
 * reports, so each Note answers true once.
 */
namespace Taltedex.Core.Chat;
 /// Process-local new chats for history-zero probes.
public static class StartedChats
{
   static readonly HashSet<string> Marks = new();
   static string Key(string profile, string storedId) => profile + "\u0001" + storedId;
   public static void Note(string profile, string storedId) { lock (Marks) Marks.Add(Key(profile, storedId)); }
   public static bool Take(string profile, string storedId) { lock (Marks) return Marks.Remove(Key(profile, storedId)); }
}
