namespace SyneVan;

public static class WatchRebalance
{
    public static DateTime Now() => BoatClock.Now(WatchSystemConfig.LoadFromPreferences());

    /// <summary>
    /// Rebalances and saves the schedule, then reschedules notifications and starts backup and
    /// sync. Returns both plans with the count of changed shifts.
    /// </summary>
    public static async Task<Result> ApplyAsync(DateTime now)
    {
        var before = FileManager.LoadSchedule();
        var crew = FileManager.LoadRaceCrew();
        var config = WatchSystemConfig.LoadFromPreferences();
        var system = await WatchSystems.FindAsync(config.SelectedSystemCode);
        int onWatch = crew.Count(c => c.IsAvailable && c.InWatch);
        // Falls back to two watches when the selected system code finds no system.
        int wc = system != null
            ? WatchScheduler.ResolveRules(system, config, onWatch).NumWatches
            : 2;
        // Crew roll only when the system both requires rolling and pairs crew; a missing system
        // gives false.
        var after = WatchScheduler.RebalanceSchedule(before, crew, now, wc, "Watch Leader",
            config.RaceSpecialistIds,
            pairCrew: system?.RequiresRolling == true && system?.PairCrew == true,
            seasick: FileManager.LoadSeasickLog());
        // The save comes before PushFromDiskAsync so the push reads the rebalanced schedule.
        FileManager.SaveSchedule(after);

        // Drop a locked column order and any committed delivery schedule after a rebalance.
        // Only when there's something to drop so the common case writes nothing.
        if (config.ChartColumnOrder.Count > 0 || config.IsDeliverySchedule)
        {
            config.ChartColumnOrder = [];
            config.IsDeliverySchedule = false;
            WatchSystemConfig.SaveToPreferences(config, true);
        }
        // The reminder window runs DurationHours from the effective start, e.g. 08:00 with 24
        // hours ends 08:00 the next day.
        var windowStart = config.EffectiveWatchStart;
        var windowEnd = windowStart.AddHours(config.DurationHours);
        var queue = WatchQueue.ExpandReminders(config.Reminders, windowStart, windowEnd,
            config.EffectiveLatitude, config.EffectiveLongitude, config.GunAt);
        queue.AddRange(WatchQueue.ExpandCrewReminders(crew, windowStart, windowEnd,
            config.EffectiveLatitude, config.EffectiveLongitude, null, config.GunAt));
        await WatchNotifications.RescheduleAsync(after, queue, config);
        // Neither call is awaited, so ApplyAsync can return before backup or sync finishes.
        AutoBackup.WriteAsync();
        WatchSyncBridge.PushFromDiskAsync();
        return new Result(before, after, CountChangedShifts(before, after));
    }

    /// Which shifts now have a different set of crew. A shift that exists in both plans
    /// counts as changed when its crew ids differ in content or order; a shift in the new
    /// plan with no shift at the same start in the old plan counts as changed.
    public static int CountChangedShifts(List<WatchShift> before, List<WatchShift> after)
    {
        // ToDictionary throws if two old shifts share a start time.
        var beforeByStart = before.ToDictionary(s => s.StartTime, s => s.AssignedCrew);
        int changed = 0;
        foreach (var shift in after)
        {
            if (!beforeByStart.TryGetValue(shift.StartTime, out var previousCrew))
            {
                changed++;
                continue;
            }
            var previousIds = previousCrew.Select(c => c.Id).ToList();
            var currentIds = shift.AssignedCrew.Select(c => c.Id).ToList();
            // Order counts, so the same crew in swapped positions is a change. Shifts only in the
            // old plan add nothing.
            if (!previousIds.SequenceEqual(currentIds)) changed++;
        }
        return changed;
    }

    public record Result(List<WatchShift> Before, List<WatchShift> After, int ChangedShifts);
}
