/*
 * Derives the welcome card's font sizes, symbol and button geometry and line metrics from a text
 * scale, a desktop flag and a UI percentage. It also hands the caller one brush per button key and
 * state. ManualClock keeps scheduled actions and runs them in due-time order only when Advance
 * moves its time forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Onboarding {
    /// <summary>
    /// The welcome card's type set and geometry, derived once per render so the
    /// several view-models that share the card cannot disagree. Pure value type:
    /// the view layer supplies the text scale and the tier.
    /// </summary>
    public readonly record struct WelcomeMetrics(
        double Title,
        double Body,
        double Detail,
        double Symbol,
        double SymbolTrack,
        double ButtonMinHeight,
        double ButtonCorner,
        WelcomeLine TitleLine,
        WelcomeLine LeadLine,
        double HeadlineLine,
        double DetailLine) {
        public const double Catalyst = 0.77;
        public const double SymbolGap = 10.780000000000001;
        public const double PointTextGap = 1.54;

        public static WelcomeMetrics For(double textScale, bool desktop, int uiPercent = 100) {
            // A non-finite, zero or negative text scale falls back to 1.
            double scale = double.IsFinite(textScale) && textScale > 0 ? textScale : 1;
            double ui = uiPercent / 100d;
            double factor = ui * (desktop ? 1.3 : 1.15);
            // Line metrics are produced only at scale 1 and 100% UI; otherwise the line values are
            // default or 0.
            bool ordinary = scale == 1 && uiPercent == 100;

            double Face(double standard, double desktopSize) {
                // Rounds to the nearest half point, then applies Catalyst. For example, mobile
                // body is 17 × 1.15 = 19.55, which rounds to 19.5 and becomes 15.015; desktop body
                // is 15 × 1.3 = 19.5, the same value.
                double f = Math.Round((desktop ? desktopSize : standard) * factor * 2, MidpointRounding.AwayFromZero) / 2;
                return (desktop ? Math.Max(15, f) : f) * Catalyst;
            }

            WelcomeLine Lines(double first, double pitch) =>
                ordinary ? new WelcomeLine(pitch * Catalyst, (first - pitch) * Catalyst) : default;

            double body = Face(17, 15);
            // At 100% UI, body is 15.015 on both tiers, so the ratio is 1 and continueText is 23 ×
            // scale.
            double continueText = 23 * (body / 15.015) * scale;
            // Arguments follow the record's positional order. At default mobile settings the
            // corner is ceil((23 + 8) / 2) = 16, times 0.77, which is 12.32.
            return new WelcomeMetrics(
                Face(34, 22),
                body,
                Face(15, 13.5),
                Face(20, 16),
                Math.Min(30 * scale, 52) * Catalyst,
                (34 * scale + 8) * Catalyst,
                (desktop ? 7.5 : Math.Ceiling((Math.Ceiling(continueText) + 8) / 2)) * Catalyst,
                desktop ? Lines(34, 34) : Lines(46, 47),
                Lines(24, desktop ? 27 : 26),
                ordinary ? 18.48 : 0,
                ordinary ? 16.17 : 0);
        }

        public static void ButtonBrushes(ThemeTokens t, bool dark, bool desktop, Action<string, Rgba> put) {
            Rgba fill = !dark && !desktop ? t.GroupedCard : t.Fill3;
            Rgba border = t.Label3.Alpha(desktop ? 0.55 : 0.28);
            // The empty state yields the base resource keys.
            foreach (var (state, wash) in new[] { ("", 0d), ("PointerOver", 0.05), ("Pressed", 0.1) }) {
                // The rest state keeps the base colour. Hover and press composite it onto the
                // page, then lay the label colour at the wash alpha over that.
                Rgba Face(Rgba under) =>
                    wash != 0 ? t.Label.Alpha(wash).Over(under.Over(t.Page)) : under;

                Rgba accent = Face(t.Tint);
                put("AccentButtonBackground" + state, accent);
                put("AccentButtonBorderBrush" + state, accent);
                put("AccentButtonForeground" + state, t.OnTint);
                put("ButtonBackground" + state, Face(fill));
                put("ButtonForeground" + state, t.Label);
                put("ButtonBorderBrush" + state, border);
            }
        }
    }
}

namespace Taltedex.Core.Offline {
    public sealed class ManualClock : ILaunchClock {
        public DateTimeOffset Now { get; private set; } = DateTimeOffset.UnixEpoch;
        /// <summary>
        /// Dispose on the handle only flags the timer. It stays listed, but Advance skips it.
        /// </summary>
        public IDisposable Schedule(TimeSpan after, Action run) {
            var h = new Handle();
            _timers.Add((Now + after, run, h));
            return h;
        }
        public void Advance(TimeSpan by) {
            var end = Now + by;
            while (true) {
                // Picks the earliest uncancelled timer due by the end time; OrderBy is stable, so
                // ties run in scheduling order.
                var due = _timers.Where(t => !t.Item3.Cancelled && t.Item1 <= end)
                    .OrderBy(t => t.Item1).FirstOrDefault();
                // When nothing matches, the default tuple carries a null action.
                if (due.Item2 is null) break;
                _timers.Remove(due);
                // Now moves to the due time before the callback runs, so timers the callback
                // schedules are relative to it and still run in this Advance if they fall due by
                // the end.
                Now = due.Item1;
                due.Item2();
            }
            Now = end;
        }
        private readonly List<(DateTimeOffset, Action, Handle)> _timers = new();
        private sealed class Handle : IDisposable {
            public bool Cancelled;
            public void Dispose() => Cancelled = true;
        }
    }
}
