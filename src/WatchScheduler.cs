namespace SyneVan;

/// <summary>
/// Builds, blends and rebalances watch schedules for a race crew.
/// </summary>
public static class WatchScheduler
{
    private const string DefaultLeaderRole = "Watch Leader";
    private const string FallbackLeaderRole = "Helm";

    /// <summary>
    /// Below this crewing, skip the specialist prompt and let reliefs
    /// lead.
    /// </summary>
    public const int MinCrewForSpecialists = 4;

    /// <summary>
    /// Turns a watch system into a shift length and a number of watches
    /// for the crew available. With fewer crew than the pattern's natural
    /// watches, one watch per crew member is run and a warning is added.
    /// </summary>
    public static RuleResolution ResolveRules(
        WatchSystemDefinition system, WatchSystemConfig config, int availableCrew)
    {
        var warnings = new List<string>();
        var onHours = Math.Max(1, system.OnHours);
        var numWatches = NaturalWatches(system);

        // A crew count of zero leaves the pattern's watch count as it is, and GenerateSchedule
        // returns nothing in that case.
        if (availableCrew > 0 && numWatches > availableCrew)
        {
            warnings.Add(
                $"Only {availableCrew} crew available; running {availableCrew} watches " +
                $"instead of the pattern's natural {numWatches}.");
            numWatches = availableCrew;
        }

        return new RuleResolution(TimeSpan.FromHours(onHours), numWatches, warnings);
    }

    /// <summary>
    /// Warns about every specialist role that has exactly one crew member
    /// ticked, since that role goes uncovered on most watches.
    /// </summary>
    public static List<string> SpecialistCoverageWarnings(Dictionary<string, List<Guid>> specialistIds)
    {
        var warnings = new List<string>();
        foreach (var role in specialistIds)
        {
            // Roles with nobody ticked raise no warning. Only a lone member is flagged.
            if (role.Value.Count == 1)
                warnings.Add(
                    $"Only 1 crew ticked for {role.Key} — that role will have no coverage on most watches. " +
                    $"Tick a second {role.Key}, or none at all.");
        }
        return warnings;
    }

    public static bool NoSpecialistsPicked(Dictionary<string, List<Guid>>? specialistIds) =>
        specialistIds == null || !specialistIds.Any(kv => kv.Value != null && kv.Value.Count > 0);

    public static bool AsksForSpecialists(int raceCrewCount) => raceCrewCount >= MinCrewForSpecialists;

    /// <summary>
    /// How often each watch comes back on: the pattern's cycle divided by
    /// its on-hours. A lone <c>OffHours: 0</c> fallback has no stretch to
    /// repeat until two watches, hence the floor.
    /// </summary>
    public static int NaturalWatches(WatchSystemDefinition system)
    {
        // A pattern with no on-hours falls back to two watches, which also avoids dividing by zero
        // below.
        if (system.OnHours <= 0) return 2;
        var cycle = system.OnHours + system.OffHours;
        // Integer division rounds down. For example, 4 on / 8 off gives 3 watches, and 4 on / 6
        // off gives 2.
        return Math.Max(2, cycle / system.OnHours);
    }

    /// <summary>
    /// Fixed-rotation schedule for race watches from <paramref name="startTime"/>.
    /// Returns an ordered list of shifts covering totalHours.
    /// numWatches crew-sized slices each run shiftLength, round-robin available crew.
    /// <paramref name="specialistIds"/> pins each configured role to its members,
    /// spread over the watches; anyone left over joins the smallest watch.
    /// </summary>
    public static List<WatchShift> GenerateSchedule(
        List<CrewMember> crew,
        TimeSpan shiftLength,
        DateTime startTime,
        int totalHours,
        int numWatches,
        string leaderRole = DefaultLeaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds = null,
        bool pairCrew = false,
        NightWatchMode nightMode = NightWatchMode.None,
        int standbyHours = 0,
        // 24-hour by contract.
        int nightStartHour = 18,
        int nightEndHour = 6,
        int nightShortenHours = 1,
        StandbyPosition standbyPosition = StandbyPosition.After,
        bool standbyDayOnNightOff = false,
        int? standbySplitBeforeHours = null,
        int dogWatchHours = 0)
    {
        var available = crew.Where(c => c.IsAvailable && c.InWatch).ToList();
        var schedule = new List<WatchShift>();
        if (available.Count == 0 || shiftLength.TotalMinutes <= 0 || totalHours <= 0 || numWatches <= 0)
            return schedule;

        // Watches never outnumber the available crew, so no watch is left empty at the start.
        numWatches = Math.Min(numWatches, available.Count);
        var watchGroups = pairCrew
            ? PartitionPairsIntoWatches(available, numWatches, leaderRole, specialistIds)
            : PartitionIntoWatches(available, numWatches, leaderRole, specialistIds);
        // The shift length is rounded to whole hours.
        var onHours    = Math.Max(1, (int)Math.Round(shiftLength.TotalHours));
        var raceEnd    = startTime.AddHours(totalHours);
        var cursor     = startTime;
        var watchIndex = 0;
        // Dog watches run once per evening.
        DateTime? dogWatchStarted = null;

        while (cursor < raceEnd)
        {
            WatchShift shift;
            if (nightMode == NightWatchMode.DogWatches
                && dogWatchStarted != cursor.Date
                && IsDogWatchStart(cursor, nightStartHour))
            {
                // Two short watches split the evening; the regular
                // rotation then carries on.
                var dogQuarter = dogWatchHours > 0
                    ? Math.Min(dogWatchHours, 12)
                    : Math.Max(1, onHours / 2);
                dogWatchStarted = cursor.Date;
                for (var dog = 0; dog < 2 && cursor < raceEnd; dog++)
                {
                    var dogEnd = cursor.AddHours(dogQuarter);
                    if (dogEnd > raceEnd) dogEnd = raceEnd;
                    shift = new WatchShift { StartTime = cursor, EndTime = dogEnd };
                    // Dog watches advance the rotation index too, so the two halves go to
                    // different watches and the whole rotation shifts on by two.
                    shift.AssignedCrew.AddRange(watchGroups[watchIndex % numWatches]);
                    schedule.Add(shift);
                    cursor = dogEnd;
                    watchIndex++;
                }
                continue;
            }
            var thisShift = shiftLength;

            // Watches starting in the night window run shorter, so the
            // schedule never holds a full watch through the most fatiguing
            // stretch.
            if (nightMode is NightWatchMode.ShortenOnAddToOff or NightWatchMode.ShortenBoth
                && IsNightHour(cursor, nightStartHour, nightEndHour)
                && thisShift.TotalHours > 1)
            {
                // The cut never takes a night watch below one hour. For example, a 4-hour watch
                // shortened by 5 only loses 3.
                var maxShort = (int)thisShift.TotalHours - 1; // must keep at least 1 h
                var short2 = Math.Clamp(nightShortenHours, 0, maxShort);
                thisShift -= TimeSpan.FromHours(short2);
            }

            var shiftEnd = cursor + thisShift;
            // The last watch is cut at the race end, so it may be shorter than the others.
            if (shiftEnd > raceEnd) shiftEnd = raceEnd;

            shift = new WatchShift { StartTime = cursor, EndTime = shiftEnd };
            shift.AssignedCrew.AddRange(watchGroups[watchIndex % numWatches]);
            schedule.Add(shift);
            cursor = shiftEnd;
            watchIndex++;
        }

        return ApplyFixedStandby(
            schedule, standbyHours, standbyPosition,
            standbyDayOnNightOff, nightStartHour, nightEndHour,
            standbySplitBeforeHours);
    }

    // Hours of a split standby block that fall before the watch: an
    // explicit value clamped to the block, otherwise half of it.
    private static int SplitBeforeHours(int? explicitBefore, int standbyHours) =>
        explicitBefore is { } before
            ? Math.Clamp(before, 0, standbyHours)
            : standbyHours / 2;

    /// <summary>
    /// Fixed standby on a fixed schedule: each watch is cut so the crew who
    /// just came off stand by during its first part (their after-block) and
    /// the crew about to come on stand by during its last part (their
    /// before-block). <see cref="StandbyPosition.Before"/> puts all standby
    /// hours ahead of a crew's watch, <see cref="StandbyPosition.After"/> all
    /// behind it, and <see cref="StandbyPosition.Split"/> divides them using
    /// <paramref name="splitBeforeHours"/>.
    /// </summary>
    private static List<WatchShift> ApplyFixedStandby(
        List<WatchShift> schedule, int standbyHours,
        StandbyPosition position,
        bool dayOnNightOff = false,
        int nightStartHour = 18,
        int nightEndHour = 6,
        int? splitBeforeHours = null)
    {
        // A single watch has no neighbour to stand by for.
        if (standbyHours <= 0 || schedule.Count < 2) return schedule;

        // stretchEnd: standby hours before a watch (taken at the end of the
        // previous one); stretchStart: standby hours after a watch (taken at
        // the start of the next one).
        int stretchEnd, stretchStart;
        switch (position)
        {
            case StandbyPosition.Before:
                stretchEnd = standbyHours;
                break;
            case StandbyPosition.Split:
                stretchEnd = SplitBeforeHours(splitBeforeHours, standbyHours);
                break;
            default:
                stretchEnd = 0;
                break;
        }

        // After-standby is whatever standby is left over once the before-standby is taken, so the
        // two always add up to standbyHours.
        stretchStart = standbyHours - stretchEnd;

        var result = new List<WatchShift>();
        for (var i = 0; i < schedule.Count; i++)
        {
            var src    = schedule[i];
            var onIds  = src.AssignedCrew.Select(c => c.Id).ToHashSet();

            // Crew who just finished watch i-1 and stand by after it.
            var prevTail = i > 0
                ? schedule[i - 1].AssignedCrew.Where(c => !onIds.Contains(c.Id)).ToList()
                : new List<CrewMember>();

            // Crew who come on in watch i+1 and stand by before it.
            var nextHead = i < schedule.Count - 1
                ? schedule[i + 1].AssignedCrew.Where(c => !onIds.Contains(c.Id)).ToList()
                : new List<CrewMember>();

            var blockEnd   = prevTail.Count > 0 && stretchStart > 0
                ? src.StartTime.AddHours(stretchStart) : src.StartTime;
            // The after-block is clamped to the watch, so a short watch ends up entirely
            // after-block.
            if (blockEnd > src.EndTime) blockEnd = src.EndTime;
            // The before-block, clear of the after-block.
            var blockBegin = nextHead.Count > 0 && stretchEnd > 0
                ? src.EndTime.AddHours(-stretchEnd) : src.EndTime;
            // The before-block is pushed back to start no earlier than the after-block's end, so
            // the two never overlap. On a short watch the after-block wins.
            if (blockBegin < blockEnd) blockBegin = blockEnd;

            // With Day on Night Off, standby by day is spent on deck with
            // the watch, and standby by night is dropped.
            var onDeckCrew = new List<CrewMember>(src.AssignedCrew);
            var onDeckStandby = prevTail;
            if (dayOnNightOff && onDeckStandby.Count > 0)
            {
                // Both standby choices check the start of their own block, so a watch that crosses
                // the night boundary can treat its two ends differently.
                if (IsNightHour(src.StartTime, nightStartHour, nightEndHour))
                    onDeckStandby = new List<CrewMember>(); // off at night
                else
                {
                    onDeckCrew.AddRange(onDeckStandby);
                    onDeckStandby = new List<CrewMember>();
                }
            }
            var standbyCrew = new List<CrewMember>(src.AssignedCrew);
            var standbyOnDeck = nextHead;
            if (dayOnNightOff && standbyOnDeck.Count > 0)
            {
                if (IsNightHour(blockBegin, nightStartHour, nightEndHour))
                    standbyOnDeck = new List<CrewMember>(); // off at night
                else
                {
                    standbyCrew.AddRange(standbyOnDeck);
                    standbyOnDeck = new List<CrewMember>();
                }
            }

            // Each watch splits into up to three parts: after-block, plain middle and
            // before-block. Parts with no length are left out.
            if (blockEnd > src.StartTime)
                result.Add(new WatchShift { StartTime = src.StartTime, EndTime = blockEnd, AssignedCrew = onDeckCrew, StandbyCrew = onDeckStandby });
            if (blockBegin > blockEnd)
                result.Add(new WatchShift { StartTime = blockEnd, EndTime = blockBegin, AssignedCrew = new List<CrewMember>(src.AssignedCrew) });
            if (src.EndTime > blockBegin)
                result.Add(new WatchShift
                {
                    StartTime    = blockBegin,
                    EndTime      = src.EndTime,
                    AssignedCrew = standbyCrew,
                    StandbyCrew  = standbyOnDeck
                });
        }
        return result;
    }

    /// <summary>
    /// Rolling schedule: every crew member runs the same on / standby / off
    /// cycle from their own arrival hour, and arrivals are spread so the
    /// number on deck stays as even as possible. One shift per hour.
    /// </summary>
    public static List<WatchShift> GenerateRollingSchedule(
        List<CrewMember> crew,
        WatchSystemDefinition system,
        DateTime startTime,
        int totalHours,
        string leaderRole = DefaultLeaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds = null,
        // 24-hour by contract — see GenerateSchedule.
        int nightStartHour = 18,
        int nightEndHour = 6,
        int nightShortenHours = 1)
    {
        var available = crew.Where(c => c.IsAvailable && c.InWatch).ToList();
        var schedule = new List<WatchShift>();
        if (available.Count == 0 || totalHours <= 0) return schedule;

        var onHours  = Math.Max(1, system.OnHours);
        var offHours = Math.Max(1, system.OffHours);
        var standbyHours = Math.Max(0, system.StandbyHours ?? 0);
        // each rotation is on + standby + off
        var cycle = onHours + standbyHours + offHours;

        var n = available.Count;
        // How much of the standby sits at the end of the cycle, just
        // before the next on-block; the rest follows the on-block.
        int standbyFromBefore;
        switch (system.StandbyPosition)
        {
            case StandbyPosition.Before:
                standbyFromBefore = standbyHours;
                break;
            case StandbyPosition.Split:
                standbyFromBefore = SplitBeforeHours(system.StandbySplitBeforeHours, standbyHours);
                break;
            default:
                standbyFromBefore = 0;
                break;
        }
        var standbyAfter = standbyHours - standbyFromBefore;

        var arrivals = system.PairCrew
            ? AssignPairArrivalHours(available, cycle, onHours, leaderRole, specialistIds)
            : AssignArrivalHours(available, cycle, onHours, leaderRole, specialistIds);

        for (var h = 0; h < totalHours; h++)
        {
            var shift = new WatchShift { StartTime = startTime.AddHours(h), EndTime = startTime.AddHours(h + 1) };
            // Under Day on Night Off, a night hour drops standby entirely, so the crew member
            // counts as off. A day hour puts the standby crew on deck instead of on the standby
            // list.
            var addedToOff = system.StandbyDayOnNightOff && IsNightHour(shift.StartTime, nightStartHour, nightEndHour);
            var standbyOffNight = system.StandbyDayOnNightOff && !addedToOff;
            for (var i = 0; i < n; i++)
            {
                // Double modulo keeps the position in 0..cycle-1 when the hour is before this crew
                // member's arrival. For example, with h = 1, arrival 5 and cycle 12, (1 - 5) % 12
                // is -4 in C#, and adding 12 then taking % 12 again gives 8.
                var position = ((h - arrivals[i]) % cycle + cycle) % cycle;
                // Standby covers the standbyAfter hours straight after the on-block and the last
                // standbyFromBefore hours of the cycle. With on 4, standby 2 split 1/1 and off 6,
                // the cycle is 12: position 4 is the after-standby, 11 is the before-standby, and
                // 5 to 10 are off.
                var standby = position >= onHours
                    && (position < onHours + standbyAfter
                        || position >= cycle - standbyFromBefore);
                if (position < onHours || (standby && standbyOffNight))
                    shift.AssignedCrew.Add(available[i]); // on watch, or standby spent on deck by day
                else if (standby && !addedToOff)
                    shift.StandbyCrew.Add(available[i]);
            }
            schedule.Add(shift);
        }

        var arrivalByCrew = new Dictionary<Guid, int>(n);
        for (var i = 0; i < n; i++) arrivalByCrew[available[i].Id] = arrivals[i];

        if (system.NightMode == NightWatchMode.ShortenOnAddToOff)
            TrimRollingNightStretches(schedule, nightStartHour, nightEndHour, nightShortenHours);
        else if (system.NightMode is NightWatchMode.ShortenBoth or NightWatchMode.DogWatches)
            CompressRollingNightStretches(schedule, nightStartHour, nightEndHour, nightShortenHours,
                onHours, offHours, arrivalByCrew, cycle);

        return schedule;
    }

    // Role holders are placed first, role by role in priority order: a role
    // with nobody placed yet is spread evenly over the cycle; members of a
    // role that already has someone placed take the midpoint of the largest
    // gap. Everyone else takes the arrival hour that keeps the on-deck count
    // most even (lowest peak, then highest trough, then fewest arrivals at
    // that hour).
    private static int[] AssignArrivalHours(List<CrewMember> available, int cycle, int onHours, string leaderRole, IReadOnlyDictionary<string, List<Guid>>? specialistIds, IReadOnlyList<int>? headcount = null)
    {
        var n = available.Count;
        var arrivals = new int[n];
        // A position may stand for several crew (pairing).
        var headcount1 = headcount ?? Enumerable.Repeat(1, n).ToList();
        var assigned = new bool[n];

        var rolesByPriority = BuildRolesByPriority(available, leaderRole, specialistIds);

        for (var rIdx = 0; rIdx < rolesByPriority.Count; rIdx++)
        {
            var roleIndices = rolesByPriority[rIdx].indices;
            var usedSlots   = new List<int>();
            var unassigned  = new List<int>();

            foreach (var i in roleIndices)
            {
                if (assigned[i])
                    usedSlots.Add(arrivals[i]);
                else
                    unassigned.Add(i);
            }

            // A role whose members were all placed under an earlier, higher-priority role is
            // skipped.
            if (unassigned.Count == 0) continue;

            if (usedSlots.Count > 0)
            {
                // Midpoint fill: put each new specialist at the midpoint of the current
                // largest gap among already-placed specialists.
                var allUsed = new List<int>(usedSlots);
                foreach (var i in unassigned)
                {
                    var mid = MidpointOfLargestGap(allUsed, cycle);
                    arrivals[i]  = mid;
                    assigned[i]  = true;
                    allUsed.Add(mid);
                }
            }
            else
            {
                // No specialists of this role seeded yet — spread them from the role's
                // position in the priority order (stride = cycle / count).
                var seed = rIdx % cycle;
                for (int j = 0, total = unassigned.Count; j < total; j++)
                {
                    // The long cast keeps j * cycle from overflowing before the division. For
                    // example, 3 holders over a 12-hour cycle seeded at 1 arrive at hours 1, 5 and
                    // 9.
                    var arrival = (seed + (int)((long)j * cycle / total)) % cycle;
                    arrivals[unassigned[j]] = arrival;
                    assigned[unassigned[j]] = true;
                }
            }
        }

        // Seed per-hour arrays from the already placed crew, then fill the rest,
        // updating pressure[h] incrementally.
        var pressure = new int[cycle]; // crew on deck per hour
        var arrivalCount = new int[cycle]; // crew arriving per hour (tie-breaker)
        for (var i = 0; i < n; i++)
            if (assigned[i])
            {
                int a = arrivals[i];
                arrivalCount[a] += headcount1[i];
                for (var h = 0; h < onHours; h++)
                    pressure[(a + h) % cycle] += headcount1[i];
            }

        for (var i = 0; i < n; i++)
        {
            if (assigned[i]) continue;

            var bestArrival = 0;
            // The starting score is worse than any real one, so the first candidate hour always
            // wins at first.
            var bestScore   = (max: int.MaxValue, min: int.MinValue, tie: int.MaxValue);

            for (var arrival = 0; arrival < cycle; arrival++)
            {
                int max = 0, min = int.MaxValue;
                for (var h = 0; h < cycle; h++)
                {
                    // This is the on-deck count at hour h if this crew member (or pair, by
                    // headcount) arrived at the candidate hour. The position test wraps just like
                    // the arrival test in the rolling schedule.
                    var total = pressure[h] + (((h - arrival) % cycle + cycle) % cycle < onHours ? headcount1[i] : 0);
                    if (total > max) max = total;
                    if (total < min) min = total;
                }
                // Lexicographic choice: the lowest peak wins, then the highest trough, then the
                // hour with fewer arrivals so far. Ties keep the earliest hour, because only
                // strictly better scores replace the best.
                if (max < bestScore.max || (max == bestScore.max && min > bestScore.min)
                    || (max == bestScore.max && min == bestScore.min && arrivalCount[arrival] < bestScore.tie))
                {
                    bestScore   = (max, min, arrivalCount[arrival]);
                    bestArrival = arrival;
                }
            }

            arrivals[i] = bestArrival;
            assigned[i] = true;
            arrivalCount[bestArrival] += headcount1[i];
            for (var h = 0; h < onHours; h++)
                pressure[(bestArrival + h) % cycle] += headcount1[i];
        }

        return arrivals;
    }

    /// <summary>
    /// Rebuilds upcoming watches after crew availability changes
    /// (late arrivals, injuries, seasickness). Past watches stay untouched, and the
    /// surviving crew keep their upcoming watches until their on/off state would
    /// change anyway — rather than regenerating everyone's schedule from scratch.
    /// </summary>
    /// <param name="currentSchedule">The existing schedule.</param>
    /// <param name="crew">Updated crew list with new availability flags.</param>
    /// <param name="fromTime">The change takes effect from this time onward.</param>
    /// <param name="numWatches">Number of watch groups (recomputed by caller from new crew count).</param>
    /// <param name="leaderRole">The leader role; a holder is moved to the front of each watch.</param>
    /// <param name="specialistIds">Per-configured-role crew pins.</param>
    /// <param name="pairCrew">Whether crew are partitioned in pairs when groups are rebuilt.</param>
    /// <param name="seasick">Seasick spells; crew out during a watch are left off it.</param>
    /// <returns>A new schedule list where upcoming watches reflect current availability.</returns>
    public static List<WatchShift> RebalanceSchedule(
        List<WatchShift> currentSchedule,
        List<CrewMember> crew,
        DateTime fromTime,
        int numWatches,
        string leaderRole = DefaultLeaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds = null,
        bool pairCrew = false,
        IReadOnlyList<SeasickSpell>? seasick = null)
    {
        var available = crew
            .Where(c => c.IsAvailable && c.InWatch)
            .ToList();
        // With nobody available, the schedule is returned unchanged, not emptied.
        if (available.Count == 0 || numWatches <= 0) return currentSchedule;
        numWatches = Math.Min(numWatches, available.Count);

        // A watch already under way at fromTime counts as past and is kept as it is.
        var upcoming = currentSchedule.Where(s => s.StartTime >= fromTime).ToList();
        var schedule = currentSchedule.Where(s => s.StartTime < fromTime).ToList();
        if (upcoming.Count == 0) return currentSchedule;

        // Work from each watch's stored plan, so crew marked sick or ready
        // don't reshuffle everyone else.
        upcoming = BaselineForRebalance(upcoming, crew, currentSchedule);

        var minimalGroups = MinimalDiffGroups(upcoming, available, numWatches, leaderRole, specialistIds, pairCrew);
        var byId = available.ToDictionary(c => c.Id);
        var groups = new List<List<CrewMember>>(upcoming.Count);
        // Upcoming watches cycle through the groups in order, the same round-robin as a fixed
        // schedule.
        for (var w = 0; w < upcoming.Count; w++) groups.Add(minimalGroups[w % minimalGroups.Count]);
        // When some available crew hold no upcoming watch but could stand
        // one, each crew member keeps their current watches up to the first
        // watch where their on/off state changes, and joins their group from
        // there. Otherwise everyone keeps their current watches.
        var arrivalHour = available.Any(c =>
                !upcoming.Any(s => s.AssignedCrew.Any(x => x.Id == c.Id))
                && upcoming.Any(s => !SeasickLog.IsOutDuring(seasick, c.Id, s.StartTime, s.EndTime)))
            ? ReleaseIndices(currentSchedule, upcoming, fromTime, byId.Keys)
            : byId.Keys.ToDictionary(id => id, _ => upcoming.Count);

        var avgOnWatch = AverageOnWatch(upcoming);
        for (var i = 0; i < upcoming.Count; i++)
        {
            var src = upcoming[i];
            // Seasick during this watch: off it entirely.
            bool SeasickNow(Guid id) => SeasickLog.IsOutDuring(
                seasick, id, src.StartTime, src.EndTime);
            var assigned = new WatchShift
            {
                StartTime = src.StartTime,
                EndTime = src.EndTime,
                AssignedCrew = src.AssignedCrew
                    .Where(c => byId.ContainsKey(c.Id)
                        && (!arrivalHour.TryGetValue(c.Id, out var h) || i < h)
                        && !SeasickNow(c.Id))
                    .Select(c => byId[c.Id])
                    .ToList()
            };
            // From their release watch on, crew follow their group.
            var goalForShift = groups[i]
                .Where(c => !SeasickNow(c.Id)).ToList();
            foreach (var c in goalForShift)
                if (arrivalHour.TryGetValue(c.Id, out var h) && i >= h
                    && !assigned.AssignedCrew.Any(x => x.Id == c.Id))
                    assigned.AssignedCrew.Add(c);
            // A watch left short-handed is topped up from its group.
            BackfillIfShortHanded(assigned, goalForShift, avgOnWatch);
            foreach (var c in src.StandbyCrew.Where(c => !SeasickNow(c.Id)))
                if (byId.TryGetValue(c.Id, out var known)) assigned.StandbyCrew.Add(known);
            // Adding and removing crew can push the leader off the front, so they are moved back
            // after each change.
            PromoteLeaderIfMissing(assigned.AssignedCrew, leaderRole, specialistIds);
            schedule.Add(assigned);
        }

        // No upcoming watch is left with nobody on deck.
        EnsureSomeoneOnDeck(schedule, upcoming.Count, available, seasick, leaderRole, specialistIds);

        // Even out the number on deck across the upcoming watches.
        BalanceHeadcount(schedule, upcoming, available, seasick,
            leaderRole, specialistIds);

        // Carry each watch's plan over, so the next rebalance starts from it.
        var keep = schedule.Count - upcoming.Count;
        for (var i = 0; i < upcoming.Count; i++)
        {
            var s = schedule[keep + i];
            // The plans come from the baseline, which was resolved before this rebalance, so the
            // plan is carried over rather than replaced with the result.
            s.PlannedCrewIds    = upcoming[i].PlannedCrewIds;
            s.PlannedStandbyIds = upcoming[i].PlannedStandbyIds;
        }
        return schedule;
    }

    /// <summary>
    /// The baseline for rebalancing: each upcoming watch resolved to its
    /// stored plan (crew looked up by id among the crew list and the current
    /// schedule). A watch with no plan yet takes its current crew as the plan.
    /// </summary>
    private static List<WatchShift> BaselineForRebalance(
        List<WatchShift> upcoming,
        List<CrewMember> crew,
        List<WatchShift> currentSchedule)
    {
        var known = new Dictionary<Guid, CrewMember>();
        foreach (var c in crew) known.TryAdd(c.Id, c);
        foreach (var s in currentSchedule)
        {
            foreach (var c in s.AssignedCrew) known.TryAdd(c.Id, c);
            foreach (var c in s.StandbyCrew) known.TryAdd(c.Id, c);
        }
        List<CrewMember> Resolve(List<Guid> ids) =>
            ids.Where(known.ContainsKey).Select(id => known[id]).ToList();

        var result = new List<WatchShift>(upcoming.Count);
        foreach (var s in upcoming)
        {
            // A plan is used only when both id lists are present. Otherwise the current crew
            // become the plan.
            var hasPlan = s.PlannedCrewIds != null && s.PlannedStandbyIds != null;
            result.Add(new WatchShift
            {
                StartTime         = s.StartTime,
                EndTime           = s.EndTime,
                AssignedCrew      = hasPlan ? Resolve(s.PlannedCrewIds!) : s.AssignedCrew,
                StandbyCrew       = hasPlan ? Resolve(s.PlannedStandbyIds!) : s.StandbyCrew,
                PlannedCrewIds    = hasPlan ? s.PlannedCrewIds : s.AssignedCrew.Select(c => c.Id).ToList(),
                PlannedStandbyIds = hasPlan ? s.PlannedStandbyIds : s.StandbyCrew.Select(c => c.Id).ToList()
            });
        }
        return result;
    }

    private static void BalanceHeadcount(
        List<WatchShift> schedule,
        List<WatchShift> upcomingBefore,
        List<CrewMember> availableCrew,
        IReadOnlyList<SeasickSpell>? seasick,
        string leaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds)
    {
        var first = schedule.Count - upcomingBefore.Count;
        if (first < 0 || upcomingBefore.Count == 0) return;
        var byId = availableCrew.ToDictionary(c => c.Id);
        var slots = schedule.Select(sh => new HeadcountBalance.Slot
        {
            Hours = (sh.EndTime - sh.StartTime).TotalHours,
            On = sh.AssignedCrew.Select(c => c.Id).ToList(),
            Standby = sh.StandbyCrew.Select(c => c.Id).ToList()
        }).ToList();
        // The spread of on-deck counts in the plan before rebalancing.
        var carry = upcomingBefore.Count == 0 ? 0
            : upcomingBefore.Max(sh => sh.AssignedCrew.Count)
              - upcomingBefore.Min(sh => sh.AssignedCrew.Count);
        var balance = HeadcountBalance.Balance(
            slots, first, byId.Keys.ToList(),
            (id, i) => !SeasickLog.IsOutDuring(
                seasick, id, schedule[i].StartTime, schedule[i].EndTime),
            carry);
        foreach (var i in balance)
        {
            var shift = schedule[i];
            var on = new List<CrewMember>();
            foreach (var id in slots[i].On)
            {
                var current = shift.AssignedCrew.FirstOrDefault(c => c.Id == id);
                if (current != null) { on.Add(current); continue; }
                // Current instances are kept where the crew member is already on deck. Others come
                // from the available crew, and unknown ids are dropped.
                if (byId.TryGetValue(id, out var known)) on.Add(known);
            }
            shift.AssignedCrew = on;
            shift.StandbyCrew.RemoveAll(
                c => !slots[i].Standby.Contains(c.Id));
            PromoteLeaderIfMissing(shift.AssignedCrew, leaderRole, specialistIds);
        }
    }

    /// <summary>
    /// A watch left with nobody on deck gets one crew member: the one
    /// least seasick during it, preferring someone on a neighbouring watch,
    /// then the fewest hours on watch in the upcoming plan. They leave the
    /// watch's standby list if they were on it.
    /// </summary>
    private static void EnsureSomeoneOnDeck(
        List<WatchShift> schedule,
        int upcomingCount,
        List<CrewMember> availableCrew,
        IReadOnlyList<SeasickSpell>? seasick,
        string leaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds)
    {
        if (availableCrew.Count == 0 || upcomingCount == 0) return;
        var firstUpcoming = schedule.Count - upcomingCount;

        // Hours on watch over the upcoming schedule.
        var hours = availableCrew.ToDictionary(c => c.Id, _ => 0.0);
        for (var i = firstUpcoming; i < schedule.Count; i++)
            foreach (var c in schedule[i].AssignedCrew)
                if (hours.ContainsKey(c.Id))
                    hours[c.Id] += (schedule[i].EndTime - schedule[i].StartTime).TotalHours;

        double OnHours(CrewMember c) => hours[c.Id];

        for (var i = firstUpcoming; i < schedule.Count; i++)
        {
            var shift = schedule[i];
            if (shift.AssignedCrew.Count > 0) continue;

            double SeasickHours(Guid id) => seasick == null ? 0 : seasick
                .Where(s => s.CrewId == id && s.Overlaps(shift.StartTime, shift.EndTime))
                .Sum(s =>
                {
                    // Spells still running have no end, so they are counted up to the end of the
                    // watch.
                    var end = s.EndedAt is { } ended && ended < shift.EndTime ? ended : shift.EndTime;
                    var start = s.StartedAt > shift.StartTime ? s.StartedAt : shift.StartTime;
                    return (end - start).TotalHours;
                });

            bool NeighbourOn(Guid id) =>
                (i > firstUpcoming && schedule[i - 1].AssignedCrew.Any(ac => ac.Id == id))
                || (i + 1 < schedule.Count && schedule[i + 1].AssignedCrew.Any(ac => ac.Id == id));

            // Crew seasick through the whole watch only come last, so a watch with nobody left is
            // still filled by the least seasick crew member.
            var pick = availableCrew
                .OrderBy(c => SeasickHours(c.Id))
                .ThenBy(c => NeighbourOn(c.Id) ? 0 : 1) // a neighbouring watch first
                .ThenBy(OnHours)
                .First();

            shift.AssignedCrew.Add(pick);
            shift.StandbyCrew.RemoveAll(c => c.Id == pick.Id);
            // The pick's hours go up straight away, so a later empty watch prefers someone else.
            hours[pick.Id] += (shift.EndTime - shift.StartTime).TotalHours;
            PromoteLeaderIfMissing(shift.AssignedCrew, leaderRole, specialistIds);
        }
    }

    // For each crew member: the index of the first upcoming watch where
    // their on/off state differs from the last past watch (or from the
    // first upcoming one when nothing is past). Crew in no watch at all
    // are released from the start.
    private static Dictionary<Guid, int> ReleaseIndices(
        List<WatchShift> currentSchedule,
        List<WatchShift> upcoming,
        DateTime fromTime,
        IEnumerable<Guid> ids)
    {
        var lastPast = currentSchedule.LastOrDefault(s => s.StartTime < fromTime);
        var result = new Dictionary<Guid, int>();
        foreach (var id in ids)
        {
            // With nothing past, the first upcoming watch is the reference, so the release comes
            // at the first change after it.
            var wasOn = lastPast != null
                ? lastPast.AssignedCrew.Any(c => c.Id == id)
                : upcoming[0].AssignedCrew.Any(c => c.Id == id);
            if (!wasOn && !upcoming.Any(s => s.AssignedCrew.Any(c => c.Id == id)))
            {
                result[id] = 0;
                continue;
            }
            // A crew member whose state never changes is released only after the last upcoming
            // watch, so they keep every current watch.
            var release = upcoming.Count;
            for (var h = 0; h < upcoming.Count; h++)
            {
                if (upcoming[h].AssignedCrew.Any(c => c.Id == id) != wasOn)
                {
                    release = h;
                    break;
                }
            }
            result[id] = release;
        }
        return result;
    }

    private static int AverageOnWatch(List<WatchShift> shifts)
    {
        if (shifts.Count == 0) return 0;
        return (int)Math.Round(
            (double)shifts.Sum(s => s.AssignedCrew.Count) / shifts.Count,
            MidpointRounding.AwayFromZero);
    }

    // Tops a watch up from its group until it has at least one fewer than
    // the average on deck.
    private static void BackfillIfShortHanded(WatchShift shift, List<CrewMember> goalForShift, int avgOnWatch)
    {
        // At an average below two, the target would be zero, so no backfill happens.
        if (avgOnWatch < 2) return;
        var target = avgOnWatch - 1;
        if (shift.AssignedCrew.Count >= target) return;
        foreach (var c in goalForShift)
        {
            if (shift.AssignedCrew.Count >= target) return;
            if (!shift.AssignedCrew.Any(x => x.Id == c.Id))
                shift.AssignedCrew.Add(c);
        }
    }

    // Groups taken from the distinct crew sets of the upcoming watches, merged
    // or padded to numWatches; available crew in no group join the smallest.
    // Without any upcoming crew, a fresh partition is made.
    private static List<List<CrewMember>> MinimalDiffGroups(
        List<WatchShift> upcoming,
        List<CrewMember> availableCrew,
        int numWatches,
        string leaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds,
        bool pairCrew)
    {
        var byId = availableCrew.ToDictionary(c => c.Id);
        var seen = new HashSet<string>();
        var groups = new List<List<CrewMember>>();
        foreach (var shift in upcoming)
        {
            var key = string.Join(",", shift.AssignedCrew.Select(c => c.Id).OrderBy(g => g));
            // Watches with the same crew set count as one group. A watch with nobody on deck gives
            // no group.
            if (key.Length != 0 && seen.Add(key))
                groups.Add(shift.AssignedCrew
                    .Where(c => byId.ContainsKey(c.Id))
                    .Select(c => byId[c.Id])
                    .ToList());
        }

        if (groups.Count == 0)
            return pairCrew
                ? PartitionPairsIntoWatches(availableCrew, numWatches, leaderRole, specialistIds)
                : PartitionIntoWatches(availableCrew, numWatches, leaderRole, specialistIds);

        // Surplus groups are merged, the smallest going into the first group each time, until the
        // count matches.
        while (groups.Count > numWatches)
        {
            var smallest = groups.OrderBy(g => g.Count).First();
            groups.Remove(smallest);
            groups[0].AddRange(smallest);
        }
        while (groups.Count < numWatches)
            groups.Add(new List<CrewMember>());

        var grouped = groups.SelectMany(g => g).Select(c => c.Id).ToHashSet();
        foreach (var member in availableCrew)
            if (!grouped.Contains(member.Id))
                groups.OrderBy(g => g.Count).First().Add(member);

        foreach (var group in groups)
            PromoteLeaderIfMissing(group, leaderRole, specialistIds);
        return groups;
    }

    // Moves the first leader (pinned, or holding the leader or fallback role)
    // to the front of the group.
    private static void PromoteLeaderIfMissing(
        List<CrewMember> group,
        string leaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds)
    {
        bool IsLeader(CrewMember c) =>
            (specialistIds != null && specialistIds.TryGetValue(leaderRole, out var ids) && ids.Contains(c.Id))
            || c.Roles.Contains(leaderRole)
            || c.Roles.Contains(FallbackLeaderRole);

        if (group.Count == 0) return;
        if (IsLeader(group[0])) return;
        var index = group.FindIndex(IsLeader);
        // No leader in the group leaves the order unchanged.
        if (index <= 0) return;
        var leader = group[index];
        group.RemoveAt(index);
        group.Insert(0, leader);
    }

    /// <summary>
    /// Orders each watch's crew by when they came on deck — those on
    /// longest first — keeping the original order among equals.
    /// </summary>
    public static List<WatchShift> OrderCrewByComeOn(List<WatchShift> schedule)
    {
        var result = new List<WatchShift>(schedule.Count);
        for (var i = 0; i < schedule.Count; i++)
        {
            var shift = schedule[i];
            int CameOn(Guid id)
            {
                var first = i;
                while (first - 1 >= 0 && schedule[first - 1].AssignedCrew.Any(m => m.Id == id)) first--;
                return first;
            }
            var ordered = shift.AssignedCrew
                .Select((c, idx) => (Member: c, Index: idx, CameOn: CameOn(c.Id)))
                .OrderBy(x => x.CameOn)
                .ThenBy(x => x.Index)
                .Select(x => x.Member)
                .ToList();
            result.Add(new WatchShift
            {
                StartTime       = shift.StartTime,
                EndTime         = shift.EndTime,
                AssignedCrew    = ordered,
                StandbyCrew     = shift.StandbyCrew,
                StandbyCrewIds  = shift.StandbyCrewIds
            });
        }
        return result;
    }

    // One leader per watch first (pinned leaders, else holders of the leader
    // role, then of the fallback role); each other pinned role is spread over
    // the watches with the fewest of that role; everyone else joins the
    // smallest watch.
    private static List<List<CrewMember>> PartitionIntoWatches(
        List<CrewMember> available,
        int numWatches,
        string leaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds = null)
    {
        var watches = Enumerable.Range(0, numWatches).Select(_ => new List<CrewMember>()).ToList();
        var placed = new HashSet<Guid>();
        List<Guid>? leaderIds = specialistIds != null
            && specialistIds.TryGetValue(leaderRole, out var pinned) && pinned.Count > 0
            ? pinned : null;

        var leaders = leaderIds != null
            ? available.Where(c => leaderIds.Contains(c.Id)).Take(numWatches).ToList()
            : available.Where(c => c.Roles.Contains(leaderRole))
                .Concat(available.Where(c => !c.Roles.Contains(leaderRole) && c.Roles.Contains(FallbackLeaderRole)))
                .Take(numWatches)
                .ToList();
        for (var w = 0; w < leaders.Count; w++)
        {
            watches[w].Add(leaders[w]);
            placed.Add(leaders[w].Id);
        }

        if (specialistIds != null)
        {
            foreach (var role in specialistIds)
            {
                if (role.Key == leaderRole) continue;

                var counts = new int[numWatches];
                foreach (var id in role.Value)
                {
                    var member = available.FirstOrDefault(c => c.Id == id);
                    if (member == null) continue;
                    for (var w = 0; w < numWatches; w++)
                    {
                        // Existing counts only include members already placed, such as a leader
                        // who also holds this role.
                        if (watches[w].Contains(member))
                        {
                            counts[w]++;
                            break;
                        }
                    }
                }

                foreach (var id in role.Value)
                {
                    // Crew already placed, as a leader or under an earlier role, are not placed
                    // twice.
                    if (placed.Contains(id)) continue;
                    var member = available.FirstOrDefault(c => c.Id == id);
                    if (member == null) continue;
                    var target = 0;
                    for (var w = 1; w < numWatches; w++)
                        if (counts[w] < counts[target]) target = w;
                    watches[target].Add(member);
                    counts[target]++;
                    placed.Add(id);
                }
            }
        }

        // Ties on size go to the lower watch index, so the result is always the same for the same
        // input.
        foreach (var member in available.Where(c => !placed.Contains(c.Id)).ToList())
            watches
                .Select((w, idx) => (Watch: w, Index: idx))
                .OrderBy(x => x.Watch.Count)
                .ThenBy(x => x.Index)
                .First().Watch.Add(member);

        return watches;
    }

    // Leader first (pinned, or role holders including the fallback role),
    // then every other pinned role, each with its crew's indices.
    private static List<(string role, List<int> indices)> BuildRolesByPriority(
        List<CrewMember> available,
        string leaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds)
    {
        var n = available.Count;
        var result = new List<(string role, List<int> indices)>();

        List<int> leaders;
        if (specialistIds != null && specialistIds.TryGetValue(leaderRole, out var leaderIds) && leaderIds.Count > 0)
            leaders = leaderIds
                .Select(id => available.FindIndex(c => c.Id == id))
                .Where(i => i >= 0)
                .ToList();
        else
            leaders = Enumerable.Range(0, n)
                .Where(i => available[i].Roles.Contains(leaderRole) || available[i].Roles.Contains(FallbackLeaderRole))
                .ToList();
        if (leaders.Count > 0)
            result.Add((leaderRole, leaders));

        if (specialistIds != null)
        {
            foreach (var role in specialistIds.Where(kv => kv.Key != leaderRole))
            {
                var indices = role.Value
                    .Select(id => available.FindIndex(c => c.Id == id))
                    .Where(i => i >= 0)
                    .ToList();
                if (indices.Count > 0)
                    result.Add((role.Key, indices));
            }
        }
        return result;
    }

    private static int MidpointOfLargestGap(List<int> usedSlots, int cycle)
    {
        var sorted = usedSlots.OrderBy(s => s).ToList();
        var largest = 0;
        var midpoint = 0;
        for (var i = 0; i < sorted.Count; i++)
        {
            // The last gap wraps around to the first slot plus cycle. For example, with slots {2,
            // 8} in a 12-hour cycle the gaps are 6 and 6; the first is kept on the tie and the
            // midpoint is 5.
            var gap = (i + 1 < sorted.Count ? sorted[i + 1] : sorted[0] + cycle) - sorted[i];
            if (gap > largest)
            {
                largest = gap;
                // Taking % cycle keeps a midpoint that lands in the wrap-around gap inside the
                // cycle. For example, slots {10} in 12 give gap 12 and midpoint (10 + 6) % 12 = 4.
                midpoint = (sorted[i] + gap / 2) % cycle;
            }
        }
        return midpoint;
    }

    private static HashSet<Guid> BuildRolePlacedSet(
        List<CrewMember> available,
        string leaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds)
    {
        var result = new HashSet<Guid>();
        foreach (var (_, indices) in BuildRolesByPriority(available, leaderRole, specialistIds))
            foreach (var i in indices)
                result.Add(available[i].Id);
        return result;
    }

    // Pairs each role holder with a crew member without a role; leftovers
    // pair among themselves, and an odd one out stands alone.
    private static List<List<CrewMember>> BuildPairs(
        List<CrewMember> available,
        string leaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds)
    {
        var rolePlaced = BuildRolePlacedSet(available, leaderRole, specialistIds);
        var roleHolders = new Queue<CrewMember>(available.Where(c => rolePlaced.Contains(c.Id)));
        var others = new Queue<CrewMember>(available.Where(c => !rolePlaced.Contains(c.Id)));
        var pairs = new List<List<CrewMember>>();

        // Role holders are paired with crew without a role first, so each pair has a role holder
        // where possible.
        while (roleHolders.Count > 0 && others.Count > 0)
            pairs.Add(new List<CrewMember> { roleHolders.Dequeue(), others.Dequeue() });
        while (roleHolders.Count >= 2)
            pairs.Add(new List<CrewMember> { roleHolders.Dequeue(), roleHolders.Dequeue() });
        while (others.Count >= 2)
            pairs.Add(new List<CrewMember> { others.Dequeue(), others.Dequeue() });

        if (roleHolders.Count > 0)
            pairs.Add(new List<CrewMember> { roleHolders.Dequeue() });
        else if (others.Count > 0)
            pairs.Add(new List<CrewMember> { others.Dequeue() });

        return pairs;
    }

    private static int[] AssignPairArrivalHours(
        List<CrewMember> available,
        int cycle,
        int onHours,
        string leaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds)
    {
        var pairs = BuildPairs(available, leaderRole, specialistIds);
        var leads = pairs.Select(p => p[0]).ToList();
        var sizes = pairs.Select(p => p.Count).ToList();
        // Only pair leads are placed, each weighted by the size of their pair, so on-deck counts
        // reflect whole pairs.
        var pairArrivals = AssignArrivalHours(leads, cycle, onHours, leaderRole, specialistIds, sizes);
        var arrivals = new int[available.Count];
        for (var p = 0; p < pairs.Count; p++)
        {
            var arrival = pairArrivals[p];
            foreach (var member in pairs[p])
                arrivals[available.IndexOf(member)] = arrival;
        }
        return arrivals;
    }

    private static bool IsNightHour(DateTime t, int startHour = 18, int endHour = 6)
    {
        var hour = t.Hour;
        // Equal start and end hours mean there is no night window.
        if (startHour == endHour) return false;
        if (startHour <= endHour) return hour >= startHour && hour < endHour;
        // A window that wraps past midnight, such as 18 to 6, is night from the start hour or
        // before the end hour.
        return hour >= startHour || hour < endHour;
    }

    private static bool IsDogWatchStart(DateTime t, int nightStartHour) => t.Hour >= nightStartHour;

    // Shortens on- and off-stretches that run through the night window, so
    // the rotation keeps its rhythm while nobody holds a full watch overnight.
    private static void CompressRollingNightStretches(
        List<WatchShift> schedule,
        int nightStartHour,
        int nightEndHour,
        int nightShortenHours,
        int onHours,
        int offHours,
        IReadOnlyDictionary<Guid, int> arrivalByCrew,
        int cycle)
    {
        if (schedule.Count == 0 || onHours <= 0 || offHours <= 0) return;

        // Each hour cut from a night on-stretch takes offPerOn hours off the following
        // off-stretch, so on and off keep their ratio. For example, 4 on / 8 off gives offPerOn 2,
        // and shortening by 1 gives 3 on / 6 off.
        var offPerOn = offHours / onHours;
        var maxOnCut = Math.Max(0, onHours - 1);
        // The cut is capped so that neither stretch drops below one hour. When off is shorter than
        // on, offPerOn is 0 and only the on cap applies.
        var maxOffCut = offPerOn > 0 ? Math.Max(0, (offHours - 1) / offPerOn) : maxOnCut;
        var shorten = Math.Clamp(nightShortenHours, 0, Math.Min(maxOnCut, maxOffCut));
        if (shorten <= 0) return;

        var nightOn = Math.Max(1, onHours - shorten);
        var nightOff = Math.Max(1, offHours - shorten * offPerOn);
        // The offset into the first stretch can only be worked out from the arrival hour when the
        // cycle has no standby hours.
        var plainCycle = cycle == onHours + offHours;

        var crewById = schedule
            .SelectMany(s => s.AssignedCrew)
            .GroupBy(c => c.Id)
            .ToDictionary(g => g.Key, g => g.First())
            .ToList();

        // Whether each crew member starts on deck, and how far into that
        // stretch they already are.
        var starts = new List<(bool, int)>(crewById.Count);
        foreach (var (crewId, _) in crewById)
        {
            var onAtStart = schedule[0].AssignedCrew.Any(c => c.Id == crewId);
            var into = 0;
            if (plainCycle && arrivalByCrew.TryGetValue(crewId, out var arrival))
            {
                var position = ((-arrival) % cycle + cycle) % cycle;
                // For a crew member who starts off, how far into the stretch they are counts from
                // the end of the on-block. Max keeps that at zero or above.
                into = Math.Max(0, onAtStart ? position : position - onHours);
            }
            starts.Add((onAtStart, into));
        }

        var night = schedule.Select(s => IsNightHour(s.StartTime, nightStartHour, nightEndHour)).ToList();
        var onPlan = RollingNightWalk.Run(starts, night, onHours, offHours, nightOn, nightOff);

        for (var w = 0; w < crewById.Count; w++)
        {
            var (crewId, member) = crewById[w];
            for (var h = 0; h < schedule.Count; h++)
            {
                var on = schedule[h].AssignedCrew.Any(c => c.Id == crewId);
                if (onPlan[w][h] && !on)
                    schedule[h].AssignedCrew.Add(member);
                else if (!onPlan[w][h] && on)
                    schedule[h].AssignedCrew.RemoveAll(c => c.Id == crewId);
            }
        }
    }

    // Cuts on-stretches that run through the night window short, adding the
    // hours to the following off time.
    private static void TrimRollingNightStretches(
        List<WatchShift> schedule,
        int nightStartHour,
        int nightEndHour,
        int nightShortenHours)
    {
        // A trim of zero or less leaves the schedule as it is.
        if (schedule.Count == 0 || nightShortenHours <= 0) return;

        var crewIds = new List<Guid>();
        var rowOf = new Dictionary<Guid, int>();
        foreach (var shift in schedule)
            foreach (var c in shift.AssignedCrew)
                if (!rowOf.ContainsKey(c.Id))
                {
                    rowOf[c.Id] = crewIds.Count;
                    crewIds.Add(c.Id);
                }

        var on = new bool[crewIds.Count][];
        for (var r = 0; r < on.Length; r++)
            on[r] = new bool[schedule.Count];
        for (var h = 0; h < schedule.Count; h++)
            foreach (var c in schedule[h].AssignedCrew)
                on[rowOf[c.Id]][h] = true;

        var night = schedule.Select(s => IsNightHour(s.StartTime, nightStartHour, nightEndHour)).ToList();
        var trimmed = RollingNightWalk.Trim(on, night, nightShortenHours);

        for (var r = 0; r < crewIds.Count; r++)
        {
            var crewId = crewIds[r];
            for (var h = 0; h < schedule.Count; h++)
                if (on[r][h] && !trimmed[r][h])
                    schedule[h].AssignedCrew.RemoveAll(c => c.Id == crewId);
        }
    }

    // Partitions the pair leads into watches, then brings each partner
    // along with their lead.
    private static List<List<CrewMember>> PartitionPairsIntoWatches(
        List<CrewMember> available,
        int numWatches,
        string leaderRole,
        IReadOnlyDictionary<string, List<Guid>>? specialistIds)
    {
        var pairs = BuildPairs(available, leaderRole, specialistIds);
        var leads = pairs.Select(p => p[0]).ToList();
        var partners = pairs.ToDictionary(p => p[0], p => p.Skip(1).ToList());
        var watches = PartitionIntoWatches(leads, numWatches, leaderRole, specialistIds);
        // Partners follow straight after their lead, so the pair stays together and the lead keeps
        // any leader position.
        for (var w = 0; w < watches.Count; w++)
        {
            var expanded = new List<CrewMember>();
            foreach (var lead in watches[w])
            {
                expanded.Add(lead);
                if (partners.TryGetValue(lead, out var rest))
                    expanded.AddRange(rest);
            }
            watches[w] = expanded;
        }
        return watches;
    }

    /// <summary>
    /// The whole race's schedule: one segment per watch system, split at the
    /// changeovers, with each seam blended so crew don't jump straight from
    /// one pattern into the next.
    /// </summary>
    public static List<WatchShift> BuildForRace(
        List<CrewMember> crew,
        WatchSystemConfig config,
        WatchSystemDefinition primary,
        IReadOnlyList<ResolvedChangeover>? changeovers = null)
    {
        var start = config.EffectiveWatchStart;
        var totalHours = config.DurationHours;
        // With no changeover inside the race, a single segment covers the whole race.
        var boundaries = SegmentBoundaries(start, totalHours, changeovers);
        if (boundaries.Count == 0)
            return BuildSegment(crew, config, primary, config.RollingShifts, start, totalHours);

        var segments = new List<(int Offset, int Hours, WatchSystemDefinition Definition, bool Rolling)>();
        var system = primary;
        var rolling = config.RollingShifts;
        var offset = 0;
        foreach (var (at, next) in boundaries)
        {
            // Each segment runs from the previous boundary up to this changeover, under the system
            // that was in force before it.
            segments.Add((offset, at - offset, system, rolling));
            offset = at;
            system = next;
            // After a changeover, rolling or fixed follows the new system's own requirement, not
            // the race setting.
            rolling = next.RequiresRolling;
        }
        segments.Add((offset, totalHours - offset, system, rolling));

        var built = segments
            .Select(s => BuildSegment(crew, config, s.Definition, s.Rolling, start.AddHours(s.Offset), s.Hours))
            .ToList();
        // The seams are blended only after every segment is built, because blending reads the next
        // segment's shifts.
        for (var k = 1; k < segments.Count; k++)
            BlendSeam(crew, config, start, segments[k - 1], segments[k], built[k]);

        // The segments are joined in order. Each one was built from its own start, so the hours
        // follow on without overlap.
        return built.SelectMany(s => s).ToList();
    }

    private static void BlendSeam(
        List<CrewMember> crew,
        WatchSystemConfig config,
        DateTime raceStart,
        (int Offset, int Hours, WatchSystemDefinition Definition, bool Rolling) prev,
        (int Offset, int Hours, WatchSystemDefinition Definition, bool Rolling) cur,
        List<WatchShift> curShifts)
    {
        if (prev.Hours <= 0 || cur.Hours <= 0 || curShifts.Count == 0) return;
        var available = crew.Where(c => c.IsAvailable && c.InWatch).ToList();
        if (available.Count == 0) return;

        if (cur.Rolling && prev.Rolling)
        {
            // Run the previous pattern a cycle past the seam to see where
            // each crew member stands when it changes.
            var overrunHours = prev.Hours + CycleOf(prev.Definition) + 1;
            var overrun = BuildSegment(crew, config, prev.Definition, prev.Rolling,
                raceStart.AddHours(prev.Offset), overrunHours);
            new SeamTransition(available, config, raceStart, prev, cur, curShifts, overrun).Run();
            return;
        }

        BlendSeamByHoldingStretch(crew, config, raceStart, prev, cur, curShifts);
    }

    private static int CycleOf(WatchSystemDefinition s) =>
        Math.Max(1, Math.Max(1, s.OnHours) + Math.Max(0, s.OffHours) + Math.Max(0, s.StandbyHours ?? 0));

    // Each crew member finishes the stretch they are in at the seam under
    // the previous pattern before the new pattern takes over.
    private static void BlendSeamByHoldingStretch(
        List<CrewMember> crew,
        WatchSystemConfig config,
        DateTime raceStart,
        (int Offset, int Hours, WatchSystemDefinition Definition, bool Rolling) prev,
        (int Offset, int Hours, WatchSystemDefinition Definition, bool Rolling) cur,
        List<WatchShift> curShifts)
    {
        if (prev.Hours <= 0 || cur.Hours <= 0 || curShifts.Count == 0) return;

        // The hold lasts at most one cycle of the previous pattern, and never longer than the new
        // segment.
        var hold = Math.Max(1, prev.Definition.OnHours + prev.Definition.OffHours + (prev.Definition.StandbyHours ?? 0));
        hold = Math.Min(hold, cur.Hours);
        var overrun = BuildSegment(crew, config, prev.Definition, prev.Rolling,
            raceStart.AddHours(prev.Offset), prev.Hours + hold);

        foreach (var member in crew.Where(c => c.IsAvailable && c.InWatch))
        {
            // The state at the seam is read from the last hour before it, under the previous
            // pattern.
            var onAtSeam = OnAtHour(overrun, raceStart, cur.Offset - 1, member.Id);
            var stretchEnd = cur.Offset;
            for (var h = cur.Offset; h < cur.Offset + hold; h++)
            {
                if (OnAtHour(overrun, raceStart, h, member.Id) != onAtSeam)
                {
                    stretchEnd = h;
                    break;
                }
            }
            if (stretchEnd <= cur.Offset) continue;

            foreach (var shift in curShifts)
            {
                // The shift's start is converted to a whole-hour offset from the race start, the
                // same basis as cur.Offset.
                var hour = (int)Math.Round((shift.StartTime - raceStart).TotalHours);
                // The shifts are walked in time order, so the first one at or after the end of the
                // stretch finishes this crew member.
                if (hour >= stretchEnd) break;
                var shouldBeOn = OnAtHour(overrun, raceStart, hour, member.Id);
                var isOn = shift.AssignedCrew.Any(c => c.Id == member.Id);
                if (shouldBeOn == isOn) continue;
                if (shouldBeOn)
                    shift.AssignedCrew.Add(member);
                else
                    shift.AssignedCrew.RemoveAll(c => c.Id == member.Id);
            }
        }
    }

    private static bool OnAtHour(List<WatchShift> shifts, DateTime raceStart, int hour, Guid id)
    {
        var at = raceStart.AddHours(hour);
        foreach (var shift in shifts)
        {
            // A shift covers its start hour but not its end hour, so an hour on a boundary belongs
            // to the later shift.
            if (at < shift.StartTime || at >= shift.EndTime) continue;
            return shift.AssignedCrew.Any(c => c.Id == id);
        }
        // An hour that falls in no shift counts as off.
        return false;
    }

    // Hour offsets at which the watch system changes, in order; a later
    // changeover at the same hour replaces an earlier one.
    private static List<(int Hour, WatchSystemDefinition System)> SegmentBoundaries(
        DateTime start, int totalHours, IReadOnlyList<ResolvedChangeover>? changeovers)
    {
        var result = new List<(int Hour, WatchSystemDefinition System)>();
        if (changeovers == null || totalHours <= 0) return result;

        foreach (var changeover in changeovers.OrderBy(c => c.StartsAt))
        {
            // Changeovers are rounded to the nearest hour. Any at or before the start, or at or
            // after the end, are dropped because they would make an empty segment.
            var hour = (int)Math.Round((changeover.StartsAt - start).TotalHours);
            if (hour <= 0 || hour >= totalHours) continue;
            // The changeovers are sorted, so an equal hour can only match the last entry added.
            if (result.Count > 0 && result[^1].Hour == hour)
                result.RemoveAt(result.Count - 1);
            result.Add((hour, changeover.System));
        }
        return result;
    }

    private static List<WatchShift> BuildSegment(
        List<CrewMember> crew,
        WatchSystemConfig config,
        WatchSystemDefinition system,
        bool rolling,
        DateTime start,
        int hours)
    {
        if (hours <= 0) return new List<WatchShift>();

        if (rolling)
            return GenerateRollingSchedule(crew, system, start, hours, DefaultLeaderRole,
                config.RaceSpecialistIds, config.NightStartHour, config.NightEndHour,
                config.NightWatchShortenHours);

        var availableCount = crew.Count(c => c.IsAvailable && c.InWatch);
        var rules = ResolveRules(system, config, availableCount);
        return GenerateSchedule(
            crew, rules.ShiftLength, start, hours, rules.NumWatches, DefaultLeaderRole,
            config.RaceSpecialistIds, false, system.NightMode, system.StandbyHours ?? 0,
            config.NightStartHour, config.NightEndHour, config.NightWatchShortenHours,
            system.StandbyPosition, system.StandbyDayOnNightOff, system.StandbySplitBeforeHours,
            system.NightMode == NightWatchMode.DogWatches ? system.DogWatchHours : 0);
    }

    /// <summary>
    /// Looks up the watch system of every valid changeover; unknown system
    /// codes are skipped.
    /// </summary>
    public static async Task<List<ResolvedChangeover>> ResolveChangeoversAsync(WatchSystemConfig config)
    {
        var resolved = new List<ResolvedChangeover>();
        foreach (var changeover in config.ValidChangeovers)
        {
            var system = await WatchSystems.FindAsync(changeover.SystemCode);
            if (system != null)
                resolved.Add(new ResolvedChangeover(system, changeover.StartsAt!.Value));
        }
        return resolved;
    }

    private sealed class SeamCrew
    {
        public CrewMember Member = null!;
        public bool OnAtSeam;
        public int Already;
        public int Remain;
        public int NextArrival;
        public bool[] Incoming = Array.Empty<bool>();
        public bool[] Result = Array.Empty<bool>();
    }

    /// <summary>
    /// Moves the crew from one rolling pattern into the next across a seam:
    /// each crew member is matched to an incoming slot, then walked from
    /// their current stretch into it with stretches kept between the two
    /// patterns' lengths, keeping a minimum on deck.
    /// </summary>
    private sealed class SeamTransition
    {
        private readonly WatchSystemConfig _config;
        private readonly DateTime _raceStart;
        private readonly int _seamHour;
        private readonly int _window;
        private readonly List<WatchShift> _curShifts;
        private readonly int _onA;
        private readonly int _cycleA;
        private readonly int _onB;
        private readonly int _cycleB;
        private readonly int _minOn;
        private readonly int _maxOn;
        private readonly int _minOff;
        private readonly int _maxOff;
        private readonly int _floor;
        private readonly List<SeamCrew> _crew = new();

        public SeamTransition(
            List<CrewMember> members,
            WatchSystemConfig config,
            DateTime raceStart,
            (int Offset, int Hours, WatchSystemDefinition Definition, bool Rolling) prev,
            (int Offset, int Hours, WatchSystemDefinition Definition, bool Rolling) cur,
            List<WatchShift> curShifts,
            List<WatchShift> overrun)
        {
            _config = config;
            _raceStart = raceStart;
            _seamHour = cur.Offset;
            _window = cur.Hours;
            _curShifts = curShifts;
            _onA = Math.Max(1, prev.Definition.OnHours);
            _cycleA = CycleOf(prev.Definition);
            _onB = Math.Max(1, cur.Definition.OnHours);
            _cycleB = CycleOf(cur.Definition);
            // Stretches across the seam are clamped between the two patterns' lengths. For
            // example, going from 4 on / 8 off to 3 on / 6 off allows on-stretches of 3 to 4 hours
            // and off-stretches of 6 to 8.
            _minOff = Math.Min(_cycleA - _onA, _cycleB - _onB);
            _maxOff = Math.Max(_cycleA - _onA, _cycleB - _onB);
            _minOn = Math.Min(_onA, _onB);
            _maxOn = Math.Max(_onA, _onB);

            foreach (var member in members)
            {
                var seam = new SeamCrew { Member = member, Result = new bool[_window] };
                seam.OnAtSeam = OnAtHour(overrun, raceStart, _seamHour, member.Id);

                // How long the current stretch has run before the seam...
                while (seam.Already < _cycleA
                       && _seamHour - 1 - seam.Already >= prev.Offset
                       && OnAtHour(overrun, raceStart, _seamHour - 1 - seam.Already, member.Id) == seam.OnAtSeam)
                    seam.Already++;
                // ...and how long it would still run under the old pattern.
                while (seam.Remain < _cycleA
                       && OnAtHour(overrun, raceStart, _seamHour + seam.Remain, member.Id) == seam.OnAtSeam)
                    seam.Remain++;

                seam.NextArrival = _cycleA;
                // Without an on-arrival within one cycle, the next arrival defaults to one whole
                // cycle ahead.
                for (var h = 0; h < _cycleA; h++)
                {
                    if (OnAtHour(overrun, raceStart, _seamHour + h, member.Id)
                        && !OnAtHour(overrun, raceStart, _seamHour + h - 1, member.Id))
                    {
                        seam.NextArrival = h;
                        break;
                    }
                }
                _crew.Add(seam);
            }

            // This is the expected on-deck count under each pattern, the crew size times the on
            // fraction of the cycle, rounded.
            var onDeckA = (int)Math.Round((double)_crew.Count * _onA / _cycleA);
            var onDeckB = (int)Math.Round((double)_crew.Count * _onB / _cycleB);
            // The floor is one below the smaller typical on-deck count, but never below 1. For
            // example, 8 crew at 4/12 and 3/9 give about 3 on deck each, so the floor is 2.
            _floor = Math.Max(1, Math.Min(onDeckA, onDeckB) - 1);
        }

        public void Run()
        {
            // The first attempt never shortens an off-stretch and matches slots on total squared
            // drift. Only if the floor is still broken is a second attempt made that may shorten
            // off and matches on the worst drift.
            if (!Attempt(false))
                Attempt(true);
            WriteBack();
        }

        private bool Attempt(bool shortenOff)
        {
            foreach (var c in _crew)
                Array.Clear(c.Result, 0, c.Result.Length);
            AssignSlots(!shortenOff);
            foreach (var c in _crew)
                Migrate(c, shortenOff);
            Repair();
            // The first and last hours of the window are left out of the floor check, the same way
            // Repair leaves them out.
            for (var h = 1; h < _window - 1; h++)
                if (OnDeck(h) < _floor) return false;
            return true;
        }

        // Matches crew, in order of their next arrival under the old
        // pattern, to the new pattern's slots in order of first arrival,
        // choosing the rotation with the smallest drift.
        private void AssignSlots(bool preferShortTransition)
        {
            var n = _crew.Count;
            var slots = new List<bool[]>(n);
            foreach (var c in _crew)
            {
                var timeline = new bool[_window];
                for (var h = 0; h < _window; h++)
                    timeline[h] = OnAtHour(_curShifts, _raceStart, _seamHour + h, c.Member.Id);
                slots.Add(timeline);
            }

            var slotOrder = Enumerable.Range(0, n).OrderBy(i => FirstArrival(slots[i])).ToList();
            var crewOrder = Enumerable.Range(0, n).OrderBy(i => _crew[i].NextArrival).ToList();

            var bestRotation = 0;
            var bestCost = long.MaxValue;
            for (var k = 0; k < n; k++)
            {
                long squared = 0;
                long worst = 0;
                for (var o = 0; o < n; o++)
                {
                    var c = _crew[crewOrder[o]];
                    var slot = slots[slotOrder[(o + k) % n]];
                    // This is when the crew member could next come on: after the rest of the
                    // current stretch, plus a full new-pattern off-stretch if they are on at the
                    // seam.
                    var due = c.Remain + (c.OnAtSeam ? _cycleB - _onB : 0);
                    long drift = FirstArrival(slot) - due;
                    squared += drift * drift;
                    // The drift is folded into 0..cycleB-1 so that a late slot counts as waiting
                    // until the next cycle.
                    worst = Math.Max(worst, (drift % _cycleB + _cycleB) % _cycleB);
                    // A slot whose first hour disagrees with the crew member's state at the seam
                    // would force an immediate switch, so it costs a full cycle.
                    if (slot.Length != 0 && slot[0] != c.OnAtSeam)
                    {
                        squared += (long)_cycleB * _cycleB;
                        worst += _cycleB;
                    }
                }
                var cost = preferShortTransition ? worst : squared;
                if (cost < bestCost)
                {
                    bestCost = cost;
                    bestRotation = k;
                }
            }

            for (var o = 0; o < n; o++)
                _crew[crewOrder[o]].Incoming = slots[slotOrder[(o + bestRotation) % n]];
        }

        private int FirstArrival(bool[] timeline)
        {
            for (var h = 1; h < timeline.Length; h++)
                if (timeline[h] && !timeline[h - 1]) return h;
            // A timeline with no arrival after its first hour is treated as arriving one
            // new-pattern cycle in.
            return _cycleB;
        }

        // Walks one crew member stretch by stretch towards their incoming
        // slot, each stretch clamped between the patterns' lengths, until
        // they line up with it.
        private void Migrate(SeamCrew c, bool shortenOff)
        {
            var target = FirstArrival(c.Incoming) % _cycleB;
            var offB = _cycleB - _onB;
            var on = c.OnAtSeam;
            var served = c.Already;
            var length = c.Already + c.Remain;
            var hour = 0;

            while (hour < _window)
            {
                // As soon as the walked state lines up with a stretch start in the incoming slot,
                // the rest of the window is copied from that slot.
                if (hour > 0 && c.Incoming[hour] == on && c.Incoming[hour - 1] != on)
                {
                    for (var h = hour; h < _window; h++)
                        c.Result[h] = c.Incoming[h];
                    return;
                }

                var min = on ? _minOn : _minOff;
                var max = on ? _maxOn : _maxOff;
                var end = hour + Math.Max(0, length - served);
                var nextArrival = end + (on ? offB : 0);
                var drift = ((target - nextArrival) % _cycleB + _cycleB) % _cycleB;
                // The drift is taken as the nearest way, early or late, within half a cycle. When
                // off-stretches must not be cut, a negative drift on an off-stretch becomes a wait
                // until the next cycle instead.
                if (drift > _cycleB / 2) drift -= _cycleB;
                if (drift < 0 && !on && !shortenOff) drift += _cycleB;
                // Each stretch corrects by at most one extra hour when the crew member is behind,
                // but can shorten by the whole drift when ahead. The clamp below then limits
                // either change.
                if (drift > 0) end++;
                else if (drift < 0) end += drift;

                var total = Math.Clamp(served + (end - hour), min, max);
                // Every stretch lasts at least one hour, so the walk always moves forward and
                // ends.
                end = hour + Math.Max(1, total - served);
                for (var h = hour; h < Math.Min(end, _window); h++)
                    c.Result[h] = on;

                hour = end;
                on = !on;
                served = 0;
                length = on ? _onB : offB;
            }
        }

        private void Repair()
        {
            var n = _crew.Count;
            for (var h = 1; h < _window - 1; h++)
            {
                var tries = 0;
                // The number of tries is bounded, so an hour that cannot reach the floor does not
                // loop forever.
                while (OnDeck(h) < _floor && tries++ < 2 * n)
                {
                    var night = IsNightHour(_raceStart.AddHours(_seamHour + h), _config.NightStartHour, _config.NightEndHour);
                    if (!TryHoldOn(h, night)) break;
                }
            }
        }

        private int OnDeck(int h) => _crew.Count(c => c.Result[h]);

        // Keeps someone who just went off on deck one more hour; at night
        // only someone whose last off-stretch ran longer than usual.
        private bool TryHoldOn(int h, bool night)
        {
            foreach (var c in _crew)
            {
                if (c.Result[h] || !c.Result[h - 1]) continue;
                if (night && !JustHadExtraOff(c, h)) continue;
                if (!CanFill(c, h)) continue;
                c.Result[h] = true;
                return true;
            }
            return false;
        }

        private bool JustHadExtraOff(SeamCrew c, int h)
        {
            var offEnd = h - 1;
            while (offEnd >= 0 && c.Result[offEnd]) offEnd--;
            if (offEnd < 0) return false;
            var offStart = offEnd;
            while (offStart > 0 && !c.Result[offStart - 1]) offStart--;
            // An off-stretch longer than the new pattern's off time means the crew member has
            // already rested extra, so holding them on at night is acceptable.
            return offEnd - offStart + 1 > _cycleB - _onB;
        }

        private bool CanFill(SeamCrew c, int h)
        {
            if (MergedOnRun(c, h) > _maxOn) return false;
            var run = RunLength(c, h);
            // A hold is refused if it would leave the following off-run shorter than the minimum.
            // A run of 1 is this hour itself, with nothing after it to shorten.
            return run <= 1 || run - 1 >= _minOff;
        }

        private static int MergedOnRun(SeamCrew c, int h)
        {
            var length = 1;
            var before = h - 1;
            while (before >= 0 && c.Result[before])
            {
                length++;
                before--;
            }
            // An on-run reaching back to the seam also counts the hours served before the seam
            // under the old pattern.
            if (before < 0 && c.OnAtSeam) length += c.Already;
            for (var after = h + 1; after < c.Result.Length && c.Result[after]; after++)
                length++;
            return length;
        }

        private static int RunLength(SeamCrew c, int h)
        {
            var value = c.Result[h];
            var start = h;
            var end = h;
            while (start > 0 && c.Result[start - 1] == value) start--;
            while (end + 1 < c.Result.Length && c.Result[end + 1] == value) end++;
            var length = end - start + 1;
            if (start == 0 && value == c.OnAtSeam) length += c.Already;
            return length;
        }

        private void WriteBack()
        {
            foreach (var shift in _curShifts)
            {
                var h = (int)Math.Round((shift.StartTime - _raceStart).TotalHours) - _seamHour;
                if (h < 0 || h >= _window) continue;
                foreach (var c in _crew)
                {
                    var id = c.Member.Id;
                    var isOn = shift.AssignedCrew.Any(x => x.Id == id);
                    if (c.Result[h])
                    {
                        if (!isOn) shift.AssignedCrew.Add(c.Member);
                        // Anyone put on deck by the transition is taken off that watch's standby
                        // list, so no one is listed twice.
                        shift.StandbyCrew.RemoveAll(x => x.Id == id);
                    }
                    else if (isOn)
                    {
                        shift.AssignedCrew.RemoveAll(x => x.Id == id);
                    }
                }
            }
        }
    }
}
