namespace SyneVan;

/// <summary>
/// Builds what the phone pushes to the watch.
/// </summary>
public static class WatchSyncBuilder
{
    public const int MaxShifts = 48;

    public const int MinShifts = 8;

    /// <summary>
    /// Grants the watch admin controls. The capability switch overrides everything else. Otherwise,
    /// a known identity must equal the crew id the payload is built for.
    /// </summary>
    private static bool IsRaceAdmin(WatchSystemConfig config, Guid? payloadCrewId)
    {
        // When the platform cannot act as boat admin on the watch, the result is false no matter
        // which ids are set.
        if (!Capabilities.CanActAsBoatAdminOnWatch)
            return false;
        // A configured skipper id takes precedence over this device's own crew id.
        // AppSettings.MyCrewId is read only when SkipperId is null.
        var me = config.SkipperId ?? AppSettings.MyCrewId;
        // With neither id known there is nothing to compare against, so admin is granted to
        // whoever the payload is for.
        if (me is not Guid m)
            return true;
        // This is a lifted Guid? comparison. A null payloadCrewId never equals m, so it yields
        // false here.
        return payloadCrewId == m;
    }

    /// <summary>
    /// The wire name for an event kind, which is not always the C# name.
    /// </summary>
    private static string KindName(WatchEventKind kind) => kind switch
    {
        WatchEventKind.Handover => "handover",
        WatchEventKind.Medication => "medication",
        WatchEventKind.Sunscreen => "sunscreen",
        WatchEventKind.Hydration => "hydration",
        WatchEventKind.Meal => "meal",
        WatchEventKind.Sunrise => "sunrise",
        WatchEventKind.Sunset => "sunset",
        WatchEventKind.MoonRise => "moonrise",
        WatchEventKind.MoonSet => "moonset",
        WatchEventKind.HighTide => "tideHigh",
        WatchEventKind.LowTide => "tideLow",
        WatchEventKind.Almanac => "almanac",
        WatchEventKind.PlanetRise => "planetRise",
        WatchEventKind.PlanetSet => "planetSet",
        WatchEventKind.Custom => "custom",
        _ => "event",
    };

    private static string Id(Guid g) => WatchPairingId.Format(g);

    /// <summary>
    /// The payload for the watch: the shifts still to come (at most <see cref="MaxShifts"/>),
    /// the crew they name, handovers plus the given events, the tides either side of now, the
    /// race, the handicap figures against the rivals in this race, and the mark and GPS pings
    /// the watch is working on. Times go out as UTC unix seconds.
    /// </summary>
    public static WatchSyncPayload Build(List<WatchShift> schedule, WatchSystemConfig config,
        IEnumerable<CrewMember> crew, Guid? myCrewId, List<WatchEvent>? events = null,
        List<Competitor>? competitors = null, string boatName = "",
        HandicapType ourBoatRatingType = default, double ourBoatRating = 0)
    {
        var now = BoatClock.Now(config);
        // The offset the wall clocks above are read in: the boat's while it is in use, else this phone's.
        int offsetMin = (int)((!AppSettings.FollowDeviceTimeZone && BoatClock.Offset(config) is { } o)
            ? o : BoatClock.DeviceOffset()).TotalMinutes;
        long Utc(DateTime t) => ToUtcEpoch(t, offsetMin);
        // Ping times are kept in this phone's own zone (as BoatServer reads them back).
        long DeviceUtc(DateTime t) => new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Local)).ToUnixTimeSeconds();

        var people = crew.GroupBy(c => c.Id).Select(g => g.First()).ToDictionary(c => c.Id);
        foreach (var c in schedule.SelectMany(s => s.AssignedCrew.Concat(s.StandbyCrew)))
            people.TryAdd(c.Id, c);
        var names = CrewNames.Disambiguate(people.Values);
        string NameOf(Guid id) => names.TryGetValue(id, out var n) ? n : "";

        var payload = new WatchSyncPayload
        {
            BoatUtcOffsetMin = AppSettings.FollowDeviceTimeZone ? null : config.BoatUtcOffsetMinutes,
            NightStartHour = config.NightStartHour,
            NightEndHour = config.NightEndHour,
            Me = myCrewId is Guid me ? Id(me) : "",
            LeadMin = config.HandoverLeadMinutes,
            IsRegatta = CourseTypes.IsRegatta(config.CourseType),
            NoRotation = !config.IsDeliverySchedule && !CourseTypes.RequiresWatchKeeping(config.CourseType),
            BoatId = AppSettings.BoatId is Guid boat ? Id(boat) : "",
            BoatName = boatName ?? "",
            RaceName = config.RaceName ?? "",
            RaceNumber = config.RegattaRaceNumber,
            RaceOver = config.RaceEndedAt.HasValue,
            RotationEnd = schedule.Count > 0 ? Utc(schedule.Max(s => s.EndTime)) : 0,
            RaceStart = config.HasRaceStart ? Utc(config.EffectiveRaceStart) : 0,
            ApMin = config.StartPostponementMinutes,
            Admin = IsRaceAdmin(config, myCrewId),
        };

        var next = FileManager.LoadUpcomingRaces()
            .Where(r => r.Date != default && r.Date.Date + r.StartTime > now)
            .OrderBy(r => r.Date.Date + r.StartTime)
            .FirstOrDefault();
        if (next != null)
        {
            payload.NextRaceName = string.IsNullOrWhiteSpace(next.Name) ? "Next race" : next.Name;
            payload.NextRaceStart = Utc(next.Date.Date + next.StartTime);
        }

        // The shift running now and those after it.
        var shifts = schedule.Where(s => s.EndTime > now).OrderBy(s => s.StartTime).Take(MaxShifts).ToList();
        var named = new HashSet<Guid>();
        foreach (var s in shifts)
        {
            var on = OnIds(s);
            var standby = StandbyIds(s);
            named.UnionWith(on);
            named.UnionWith(standby);
            payload.Shifts.Add(new WatchSyncPayload.ShiftDto
            {
                Start = Utc(s.StartTime),
                On = (int)(s.EndTime - s.StartTime).TotalSeconds,
                StandbySec = standby.Count > 0 ? (int)(s.EndTime - s.StartTime).TotalSeconds : 0,
                Crew = on.Select(Id).ToList(),
                Standby = standby.Select(Id).ToList(),
            });
            // The handover into this shift, naming who comes on.
            if (s.StartTime > now)
                payload.Events.Add(new WatchSyncPayload.EventDto
                {
                    Kind = KindName(WatchEventKind.Handover),
                    At = Utc(s.StartTime),
                    Name = WatchQueue.TitleFor(WatchEventKind.Handover),
                    Crew = string.Join(", ", on.Select(NameOf).Where(n => n.Length > 0)),
                });
        }
        if (myCrewId is Guid mine) named.Add(mine);
        payload.Crew = named.Where(people.ContainsKey)
            .Select(id => new WatchSyncPayload.CrewRef { Id = Id(id), Name = NameOf(id) })
            .ToList();

        foreach (var e in events ?? new List<WatchEvent>())
            payload.Events.Add(new WatchSyncPayload.EventDto
            {
                Kind = KindName(e.Kind),
                At = Utc(e.At),
                Name = e.Title,
                Crew = e.CrewId is Guid who ? NameOf(who) : null,
            });
        payload.Events = payload.Events.OrderBy(e => e.At).ToList();

        // The tides either side of now, and where the range stands between neaps and springs.
        var tides = FileManager.LoadTides().OrderBy(t => t.Time).ToList();
        var last = tides.LastOrDefault(t => t.Time <= now);
        var nextTide = tides.FirstOrDefault(t => t.Time > now);
        if (last != null && nextTide != null)
        {
            var phase = MoonCalc.PhaseAt(DateTime.Now);
            payload.Tide = new WatchSyncPayload.TideDto
            {
                LastAt = Utc(last.Time),
                LastHigh = last.Kind == TideKind.High,
                LastM = last.HeightM,
                NextAt = Utc(nextTide.Time),
                NextHigh = nextTide.Kind == TideKind.High,
                NextM = nextTide.HeightM,
                Range = MoonCalc.TideRangePosition(phase.Fraction),
                Building = MoonCalc.TideRangeBuilding(phase.Fraction),
                UseFeet = AppSettings.UseFeet,
            };
        }

        // The boats in this race, or the whole list when none is marked, as the handicap page takes them.
        var all = competitors ?? new List<Competitor>();
        var racing = all.Where(c => c.InThisRace).ToList();
        if (racing.Count == 0) racing = all;
        racing = racing.Where(c => !string.Equals(c.Name, boatName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (racing.Count > 0)
            payload.Handicap = new WatchSyncPayload.HandicapDto
            {
                RaceStart = Utc(config.StartForClass(AppSettings.BoatClass)),
                DistanceNm = config.RaceDistanceNm,
                SogKt = LocationService.SpeedKnots ?? 0,
                FinishKt = AppSettings.FinishSpeedKnots,
                UseFinish = RaceSpeed.UsingFinishSpeed,
                UseFeet = AppSettings.UseFeet,
                HeelDeg = AppSettings.SightHeelDegrees,
                Us = new WatchSyncPayload.BoatDto
                {
                    MastM = AppSettings.MastHeightM, Name = boatName ?? "",
                    Type = ourBoatRatingType.ToString(), Rating = ourBoatRating,
                },
                Rivals = racing.Select(c => new WatchSyncPayload.BoatDto
                {
                    MastM = c.MastHeightM, Name = c.Name, Type = c.Type.ToString(), Rating = c.Rating,
                }).ToList(),
            };

        string BoatNamed(Guid id) => all.FirstOrDefault(c => c.Id == id)?.Name ?? "";

        // The mark-ping round the watch works on; it gets a session id the first time it goes out.
        var rounds = FileManager.LoadMarkPings();
        if (MarkPingRounds.RoundForWatch(rounds) is { } round)
        {
            if (MarkPingRounds.EnsureWatchSessionId(round)) FileManager.SaveMarkPings(rounds);
            payload.MarkPing = new WatchSyncPayload.MarkPingDto
            {
                Session = round.WatchSessionId ?? 0,
                Name = round.Name,
                OurAt = round.OurTime is { } ours ? DeviceUtc(ours) : 0,
                Boats = round.Entries.Select(e => new WatchSyncPayload.MarkPingBoatDto
                {
                    At = DeviceUtc(e.PingedAt), Name = BoatNamed(e.CompetitorId),
                }).ToList(),
            };
        }

        // The GPS-ping leg the watch works on, marked as given to it the first time it goes out.
        var legs = FileManager.LoadGpsPingLegs();
        if (GpsPingLegs.LegForWatch(legs) is { } leg)
        {
            if (GpsPingLegs.EnsureSyncedToWatch(leg)) FileManager.SaveGpsPingLegs(legs);
            payload.GpsPing = new WatchSyncPayload.GpsPingDto
            {
                Boats = leg.Passes.Select(p => new WatchSyncPayload.GpsPingBoatDto
                {
                    PingAt = DeviceUtc(p.PingedAt),
                    PingLat = p.PingLat,
                    PingLon = p.PingLon,
                    Resolved = p.IsResolved,
                    BackAt = p.ClosestAt is { } back ? DeviceUtc(back) : 0,
                    CloseM = p.ClosestDistanceM ?? 0,
                    Name = BoatNamed(p.CompetitorId),
                }).ToList(),
            };
        }

        return payload;
    }

    // A freshly built shift holds crew objects only; a loaded one holds the ids as well.
    private static List<Guid> OnIds(WatchShift s) =>
        s.AssignedCrew.Select(c => c.Id).Concat(s.AssignedCrewIds ?? new List<Guid>()).Distinct().ToList();

    private static List<Guid> StandbyIds(WatchShift s) =>
        s.StandbyCrew.Select(c => c.Id).Concat(s.StandbyCrewIds ?? new List<Guid>()).Distinct().ToList();

    /// <summary>
    /// Shift times are local wall clocks on the boat, but the payload
    /// carries UTC — so the watch shows duty in the zone the boat is in
    /// without needing the TimeZoneInfo database.
    /// </summary>
    private static long ToUtcEpoch(DateTime wallClock, int offsetMin) =>
        new DateTimeOffset(DateTime.SpecifyKind(wallClock, DateTimeKind.Utc))
            .ToUnixTimeSeconds() - offsetMin * 60L;
}

public class WatchSyncPayload
{
    [System.Text.Json.Serialization.JsonPropertyName("v")] public int Version { get; set; } = 1;
    /// <summary>
    /// The timestamp is taken when the payload object is constructed, not when ToJson runs. A
    /// payload built early and serialized later carries the earlier time.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("generatedAt")] public long GeneratedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>The boat's UTC offset in minutes; null when unknown.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("boatUtcOffsetMin")] public int? BoatUtcOffsetMin { get; set; }
    /// <summary>The local hours night runs between; 18:00–06:00 by default.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("nightStartHour")] public int NightStartHour { get; set; } = 18;
    /// <summary>
    /// Night spans midnight with these defaults: start 18 is greater than end 6, so it is not a
    /// simple start &lt;= hour &lt; end range.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("nightEndHour")] public int NightEndHour { get; set; } = 6;
    /// <summary>
    /// Me is an empty string, not null, when unset. It is therefore always written, even though
    /// null-skipping is on.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("me")] public string Me { get; set; } = "";
    /// <summary>
    /// The default lead of 12 is used when the builder does not set one. Its unit is minutes, per
    /// the Min suffix.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("leadMin")] public int LeadMin { get; set; } = 12;

    [System.Text.Json.Serialization.JsonPropertyName("isRegatta")] public bool IsRegatta { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("noRotation")] public bool NoRotation { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("boatId")] public string BoatId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("boatName")] public string BoatName { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("raceName")] public string RaceName { get; set; } = "";
    /// <summary>
    /// Race numbering defaults to 1 rather than 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("raceNumber")] public int RaceNumber { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("raceOver")] public bool RaceOver { get; set; }
    /// <summary>The end of the last shift, UTC unix seconds.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("rotationEnd")] public long RotationEnd { get; set; }
    /// <summary>Race start, UTC (unix s)</summary>
    [System.Text.Json.Serialization.JsonPropertyName("raceStart")] public long RaceStart { get; set; }
    /// <summary>
    /// ApMin is an int minute count written as-is. The shown code sets no range on it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("apMin")] public int ApMin { get; set; }
    /// <summary>The next upcoming race; null when there is none.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("nextRaceName")] public string? NextRaceName { get; set; }
    /// <summary>UTC of that race's start; null when <see cref="NextRaceName"/> is.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("nextRaceStart")] public long? NextRaceStart { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tide")] public TideDto? Tide { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("crew")] public List<CrewRef> Crew { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("shifts")] public List<ShiftDto> Shifts { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("events")] public List<EventDto> Events { get; set; } = new();
    /// <summary>Handicap-race figures for the watch.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("handicap")] public HandicapDto? Handicap { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("markPing")] public MarkPingDto? MarkPing { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("gpsPing")] public GpsPingDto? GpsPing { get; set; }

    /// <summary>
    /// Null properties are left out of the JSON rather than written as null. An absent Tide,
    /// Handicap, MarkPing, GpsPing, NextRaceName or NextRaceStart therefore has no key at all.
    /// Value-type fields such as 0 or false are still always written.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// One shared options instance is reused on every call. Only null-skipping differs from the
    /// serializer defaults; property names come from the JsonPropertyName attributes.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Options);

    /// <summary>Whether the watch shows the admin controls.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("admin")] public bool Admin { get; set; }

    public class CrewRef
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
    }

    public class ShiftDto
    {
        // Start is a UTC instant in unix seconds.
        [System.Text.Json.Serialization.JsonPropertyName("start")] public long Start { get; set; }
        /// <summary>
        /// On is an int; the shown code gives it no unit or range.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("on")] public int On { get; set; }
        /// <summary>
        /// The value is in seconds, unlike the minute-based LeadMin and ApMin fields.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("standbySec")] public int StandbySec { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("crew")] public List<string> Crew { get; set; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("standby")] public List<string> Standby { get; set; } = new();
    }

    /// <summary>The tides either side of now.</summary>
    public class TideDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("lastAt")] public long LastAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("lastHigh")] public bool LastHigh { get; set; }
        /// <summary>
        /// The height is nullable, so when it is unknown the key is omitted from the JSON.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("lastM")] public double? LastM { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("nextAt")] public long NextAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("nextHigh")] public bool NextHigh { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("nextM")] public double? NextM { get; set; }
        /// <summary>
        /// Range is a non-nullable double, so it is always written, unlike the nullable LastM and
        /// NextM heights.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("range")] public double Range { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("building")] public bool Building { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("useFeet")] public bool UseFeet { get; set; }
    }

    /// <summary>One timed event for the watch.</summary>
    public class EventDto
    {
        /// <summary>A WatchSyncBuilder.KindName key, not a
        /// WatchEventKind name.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("kind")] public string Kind { get; set; } = "";
        /// <summary>UTC unix seconds — the event's own wall clock minus
        /// the boat's UTC offset</summary>
        [System.Text.Json.Serialization.JsonPropertyName("at")] public long At { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string? Name { get; set; }
        /// <summary>Handover's incoming crew, already resolved to a name</summary>
        [System.Text.Json.Serialization.JsonPropertyName("crew")] public string? Crew { get; set; }
    }

    public class HandicapDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("raceStart")] public long RaceStart { get; set; }
        /// <summary>The race distance, nautical miles</summary>
        [System.Text.Json.Serialization.JsonPropertyName("distanceNm")] public double DistanceNm { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("sogKt")] public double SogKt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("finishKt")] public double FinishKt { get; set; }
        /// <summary>
        /// This flag is written alongside both speeds; the shown code does not choose between SogKt
        /// and FinishKt.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("useFinish")] public bool UseFinish { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("useFeet")] public bool UseFeet { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("heelDeg")] public double HeelDeg { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("us")] public BoatDto Us { get; set; } = new();
        [System.Text.Json.Serialization.JsonPropertyName("rivals")] public List<BoatDto> Rivals { get; set; } = new();
    }

    public class BoatDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("mastM")] public double MastM { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("type")] public string Type { get; set; } = "";
        /// <summary>The boat's handicap rating</summary>
        [System.Text.Json.Serialization.JsonPropertyName("rating")] public double Rating { get; set; }
    }

    /// <summary>The race's mark pings in the watch's wire shape.</summary>
    public class MarkPingDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("session")] public long Session { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
        /// <summary>
        /// OurAt is an epoch-seconds long like the other At fields here.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("ourAt")] public long OurAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("boats")] public List<MarkPingBoatDto> Boats { get; set; } = new();
    }

    public class MarkPingBoatDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("at")] public long At { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
    }

    /// <summary>Race-scoped GPS pings, with the position each was taken at
    /// and the closest approach once known.</summary>
    public class GpsPingDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("boats")] public List<GpsPingBoatDto> Boats { get; set; } = new();
    }

    public class GpsPingBoatDto
    {
        /// <summary>UTC unix seconds the ping was taken</summary>
        [System.Text.Json.Serialization.JsonPropertyName("pingAt")] public long PingAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("pingLat")] public double PingLat { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("pingLon")] public double PingLon { get; set; }
        /// <summary>True once the pass is resolved and its closest approach known</summary>
        [System.Text.Json.Serialization.JsonPropertyName("resolved")] public bool Resolved { get; set; }
        /// <summary>The closest approach's time, once
        /// resolved. 0 while not</summary>
        [System.Text.Json.Serialization.JsonPropertyName("backAt")] public long BackAt { get; set; }
        /// <summary>Closest distance in metres</summary>
        [System.Text.Json.Serialization.JsonPropertyName("closeM")] public double CloseM { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
    }
}
