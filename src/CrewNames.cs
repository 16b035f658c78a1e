namespace SyneVan;

/// <summary>
/// Friendly crew names, shortened only when needed.
///
/// A crew record stores <see cref="CrewMember.Name"/> (first name) and
/// <see cref="CrewMember.Surname"/> separately. Watches usually just want the
/// first name — but two crew can easily share one ("Alex", "Alex I",
/// "Alexa"), and an otherwise-duplicated list is useless for spotting who's
/// on at a glance.
///
/// So this centralises one policy: first name until that stops being
/// unambiguous, then first name plus as much of the surname as it takes to
/// tell confusable people apart, and a number when even that fails. Always
/// derived, never stored, so it updates itself as crew change.
/// </summary>
public static class CrewNames
{
    /// <summary>A first name shorter than this is never treated as a prefix
    /// of another, longer first name.</summary>
    private const int MinAbbreviationLength = 2;

    /// <summary>Display name for every named person in a schedule, keyed by id.
    /// Disambiguation compares every pair, so the table is computed up front
    /// rather than per cell.</summary>
    public static Dictionary<Guid, string> ForSchedule(IEnumerable<WatchShift> schedule)
    {
        // Someone in several shifts, or both assigned and on standby, appears once, using their
        // first occurrence.
        var people = schedule
            .SelectMany(s => s.AssignedCrew.Concat(s.StandbyCrew))
            .GroupBy(c => c.Id)
            .Select(g => g.First());
        return Disambiguate(people.ToList());
    }

    /// <summary>One person's display name from a table built by
    /// <see cref="ForSchedule"/> / <see cref="Disambiguate"/>.</summary>
    public static string Display(CrewMember c, Dictionary<Guid, string> names)
        => names.TryGetValue(c.Id, out var n) ? n : c.Name;

    /// <summary>The crew list a watch (or go-around) is written as, e.g.
    /// <c>"Alex H, Sam B, Pete H"</c>.</summary>
    public static string Join(IEnumerable<CrewMember> people, Dictionary<Guid, string> names)
        => string.Join(", ", people.Select(c => Display(c, names)));

    /// <summary>Display name for each of the given crew, keyed by id. Only
    /// ambiguous groups change form; everyone else keeps their plain first
    /// name.</summary>
    public static Dictionary<Guid, string> Disambiguate(IEnumerable<CrewMember> crew)
    {
        var members = crew.ToList();
        var result = new Dictionary<Guid, string>();

        foreach (var cluster in ClusterConfusableNames(members))
        {
            if (cluster.Count == 1)
            {
                // A lone first name stays plain, even if someone outside the cluster has the same
                // surname.
                result[cluster[0].Id] = (cluster[0].Name ?? "").Trim();
                continue;
            }

            int longestSurname = cluster.Max(m => (m.Surname ?? "").Trim().Length);
            bool resolved = false;
            // Every member of a cluster gets the same prefix length, which grows until all names
            // differ, up to 8 letters. "Alex Hill" and "Alex Hunt" both give "Alex H" at length 1,
            // then "Alex HI" and "Alex HU" at length 2.
            for (int prefixLen = 1; prefixLen <= Math.Min(longestSurname, 8); prefixLen++)
            {
                var formatted = cluster.ToDictionary(m => m.Id, m => Format(m, prefixLen));
                if (formatted.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() == cluster.Count)
                {
                    foreach (var kvp in formatted) result[kvp.Key] = kvp.Value;
                    resolved = true;
                    break;
                }
            }
            // Two people with effectively the same name and surname — no
            // amount of surname can tell them apart, so fall back to a
            // disambiguating number rather than printing identical lines.
            if (!resolved)
            {
                // Every member of the cluster is numbered in list order, so the numbers can shift
                // when the crew list changes. Two members with no surname always end up here.
                for (int i = 0; i < cluster.Count; i++)
                    result[cluster[i].Id] = $"{(cluster[i].Name ?? "").Trim()} {i + 1}";
            }
        }
        return result;
    }

    /// <summary>Cluster crew by union-find over
    /// <see cref="NamesConfusable"/>, so genuinely confusable people — and
    /// only them — get abbreviated surnames.</summary>
    private static List<List<CrewMember>> ClusterConfusableNames(List<CrewMember> members)
    {
        var parent = Enumerable.Range(0, members.Count).ToArray();
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }

        for (int i = 0; i < members.Count; i++)
            for (int j = i + 1; j < members.Count; j++)
                if (NamesConfusable(members[i].Name, members[j].Name))
                    Union(i, j);

        // GroupBy keeps first-seen order, so clusters and the people in them follow the input
        // order.
        return Enumerable.Range(0, members.Count)
            .GroupBy(Find)
            .Select(g => g.Select(i => members[i]).ToList())
            .ToList();
    }

    private static bool NamesConfusable(string? a, string? b)
    {
        a = (a ?? "").Trim(); b = (b ?? "").Trim();
        // Blank first names never cluster, so two blank names each map to "".
        if (a.Length == 0 || b.Length == 0) return false;
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
        var (shorter, longer) = a.Length <= b.Length ? (a, b) : (b, a);
        // "Al" is confusable with "Alex", but "A" is not, because it is shorter than
        // MinAbbreviationLength.
        return shorter.Length >= MinAbbreviationLength
            && shorter.Length != longer.Length
            && longer.StartsWith(shorter, StringComparison.OrdinalIgnoreCase);
    }

    private static string Format(CrewMember m, int prefixLen)
    {
        var first = (m.Name ?? "").Trim();
        var surname = (m.Surname ?? "").Trim();
        // With no surname, the plain first name is returned, so longer prefixes can't separate
        // this person.
        if (surname.Length == 0) return first;
        return $"{first} {surname[..Math.Min(prefixLen, surname.Length)].ToUpperInvariant()}";
    }

    /// <summary>Numbers repeated names so each sheet option is distinct and maps back to one person.</summary>
    public static IEnumerable<string> UniqueLabels(IEnumerable<string> names)
    {
        var seen = new Dictionary<string, int>();
        foreach (var n in names)
        {
            var key = n ?? "";
            seen[key] = seen.TryGetValue(key, out var k) ? k + 1 : 1;
            yield return seen[key] == 1 ? n : $"{n} ({seen[key]})";
        }
    }
}
