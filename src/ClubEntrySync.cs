using Microsoft.Maui.Storage;

namespace SyneVan;

/// <summary>
/// Notices when a club's entry has changed - a fleet added, a boat withdrawn - since the copy on the boat was
/// taken, and quietly takes the new one.
///
/// Self-limiting: it runs only while the HOME screen is the thing on screen, looks at no more than a handful
/// of races at a time, and writes only when some race's entry list really is different.
/// </summary>
internal static class ClubEntrySync
{
    /// <summary>
    /// The most races one look asks about.
    /// </summary>
    const int MaxRacesPerLook = 8;

    /// <summary>
    /// When the last look finished (Preferences key, a UTC time).
    /// </summary>
    const string LastLookKey = "ClubEntrySyncAt";

    /// <summary>
    /// When a look was last tried (Preferences key, a UTC time).
    /// </summary>
    const string LastTryKey = "ClubEntrySyncTriedAt";

    /// <summary>
    /// 1 while a run is in progress, 0 otherwise; changed only through Interlocked so two starts
    /// can't both get in.
    /// </summary>
    static int _running;

    /// <summary>
    /// Ask away, without holding up whatever is on screen.
    /// </summary>
    internal static void StartSoon(bool force = false) => Task.Run(() => RunAsync(force));

    internal static async Task RunAsync(bool force = false)
    {
        // Exchange sets the flag and returns the old value in one step, so a second caller seeing
        // 1 leaves at once without touching the flag the first caller owns.
        if (System.Threading.Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            // There'd be nothing to keep up to date.
            if (!Capabilities.CanEditRaceSetup) return;
            // Force skips both gaps. Otherwise a finished look within 5 minutes, or any try within
            // 2, stops this run, so a failed look retries sooner than a successful one repeats.
            if (!force && (Recent(LastLookKey, MinGap) || Recent(LastTryKey, TryGap)))
            {
                return;
            }

            var wanted = RacesToLookAt();
            if (wanted.Count == 0) return;

            // Never while there's another screen up to paint over.
            if (!await CloudAdmin.HomeIsShowingAsync()) return;
            // Stamped before any request, so a run that fails or is cut off still holds off the
            // next one for TryGap.
            Preferences.Set(LastTryKey, DateTime.UtcNow.ToString("o"));

            // Kept beside the club and race it's for.
            var found = new Dictionary<(string Club, string Race), ClubRaces.FullRace>();
            foreach (var (code, raceId) in wanted)
            {
                try
                {
                    // Races are asked one after another, so one look makes at most MaxRacesPerLook
                    // requests.
                    var reply = await ClubClient.GetRaceAsync(code, raceId);
                    // A non-2xx answer skips only that race; the others are still asked.
                    if (!reply.Ok) continue;                       // try again later
                    var full = ClubRaces.ParseRace(reply.Body);
                    if (full != null) found[(code, raceId)] = full;
                }
                catch (Exception)
                {                                                  // not reached, or cut off: leave it
                    // A thrown request, such as no network or a timeout, ends the whole look
                    // without writing anything, and LastLookKey stays unset so the shorter try gap
                    // governs the retry.
                    return;                                        // to the next try
                }
            }
            if (found.Count == 0) return;                              // no entry list answered either

            // Checked again after the requests, since the user may have left HOME while they were
            // out.
            if (!await CloudAdmin.HomeIsShowingAsync()) return;
            bool changed = false;
            lock (BoatServer.WriteGate)                                // Apply writes the boat's files;
            {                                                          // one writer at a time
                changed = Apply(found);
            }

            // Last, and only once the whole thing ran.
            Preferences.Set(LastLookKey, DateTime.UtcNow.ToString("o"));
            // Only a change to the race in hand reaches the watch; changes to upcoming races are
            // saved but not pushed.
            if (changed) WatchSyncBridge.PushFromDiskAsync();         // let the WATCH have anything new
        }
        catch (Exception ex)
        {
            // Anything unexpected is logged, not rethrown; this runs in the background with no
            // caller waiting on it.
            CrashLog.Record("Club entry list (sync)", ex);
        }
        finally
        {
            // Cleared in finally, so every early return above also lets the next run in.
            System.Threading.Interlocked.Exchange(ref _running, 0);
        }
    }

    static bool Recent(string key, TimeSpan gap)
    {
        try
        {
            // RoundtripKind reads back the "o" stamps as UTC. A missing or unreadable stamp counts
            // as not recent, so the look goes ahead.
            return DateTime.TryParse(Preferences.Get(key, ""),
                       null,
                       System.Globalization.DateTimeStyles.RoundtripKind, out var at)
                   && DateTime.UtcNow - at < gap;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The races this boat is carrying a club's entry for that could still change - the ones dated from
    /// yesterday on, and the race in hand that hasn't ended.
    ///
    /// FROM WHAT THE BOAT HOLDS, never the club's list of races.
    /// </summary>
    static List<(string Club, string Race)> RacesToLookAt()
    {
        var list = new List<(string Club, string Race)>();
        var today = DateTime.Today;

        foreach (var r in FileManager.LoadUpcomingRaces())
        {
            if (!r.IsFromClub || r.ClubEntriesSeen == null) continue;
            // Yesterday is kept too, so a race dated 1 June is still looked at all of 2 June.
            if (r.Date.Date >= today.AddDays(-1)) list.Add((r.ClubCode, r.ClubRaceId));
        }

        var cfg = WatchSystemConfig.LoadFromPreferences();
        // The race in hand, while it hasn't ended.
        if (cfg.IsFromClub && cfg.ClubEntriesSeen != null && cfg.HasRaceStart && cfg.RaceEndedAt == null)
        {
            // The race in hand may already be on the upcoming list; Distinct below drops the
            // duplicate before the cap is applied.
            list.Add((cfg.ClubCode, cfg.ClubRaceId));
        }

        return list.Distinct().Take(MaxRacesPerLook).ToList();
    }

    static readonly TimeSpan MinGap = TimeSpan.FromMinutes(5);
    static readonly TimeSpan TryGap = TimeSpan.FromMinutes(2);

    // ===== applying the answers =====

    /// <summary>
    /// Writes the new entry lists where a race's entry list actually changed, and saves only what moved.
    /// Returns whether the race in hand changed, which wants pushing to the WATCH.
    /// </summary>
    static bool Apply(Dictionary<(string Club, string Race), ClubRaces.FullRace> found)
    {
        var myBoat = AppSettings.BoatName;
        var mySail = AppSettings.SailNumber;
        var saved = FileManager.LoadCompetitors();
        var directoryChanged = false;
        var changedForTheRaceInHand = false;
        var races = FileManager.LoadUpcomingRaces();
        bool wantsSync = false;
        for (int i = 0; i < races.Count; i++)
        {
            var r = races[i];
            if (r.IsFromClub && r.ClubEntriesSeen != null
                && found.TryGetValue((r.ClubCode, r.ClubRaceId), out var full))
            {
                // The race's details against those the race list carried.
                string details = r.ClubDetailsSeen;
                // Details count as changed when RefreshDetails reports updated fields or the
                // stored details text differs from before the call.
                if (ClubRaces.RefreshDetails(r, full.Race) > 0 || r.ClubDetailsSeen != details) wantsSync = true;
                var re = ClubRaces.RefreshEntries(full, r.ClubEntriesSeen, saved, myBoat, mySail, false);
                directoryChanged |= re.DirectoryChanged;

                // Keep what was chosen while it's still on the list, plus the fleets that are new.
                var wanted = r.SelectedFleetIds.Union(re.NewFleetIds)
                    .Where(id => !re.WithdrawnIds.Contains(id)).ToList();
                // Compared as sets, so order alone is not a change and doesn't trigger a save.
                if (!wanted.ToHashSet().SetEquals(r.SelectedFleetIds))
                {
                    r.SelectedFleetIds = wanted;
                    wantsSync = true;
                }
                // Home rivals whose entry was withdrawn are dropped from the race as well.
                if (r.HomeRivalIds.RemoveAll(re.WithdrawnIds.Contains) > 0) wantsSync = true;
                // Remembered as the one that's been read
                if (!re.Seen.ToHashSet().SetEquals(r.ClubEntriesSeen))
                {
                    r.ClubEntriesSeen = re.Seen;
                    wantsSync = true;
                }
            }
        }

        // The WATCH's own record, for the race in hand carried on it.
        var cfg = WatchSystemConfig.LoadFromPreferences();
        bool saveCfg = false;
        if (cfg.IsFromClub && cfg.ClubEntriesSeen != null && cfg.HasRaceStart
            && cfg.RaceEndedAt == null
            && found.TryGetValue((cfg.ClubCode, cfg.ClubRaceId), out var full2))
        {
            // The last argument is true here and false for upcoming races, the one difference
            // between refreshing the race in hand and the others.
            var re = ClubRaces.RefreshEntries(full2, cfg.ClubEntriesSeen, saved, myBoat, mySail, true);

            // The club's withdrawal (a fleet taken out of the entry list): its boats stop racing in this race.
            var nowNotRacing = saved.Where(c => re.WithdrawnIds.Contains(c.Id) && (c.InThisRace || c.IsMain)).ToList();
            // Only boats racing or marked main are touched, so takenOut reflects a real change to
            // who is racing.
            foreach (var c in nowNotRacing) { c.InThisRace = false; c.IsMain = false; }  // for this race only
            bool takenOut = nowNotRacing.Count > 0;
            // New fleets and taken-out boats change the saved competitors even when RefreshEntries
            // reports no directory change of its own.
            directoryChanged |= re.DirectoryChanged || re.NewFleetIds.Count > 0 || takenOut;
            changedForTheRaceInHand = re.NewFleetIds.Count > 0 || takenOut;

            if (!re.Seen.ToHashSet().SetEquals(cfg.ClubEntriesSeen))
            {
                cfg.ClubEntriesSeen = re.Seen;
                saveCfg = true;
            }
        }
        // Each store is written only when something in it moved, so a look that finds nothing new
        // writes nothing.
        if (directoryChanged) FileManager.SaveCompetitors(saved);
        if (wantsSync) FileManager.SaveUpcomingRaces(races);
        if (saveCfg) WatchSystemConfig.SaveToPreferences(cfg, true);
        return changedForTheRaceInHand;
    }
}
