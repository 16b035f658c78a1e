/*
 * Builds a sorted diary list from three sources: the user's own diary entries, home-boat races the
 * user has answered or whose open race crew they are on, and the same answered races for each
 * other locally stored boat. It can also write such a list out as iCalendar text. Each source is
 * read in its own try block, so a failure is recorded to the crash log and the other sources still
 * contribute. Races from plans, future archive entries and the open race are all reduced to
 * AnswerableRace spans through LastRaceDay. AddAnswered then keeps only the ones the user answered
 * and turns them into all-day items.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SyneVan;

internal static class MyDiary
{
    /// <summary>
    /// Record kinds read through the local store for boats other than the home boat.
    /// </summary>
    private const string UpcomingKind = "upcomingraces";
    private const string ArchiveKind = "races";
    private const string AvailabilityKind = "availability";

    /// <summary>
    /// Common shape for a race from any source: the first and last calendar days it covers, plus
    /// the gun as a time of day.
    /// </summary>
    private sealed record AnswerableRace(Guid Id, string Name, DateTime FirstDay, DateTime LastDay, TimeSpan Gun);

    internal static List<DiaryItem> Build(DateTime from)
    {
        var items = new List<DiaryItem>();

        try
        {
            foreach (var entry in FileManager.LoadDiary())
            {
                var start = entry.Start;
                // A missing end gives a one-hour event, so an entry at 18:00 with no end runs to
                // 19:00.
                var end = entry.End == default ? entry.Start.AddHours(1) : entry.End;

                var item = new DiaryItem
                {
                    Title = string.IsNullOrWhiteSpace(entry.Title) ? "Event" : entry.Title.Trim(),
                    Source = "My event",
                    Start = start,
                    End = end,
                    EntryId = entry.Id,
                    Uid = entry.Id.ToString("N") + "@synevan",
                    Notes = entry.Notes ?? "",
                };

                // Only the date part of from is compared, so an item whose last day is that day is
                // kept whatever the time.
                if (item.LastDay >= from.Date)
                    items.Add(item);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("My diary", ex);
        }

        try
        {
            var me = AppSettings.MyCrewId;
            // Home-boat races are only looked at once a crew id is set.
            if (me is { } myCrewId)
            {
                var races = PlannedRaces(FileManager.LoadUpcomingRaces())
                    .Concat(FutureArchivedRaces(FileManager.LoadRaceArchive()));

                // An open race comes from the watch settings. Being on its race
                // crew counts as being on the crew.
                HashSet<Guid>? onCrewOf = null;
                if (StartedRace(WatchSystemConfig.LoadFromPreferences()) is { } sea)
                {
                    races = races.Append(sea);
                    // Being on the race crew puts the open race into onCrewOf, so it shows even
                    // without an availability answer.
                    if (FileManager.LoadRaceCrew().Any(c => c.Id == myCrewId))
                        onCrewOf = new HashSet<Guid> { sea.Id };
                }

                var availability = FileManager.LoadAvailability();
                AddAnswered(items, AppSettings.BoatName, myCrewId, availability, races, from, onCrewOf);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("My diary", ex);
        }

        try
        {
            if (LocalStore.IsAvailable && BoatStore.TryListBoats(out var boats))
            {
                var homeBoat = AppSettings.BoatId;
                foreach (var pair in boats)
                {
                    // The home boat is skipped because its races were already added from the
                    // normal files above.
                    if (homeBoat is { } h && pair.BoatId == h) continue;
                    // A boat without a crew id, availability list or upcoming list is skipped;
                    // only the archive may be missing.
                    if (BoatSwitcher.CrewIdFor(pair.BoatId) is not { } crewId) continue;
                    if (!LocalStore.TryReadListForBoat(pair.BoatId, AvailabilityKind, out var avail)) continue;
                    if (!LocalStore.TryReadListForBoat(pair.BoatId, UpcomingKind, out var up)) continue;

                    LocalStore.TryReadListForBoat(pair.BoatId, ArchiveKind, out var arch);

                    // Records that fail to parse come back null and are dropped by OfType.
                    var otherAvailability = avail
                        .Select(Parse<CrewAvailability>)
                        .OfType<CrewAvailability>()
                        .ToList();
                    var otherRaces = PlannedRaces(
                            up.Select(Parse<UpcomingRace>).OfType<UpcomingRace>())
                        .Concat(FutureArchivedRaces(
                            (arch ?? new())
                                .Select(Parse<RaceArchiveEntry>)
                                .OfType<RaceArchiveEntry>()));

                    var boatName = string.IsNullOrWhiteSpace(pair.Settings.Name) ? "Boat" : pair.Settings.Name.Trim();
                    // No onCrewOf is passed here, so other boats only contribute races answered
                    // Available or Maybe.
                    AddAnswered(items, boatName, crewId, otherAvailability, otherRaces, from);
                }
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("My diary", ex);
        }

        return items
            .OrderBy(i => i.Start)
            .ThenBy(i => i.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Malformed JSON gives null instead of throwing, so one bad record does not lose a whole boat.
    /// </summary>
    private static T? Parse<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return null; }
    }

    private static IEnumerable<AnswerableRace> PlannedRaces(IEnumerable<UpcomingRace> planned) =>
        planned.Select(r =>
        {
            // A plan with no date is placed on today.
            var first = r.Date == default ? DateTime.Today : r.Date.Date;
            return new AnswerableRace(
                r.Id,
                r.Name,
                first,
                LastRaceDay(first, r.StartTime, r.DurationHours, r.RaceEndDate),
                r.StartTime);
        });

    private static IEnumerable<AnswerableRace> FutureArchivedRaces(IEnumerable<RaceArchiveEntry> archived)
    {
        // Only archive entries starting after now count; earlier ones are left out.
        var now = DateTime.Now;
        return archived
            .Where(r => r.StartedAt > now)
            .Select(r =>
            {
                var first = r.StartedAt.Date;
                return new AnswerableRace(
                    r.Id,
                    r.Name,
                    first,
                    LastRaceDay(first, r.StartedAt.TimeOfDay, r.DurationHours, r.RaceEndDate),
                    r.StartedAt.TimeOfDay);
            });
    }

    // An open race comes back from the watch settings.
    private static AnswerableRace? StartedRace(WatchSystemConfig config)
    {
        // Without an open race there is nothing to add.
        if (!config.IsOpenRace) return null;

        var start = config.EffectiveRaceStart;
        var first = start.Date;
        return new AnswerableRace(
            config.RaceId,
            config.RaceName,
            first,
            LastRaceDay(first, start.TimeOfDay, config.DurationHours, config.RaceEndDate),
            start.TimeOfDay);
    }

    private static void AddAnswered(
        List<DiaryItem> items,
        string boatName,
        Guid me,
        IEnumerable<CrewAvailability> availability,
        IEnumerable<AnswerableRace> races,
        DateTime from,
        ISet<Guid>? onCrewOf = null)
    {
        // If the user has several rows for one race, the last one read wins.
        var mine = new Dictionary<Guid, AvailabilityStatus>();
        foreach (var a in availability)
            if (a.CrewId == me) mine[a.RaceId] = a.Status;

        // Nothing is added when the user answered no race here and is on no race crew.
        if (mine.Count == 0 && (onCrewOf is null || onCrewOf.Count == 0)) return;

        var source = string.IsNullOrWhiteSpace(boatName) ? "Boat" : boatName.Trim();
        var seen = new HashSet<Guid>();
        foreach (var race in races)
        {
            // A race with no answer leaves status at the enum default.
            mine.TryGetValue(race.Id, out var status);
            var onCrew = onCrewOf is not null && onCrewOf.Contains(race.Id);

            // Repeated race ids, such as a race both planned and archived, are added at most once;
            // the first occurrence decides, even when it is then filtered out.
            if (!seen.Add(race.Id)) continue;
            if (!(onCrew || status == AvailabilityStatus.Available || status == AvailabilityStatus.Maybe)) continue;
            if (race.LastDay < from.Date) continue;

            // Status reads In when available, otherwise On the crew when on the open race's crew,
            // otherwise Maybe.
            items.Add(new DiaryItem
            {
                Title = string.IsNullOrWhiteSpace(race.Name) ? "Race" : race.Name.Trim(),
                Source = source,
                Start = race.FirstDay,
                // Exclusive end for an all-day span: a three-day regatta is marked
                // through its last day, not just its first.
                End = race.LastDay.AddDays(1),
                AllDay = true,
                Gun = race.Gun,
                Status = status == AvailabilityStatus.Available ? "In" : onCrew ? "On the crew" : "Maybe",
                Uid = race.Id.ToString("N") + "@synevan",
            });
        }
    }

    // A recorded last regatta day after the first day wins. Otherwise a race with
    // a duration ends that many hours after the gun.
    internal static DateTime LastRaceDay(
        DateTime firstDay, TimeSpan gun, int durationHours, DateTime regattaLastDay)
    {
        // First day 5 June with a recorded last day of 7 June gives 7 June, whatever the duration.
        if (regattaLastDay.Date > firstDay)
            return regattaLastDay.Date;

        // With no later regatta day and no duration, the race covers a single day.
        if (durationHours <= 0) return firstDay;

        // Gun 20:00 with 28 hours ends at midnight two days on; taking away one tick makes the
        // last day the next day.
        var ends = firstDay + gun + TimeSpan.FromHours(durationHours);
        // A race that ends exactly at midnight counts as finished that day, not
        // as a day of its own.
        var day = ends.AddTicks(-1).Date;
        // Clamped so the span never ends before its first day.
        return day < firstDay ? firstDay : day;
    }

    // RFC 5545: all-day events as dates, timed events in local time.
    internal static string ToIcs(IEnumerable<DiaryItem> items)
    {
        var sb = new StringBuilder();
        sb.Append("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//SyneVan//My diary//EN\r\nCALSCALE:GREGORIAN\r\n");
        var inv = CultureInfo.InvariantCulture;
        // One UTC stamp is shared by every event in this export.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", inv);

        foreach (var i in items)
        {
            sb.Append("BEGIN:VEVENT\r\n");
            // The UID comes from the entry or race id, so an item keeps the same UID across
            // exports.
            sb.Append($"UID:{i.Uid}\r\nDTSTAMP:{stamp}\r\n");
            if (i.AllDay)
            {
                sb.Append($"DTSTART;VALUE=DATE:{i.Start.ToString("yyyyMMdd", inv)}\r\n");
                // DTEND is exclusive, which is why AddAnswered sets End one day past the last race
                // day.
                sb.Append($"DTEND;VALUE=DATE:{i.End.ToString("yyyyMMdd", inv)}\r\n");
            }
            else
            {
                // Local time, no Z: the event goes in at the time it was made for.
                sb.Append($"DTSTART:{i.Start.ToString("yyyyMMdd'T'HHmmss", inv)}\r\n");
                sb.Append($"DTEND:{i.End.ToString("yyyyMMdd'T'HHmmss", inv)}\r\n");
            }
            sb.Append($"SUMMARY:{Esc(i.Title)}\r\n");
            // Notes follow Detail on a new line, which Esc writes as a literal \n.
            var description = string.IsNullOrEmpty(i.Notes) ? i.Detail : i.Detail + "\n" + i.Notes;
            sb.Append($"DESCRIPTION:{Esc(description)}\r\n");
            sb.Append("END:VEVENT\r\n");
        }

        sb.Append("END:VCALENDAR\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for ; and , are not doubled; CR is
    /// dropped and LF becomes \n.
    /// </summary>
    private static string Esc(string s) =>
        (s ?? "")
            .Replace("\\", "\\\\")
            .Replace(";", "\\;")
            .Replace(",", "\\,")
            .Replace("\r", "")
            .Replace("\n", "\\n");
}
