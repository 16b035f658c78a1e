namespace SyneVan;

/// <summary>
/// Keeping this device's own crew identity in line after a crew list is imported.
/// </summary>
internal static class CrewIdentity
{
    /// <summary>
    /// After a file merge: if this device no longer matches the boat's own
    /// crew list, line it up again by name, so you don't have to pick
    /// yourself off the list a second time.
    /// </summary>
    internal static string RepairAfterImport(HashSet<Guid> fileCrewIds)
    {
        try
        {
            // An empty file list means the import carried no crew, so identity is left untouched.
            if (fileCrewIds.Count == 0)
                return "";

            var mine = AppSettings.MyCrewId;
            if (mine != null && fileCrewIds.Contains(mine.Value))
                return "";   // The file matches this device's id, so there is nothing to repair.

            var all = FileManager.LoadAllKnownCrew();
            var loaded = all.Where(c => fileCrewIds.Contains(c.Id)).ToList();
            if (loaded.Count == 0)
                return "";   // Nothing of the file's crew to match us against.

            // MyCrewId may point at a row no longer in the directory, giving null here.
            var myRow = mine == null ? null : all.FirstOrDefault(c => c.Id == mine.Value);

            // A match needs a non-null myRow, which is why myRow! below holds.
            var match = MatchByName(myRow, loaded);
            if (match != null)
            {
                // AdoptRow reads the stale row before the message uses it; the row is removed from
                // the list, not the object.
                AdoptRow(all, myRow, match, fileCrewIds);
                return $"\n\nThis device was set up as {myRow!.DisplayName} before the import, and the " +
                       $"restored crew list has a {match.DisplayName} on it — so you're that crew member " +
                       $"now, and your watches, roles and reminders will line up.";
            }

            // Clearing the id here makes the app ask the user to pick themselves again.
            DropStaleIdentity(all, myRow, fileCrewIds);
            return myRow == null
                ? "\n\nThis device hasn't said who you are on this boat yet — you'll be asked to pick yourself from the restored crew list."
                : $"\n\nThis device was set up as {myRow.DisplayName}, who isn't on this boat's restored crew list — so you'll be asked to pick who you are from the crew that came in. " +
                  "If you're not on that list at all, ask whoever runs the boat to add you.";
        }
        catch (Exception ex)
        {
            CrashLog.Record("CrewIdentity repair", ex);
            return "";
        }
    }

    /// <summary>
    /// The candidate whose name is the same as this device's, or null.
    /// Exact display-name equality first; failing that the first name alone,
    /// when it is unambiguous among the candidates.
    /// </summary>
    internal static CrewMember? MatchByName(CrewMember? stale, List<CrewMember> candidates)
    {
        if (stale == null)
            return null;
        var full = Normalise(stale.DisplayName);
        if (full.Length == 0)
            return null;

        var exact = candidates.Where(c => Normalise(c.DisplayName) == full).ToList();
        if (exact.Count == 1)
            return exact[0];
        // Two identical full names are ambiguous, and falling back to first names would not settle
        // it.
        if (exact.Count > 1)
            return null;

        var first = Normalise(stale.Name);
        if (first.Length == 0)
            return null;
        var byFirst = candidates.Where(c => Normalise(c.Name) == first).ToList();
        // A first name shared by several candidates matches nobody.
        return byFirst.Count == 1 ? byFirst[0] : null;
    }

    /// <summary>
    /// Example: "  Ann   Lee " becomes "ann lee", so spacing and case never block a match.
    /// </summary>
    private static string Normalise(string? s) =>
        string.Join(" ", (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    private static void AdoptRow(List<CrewMember> all, CrewMember? stale, CrewMember match, HashSet<Guid> fileCrewIds)
    {
        AppSettings.MyCrewId = match.Id;
        DropStaleRow(all, stale, fileCrewIds, match.Id);
        // Runs after MyCrewId changes so the personal data lands on the adopted row.
        PersonStore.RestoreOntoCurrentBoat(force: false);
    }

    private static void DropStaleIdentity(List<CrewMember> all, CrewMember? stale, HashSet<Guid> fileCrewIds)
    {
        AppSettings.MyCrewId = null;
        DropStaleRow(all, stale, fileCrewIds, null);
    }

    private static void DropStaleRow(List<CrewMember> all, CrewMember? stale, HashSet<Guid> fileCrewIds, Guid? adopted)
    {
        // A row that came in with the file, or the row just adopted, stays.
        if (stale == null || fileCrewIds.Contains(stale.Id) || adopted == stale.Id)
            return;

        all.RemoveAll(c => c.Id == stale.Id);
        // An owner role held by the dropped row moves to the adopted row, or is cleared when none
        // was adopted.
        if (AppSettings.BoatOwnerCrewId == stale.Id)
            AppSettings.BoatOwnerCrewId = adopted;
        FileManager.SaveAllKnownCrew(all);
    }
}
