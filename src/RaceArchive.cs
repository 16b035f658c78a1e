namespace SyneVan;

using System.Text.Json.Serialization;

// A frozen snapshot of a finished race
public class RaceArchiveEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    // The stable per-race identifier; the archive's dedupe key.
    public Guid RaceId { get; set; }

    public string Name { get; set; } = "";

    public DateTime StartedAt { get; set; }
    public DateTime EndedAt { get; set; }

    public int DurationHours { get; set; }

    // Routing
    public string FromPort { get; set; } = "";
    public string ToPort { get; set; } = "";

    public string CourseType { get; set; } = "";

    // planned end date + races/day (regattas).
    public DateTime RaceEndDate { get; set; }
    public int RacesPerDay { get; set; }

    // Series race number within the regatta; 1 for distance sailing.
    public int RegattaRaceNumber { get; set; } = 1;

    // The crew, snapshotted with their by-ID links.
    public List<string> CrewNames { get; set; } = new();
    public List<Guid> CrewIds { get; set; } = new();

    // Duty summary.
    public int ShiftCount { get; set; }

    // The chosen watch system and the first changeover to another one:
    public string ChosenSystemCode { get; set; } = "";
    public string SecondSystemCode { get; set; } = "";
    /// <summary>
    /// Null when the race never changed system; it mirrors the first item of SystemChangeovers.
    /// </summary>
    public DateTime? SecondSystemStartedAt { get; set; }

    // Every valid changeover. SecondSystem* above stays the first one.
    public List<SystemChangeover> SystemChangeovers { get; set; } = new();

    // the recorded result and source links:
    public RaceResultStatus ResultStatus { get; set; } = RaceResultStatus.NotSet;
    public int ResultOverallPosition { get; set; }
    public int ResultOverallFleet { get; set; }
    public int ResultClassPosition { get; set; }
    public int ResultClassFleet { get; set; }
    public int ResultRaceCount { get; set; }   // series race count (regattas only)
    public string RaceReview { get; set; } = ""; // optional free text
    public string ResultsLink { get; set; } = "";
    public string NewsLink { get; set; } = "";

    // Distance-race summary only: the recorded elapsed time. Regattas never
    // display an overall elapsed, so this is stamped 0 for them.
    public int ElapsedMinutes { get; set; }

    // The full helm log, captured at archive time so the per-helm report
    // survives clearing the race.
    public List<HelmStint> HelmLog { get; set; } = new();

    // A frozen copy of the race's ping blocks.
    public List<ArchivedPingBlock> PingResults { get; set; } = new();

    // The official entry page for this race.
    public string RaceEntryUrl { get; set; } = "";

    // Race distance in nautical miles.
    public double RaceDistanceNm { get; set; }

    // the race's WhatsApp group (if the crew has one):
    public string WhatsAppGroupLink { get; set; } = "";

    // The boat call time and the start postponement in minutes.
    public DateTime? BoatCallAt { get; set; }
    public int StartPostponementMinutes { get; set; }

    // The resolved start time of every complete class start.
    public List<ArchivedClassStart> ClassStarts { get; set; } = new();

    // Official roster rec: resolved names, frozen — the JSON keeps the ids,
    // but a fresh device can't resolve them once crew are re-keyed.
    public string SkipperName { get; set; } = "";
    public string CrewBossName { get; set; } = "";
}

/// <summary>
/// Only complete class starts are copied, each with the start time resolved for its class at
/// archive time.
/// </summary>
public class ArchivedClassStart
{
    public string Class { get; set; } = "";
    public DateTime StartsAt { get; set; }
}

public static class RaceArchive
{
    // Archives the current race (name + crew + schedule).
    // Does NOT touch favourites or CrewSettings.
    public static void ArchiveCurrent()
    {
        // All three loads happen up front; the early returns below depend on their counts.
        var config = WatchSystemConfig.LoadFromPreferences();
        var schedule = FileManager.LoadSchedule();
        var crew = FileManager.LoadRaceCrew();

        // Nothing to archive if the crew never entered a race at all.
        if (string.IsNullOrWhiteSpace(config.RaceName) && schedule.Count == 0 && crew.Count == 0)
            return;

        // Never archive a race the clock hasn't reached — the recorded extent
        // would start in the future.
        var start = config.EffectiveWatchStart;
        // Only guards the no-schedule case; once shifts exist the start comes from config but the
        // end is the latest shift end.
        if (schedule.Count == 0 && start > DateTime.Now)
            return;

        // Example: no schedule, start 09:00, DurationHours 30 gives an end of 15:00 the next day.
        var end = schedule.Count > 0
            ? schedule.Max(s => s.EndTime)
            : start.AddHours(config.DurationHours);

        // Close any open helm stint at the race end (latest shift end,
        // else start + duration).
        var helmLog = FileManager.LoadHelmLog();
        // Must run before the entry is built so the stored helm log has no open stint; stints are
        // closed at the same end the record uses.
        HelmLog.CloseOpen(helmLog, end);

        // Snapshot the crew NOW, by ID, so the race record resolves
        // its names from the roster as it stands at archive time.
        var nameById = new Dictionary<Guid, string>();
        foreach (var m in FileManager.LoadAllKnownCrew())
            nameById[m.Id] = m.DisplayName;
        // Runs after the full roster so a race crew member's current display name overrides any
        // older name under the same id.
        foreach (var m in crew)
            nameById[m.Id] = m.DisplayName; // this race's crew always wins

        var changeovers = config.ValidChangeovers;
        var entry = new RaceArchiveEntry
        {
            RaceId = config.RaceId,
            Name = ArchiveDisplayName(config),
            StartedAt = start,
            EndedAt = end,
            DurationHours = config.DurationHours,
            FromPort = config.LastPort,
            ToPort = config.NextPort,
            CourseType = config.CourseType,
            RaceEndDate = config.RaceEndDate,
            RacesPerDay = config.RacesPerDay,
            RegattaRaceNumber = config.RegattaRaceNumber,
            CrewNames = crew.Select(c => c.DisplayName).ToList(),
            CrewIds = crew.Select(c => c.Id).ToList(),
            ShiftCount = schedule.Count,
            ChosenSystemCode = config.SelectedSystemCode,
            SecondSystemCode = changeovers.FirstOrDefault()?.SystemCode ?? "",
            SecondSystemStartedAt = changeovers.FirstOrDefault()?.StartsAt,
            SystemChangeovers = changeovers,
            ResultStatus = config.ResultStatus,
            ResultOverallPosition = config.ResultOverallPosition,
            ResultOverallFleet = config.ResultOverallFleet,
            ResultClassPosition = config.ResultClassPosition,
            ResultClassFleet = config.ResultClassFleet,
            ResultRaceCount = CourseTypes.IsRegatta(config.CourseType) ? config.ResultRaceCount : 0, // regatta races place within the series
            RaceReview = config.RaceReview,
            ResultsLink = config.ResultsLink,
            NewsLink = config.NewsLink,
            ElapsedMinutes = CourseTypes.IsRegatta(config.CourseType)
                ? 0
                : (int)Math.Round(config.EffectiveElapsed.TotalMinutes),
            HelmLog = helmLog,
            PingResults = PingArchive.Snapshot(config), // frozen copy of the ping blocks
            RaceEntryUrl = config.RaceEntryUrl,
            RaceDistanceNm = config.RaceDistanceNm,
            WhatsAppGroupLink = config.WhatsAppGroupLink,
            BoatCallAt = config.EffectiveBoatCall,
            StartPostponementMinutes = config.StartPostponementMinutes,
            ClassStarts = config.ClassStarts
                .Where(c => c.IsComplete) // only complete class starts
                .Select(c => new ArchivedClassStart
                {
                    Class = c.Class,
                    StartsAt = config.StartForClass(c.Class) // resolved start for the class
                })
                .ToList(),

            // The official skipper / crew boss as resolved at archive time.
            // The JSON keeps the ids too, but a fresh device can't resolve them
            // once the crew are re-keyed — so freeze the names now.
            SkipperName = Name(config.SkipperId),
            CrewBossName = Name(config.CrewBossId),
        };

        // Returns "" for a null id or an id in neither roster nor race crew, so an unknown skipper
        // stores an empty name rather than failing.
        string Name(Guid? id) =>
            id.HasValue && nameById.TryGetValue(id.Value, out var n) ? n : "";

        var archive = FileManager.LoadRaceArchive();

        // Re-archiving the same race replaces the existing entry
        // (archive Id preserved), not a duplicate.
        var existing = config.RaceId != Guid.Empty
            ? archive.FindIndex(r => r.RaceId == config.RaceId)
            : archive.FindIndex(r => r.StartedAt == entry.StartedAt && r.Name == entry.Name);

        if (existing >= 0)
        {
            // Keeping the old archive Id means anything already pointing at this record still
            // finds it after a re-save.
            entry.Id = archive[existing].Id;
            archive[existing] = entry;
        }
        else
        {
            archive.Add(entry);
        }

        // The whole list is written back in one save; entries keep their insertion order, with a
        // replaced entry staying in its old slot.
        FileManager.SaveRaceArchive(archive);
    }

    // Distance race name as-is. Regatta race name + " — Race #".
    internal static string ArchiveDisplayName(WatchSystemConfig c)
    {
        // Blank or whitespace names become "(unnamed race)"; otherwise surrounding whitespace is
        // trimmed before the race suffix is added.
        var name = string.IsNullOrWhiteSpace(c.RaceName) ? "(unnamed race)" : c.RaceName.Trim();
        // Math.Max keeps the suffix at 1 or above, so a stored race number of 0 or less still
        // reads "Race 1".
        return CourseTypes.IsRegatta(c.CourseType)
            ? $"{name} — Race {Math.Max(1, c.RegattaRaceNumber)}"
            : name;
    }
}
