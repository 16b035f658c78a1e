namespace SyneVan;

/// <summary>
/// Minute-by-minute schedules of walks that switch between on and off.
/// Pure functions over their inputs to keep them testable.
/// </summary>
internal static class RollingNightWalk
{
    /// <summary>
    /// Run the simulation. Each walk: starting on/off state, elapsed minutes.
    /// night[i]: is minute i a night minute? A walk flips once its elapsed count
    /// reaches the cut for its state (onCut/offCut at night, onHours/offHours
    /// otherwise). Returns [walkIndex][minuteIndex] = walk is on.
    /// </summary>
    internal static bool[][] Run(IReadOnlyList<(bool on, int elapsed)> seeds, IReadOnlyList<bool> night,
        int onHours, int offHours, int onCut, int offCut) {
        var n = seeds.Count;
        var minutes = night.Count;
        var walking = new bool[n][];
        for (var i = 0; i < n; i++) walking[i] = new bool[minutes];

        var on = new bool[n];
        var elapsed = new int[n];
        var held = new bool[n];
        var due = new bool[n];
        var flips = new bool[n];

        for (var w = 0; w < n; w++)
        {
            on[w] = seeds[w].on;
            elapsed[w] = Math.Max(0, seeds[w].elapsed);
        }

        for (var w = 0; w < minutes; w++)
        {
            // The minute records each walk's state before any flip, so a flip first shows up in
            // the next minute.
            for (var i = 0; i < n; i++) walking[i][w] = on[i];

            for (var i = 0; i < n; i++)
            {
                // The cut depends on the walk's state and on whether this is a night minute.
                var cut = on[i] ? (night[w] ? onCut : onHours) : (night[w] ? offCut : offHours);
                // The flip is due when this minute brings the elapsed count to the cut; a cut of 0
                // or 1 flips on every minute.
                due[i] = elapsed[i] + 1 >= cut;
                flips[i] = due[i];
            }

            // This only clears flips already marked due, so it can delay a walk but never start an
            // early flip.
            void Settle(bool state, int normalHours)
            {
                // Among the due walks in this state, the longest-running one
                // flips; the others are held back once per stretch, provided
                // they are still at least two minutes short of normalHours.
                var normal = -1;
                // Only the highest elapsed count is kept, so every walk that ties with it flips
                // together.
                for (var i = 0; i < n; i++)
                    if (due[i] && on[i] == state && elapsed[i] > normal)
                        normal = elapsed[i];
                if (normal < 0) return;
                for (var i = 0; i < n; i++)
                {
                    if (!(due[i] && on[i] == state && elapsed[i] != normal && !held[i])) continue;
                    // A walk within two minutes of normalHours is never held back, and held clears
                    // only when the walk flips.
                    if (held[i] || elapsed[i] + 2 > normalHours) continue;
                    flips[i] = false;
                    held[i] = true;
                }
            }
            // On-walks settle before off-walks.
            Settle(true, onHours);
            // Holds depend only on the due flags and elapsed counts from the start of the minute,
            // so both settle passes see the same snapshot.
            Settle(false, offHours);

            for (var i = 0; i < n; i++)
            {
                if (flips[i]) { on[i] = !on[i]; elapsed[i] = 0; held[i] = false; }
                else elapsed[i]++;
            }
        }

        return walking;
    }

    /// <summary>
    /// Copy <paramref name="on"/> and, for each on-stretch that ends before the
    /// last minute, switch off its trailing night minutes (at most
    /// <paramref name="budget"/> of them), unless that would leave a minute of
    /// the span with no walk on. Walks with identical schedules share spans.
    /// </summary>
    internal static bool[][] Trim(
        IReadOnlyList<bool[]> on, IReadOnlyList<bool> night, int budget) {
        var n = on.Count;
        var minutes = night.Count;
        bool[][] result = new bool[n][];
        for (var w = 0; w < n; w++) result[w] = (bool[])on[w].Clone();
        if (n == 0 || minutes == 0 || budget <= 0) return result;

        // Walks with identical schedules map to the first walk that has it.
        var equiv = new int[n];
        var canonicalByPattern = new Dictionary<string, int>();
        for (int i = 0; i < n; i++)
        {
            // The pattern key takes one character per minute, so walks only share a key when their
            // whole schedules match.
            string pat = new string(on[i].Select(b => b ? '1' : '0').ToArray());
            if (!canonicalByPattern.TryGetValue(pat, out int c))
            { c = i; canonicalByPattern[pat] = i; }
            equiv[i] = c;
        }
        // Trailing night span of each maximal on-stretch, grouped by schedule.
        var eligible = new List<(System.Collections.Generic.List<int> walks, int start, int end)>();
        var bySpan = new Dictionary<(int pattern, int start, int end), int>();
        for (var w = 0; w < n; w++)
        {
            var i = 0;
            while (i < minutes)
            {
                if (!on[w][i]) { i++; continue; }
                int start = i;
                while (i < minutes && on[w][i]) i++;
                int end = i - 1;
                // i already points past the stretch, so continuing here moves on to the next
                // stretch.
                if (end == minutes - 1) continue;   // runs to the last minute — left as is.

                int lim = 0;
                int b = end;
                // This walks back from the end of the stretch over consecutive night minutes,
                // capped at budget, so the span is the last lim minutes of the stretch.
                while (b >= start && lim < budget && night[b]) { b--; lim++; }
                if (lim == 0) continue;             // does not end at night.
                // Keying on the representative walk makes identically scheduled walks share one
                // span, which is then cleared or kept as a whole.
                var key = (equiv[w], b + 1, end);
                if (!bySpan.TryGetValue(key, out var k))
                {
                    k = eligible.Count;
                    bySpan[key] = k;
                    eligible.Add((new System.Collections.Generic.List<int>(), b + 1, end));
                }
                eligible[k].walks.Add(w);
            }
        }

        // Count, per minute, the walks that stay on outside the candidate spans;
        // a span is cleared only if every one of its minutes stays covered.
        var outlookCover = new int[minutes];
        for (var w = 0; w < n; w++)
            for (var i = 0; i < minutes; i++) if (result[w][i]) outlookCover[i]++;
        // Every walk in every candidate span is taken off first, so each span is judged against
        // cover that assumes all spans get cleared.
        foreach (var sp in eligible)
            foreach (var w in sp.walks)
                for (var b = sp.start; b <= sp.end; b++) outlookCover[b]--;
        foreach (var sp in eligible)
        {
            var walks = sp.walks;
            int span = sp.start, end = sp.end;
            bool displaced = false;
            for (var b = span; b <= end && !displaced; b++) if (outlookCover[b] == 0) displaced = true;
            // A kept span adds its walks back, which can let later spans in the list clear where
            // they would otherwise leave a minute uncovered.
            if (displaced) { foreach (var w in walks) for (var b = span; b <= end; b++) outlookCover[b] += 1;
                             continue; }
            foreach (var w in walks)
                for (var b = span; b <= end; b++) result[w][b] = false;
        }
        return result;
    }
}
