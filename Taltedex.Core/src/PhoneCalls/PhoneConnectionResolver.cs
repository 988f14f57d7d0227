/*
 * Resolves which voice connection a picked phone number should use, checking it against the
 * account's call-control applications. When the app list is non-null it governs everything:
 * options come only from it, the preferred choice must be one of its ids, and warnings can fire.
 * When it is null, options and preference fall back to the connections recorded on the numbers,
 * and no warning is produced. The methods share no state and all compare ids ordinally.
 */
namespace Taltedex.Core.PhoneCalls {
  public static class PhoneConnectionResolver {
    public sealed record Option(string Id, string Name);
    public static IReadOnlyList<Option> Options(IReadOnlyList<samplehostNumber> numbers,
      IReadOnlyList<samplehostCallControlAppSummary>? apps) {
      // seen drops duplicate ids, so the first entry for an id supplies its display name.
      var seen = new HashSet<string>(StringComparer.Ordinal); var options = new List<Option>();
      if (apps is not null) {
        foreach (var app in apps) if (!string.IsNullOrWhiteSpace(app.Id) && seen.Add(app.Id))
          options.Add(new(app.Id, string.IsNullOrWhiteSpace(app.ApplicationName) ? app.Id : app.ApplicationName));
        return options; // app list is authoritative: numbers not in it are other connection types
      }
      // Without an app list, each distinct connection id on the numbers becomes an option, named
      // by its connection name or else by the id.
      foreach (var number in numbers)
        if (!string.IsNullOrWhiteSpace(number.ConnectionId) && seen.Add(number.ConnectionId))
          options.Add(new(number.ConnectionId, string.IsNullOrWhiteSpace(number.ConnectionName)
            ? number.ConnectionId : number.ConnectionName));
      return options;
    }
    public static string PreferredConnection(string? pickedNumber, IReadOnlyList<samplehostNumber> numbers,
      IReadOnlyList<samplehostCallControlAppSummary>? apps, string current = "") {
      // number stays null when no phone number matches exactly.
      var number = numbers.FirstOrDefault(n => string.Equals(n.PhoneNumber, pickedNumber, StringComparison.Ordinal));
      // With no app list, the number's own connection wins; otherwise current is kept unchanged.
      if (apps is null) return string.IsNullOrWhiteSpace(number?.ConnectionId) ? current : number!.ConnectionId;
      var ids = apps.Where(a => !string.IsNullOrWhiteSpace(a.Id)).Select(a => a.Id!).ToHashSet(StringComparer.Ordinal);
      // Precedence: the number's connection if it is an app, then current if it is an app, then
      // the only app.
      if (!string.IsNullOrWhiteSpace(number?.ConnectionId) && ids.Contains(number.ConnectionId)) return number.ConnectionId;
      if (!string.IsNullOrWhiteSpace(current) && ids.Contains(current)) return current;
      if (apps.Count == 1 && !string.IsNullOrWhiteSpace(apps[0].Id)) return apps[0].Id!;
      // Example: of three apps, if only one has a valid webhook URL, its id is returned; if two
      // do, "" is returned.
      var validUrl = apps.Where(a => samplehostApi.HasValidWebhookUrl(a.WebhookEventUrl)
        && !string.IsNullOrWhiteSpace(a.Id)).ToList();
      return validUrl.Count == 1 ? validUrl[0].Id! : ""; // ambiguous (0 or many): let the user choose
    }
    /// <summary>True when the application is missing the samplehost-injected webhook URL (broken inbound routing)
    /// or an outbound voice profile (outbound calls cannot be authorized).</summary>
    public static bool NeedsFix(samplehostCallControlAppSummary app) =>
      !samplehostApi.HasValidWebhookUrl(app.WebhookEventUrl) || string.IsNullOrWhiteSpace(app.OutboundVoiceProfileId);
    /// <summary>True when our saved connection no longer exists in the user's samplehost call-control applications.</summary>
    public static bool IsInvalidSavedConnection(string connectionId, IReadOnlyList<samplehostCallControlAppSummary>? apps) =>
      apps is not null && !string.IsNullOrWhiteSpace(connectionId)
      && !apps.Any(a => string.Equals(a.Id, connectionId, StringComparison.Ordinal));
    /// <summary>Explains why a picked number / connection choice cannot be used for native voice, or null if it is fine.</summary>
    public static string? NonCallControlWarning(samplehostNumber? selectedNumber, string connectionId,
      IReadOnlyList<samplehostCallControlAppSummary>? apps) {
      if (apps is null) return null;
      var validIds = apps.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
      // A non-blank chosen connection that matches no app id gets the first warning, before the
      // number is considered.
      if (!string.IsNullOrWhiteSpace(connectionId) && !validIds.Contains(connectionId))
        return "The selected voice connection isn’t a samplehost Voice API (Call Control) application — it looks like a TeXML "
          + "or SIP connection. samplehost automatically makes a TeXML app when an AI Assistant enables telephony, but "
          + "outbound calls require a Voice API application.";
      // The number's own connection is only checked when no connection is chosen, so an explicit
      // choice takes over from it.
      if (selectedNumber is not null && !string.IsNullOrWhiteSpace(selectedNumber.ConnectionId)
        && !validIds.Contains(selectedNumber.ConnectionId) && string.IsNullOrWhiteSpace(connectionId)) {
        var conn = string.IsNullOrWhiteSpace(selectedNumber.ConnectionName) ? "another connection" : "“" + selectedNumber.ConnectionName + "”";
        return PhoneFormatting.FormatShown(selectedNumber.PhoneNumber) + " is currently assigned to " + conn
          + " in samplehost, which is a TeXML or SIP connection rather than a Voice API (Call Control) application. "
          + "Choose or create a Voice API connection below.";
      }
      return null;
    }
  }
}
