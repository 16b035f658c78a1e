namespace SyneVan;

// Finds what still holds a port, from netstat and tasklist output.
internal static class PortHolders
{
    // The process ids of lines whose local address ends in one of the ports and
    // whose foreign address ends in ":0", i.e. listeners.
    internal static SortedSet<int> ListeningProcessIds(string netstatOutput, IEnumerable<int> ports)
    {
        // Prefixing ":" keeps port 80 from matching an address ending in 8080.
        var suffixes = ports.Select(p => ":" + p).ToArray();
        var pids = new SortedSet<int>();
        foreach (var line in netstatOutput.Split('\n'))
        {
            // Null separators split on any whitespace, so the runs of spaces between netstat
            // columns and a trailing '\r' both vanish.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Needs at least five columns so the pid column exists; header and blank lines drop
            // out here.
            if (parts.Length >= 5 && parts[2].EndsWith(":0", StringComparison.Ordinal)   // a listener's foreign address
                && int.TryParse(parts[4], out var pid)
                && suffixes.Any(s => parts[1].EndsWith(s, StringComparison.Ordinal)))
                pids.Add(pid);
        }
        // A SortedSet drops a pid that listens on several of the ports, and gives them back in
        // ascending order.
        return pids;
    }

    // The services column of the first quoted CSV row from tasklist, which
    // holds the service names comma-separated inside one cell.
    internal static IReadOnlyList<string> ServiceNames(string tasklistCsv)
    {
        // Header and blank lines never start with a quote, so the first quoted line is the data
        // row; no such line gives an empty list.
        var row = tasklistCsv.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith('"'));
        if (row == null)
            return [];
        // Commas inside quotes stay in the cell, so the services cell survives as one column.
        var (cols, cur, quoted) = (new List<string>(), new System.Text.StringBuilder(), false);
        foreach (var ch in row)
            if (ch is '"') quoted = !quoted;
            else if (ch is ',' && !quoted) { cols.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        cols.Add(cur.ToString());
        // Fewer than three columns means there is no services cell.
        if (cols.Count < 3)
            return [];
        return [.. cols[2].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                          .Where(n => !n.Equals("N/A", StringComparison.OrdinalIgnoreCase))];
    }
}
