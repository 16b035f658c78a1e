namespace SyneVan;

/// <summary>
/// Helpers for class rating lists (ClassBandSet): naming them, finding them by Id,
/// showing them in a picker and applying one to the current race.
/// </summary>
internal static class RaceRatingList
{
    /// <summary>Empty names are legal (sets are matched by Id), so show something.</summary>
    internal const string Unnamed = "(unnamed list)";

    internal static string NameOf(ClassBandSet set)
    {
        // Trimmed for display only; matching always uses Id.
        return string.IsNullOrWhiteSpace(set.Name) ? Unnamed : set.Name.Trim();
    }

    /// <summary>Index of the set with the given Id, or 0 if it is null or gone.</summary>
    internal static int IndexOf(System.Collections.Generic.IReadOnlyList<ClassBandSet> sets, Guid? id)
    {
        if (id is Guid want)
        {
            for (var i = 0; i < sets.Count; i++)
            {
                if (sets[i].Id == want) return i;
            }
        }
        return 0;
    }

    /// <summary>
    /// The set a race points at. Falls back to the first list when the saved Id
    /// is null or no longer matches any set.
    /// </summary>
    internal static ClassBandSet Resolve(System.Collections.Generic.IReadOnlyList<ClassBandSet> sets, Guid? id)
    {
        // Throws on an empty list of sets, since IndexOf still returns 0.
        return sets[IndexOf(sets, id)];
    }

    /// <summary>
    /// Fill a picker with the list names. Returns the sets it was filled from,
    /// which are the same objects SelectedIndex indexes into.
    /// </summary>
    internal static System.Collections.Generic.List<ClassBandSet> Fill(Microsoft.Maui.Controls.Picker picker, Guid? select)
    {
        var sets = FileManager.LoadClassBandSets();
        picker.ItemsSource = sets.Select(NameOf).ToList();
        // Set after ItemsSource so the index refers to the new names; a null or unknown Id selects
        // the first list.
        picker.SelectedIndex = IndexOf(sets, select);
        return sets;
    }

    /// <summary>The set under the picker, by position in the list Fill returned.</summary>
    internal static ClassBandSet Picked(Microsoft.Maui.Controls.Picker picker, System.Collections.Generic.IReadOnlyList<ClassBandSet> sets)
    {
        // A picker with no selection reports -1; a stale index past the end also yields null
        // rather than throwing.
        return picker.SelectedIndex < 0 || picker.SelectedIndex >= sets.Count ? null : sets[picker.SelectedIndex];
    }

    /// <summary>
    /// Make this list the one for the current race: persist the assignment and
    /// then, if the race is already named, put the boats in their new classes.
    ///
    /// The boats are only reassigned when the assignment changes AND a race is
    /// named; otherwise nothing is applied and null is returned.
    /// </summary>
    internal static ClassBandApply.Result UseForCurrentRace(ClassBandSet set)
    {
        var sets = FileManager.LoadClassBandSets();
        var cfg = WatchSystemConfig.LoadFromPreferences();
        // Read before the new Id is saved; after line 75 this would always equal set.Id.
        var before = Resolve(sets, cfg.RatingListId).Id;
        var started = !string.IsNullOrWhiteSpace(cfg.RaceName);

        cfg.RatingListId = set.Id;
        WatchSystemConfig.SaveToPreferences(cfg, noteChange: true);

        // Compares against the resolved Id, not the saved one, so a null or stale saved Id that
        // falls back to the same first list counts as no change and reapplies nothing.
        return before != set.Id && started
            ? ClassBandApply.ApplyToRace(Resolve(sets, set.Id).Bands, null, true)
            : null;
    }

    /// <summary>
    /// Clear a deleted list's id from the upcoming races that still carry it, so a
    /// planned race cannot point at a list that no set has.
    /// </summary>
    internal static void ForgetInPlannedRaces(Guid listId)
    {
        var races = FileManager.LoadUpcomingRaces();
        var changed = false;
        foreach (var r in races)
        {
            if (r.RatingListId == listId)
            {
                r.RatingListId = null;
                changed = true;
            }
        }
        // Saves only when some race pointed at the deleted list, so an unrelated delete writes
        // nothing.
        if (changed) FileManager.SaveUpcomingRaces(races);
    }

    /// <summary>Status-line addition after switching lists in a running race.</summary>
    internal static string ChangeNote(string listName, ClassBandApply.Result r)
    {
        var n = r.Changed;
        // Zero or fewer moved boats gives the short note; 1 gives "1 boat", 3 gives "3 boats".
        return n <= 0
            ? $" Class ratings are now \"{listName}\"."
            : $" Class ratings are now \"{listName}\": {n} {(n == 1 ? "boat" : "boats")} put in new classes.";
    }
}
