namespace SyneVan;

/// <summary>
/// The one place that knows every thread a regatta race touches.
///
/// A race isn't just the inbox. It's the archived race, the watch schedule,
/// the crew assigned across it, the conditions the cockpit has logged, the mark pings,
/// the GPS tracks, the sight offsets — and the one thing that drags all of it along,
/// the *start time*, which lives on the config itself.
///
/// A race goes through here or it isn't done — and a new thread that a race needs to
/// drag wants to be added *here*.
///
/// Nothing here owns the Start Race button. Whoever has one calls into this; the result
/// comes back as the config it wants written.
/// </summary>
public static class RaceLifecycle
{
    /// <summary>
    /// Clears the current race and returns the config for the next one.
    ///
    /// A planned race on this boat is kept as an upcoming race first, the current race
    /// is archived, and then the schedule, race crew, helm log, seasick log, mark pings,
    /// GPS legs and sight offsets are wiped. Race jobs are reset, the almanac is rolled
    /// over, competitors' attendance is cleared and pending notifications are cancelled.
    /// </summary>
    public static WatchSystemConfig ClearCurrentRace()
    {
        // A *planned* race already on this boat is not current and can't be the one we
        // just finished — save it for later before laying hands on anything.
        PreserveCurrentAsUpcomingIfPlanned();

        // It goes into the archive before anything is wiped.
        RaceArchive.ArchiveCurrent();

        FileManager.SaveSchedule(new List<WatchShift>());
        FileManager.SaveRaceCrew(new List<CrewMember>());
        FileManager.WipeHelmLog();
        FileManager.SaveSeasickLog(new List<SeasickSpell>());
        FileManager.SaveMarkPings(new List<MarkPingRound>());
        FileManager.SaveGpsPingLegs(new List<GpsPingLeg>());
        SightOffsets.Clear();

        // Race jobs are reset for the next race; saved only when something changed.
        var (swept, jobsChanged) = RaceJob.ResetForNextRace(FileManager.LoadRaceJobs());
        // An unchanged list is not written back.
        if (jobsChanged) FileManager.SaveRaceJobs(swept);

        // Recurring almanac entries are kept and re-dated; one-off entries are dropped.
        var shelf = FileManager.LoadAlmanac();
        var rolled = shelf.Where(a => a.Recurring).ToList();
        bool dated = rolled.Any(a => a.When is not null);
        foreach (var a in rolled) a.When = null;   // re-date → the date is derived again
        // Save only when a one-off entry was dropped or some recurring entry still carried a date.
        // The second test uses the dates as they were read, before the loop cleared them.
        if (rolled.Count != shelf.Count || dated)
            FileManager.SaveAlmanac(rolled);

        // The crew in the book are the boat's, not the race's — but attendance named
        // the sailors who were here. Wipe it.
        var crew = FileManager.LoadCompetitors();
        // With no competitors there is nothing to save, so the file is left as it is.
        if (crew.Count > 0)
        {
            // Both flags are cleared on every competitor so nothing marks anyone as sailing or
            // main in the next race.
            foreach (var c in crew) { c.InThisRace = false; c.IsMain = false; }
            FileManager.SaveCompetitors(crew);
        }

        WatchNotifications.CancelAll();

        // The config is reloaded only after every file is wiped and comes back reset but unsaved;
        // the caller writes it.
        var config = WatchSystemConfig.LoadFromPreferences();
        config.ResetForNewRace();
        return config;
    }

    /// <summary>
    /// Clear the race off the device and save the cleared config.
    /// It routes through <see cref="ClearCurrentRace"/>.
    /// </summary>
    public static void CloseCurrentRace()
        => WatchSystemConfig.SaveToPreferences(ClearCurrentRace(), true);

    /// <summary>
    /// Close a regatta and move on to the next race.
    ///
    /// <paramref name="ago"/> is how far back the race ended.
    ///
    /// The race is only ended here if it hasn't been ended already; then the current
    /// race is closed.
    /// </summary>
    public static void CloseRegatta(TimeSpan? ago = null)
    {
        // A race already ended keeps its recorded finish; ending it again would archive it twice
        // and trim the schedule to a later instant.
        if (WatchSystemConfig.LoadFromPreferences().RaceEndedAt is null)
            EndRaceNow(ago);
        CloseCurrentRace();
    }

    /// <summary>
    /// Before the current race is wiped, keep a <i>planned</i> one on this boat as an
    /// upcoming race.
    ///
    /// A planned race is a named race with no schedule yet whose watch start is still
    /// in the future. An unnamed boat has nothing to keep.
    /// </summary>
    public static void PreserveCurrentAsUpcomingIfPlanned()
    {
        var config = WatchSystemConfig.LoadFromPreferences();

        if (string.IsNullOrWhiteSpace(config.RaceName)) return;        // nothing is on this boat

        // A race with a schedule, or whose watch start has come, is under way — not planned.
        var watchStart = config.EffectiveWatchStart;
        // Planned means a named race with no shifts yet and a watch start strictly in the future;
        // a start equal to now already counts as under way, so nothing is kept.
        bool away = FileManager.LoadSchedule().Count > 0 || !(watchStart > DateTime.Now);
        if (away) return;

        var upcoming = FileManager.LoadUpcomingRaces();
        var keep = new UpcomingRace
        {
            Name = config.RaceName,
            Date = config.RaceDate == default ? watchStart.Date : config.RaceDate.Date,
            StartTime = config.StartTime,
            DurationHours = config.DurationHours,
            FromPort = config.LastPort,
            ToPort = config.NextPort,
            CourseType = config.CourseType,

            RaceEntryUrl = config.RaceEntryUrl,
            RaceDistanceNm = config.RaceDistanceNm,
            WhatsAppGroupLink = config.WhatsAppGroupLink,
            BoatCallTime = config.BoatCallTime,
            RaceEndDate = config.RaceEndDate,
            RacesPerDay = config.RacesPerDay,
            RatingListId = config.RatingListId,
            ClassStarts = config.ClassStarts
                .Where(c => c.IsComplete)
                .Select(c => new ClassStart { Class = c.Class, StartTime = c.StartTime })
                .ToList(),
        };
        upcoming.Add(keep);
        FileManager.SaveUpcomingRaces(upcoming);

        // The crew's availability answers move from the current race to the kept one.
        try
        {
            var answers = FileManager.LoadAvailability();
            // Answers are rewritten only when at least one was moved from the old race id to the
            // kept race's id.
            if (Availability.CarryAcross(answers, config.RaceId, keep.Id) > 0)
                FileManager.SaveAvailability(answers);
        }
        catch (Exception e) { CrashLog.Record("Put race back on calendar: carrying availability answers", e); }
    }

    /// <summary>
    /// The regatta continues with its next race.
    ///
    /// <paramref name="gun"/> is when the next race is started — the date and time picked
    /// on Restart.
    ///
    /// The old race is archived first, under its own number, before the race number
    /// moves on. The new race gets a fresh id, the next race number, the new start, no
    /// postponement, no end time and no result.
    /// </summary>
    public static void StartNextRegattaRace(DateTime gun)
    {
        // The outgoing race goes into the archive first — under its own number
        // and stamp, before RegattaRaceNumber moves on.
        RaceArchive.ArchiveCurrent();

        var config = WatchSystemConfig.LoadFromPreferences();
        // A fresh id keeps the archived race and the new one apart in anything keyed by race id,
        // such as availability answers.
        config.RaceId = Guid.NewGuid();       // a new race, even of the same regatta
        // A number of zero or less is treated as race one, so the next race is at least two: 0 →
        // 2, 1 → 2, 3 → 4.
        config.RegattaRaceNumber = Math.Max(1, config.RegattaRaceNumber) + 1;

        config.RaceDate = gun.Date;
        config.StartTime = gun.TimeOfDay;
        config.StartPostponementMinutes = 0;      // a fresh race carries no postponement
        // Clearing the end time matters: a set RaceEndedAt would make a later regatta close skip
        // ending the new race.
        config.RaceEndedAt = null;                // the race that just sailed is resolved
        config.ResultStatus = RaceResultStatus.NotSet;  // no finish to report yet
        config.ResultOverallPosition = 0;
        config.ResultOverallFleet = 0;
        config.ResultClassPosition = 0;
        config.ResultClassFleet = 0;
        config.RaceReview = "";
        config.ResultFinishTime = default;
        config.ResultElapsedMinutes = 0;
        config.ResultRaceCount = 0;
        WatchSystemConfig.SaveToPreferences(config, true);

        // A new race starts with no mark pings, GPS legs or sight offsets.
        FileManager.SaveMarkPings(new List<MarkPingRound>());
        FileManager.SaveGpsPingLegs(new List<GpsPingLeg>());
        SightOffsets.Clear();
        // Notifications are rebuilt from the schedule on disk rather than cancelled, since the
        // schedule is not wiped here. The returned task is not awaited.
        WatchNotifications.RearmFromDiskAsync();
    }

    /// <summary>
    /// End the race <b>now</b>.
    ///
    /// Archives the race, trims the schedule to the finish, stamps the finish time on
    /// the config and cancels pending notifications.
    ///
    /// <paramref name="ago"/> rewinds the finish instant by that much, so the finish
    /// can be recorded after the fact.
    /// </summary>
    public static void EndRaceNow(TimeSpan? ago = null)
    {
        // The race is over — into the archive before anything is changed.
        RaceArchive.ArchiveCurrent();

        var now = BoatClock.Now();
        // Only a positive rewind moves the finish back; null, zero or negative keeps the boat
        // clock's now. A rewind of 20 minutes at 14:30 records a 14:10 finish.
        if (ago is { } rewind && rewind > TimeSpan.Zero) now -= rewind;

        // A watch whose shift began after the finish never stood in the race, so it goes.
        // Shifts that began before the finish keep running only up to it.
        FileManager.SaveSchedule(FileManager.LoadSchedule().Where(s => s.StartTime < now)
            .Select(s => new WatchShift
            {
                StartTime = s.StartTime,
                EndTime = s.EndTime > now ? now : s.EndTime,
                AssignedCrew = s.AssignedCrew,
                StandbyCrew = s.StandbyCrew,
                AssignedCrewIds = s.AssignedCrewIds,
                StandbyCrewIds = s.StandbyCrewIds,
            }).ToList());

        var config = WatchSystemConfig.LoadFromPreferences();
        // The stamp is the rewound instant, so it can lie in the past.
        config.RaceEndedAt = now;        // when the boat says the race finished
        WatchSystemConfig.SaveToPreferences(config, true);

        // The race is through; anything still queued is no longer meaningful.
        WatchNotifications.CancelAll();
    }
}
