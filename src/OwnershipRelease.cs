namespace SyneVan;

/// <summary>
/// An owner giving up their boats (when their account is deleted). The boat open on this phone
/// loses its owner at once and the person stays on as an admin; any other boat on this phone
/// does the same the next time it is opened. Whoever gave a boat up is remembered for it, so a
/// copy arriving from a phone that hasn't heard yet doesn't make them the owner again. The
/// other phones hear at their next sync.
/// </summary>
internal static class OwnershipRelease
{
    static string PendingKey(Guid boat) => $"OwnershipReleasePending::{boat}";
    static string ReleasedKey(Guid boat) => $"OwnershipReleasedBy::{boat}";

    /// <summary>Gives up this person's ownership of the given boats on this phone.</summary>
    internal static void Release(IEnumerable<Guid> boats)
    {
        foreach (var boat in boats)
            if (boat != Guid.Empty)
                Preferences.Set(PendingKey(boat), "1");
        ApplyPending();
    }

    /// <summary>Carries out a release waiting for the boat open now. Only an owner who is this phone's own crew member is released.</summary>
    internal static void ApplyPending()
    {
        try
        {
            if (AppSettings.BoatId is not Guid boat || Preferences.Get(PendingKey(boat), "") != "1") return;
            Preferences.Remove(PendingKey(boat));

            var me = AppSettings.MyCrewId;
            if (me is not Guid mine || AppSettings.BoatOwnerCrewId != mine) return;

            Preferences.Set(ReleasedKey(boat), mine.ToString());
            AppSettings.BoatOwnerCrewId = null;

            // Still looking after the boat, as an admin.
            AppSettings.IsAdminDevice = true;
            lock (BoatServer.WriteGate)
            {
                var crew = FileManager.LoadAllKnownCrew();
                if (crew.FirstOrDefault(c => c.Id == mine) is { } row && !row.IsBoatAdmin)
                {
                    row.IsBoatAdmin = true;
                    FileManager.SaveAllKnownCrew(crew);
                }
            }
        }
        catch (Exception ex) { CrashLog.Record("Giving up a boat", ex); }
    }

    /// <summary>True when <paramref name="ownerCrewId"/> gave up the boat open now on this phone.</summary>
    internal static bool KeepsReleased(Guid ownerCrewId) =>
        AppSettings.BoatId is Guid boat
        && Guid.TryParse(Preferences.Get(ReleasedKey(boat), ""), out var released)
        && released == ownerCrewId;
}
