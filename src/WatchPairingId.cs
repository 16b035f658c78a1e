namespace SyneVan;

/// <summary>Short-ID rules for Personal Watch pairing.</summary>
public static class WatchPairingId
{
    /// <summary>Characters shown for a generated pairing ID (GUID "N" without dashes).</summary>
    public const int DisplayLength = 12;

    const int MinPrefix = 8;

    /// <summary>
    /// Dropping dashes lets a dashed GUID resolve as its 32-char form.
    /// </summary>
    public static string Normalise(string raw) => (raw ?? "").Trim().Replace("-", "").ToLowerInvariant();

    /// <summary>Shortest leading N that is unique among all watches (never below DisplayLength).</summary>
    public static string Format(Guid id, IEnumerable<Guid>? all = null)
    {
        var full = id.ToString("N");
        var others = (all ?? Enumerable.Empty<Guid>()).Where(g => g != id).Select(g => g.ToString("N")).ToList();
        // Grows from 12 chars until no other watch ID shares the prefix. If even 31 chars collide,
        // the full 32-char ID is returned.
        for (var len = DisplayLength; len < full.Length; len++)
        {
            var candidate = full[..len];
            if (!others.Any(o => o.StartsWith(candidate, StringComparison.Ordinal)))
                return candidate;
        }
        return full;
    }

    /// <summary>Resolve normalised input against known watch IDs (exact or unambiguous prefix ≥ 8).</summary>
    public static Guid? Resolve(string? raw, IEnumerable<Guid> candidates)
    {
        var n = Normalise(raw);
        if (n.Length == 0) return null;
        var list = candidates.Distinct().ToList();
        foreach (var g in list)
            if (string.Equals(g.ToString("N"), n, StringComparison.Ordinal))
                return g;
        // Prefixes may be shorter than the 12 shown, down to 8, if they still match one watch.
        if (n.Length < MinPrefix) return null;
        Guid? hit = null;
        foreach (var g in list)
            if (g.ToString("N").StartsWith(n, StringComparison.Ordinal))
            {
                // A second prefix match makes the input ambiguous, so nothing resolves rather than
                // picking one.
                if (hit != null) return null;
                hit = g;
            }
        return hit;
    }
}
