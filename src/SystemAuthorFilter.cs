using Microsoft.Maui.Controls;

namespace SyneVan;

// Filters watch-system definitions by author. It reads only a record's
// built-in flag, IsMine and CreatedByName. Each page fills its own picker
// with the options and reads the chosen key back.
//
// Author names are trimmed and lowercased in the key, so two devices naming
// the same person with different case fall into one author.
public static class SystemAuthorFilter
{
    public const string All = "all";
    public const string Standard = "standard";
    public const string Mine = "mine";
    public const string Unknown = "unknown";

    private const string ByPrefix = "by:";

    // Option: key plus the label the menu shows. ToString is the label, so
    // a picker that shows .ToString() can render the options.
    public sealed class Option
    {
        public string Key { get; }
        public string Label { get; }
        public Option(string key, string label) { Key = key; Label = label; }
        public override string ToString() { return Label; }
    }

    // The record's key. A built-in is always Standard; my own system wins
    // over a recorded author.
    public static string KeyOf(WatchSystemDefinition d)
    {
        // Order matters: a built-in never counts as mine, and mine hides any author name recorded
        // on it.
        if (d.IsBuiltIn) return Standard;
        if (d.IsMine) return Mine;
        string author = (d.CreatedByName ?? "").Trim();
        // Author keys carry a prefix so a person named "mine" or "standard" cannot collide with
        // the fixed keys.
        return author.Length == 0 ? Unknown : ByPrefix + author.ToLowerInvariant();
    }

    public static bool Matches(WatchSystemDefinition d, string key)
    {
        return key == All || KeyOf(d) == key;
    }

    // The menu: All first, then Standard, then Mine, then each author
    // alphabetically, then "No author recorded" for rows without an author.
    public static List<Option> OptionsFor(IEnumerable<WatchSystemDefinition> systems)
    {
        List<WatchSystemDefinition> all = systems.ToList();
        List<Option> opts = new List<Option>
        {
            new Option(All, "All authors")
        };
        // Standard, Mine and Unknown are offered only when some record carries that key, so no
        // option filters to an empty list.
        if (all.Any(d => KeyOf(d) == Standard))
            opts.Add(new Option(Standard, "Standard systems"));
        if (all.Any(d => KeyOf(d) == Mine))
            opts.Add(new Option(Mine, "Mine"));

        IEnumerable<Option> authors = all
            .Where(d => KeyOf(d).StartsWith(ByPrefix, StringComparison.Ordinal))
            .GroupBy(d => KeyOf(d)) // case-folded: one author, whatever the case
            .Select(g => new Option(g.Key, g.First().CreatedByName.Trim()))
            .OrderBy(o => o.Label, StringComparer.OrdinalIgnoreCase);
        opts.AddRange(authors);

        if (all.Any(d => KeyOf(d) == Unknown))
            opts.Add(new Option(Unknown, "No author recorded"));
        return opts;
    }

    // The picker is only worth showing when there is more than "All" and a
    // single other option.
    public static bool WorthShowing(List<Option> options)
    {
        // With only All and one other option, both choices show the same rows.
        return options.Count > 2;
    }

    // Fills the picker and returns the key to filter by. The choice survives
    // a rebuild while it still exists, and falls back to All when it doesn't.
    public static string Fill(Picker picker, List<Option> options, string key)
    {
        // A key no longer present, or null, falls back to the first option, which is always All.
        Option chosen = options.FirstOrDefault(o => o.Key == key) ?? options[0];
        picker.ItemsSource = options;
        picker.SelectedItem = chosen;
        return chosen.Key;
    }
}
