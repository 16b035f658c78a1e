using System.Text.Json;
using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// Read-only reading of every OTHER boat's last-saved upcoming-race list on this device, for the
/// cross-boat calendar view.
///
/// Each boat already keeps its own copy of its race calendar in local storage (the "upcomingraces"
/// list, written whenever that boat's own calendar is updated) so its watch keeps working with the
/// phone off etc. This reads those copies without switching any boat's live config — it's purely a
/// "what's on across all my boats" roll-up. Strictly device-local: a boat whose copy hasn't been
/// saved since this feature existed simply doesn't appear yet, the same as any other local-only data
/// here (logo, photos, backup).
/// </summary>
static class CrossBoatRaces
{
    const string UpcomingKind = "upcomingraces";

    internal sealed class Row
    {
        public string BoatName { get; init; } = "";
        public Guid BoatId { get; init; }
        public string RaceName { get; init; } = "";
        public DateTime Start { get; init; }
        public bool Clashes { get; init; }

        public string Title => string.IsNullOrWhiteSpace(RaceName) ? "Unnamed race" : RaceName;
        /// <summary>
        /// A default Start means the race had no date, which also decides its sort position.
        /// </summary>
        public string Detail => (Start == default ? "no date set" : Start.ToString("ddd d MMM yyyy")) + (Clashes ? " · also on this boat" : "");
    }

    /// <summary>Every saved upcoming race across every boat, soonest first, flagged where another
    /// boat's race falls on the same date AND with the same name as one of `current`.
    /// Returns an empty list, never throws, if local storage or the boat registry isn't
    /// available yet.</summary>
    internal static List<Row> Upcoming(DateTime now)
    {
        var all = new List<Row>();
        try
        {
            if (!LocalStore.IsAvailable) return all;
            if (!BoatStore.TryListBoats(out var boats)) return all;
            Guid? activeBoatId = AppSettings.BoatId;
            // Loaded once outside the loop; each other boat's races are compared against this
            // list.
            List<UpcomingRace> current = FileManager.LoadUpcomingRaces();
            foreach ((Guid id, BoatStore.Settings boat) in boats)
            {
                if (activeBoatId != null && id == activeBoatId.Value) continue; // this boat already has its own editable page
                // A boat with no saved list is skipped rather than shown empty.
                if (!LocalStore.TryReadListForBoat(id, UpcomingKind, out List<string> lines)) continue;
                foreach (string line in lines)
                {
                    UpcomingRace? race = null;
                    // One malformed line is skipped without dropping the rest of that boat's list.
                    try { race = JsonSerializer.Deserialize<UpcomingRace>(line); } catch (JsonException) { continue; }
                    if (race == null) continue;
                    DateTime start = StartOf(race);
                    // Compares calendar days, so a race earlier today still shows; an undated race
                    // is kept rather than treated as past.
                    if (start != default && start.Date < now.Date) continue; // already past; nothing to act on
                    all.Add(new Row
                    {
                        BoatName = string.IsNullOrWhiteSpace(boat.Name) ? "Another boat" : boat.Name.Trim(),
                        BoatId = id,
                        RaceName = race.Name ?? "",
                        Start = start,
                        Clashes = current.Any(m => Clashes(m, race)),
                    });
                }
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("Cross-boat calendar", ex);
            // Returns a fresh empty list so a half-filled result is never shown after a failure.
            return new List<Row>();
        }
        // Undated races sort as DateTime.MaxValue so they land after every dated one; ties on the
        // same start then order by boat name ignoring case.
        return all
            .OrderBy(r => r.Start == default ? DateTime.MaxValue : r.Start)
            .ThenBy(r => r.BoatName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Same calendar day, and a non-empty name that matches case-insensitively (so "Spring Sprint" on
    // one boat flags against "spring sprint" on another but not against "Spring Series"). Time of day
    // is deliberately ignored — overlapping starts that aren't the same minute still both count.
    static bool Clashes(UpcomingRace mine, UpcomingRace other)
    {
        // Uses the raw Date, not StartOf, so differing start times on the same day still count as
        // a clash.
        if (mine.Date.Date != other.Date.Date) return false;
        string a = (mine.Name ?? "").Trim(), b = (other.Name ?? "").Trim();
        // Two blank names never match, otherwise every unnamed race on a shared day would flag.
        if (a.Length == 0 || b.Length == 0) return false;
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    static DateTime StartOf(UpcomingRace race)
        => race.Date == default ? default : race.Date.Date + race.StartTime;
}
