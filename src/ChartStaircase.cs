namespace SyneVan;

internal static class ChartStaircase
{
    /// <summary>
    /// Draw order for a group of buoys lit at the same instant: the earlier a buoy's chosen lit run
    /// starts, the earlier it is drawn, and ties go by where that run ends. Buoys that are never on
    /// go last; remaining ties stay in their listed order.
    /// </summary>
    internal static int[] Order(IReadOnlyList<bool[]> on)
    {
        // Key is the start of each buoy's chosen run. int.MaxValue marks a buoy that is never lit.
        int[] keys = Keys(on);
        int[] ends = new int[on.Count];
        for (int i = 0; i < on.Count; i++)
        {
            if (keys[i] == int.MaxValue)
            {
                ends[i] = int.MaxValue;
                continue;
            }

            // The end is the index just past the run. For example, a mask true at 3 to 5 gives key
            // 3 and end 6.
            int j = keys[i];
            while (j < on[i].Length && on[i][j]) j++;
            ends[i] = j;
        }

        // OrderBy and ThenBy are stable, so full ties keep their listed order.
        return Enumerable.Range(0, on.Count)
            .OrderBy(i => keys[i])
            .ThenBy(i => ends[i])
            .ToArray();
    }

    /// <summary>
    /// The key each buoy's lit run stands in the draw order by. A buoy that is never lit has no run, so
    /// it is parked at the top rather than left to sort among the lit ones.
    /// </summary>
    internal static int[] Keys(IReadOnlyList<bool[]> on)
    {
        int n = on.Count;

        // The starts of each buoy's longest runs, in the order they occur.
        var runs = new List<int>[n];
        for (int i = 0; i < n; i++)
        {
            bool[] mask = on[i];
            var found = new List<int>();
            int best = 0;

            int k = 0;
            while (k < mask.Length)
            {
                if (!mask[k]) { k++; continue; }

                int start = k;
                while (k < mask.Length && mask[k]) k++;

                int len = k - start;
                // A longer run replaces the ones kept so far. An equal-length run is added, so
                // every longest run is a candidate.
                if (len > best) { best = len; found.Clear(); found.Add(start); }
                else if (len == best) found.Add(start);
            }

            runs[i] = found;
        }

        // The median first run start across the buoys that have one.
        var starts = new List<int>();
        for (int i = 0; i < n; i++)
        {
            if (runs[i].Count > 0) starts.Add(runs[i][0]);
        }

        starts.Sort();

        double median = 0;
        if (starts.Count > 0)
        {
            // For an even count the two middle starts are averaged: starts 2 and 5 give 3.5.
            median = starts.Count % 2 == 1
                ? starts[starts.Count / 2]
                : (starts[starts.Count / 2 - 1] + starts[starts.Count / 2]) / 2.0;
        }

        // Each buoy then votes with the run that lies nearest the median; the key is where that
        // run starts, a buoy that is never lit parked at the top.
        var keys = new int[n];
        for (int i = 0; i < n; i++)
        {
            if (runs[i].Count == 0) { keys[i] = int.MaxValue; continue; }

            int best = runs[i][0];
            double bestDist = Math.Abs(best - median);
            foreach (int start in runs[i])
            {
                double d = Math.Abs(start - median);
                // The comparison is strict, so an equally near later run never displaces the
                // earlier one.
                if (d < bestDist) { bestDist = d; best = start; }
            }

            keys[i] = best;
        }

        return keys;
    }
}
