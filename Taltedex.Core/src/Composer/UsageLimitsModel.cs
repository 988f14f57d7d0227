using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Taltedex.Core.Models;

namespace Taltedex.Core.Composer;

/// <summary>
/// What the Usage &amp; limits sheet composes from: how much of its plan each signed-in provider has used this period, that provider's
/// rate-limited models, what <c>/usage</c> says about the current chat, and what Taltedex last reported about credits / pay-as-you-go balance.
/// Pure so it ports to the phones unchanged (the sheet only arranges the blocks into cards).
/// </summary>
public static class UsageLimitsModel
{
    public const string Title = "Usage & Limits";
    public const string NotReported = "Not reported yet";
    public const string RefilledNote = "Refilled";
    public const string PlanLimits = "Plan Limits";
    public const string PayAsYouGo = "Pay As You Go";
    public const string ThisChat = "This Chat";
    public const string Credits = "Credits";
    public const string UsageReport = "Usage Report";
    public const string FullUsageReport = "Full Usage Report";
    public const string FullReportFooter = "Taltedex’s full usage report for this chat, asked live from its provider.";
    public const string NoPlans = "None of your signed-in providers report a plan limit.";
    public const string Checking = "Checking your plans…";
    public const string CouldNotRead = "Couldn’t read your plans.";
    public const string NoReport = "No report.";
    public const string ReportFailed = "Couldn’t Get the Report";
    public const string BalanceChecking = "Checking…";
    public const string BalanceUnlimited = "Unlimited";
    public const string BalanceUnavailable = "Balance not available";
    public const string BalanceOffline = "Offline";
    public const string BalanceFailed = "Couldn’t check";
    public const string BalanceElsewhereNote = "Shows in a chat that uses it";
    public const string BalanceNotStartedNote = "Shows once this chat has started";
    public const string BalanceFooter = "Balances as Taltedex reports them. A provider paid by API key may not report one.";

    /// <summary>Whether <paramref name="date"/> is at or past <paramref name="now"/>; false when there is no date.</summary>
    private static bool Passed(DateTimeOffset? date, DateTimeOffset now) => date is { } d && d <= now;

    /// <summary>The providers blocks in display order: the current chat<c> first</c>, then the rest, each keeping <paramref name="options"/>'s order.</summary>
    public static IReadOnlyList<UsageBlock> Blocks(ModelOptions options, string? currentProvider, DateTimeOffset now)
    {
        var pairs = new List<UsageBlock>();
        foreach (var row in options.Providers)
        {
            if (row.Authenticated == false) continue;   // logged out: every number there is stale, and the sheet features only signed-in providers anyway
            var title = ProviderTitle(row);
            var isCurrent = row.Matches(currentProvider);
            var notes = new List<string>();
            // A limit with no reset time stays shown. One whose reset has passed is dropped.
            if (row.Limit is { } limit && !Passed(limit.ResetsAt, now))
            {
                var detail = limit.ResetsAt is { } at ? " · back " + UsageDates.Until(at, now) : "";
                // An account-wide limit reads "Rate limited". Otherwise the limited models are
                // counted, singular for one.
                notes.Add(limit.Account ? "Rate limited" + detail : (limit.Models.Count == 1 ? "1 model" : $"{limit.Models.Count} models") + " rate limited" + detail);
            }
            if (row.Plan is { } plan)
            {
                // The copy keeps the paused reason off the shared rate-limit notes.
                var thisNotes = new List<string>(notes);
                if (!string.IsNullOrEmpty(plan.PausedReason)) thisNotes.Add(plan.PausedReason);
                // Gauge ids are keyed by position in the plan's list, so they stay stable only
                // while the API keeps that order.
                var gauges = plan.Gauges.Select((g, i) => MakeGauge($"{row.Slug}.plan.{i}", PlanWord(g), g.LeftFraction, g.ResetsAt, now)).ToList();
                pairs.Add(new UsageBlock(row.Slug + ".plan", row.Slug, title, plan.Plan, isCurrent, gauges, thisNotes));
            }
            else if (row.Usage is { Accounts: { Count: > 0 } accounts })
            {
                for (var index = 0; index < accounts.Count; index++)
                {
                    var account = accounts[index];
                    var accountNotes = index == 0 ? new List<string>(notes) : new List<string>();   // the rate-limit note goes on the first account only
                    switch (account.State)
                    {
                        case UsageAccountState.Unavailable: accountNotes.Add("Signed out"); break;
                        case UsageAccountState.Unknown:
                            if (account.Windows.Count == 0) accountNotes.Add(NotReported);
                            break;
                        case UsageAccountState.Limited:
                            if (account.Windows.Count == 0)
                            {
                                if (Passed(account.ResetsAt, now)) accountNotes.Add(RefilledNote);
                                else accountNotes.Add("Used up" + (account.ResetsAt is { } at ? " · resets " + UsageDates.Until(at, now) : ""));
                            }
                            break;
                    }
                    var label = account.Label.Trim();
                    // An account with a blank label is named by its 1-based position, such as
                    // "Account 2".
                    pairs.Add(new UsageBlock($"{row.Slug}.{account.Id}", row.Slug, title, label.Length == 0 ? $"Account {index + 1}" : label,
                                             isCurrent, WindowGauges(account.Windows, $"{row.Slug}.{account.Id}", now), accountNotes));
                }
            }
            else if (row.Usage?.Windows is { Count: > 0 } windows)
                pairs.Add(new UsageBlock(row.Slug, row.Slug, title, null, isCurrent, WindowGauges(windows, row.Slug, now), notes));
            else if (notes.Count > 0)
                pairs.Add(new UsageBlock(row.Slug, row.Slug, title, null, isCurrent, Array.Empty<UsageGauge>(), notes));
        }
        // Stable split: the current provider's blocks first, each group keeping its provider
        // order.
        var ordered = new List<UsageBlock>();
        ordered.AddRange(pairs.Where(b => b.Current));
        ordered.AddRange(pairs.Where(b => !b.Current));
        return ordered;
    }

    /// <summary>Whether "Ask Taltedex Again" is worth offering: a signed-in provider with models has reported nothing yet, neither a plan nor usage, or one of its accounts is still unknown with no windows.</summary>
    public static bool WorthAskingAgain(ModelOptions options) => options.Providers.Any(row =>
        row.Authenticated != false && row.Models.Count > 0 &&
        (row.Usage?.Accounts is { } accounts ? accounts.Any(a => a.State == UsageAccountState.Unknown && a.Windows.Count == 0) : row.Usage is null && row.Plan is null));

    /// <summary>The menu row's one subtitle line for <paramref name="provider"/>: an account-wide rate limit, else the pool with the least left; null when nothing here reports one.</summary>
    public static string? MenuSubtitle(ModelOptions options, string provider, DateTimeOffset? at = null)
    {
        var now = at ?? DateTimeOffset.UtcNow;
        var row = options?.Row(provider);
        if (row is null) return null;
        if (row.Limit is { Account: true } limit && !Passed(limit.ResetsAt, now))
        {
            var detail = limit.ResetsAt is { } reset ? " · back " + UsageDates.Until(reset, now) : "";
            return "Rate limited" + detail;
        }
        // Blocks is rebuilt over this one row alone, so other providers' gauges cannot win the
        // subtitle.
        var blocks = Blocks(new ModelOptions(new[] { row }, "", ""), provider, now);
        var gauges = blocks.SelectMany(b => b.Gauges).ToList();
        if (gauges.Count == 0) return null;
        // MinBy picks the pool with the least left, and on a tie the first.
        var most = gauges.MinBy(g => g.Left);
        return most.Title + " · " + most.LeftText;
    }

    /// <summary>Rate-limit windows as plan pools: used over the full window, so a bar and a pace line work the same as for a plan.</summary>
    private static List<UsageGauge> WindowGauges(IReadOnlyList<UsageWindow> windows, string id, DateTimeOffset now)
        => windows.Select((w, i) => MakeGauge($"{id}.{i}", w.Label, 1.0 - w.UsedPercent / 100.0, w.ResetsAt, now)).ToList();

    /// <summary>One pool: a tidy window title, the share that counts left over, and the answer for how it lasts until then.</summary>
    private static UsageGauge MakeGauge(string id, string title, double left, DateTimeOffset? resetsAt, DateTimeOffset now)
    {
        var label = title.Length == 0 ? "Allowance" : title;
        // A reset that has passed is a new allowance and a fresh answer, so the old share says nothing true. RefilledNote is the sheet's own "Refilled".
        if (Passed(resetsAt, now)) return new UsageGauge(id, label, 1.0, RefilledNote.ToLowerInvariant(), null, null, null);
        // A non-finite share counts as nothing left, and any share is clamped to 0–1 before it
        // reaches a bar.
        var fraction = Math.Max(0, Math.Min(1, double.IsFinite(left) ? left : 0));
        var (marker, pace) = Pace(fraction, resetsAt, WindowLength(title), now);
        return new UsageGauge(id, label, fraction, resetsAt is { } at ? "resets " + UsageDates.Until(at, now) : null, resetsAt, marker, pace);
    }

    /// <summary>A pool's length from its title, or null when the API left it unnamed: pace needs both ends of the window.</summary>
    public static TimeSpan? WindowLength(string title)
    {
        string t = title.ToLowerInvariant();
        // Checks run in order, so a title naming both a session and a week counts as 5 hours.
        if (t.Contains("session") || t.Contains("5-hour") || t.Contains("5 hour") || t.Contains("5h")) return TimeSpan.FromHours(5);
        if (t.Contains("week")) return TimeSpan.FromDays(7);
        if (t.Contains("month")) return TimeSpan.FromDays(30);
        // A bare "day" counts only as the whole title.
        if (t.Contains("today") || t.Contains("daily") || t == "day") return TimeSpan.FromDays(1);
        return null;
    }

    /// <summary>Whether the draw runs out before this pool comes due. Used up at half a percent left or less. Absent when the window or the reset is unknown; steady inside the first 10% of the window (at least ten minutes, too little elapsed to extrapolate), when barely anything is used, or when the projected run-out comes no earlier than 80% of the time to the reset. Otherwise when it runs out.</summary>
    public static (double? Marker, UsagePace? Pace) Pace(double left, DateTimeOffset? resetsAt, TimeSpan? length, DateTimeOffset now)
    {
        double? marker = null;
        double elapsed = 0, toReset = 0;
        if (resetsAt is { } at && length is { } window)
        {
            toReset = (at - now).TotalSeconds;
            // The marker only exists when the reset lies within 105% of the window, so a reset
            // farther off than the title's window allows yields no marker and no pace. For a
            // 5-hour pool resetting in 3 hours, elapsed is 2 hours and the marker is 0.4.
            if (toReset > 0 && toReset <= window.TotalSeconds * 1.05)
            {
                elapsed = Math.Max(0, window.TotalSeconds - toReset);
                marker = Math.Min(1, elapsed / window.TotalSeconds);
            }
        }
        // Checked before the window test, so an exhausted pool reads as used up even when its
        // length or reset is unknown.
        if (left <= 0.005) return (marker, new UsagePace.UsedUp());
        if (marker is not { } m || length is not { } win) return (null, null);
        double used = 1.0 - left;
        // The early cut-off is the larger of a tenth of the window and ten minutes. That is 30
        // minutes for a 5-hour pool and 16.8 hours for a week.
        if (elapsed < Math.Max(win.TotalSeconds * 0.1, 600) || used <= 0.02) return (marker, new UsagePace.Steady());
        // At the current draw the remaining share lasts left × elapsed ÷ used seconds. For a 7-day
        // pool 3 days in with 60% used, that is 0.4 × 3 ÷ 0.6 = 2 days. The reset is 4 days off,
        // and 2 falls short of 0.8 × 4 = 3.2, so the pool runs out in 2 days.
        double paceNow = left * elapsed / used;
        // The 0.8 margin keeps a pool projected to last nearly to its reset from being flagged.
        return paceNow >= toReset * 0.8 ? (marker, new UsagePace.Steady()) : (marker, new UsagePace.RunsOut(UsageDates.Until(now.AddSeconds(paceNow), now)));
    }

    /// <summary>The single most-used pool on the current chat: drives the menu row's dot and its one subtitle line.</summary>
    public static (UsageBlock Block, UsageGauge Gauge)? Headline(IReadOnlyList<UsageBlock> blocks)
    {
        var pairs = blocks.Where(b => b.Current).SelectMany(b => b.Gauges.Select(g => (b, g))).ToList();
        return pairs.Count == 0 ? null : pairs.MinBy(p => p.g.Left);
    }

    /// <summary>"Updated just now" / "… min ago" / a clock time from <paramref name="updated"/>; "Offline" over it while offline. Null = nothing to say next to "Usage & limits".</summary>
    public static string? Freshness(DateTimeOffset? updated, DateTimeOffset now, bool offline)
    {
        if (updated is not { } at) return offline ? BalanceOffline : null;
        // Minutes are truncated, so 59.9 minutes reads "59 min ago". A timestamp in the future
        // gives a negative count and reads "just now".
        var minutes = (int)(now - at).TotalMinutes;
        string when = minutes < 1 ? "Updated just now"
            : minutes < 60 ? $"Updated {minutes} min ago"
            : "Updated " + at.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        // Lowercased so the text after "Offline · " reads as one sentence.
        return offline ? "Offline · " + when.Replace("Updated", "updated") : when;
    }

    /// <summary>A 0–1 share as rounded half-up on the positive side — what this sheet has always printed ("99.5%" → "100%"), and what an allowance is read as.</summary>
    public static string Percent(double fraction)
        => (int)Math.Round(Math.Max(0, Math.Min(1, fraction)) * 100, MidpointRounding.AwayFromZero) + "%";

    /// <summary>
    /// The known API labels get fixed wording. Any other falls back to the gauge's own title, else
    /// to the label title-cased.
    /// </summary>
    private static string PlanWord(PlanUsage.Gauge g) => g.Label switch
    {
        "day" => "Today", "week" => "This Week", "month" => "This Month", "top_tier" => "Large Models",
        _ => g.Title.Length == 0 ? System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(g.Label) : g.Title,
    };

    /// <summary>Taltedex&apos; provider name ("GMI Cloud"), then its dashboard name, then the bare slug.</summary>
    public static string ProviderTitle(ModelProviderRow row)
    {
        // Falls back from the catalog name to the dashboard name to the slug, taking the first
        // that is not empty.
        var catalogName = ModelNames.PlainProviderName(row.Name);
        if (catalogName.Length > 0) return catalogName;
        var dashboardName = ModelNames.ProviderDisplayName(row.Slug);
        return dashboardName.Length == 0 ? row.Slug : dashboardName;
    }

    /// <summary>The <c>credits_lines</c> of a finished <c>/usage</c> answer (at its top or inside its <c>usage</c> object), trimmed, without the lines that hold no letter or digit.</summary>
    public static IReadOnlyList<string> CreditLines(JsonNode answer)
    {
        var lines = new List<string>();
        // A top-level credits_lines wins over one nested under usage.
        var source = J.Arr(answer, "credits_lines") ?? J.Arr(J.Obj(answer, "usage"), "credits_lines") ?? new JsonArray();
        // Lines with no letter or digit, such as rules or blanks, are dropped after trimming.
        lines.AddRange(source.Select(J.AsString).OfType<string>().Select(line => line.Trim()).Where(line => line.Any(char.IsLetterOrDigit)));
        return lines;
    }

    /// <summary>One row of the chat's figures: its label, a formatted value, an optional short secondary line, and an optional 0–1 bar.</summary>
    public sealed record ChatRow(string Label, string Value, string? Note = null, double? Bar = null);

    /// <summary>The rows of a finished <c>/usage</c> answer's <c>usage</c> object, already worded for this sheet. <paramref name="price"/>, when given, is the model&apos;s price per million tokens (<c>Included</c>, <c>Free</c> or a figure) and becomes the cost row&apos;s secondary line. The prompt cache row reads the answer's warm-until time, else <paramref name="warmUntil"/> (the session's), at <paramref name="now"/>.</summary>
    public static IReadOnlyList<ChatRow> ChatRows(JsonNode answer, string? price = null, DateTimeOffset? now = null, double? warmUntil = null)
    {
        var rows = new List<ChatRow>();
        // An answer without a usage object is read as the usage object itself.
        var u = J.Obj(answer, "usage") ?? answer as JsonObject;
        long? Count(string key) => J.Num(u, key) is { } number && double.IsFinite(number) && number >= 0 ? (long)number : null;
        if (u is null) return rows;

        if (Count("context_max") is { } maximum && maximum > 0)
        {
            // Used is capped at the maximum so the "left" figure is never negative.
            var used = Math.Min(Count("context_used") ?? 0, maximum);
            var reported = J.Num(u, "context_percent");
            double percentage = reported is { } r ? r : used / (double)maximum * 100;
            // A reported context_percent wins over the ratio, but both are clamped to 0–100 with
            // non-finite read as 0. For example, 50,000 of 200,000 gives 25%.
            int percent = (int)Math.Round(Math.Max(0, Math.Min(100, double.IsFinite(percentage) ? percentage : 0)), MidpointRounding.AwayFromZero);
            var note = $"{Tokens(used)} of {Tokens(maximum)} · {Tokens(maximum - used)} left";
            if (Count("compressions") is { } squeezed && squeezed > 0) note += $" · compressed {squeezed}×";
            rows.Add(new ChatRow("Context", $"{(J.Bool(u, "context_estimated") is true ? "~" : "")}{percent}%", note, percent / 100.0));
        }
        if (Count("total") is { } total && total > 0)
        {
            // Input stands in for prompt when prompt is missing or zero.
            var prompt = Count("prompt") is { } p && p > 0 ? p : Count("input") ?? 0;
            var detail = new List<string>();
            if (prompt > 0 || Count("output") is > 0) detail.Add(Tokens(prompt) + " in · " + Tokens(Count("output") ?? 0) + " out");
            if (Count("reasoning") is { } reasoning && reasoning > 0) detail.Add(Tokens(reasoning) + " reasoning");
            rows.Add(new ChatRow("Tokens", Tokens(total), detail.Count == 0 ? null : string.Join(" · ", detail)));
        }
        // The cached count is derived from prompt, so the cache row needs prompt above zero. A NaN
        // hit fails hit >= 0. With hit 40 and prompt 10,000 the note reads "~4K from cache".
        if (J.Num(u, "cache_hit_pct") is { } hit && hit >= 0 && Count("prompt") is { } prompted && prompted > 0)
        {
            var percent = Math.Min(100, hit);
            int bar = (int)Math.Round(percent, MidpointRounding.AwayFromZero);
            var hitRate = new List<string> { "~" + Tokens((long)Math.Round(prompted * percent / 100)) + " from cache" };
            if (Count("input") is { } fresh && fresh > 0) hitRate.Add(Tokens(fresh) + " new");
            rows.Add(new ChatRow("Cache", $"{bar}%", string.Join(" · ", hitRate), bar / 100.0));
        }
        string? calls = Count("calls") is { } count && count > 0 ? $"{count} call" + (count == 1 ? "" : "s") : null;
        string? speed = J.Num(u, "avg_latency_s") is { } latency && latency > 0 ? Decimal(latency, 1) + " s a call" : null;
        if (J.Num(u, "avg_tps") is { } rate && rate > 0)
        {
            var pace = new[] { speed, calls }.OfType<string>().ToList();
            // Below 10 tokens/s one decimal shows, else whole numbers, so 7.25 prints "7.3" and
            // 42.6 prints "43".
            rows.Add(new ChatRow("Speed", Decimal(rate, rate < 10 ? 1 : 0) + " tokens/s", pace.Count == 0 ? null : string.Join(" · ", pace)));
        }
        else if (Count("calls") is { } alone && alone > 0) rows.Add(new ChatRow("Calls", alone.ToString(System.Globalization.CultureInfo.InvariantCulture), speed));
        if (J.Num(u, "cost_usd") is { } cost && double.IsFinite(cost) && cost > 0)
        {
            string? points = null!;
            var trimmed = price?.Trim(); if (trimmed != null && trimmed.Length > 0) points = trimmed == "Included" ? "Included in your plan" : trimmed == "Free" ? "Free model" : trimmed + " per 1M";
            // Costs under a cent print four decimals, so 0.0042 reads "$0.0042" rather than
            // "$0.00".
            rows.Add(new ChatRow("Cost", "$" + cost.ToString(cost < 0.01 ? "F4" : "F2", System.Globalization.CultureInfo.InvariantCulture), points));
        }
        // A live cache says until when it stays warm; a cold one says only that.
        var warm = PromptCacheClock.ExtractWarmUntil(answer) ?? warmUntil;
        if (PromptCacheClock.ShortValue(warm, now) is { } cache)
            rows.Add(new ChatRow("Prompt Cache", cache,
                warm is double until && PromptCacheClock.IsLive(until, now) == true ? "Warm until " + PromptCacheClock.UntilLabel(until) : null));
        return rows;
    }

    public static string Decimal(double value, int places)
    {
        var text = value.ToString("F" + places, System.Globalization.CultureInfo.InvariantCulture);
        // The decimals are dropped only when they are all zeros, so 3.00 prints "3" but 2.50 stays
        // "2.50".
        if (places > 0 && text.EndsWith("." + new string('0', places), StringComparison.Ordinal)) text = text[..^(places + 1)];
        return text;
    }

    /// <summary>"842", "29.2K", "1.2M", "701.4B", "1.2T" — %g-style with one decimal, ".0" dropped, capped.</summary>
    public static string Tokens(long value)
    {
        if (value < 1000) return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var number = value / 1000.0;
        foreach (var suffix in new[] { "K", "M", "B", "T" })
        {
            // The 999.95 cut-off stops one-decimal rounding from printing "1000.0K". 999,960
            // becomes 0.99996M, which prints as "1M".
            if (number < 999.95)
            {
                var text = number.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
                if (text.EndsWith(".0", StringComparison.Ordinal)) text = text[..^2];
                return text + suffix;
            }
            number /= 1000;
        }
        // Reached only past 999.95 trillion, which a long can exceed.
        return "999T+";
    }

    public const string Quavavan = "quavavan";

    /// <summary>The provider-to-balance records inside Taltedex&apos;s own <c>/usage</c> answer: one <c>Provider:</c> heading per paragraph, then that provider&apos;s <c>Credits balance:</c> (for Quavavan <c>Total usable:</c>) line. A balance the answer could not read holds no slot, so a later line for that provider may still assign one.</summary>
    public static IReadOnlyDictionary<string, UsageBalance> ReportedBalances(string text)
    {
        var balances = new Dictionary<string, UsageBalance>();
        string? provider = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Replace("**", "").Trim();
            // A blank line or a 📈 line closes the paragraph. Balance lines after it are ignored
            // until the next Provider: heading.
            if (line.Length == 0 || line.StartsWith("📈", StringComparison.Ordinal)) { provider = null; continue; }
            if (line.StartsWith("Provider: ", StringComparison.Ordinal))
            {
                // Ten characters is the length of "Provider: ". Only the first word of the name is
                // kept, lowercased to compare with slugs.
                provider = line[10..].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant();
                continue;
            }
            // Only the first readable balance per provider counts. A figure that Dollars rejects
            // sets nothing, so a later line can still fill the slot.
            if (provider is null || balances.ContainsKey(provider)) continue;
            string marker = provider == Quavavan ? "Total usable:" : "Credits balance:";
            if (!line.StartsWith(marker, StringComparison.Ordinal)) continue;
            var figure = line[marker.Length..].Trim();
            // Quavavan never maps to Unlimited. Its Total usable: line must parse as dollars.
            if (provider != Quavavan && figure == "unlimited") { balances[provider] = new UsageBalance.Unlimited(); continue; }
            var dollars = Dollars(figure);
            if (dollars is not null) balances[provider] = new UsageBalance.Amount(dollars);
        }
        return balances;
    }

    /// <summary>Quavavan&apos;s balance from its billing state: none for a free-tier account; when signed in, the spendable total, else the displayed balance, else the balance in dollars; otherwise the error it reports, if any.</summary>
    public static UsageBalance QuavavanBalance(JsonNode state)
    {
        // A free-tier account shows no balance even when it reports one.
        if (J.Bool(state, "free_tier_account") is true) return new UsageBalance.Unavailable();
        if (J.Bool(state, "logged_in") is true)
        {
            var usage = J.Obj(state, "usage");
            var dollars = J.Bool(usage, "available") is true && J.Str(usage, "total_spendable_display") is { } spendable ? Dollars(spendable) : null;
            dollars ??= J.Str(state, "balance_display") is { } display ? Dollars(display) : null;
            dollars ??= J.Str(state, "balance_usd") is { } usd ? Dollars("$" + usd) : null;
            if (dollars is not null) return new UsageBalance.Amount(dollars);
        }
        var error = J.Str(state, "error")?.Trim();
        if (error is { Length: > 0 }) return new UsageBalance.Failed(error);
        return new UsageBalance.Unavailable();
    }

    /// <summary>The one &apos;$&apos;-then-digits shape a balance carries, with an optional minus before or after the dollar sign.</summary>
    private static readonly Regex DollarsRx = new("^(-\\$|\\$-?)[0-9][0-9,]*(\\.[0-9]+)?$");

    public static string? Dollars(string text)
    {
        var trimmed = text.Trim();
        if (!DollarsRx.IsMatch(trimmed)) return null;
        // Every minus and dollar sign is stripped and one leading sign is rebuilt, so "$-5" and
        // "-$5" both become "-$5". Commas stay as written.
        var digits = trimmed.Replace("-", "").Replace("$", "");
        return (trimmed.Contains('-') ? "-$" : "$") + digits;
    }

    /// <summary>Providers whose balance Taltedex reports only inside a chat that uses them.</summary>
    public static readonly HashSet<string> BalanceInItsOwnChat = new() { "openrouter", "openai-codex" };

    /// <summary>One balance row per signed-in provider with models and no plan block, the current chat's provider first, each title once.</summary>
    public static IReadOnlyList<UsageBalanceRow> BalanceRows(ModelOptions options, IReadOnlyList<UsageBlock> blocks,
                                                             string? currentProvider, UsageRead<IReadOnlyDictionary<string, UsageBalance>> report,
                                                             UsageRead<JsonNode> billing, bool offline)
    {
        // Any provider that produced a usage block is left out of the balance rows, not only one
        // with a plan.
        var planned = blocks.Select(b => b.Provider).ToHashSet();
        var asked = new HashSet<string>();
        var reported = report is UsageRead<IReadOnlyDictionary<string, UsageBalance>>.Done done ? done.Value : new Dictionary<string, UsageBalance>();
        var quavavan = billing is UsageRead<JsonNode>.Done received ? QuavavanBalance(received.Value) : null;
        // Only a report never asked for while online earns the "once this chat has started" note.
        bool unasked = report is UsageRead<IReadOnlyDictionary<string, UsageBalance>>.NotAsked && !offline;
        var rows = new List<UsageBalanceRow>();
        // The current chat's provider first, then the rest in their own order.
        var ordered = options.Providers.Where(r => r.Matches(currentProvider)).Concat(options.Providers.Where(r => !r.Matches(currentProvider)));
        foreach (var row in ordered)
        {
            var title = ProviderTitle(row);
            if (row.Authenticated == false || planned.Contains(row.Slug) || row.Models.Count == 0) continue;
            // Rows are deduplicated by display title, and the current provider comes first. Two
            // slugs sharing a title therefore show only the current one's balance, or else the
            // first listed.
            if (!asked.Add(title)) continue;
            var isCurrent = row.Matches(currentProvider);
            var candidates = new List<UsageBalance>();
            if (reported.TryGetValue(row.Slug, out var reply)) candidates.Add(reply);
            else if (isCurrent && BalanceInItsOwnChat.Contains(row.Slug) || row.Slug == Quavavan) candidates.Add(Waiting(report, offline));
            // Quavavan can hold two offers, the report's and its billing state's. Rank picks whichever
            // says more.
            if (row.Slug == Quavavan && billing is not UsageRead<JsonNode>.NotAsked) candidates.Add(quavavan ?? Waiting(billing, offline));
            // MaxBy keeps the first of equal ranks, so a reported balance beats the billing one
            // when both carry a figure.
            var balance = candidates.Count == 0 ? (UsageBalance)new UsageBalance.Unavailable() : candidates.MaxBy(Rank)!;
            string? note = balance switch
            {
                UsageBalance.Failed failed => failed.Why,
                UsageBalance.Unavailable when !isCurrent && BalanceInItsOwnChat.Contains(row.Slug) => BalanceElsewhereNote,
                UsageBalance.Unavailable when unasked && (isCurrent && BalanceInItsOwnChat.Contains(row.Slug) || row.Slug == Quavavan && quavavan is null) => BalanceNotStartedNote,
                _ => null,
            };
            rows.Add(new UsageBalanceRow(row.Slug, title, isCurrent, balance, note));
        }
        return rows;
    }

    /// <summary>The stand-in for a balance that has not arrived: offline while offline; otherwise checking while pending, the failure once it failed, else unavailable.</summary>
    private static UsageBalance Waiting<T>(UsageRead<T> read, bool offline)
        => read is UsageRead<T>.NotAsked ? (offline ? (UsageBalance)new UsageBalance.Offline() : new UsageBalance.Unavailable())
         : read is UsageRead<T>.Pending ? (offline ? (UsageBalance)new UsageBalance.Offline() : new UsageBalance.Checking())
         : read is UsageRead<T>.Failed failed ? (offline ? (UsageBalance)new UsageBalance.Offline() : new UsageBalance.Failed(failed.Why))
         : new UsageBalance.Unavailable();

    /// <summary>Which of two offers for one balance row wins: a figure, then checking, then a failure, then offline, then nothing.</summary>
    private static int Rank(UsageBalance b) => b switch
    {
        UsageBalance.Amount or UsageBalance.Unlimited => 5,
        UsageBalance.Checking => 4,
        UsageBalance.Failed => 3,
        UsageBalance.Offline => 2,
        _ => 1,
    };
}
