namespace SyneVan;

/// <summary>
/// Reads the boat's history — its crew list and race archive — to find the crew
/// the owner has sailed with.
/// </summary>
internal static class CrewMet
{
    /// <summary>The crew ids the boat's own records mention, for the crew editor's smart
    /// source-list. The owner is excluded as they're not a crew member on their own record.</summary>
    public static HashSet<Guid> Ids()
    {
        var met = new HashSet<Guid>();
        // Read once so the roster check, the archive scan and the final removal all use the same
        // id.
        var mine = AppSettings.MyCrewId;
        // If a load fails, the error is logged and whatever was gathered so far is returned, so
        // the editor still opens.
        try
        {
            // The saved race crew counts when no own crew id is set, or when
            // the owner is part of it; otherwise it stays out.
            var roster = FileManager.LoadRaceCrew().Select(c => c.Id).ToList();
            if (mine is null || roster.Contains(mine.Value))
                foreach (var id in roster) met.Add(id);

            // Everyone in an archived race the owner took part in.
            if (mine is { } self)
                foreach (var entry in FileManager.LoadRaceArchive())
                    if (entry.CrewIds.Contains(self))
                        foreach (var id in entry.CrewIds) met.Add(id);
        }
        catch (Exception ex) { CrashLog.Record("Crew met", ex); }
        // This runs outside the try, so the owner is removed even after a failed load.
        if (mine is { } me) met.Remove(me);
        return met;
    }

    /// <summary>Crew with whom the boat has any history — the crew editor's smart source-list.</summary>
    public static List<CrewMember> Filter(IEnumerable<CrewMember> allCrew)
    {
        // Every call reloads the race crew and the archive.
        var met = Ids();
        return allCrew.Where(c => met.Contains(c.Id)).ToList();
    }
}
