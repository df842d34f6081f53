/*
 * Replays timed window reports and stacking orders into a list of desktop looks. Both inputs are
 * merged into one time-ordered list. Each entry updates a shared per-key state, a first-seen list
 * and the current order. A look holding every shown window, sorted by position, is then taken at
 * that entry's time.
 */
namespace TorveTra.Core;

/// <summary>What the desktop looked like at one moment: every shown window's frame, in stacking order
/// (frontmost first).</summary>
public sealed record WindowLook(double Time, IReadOnlyList<(string Key, RectD Frame)> Windows);

/// <summary>One window's state as it was last reported.</summary>
public readonly record struct WindowReport(double Time, string Key, RectD Frame, bool Shown, bool Active);

public static class WindowLooks
{
    /// <summary>Those reports, carried along: one look per moment, each holding every window shown at
    /// it at its most recent frame. <c>stacking</c> gives the order the windows stand in from each
    /// moment on; a key it doesn't name stands behind those it does, an active one first, the others in
    /// the order they were first reported.</summary>
    public static List<WindowLook> FromReports(
        IEnumerable<WindowReport> reports, IEnumerable<(double Time, IReadOnlyList<string>? Order)> stacking)
    {
        // Reports and stacking entries, in order: a report replaces that key's state and joins the
        // stacking; a stacking entry replaces the order.
        var ordered = reports.Select(r => (r.Time, Report: (WindowReport?)r, Order: (IReadOnlyList<string>?)null))
                             .Concat(stacking.Select(s => (s.Time, (WindowReport?)null, s.Order)))
                             .OrderBy(e => e.Time).ToList();

        var state = new Dictionary<string, WindowReport>();
        var seen = new List<string>();                                  // when each key was introduced
        // Until a stacking entry arrives, the order is empty, so every window is placed by the
        // rule for unnamed keys.
        IReadOnlyList<string> order = Array.Empty<string>();
        var looks = new List<WindowLook>();

        // OrderBy is stable, so entries with equal times keep their input order: reports come
        // before stacking entries.
        foreach (var (time, report, newOrder) in ordered)
        {
            if (report is { } r)
            {
                // State is kept for hidden windows too; they are left out only when the look is
                // built.
                state[r.Key] = r;
                if (!seen.Contains(r.Key)) seen.Add(r.Key);
            }
            // Report entries carry a null order, so they leave the current order in place.
            if (newOrder is not null) order = newOrder;

            int Position(string key)
            {
                var index = order.ToList().IndexOf(key);
                // With order [a, b], an unnamed key sits at 2 if it is active, or at 3 plus its
                // first-seen index if not. Active unnamed windows therefore come before inactive
                // ones, and inactive ones keep the order in which they were first reported.
                return index >= 0 ? index : order.Count + (state[key].Active ? 0 : 1 + seen.IndexOf(key));
            }

            var shown = state.Values.Where(w => w.Shown).OrderBy(w => Position(w.Key))
                             .Select(w => (w.Key, w.Frame)).ToList();
            // When two entries share a moment, the later one's state is the one that stands, so two
            // looks at a moment make one.
            if (looks.Count > 0 && looks[^1].Time == time) looks[^1] = new WindowLook(time, shown);
            else looks.Add(new WindowLook(time, shown));
        }
        return looks;
    }
}
