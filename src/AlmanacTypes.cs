namespace SyneVan;

/// <summary>
/// The log 'type' list. Every device keeps its own list
/// (<see cref="FileManager.LoadAlmanacTypes"/>), and the editor offers the list plus
/// a 'New…' option (<see cref="NewOption"/>). This class owns the seed list and the
/// list operations.
/// </summary>
public static class AlmanacTypes
{
    /// <summary>The 'New…' entry the editor appends to every 'type' picker.</summary>
    public const string NewOption = "New…";

    // The seed list a fresh (or emptied) device starts with.
    private static readonly string[] Defaults =
        ["Sill", "Lock", "Bridge", "Tide", "Sandbar", "Last ferry", "Overfalls", "Note"];

    /// <summary>The device's ordered type list; a missing/empty file is seeded with the defaults.</summary>
    public static List<string> Load()
    {
        var stored = FileManager.LoadAlmanacTypes();
        // Only an empty stored list is reseeded, so removing every type brings the defaults back
        // on the next load.
        if (stored.Count > 0) return stored;
        var seed = Defaults.ToList();
        FileManager.SaveAlmanacTypes(seed);
        return seed;
    }

    /// <summary>Adds <paramref name="type"/> (case-insensitive, no dupes); returns the updated list.</summary>
    public static List<string> Add(string type)
    {
        // Each operation reloads from the file, so the result reflects what is stored rather than
        // a cached copy.
        var list = Load();
        // A case-only variant of an existing type is ignored, and then nothing is written.
        if (!list.Any(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase)))
        {
            list.Add(type);
            FileManager.SaveAlmanacTypes(list);
        }
        return list;
    }

    /// <summary>Removes <paramref name="type"/> (case-insensitive); returns the updated list.</summary>
    public static List<string> Remove(string type)
    {
        var list = Load();
        list.RemoveAll(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));
        // The list is saved even when nothing matched.
        FileManager.SaveAlmanacTypes(list);
        return list;
    }

    /// <summary>
    /// The selectable list for the editor: the current list (with <paramref name="ensure"/>
    /// — an entry being edited that may have been removed on this device — inserted if
    /// missing) followed by the NewOption entry.
    /// </summary>
    public static List<string> WithNewOption(List<string> types, string? ensure = null)
    {
        // The list is copied so the caller's list never gains the inserted or NewOption entries.
        var list = new List<string>(types);
        if (!string.IsNullOrWhiteSpace(ensure) &&
            !list.Any(t => string.Equals(t, ensure, StringComparison.OrdinalIgnoreCase)))
            list.Insert(0, ensure);
        list.Add(NewOption);
        return list;
    }
}
