using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SyneVan;

/// <summary>
/// The user's own list of saved clubs, kept between runs as shortcuts.
/// Stored as one JSON array of code, name and area.
/// </summary>
static class FavouriteClubs
{
    /// <summary>One saved club.</summary>
    internal sealed record Saved(string Code, string Name, string Area);

    /// <summary>Cap on how many clubs the user can save.</summary>
    internal const int MaxSaved = 30;

    /// <summary>
    /// Longer names and areas are cut to these lengths rather than refused.
    /// </summary>
    private const int NameMax = 80;
    private const int AreaMax = 80;
    private const int CodeMax = 40;

    /// <summary>
    /// Whether a club code is usable: not empty, not too long, and only ASCII letters,
    /// digits and dashes.
    /// </summary>
    internal static bool IsUsableCode(string? code)
    {
        if (string.IsNullOrEmpty(code) || code.Length > CodeMax)
            return false;
        foreach (var c in code)
            if (c >= 128 || (!char.IsAsciiLetterOrDigit(c) && c != '-'))
                return false;
        return true;
    }

    /// <summary>
    /// Read the saved list back, skipping any entry without a usable code and a name,
    /// and any repeat. Anything that isn't valid JSON reads as an empty list.
    /// </summary>
    internal static List<Saved> Parse(string? json)
    {
        var result = new List<Saved>();
        if (string.IsNullOrWhiteSpace(json))
            return result;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return result;
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                    continue;
                var code = Text(element, "code", CodeMax);
                var name = Text(element, "name", NameMax);
                // Repeats are found ignoring case; the first one in the file wins.
                if (!IsUsableCode(code) || name.Length == 0 || Has(result, code))
                    continue;
                result.Add(new Saved(code, name, Text(element, "area", AreaMax)));
                // Reading stops at 30 entries in file order, before sorting, so which clubs
                // survive depends on the stored order.
                if (result.Count >= MaxSaved)
                    break;
            }
        }
        catch (JsonException)
        {
            // Bad JSON gives an empty list rather than the entries read before the error.
            return new List<Saved>();
        }
        // Returned sorted, as Added does, so the list order is the same whichever way it was
        // built.
        return Sorted(result);
    }

    /// <summary>The whole list, as <see cref="Parse"/> reads it back.</summary>
    internal static string ToJson(IEnumerable<Saved> clubs)
        => JsonSerializer.Serialize(
            clubs.Select(c => new { code = c.Code, name = c.Name, area = c.Area }));

    /// <summary>
    /// The list with <paramref name="club"/> added, replacing any entry with the same
    /// code; null when the club isn't usable. At the cap, adding a new club is refused
    /// rather than dropping one already saved.
    /// </summary>
    internal static List<Saved>? Added(List<Saved> current, Saved club)
    {
        var name = Clean(club.Name, NameMax);
        if (!IsUsableCode(club.Code) || name.Length == 0)
            return null;
        var fresh = new Saved(club.Code, name, Clean(club.Area, AreaMax));
        // Replacing a club with the same code (ignoring case) is allowed even at the cap, because
        // the count doesn't grow.
        var list = current.Where(s => !SameCode(s.Code, fresh.Code)).ToList();
        // An unchanged count means nothing was replaced, so at 30 a new code returns null.
        if (list.Count == current.Count && current.Count >= MaxSaved)
            return null;
        list.Add(fresh);
        return Sorted(list);
    }

    /// <summary>The list without <paramref name="code"/>, compared ignoring case.</summary>
    internal static List<Saved> Removed(List<Saved> current, string code)
        => current.Where(s => !SameCode(s.Code, code)).ToList();

    /// <summary>Whether <paramref name="code"/> is already saved.</summary>
    internal static bool Contains(List<Saved> current, string code) => Has(current, code);

    private static bool Has(List<Saved> list, string code) => list.Any(s => SameCode(s.Code, code));
    private static bool SameCode(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>By name ignoring case, then by code.</summary>
    private static List<Saved> Sorted(List<Saved> list)
        => list.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
               .ThenBy(s => s.Code, StringComparer.Ordinal)
               .ToList();

    private static string Text(JsonElement o, string name, int max)
    {
        // A missing or non-string property reads as empty, which makes a missing code or name skip
        // the entry.
        if (!o.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String)
            return "";
        return Clean(p.GetString(), max);
    }

    /// <summary>Drop control characters, trim, and cut to at most <paramref name="max"/> characters.</summary>
    private static string Clean(string? s, int max)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        var t = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Cutting may leave trailing spaces, which are trimmed, so the result can be shorter than
        // max.
        return t.Length <= max ? t : t.Substring(0, max).TrimEnd();
    }
}
