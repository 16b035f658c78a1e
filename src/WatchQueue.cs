using System;
using System.Collections.Generic;
using System.Linq;

namespace SyneVan;

/// <summary>
/// Time-angle projections for watch scheduling: who is on watch, upcoming
/// handovers, crew reminders and sky/tide events. UIs choose schedules and
/// reference times to project.
/// </summary>
public static class WatchQueue
{
    private const double MinAngleToQuoteDeg = 1.0;
    private const double MinPlanetElongationDeg = 10;
    private const double MinPlanetAltitudeDegBright = 3;
    private const double MinPlanetAltitudeDegFaint = 10;
    private const double MaxSunAltitudeForBrightDeg = 0;
    private const double MaxSunAltitudeForFaintDeg = -6;

    /// <summary>
    /// When this crewmember comes off watch: the end of the contiguous
    /// assigned-crew stretch they are part of at `now`, or null when they
    /// are not currently on watch. Adjacent assigned shifts count as one
    /// stretch — you come off at the end of the last one.
    /// </summary>
    public static DateTime? OnWatchUntil(IEnumerable<WatchShift> schedule,
        Guid crewId, DateTime now)
        => StretchEnd(schedule, now, s
            => s.AssignedCrew.Any(c => c.Id == crewId));

    /// <summary>
    /// When this crewmember's between-watches standby ends: the end of the
    /// contiguous standby-crew stretch they're part of at `now`, or null
    /// when they're not currently on standby.
    /// </summary>
    public static DateTime? StandbyUntil(IEnumerable<WatchShift> schedule,
        Guid crewId, DateTime now)
        => StretchEnd(schedule, now, s
            => s.StandbyCrew.Any(c => c.Id == crewId));

    /// <summary>
    /// Extend from the current shift: follow shifts that start at or before
    /// the stretch's end and carry the person. A gap ends the stretch.
    /// Null when not carried at now.
    /// </summary>
    private static DateTime? StretchEnd(IEnumerable<WatchShift> schedule, DateTime now,
        Func<WatchShift, bool> carries)
    {
        // Sorting first lets the forward walk stop at the first gap; an unsorted schedule would
        // end the stretch early at a later shift that happens to come first.
        var ordered = schedule.OrderBy(s => s.StartTime).ToList();
        // FindIndex takes the earliest-starting shift that covers now and carries the person. End
        // is exclusive, so at exactly a shift's EndTime that shift no longer counts.
        var i = ordered.FindIndex(s => s.StartTime <= now && now < s.EndTime && carries(s));
        if (i < 0) return null;
        // Example: A has 00:00–04:00 and 04:00–08:00, and B has 08:00–12:00. At 02:00 the result
        // is 08:00, because touching shifts count as one stretch.
        var end = ordered[i].EndTime;
        for (var j = i + 1; j < ordered.Count; j++)
        {
            var n = ordered[j];
            // A gap ends the stretch; stop extending.
            if (n.StartTime > end) break;
            // Shifts wholly inside the stretch are skipped whoever they carry, so an overlapping
            // shift for someone else does not cut it short.
            if (n.EndTime <= end) continue; // falls inside the stretch already
            // The first shift that reaches past the end without the person decides the handover,
            // even if a later overlapping shift would have carried them on.
            if (!carries(n)) break; // someone else covers the handover
            end = n.EndTime;
        }
        return end;
    }

    /// <summary>
    /// Mirror of <see cref="StretchEnd"/>: extend from the current shift back
    /// to the start of the run's first shift. Null when not carried at now.
    /// </summary>
    private static DateTime? StretchStart(IEnumerable<WatchShift> schedule, DateTime now,
        Func<WatchShift, bool> carries)
    {
        var ordered = schedule.OrderBy(s => s.StartTime).ToList();
        // The same earliest-covering-shift rule as StretchEnd, so Since and Until anchor on the
        // same shift and form one "cur X→Y" pair.
        var i = ordered.FindIndex(s => s.StartTime <= now && now < s.EndTime && carries(s));
        if (i < 0) return null;
        var start = ordered[i].StartTime;
        for (var j = i - 1; j >= 0; j--)
        {
            var p = ordered[j];
            // Strict less-than mirrors StretchEnd: a previous shift ending exactly at the current
            // start joins the run.
            if (p.EndTime < start) break; // gap — stretch stops
            // A previous shift starting at or after the stretch start adds nothing, since sorting
            // guarantees it cannot start earlier. It is passed over without checking who it
            // carries.
            if (p.StartTime >= start) continue; // already inside
            if (!carries(p)) break;
            start = p.StartTime;
        }
        return start;
    }

    /// <summary>
    /// When this crewmember's stretch on watch BEGAN — the start of the
    /// run of shifts they're part of at <paramref name="now"/>.
    /// Symmetric to <see cref="OnWatchUntil"/>: pair the two for the
    /// "cur X→Y" trail. Null when not currently on watch.
    /// </summary>
    public static DateTime? OnWatchSince(IEnumerable<WatchShift> schedule,
        Guid crewId, DateTime now)
        => StretchStart(schedule, now, s
            => s.AssignedCrew.Any(c => c.Id == crewId));

    /// <summary>
    /// When this crewmember's between-watches standby BEGAN. Pair with
    /// <see cref="StandbyUntil"/> for the standby trail.
    /// </summary>
    public static DateTime? StandbySince(IEnumerable<WatchShift> schedule,
        Guid crewId, DateTime now)
        => StretchStart(schedule, now, s
            => s.StandbyCrew.Any(c => c.Id == crewId));

    /// <summary>
    /// When this crewmember last came off the assigned-crew list — the
    /// most recent EndTime among their past assigned shifts. Null when
    /// they have no past assigned shift to look back at.
    /// </summary>
    public static DateTime? LastOffWatchAt(IEnumerable<WatchShift> schedule,
        Guid crewId, DateTime now)
    {
        DateTime? last = null;
        foreach (var s in schedule)
        {
            // A shift ending exactly at now counts as past. One still running, or still to come,
            // is ignored.
            if (s.EndTime > now) continue; // not in the past
            if (!s.AssignedCrew.Any(c => c.Id == crewId)) continue;
            if (last == null || s.EndTime > last.Value) last = s.EndTime;
        }
        return last;
    }

    /// <summary>
    /// Project a schedule at a reference time: who's on now, who's next
    /// and after, the next sun/moon/tide event and next reminders, and the
    /// time-angle between now and the upcoming handover.
    /// </summary>
    public static WatchSnapshot Project(
        List<WatchShift> schedule,
        DateTime now,
        List<WatchEvent>? reminders = null,
        int laterCount = 3,
        int reminderCount = 3)
    {
        var snap = new WatchSnapshot();

        if (schedule.Count > 0)
        {
            // Current is the first covering shift in list order, not time order. With overlapping
            // shifts, the list order picks which one is current.
            snap.Current = schedule.FirstOrDefault(s => s.StartTime <= now && now < s.EndTime);
            // Only shifts starting strictly after now are upcoming, so the current shift is never
            // repeated as Next.
            var upcoming = schedule.Where(s => s.StartTime > now).OrderBy(s => s.StartTime).ToList();
            snap.Next = upcoming.FirstOrDefault();
            snap.Later = upcoming.Skip(1).Take(laterCount).ToList();

            // With no shift covering now, the countdown runs to the next start instead of the
            // current end. If there is neither, UntilHandover stays unset.
            if (snap.Current != null)
                snap.UntilHandover = snap.Current.EndTime - now;
            else if (snap.Next != null)
                snap.UntilHandover = snap.Next.StartTime - now;
        }

        if (reminders != null)
        {
            // Events at exactly now are already past and are excluded. Each category below takes
            // the soonest match from this one sorted list.
            var upcomingEvents = reminders.Where(e => e.At > now).OrderBy(e => e.At).ToList();
            snap.NextSunEvent = upcomingEvents.FirstOrDefault(e => e.Kind is WatchEventKind.Sunrise or WatchEventKind.Sunset);
            snap.NextMoonEvent = upcomingEvents.FirstOrDefault(e => e.Kind is WatchEventKind.MoonRise or WatchEventKind.MoonSet);
            snap.NextPlanetEvent = upcomingEvents.FirstOrDefault(e => e.Kind is WatchEventKind.PlanetRise or WatchEventKind.PlanetSet);
            // Two tide events, so a high and the following low (or the reverse) both show.
            snap.NextTideEvents = upcomingEvents.Where(e => e.Kind is WatchEventKind.HighTide or WatchEventKind.LowTide).Take(2).ToList();
            // Reminders are whatever is neither sky nor tide, which includes almanac and handover
            // kinds.
            snap.NextReminders = upcomingEvents.Where(e => !IsSky(e.Kind) && !IsTide(e.Kind)).Take(reminderCount).ToList();
        }

        return snap;
    }

    public static List<WatchEvent> ExpandReminders(
        List<ReminderRule> rules,
        DateTime raceStart,
        DateTime raceEnd,
        double latDeg = 0,
        double lonDeg = 0,
        DateTime? gunAt = null)
    {
        var list = new List<WatchEvent>();
        // An empty or reversed race window yields no events rather than throwing.
        if (raceEnd <= raceStart) return list;

        foreach (var rule in rules)
        {
            // Disabled rules and rules with zero or negative intervals are skipped. This also
            // keeps ReminderSlots away from a zero step, which would never advance.
            if (!rule.Enabled || rule.IntervalHours <= 0) continue;
            foreach (var t in ReminderSlots(rule.Kind, rule.IntervalHours, raceStart, raceEnd, latDeg, lonDeg, gunAt))
            {
                list.Add(new WatchEvent
                {
                    Kind = rule.Kind,
                    At = t,
                    Title = TitleFor(rule.Kind, rule.CustomLabel),
                    Description = DescriptionFor(rule.Kind, rule.IntervalHours, rule.CustomLabel),
                    IntervalHours = rule.IntervalHours,
                    Subject = rule.Kind == WatchEventKind.Custom ? rule.CustomLabel : ""
                });
            }
        }
        return list;
    }

    /// <summary>
    /// Gun-quiet convention per `WatchEventKind`. The sunscreen kind opts
    /// into a wider window; other kinds keep the symmetric ±10 min around
    /// the gun. A moment inside the window is moved to its end.
    /// </summary>
    public static DateTime ClearOfGun(DateTime at, DateTime? gunAt, WatchEventKind kind)
        => kind == WatchEventKind.Sunscreen
            ? ClearOfGun(at, gunAt, SunscreenGunQuietBefore, SunscreenGunQuietAfter)
            : ClearOfGun(at, gunAt, GunQuietBefore, GunQuietAfter);

    private static DateTime ClearOfGun(DateTime at, DateTime? gunAt, TimeSpan before, TimeSpan after)
    {
        // With no gun set, times pass through unchanged.
        if (gunAt is not { } g) return at;
        var start = g - before;
        var end = g + after;
        // The window is half-open. Example for sunscreen with the gun at 12:00: the window is
        // 11:30–13:00, so 11:45 moves to 13:00, 13:00 stays, and 11:29 stays.
        return at >= start && at < end ? end : at;
    }

    // Reminder slotting. For daylight-banded kinds, ticks live on the band
    // from 2h after sunrise to 2h before sunset; other kinds use a flat
    // cadence from race start.
    private static List<DateTime> ReminderSlots(WatchEventKind kind, double intervalHours, DateTime raceStart, DateTime raceEnd, double latDeg, double lonDeg, DateTime? gunAt)
    {
        var times = new List<DateTime>();
        var step = TimeSpan.FromHours(intervalHours);
        // Guards the loops below: a non-positive step would never advance.
        if (step <= TimeSpan.Zero) return times;

        if (!UsesDaylightBand(kind, latDeg, lonDeg))
        {
            // The flat cadence starts one step after race start, so no reminder fires at the start
            // itself. Example: 10:00 start with 4h → 14:00, 18:00, and so on.
            var t = raceStart + step;
            while (t < raceEnd) { times.Add(t); t += step; }
            return times;
        }

        // Days are walked by calendar date, inclusive of the end date, so a race ending just after
        // midnight still gets that day's band.
        for (var day = raceStart.Date; day <= raceEnd.Date; day = day.AddDays(1))
        {
            // This uses the day at midnight; TryDaylight also takes .Date, so every moment of the
            // day maps to the same band.
            if (!TryDaylightBand(kind, day, latDeg, lonDeg, out var open, out var close))
            {
                // No sun data for this day (polar night/day or missing
                // position) — fall back to the flat cadence for the part
                // that falls on this day, instead of inventing windows.
                var t = raceStart + step;
                // The flat series is recomputed from race start for every fallback day and only
                // that day's ticks are kept. A mixed band/fallback race therefore keeps the flat
                // phase on fallback days.
                while (t < raceEnd)
                {
                    if (t.Date == day) times.Add(t);
                    t += step;
                }
                continue;
            }

            // Band ticks restart at the band open each day, so cadence phase does not carry across
            // nights. Example: sunrise 06:00, sunset 20:00 with 3h → band 08:00–18:00 → 08:00,
            // 11:00, 14:00, 17:00.
            var cursor = open < raceStart ? raceStart : open;
            while (cursor < close)
            {
                // The window check stays, because open and close can fall outside the race on its
                // first and last days.
                if (cursor >= raceStart && cursor < raceEnd)
                    times.Add(cursor);
                cursor += step;
            }
        }

        // A pre-gun reminder one hour before the gun.
        if (gunAt is { } preGun)
        {
            // This is added after the cadence ticks, so it may coincide with one. The dedup below
            // removes the duplicate.
            var heads = preGun - SunscreenPreGunLead;

            // A lead time before race start is dropped rather than clamped.
            if (heads >= raceStart && heads < raceEnd)
                times.Add(heads);
        }

        // One blackout rule, both directions. Sunscreen gets the wider window.
        for (var i = 0; i < times.Count; i++)
            times[i] = ClearOfGun(times[i], gunAt, SunscreenGunQuietBefore, SunscreenGunQuietAfter);

        // Sorting is needed both for the adjacent-duplicate pass and because moving times out of
        // the blackout can reorder them.
        times.Sort();
        // Walks backwards, so RemoveAt does not shift entries still to be compared.
        for (var i = times.Count - 1; i > 0; i--)
            if (times[i] == times[i - 1]) times.RemoveAt(i);
        // Moving a time past the gun can push it past race end, so the end is enforced again last.
        times.RemoveAll(t => t >= raceEnd);

        return times;
    }

    /// <summary>
    /// Sunscreen cadence follows the day's sun transitions when we have a
    /// position; without one (0,0) it uses a flat cadence.
    /// </summary>
    private static bool UsesDaylightBand(WatchEventKind kind, double latDeg, double lonDeg)
        => kind == WatchEventKind.Sunscreen && (latDeg != 0 || lonDeg != 0);

    private static bool TryDaylightBand(WatchEventKind kind, DateTime at, double latDeg, double lonDeg,
        out DateTime open, out DateTime close)
    {
        open = default;
        close = default;
        // All-or-nothing: open and close are only meaningful when this returns true.
        if (!TryDaylight(kind, at, latDeg, lonDeg, out var sunrise, out var sunset)) return false;
        open = sunrise + SunscreenBufferAfterSunrise;
        close = sunset - SunscreenCutoffBeforeSunset;
        return true;
    }

    /// <summary>
    /// True for non-daylight-banded kinds (wall clock is fine), when there
    /// is no sun data, or when the moment falls inside that day's usable
    /// daylight band.
    /// </summary>
    public static bool IsUsableDaylight(WatchEventKind kind, DateTime at, double latDeg, double lonDeg)
    {
        // No band (another kind, no position, or a polar day) means the wall clock counts as
        // usable.
        if (!TryDaylightBand(kind, at, latDeg, lonDeg, out var open, out var close))
            return true;
        // The band is half-open: the close moment itself is outside.
        return at >= open && at < close;
    }

    private static bool TryDaylight(WatchEventKind kind, DateTime at, double latDeg, double lonDeg,
        out DateTime sunrise, out DateTime sunset)
    {
        sunrise = default;
        sunset = default;
        if (kind != WatchEventKind.Sunscreen) return false;
        if (latDeg == 0 && lonDeg == 0) return false;
        var (sunriseNullable, sunsetNullable) = SunCalc.Compute(at.Date, latDeg, lonDeg);
        // SunCalc gives null rise or set on polar day or night; both are needed for a band.
        if (!sunriseNullable.HasValue || !sunsetNullable.HasValue) return false;
        sunrise = sunriseNullable.Value;
        sunset = sunsetNullable.Value;
        return true;
    }

    /// <summary>
    /// Expand each crew member's reminder rules for their check-ins (medication,
    /// sunscreen, …). 0,0 position falls back to flat cadence for sunscreen.
    /// </summary>
    public static List<WatchEvent> ExpandCrewReminders(
        List<CrewMember> crew,
        DateTime raceStart,
        DateTime raceEnd,
        double latDeg = 0,
        double lonDeg = 0,
        List<CrewMember>? directory = null,
        DateTime? gunAt = null)
    {
        var list = new List<WatchEvent>();
        if (raceEnd <= raceStart) return list;
        if (crew.Count == 0) return list;

        // With no directory passed, the known-crew file is loaded on every call.
        directory ??= FileManager.LoadAllKnownCrew();
        var byId = new Dictionary<Guid, CrewMember>();
        // If ids repeat, the last directory entry wins.
        foreach (var m in directory) byId[m.Id] = m;

        foreach (var person in crew)
        {
            // Directory rules take precedence so edits made after the crew list was built apply. A
            // directory entry with null Reminders falls back to the person's own rules.
            var rules = byId.TryGetValue(person.Id, out var updated) && updated.Reminders != null
                ? updated.Reminders
                : person.Reminders;

            if (rules is null) continue;
            foreach (var rule in rules)
            {
                if (!rule.Enabled || rule.IntervalHours <= 0) continue;
                foreach (var t in ReminderSlots(rule.Kind, rule.IntervalHours, raceStart, raceEnd, latDeg, lonDeg, gunAt))
                {
                    list.Add(new WatchEvent
                    {
                        Kind = rule.Kind,
                        At = t,
                        CrewId = person.Id,
                        Title = $"{person.Name}: {TitleFor(rule.Kind, rule.CustomLabel)}",
                        Description = DescriptionFor(rule.Kind, rule.IntervalHours, rule.CustomLabel),
                        IntervalHours = rule.IntervalHours,
                        Subject = rule.Kind == WatchEventKind.Custom ? rule.CustomLabel : ""
                    });
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Overlay moonrise/moonset only, for the chart's moon toggle.
    /// </summary>
    public static List<WatchEvent> ExpandMoonEvents(
        DateTime raceStart,
        DateTime raceEnd,
        double latDeg,
        double lonDeg)
    {
        var list = new List<WatchEvent>();
        // No coordinate ⇒ the moon hasn't been computed (0,0 is treated as "not set" by the rest of the
        // codebase), so skip — otherwise we'd confidently plot moon times for the middle of the Atlantic.
        if (latDeg == 0 && lonDeg == 0) return list;
        if (raceEnd <= raceStart) return list;

        for (var day = raceStart.Date; day <= raceEnd.Date; day = day.AddDays(1))
        {
            var (rise, set) = MoonCalc.Compute(day, latDeg, lonDeg);
            // Both ends are inclusive here, unlike the half-open reminder window.
            if (rise is { } r && r >= raceStart && r <= raceEnd)
                list.Add(new WatchEvent { Kind = WatchEventKind.MoonRise, At = r, Title = "Moonrise", Description = $"Moonrise at {TimeFormat.Short(r)}" });
            if (set is { } s && s >= raceStart && s <= raceEnd)
                list.Add(new WatchEvent { Kind = WatchEventKind.MoonSet, At = s, Title = "Moonset", Description = $"Moonset at {TimeFormat.Short(s)}" });
        }

        return list;
    }

    /// <summary>
    /// Planet rise/set events for the chart's planet toggle; default-off.
    /// Crossings during daylight are filtered out — racers don't want
    /// "Saturn rises" fired at 14:00 in August.
    /// </summary>
    public static List<WatchEvent> ExpandPlanetEvents(
        DateTime raceStart,
        DateTime raceEnd,
        double latDeg,
        double lonDeg)
    {
        var list = new List<WatchEvent>();
        if (latDeg == 0 && lonDeg == 0) return list;
        if (raceEnd <= raceStart) return list;
        // This caches sun times per date, since many planet crossings share a day.
        var sunCache = new Dictionary<DateTime, (DateTime? rise, DateTime? set)>();

        foreach (var planet in VisiblePlanets)
        {
            var name = PlanetCalc.DisplayName(planet);
            foreach (var (t, rises) in PlanetCalc.Crossings(planet, raceStart, raceEnd, latDeg, lonDeg))
            {
                if (!sunCache.TryGetValue(t.Date, out var sun)) sunCache[t.Date] = sun = SunCalc.Compute(t.Date, latDeg, lonDeg);
                // IsDaylight is false when either sun time is missing, so polar-day crossings are
                // kept.
                if (!IsDaylight(t, sun.rise, sun.set))
                    list.Add(new WatchEvent
                    {
                        Kind = rises ? WatchEventKind.PlanetRise : WatchEventKind.PlanetSet,
                        At = t,
                        Subject = name,
                        Title = $"{name} {(rises ? "rise" : "set")}",
                        Description = $"{name} {(rises ? "rises" : "sets")} at {TimeFormat.Short(t)}"
                    });
            }
        }

        return list;
    }

    private static bool IsDaylight(DateTime t, DateTime? sunrise, DateTime? sunset)
        => sunrise.HasValue && sunset.HasValue && t >= sunrise.Value && t <= sunset.Value;

    private static string CompassWord(double azDeg)
        => WeatherService.CompassFor((int)Math.Round(azDeg) % 360 is { } d && d < 0 ? d + 360 : (int)Math.Round(azDeg) % 360);

    /// <summary>
    /// Bright-planet threshold: Mercury, Venus, Jupiter. These can be
    /// quoted as a sky landmark once the sun is at or below the horizon
    /// (sun altitude &lt;= 0°). The faint planets (Mars/Saturn) need
    /// sun &lt;= −6° (civil twilight over).
    /// </summary>
    private static bool IsBrightPlanet(Planet p)
        => p is Planet.Mercury or Planet.Venus or Planet.Jupiter;

    /// <summary>
    /// The per-planet maximum sun altitude the ladder reads on.
    /// Bright: 0° (geometric horizon). Faint: −6° (end of civil twilight).
    /// </summary>
    private static double MaxSunAltitudeFor(Planet p)
        => IsBrightPlanet(p) ? MaxSunAltitudeForBrightDeg : MaxSunAltitudeForFaintDeg;

    /// <summary>
    /// The per-planet minimum planet altitude the ladder reads on.
    /// Bright: 3° (planet has to be above the geometric horizon by a safe
    /// margin under haze/refraction). Faint: 10° (twilight wants a
    /// clearly-up faint planet or it gets lost in the glow).
    /// </summary>
    private static double MinPlanetAltitudeFor(Planet p)
        => IsBrightPlanet(p) ? MinPlanetAltitudeDegBright : MinPlanetAltitudeDegFaint;

    /// <summary>
    /// One observable planet's sighting projection: name, the upcoming
    /// rise / set arrow + clock clause, a look-direction hint, and whether
    /// the planet is up for the whole night without crossing the horizon.
    /// `arrow` is "↑" for rise, "↓" for set, "" for up-all-night.
    /// </summary>
    public sealed class PlanetSighting
    {
        public string Name { get; set; } = "";
        public string Arrow { get; set; } = "";      // "↑" ascending / "↓" descending / "" none
        public DateTime? At { get; set; }           // crossing time, or null for up-all-night
        public bool UpAllNight { get; set; }
        public string UpLabel { get; set; } = "up all night";
        public string LookHint { get; set; } = "";
    }

    /// <summary>
    /// At `now`, with the observer at (latDeg, lonDeg), return per-planet
    /// sightings for the remainder of the dark window — before today's
    /// sunrise, now to sunrise; otherwise sunset (or now, if later) to
    /// next-day sunrise.
    ///
    /// Filters per planet via the stratified ladder:
    ///   bright (Mercury/Venus/Jupiter): alt ≥ +3°, sun ≤ 0°, elong ≥ 10°
    ///   faint (Mars/Saturn):             alt ≥ +10°, sun ≤ −6°, elong ≥ 10°
    /// </summary>
    public static List<PlanetSighting> PlanetsVisibleTonight(DateTime now, double latDeg, double lonDeg)
    {
        var result = new List<PlanetSighting>();
        if (latDeg == 0 && lonDeg == 0) return result;

        var today = now.Date;
        var (sunriseNullable, sunsetNullable) = SunCalc.Compute(today, latDeg, lonDeg);
        var (tomorrowSunrise, _) = SunCalc.Compute(today.AddDays(1), latDeg, lonDeg);
        // Defensible defaults for the polar/unknown case: 8 PM – 6 AM
        // local. Better than ruling-out-all-night silence.
        var dawn = sunriseNullable ?? today.AddHours(6);

        // Underway vs not: before today's sunrise the night is already
        // running to dawn; after it, tonight runs from sunset (or now, if
        // later) to tomorrow's sunrise.
        var underway = now < dawn;
        DateTime nightStart;
        DateTime nightEnd;
        // Before dawn the window ends at today's sunrise, not tomorrow's.
        if (underway)
        {
            nightStart = now;
            nightEnd = dawn;
        }
        else
        {
            nightStart = sunsetNullable ?? today.AddHours(20);
            nightEnd = tomorrowSunrise ?? today.AddDays(1).AddHours(6);
            // Once past sunset, the window starts at now, and hints are worded as "now" rather
            // than "at sunset".
            if (now > nightStart)
            {
                nightStart = now;
                underway = true;
            }
        }
        // Past tomorrow's sunrise, or with an inverted fallback, there is nothing to show.
        if (nightEnd <= nightStart) return result;

        foreach (var planet in VisiblePlanets)
        {
            var maxSun = MaxSunAltitudeFor(planet);
            var minAlt = MinPlanetAltitudeFor(planet);

            // "Have at least one qualifying sample?" — at any sampled moment
            // in the window, planet alt ≥ minAlt AND sun alt ≤ maxSun AND
            // elongation ≥ MinPlanetElongationDeg.
            var qualifies = false;
            // Sampled every 5 minutes, inclusive of nightEnd. A planet that qualifies only between
            // samples can be missed.
            for (var t = nightStart; t <= nightEnd; t = t.AddMinutes(5))
            {
                if (PlanetCalc.AltitudeDeg(planet, t, latDeg, lonDeg) >= minAlt
                    && PlanetCalc.SunAltitudeDeg(t, latDeg, lonDeg) <= maxSun
                    && PlanetCalc.ElongationDeg(planet, t) >= MinPlanetElongationDeg)
                {
                    qualifies = true;
                    break;
                }
            }
            if (!qualifies) continue;

            // Find rise / set crossings inside the window; keep the first of each.
            DateTime? ascending = null, descending = null;
            // Crossings are computed over the same window; only the first rise and first set are
            // kept.
            foreach (var (t, rises) in PlanetCalc.Crossings(planet, nightStart, nightEnd, latDeg, lonDeg))
            {
                if (rises) ascending ??= t;
                else descending ??= t;
            }

            var s = new PlanetSighting { Name = PlanetCalc.DisplayName(planet) };

            // "[now] N° up, <compass> [at sunset]" — where the planet stands
            // at the start of the window, not where it eventually crosses.
            double altAtStart = PlanetCalc.AltitudeDeg(planet, nightStart, latDeg, lonDeg);
            string upHint()
            {
                // Despite the variable name, this is the azimuth at the window start, used for the
                // compass word.
                double alt = PlanetCalc.AzimuthDeg(planet, nightStart, latDeg, lonDeg);
                return $"{(underway ? "now " : "")}{Math.Round(altAtStart)}° up, {CompassWord(alt)}"
                     + (underway ? "" : " at sunset");
            }
            // Rising but not yet above ~1° — "Up now 0°" would read as already up,
            // so name the arrival instead.
            bool up = altAtStart >= MinAngleToQuoteDeg;

            // A rise wins when it comes no later than the first set, or when there is no set.
            if (ascending is { } ar && (descending is not { } d || ar <= d))
            {
                s.Arrow = "↑";
                s.At = ar;
                double az = PlanetCalc.AzimuthDeg(planet, ar, latDeg, lonDeg);
                s.LookHint = up ? upHint() : $"rises in the {CompassWord(az)}";
            }
            else if (descending is { } de)
            {
                s.Arrow = "↓";
                s.At = de;
                double az = PlanetCalc.AzimuthDeg(planet, de, latDeg, lonDeg);
                s.LookHint = up ? upHint() : $"sets in the {CompassWord(az)}";
            }
            else
            {
                s.UpAllNight = true;
                // No crossing in the window means the planet stays on one side of the horizon.
                // Passing the sampling check means it was up.
                s.UpLabel = underway ? "up until dawn" : "up all night";
                {
                    double az = PlanetCalc.AzimuthDeg(planet, nightStart, latDeg, lonDeg);
                    s.LookHint = up ? upHint() : $"rising in the {CompassWord(az)}";
                }
            }
            result.Add(s);
        }

        // Soonest-first — planets with a clock arrow come first; up-all-
        // nights sit at the end.
        return result
            .OrderBy(p => p.At ?? DateTime.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Filter pipeline for the almanac kind. Entries with ShowOnChart=false
    /// drop, entries with no When or one outside the race window drop, and
    /// what is left becomes plot-able WatchEvents.
    /// </summary>
    public static List<WatchEvent> ExpandAlmanacEvents(List<AlmanacEntry> entries, DateTime raceStart, DateTime raceEnd)
    {
        var list = new List<WatchEvent>();
        if (entries.Count == 0 || raceEnd <= raceStart) return list;
        foreach (var e in entries)
        {
            if (!e.ShowOnChart) continue;
            if (e.When is not { } at) continue;
            // The window is inclusive at both ends.
            if (at < raceStart || at > raceEnd) continue;
            list.Add(new WatchEvent
            {
                Kind = WatchEventKind.Almanac,
                At = at,
                Title = !string.IsNullOrWhiteSpace(e.Display) ? e.Display : e.Name,
                Description = e.Detail
            });
        }
        return list;
    }

    public static List<WatchEvent> ExpandTideEvents(List<TideEntry> tides, DateTime raceStart, DateTime raceEnd)
    {
        var list = new List<WatchEvent>();
        if (tides.Count == 0 || raceEnd <= raceStart) return list;
        foreach (var tide in tides)
        {
            // Tides exactly at race start or end are kept.
            if (tide.Time < raceStart || tide.Time > raceEnd) continue;
            var isHigh = tide.Kind == TideKind.High;
            list.Add(new WatchEvent
            {
                Kind = isHigh ? WatchEventKind.HighTide : WatchEventKind.LowTide,
                At = tide.Time,
                Title = isHigh ? "High tide" : "Low tide",
                Description = $"{(isHigh ? "High" : "Low")} water at {TimeFormat.Short(tide.Time)}"
            });
        }
        return list;
    }

    private static bool IsSky(WatchEventKind kind) =>
        kind is WatchEventKind.Sunrise or WatchEventKind.Sunset
             or WatchEventKind.MoonRise or WatchEventKind.MoonSet
             or WatchEventKind.PlanetRise or WatchEventKind.PlanetSet;

    private static bool IsTide(WatchEventKind kind) =>
        kind is WatchEventKind.HighTide or WatchEventKind.LowTide;

    public static List<WatchEvent> ExpandSunEvents(
        DateTime raceStart,
        DateTime raceEnd,
        double latDeg,
        double lonDeg)
    {
        var list = new List<WatchEvent>();
        // Sun position requires a real location — 0,0 (Gulf of Guinea) means "not set", so skip rather
        // than plot a fictitious equinox sunrise/sunset.
        if (latDeg == 0 && lonDeg == 0) return list;
        if (raceEnd <= raceStart) return list;

        for (var day = raceStart.Date; day <= raceEnd.Date; day = day.AddDays(1))
        {
            var (rise, set) = SunCalc.Compute(day, latDeg, lonDeg);
            if (rise is { } r && r >= raceStart && r <= raceEnd)
                list.Add(new WatchEvent { Kind = WatchEventKind.Sunrise, At = r, Title = "Sunrise", Description = $"Dawn at {TimeFormat.Short(r)}" });
            if (set is { } s && s >= raceStart && s <= raceEnd)
                list.Add(new WatchEvent { Kind = WatchEventKind.Sunset, At = s, Title = "Sunset", Description = $"Dusk at {TimeFormat.Short(s)}" });
        }

        return list;
    }

    public static List<WatchEvent> ExpandSkyEvents(DateTime now, DateTime raceStart, double latDeg, double lonDeg)
    {
        var windowStart = now < raceStart ? raceStart : now;
        // Sky events cover a fixed three days from race start or now, whichever is later,
        // independent of race end.
        var windowEnd = windowStart.AddDays(3);
        var list = ExpandSunEvents(windowStart, windowEnd, latDeg, lonDeg);
        list.AddRange(ExpandMoonEvents(windowStart, windowEnd, latDeg, lonDeg));
        list.AddRange(ExpandPlanetEvents(windowStart, windowEnd, latDeg, lonDeg));
        return list;
    }

    public static string FormatCountdown(TimeSpan? span)
    {
        if (span is not { } t) return "—";
        // Any negative span reads "now".
        if (t.TotalSeconds < 0) return "now";
        // Example: 1 day, 2h, 5m → "1d 2h 05m". Hours come from the component, so they are 0–23
        // past a full day.
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes:D2}m";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:D2}m";
        // Below an hour, minutes are shown without padding, e.g. "7m".
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m";
        return "<1m";
    }

    public static string TitleFor(WatchEventKind kind, string subject = "") => kind switch
    {
        WatchEventKind.Handover => "Watch handover",
        WatchEventKind.Medication => "Medication",
        WatchEventKind.Sunscreen => "Sunscreen",
        WatchEventKind.Hydration => "Hydration",
        WatchEventKind.Meal => "Meal",
        WatchEventKind.Sunrise => "Sunrise",
        WatchEventKind.Sunset => "Sunset",
        WatchEventKind.MoonRise => "Moonrise",
        WatchEventKind.MoonSet => "Moonset",
        WatchEventKind.HighTide => "High tide",
        WatchEventKind.LowTide => "Low tide",
        WatchEventKind.Almanac => "Almanac",
        WatchEventKind.PlanetRise => "Planet rise",
        WatchEventKind.PlanetSet => "Planet set",
        WatchEventKind.Custom => subject.Length > 0 ? subject : "Reminder",
        _ => kind.ToString()
    };

    /// <summary>
    /// The interval is in whole hours here, so callers pass int.
    /// </summary>
    private static string DescriptionFor(WatchEventKind kind, int intervalHours, string subject = "") => kind switch
    {
        WatchEventKind.Medication => $"Time for meds (every {intervalHours}h)",
        WatchEventKind.Sunscreen => "Reapply sunscreen on deck",
        WatchEventKind.Hydration => "Water reminder",
        WatchEventKind.Meal => "Meal / snack reminder",
        WatchEventKind.Custom => subject.Length > 0 ? $"{subject} (every {intervalHours}h)" : $"Every {intervalHours}h",
        _ => ""
    };

    /// <summary>
    /// Gun-quiet windows and sunscreen timing. Sunscreen reminders get a
    /// pre-gun heads-up one hour ahead and carry their own wider blackout.
    /// </summary>
    private static readonly TimeSpan GunQuietBefore = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan GunQuietAfter = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Sunscreen blackout example: gun at 12:00 → no reminders from 11:30 up to 13:00.
    /// </summary>
    private static readonly TimeSpan SunscreenGunQuietBefore = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan SunscreenGunQuietAfter = TimeSpan.FromHours(1);
    private static readonly TimeSpan SunscreenPreGunLead = TimeSpan.FromHours(1);
    /// <summary>
    /// Together with the 2h after sunrise, this gives a daily band that is 4h shorter than
    /// daylight.
    /// </summary>
    private static readonly TimeSpan SunscreenCutoffBeforeSunset = TimeSpan.FromHours(2);
    private static readonly TimeSpan SunscreenBufferAfterSunrise = TimeSpan.FromHours(2);

    private static readonly Planet[] VisiblePlanets =
    {
        Planet.Mercury, Planet.Venus, Planet.Mars, Planet.Jupiter, Planet.Saturn
    };
}
